namespace BrinoRex.AccessControl;

public enum AccessControlUserStatus { Active, Suspended, Disabled, Deleted }

public enum AccessControlScopeType { Global, Tenant, App, Resource }

public enum AccessControlPrincipalType { User, Group }

public enum AccessInvitationStatus { Pending, Accepted, Revoked, Expired }

public enum AccessAuditEventKind { UserChanged, GroupChanged, RoleChanged, RoleGranted, RoleDenied, Revoked, Denied, InvitationChanged, KillSwitched }

public enum AccessDecisionEvidenceKind
{
    DirectRoleBinding, GroupRoleBinding, SystemRole, LegacyRoleAlias, ResourceBridge, DirectDenyRoleBinding, GroupDenyRoleBinding
}

/// <summary>Ordered from least to most risky.</summary>
public enum AccessRiskLevel { Low, Medium, High, Critical }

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

public sealed record RoleBinding(
    string Id,
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    string RoleKey,
    AccessControlScopeType ScopeType,
    string? ScopeKey,
    AccessBindingEffect Effect);

public sealed record AccessInvitation(
    string Id,
    string Email,
    AccessInvitationStatus Status,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<InvitationRoleGrant> Roles);

public sealed record AccessAuditEvent(string Id, AccessAuditEventKind Kind, string Summary, DateTimeOffset CreatedAt);

public sealed record AccessFeatureAction(AccessAction Action, AccessRiskLevel Risk);

public sealed record AccessFeatureDescriptor(
    string Key,
    string DisplayName,
    string Domain,
    string? ParentKey,
    AccessRiskLevel Risk,
    IReadOnlyList<AccessFeatureAction> Actions,
    string? Icon = null);

public sealed record AccessPermissionGrant(
    string RoleKey,
    string FeatureKey,
    AccessAction Action,
    AccessControlScopeType? MaxScopeType,
    string? ResourceType,
    bool IsSystem);

public sealed record AccessResourceRef(string ResourceType, string ResourceId);

public sealed record AccessPermissionRequest(
    string UserId,
    string FeatureKey,
    AccessAction Action,
    string? AppKey,
    AccessResourceRef? Resource,
    string? TenantKey);

public sealed record AccessDecisionEvidence(
    AccessDecisionEvidenceKind Kind,
    string Summary,
    string RoleKey,
    AccessControlPrincipalType PrincipalType,
    string PrincipalId,
    AccessControlScopeType ScopeType,
    string? ScopeKey);

public sealed record AccessDecision(bool Allowed, string? DenialReason, IReadOnlyList<AccessDecisionEvidence> Evidence);

public sealed record InvitationRoleGrant(string RoleKey, AccessControlScopeType ScopeType, string? ScopeKey);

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
