using System.Reflection;
 using BrinoRex.AccessControl;
 namespace BrinoRex.Admin.Modules;
 /// <summary>
/// 管理模块向宿主壳（BrinoRex.Admin.Blazor）声明自己 UI 的强类型契约（解耦装配的核心扩展点）。
/// 宿主不再硬编码任何具体模块类型，而是在装配侧注入所有 <see cref="IAdminModuleUi"/> 实现指向的
/// 资源（PagesAssembly → 页面扫描；NavItems → 侧栏菜单）。新增一个业务模块 =
/// 新增一个实现本接口的类并在装配根登记（<see cref="AdminModuleUiServiceCollectionExtensions.AddAdminModuleUi{TModule}"/>）。
/// </summary>
public interface IAdminModuleUi
{
    /// <summary>配置项 / 日志用的稳定标识（同时用于服务器实测门控时的匹配）。</summary>
    string ModuleId { get; }

    /// <summary>管理菜单显示名称。</summary>
    string DisplayName { get; }

    /// <summary>可选展示图标。</summary>
    string? Icon => null;

    /// <summary>本模块向宿主菜单贡献的导航项（可为空列表）。</summary>
    IReadOnlyList<AdminModuleNavItem> NavItems { get; }

    /// <summary>承载本模块 @page 组件的程序集（路由扫描用）。</summary>
    Assembly PagesAssembly { get; }

    /// <summary>
    /// 为 true 时，仅当 DataServer 实测已加载该模块，或加载状态不可用时才展示。
    /// 为 false 时不受服务器实测门控。默认 true。
    /// </summary>
    bool ServerGated => true;

    /// <summary>
    /// 模块级角色守卫。为空时不按角色限制。
    /// </summary>
    IReadOnlyList<string>? RequiredRoles => null;

    /// <summary>
    /// 模块级权限守卫。配置时在 <see cref="RequiredRoles"/> 之外增加权限判定，明确 Deny 时不可见。
    /// </summary>
    AccessPermissionRef? RequiredPermission => null;

    /// <summary>
    /// 可选：该模块提供的侧栏组件类型。
    /// </summary>
    Type? SidebarComponentType => null;

    /// <summary>
    /// 可选：本模块侧栏区块的路由。
    /// </summary>
    string? SectionRoute => null;
}
