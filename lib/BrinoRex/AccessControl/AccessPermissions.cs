namespace BrinoRex.AccessControl;

/// <summary>
/// What a permission lets its holder do with a feature.
/// </summary>
public enum AccessAction
{
    None,
    Read,
    View,
    Update,
    Edit,
    Change,
    Write,
    Share,
    Execute,
    Run,
    Evaluate,
    Approve,
    Manage
}

public enum AccessBindingEffect
{
    Allow,
    Deny
}

/// <summary>
/// A permission that applies to the signed-in person through their role bindings.
/// </summary>
public sealed record EffectivePermission(string FeatureKey, AccessAction Action, AccessBindingEffect Effect);

/// <summary>
/// A permission a page or module requires.
/// </summary>
public sealed record AccessPermissionRef(string FeatureKey, AccessAction Action);

/// <summary>
/// The role names that open the admin console.
/// </summary>
public static class AccessControlRoles
{
    public static IReadOnlyList<string> ConsoleAccessRoles { get; } = ["console-user", "console-admin"];

    public static IReadOnlyList<string> ConsoleManagementRoles { get; } = ["console-admin"];

    public static IReadOnlyList<string> BootstrapAdminRoles { get; } = ["admin"];
}

/// <summary>
/// Feature keys are dot-separated, lower-case names such as <c>admin.access-control</c>.
/// </summary>
public static partial class AccessFeatureCatalog
{
    public static string NormalizeFeatureKey(string featureKey)
        => (featureKey ?? "").Trim().Trim('.').ToLowerInvariant();
}
