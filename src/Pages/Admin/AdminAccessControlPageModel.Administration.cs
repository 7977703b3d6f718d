/*
 * Runs the access-control administration screen. It holds the search, filter, paging and form
 * state for the user, invitation and feature lists, the organisation group tree, role assignment
 * and the client application's interface rules, and turns each edit into a server call.
 * LoadAdministrationAsync first reads the settings, the groups and the client application in turn,
 * then starts the three list queries together. Each list query goes through QueryAsync, where a
 * per-list counter lets only the newest answer land. Search, filter and page-size setters go back
 * to the first page before querying, while page setters keep the filters. Changes sent to the
 * server go through RunMutationAsync.
 */
using BrinoRex.AccessControl;
using Microsoft.JSInterop;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>A node of the shown organisation group tree, in tree order.</summary>
public sealed record OrgGroupNode(AccessOrgGroup Group, int Depth, bool IsRoot, bool IsSelected)
{
    /// <summary>
    /// Id and Name pass through to the wrapped group, so the view and OrgGroupParentOptions can use
    /// a node directly.
    /// </summary>
    public string Id => Group.Id;
    public string Name => Group.Name;
}

/// <summary>The hint shown for a role that the assignment editor can give.</summary>
public sealed record AccessRoleAssignmentHelp(string RoleKey, bool IsBuiltIn, string AssignmentHint);

/// <summary>
/// The administration view: role assignment, the paged user, invitation and feature lists, the
/// organisation group tree, the client application's interface rules and the feature catalog.
/// Each list is a page the server filters; a change runs through RunMutationAsync, whose reload
/// queries the lists again while this view is shown.
/// </summary>
public sealed partial class AdminAccessControlPageModel
{
    /// <summary>
    /// All is the value that each filter option list puts first and that each filter starts at; the
    /// label methods compare against it to pick their catch-all text.
    /// </summary>
    private const string All = "";
    /// <summary>
    /// The role key that IsSystemAdministrator matches ignoring case, and that
    /// DisabledAssignmentRoles locks outside Legacy mode.
    /// </summary>
    private const string SystemAdminRole = "SystemAdmin";
    /// <summary>
    /// Searched for the IJSRuntime used to copy invitation links; when it is null or has no such
    /// service, copying does nothing.
    /// </summary>
    private IServiceProvider? _services;
    /// <summary>
    /// One counter per list. QueryAsync increments it for each query and compares it again after
    /// the await. Example: user queries 3 and 4 overlap and 3 answers last; 3 differs from the
    /// counter's 4, so that answer is dropped.
    /// </summary>
    private int _usersQuery, _invitationsQuery, _featuresQuery;
    /// <summary>
    /// Set by BeginOrgGroupDrag and read once by DropOrgGroupAsync, which clears it first, so a
    /// second drop without a new drag does nothing.
    /// </summary>
    private string? _draggingOrgGroupId;
    /// <summary>
    /// Read by IsOrgGroupManagingProfiles to mark the group whose profile administration was
    /// opened.
    /// </summary>
    private string? _managingProfilesGroupId;
    /// <summary>
    /// Null means the group form creates a new group; otherwise ApplyOrgGroupAsync updates this
    /// group and OrgGroups marks its node as selected.
    /// </summary>
    private string? _editingOrgGroupId;
    /// <summary>
    /// Working copy of the client application's interface rules. EditInterfaceRule replaces entries
    /// here, and SaveClientApplicationAsync sends this copy.
    /// </summary>
    private List<AccessClientInterfaceRule> _editingInterfaceRules = [];
    /// <summary>
    /// The groups of every tree as last loaded; OrgGroups and OrgGroupTreeOptions filter it by tree
    /// key.
    /// </summary>
    private IReadOnlyList<AccessOrgGroup> _orgGroups = [];
    /// <summary>
    /// The assignment as read from the server or returned by the last save. It is kept apart from
    /// the Editing values, so IsSetupSuperAdministratorProtected looks at stored flags rather than
    /// unsaved edits.
    /// </summary>
    private UserRoleAssignment? _loadedAssignment;

    /// <summary>
    /// Each check asks for the current user's permission on one access-control area: the feature
    /// catalog needs Manage, the others Approve.
    /// </summary>
    public bool CanManagePeopleAccessControl => HasCurrentPermission("admin.access-control.people", AccessAction.Approve);
    public bool CanManageGroupAccessControl => HasCurrentPermission("admin.access-control.groups", AccessAction.Approve);
    public bool CanManageRoleAccessControl => HasCurrentPermission("admin.access-control.roles", AccessAction.Approve);
    public bool CanManageInvitationAccessControl => HasCurrentPermission("admin.access-control.invitations", AccessAction.Approve);
    public bool CanManageAppAccessControl => HasCurrentPermission("admin.access-control.app-access", AccessAction.Approve);
    public bool CanManageFeatureCatalog => HasCurrentPermission("admin.access-control.features", AccessAction.Manage);
    public bool CanManageDataContentScopes => HasCurrentPermission("admin.access-control.data-scopes", AccessAction.Approve);

    /// <summary>
    /// IsSaving, UsersCommitting and InvitationCommitting all mirror the shared IsMutating flag, so
    /// any running change marks both lists busy.
    /// </summary>
    public bool IsSaving => IsMutating;

    // Role assignment for a selected user.
    public AccessManagementMode AccessMode { get; private set; } = AccessManagementMode.Legacy;
    public bool ShowLegacyAssignmentEditor => AccessMode == AccessManagementMode.Legacy;
    public string AssignmentUserId { get; private set; } = "";
    /// <summary>
    /// SetAssignmentUser turns null into empty, so an empty id means no user; loading and saving
    /// the assignment are then skipped.
    /// </summary>
    public bool HasSelectedAssignmentUser => !string.IsNullOrEmpty(AssignmentUserId);
    public IReadOnlyList<string> EditingRoles { get; private set; } = [];
    public bool EditingSetupAdministrator { get; private set; }
    public bool EditingSystemAdministrator { get; private set; }
    public bool HasEditingSetupAdministrator => EditingSetupAdministrator;
    /// <summary>The setup super administrator (setup and system administrator at once) keeps its roles and flags.</summary>
    public bool IsSetupSuperAdministratorProtected => _loadedAssignment is { IsSetupAdministrator: true, IsSystemAdministrator: true };
    public IReadOnlyList<string> AssignableUserOptions => UserIdOptions;
    /// <summary>
    /// Outside Legacy mode the SystemAdmin role is offered as disabled in the editor; in Legacy
    /// mode no role is disabled.
    /// </summary>
    public IReadOnlyList<string> DisabledAssignmentRoles => ShowLegacyAssignmentEditor ? [] : [SystemAdminRole];
    /// <summary>
    /// One hint per defined role, in the order of Roles. The built-in flag is the role's IsSystem,
    /// and the hint reads as display name, colon, description.
    /// </summary>
    public IReadOnlyList<AccessRoleAssignmentHelp> AssignableRoleHelps =>
        [.. Roles.Select(role => new AccessRoleAssignmentHelp(role.RoleKey, role.IsSystem, $"{role.DisplayName}: {role.Description}"))];

    // The user list.
    public AccessControlPage<AccessControlUserSummary>? UsersPage { get; private set; }
    /// <summary>
    /// QueryAsync sets this flag for each user query and clears it only when the newest query
    /// finishes.
    /// </summary>
    public bool UsersLoading { get; private set; }
    public bool UsersCommitting => IsMutating;
    public bool UsersBusy => UsersLoading || UsersCommitting;
    /// <summary>
    /// Turns true with the first users page and stays true during later loads, because the old page
    /// is kept until a new answer is applied.
    /// </summary>
    public bool HasUserListSnapshot => UsersPage is not null;
    public string UserSearch { get; private set; } = "";
    public string UserRoleFilter { get; private set; } = All;
    public string UserAssignmentFilter { get; private set; } = All;
    public string UserDisplayFilter { get; private set; } = All;
    public string UserRoleAdminFilter { get; private set; } = All;
    public string UserLockoutFilter { get; private set; } = All;
    /// <summary>
    /// Filters, search and page size reset this to 0; SetUserPageAsync sets it as given.
    /// </summary>
    public int UserPage { get; private set; }
    public int UserPageSize { get; private set; } = 10;
    public IReadOnlyList<int> UserPageSizeOptions { get; } = [10, 25, 50];
    /// <summary>
    /// All comes first, then the role keys.
    /// </summary>
    public IReadOnlyList<string> AllowedUserRoles => [All, .. RoleKeyOptions];
    public IReadOnlyList<string> AssignmentOptions { get; } = [All, "assigned", "unassigned"];
    public IReadOnlyList<string> DisplayFilterOptions { get; } = [All, "active", "inactive"];
    public IReadOnlyList<string> RoleAdminFilterOptions { get; } = [All, "admins", "others"];
    public IReadOnlyList<string> LockoutFilterOptions { get; } = [All, "locked", "unlocked"];

    // The organisation group tree.
    public string OrgGroupTreeKey { get; private set; } = "";
    public string OrgGroupParentId { get; private set; } = "";
    public string OrgGroupName { get; private set; } = "";
    public string OrgGroupCode { get; private set; } = "";
    public string OrgGroupDescription { get; private set; } = "";
    /// <summary>
    /// The distinct tree keys of the loaded groups, compared ordinally, so keys differing only in
    /// case count as two trees.
    /// </summary>
    public IReadOnlyList<string> OrgGroupTreeOptions => [.. _orgGroups.Select(group => group.TreeKey).Distinct(StringComparer.Ordinal)];
    /// <summary>
    /// The ids of the shown tree's nodes, in the same depth-first order as OrgGroups.
    /// </summary>
    public IReadOnlyList<string> OrgGroupParentOptions => [.. OrgGroups.Select(node => node.Id)];

    /// <summary>The chosen tree in depth-first order, each group under its parent, siblings by name.</summary>
    public IReadOnlyList<OrgGroupNode> OrgGroups
    {
        // Rebuilt on every read, so after a tree key change or a reload, callers such as
        // ClearOrgGroupForm see the current tree.
        get
        {
            // Only groups of the chosen tree key are walked.
            var tree = _orgGroups.Where(group => group.TreeKey == OrgGroupTreeKey).ToList();
            var nodes = new List<OrgGroupNode>();
            // Recursive walk. Each call emits the children of parentId sorted by name, ignoring
            // case, and after each child it descends into that child's children at depth + 1
            // before moving to the next sibling.
            void Add(string? parentId, int depth)
            {
                foreach (var group in tree.Where(group => group.ParentId == parentId).OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // IsRoot means the group has no parent; IsSelected marks the group loaded into
                    // the form.
                    nodes.Add(new OrgGroupNode(group, depth, group.ParentId is null, group.Id == _editingOrgGroupId));
                    Add(group.Id, depth + 1);
                }
            }

            // Starting from null reaches only groups that hang under a parentless group. Example:
            // roots A and B, with C under A, gives A at depth 0, C at 1, then B at 0.
            Add(null, 0);
            return nodes;
        }
    }

    // Invitations.
    public bool InvitationsLoading { get; private set; }
    public bool InvitationCommitting => IsMutating;
    public bool InvitationsBusy => InvitationsLoading || InvitationCommitting;
    /// <summary>
    /// Turns true with the first applied invitation page, so the view can tell "not loaded yet"
    /// from "empty".
    /// </summary>
    public bool HasInvitationListSnapshot { get; private set; }
    public string InvitationSearch { get; private set; } = "";
    public string InvitationScopeFilter { get; private set; } = All;
    public string InvitationStatusFilter { get; private set; } = All;
    public int InvitationPage { get; private set; }
    public int InvitationPageSize { get; private set; } = 10;
    /// <summary>
    /// Total number of matches on the server, taken from the last applied page, for the pager.
    /// </summary>
    public int InvitationTotalCount { get; private set; }
    public IReadOnlyList<int> InvitationPageSizeOptions { get; } = [10, 25, 50];
    /// <summary>
    /// All, then the enum member names, so the chosen filter is sent as the name text.
    /// </summary>
    public IReadOnlyList<string> InvitationScopeFilterOptions { get; } = [All, .. Enum.GetNames<AccessControlScopeType>()];
    public IReadOnlyList<string> InvitationStatusFilterOptions { get; } = [All, .. Enum.GetNames<AccessInvitationStatus>()];

    // App access.
    public AccessClientApplication? ClientApplication { get; private set; }

    // The feature catalog.
    public string FeatureKeyInput { get; private set; } = "";
    public string FeatureDisplayName { get; private set; } = "";
    public string FeatureGroup { get; private set; } = "";
    public string FeatureDomain { get; private set; } = "";
    public AccessRiskLevel FeatureRisk { get; private set; } = AccessRiskLevel.Low;
    public string FeatureDescription { get; private set; } = "";
    public string FeatureIconHint { get; private set; } = "";
    public string FeatureIconDescription { get; private set; } = "";
    public string FeatureReplacesProductFeatureKeyText { get; private set; } = "";
    /// <summary>
    /// A new feature starts as custom and enabled but not standard; ClearFeatureForm restores the
    /// same defaults.
    /// </summary>
    public bool FeatureIsStandard { get; private set; }
    public bool FeatureIsCustom { get; private set; } = true;
    public bool FeatureIsEnabled { get; private set; } = true;
    public bool IsEditingFeature { get; private set; }
    public bool FeaturesLoading { get; private set; }
    public string FeatureSearch { get; private set; } = "";
    /// <summary>
    /// Holds All, "Standard" or "Custom" from FeatureSourceFilterOptions.
    /// </summary>
    public string FeatureFilterSourceText { get; private set; } = All;
    public string FeatureFilterStatus { get; private set; } = All;
    public string FeatureFilterRisk { get; private set; } = All;
    public int FeaturePage { get; private set; }
    public int FeaturePageSize { get; private set; } = 10;
    public int FeatureTotalCount { get; private set; }
    public IReadOnlyList<int> FeaturePageSizeOptions { get; } = [10, 25, 50];
    public IReadOnlyList<AccessRiskLevel> FeatureRiskOptions { get; } = Enum.GetValues<AccessRiskLevel>();
    public IReadOnlyList<string> FeatureRiskFilterOptions { get; } = [All, .. Enum.GetNames<AccessRiskLevel>()];
    public IReadOnlyList<string> FeatureSourceFilterOptions { get; } = [All, "Standard", "Custom"];
    public IReadOnlyList<string> FeatureStatusFilterOptions { get; } = [All, "enabled", "disabled"];

    // The nine flags of the permission draft; together they choose the draft's action.
    public bool PermissionDraftRead { get; private set; }
    public bool PermissionDraftCreate { get; private set; }
    public bool PermissionDraftUpdate { get; private set; }
    public bool PermissionDraftDelete { get; private set; }
    public bool PermissionDraftAssignRoles { get; private set; }
    public bool PermissionDraftOverride { get; private set; }
    public bool PermissionDraftRequiresApproval { get; private set; }
    public bool PermissionDraftAllowDelegation { get; private set; }
    public bool PermissionDraftAllowSupportAccess { get; private set; }

    /// <summary>
    /// Each setter stores one flag, then SetPermissionDraftFlag works out the action again from all
    /// nine flags.
    /// </summary>
    public void SetPermissionDraftRead(bool value) => SetPermissionDraftFlag(() => PermissionDraftRead = value);
    public void SetPermissionDraftCreate(bool value) => SetPermissionDraftFlag(() => PermissionDraftCreate = value);
    public void SetPermissionDraftUpdate(bool value) => SetPermissionDraftFlag(() => PermissionDraftUpdate = value);
    public void SetPermissionDraftDelete(bool value) => SetPermissionDraftFlag(() => PermissionDraftDelete = value);
    public void SetPermissionDraftAssignRoles(bool value) => SetPermissionDraftFlag(() => PermissionDraftAssignRoles = value);
    public void SetPermissionDraftOverride(bool value) => SetPermissionDraftFlag(() => PermissionDraftOverride = value);
    public void SetPermissionDraftRequiresApproval(bool value) => SetPermissionDraftFlag(() => PermissionDraftRequiresApproval = value);
    public void SetPermissionDraftAllowDelegation(bool value) => SetPermissionDraftFlag(() => PermissionDraftAllowDelegation = value);
    public void SetPermissionDraftAllowSupportAccess(bool value) => SetPermissionDraftFlag(() => PermissionDraftAllowSupportAccess = value);

    /// <summary>
    /// The highest action the ticked flags ask for becomes the draft's action, when the feature
    /// offers it: Read reads; Create, Update and Delete write; assigning roles, approvals and
    /// delegation approve; override and support access manage.
    /// </summary>
    private void SetPermissionDraftFlag(Action set)
    {
        set();
        // Manage beats Approve, Approve beats Write, and Write beats Read; with no flag ticked the
        // action is Read. Example: Create and AssignRoles ticked gives Approve.
        var wanted = PermissionDraftOverride || PermissionDraftAllowSupportAccess ? AccessAction.Manage
            : PermissionDraftAssignRoles || PermissionDraftRequiresApproval || PermissionDraftAllowDelegation ? AccessAction.Approve
            : PermissionDraftCreate || PermissionDraftUpdate || PermissionDraftDelete ? AccessAction.Write
            : AccessAction.Read;
        // When the feature's action options lack the wanted action, PermissionDraftAction keeps
        // its previous value instead of falling back to a lower one.
        if (GetPermissionDraftActionOptions().Contains(wanted))
        {
            PermissionDraftAction = wanted;
        }

        // Redraws even when the action stayed the same, because a flag changed.
        NotifyChanged();
    }

    /// <summary>Reads every list of the administration view again and redraws it.</summary>
    public async Task RefreshAdministrationAsync()
    {
        // Runs with CancellationToken.None, so a refresh goes on until it ends.
        await LoadAdministrationAsync(CancellationToken.None);
        // QueryAsync already redraws for each list; this call redraws once more after all three
        // have finished.
        NotifyChanged();
    }

    private async Task LoadAdministrationAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Settings, groups and the client application load one after another. An
            // HttpRequestException stops that sequence and records its message, but the list
            // queries below still run.
            AccessMode = (await _accessControl.GetSettingsAsync(cancellationToken)).AccessMode;
            _orgGroups = await _accessControl.ListOrgGroupsAsync(cancellationToken);
            // Keeps the chosen tree if it still exists; otherwise it picks the first tree key, or
            // empty when there are no groups.
            if (!OrgGroupTreeOptions.Contains(OrgGroupTreeKey))
            {
                OrgGroupTreeKey = OrgGroupTreeOptions.FirstOrDefault() ?? "";
            }

            ClientApplication = await _accessControl.GetClientApplicationAsync(cancellationToken);
            // Builds a new list, so replacing entries leaves ClientApplication's own rule list as
            // loaded until SaveClientApplicationAsync.
            _editingInterfaceRules = [.. ClientApplication.InterfaceRules];
        }
        catch (HttpRequestException exception)
        {
            ErrorMessage = exception.Message;
        }

        // The three lists query in parallel. Each has its own counter and loading flag, so they
        // neither wait for nor overwrite one another.
        await Task.WhenAll(LoadUsersAsync(), LoadInvitationsAsync(), LoadFeaturesAsync());
    }

    /// <summary>Runs one list query; an answer that a newer query of the same list overtook is dropped.</summary>
    private async Task QueryAsync<T>(Func<int> next, Func<int> current, Action<bool> loading, Func<Task<T>> query, Action<T> apply)
    {
        // next() claims a new id; current() is read after the await to see whether a later call
        // has claimed a newer one.
        var id = next();
        // The loading flag and the redraw come before the request, so the view shows the busy
        // state at once.
        loading(true);
        NotifyChanged();
        try
        {
            var result = await query();
            // A stale answer is thrown away, so an older, slower query cannot replace the newer
            // page.
            if (id == current())
            {
                apply(result);
            }
        }
        catch (HttpRequestException exception)
        {
            // The error message is set whether or not a newer query has started.
            ErrorMessage = exception.Message;
        }
        finally
        {
            // Only the newest query clears the loading flag. A stale query that finishes first
            // leaves the flag set for the newer one that is still running.
            if (id == current())
            {
                loading(false);
            }

            NotifyChanged();
        }
    }

    /// <summary>
    /// Each query sends every user filter plus the page and size, and the answer replaces UsersPage
    /// whole.
    /// </summary>
    private Task LoadUsersAsync() => QueryAsync(() => ++_usersQuery, () => _usersQuery, value => UsersLoading = value,
        () => _accessControl.QueryUsersAsync(UserSearch, UserRoleFilter, UserAssignmentFilter, UserDisplayFilter, UserRoleAdminFilter, UserLockoutFilter, UserPage, UserPageSize, CancellationToken.None),
        page => UsersPage = page);

    /// <summary>
    /// Items, total count and the snapshot flag are set together from one answer.
    /// </summary>
    private Task LoadInvitationsAsync() => QueryAsync(() => ++_invitationsQuery, () => _invitationsQuery, value => InvitationsLoading = value,
        () => _accessControl.QueryInvitationsAsync(InvitationSearch, InvitationScopeFilter, InvitationStatusFilter, InvitationPage, InvitationPageSize, CancellationToken.None),
        page => (Invitations, InvitationTotalCount, HasInvitationListSnapshot) = (page.Items, page.TotalCount, true));

    private Task LoadFeaturesAsync() => QueryAsync(() => ++_featuresQuery, () => _featuresQuery, value => FeaturesLoading = value,
        () => _accessControl.QueryFeaturesAsync(FeatureSearch, FeatureFilterSourceText, FeatureFilterStatus, FeatureFilterRisk, FeaturePage, FeaturePageSize, CancellationToken.None),
        page => (Features, FeatureTotalCount) = (page.Items, page.TotalCount));

    // Role assignment.
    public async Task SetAssignmentUser(string userId)
    {
        // Clears the previous user's roles and flags before loading, so an empty selection or a
        // failed load leaves an empty editor rather than the old user's data.
        AssignmentUserId = userId ?? "";
        _loadedAssignment = null;
        EditingRoles = [];
        EditingSetupAdministrator = EditingSystemAdministrator = false;
        if (HasSelectedAssignmentUser)
        {
            try
            {
                // The loaded assignment is kept for the protection check, and its values seed the
                // editable copies.
                _loadedAssignment = await _accessControl.GetUserAssignmentAsync(AssignmentUserId, CancellationToken.None);
                EditingRoles = _loadedAssignment.Roles;
                EditingSetupAdministrator = _loadedAssignment.IsSetupAdministrator;
                EditingSystemAdministrator = _loadedAssignment.IsSystemAdministrator;
            }
            catch (HttpRequestException exception)
            {
                ErrorMessage = exception.Message;
            }
        }

        NotifyChanged();
    }

    public void AddEditingRole(string roleKey)
    {
        // Blank keys and keys already present, ignoring case, are skipped without a redraw.
        if (!string.IsNullOrWhiteSpace(roleKey) && !EditingRoles.Contains(roleKey, StringComparer.OrdinalIgnoreCase))
        {
            // Builds a new list each time, so the roles list taken from the loaded assignment is
            // not changed.
            EditingRoles = [.. EditingRoles, roleKey];
            NotifyChanged();
        }
    }

    public void RemoveEditingRole(string roleKey)
    {
        // Removes every match, ignoring case, and redraws even when nothing matched.
        EditingRoles = [.. EditingRoles.Where(role => !string.Equals(role, roleKey, StringComparison.OrdinalIgnoreCase))];
        NotifyChanged();
    }

    public void SetEditingSetupAdministrator(bool value)
    {
        EditingSetupAdministrator = value;
        NotifyChanged();
    }

    public void SetEditingSystemAdministrator(bool value)
    {
        EditingSystemAdministrator = value;
        NotifyChanged();
    }

    /// <summary>Saves the selected user's roles and flags, then the role permissions being edited.</summary>
    public async Task SaveAdministrationStateAsync()
    {
        // With no user selected, only the role permissions can be saved.
        if (HasSelectedAssignmentUser)
        {
            var assignment = new UserRoleAssignment(AssignmentUserId, EditingRoles, EditingSetupAdministrator, EditingSystemAdministrator);
            // The server's answer becomes the loaded assignment.
            await RunMutationAsync(async ct => _loadedAssignment = await _accessControl.SaveUserAssignmentAsync(assignment, ct), "Role assignment saved.");
        }

        // Built-in (IsSystem) roles are not saved here. A pending error message, such as one set
        // by the assignment save just above, also skips the permission save.
        if (GetEditingRolePermissionRole() is { IsSystem: false } && ErrorMessage is null)
        {
            await SaveRolePermissionsAsync();
        }
    }

    /// <summary>
    /// Ids of users on the current users page who hold any editing role, ignoring case. Users on
    /// other pages are not included. Example: editing roles [Editor] with page users U1 [editor]
    /// and U2 [Viewer] gives [U1].
    /// </summary>
    public string[] GetRoleMembersDraftOwnerIds() =>
        [.. (UsersPage?.Items ?? []).Where(user => user.Roles.Intersect(EditingRoles, StringComparer.OrdinalIgnoreCase).Any()).Select(user => user.Id)];

    /// <summary>Chooses the role whose permissions the administration view edits, without opening the dialog.</summary>
    public void SelectAdministrationRole(string roleKey)
    {
        // The role key must match exactly, including case; an unknown key changes nothing and does
        // not redraw.
        if (Roles.FirstOrDefault(role => role.RoleKey == roleKey) is { } role)
        {
            PrepareRolePermissionEditor(role);
            // Prepares the same editor state as the dialog, but keeps the dialog closed.
            EditRolePermissionsDialogOpen = false;
            NotifyChanged();
        }
    }

    public bool IsSystemAccessRole(AccessRoleDefinition role) => role.IsSystem;

    // The user list.
    public Task RequestUsersSearch(string text) => SearchUsersAsync(text);

    /// <summary>
    /// Null search text becomes empty.
    /// </summary>
    public Task SearchUsersAsync(string text)
    {
        UserSearch = text ?? "";
        return ReloadUsersFromFirstPageAsync();
    }

    public Task SetUserRoleFilter(string value) => ReloadUsersFromFirstPageAsync(() => UserRoleFilter = value ?? All);
    public Task SetUserAssignmentFilter(string value) => ReloadUsersFromFirstPageAsync(() => UserAssignmentFilter = value ?? All);
    public Task SetUserDisplayFilter(string value) => ReloadUsersFromFirstPageAsync(() => UserDisplayFilter = value ?? All);
    public Task SetUserRoleAdminFilter(string value) => ReloadUsersFromFirstPageAsync(() => UserRoleAdminFilter = value ?? All);
    public Task SetUserLockoutFilter(string value) => ReloadUsersFromFirstPageAsync(() => UserLockoutFilter = value ?? All);
    /// <summary>
    /// Changing the page size also goes back to the first page.
    /// </summary>
    public Task SetUserPageSize(int value) => ReloadUsersFromFirstPageAsync(() => UserPageSize = value);

    /// <summary>
    /// Keeps the search and filters and only moves to the given page.
    /// </summary>
    public Task SetUserPageAsync(int page)
    {
        UserPage = page;
        return LoadUsersAsync();
    }

    /// <summary>
    /// change runs before the reset, so the query sees both the new filter and page 0.
    /// </summary>
    private Task ReloadUsersFromFirstPageAsync(Action? change = null)
    {
        change?.Invoke();
        UserPage = 0;
        return LoadUsersAsync();
    }

    /// <summary>
    /// Looks only for the SystemAdmin role key among the user's roles, ignoring case.
    /// </summary>
    public bool IsSystemAdministrator(AccessControlUserSummary user) => user.Roles.Contains(SystemAdminRole, StringComparer.OrdinalIgnoreCase);
    public string GetSystemAdministratorLabel(AccessControlUserSummary user) => "System administrator";
    public string GetSupportedRoleLabel(string roleKey) => GetRoleLabel(roleKey);
    public string GetDeniedRoleLabel(string roleKey) => $"Denied: {GetRoleLabel(roleKey)}";
    /// <summary>
    /// Any value other than the known ones, All included, gets the catch-all label.
    /// </summary>
    public string GetAssignmentLabel(string value) => value switch { "assigned" => "With roles", "unassigned" => "Without roles", _ => "All people" };
    public string GetDisplayFilterLabel(string value) => value switch { "active" => "Active", "inactive" => "Not active", _ => "All statuses" };
    public string GetUserRoleAdminFilterLabel(string value) => value switch { "admins" => "Role administrators", "others" => "Not role administrators", _ => "Everyone" };
    public string GetUserLockoutFilterLabel(string value) => value switch { "locked" => "Locked out", "unlocked" => "Not locked out", _ => "Any lockout" };

    /// <summary>
    /// True only while the person dialog is open for this exact user id.
    /// </summary>
    public bool IsUserProfileEditorOpenFor(string userId) => EditPersonDialogOpen && EditingPersonId == userId;

    public void OpenUserProfileEditor(AccessControlUserSummary user)
    {
        // The profile editor needs the matching entry from People; a user who is not in People
        // opens nothing.
        if (People.FirstOrDefault(person => person.Id == user.Id) is { } person)
        {
            OpenEditPerson(person);
            NotifyChanged();
        }
    }

    /// <summary>
    /// Unlocks by user id.
    /// </summary>
    public Task UnlockUserAsync(AccessControlUserSummary user) =>
        RunMutationAsync(ct => _accessControl.UnlockUserAsync(user.Id, ct), "User unlocked.");

    // The organisation group tree.
    public void SetOrgGroupTree(string treeKey)
    {
        // The form is cleared after the key changes, so the default parent becomes the new tree's
        // first root.
        OrgGroupTreeKey = treeKey ?? "";
        ClearOrgGroupForm();
        NotifyChanged();
    }

    public void SetOrgGroupParent(string value) => SetField(() => OrgGroupParentId = value ?? "");
    public void SetOrgGroupName(string value) => SetField(() => OrgGroupName = value ?? "");
    public void SetOrgGroupCode(string value) => SetField(() => OrgGroupCode = value ?? "");
    public void SetOrgGroupDescription(string value) => SetField(() => OrgGroupDescription = value ?? "");

    /// <summary>Sets a form field and redraws.</summary>
    private void SetField(Action set)
    {
        set();
        NotifyChanged();
    }

    /// <summary>Selecting a group loads it into the form, so Apply updates it; selecting it again starts a new group.</summary>
    public void SelectOrgGroup(OrgGroupNode node)
    {
        // Copies the group into the form; a null parent, code or description becomes empty.
        _editingOrgGroupId = node.Id;
        OrgGroupParentId = node.Group.ParentId ?? "";
        OrgGroupName = node.Name;
        OrgGroupCode = node.Group.Code ?? "";
        OrgGroupDescription = node.Group.Description ?? "";
        NotifyChanged();
    }

    private void ClearOrgGroupForm()
    {
        // No group is being edited, and the parent defaults to the shown tree's first root in name
        // order, or empty when the tree has none.
        _editingOrgGroupId = null;
        OrgGroupParentId = OrgGroups.FirstOrDefault(node => node.IsRoot)?.Id ?? "";
        OrgGroupName = OrgGroupCode = OrgGroupDescription = "";
    }

    public Task ApplyOrgGroupAsync()
    {
        // Copied into a local, so the request and the message refer to the group chosen now, even
        // if the form changes while the call runs.
        var editing = _editingOrgGroupId;
        // When Optional gives null for the parent id, the tree's first root is used; with no root
        // either, the parent is null.
        var request = new UpsertOrgGroupRequest(OrgGroupTreeKey, Optional(OrgGroupParentId) ?? OrgGroups.FirstOrDefault(node => node.IsRoot)?.Id, OrgGroupName, Optional(OrgGroupCode), Optional(OrgGroupDescription));
        return RunMutationAsync(ct => _accessControl.SaveOrgGroupAsync(editing, request, ct), editing is null ? "Group created." : "Group updated.", ClearOrgGroupForm);
    }

    public Task DeleteOrgGroupAsync(OrgGroupNode node) =>
        RunMutationAsync(ct => _accessControl.DeleteOrgGroupAsync(node.Id, ct), "Group deleted.", ClearOrgGroupForm);

    public void BeginOrgGroupDrag(OrgGroupNode node) => _draggingOrgGroupId = node.Id;

    public void ClearOrgGroupDrag() => _draggingOrgGroupId = null;

    /// <summary>Moves the dragged group under the group it was dropped on.</summary>
    public Task DropOrgGroupAsync(OrgGroupNode target)
    {
        var dragged = _draggingOrgGroupId;
        _draggingOrgGroupId = null;
        // When no drag is in progress, or the group is dropped on itself, nothing is sent.
        return dragged is null || dragged == target.Id
            ? Task.CompletedTask
            : RunMutationAsync(ct => _accessControl.MoveOrgGroupAsync(dragged, target.Id, ct), "Group moved.");
    }

    /// <summary>Adds the user chosen for role assignment to the group, or takes them out when they are in it.</summary>
    public Task ToggleOrgGroupMemberAsync(OrgGroupNode node)
    {
        // Decided from the node's member ids as last loaded; the request sends the wanted state,
        // true to add and false to remove.
        var member = !node.Group.MemberIds.Contains(AssignmentUserId);
        return RunMutationAsync(ct => _accessControl.SetOrgGroupMemberAsync(node.Id, AssignmentUserId, member, ct),
            member ? "Group member added." : "Group member removed.");
    }

    public bool IsOrgGroupManagingProfiles(OrgGroupNode node) => _managingProfilesGroupId == node.Id;

    /// <summary>Opens the profile administration for the group's members.</summary>
    public void ManageOrgGroupProfiles(OrgGroupNode node)
    {
        // The group id is stored and the view redrawn before navigating to the profiles page.
        _managingProfilesGroupId = node.Id;
        NotifyChanged();
        _navigation.NavigateTo("/admin/profiles");
    }

    public string GetOrgGroupTreeLabelText(string treeKey) =>
        _orgGroups.FirstOrDefault(group => group.TreeKey == treeKey && group.ParentId is null)?.Name ?? treeKey;

    /// <summary>
    /// An unknown id is shown as the id.
    /// </summary>
    public string GetOrgGroupLabel(string groupId) => _orgGroups.FirstOrDefault(group => group.Id == groupId)?.Name ?? groupId;

    // Invitations.
    public Task RequestInvitationsSearch(string text) => SearchInvitationsAsync(text);

    /// <summary>
    /// Invitation search, filters and page size go back to the first page, as in the user list.
    /// </summary>
    public Task SearchInvitationsAsync(string text)
    {
        InvitationSearch = text ?? "";
        return ReloadInvitationsFromFirstPageAsync();
    }

    public Task SetInvitationScopeFilter(string value) => ReloadInvitationsFromFirstPageAsync(() => InvitationScopeFilter = value ?? All);
    public Task SetInvitationStatusFilter(string value) => ReloadInvitationsFromFirstPageAsync(() => InvitationStatusFilter = value ?? All);
    public Task SetInvitationPageSize(int value) => ReloadInvitationsFromFirstPageAsync(() => InvitationPageSize = value);

    public Task SetInvitationPageAsync(int page)
    {
        InvitationPage = page;
        return LoadInvitationsAsync();
    }

    private Task ReloadInvitationsFromFirstPageAsync(Action? change = null)
    {
        change?.Invoke();
        InvitationPage = 0;
        return LoadInvitationsAsync();
    }

    /// <summary>
    /// Filter values are enum names and are shown as they are; only All has its own text.
    /// </summary>
    public string GetInvitationScopeFilterLabel(string value) => value == All ? "All scopes" : value;
    public string GetInvitationStatusFilterLabel(string value) => value == All ? "All statuses" : value;

    /// <summary>Sends the invitation again with a new link, which the invite dialog's link field then shows.</summary>
    public Task ResendSelectedInvitationAsync(AccessInvitation invitation) =>
        RunMutationAsync(async ct => LatestInvitationLink = BuildInvitationLink((await _accessControl.ResendInvitationAsync(invitation.Id, ct)).Token), "Invitation sent again.");

    public async Task CopySelectedInvitationLinkAsync(AccessInvitation invitation)
    {
        // Copying needs both a link and an IJSRuntime from _services. If either is missing,
        // nothing is copied and no success message is set.
        if (await GetInvitationLinkAsync(invitation) is { } link && _services?.GetService(typeof(IJSRuntime)) is IJSRuntime js)
        {
            // Writes the link through the browser's clipboard API over JS interop.
            await js.InvokeVoidAsync("navigator.clipboard.writeText", link);
            SuccessMessage = "Invitation link copied.";
            NotifyChanged();
        }
    }

    public async Task OpenInvitationAcceptPage(AccessInvitation invitation)
    {
        // Navigates to the link itself; when the lookup fails, its error has already been shown.
        if (await GetInvitationLinkAsync(invitation) is { } link)
        {
            _navigation.NavigateTo(link);
        }
    }

    private async Task<string?> GetInvitationLinkAsync(AccessInvitation invitation)
    {
        try
        {
            // Each lookup also stores the link in LatestInvitationLink, so the last link fetched
            // is the one kept.
            return LatestInvitationLink = BuildInvitationLink((await _accessControl.GetInvitationLinkAsync(invitation.Id, CancellationToken.None)).Token);
        }
        catch (HttpRequestException exception)
        {
            // A failure is reported and turned into null, so callers skip their next step.
            ErrorMessage = exception.Message;
            NotifyChanged();
            return null;
        }
    }

    public Task DeleteInvitationAsync(AccessInvitation invitation) =>
        RunMutationAsync(ct => _accessControl.DeleteInvitationAsync(invitation.Id, ct), "Invitation deleted.");

    // App access.
    public AccessClientInterfaceRule? GetEditingInterfaceRule(string clientInterfaceId) =>
        _editingInterfaceRules.FirstOrDefault(rule => rule.ClientInterfaceId == clientInterfaceId);

    /// <summary>
    /// Each setter replaces the rule with a changed copy made by with; null text becomes empty.
    /// </summary>
    public void SetInterfaceRuleAllowed(string id, bool value) => EditInterfaceRule(id, rule => rule with { IsAllowed = value });
    public void SetInterfaceRuleAllowedOrigins(string id, string value) => EditInterfaceRule(id, rule => rule with { AllowedOriginsText = value ?? "" });
    public void SetInterfaceRuleRedirectUris(string id, string value) => EditInterfaceRule(id, rule => rule with { RedirectUrisText = value ?? "" });
    public void SetInterfaceRuleClientShouldCheckPkce(string id, bool value) => EditInterfaceRule(id, rule => rule with { ClientShouldCheckPkce = value });

    private void EditInterfaceRule(string id, Func<AccessClientInterfaceRule, AccessClientInterfaceRule> edit)
    {
        var index = _editingInterfaceRules.FindIndex(rule => rule.ClientInterfaceId == id);
        // Unknown ids and managed rules are left unchanged, without a redraw.
        if (index >= 0 && !_editingInterfaceRules[index].IsManaged)
        {
            _editingInterfaceRules[index] = edit(_editingInterfaceRules[index]);
            NotifyChanged();
        }
    }

    public Task SaveClientApplicationAsync()
    {
        // Sends the loaded application with the edited rules; its other fields stay as loaded.
        var application = ClientApplication! with { InterfaceRules = [.. _editingInterfaceRules] };
        return RunMutationAsync(ct => _accessControl.SaveClientApplicationAsync(application, ct), "App access saved.");
    }

    // The feature catalog.
    public void SetFeatureKey(string value) => SetField(() => FeatureKeyInput = value ?? "");
    /// <summary>
    /// Feature form setters store the value, null text as empty, and redraw.
    /// </summary>
    public void SetFeatureDisplayName(string value) => SetField(() => FeatureDisplayName = value ?? "");
    public void SetFeatureGroup(string value) => SetField(() => FeatureGroup = value ?? "");
    public void SetFeatureDomain(string value) => SetField(() => FeatureDomain = value ?? "");
    public void SetFeatureRisk(AccessRiskLevel value) => SetField(() => FeatureRisk = value);
    public void SetFeatureDescription(string value) => SetField(() => FeatureDescription = value ?? "");
    public void SetFeatureIconHint(string value) => SetField(() => FeatureIconHint = value ?? "");
    public void SetFeatureIconDescription(string value) => SetField(() => FeatureIconDescription = value ?? "");
    public void SetFeatureReplacesProductFeatureKey(string value) => SetField(() => FeatureReplacesProductFeatureKeyText = value ?? "");
    public void SetFeatureIsStandard(bool value) => SetField(() => FeatureIsStandard = value);
    public void SetFeatureIsCustom(bool value) => SetField(() => FeatureIsCustom = value);
    public void SetFeatureIsEnabled(bool value) => SetField(() => FeatureIsEnabled = value);

    /// <summary>
    /// Loads the feature into the form and switches Apply to update; missing optional fields become
    /// empty.
    /// </summary>
    public void StartEditFeature(AccessFeatureDescriptor feature)
    {
        IsEditingFeature = true;
        FeatureKeyInput = feature.Key;
        FeatureDisplayName = feature.DisplayName;
        FeatureGroup = feature.Group ?? "";
        FeatureDomain = feature.Domain;
        FeatureRisk = feature.Risk;
        FeatureDescription = feature.Description ?? "";
        FeatureIconHint = feature.Icon ?? "";
        FeatureIconDescription = feature.IconDescription ?? "";
        // Replaced keys become comma-separated text that ApplyFeatureAsync splits back. Example:
        // [a, b] shows as "a, b".
        FeatureReplacesProductFeatureKeyText = string.Join(", ", feature.ReplacesProductFeatureKeys);
        FeatureIsStandard = feature.IsStandard;
        FeatureIsCustom = feature.IsCustom;
        FeatureIsEnabled = feature.IsEnabled;
        NotifyChanged();
    }

    public void CancelFeatureEditor()
    {
        ClearFeatureForm();
        NotifyChanged();
    }

    /// <summary>
    /// Restores the same defaults a new form starts with, including Low risk.
    /// </summary>
    private void ClearFeatureForm()
    {
        IsEditingFeature = false;
        FeatureKeyInput = FeatureDisplayName = FeatureGroup = FeatureDomain = FeatureDescription = FeatureIconHint = FeatureIconDescription = FeatureReplacesProductFeatureKeyText = "";
        FeatureRisk = AccessRiskLevel.Low;
        (FeatureIsStandard, FeatureIsCustom, FeatureIsEnabled) = (false, true, true);
    }

    /// <summary>Creates the feature, or saves the one being edited.</summary>
    public Task ApplyFeatureAsync()
    {
        // Read now, because ClearFeatureForm later resets IsEditingFeature.
        var update = IsEditingFeature;
        // The key is trimmed. The replaced-keys text is split on commas, dropping empty parts and
        // trimming each one. Example: " a, ,b " gives [a, b].
        var request = new UpsertFeatureRequest(FeatureKeyInput.Trim(), FeatureDisplayName, Optional(FeatureGroup), FeatureDomain, FeatureRisk, Optional(FeatureDescription),
            Optional(FeatureIconHint), Optional(FeatureIconDescription),
            [.. FeatureReplacesProductFeatureKeyText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
            FeatureIsStandard, FeatureIsCustom, FeatureIsEnabled);
        return RunMutationAsync(ct => _accessControl.SaveFeatureAsync(request, update, ct), update ? "Feature updated." : "Feature created.", ClearFeatureForm);
    }

    /// <summary>
    /// Sends the wanted state by feature key; the message follows that state.
    /// </summary>
    public Task SetFeatureEnabledAsync(AccessFeatureDescriptor feature, bool enabled) =>
        RunMutationAsync(ct => _accessControl.SetFeatureEnabledAsync(feature.Key, enabled, ct), enabled ? "Feature enabled." : "Feature disabled.");

    public Task DeleteFeatureAsync(AccessFeatureDescriptor feature) =>
        RunMutationAsync(ct => _accessControl.DeleteFeatureAsync(feature.Key, ct), "Feature deleted.");

    public Task RequestFeaturesSearch(string text) => SearchFeaturesAsync(text);

    /// <summary>
    /// Feature search, filters and page size go back to the first page, as in the other lists.
    /// </summary>
    public Task SearchFeaturesAsync(string text)
    {
        FeatureSearch = text ?? "";
        return ReloadFeaturesFromFirstPageAsync();
    }

    public Task SetFeatureSourceFilter(string value) => ReloadFeaturesFromFirstPageAsync(() => FeatureFilterSourceText = value ?? All);
    public Task SetFeatureStatusFilter(string value) => ReloadFeaturesFromFirstPageAsync(() => FeatureFilterStatus = value ?? All);
    public Task SetFeatureRiskFilter(string value) => ReloadFeaturesFromFirstPageAsync(() => FeatureFilterRisk = value ?? All);
    public Task SetFeaturePageSize(int value) => ReloadFeaturesFromFirstPageAsync(() => FeaturePageSize = value);

    public Task SetFeaturePageAsync(int page)
    {
        FeaturePage = page;
        return LoadFeaturesAsync();
    }

    /// <summary>
    /// Reloads with the current search, filters and page.
    /// </summary>
    public Task ReloadFeaturesAsync() => LoadFeaturesAsync();

    private Task ReloadFeaturesFromFirstPageAsync(Action? change = null)
    {
        change?.Invoke();
        FeaturePage = 0;
        return LoadFeaturesAsync();
    }

    /// <summary>
    /// Risk labels are the enum member names, which match the risk filter values.
    /// </summary>
    public string GetFeatureRiskLabel(AccessRiskLevel risk) => risk.ToString();
    public string GetFeatureRiskLabelOrAll(string value) => value == All ? "All risks" : value;
    public string GetFeatureSourceFilterLabel(string value) => value == All ? "All sources" : value;
    public string GetFeatureStatusFilterLabel(string value) => value switch { "enabled" => "Enabled", "disabled" => "Disabled", _ => "All statuses" };

    /// <summary>Shows a message that a part of the view reports, such as a refused data scope save.</summary>
    public void ShowError(string message)
    {
        // Clears any success message, so only the error shows.
        ErrorMessage = message;
        SuccessMessage = null;
        NotifyChanged();
    }
}
