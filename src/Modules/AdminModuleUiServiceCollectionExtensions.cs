/*
 * Wires the admin module shell into dependency injection. One call registers the shared services
 * and a scoped catalog built from every registered module UI, and each business module adds itself
 * through the generic method.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Admin.DeviceAuthorization;
using BrinoRex.Admin.Plugins;
using BrinoRex.Admin.Services;
namespace BrinoRex.Admin.Modules;
/// <summary>
/// BrinoRex.Admin.Blazor 模块装配：注册 <see cref="AdminModuleUiCatalog"/>（页面程序集聚合）与
/// 设备授权 / 插件管理的宿主 API 客户端。业务模块各自声明 <see cref="IAdminModuleUi"/> 实现并登记，
/// 宿主不再集中列举任何业务模块（解耦）。
/// </summary>
public static class AdminModuleUiServiceCollectionExtensions
{
    public static IServiceCollection AddBrinoRexAdminModuleUi(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // TryAdd leaves in place any implementation the host registered earlier, so a host can
        // substitute its own locator, status source or clients by registering them before this
        // call.
        services.TryAddScoped<IAdminDataServerEndpointLocator, AdminConfigDataServerEndpointLocator>();
        services.TryAddScoped<IAdminModuleStatusSource, DataServerAdminModuleStatusSource>();
        services.TryAddScoped<AdminAuthorizedHttpClient>();
        services.TryAddScoped<IAppDeviceAuthorizationAdminClient, AppDeviceAuthorizationAdminClient>();
        services.TryAddScoped<AdminPluginApiClient>();
        services.TryAddScoped<AdminModuleUiCatalog>(sp => new AdminModuleUiCatalog(
            sp.GetServices<IAdminModuleUi>(),
            sp.GetService<IAdminModuleStatusSource>()));
        return services;
    }
    /// <summary>
    /// 登记一个实现 <see cref="IAdminModuleUi"/> 的业务管理模块（解耦装配扩展点）：以单例暴露其
    /// NavItems / PagesAssembly，避免在框架内集中列举具体模块类型。
    /// </summary>
    public static IServiceCollection AddAdminModuleUi<TModule>(this IServiceCollection services)
        where TModule : class, IAdminModuleUi
    {
        ArgumentNullException.ThrowIfNull(services);
        // This is a plain AddSingleton, not TryAdd, so registering the same type twice places it
        // in the catalog twice.
        services.AddSingleton<IAdminModuleUi, TModule>();
        return services;
    }
}
