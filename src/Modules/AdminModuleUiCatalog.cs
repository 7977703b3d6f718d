/*
 * Holds the registered admin module UIs and decides which modules, and which of their nav items,
 * are shown. There are two independent steps. GetVisibleModulesAsync drops server-gated modules
 * that the status source does not report as loaded. FilterByAccess applies role and permission
 * guards to modules and, separately, to each item. Permission matching combines a dotted
 * feature-key prefix rule with a fixed action ladder.
 */
using System.Reflection;
 using BrinoRex.AccessControl;
 using BrinoRex.Core.Identity;
 namespace BrinoRex.Admin.Modules;
 public sealed class AdminModuleUiCatalog
 {
     private readonly IAdminModuleStatusSource? _statusSource;
     public AdminModuleUiCatalog(IEnumerable<IAdminModuleUi> modules, IAdminModuleStatusSource? statusSource = null)
     {
         ArgumentNullException.ThrowIfNull(modules);
         Modules = modules.ToList();
         // Modules that share one pages assembly contribute it only once, so route scanning never
         // receives the same assembly twice.
         PagesAssemblies = Modules.Select(static module => module.PagesAssembly).Distinct().ToList();
         _statusSource = statusSource;
     }
     public IReadOnlyList<IAdminModuleUi> Modules { get; }
     public IReadOnlyList<Assembly> PagesAssemblies { get; }
     /// <summary>
     /// 返回经 DataServer 实测加载状态过滤后的模块：未启用服务器门控的模块始终保留；
     /// 状态源缺失、不可达或无结果时返回全部模块。
     /// </summary>
     public async Task<IReadOnlyList<IAdminModuleUi>> GetVisibleModulesAsync(
         CancellationToken cancellationToken = default)
     {
         if (Modules.Count == 0 || _statusSource is null)
             return Modules;
         IReadOnlySet<string>? loadedIds;
         try
         {
             loadedIds = await _statusSource.GetLoadedModuleIdsAsync(cancellationToken)
                 .ConfigureAwait(false);
         }
         catch
         {
             loadedIds = null;
         }
         if (loadedIds is null)
             return Modules;
         // Ungated modules always pass; a gated module passes only if its ModuleId is in the set,
         // matched with whatever comparer the set was built with.
         return Modules
             .Where(module => !module.ServerGated || loadedIds.Contains(module.ModuleId))
             .ToList();
     }
     /// <summary>
     /// Keeps the modules, and within each the nav items, that the user may see: an explicit Deny
     /// on the required permission hides; otherwise an unguarded entry, a held required role or an
     /// allowed required permission shows. With no permissions loaded only the roles decide.
     /// </summary>
     public static IReadOnlyList<VisibleModule> FilterByAccess(
        IReadOnlyList<IAdminModuleUi> modules,
        ICurrentUser? user,
        IReadOnlyList<EffectivePermission>? permissions)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // A module that passes is kept even when none of its nav items survive, so callers can
        // receive modules with empty item lists.
        return modules
            .Where(module => IsAccessible(module.RequiredRoles, module.RequiredPermission, user, permissions))
            .Select(module => new VisibleModule(
                module,
                module.NavItems
                    .Where(item => IsAccessible(item.RequiredRoles, item.RequiredPermission, user, permissions))
                    .ToList()))
            .ToList();
    }
     private static bool IsAccessible(
        IReadOnlyList<string>? requiredRoles,
        AccessPermissionRef? requiredPermission,
        ICurrentUser? user,
        IReadOnlyList<EffectivePermission>? permissions)
    {
        // The permission guard is active only when both a required permission and a loaded
        // permission list exist; with permissions null, an entry guarded only by a permission
        // counts as unguarded and is shown.
        var permissionGuard = requiredPermission is not null && permissions is not null;
        // Deny is checked first, so it hides the entry even from a user who holds a required role
        // or a matching Allow.
        if (permissionGuard && HasExplicitDeny(permissions!, requiredPermission!))
            return false;
        var roleGuard = requiredRoles is { Count: > 0 };
        if (!roleGuard && !permissionGuard)
            return true;
        // Either branch suffices. For example, an entry requiring role Admin or Read on
        // orders.export is shown to a user without Admin who has an Allow Read on orders. A null
        // or unauthenticated user can pass only through the permission branch.
        return (roleGuard && user is { IsAuthenticated: true } && requiredRoles!.Any(user.IsInRole)) ||
               (permissionGuard && HasPermission(permissions!, requiredPermission!));
    }
     private static bool HasPermission(
        IReadOnlyList<EffectivePermission> permissions,
        AccessPermissionRef required)
    {
        return permissions.Any(permission =>
            permission.Effect == AccessBindingEffect.Allow &&
            MatchesPermission(permission, required));
    }
     private static bool HasExplicitDeny(
        IReadOnlyList<EffectivePermission> permissions,
        AccessPermissionRef required)
    {
        return permissions.Any(permission =>
            permission.Effect == AccessBindingEffect.Deny &&
            MatchesPermission(permission, required));
    }
     private static bool MatchesPermission(
        EffectivePermission permission,
        AccessPermissionRef required)
    {
        return FeatureMatches(permission.FeatureKey, required.FeatureKey) &&
               ActionCovers(permission.Action, required.Action);
    }
     /// <summary>
     /// Both keys go through the same normalization. A grant then covers the same key or any dotted
     /// descendant: orders covers orders.export, but order does not cover orders, because the
     /// prefix must end at a dot.
     /// </summary>
     internal static bool FeatureMatches(string grantedFeatureKey, string requiredFeatureKey)
    {
        var granted = AccessFeatureCatalog.NormalizeFeatureKey(grantedFeatureKey);
        var required = AccessFeatureCatalog.NormalizeFeatureKey(requiredFeatureKey);
         return string.Equals(granted, required, StringComparison.OrdinalIgnoreCase) ||
               required.StartsWith(granted + ".", StringComparison.OrdinalIgnoreCase);
    }
     /// <summary>
     /// The actions form a fixed ladder: Manage covers everything; Write covers Update, Execute,
     /// Read and None; Update covers Read and None; Read covers None; Execute and None cover only
     /// themselves. So a granted Write meets a required Update, but a granted Update fails a
     /// required Write.
     /// </summary>
     private static bool ActionCovers(AccessAction granted, AccessAction required)
    {
        return granted switch
        {
            AccessAction.Manage => true,
            AccessAction.Write => required is AccessAction.None or AccessAction.Read or AccessAction.Update or AccessAction.Execute or AccessAction.Write,
            AccessAction.Update => required is AccessAction.None or AccessAction.Read or AccessAction.Update,
            AccessAction.Read => required is AccessAction.None or AccessAction.Read,
            AccessAction.Execute => required == AccessAction.Execute,
            AccessAction.None => required == AccessAction.None,
            _ => false
        };
    }
    public sealed record VisibleModule(
        IAdminModuleUi Module,
        IReadOnlyList<AdminModuleNavItem> NavItems);
}
