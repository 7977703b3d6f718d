/*
 * Code-behind for the administration view of the access-control page. Nearly every member forwards
 * to the page model passed in as the model parameter, which holds the state and does the work;
 * this class maps markup events and derived flags onto it. On first initialization it loads the
 * administration lists only when the model has no users page and no load in progress. The
 * empty-state and risk-badge helpers come from AdminAccessControlPage.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// The access-control page's administration view. It draws the page's own model, which it is
/// handed; these are the page helpers its markup calls.
/// </summary>
public partial class AdminAccessControlAdministration
{
    /// <summary>The parts of the view that report a change to the others.</summary>
    public enum AdministrationControl { Roles }

    [Parameter, EditorRequired] public AdminAccessControlPageModel model { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        base.OnInitialized();
        // The model reads these lists itself when it first loads on this view; coming from
        // another view it has not read them yet.
        if (model.UsersPage is null && !model.UsersLoading)
        {
            await model.RefreshAdministrationAsync();
        }
    }

    private static RenderFragment EmptyState(string icon, string title, string caption) => AdminAccessControlPage.EmptyState(icon, title, caption);

    private static BadgeAppearance RiskBadge(AccessRiskLevel risk) => AdminAccessControlPage.RiskBadge(risk);

    /// <summary>
    /// Only the exact, case-sensitive "Standard" gets Info; any other source gets Success.
    /// </summary>
    private static BadgeAppearance AccessEntityBadge(string source) => source == "Standard" ? BadgeAppearance.Info : BadgeAppearance.Success;

    private string Format(string key, object value) => L[key, value];

    // Role assignment.
    private bool IsStandard => model.AccessMode == AccessManagementMode.Standard;
    /// <summary>
    /// Disabled when no user is selected, when the setup super-administrator is protected, or while
    /// a change is running.
    /// </summary>
    private bool SetupAdministratorRoleDisabled => !model.HasSelectedAssignmentUser || model.IsSetupSuperAdministratorProtected || model.IsMutating;
    private bool SingleDefaultRoleDisabled => SetupAdministratorRoleDisabled;
    /// <summary>
    /// Lists the role keys the user does not yet have, compared case-insensitively. For example,
    /// options [admin, user] with [ADMIN] already set leave [user].
    /// </summary>
    private IReadOnlyList<string> roleOptions => [.. model.RoleKeyOptions.Except(model.EditingRoles, StringComparer.OrdinalIgnoreCase)];
    private bool ShowRoleAssignmentHelpBar => model.HasSelectedAssignmentUser;
    private bool ShowGroupAccessControlBar => model.CanManageGroupAccessControl;
    private AccessRoleDefinition? selectedRole => model.GetEditingRolePermissionRole();

    /// <summary>
    /// Locks a role tag only while the setup protection applies and the key names a system role,
    /// compared case-insensitively.
    /// </summary>
    private bool LockedRole(string roleKey) =>
        model.IsSetupSuperAdministratorProtected && model.Roles.Any(role => role.IsSystem && string.Equals(role.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase));

    private void RemoveRoleTag(string roleKey) => model.RemoveEditingRole(roleKey);

    private Task SaveStateCommand() => model.SaveAdministrationStateAsync();

    // The user list.
    private bool RowMutationsBlocked => model.IsMutating;
    /// <summary>
    /// The row of the user already selected for assignment cannot be selected again.
    /// </summary>
    private bool CanSelectUserRow(AccessControlUserSummary user) => user.Id != model.AssignmentUserId;
    private bool UserRowAdministrationLocked(AccessControlUserSummary user) => model.IsSystemAdministrator(user);
    /// <summary>
    /// The user argument is not used; the button depends only on the people-management permission.
    /// </summary>
    private bool ShowDeleteUserButton(AccessControlUserSummary user) => model.CanManagePeopleAccessControl;
    private Task ReloadUsersAfterSearchAsync(string text) => model.SearchUsersAsync(text);
    private Task AssignmentUserRoleChangedAsync(string roleKey) => model.SetUserRoleFilter(roleKey);
    private Task AssignmentFilterChangedAsync(string value) => model.SetUserAssignmentFilter(value);
    private Task AssignmentUsersPageChangedAsync(int page) => model.SetUserPageAsync(page);
    private Task SelectAssignmentUserAsync(AccessControlUserSummary user) => model.SetAssignmentUser(user.Id);
    private Task UnlockUserAsync(AccessControlUserSummary user) => model.UnlockUserAsync(user);
    private Task DeleteUserAsync(AccessControlUserSummary user) => model.DeletePersonAsync(user.Id);

    private Task EditUserProfileAsync(AccessControlUserSummary user)
    {
        model.OpenUserProfileEditor(user);
        return Task.CompletedTask;
    }

    // The organisation group tree.
    private const string OrgGroupFormColumns = "4";
    private const string OrgGroupDescriptionColumn = "span 4";
    /// <summary>
    /// Locked while a change is running or when no user is selected.
    /// </summary>
    private bool ActionsLocked => model.IsMutating || !model.HasSelectedAssignmentUser;
    /// <summary>
    /// One "— " per level, so depth 2 gives "— — ".
    /// </summary>
    private static string Indent(int depth) => string.Concat(Enumerable.Repeat("— ", depth));
    /// <summary>
    /// The root group cannot be dragged.
    /// </summary>
    private bool CanDragOrgGroup(OrgGroupNode group) => !group.IsRoot && model.CanManageGroupAccessControl;
    private Task ApplyOrgGroupChangesCommand() => model.ApplyOrgGroupAsync();
    private Task ManageOrgGroupMembersAsync(OrgGroupNode group) => model.ToggleOrgGroupMemberAsync(group);
    private void ClearOrgGroupDrag() => model.ClearOrgGroupDrag();

    /// <summary>
    /// Blank code or description parts are dropped, while the member count always appears, for
    /// example "HR · 3 members".
    /// </summary>
    private static string GroupMetadataText(OrgGroupNode group) =>
        string.Join(" · ", new[] { group.Group.Code, group.Group.Description, $"{group.Group.MemberIds.Count} members" }.Where(part => !string.IsNullOrWhiteSpace(part)));

    private Task BeginOrgGroupDragAsync(OrgGroupNode group)
    {
        model.BeginOrgGroupDrag(group);
        return Task.CompletedTask;
    }

    private Task ManageOrgGroupProfilesAsync(OrgGroupNode group)
    {
        model.ManageOrgGroupProfiles(group);
        return Task.CompletedTask;
    }

    // Invitations.
    private static bool CanDeleteInvitation(AccessInvitation invitation) => invitation.Status != AccessInvitationStatus.Accepted;
    private Task ReloadInvitationsAfterSearchAsync(string text) => model.SearchInvitationsAsync(text);
    private Task InvitationsPageChangedAsync(int page) => model.SetInvitationPageAsync(page);
    /// <summary>
    /// Runs the same refresh the first initialization uses, but on demand.
    /// </summary>
    private Task LoadOptionalDataAsync() => model.RefreshAdministrationAsync();

    // App access and the feature catalog.
    private Task SaveClientApplicationCommand() => model.SaveClientApplicationAsync();
    private Task ApplyFeatureChangesCommand() => model.ApplyFeatureAsync();
    private Task LoadFeaturesCommand() => model.ReloadFeaturesAsync();
    private Task ReloadFeaturesAfterSearchAsync(string text) => model.SearchFeaturesAsync(text);
    private Task FeatureSourceFilterChangedAsync(string value) => model.SetFeatureSourceFilter(value);
    private Task FeatureStatusFilterChangedAsync(string value) => model.SetFeatureStatusFilter(value);
    private Task FeatureRiskFilterChangedAsync(string value) => model.SetFeatureRiskFilter(value);
    private Task FeaturesPageChangedAsync(int page) => model.SetFeaturePageAsync(page);

    // Data content scopes.
    private Task ReportWarningAsync(string key, string message)
    {
        // The localized text for key comes first, then a space, then the raw message.
        model.ShowError($"{L[key]} {message}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the Roles control is handled, and its id is passed to the model as the selected role.
    /// </summary>
    private Task AdminControlStateChangedAsync(AdministrationControl control, string id)
    {
        if (control == AdministrationControl.Roles)
        {
            model.SelectAdministrationRole(id);
        }

        return Task.CompletedTask;
    }
}

/// <summary>Option lists the administration view shares.</summary>
public static class AccessControlModel
{
    /// <summary>The options in the order of their labels; the empty "all" option stays first.</summary>
    public static IReadOnlyList<string> SortedRoleOptions(IEnumerable<string> roleKeys, Func<string, string> label) =>
        [.. roleKeys.OrderBy(key => key.Length == 0 ? 0 : 1).ThenBy(label, StringComparer.OrdinalIgnoreCase)];
}
