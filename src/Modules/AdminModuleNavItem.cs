using BrinoRex.AccessControl;
namespace BrinoRex.Admin.Modules;
/// <summary>向 BrinoRex.Admin.Blazor 侧栏贡献的单个菜单项（装配数据契约）。</summary>
public sealed record AdminModuleNavItem(
    string Title,
    string Route,
    string? Icon = null,
    IReadOnlyList<string>? RequiredRoles = null,
    AccessPermissionRef? RequiredPermission = null);
