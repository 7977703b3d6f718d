/*
 * Defines the data shapes of access control: status, scope, principal and audit enums; records for
 * users, groups, roles, role bindings, invitations, features and permission grants; and the
 * request and result records that carry changes and permission checks. The records are positional,
 * so each compares by value field by field, but list and array fields compare by reference, not by
 * content. Two members hold logic: the null fallback for replaced product keys and the text form
 * of an invitation role grant.
 */
namespace BrinoRex.AccessControl;

public enum AccessControlUserStatus { Active, Suspended, Disabled, Deleted }

public enum AccessControlScopeType { Global, Tenant, App, Resource }

public enum AccessControlPrincipalType { User, Group }

public enum AccessInvitationStatus { Pending, Accepted, Revoked, Expired }

public enum AccessAuditEventKind { UserChanged, GroupChanged, RoleChanged, RoleGranted, RoleDenied, Revoked, Denied, InvitationChanged, KillSwitched }

public enum AccessDecisionEvidenceKind
{
    /// <summary>
    /// Direct and group bindings each have a separate allow-side kind and deny-side kind of
    /// evidence.
    /// </summary>
    DirectRoleBinding, GroupRoleBinding, SystemRole, LegacyRoleAlias, ResourceBridge, DirectDenyRoleBinding, GroupDenyRoleBinding
}

/// <summary>Ordered from least to most risky.</summary>
public enum AccessRiskLevel { Low, Medium, High, Critical }

/// <summary>
/// PreferredCulture and TimeZoneId may be null here, unlike on RegisterLocalUserRequest, which
/// requires both.
/// </summary>
public sealed record ConsoleUser(
    string Id,
    string Email,
    string DisplayName,
    AccessControlUserStatus Status,
    string? PreferredCulture,
    string? TimeZoneId);

public sealed record AccessGroup(string Id, string Name, string Kind, string? ExternalSourceId = null, string? ExternalGroupKey = null);

public sealed record GroupMembership(string GroupId, string UserId);

public sealed record AccessRoleDefinition(string RoleKey, string DisplayName, string Scope, bool IsSystem, string? Description = null);

/// <summary>
/// Effect decides whether the binding grants or denies the role, and PrincipalType tells whether
/// PrincipalId names a user or a group.
/// </summary>
public sealed record RoleBinding(
    string Id,
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    string RoleKey,
    AccessControlScopeType ScopeType,
    string? ScopeKey,
    AccessBindingEffect Effect);

/// <summary>
/// A new invitation defaults to one use with none spent; RemainingUses stays null unless given, and
/// CreatedAt defaults to DateTimeOffset.MinValue.
/// </summary>
public sealed record AccessInvitation(
    string Id,
    string Email,
    AccessInvitationStatus Status,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<InvitationRoleGrant> Roles,
    DateTimeOffset CreatedAt = default,
    string Interface = "Console",
    int MaxUses = 1,
    int UseCount = 0,
    int? RemainingUses = null,
    bool IsResendable = false,
    bool HasActionLink = false);

public sealed record AccessAuditEvent(string Id, AccessAuditEventKind Kind, string Summary, DateTimeOffset CreatedAt);

/// <summary>
/// Pairs one action with its own risk, so an action can be riskier or safer than the feature's
/// overall Risk.
/// </summary>
public sealed record AccessFeatureAction(AccessAction Action, AccessRiskLevel Risk);

/// <summary>
/// Only Key, DisplayName, Domain, ParentKey, Risk and Actions are required; otherwise the feature
/// defaults to standard, enabled, not custom, with Source "Standard".
/// </summary>
public sealed record AccessFeatureDescriptor(
    string Key,
    string DisplayName,
    string Domain,
    string? ParentKey,
    AccessRiskLevel Risk,
    IReadOnlyList<AccessFeatureAction> Actions,
    string? Icon = null,
    string? Description = null,
    string Source = "Standard",
    string? Group = null,
    bool IsStandard = true,
    bool IsCustom = false,
    bool IsEnabled = true,
    string? IconDescription = null,
    string[]? ReplacesProductFeatureKeys = null)
{
    /// <summary>
    /// Redeclaring the positional property lets a null argument become an empty array, so
    /// constructing with null or leaving the argument out yields [] rather than null.
    /// </summary>
    public string[] ReplacesProductFeatureKeys { get; init; } = ReplacesProductFeatureKeys ?? [];
}

public sealed record AccessPermissionGrant(
    string RoleKey,
    string FeatureKey,
    AccessAction Action,
    AccessControlScopeType? MaxScopeType,
    string? ResourceType,
    bool IsSystem);

public sealed record AccessResourceRef(string ResourceType, string ResourceId);

/// <summary>
/// AppKey, Resource and TenantKey are each optional, so one request can name any mix of app,
/// resource and tenant context.
/// </summary>
public sealed record AccessPermissionRequest(
    string UserId,
    string FeatureKey,
    AccessAction Action,
    string? AppKey,
    AccessResourceRef? Resource,
    string? TenantKey);

/// <summary>
/// Names the role, the user or group whose binding contributed, and the scope at which that binding
/// was made.
/// </summary>
public sealed record AccessDecisionEvidence(
    AccessDecisionEvidenceKind Kind,
    string Summary,
    string RoleKey,
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    AccessControlScopeType ScopeType,
    string? ScopeKey);

public sealed record AccessDecision(bool Allowed, string? DenialReason, IReadOnlyList<AccessDecisionEvidence> Evidence);

public sealed record InvitationRoleGrant(string RoleKey, AccessControlScopeType ScopeType, string? ScopeKey)
{
    /// <summary>
    /// A null ScopeKey prints the bare role key whatever the scope type; otherwise the scope type
    /// and key follow in brackets. Example: ("viewer", Tenant, "acme") gives "viewer (Tenant
    /// acme)", and ("viewer", Tenant, null) gives "viewer".
    /// </summary>
    public override string ToString() => ScopeKey is null ? RoleKey : $"{RoleKey} ({ScopeType} {ScopeKey})";
}

/// <summary>
/// Unlike UpdateUserRequest, culture and time zone are required here, and Roles uses the same grant
/// shape as invitations.
/// </summary>
public sealed record RegisterLocalUserRequest(
    string? ExternalKey,
    string Email,
    string DisplayName,
    string? AvatarUrl,
    AccessControlUserStatus Status,
    string PreferredCulture,
    string TimeZoneId,
    IReadOnlyList<InvitationRoleGrant> Roles,
    string? MetadataJson);

public sealed record UpdateUserRequest(
    string DisplayName,
    AccessControlUserStatus Status,
    string? PreferredCulture,
    string? TimeZoneId,
    string? MetadataJson);

public sealed record CreateGroupRequest(string Name, string Kind, string? ExternalSourceId, string? ExternalGroupKey, string? MetadataJson);

public sealed record UpdateGroupRequest(string Name, string Kind, string? ExternalSourceId, string? ExternalGroupKey, string? MetadataJson);

public sealed record UpsertRoleDefinitionRequest(
    string RoleKey,
    string DisplayName,
    string Scope,
    string? Description,
    string? ParentRoleKey,
    string? MetadataJson);

public sealed record ReplaceRolePermissionsRequest(string RoleKey, IReadOnlyList<AccessPermissionGrant> Permissions, string? Reason);

/// <summary>
/// Carries the same principal, role, scope and effect fields as RoleBinding, plus an optional
/// Condition, but has no binding Id.
/// </summary>
public sealed record GrantRoleRequest(
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    string RoleKey,
    AccessControlScopeType ScopeType,
    string? ScopeKey,
    string? Condition,
    AccessBindingEffect Effect);

public sealed record CreateInvitationRequest(
    string Email,
    IReadOnlyList<InvitationRoleGrant> Roles,
    DateTimeOffset? ExpiresAt,
    string? Message,
    string? MetadataJson);

/// <summary>
/// The token is returned beside the invitation rather than inside it, because AccessInvitation has
/// no token field.
/// </summary>
public sealed record CreateInvitationResult(AccessInvitation Invitation, string Token);

public sealed record AcceptInvitationResult(ConsoleUser User, AccessInvitation Invitation);

public sealed record CurrentAccessControlUserResult(ConsoleUser User, IReadOnlyList<EffectivePermission> Permissions);

/// <summary>
/// Whether an app resource may be used at all, and the features a person must hold for it.
/// </summary>
public sealed record ConfigureAppAccessRequest(
    string ResourceType,
    string ResourceId,
    string? TargetName,
    IReadOnlyList<string> RequiredFeatureKeys,
    bool IsAllowed);

/// <summary>How people get roles: Standard binds roles on the role pages; Legacy edits each person's role set.</summary>
public enum AccessManagementMode { Standard, Legacy }

public sealed record AccessControlSettings(AccessManagementMode AccessMode);

/// <summary>One page of a list the server filtered, with the count of all that matched.</summary>
public sealed record AccessControlPage<T>(IReadOnlyList<T> Items, int TotalCount);

public sealed record AccessControlUserSummary(
    string Id,
    string Email,
    string DisplayName,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> DeniedRoles,
    bool IsCurrentUser,
    bool IsRoleAdministrator,
    bool IsLockedOut);

/// <summary>A person's own global roles and administrator flags, as the role assignment editor saves them.</summary>
public sealed record UserRoleAssignment(string UserId, IReadOnlyList<string> Roles, bool IsSetupAdministrator, bool IsSystemAdministrator);

/// <summary>A node of an organisation group tree; the tree's root has no parent.</summary>
public sealed record AccessOrgGroup(string Id, string TreeKey, string? ParentId, string Name, string? Code, string? Description, IReadOnlyList<string> MemberIds);

public sealed record UpsertOrgGroupRequest(string TreeKey, string? ParentId, string Name, string? Code, string? Description);

public sealed record AccessClientApplication(string ClientId, string DisplayName, IReadOnlyList<AccessClientInterfaceRule> InterfaceRules);

public sealed record AccessClientInterfaceRule(
    string ClientInterfaceId,
    string Kind,
    string? DisplayKind,
    bool IsAllowed,
    string AllowedOriginsText,
    string RedirectUrisText,
    bool ClientShouldCheckPkce,
    bool IsManaged);

/// <summary>
/// Carries the editable fields of AccessFeatureDescriptor except ParentKey, Source and Actions;
/// ReplacesProductFeatureKeys is non-nullable here.
/// </summary>
public sealed record UpsertFeatureRequest(
    string Key,
    string DisplayName,
    string? Group,
    string Domain,
    AccessRiskLevel Risk,
    string? Description,
    string? Icon,
    string? IconDescription,
    IReadOnlyList<string> ReplacesProductFeatureKeys,
    bool IsStandard,
    bool IsCustom,
    bool IsEnabled);

/// <summary>The organisation groups whose data a role may see.</summary>
public sealed record DataContentScope(string RoleKey, IReadOnlyList<string> OrgGroupIds);
