/*
 * Registers the admin console's services with dependency injection. The localizer, theme state and
 * toasts are singletons; everything else is scoped. BuiltinIdentityService is registered once per
 * scope and exposed as IIdentityService and ICurrentUser through factories, so all three resolve
 * to the same instance and share one sign-in state. The HttpClient that DataServerAdminService and
 * ServerConnectionTester take must come from the host.
 */
using BrinoRex.Admin.AccessControl;
using BrinoRex.Admin.Modules;
using BrinoRex.Admin.Services;
using BrinoRex.App.Notifications;
using BrinoRex.Blazor.Components.Identity.Setup;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Core.Notifications;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Admin;

public static class AdminConsoleServiceCollectionExtensions
{
    /// <summary>
    /// Registers every service the console's shell, pages and page models need, except the
    /// HttpClient, whose base address the host decides.
    /// </summary>
    public static IServiceCollection AddBrinoRexAdminConsole(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<IBrinoRexLocalizer, BrinoRexLocalizer>();
        services.AddSingleton<IThemeState, ThemeState>();
        services.AddSingleton<ISxToastService, SxToastService>();
        services.AddScoped<BuiltinIdentityService>();
        // These factories forward to the concrete registration. A plain
        // AddScoped<IIdentityService, BuiltinIdentityService> would create a second instance with
        // its own, separate user.
        services.AddScoped<IIdentityService>(sp => sp.GetRequiredService<BuiltinIdentityService>());
        services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<BuiltinIdentityService>());
        services.AddScoped<IAdminConfigStorage, LocalStorageAdminConfigStorage>();
        services.AddScoped<AdminContextService>();
        services.AddScoped<IAdminProviderFactory, AdminProviderFactory>();
        services.AddScoped<IServerRegistry, ServerRegistry>();
        services.AddScoped<ServerConnectionTester>();
        services.AddScoped<IIdentitySetupService, IdentitySetupService>();
        // The profiles live in this scoped instance, so their changes last only as long as the
        // scope.
        services.AddScoped<ISharedProfileAdminService, InMemorySharedProfileAdminService>();
        services.AddScoped<IDataServerAdminService, DataServerAdminService>();
        services.AddBrinoRexAdminModuleUi();
        services.AddScoped<AdminAccessControlApiClient>();
        services.AddScoped<IBrinoRexNotificationCenter, BrinoRexNotificationCenter>();
        services.AddScoped<IBrinoRexRemoteNotificationBridge, AdminRemoteNotificationInboxBridge>();
        return services;
    }
}
