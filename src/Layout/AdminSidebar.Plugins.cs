using BrinoRex.AccessControl;
using BrinoRex.Admin.Modules;

namespace BrinoRex.Admin.Layout;

public partial class AdminSidebar
{
    /// <summary>
    /// A plugin entry shows when the user holds every policy it lists: a role of that name, or an
    /// allowed effective permission on that feature key without a Deny. No policies means no limit.
    /// </summary>
    private bool PluginPolicyAllowed(IReadOnlyList<string> requiredPolicies)
    {
        return requiredPolicies.All(policy =>
            _currentUser?.IsAuthenticated == true && _currentUser.IsInRole(policy) ||
            _effectivePermissions is { } permissions &&
            permissions.Any(permission => permission.Effect == AccessBindingEffect.Allow && MatchesPolicy(permission, policy)) &&
            !permissions.Any(permission => permission.Effect == AccessBindingEffect.Deny && MatchesPolicy(permission, policy)));
    }

    private static bool MatchesPolicy(EffectivePermission permission, string policy)
        => AdminModuleUiCatalog.FeatureMatches(permission.FeatureKey, policy);
}
