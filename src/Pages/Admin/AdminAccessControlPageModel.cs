/*
 * Backs the admin access-control pages. It loads users, groups, memberships, roles, role bindings,
 * invitations, audit events, features and role permissions through AdminAccessControlApiClient,
 * and keeps the form state for each dialog. Every write goes through RunMutationAsync, which
 * checks the current user's Approve permission on admin.access-control, calls the client, then
 * reloads all lists, so the page always shows the server's state rather than patching lists
 * locally. Read-only helpers filter, sort and label the loaded lists for the view, and the current
 * sub-view comes from the last path segment of the navigation URI. Each state change ends with
 * NotifyChanged so the bound UI re-renders.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.AccessControl;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Admin.AccessControl;

namespace BrinoRex.Admin.Pages.Admin;

[SxAgentObject(
    "Admin Access Control",
    Description = "Admin Console IAM management for people, groups, roles, invitations, and app access.",
    Name = "adminAccessControl"
)]
[SxAgentRoute("/admin/access-control", DisplayName = "Access Control")]
public sealed partial class AdminAccessControlPageModel : SxPageModel
{
    /// <summary>
    /// Principal-type strings used by the grant dialog's picker; ParsePrincipalType maps them to
    /// AccessControlPrincipalType, treating anything other than "Group" (case-insensitive) as a
    /// user.
    /// </summary>
    private const string PrincipalUser = "User";
    private const string PrincipalGroup = "Group";

    /// <summary>
    /// URL path segments recognised by ResolveCurrentView; any other final segment, including the
    /// page root, resolves to OverviewView.
    /// </summary>
    public const string OverviewView = "overview";
    public const string PeopleView = "people";
    public const string GroupsView = "groups";
    public const string RolesView = "roles";
    public const string InvitationsView = "invitations";
    public const string FeaturesView = "features";
    public const string AppAccessView = "app-access";
    public const string AdministrationView = "administration";

    /// <summary>
    /// The client that performs every read and write, and the navigation manager used both to
    /// derive the current view and to build absolute invitation links.
    /// </summary>
    private readonly AdminAccessControlApiClient _accessControl;
    private readonly NavigationManager _navigation;

    /// <summary>
    /// Both dependencies are injected; no data is fetched here, because loading happens in
    /// OnInitializeAsync.
    /// </summary>
    public AdminAccessControlPageModel(AdminAccessControlApiClient accessControl, NavigationManager navigation)
    {
        _accessControl = accessControl;
        _navigation = navigation;
        // IsLoading starts true so the page shows a loading state until the first ReloadCoreAsync
        // finishes and sets it false.
        IsLoading = true;
        // Every list starts empty rather than null, so the computed counts, options and label
        // lookups below can run before the first load without null checks.
        People = [];
        Groups = [];
        GroupMemberships = [];
        Roles = [];
        RoleBindings = [];
        Invitations = [];
        AuditEvents = [];
        Features = [];
        RolePermissions = [];
        CurrentEffectivePermissions = [];
        NewPersonEmail = "";
        NewPersonDisplayName = "";
        // Role-key fields default to console.viewer; ReloadCoreAsync replaces a blank grant or
        // invite key with the first loaded role key, but keeps this default because it is not
        // blank.
        NewPersonRoleKey = "console.viewer";
        NewPersonScopeKey = "";
        EditPersonDisplayName = "";
        // Edit-person defaults are only placeholders; OpenEditPerson overwrites them from the
        // chosen user.
        EditPersonStatus = AccessControlUserStatus.Active;
        EditPersonPreferredCulture = "en-US";
        EditPersonTimeZoneId = "UTC";
        NewGroupName = "";
        NewGroupKind = "Local";
        NewGroupExternalSourceId = "";
        NewGroupExternalGroupKey = "";
        AddMemberGroupId = "";
        AddMemberUserId = "";
        NewRoleKey = "";
        NewRoleDisplayName = "";
        NewRoleScope = "Global";
        NewRoleDescription = "";
        // True by default so that saving a new role opens the permission editor for it; see
        // UpsertRoleAsync.
        ConfigureRolePermissionsAfterCreate = true;
        EditingRolePermissionRoleKey = "";
        EditingRolePermissions = [];
        PermissionDraftFeatureKey = "";
        PermissionDraftAction = AccessAction.Read;
        PermissionDraftResourceType = "";
        GrantPrincipalType = PrincipalUser;
        GrantPrincipalId = "";
        GrantRoleKey = "console.viewer";
        GrantScopeKey = "";
        InviteEmail = "";
        InviteRoleKey = "console.viewer";
        InviteScopeKey = "";
        SimulatorUserId = "";
        SimulatorFeatureKey = "";
        SimulatorAction = AccessAction.Read;
        SimulatorAppKey = "";
        SimulatorTenantKey = "";
        SimulatorResourceType = "";
        SimulatorResourceId = "";
    }

    /// <summary>
    /// Enum value lists for drop-downs; Enum.GetValues returns an array, which is exposed read-only
    /// and shared by every instance.
    /// </summary>
    public static readonly IReadOnlyList<AccessControlUserStatus> UserStatusValues = Enum.GetValues<AccessControlUserStatus>();
    public static readonly IReadOnlyList<AccessControlScopeType> ScopeTypeValues = Enum.GetValues<AccessControlScopeType>();
    public static readonly IReadOnlyList<AccessAction> ActionValues = Enum.GetValues<AccessAction>();
    public static readonly IReadOnlyList<AccessBindingEffect> BindingEffectValues = Enum.GetValues<AccessBindingEffect>();
    /// <summary>
    /// Only the two principal kinds the grant dialog offers; the string values are what
    /// GrantPrincipalType holds.
    /// </summary>
    public static readonly IReadOnlyList<string> PrincipalTypeValues = [PrincipalUser, PrincipalGroup];

    /// <summary>
    /// Status flags and the latest server data, each tagged as agent state in the
    /// admin.access-control domain; all setters are private so only this model's load and mutation
    /// paths change them.
    /// </summary>
    [SxAgentState("Whether the access control overview is loading.", Name = "is-loading", Domain = "admin.access-control")]
    public bool IsLoading { get; private set; }

    /// <summary>
    /// Set by RunMutationAsync and SimulateAccessAsync for the duration of a call, and cleared in
    /// their finally blocks even when the call throws.
    /// </summary>
    [SxAgentState("Whether an access control mutation is running.", Name = "is-mutating", Domain = "admin.access-control")]
    public bool IsMutating { get; private set; }

    /// <summary>
    /// ErrorMessage and SuccessMessage are cleared together whenever a dialog opens or a mutation
    /// starts, so only the result of the latest action is shown.
    /// </summary>
    [SxAgentState("Latest access control error message.", Name = "error-message", Domain = "admin.access-control")]
    public string? ErrorMessage { get; private set; }

    [SxAgentState("Latest access control success message.", Name = "success-message", Domain = "admin.access-control")]
    public string? SuccessMessage { get; private set; }

    [SxAgentState("Console IAM people.", Name = "people", Domain = "admin.access-control")]
    public IReadOnlyList<ConsoleUser> People { get; private set; }

    [SxAgentState("Console IAM groups.", Name = "groups", Domain = "admin.access-control")]
    public IReadOnlyList<AccessGroup> Groups { get; private set; }

    [SxAgentState("Console IAM group memberships.", Name = "group-memberships", Domain = "admin.access-control")]
    public IReadOnlyList<GroupMembership> GroupMemberships { get; private set; }

    [SxAgentState("Console IAM role definitions.", Name = "roles", Domain = "admin.access-control")]
    public IReadOnlyList<AccessRoleDefinition> Roles { get; private set; }

    [SxAgentState("Console IAM role bindings.", Name = "role-bindings", Domain = "admin.access-control")]
    public IReadOnlyList<RoleBinding> RoleBindings { get; private set; }

    [SxAgentState("Console IAM invitations.", Name = "invitations", Domain = "admin.access-control")]
    public IReadOnlyList<AccessInvitation> Invitations { get; private set; }

    [SxAgentState("Console IAM audit events.", Name = "audit-events", Domain = "admin.access-control")]
    public IReadOnlyList<AccessAuditEvent> AuditEvents { get; private set; }

    [SxAgentState("Admin Console feature catalog.", Name = "features", Domain = "admin.access-control")]
    public IReadOnlyList<AccessFeatureDescriptor> Features { get; private set; }

    [SxAgentState("Admin Console role permission grants.", Name = "role-permissions", Domain = "admin.access-control")]
    public IReadOnlyList<AccessPermissionGrant> RolePermissions { get; private set; }

    /// <summary>
    /// The signed-in user's own effective permissions; CanReadAccessControl and
    /// CanManageAccessControl are evaluated against this list, so it is loaded first in
    /// ReloadCoreAsync.
    /// </summary>
    [SxAgentState("Current user's effective access control permissions.", Name = "current-effective-permissions", Domain = "admin.access-control")]
    public IReadOnlyList<EffectivePermission> CurrentEffectivePermissions { get; private set; }
    /// <summary>
    /// One flag per dialog; each is opened by its Set…DialogOpen or Open… method and closed inside
    /// the matching mutation only after the server call succeeds.
    /// </summary>
    public bool CreatePersonDialogOpen { get; private set; }
    public bool EditPersonDialogOpen { get; private set; }
    public bool CreateGroupDialogOpen { get; private set; }
    public bool AddGroupMemberDialogOpen { get; private set; }
    public bool CreateRoleDialogOpen { get; private set; }
    public bool EditRolePermissionsDialogOpen { get; private set; }
    public bool GrantRoleDialogOpen { get; private set; }
    public bool InviteDialogOpen { get; private set; }

    /// <summary>
    /// Form fields for the dialogs, changed through the one-line setters further down and reset
    /// after a successful save.
    /// </summary>
    public string NewPersonEmail { get; private set; }
    public string NewPersonDisplayName { get; private set; }
    public string NewPersonRoleKey { get; private set; }
    /// <summary>
    /// Scope-type fields have no initialiser in the constructor, so they start at the enum's
    /// default value until a setter or a reset assigns Global.
    /// </summary>
    public AccessControlScopeType NewPersonScopeType { get; private set; }
    public string NewPersonScopeKey { get; private set; }
    public string? EditingPersonId { get; private set; }
    public string EditPersonDisplayName { get; private set; }
    public AccessControlUserStatus EditPersonStatus { get; private set; }
    public string EditPersonPreferredCulture { get; private set; }
    public string EditPersonTimeZoneId { get; private set; }
    public string NewGroupName { get; private set; }
    public string NewGroupKind { get; private set; }
    public string NewGroupExternalSourceId { get; private set; }
    public string NewGroupExternalGroupKey { get; private set; }
    public string AddMemberGroupId { get; private set; }
    public string AddMemberUserId { get; private set; }
    public string NewRoleKey { get; private set; }
    public string NewRoleDisplayName { get; private set; }
    public string NewRoleScope { get; private set; }
    public string NewRoleDescription { get; private set; }
    public bool ConfigureRolePermissionsAfterCreate { get; private set; }
    public string EditingRolePermissionRoleKey { get; private set; }
    /// <summary>
    /// Working copy of the grants for the role being edited; additions and removals only change
    /// this list until SaveRolePermissionsAsync sends it.
    /// </summary>
    public IReadOnlyList<AccessPermissionGrant> EditingRolePermissions { get; private set; }
    public string PermissionDraftFeatureKey { get; private set; }
    public AccessAction PermissionDraftAction { get; private set; }
    public AccessControlScopeType PermissionDraftMaxScopeType { get; private set; }
    public string PermissionDraftResourceType { get; private set; }
    public string GrantPrincipalType { get; private set; }
    public string GrantPrincipalId { get; private set; }
    public string GrantRoleKey { get; private set; }
    public AccessControlScopeType GrantScopeType { get; private set; }
    public string GrantScopeKey { get; private set; }
    public AccessBindingEffect GrantEffect { get; private set; }
    public string InviteEmail { get; private set; }
    public string InviteRoleKey { get; private set; }
    public AccessControlScopeType InviteScopeType { get; private set; }
    public string InviteScopeKey { get; private set; }
    /// <summary>
    /// Absolute accept-invitation URL for the most recent invitation; cleared when the invite
    /// dialog is opened.
    /// </summary>
    public string? LatestInvitationLink { get; private set; }
    public string SimulatorUserId { get; private set; }
    public string SimulatorFeatureKey { get; private set; }
    public AccessAction SimulatorAction { get; private set; }
    public string SimulatorAppKey { get; private set; }
    public string SimulatorTenantKey { get; private set; }
    public string SimulatorResourceType { get; private set; }
    public string SimulatorResourceId { get; private set; }
    /// <summary>
    /// Result of the last simulation; every simulator setter nulls it so a shown decision always
    /// matches the current inputs.
    /// </summary>
    public AccessDecision? SimulatorDecision { get; private set; }

    /// <summary>
    /// Dashboard counts computed on each read from the loaded lists.
    /// </summary>
    public int ActivePeopleCount => People.Count(x => x.Status == AccessControlUserStatus.Active);
    public int PendingInvitationCount => Invitations.Count(x => x.Status == AccessInvitationStatus.Pending);
    public int FeatureCount => Features.Count;
    /// <summary>
    /// Counts features whose risk is High or above, by enum ordering.
    /// </summary>
    public int HighRiskFeatureCount => Features.Count(x => x.Risk >= AccessRiskLevel.High);
    public int RolePermissionCount => RolePermissions.Count;
    /// <summary>
    /// Counts bindings, not principals; a principal with two app bindings adds two.
    /// </summary>
    public int AppRoleBindingCount => RoleBindings.Count(x => x.ScopeType == AccessControlScopeType.App);
    /// <summary>
    /// Counts distinct principals with an Allow binding scoped to the app "workdesk"
    /// (case-insensitive). The key joins type and id, so a user bound to two roles counts once,
    /// while a user and a group sharing an id count twice: User:u1 and Group:u1.
    /// </summary>
    public int WorkdeskAccessCount => RoleBindings
        .Where(x => x.Effect == AccessBindingEffect.Allow && x.ScopeType == AccessControlScopeType.App && string.Equals(x.ScopeKey, "workdesk", StringComparison.OrdinalIgnoreCase))
        .Select(x => $"{x.PrincipalType}:{x.PrincipalId}")
        .Distinct(StringComparer.Ordinal)
        .Count();
    /// <summary>
    /// Reading needs Read and managing needs Approve on admin.access-control; see
    /// HasCurrentPermission for how deny and feature-prefix grants affect this.
    /// </summary>
    public bool CanReadAccessControl => HasCurrentPermission("admin.access-control", AccessAction.Read);
    public bool CanManageAccessControl => HasCurrentPermission("admin.access-control", AccessAction.Approve);
    /// <summary>
    /// Recomputed from the live URI on every read, so navigating between sub-routes changes the
    /// view without any state held here.
    /// </summary>
    public string CurrentView => ResolveCurrentView(_navigation.Uri);
    public bool IsOverviewView => string.Equals(CurrentView, OverviewView, StringComparison.Ordinal);
    public bool IsPeopleView => string.Equals(CurrentView, PeopleView, StringComparison.Ordinal);
    public bool IsGroupsView => string.Equals(CurrentView, GroupsView, StringComparison.Ordinal);
    public bool IsRolesView => string.Equals(CurrentView, RolesView, StringComparison.Ordinal);
    public bool IsInvitationsView => string.Equals(CurrentView, InvitationsView, StringComparison.Ordinal);
    public bool IsFeaturesView => string.Equals(CurrentView, FeaturesView, StringComparison.Ordinal);
    public bool IsAppAccessView => string.Equals(CurrentView, AppAccessView, StringComparison.Ordinal);
    public bool IsAdministrationView => string.Equals(CurrentView, AdministrationView, StringComparison.Ordinal);
    /// <summary>
    /// In the overview every section is shown; a focused view shows only its own section. The
    /// administration view shows none of these sections.
    /// </summary>
    public bool IsFocusedView => !IsOverviewView;
    public bool ShouldShowPeopleSection => IsOverviewView || IsPeopleView;
    public bool ShouldShowGroupsSection => IsOverviewView || IsGroupsView;
    public bool ShouldShowRolesSection => IsOverviewView || IsRolesView;
    public bool ShouldShowInvitationsSection => IsOverviewView || IsInvitationsView;
    public bool ShouldShowFeaturesSection => IsOverviewView || IsFeaturesView;
    public bool ShouldShowAppAccessSection => IsOverviewView || IsAppAccessView;
    /// <summary>
    /// Picker options rebuilt from the loaded lists on each read, in server order; the first entry
    /// is used as the default in several Open… methods.
    /// </summary>
    public IReadOnlyList<string> UserIdOptions => People.Select(x => x.Id).ToArray();
    public IReadOnlyList<string> GroupIdOptions => Groups.Select(x => x.Id).ToArray();
    public IReadOnlyList<string> RoleKeyOptions => Roles.Select(x => x.RoleKey).ToArray();
    public IReadOnlyList<string> FeatureKeyOptions => Features.Select(x => x.Key).ToArray();
    /// <summary>
    /// Distinct domains compared case-insensitively; when two spellings differ only in case, the
    /// first one met is kept, then sorted.
    /// </summary>
    public IReadOnlyList<string> FeatureDomains => Features.Select(x => x.Domain).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Features that define at least one action, grouped by domain, with top-level features (no
    /// ParentKey) before child features and then by key, giving a stable row order for the
    /// permission matrix.
    /// </summary>
    public IReadOnlyList<AccessFeatureDescriptor> PermissionMatrixFeatures =>
        Features
            .Where(x => x.Actions.Count > 0)
            .OrderBy(x => x.Domain, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ParentKey is null ? 0 : 1)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Only bindings scoped to an app, ordered by app key then role key for the app-access table.
    /// </summary>
    public IReadOnlyList<RoleBinding> AppRoleBindings =>
        RoleBindings
            .Where(x => x.ScopeType == AccessControlScopeType.App)
            .OrderBy(x => x.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The base initialisation runs first; the context's service provider is kept in _services
    /// before the first full load.
    /// </summary>
    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        await base.OnInitializeAsync(context, cancellationToken);
        _services = context.Services;
        await ReloadCoreAsync(cancellationToken);
    }

    /// <summary>
    /// Exposed as a read-only agent action; returns the number of people loaded so a caller gets a
    /// simple result.
    /// </summary>
    [SxAgentAction("Reload Admin Console IAM overview.", Name = "reload", Domain = "admin.access-control", ReadOnly = true)]
    public async Task<int> ReloadAsync()
    {
        // Uses no cancellation token and, unlike mutations, performs no permission check before
        // loading.
        await ReloadCoreAsync(CancellationToken.None);
        NotifyChanged();
        return People.Count;
    }

    /// <summary>
    /// A blank role key produces a person with no role grants; otherwise the person gets one grant
    /// at the chosen scope type, with a blank scope key sent as null.
    /// </summary>
    [SxAgentAction("Create a local Admin Console person.", Name = "create-person", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task CreatePersonAsync()
    {
        await RunMutationAsync(async ct =>
        {
            var roles = string.IsNullOrWhiteSpace(NewPersonRoleKey)
                ? Array.Empty<InvitationRoleGrant>()
                : [new InvitationRoleGrant(NewPersonRoleKey, NewPersonScopeType, Optional(NewPersonScopeKey))];
            // New people are always registered as Active with en-US culture and UTC time zone,
            // whatever the edit-dialog defaults say.
            await _accessControl.RegisterUserAsync(new RegisterLocalUserRequest(
                null,
                NewPersonEmail,
                NewPersonDisplayName,
                null,
                AccessControlUserStatus.Active,
                "en-US",
                "UTC",
                roles,
                null), ct);
            // Form resets and the dialog close run only after the register call returns, so a
            // failed call leaves the entered values in place for correction.
            NewPersonEmail = "";
            NewPersonDisplayName = "";
            NewPersonRoleKey = "console.viewer";
            NewPersonScopeType = AccessControlScopeType.Global;
            NewPersonScopeKey = "";
            CreatePersonDialogOpen = false;
        }, "Person created.");
    }

    /// <summary>
    /// Copies the user's current values into the edit fields; a missing culture or time zone falls
    /// back to en-US and UTC.
    /// </summary>
    public void OpenEditPerson(ConsoleUser user)
    {
        EditingPersonId = user.Id;
        EditPersonDisplayName = user.DisplayName;
        EditPersonStatus = user.Status;
        EditPersonPreferredCulture = user.PreferredCulture ?? "en-US";
        EditPersonTimeZoneId = user.TimeZoneId ?? "UTC";
        EditPersonDialogOpen = true;
        ClearMessages();
        NotifyChanged();
    }

    [SxAgentAction("Save Admin Console person changes.", Name = "save-person", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task SavePersonAsync()
    {
        // Without a selected person there is nothing to update, so the call returns silently and
        // no message is shown.
        if (string.IsNullOrWhiteSpace(EditingPersonId))
        {
            return;
        }

        await RunMutationAsync(async ct =>
        {
            // Blank culture or time zone are sent as null, other values are trimmed; the display
            // name is sent as entered.
            await _accessControl.UpdateUserAsync(EditingPersonId, new UpdateUserRequest(
                EditPersonDisplayName,
                EditPersonStatus,
                Optional(EditPersonPreferredCulture),
                Optional(EditPersonTimeZoneId),
                null), ct);
            EditPersonDialogOpen = false;
            // Clearing EditingPersonId after success means a repeated save does nothing until
            // another person is opened.
            EditingPersonId = null;
        }, "Person updated.");
    }

    /// <summary>
    /// Status changes reuse the person's stored display name, culture and time zone, so only the
    /// status changes; see SetPersonStatusAsync.
    /// </summary>
    public Task ActivatePersonAsync(string userId) => SetPersonStatusAsync(userId, AccessControlUserStatus.Active);

    public Task SuspendPersonAsync(string userId) => SetPersonStatusAsync(userId, AccessControlUserStatus.Suspended);

    /// <summary>
    /// Deletion, group removal, role removal, binding revocation and invitation revocation are thin
    /// wrappers that rely on RunMutationAsync for the permission check, messages and reload.
    /// </summary>
    public Task DeletePersonAsync(string userId) =>
        RunMutationAsync(ct => _accessControl.DeleteUserAsync(userId, ct), "Person deleted.");

    [SxAgentAction("Create an Admin Console group.", Name = "create-group", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task CreateGroupAsync()
    {
        await RunMutationAsync(async ct =>
        {
            // A blank group kind is sent as Local; blank external source and group key become
            // null.
            await _accessControl.CreateGroupAsync(new CreateGroupRequest(
                NewGroupName,
                string.IsNullOrWhiteSpace(NewGroupKind) ? "Local" : NewGroupKind,
                Optional(NewGroupExternalSourceId),
                Optional(NewGroupExternalGroupKey),
                null), ct);
            NewGroupName = "";
            NewGroupKind = "Local";
            NewGroupExternalSourceId = "";
            NewGroupExternalGroupKey = "";
            CreateGroupDialogOpen = false;
        }, "Group created.");
    }

    public Task DeleteGroupAsync(string groupId) =>
        RunMutationAsync(ct => _accessControl.DeleteGroupAsync(groupId, ct), "Group deleted.");

    [SxAgentAction("Add a person to an Admin Console group.", Name = "add-group-member", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task AddGroupMemberAsync()
    {
        await RunMutationAsync(async ct =>
        {
            // The ids are sent as picked; the defaults come from SetAddGroupMemberDialogOpen or
            // the OpenAddGroupMember… helpers.
            await _accessControl.AddUserToGroupAsync(AddMemberGroupId, AddMemberUserId, ct);
            AddMemberGroupId = "";
            AddMemberUserId = "";
            AddGroupMemberDialogOpen = false;
        }, "Group member added.");
    }

    public Task RemoveGroupMemberAsync(string groupId, string userId) =>
        RunMutationAsync(ct => _accessControl.RemoveUserFromGroupAsync(groupId, userId, ct), "Group member removed.");

    [SxAgentAction("Create or update an Admin Console role definition.", Name = "upsert-role", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task UpsertRoleAsync()
    {
        // savedRoleKey is written inside the mutation lambda and read by the afterReload callback,
        // so both closures share this local.
        var savedRoleKey = "";
        // Captured before the mutation because the lambda resets
        // ConfigureRolePermissionsAfterCreate to true; reading it afterwards would lose the user's
        // choice.
        var configurePermissions = ConfigureRolePermissionsAfterCreate;
        await RunMutationAsync(async ct =>
        {
            // The key is trimmed; a blank scope becomes Global and a blank description becomes
            // null.
            savedRoleKey = NewRoleKey.Trim();
            await _accessControl.UpsertRoleDefinitionAsync(new UpsertRoleDefinitionRequest(
                savedRoleKey,
                NewRoleDisplayName,
                string.IsNullOrWhiteSpace(NewRoleScope) ? "Global" : NewRoleScope,
                Optional(NewRoleDescription),
                null,
                null), ct);
            NewRoleKey = "";
            NewRoleDisplayName = "";
            NewRoleScope = "Global";
            NewRoleDescription = "";
            ConfigureRolePermissionsAfterCreate = true;
            CreateRoleDialogOpen = false;
        }, "Role saved.", afterReload: () =>
        {
            // Runs after ReloadCoreAsync, so Roles and RolePermissions already contain the saved
            // role. Nothing happens if the user unticked the option or the key was blank, and
            // afterReload is not reached at all if the save failed.
            if (!configurePermissions || string.IsNullOrWhiteSpace(savedRoleKey))
            {
                return;
            }

            // System roles are not opened in the editor, because their permissions cannot be saved
            // here; see SaveRolePermissionsAsync.
            var role = Roles.FirstOrDefault(x => string.Equals(x.RoleKey, savedRoleKey, StringComparison.OrdinalIgnoreCase));
            if (role is not null && !role.IsSystem)
            {
                PrepareRolePermissionEditor(role);
            }
        });
    }

    public Task DeleteRoleAsync(string roleKey) =>
        RunMutationAsync(ct => _accessControl.DeleteRoleDefinitionAsync(roleKey, ct), "Role deleted.");

    /// <summary>
    /// Loads the role's current grants into the editor and opens the dialog.
    /// </summary>
    public void OpenRolePermissions(AccessRoleDefinition role)
    {
        PrepareRolePermissionEditor(role);
        ClearMessages();
        NotifyChanged();
    }

    [SxAgentAction("Add a permission grant to the role permissions editor.", Name = "add-role-permission-draft", Domain = "admin.access-control", RequiresPermission = true)]
    public void AddRolePermissionDraft()
    {
        // Draft edits change no server data, yet still require the manage permission and report
        // the standard error if it is missing.
        if (!CanManageAccessControl)
        {
            SetManagePermissionError();
            return;
        }

        // Needs both a role under edit and a chosen feature; otherwise it returns without any
        // message.
        if (string.IsNullOrWhiteSpace(EditingRolePermissionRoleKey) || string.IsNullOrWhiteSpace(PermissionDraftFeatureKey))
        {
            return;
        }

        // The new grant belongs to the role under edit, uses the draft's action, max scope and
        // trimmed resource type, and is never marked as a system grant.
        var grant = new AccessPermissionGrant(
            EditingRolePermissionRoleKey,
            PermissionDraftFeatureKey,
            PermissionDraftAction,
            PermissionDraftMaxScopeType,
            Optional(PermissionDraftResourceType),
            false);

        // Duplicates are checked on feature key, action, max scope and resource type, with the
        // keys compared case-insensitively and two null resource types counting as equal. For
        // example, a second Read grant on the same feature at Global with no resource type is
        // rejected.
        if (EditingRolePermissions.Any(x =>
            string.Equals(x.FeatureKey, grant.FeatureKey, StringComparison.OrdinalIgnoreCase) &&
            x.Action == grant.Action &&
            x.MaxScopeType == grant.MaxScopeType &&
            string.Equals(x.ResourceType, grant.ResourceType, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorMessage = "Permission already exists in this role.";
            NotifyChanged();
            return;
        }

        // Re-sorts by feature key then action; OrderBy is stable, so grants that tie keep their
        // previous relative order.
        EditingRolePermissions = [.. EditingRolePermissions.Append(grant)
            .OrderBy(x => x.FeatureKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Action)];
        ErrorMessage = null;
        NotifyChanged();
    }

    /// <summary>
    /// The index refers to the current sorted order of EditingRolePermissions as the view lists it;
    /// an out-of-range index is ignored.
    /// </summary>
    public void RemoveRolePermissionDraft(int index)
    {
        if (!CanManageAccessControl)
        {
            SetManagePermissionError();
            return;
        }

        if (index < 0 || index >= EditingRolePermissions.Count)
        {
            return;
        }

        // Rebuilds the list without the item at that position, so duplicates elsewhere are kept.
        EditingRolePermissions = [.. EditingRolePermissions.Where((_, currentIndex) => currentIndex != index)];
        NotifyChanged();
    }

    [SxAgentAction("Save role permission grants.", Name = "save-role-permissions", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task SaveRolePermissionsAsync()
    {
        // A missing role or a system role returns without a message; only custom roles can have
        // their grants replaced.
        var role = GetEditingRolePermissionRole();
        if (role is null || role.IsSystem)
        {
            return;
        }

        await RunMutationAsync(async ct =>
        {
            // Sends the whole draft list as a full replacement. Each grant is copied with its
            // RoleKey forced to the role's key and IsSystem set to false, so drafts loaded under a
            // different casing of the key are stored under the canonical one.
            await _accessControl.ReplaceRolePermissionsAsync(new ReplaceRolePermissionsRequest(
                role.RoleKey,
                [.. EditingRolePermissions.Select(permission => permission with
                {
                    RoleKey = role.RoleKey,
                    IsSystem = false
                })],
                null), ct);
            // The dialog closes only after the replace call succeeds.
            EditRolePermissionsDialogOpen = false;
        }, "Role permissions saved.");
    }

    [SxAgentAction("Grant an Admin Console role to a person or group.", Name = "grant-role", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task GrantRoleAsync()
    {
        await RunMutationAsync(async ct =>
        {
            // The principal type string is converted to the enum; a blank scope key becomes null.
            await _accessControl.GrantRoleAsync(new GrantRoleRequest(
                ParsePrincipalType(GrantPrincipalType),
                GrantPrincipalId,
                GrantRoleKey,
                GrantScopeType,
                Optional(GrantScopeKey),
                null,
                GrantEffect), ct);
            GrantPrincipalId = "";
            // Resets the role to the first role in the list held before the reload, or
            // console.viewer if there are none.
            GrantRoleKey = RoleKeyOptions.FirstOrDefault() ?? "console.viewer";
            GrantScopeType = AccessControlScopeType.Global;
            GrantScopeKey = "";
            GrantEffect = AccessBindingEffect.Allow;
            GrantRoleDialogOpen = false;
        }, "Role binding saved.");
    }

    public Task RevokeRoleBindingAsync(string bindingId) =>
        RunMutationAsync(ct => _accessControl.RevokeRoleBindingAsync(bindingId, ct), "Role binding revoked.");

    [SxAgentAction("Create an Admin Console invitation.", Name = "create-invitation", Domain = "admin.access-control", RequiresPermission = true)]
    public async Task CreateInvitationAsync()
    {
        await RunMutationAsync(async ct =>
        {
            // A single role grant is attached to the invitation; the other request fields are sent
            // as null.
            var result = await _accessControl.CreateInvitationAsync(new CreateInvitationRequest(
                InviteEmail,
                [new InvitationRoleGrant(InviteRoleKey, InviteScopeType, Optional(InviteScopeKey))],
                null,
                null,
                null), ct);
            // The returned token is turned into an absolute accept-invitation URL; see
            // BuildInvitationLink.
            LatestInvitationLink = BuildInvitationLink(result.Token);
            InviteEmail = "";
            InviteRoleKey = "console.viewer";
            InviteScopeType = AccessControlScopeType.Global;
            InviteScopeKey = "";
        }, "Invitation created.");
    }

    public Task RevokeInvitationAsync(string invitationId) =>
        RunMutationAsync(ct => _accessControl.RevokeInvitationAsync(invitationId, ct), "Invitation revoked.");

    [SxAgentAction("Simulate a feature access decision for a person.", Name = "simulate-feature-access", Domain = "admin.access-control", ReadOnly = true)]
    public async Task SimulateAccessAsync()
    {
        // Even though it is marked read-only, simulation requires the manage permission.
        if (!CanManageAccessControl)
        {
            SetManagePermissionError();
            return;
        }

        // Mirrors RunMutationAsync, except that no reload follows. The previous decision is
        // cleared first, so a failed simulation shows no stale result.
        IsMutating = true;
        ErrorMessage = null;
        SuccessMessage = null;
        SimulatorDecision = null;
        NotifyChanged();
        try
        {
            // A resource reference is sent only when both type and id are non-blank; with only one
            // filled in, the check runs without a resource.
            var resource = string.IsNullOrWhiteSpace(SimulatorResourceType) || string.IsNullOrWhiteSpace(SimulatorResourceId)
                ? null
                : new AccessResourceRef(SimulatorResourceType, SimulatorResourceId);
            var request = new AccessPermissionRequest(
                SimulatorUserId,
                SimulatorFeatureKey,
                SimulatorAction,
                Optional(SimulatorAppKey),
                resource,
                Optional(SimulatorTenantKey));
            SimulatorDecision = await _accessControl.SimulateAccessAsync(request, CancellationToken.None);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or ArgumentException)
        {
            // Only HTTP, invalid-operation and argument exceptions become an error message; other
            // exceptions propagate after the finally block resets IsMutating.
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsMutating = false;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Every dialog toggle clears the status messages, so an old success or error is not shown
    /// beside a freshly opened form.
    /// </summary>
    public void SetCreatePersonDialogOpen(bool value)
    {
        CreatePersonDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    public void SetEditPersonDialogOpen(bool value)
    {
        EditPersonDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    public void SetCreateGroupDialogOpen(bool value)
    {
        CreateGroupDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    public void SetAddGroupMemberDialogOpen(bool value)
    {
        // On open, preselects the first group and the first person who is not Disabled, or empty
        // strings when the lists are empty.
        if (value)
        {
            AddMemberGroupId = Groups.FirstOrDefault()?.Id ?? "";
            AddMemberUserId = People.FirstOrDefault(x => x.Status != AccessControlUserStatus.Disabled)?.Id ?? "";
        }

        AddGroupMemberDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    public void SetCreateRoleDialogOpen(bool value)
    {
        CreateRoleDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    public void SetEditRolePermissionsDialogOpen(bool value)
    {
        EditRolePermissionsDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    public void SetGrantRoleDialogOpen(bool value)
    {
        // On open, preselects the first id of the current principal type, the first role key, and
        // Allow; scope fields keep their previous values.
        if (value)
        {
            GrantPrincipalId = GetPrincipalIdOptions().FirstOrDefault() ?? "";
            GrantRoleKey = RoleKeyOptions.FirstOrDefault() ?? "console.viewer";
            GrantEffect = AccessBindingEffect.Allow;
        }

        GrantRoleDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    /// <summary>
    /// Grant and deny shortcuts preselect the principal or role and the effect, then open the grant
    /// dialog through OpenRoleBinding.
    /// </summary>
    public void OpenGrantRoleForUser(string userId) =>
        OpenRoleBinding(PrincipalUser, userId, RoleKeyOptions.FirstOrDefault() ?? "console.viewer", AccessBindingEffect.Allow);

    public void OpenGrantRoleForGroup(string groupId) =>
        OpenRoleBinding(PrincipalGroup, groupId, RoleKeyOptions.FirstOrDefault() ?? "console.viewer", AccessBindingEffect.Allow);

    public void OpenGrantRoleForRole(string roleKey) =>
        OpenRoleBindingForRole(roleKey, AccessBindingEffect.Allow);

    public void OpenDenyRoleForUser(string userId) =>
        OpenRoleBinding(PrincipalUser, userId, RoleKeyOptions.FirstOrDefault() ?? "console.viewer", AccessBindingEffect.Deny);

    public void OpenDenyRoleForGroup(string groupId) =>
        OpenRoleBinding(PrincipalGroup, groupId, RoleKeyOptions.FirstOrDefault() ?? "console.viewer", AccessBindingEffect.Deny);

    public void OpenDenyRoleForRole(string roleKey) =>
        OpenRoleBindingForRole(roleKey, AccessBindingEffect.Deny);

    /// <summary>
    /// Starting from a role, the binding defaults to the first person when any exist; otherwise to
    /// the first group, or an empty id when there are no groups either.
    /// </summary>
    private void OpenRoleBindingForRole(string roleKey, AccessBindingEffect effect)
    {
        var principalType = People.Count > 0 ? PrincipalUser : PrincipalGroup;
        var principalId = principalType == PrincipalGroup
            ? GroupIdOptions.FirstOrDefault() ?? ""
            : UserIdOptions.FirstOrDefault() ?? "";
        OpenRoleBinding(principalType, principalId, roleKey, effect);
    }

    /// <summary>
    /// Picks the first group the user is not yet in. For example, with groups G1 and G2 and the
    /// user already in G1, G2 is chosen; if the user is in every group, G1 is used; with no groups,
    /// the id is empty.
    /// </summary>
    public void OpenAddGroupMemberForUser(string userId)
    {
        AddMemberUserId = userId;
        AddMemberGroupId = Groups.FirstOrDefault(group =>
            GroupMemberships.All(membership =>
                !string.Equals(membership.GroupId, group.Id, StringComparison.Ordinal) ||
                !string.Equals(membership.UserId, userId, StringComparison.Ordinal)))?.Id
            ?? Groups.FirstOrDefault()?.Id
            ?? "";
        AddGroupMemberDialogOpen = true;
        ClearMessages();
        NotifyChanged();
    }

    /// <summary>
    /// Picks the first non-Disabled person not yet in the group, then any non-Disabled person, then
    /// an empty id. Disabled people are never preselected.
    /// </summary>
    public void OpenAddGroupMemberForGroup(string groupId)
    {
        AddMemberGroupId = groupId;
        AddMemberUserId = People.FirstOrDefault(user =>
            user.Status != AccessControlUserStatus.Disabled &&
            GroupMemberships.All(membership =>
                !string.Equals(membership.GroupId, groupId, StringComparison.Ordinal) ||
                !string.Equals(membership.UserId, user.Id, StringComparison.Ordinal)))?.Id
            ?? People.FirstOrDefault(user => user.Status != AccessControlUserStatus.Disabled)?.Id
            ?? "";
        AddGroupMemberDialogOpen = true;
        ClearMessages();
        NotifyChanged();
    }

    /// <summary>
    /// Opening the dialog drops the previous invitation link; closing it keeps the link.
    /// </summary>
    public void SetInviteDialogOpen(bool value)
    {
        if (value)
        {
            LatestInvitationLink = null;
        }

        InviteDialogOpen = value;
        ClearMessages();
        NotifyChanged();
    }

    /// <summary>
    /// Plain field setters; each stores the value and triggers a re-render without validation,
    /// since validation is left to the save call.
    /// </summary>
    public void SetNewPersonEmail(string value) { NewPersonEmail = value; NotifyChanged(); }
    public void SetNewPersonDisplayName(string value) { NewPersonDisplayName = value; NotifyChanged(); }
    public void SetNewPersonRoleKey(string value) { NewPersonRoleKey = value; NotifyChanged(); }
    public void SetNewPersonScopeType(AccessControlScopeType value) { NewPersonScopeType = value; NotifyChanged(); }
    public void SetNewPersonScopeKey(string value) { NewPersonScopeKey = value; NotifyChanged(); }
    public void SetEditPersonDisplayName(string value) { EditPersonDisplayName = value; NotifyChanged(); }
    public void SetEditPersonStatus(AccessControlUserStatus value) { EditPersonStatus = value; NotifyChanged(); }
    public void SetEditPersonPreferredCulture(string value) { EditPersonPreferredCulture = value; NotifyChanged(); }
    public void SetEditPersonTimeZoneId(string value) { EditPersonTimeZoneId = value; NotifyChanged(); }
    public void SetNewGroupName(string value) { NewGroupName = value; NotifyChanged(); }
    public void SetNewGroupKind(string value) { NewGroupKind = value; NotifyChanged(); }
    public void SetNewGroupExternalSourceId(string value) { NewGroupExternalSourceId = value; NotifyChanged(); }
    public void SetNewGroupExternalGroupKey(string value) { NewGroupExternalGroupKey = value; NotifyChanged(); }
    public void SetAddMemberGroupId(string value) { AddMemberGroupId = value; NotifyChanged(); }
    public void SetAddMemberUserId(string value) { AddMemberUserId = value; NotifyChanged(); }
    public void SetNewRoleKey(string value) { NewRoleKey = value; NotifyChanged(); }
    public void SetNewRoleDisplayName(string value) { NewRoleDisplayName = value; NotifyChanged(); }
    public void SetNewRoleScope(string value) { NewRoleScope = value; NotifyChanged(); }
    public void SetNewRoleDescription(string value) { NewRoleDescription = value; NotifyChanged(); }
    public void SetConfigureRolePermissionsAfterCreate(bool value) { ConfigureRolePermissionsAfterCreate = value; NotifyChanged(); }
    /// <summary>
    /// Changing the draft feature may invalidate the chosen action, so it is normalised to the
    /// first action that feature supports.
    /// </summary>
    public void SetPermissionDraftFeatureKey(string value) { PermissionDraftFeatureKey = value; NormalizePermissionDraftAction(); NotifyChanged(); }
    public void SetPermissionDraftAction(AccessAction value) { PermissionDraftAction = value; NotifyChanged(); }
    public void SetPermissionDraftMaxScopeType(AccessControlScopeType value) { PermissionDraftMaxScopeType = value; NotifyChanged(); }
    public void SetPermissionDraftResourceType(string value) { PermissionDraftResourceType = value; NotifyChanged(); }
    /// <summary>
    /// Switching between User and Group replaces the selected id with the first id of the new type,
    /// so a user id is never sent as a group id.
    /// </summary>
    public void SetGrantPrincipalType(string value)
    {
        GrantPrincipalType = value;
        GrantPrincipalId = GetPrincipalIdOptions().FirstOrDefault() ?? "";
        NotifyChanged();
    }
    public void SetGrantPrincipalId(string value) { GrantPrincipalId = value; NotifyChanged(); }
    public void SetGrantRoleKey(string value) { GrantRoleKey = value; NotifyChanged(); }
    public void SetGrantScopeType(AccessControlScopeType value) { GrantScopeType = value; NotifyChanged(); }
    public void SetGrantScopeKey(string value) { GrantScopeKey = value; NotifyChanged(); }
    public void SetGrantEffect(AccessBindingEffect value) { GrantEffect = value; NotifyChanged(); }
    public void SetInviteEmail(string value) { InviteEmail = value; NotifyChanged(); }
    public void SetInviteRoleKey(string value) { InviteRoleKey = value; NotifyChanged(); }
    public void SetInviteScopeType(AccessControlScopeType value) { InviteScopeType = value; NotifyChanged(); }
    public void SetInviteScopeKey(string value) { InviteScopeKey = value; NotifyChanged(); }
    /// <summary>
    /// Every simulator input clears SimulatorDecision; changing the feature also snaps the action
    /// to one the feature supports.
    /// </summary>
    public void SetSimulatorUserId(string value) { SimulatorUserId = value; SimulatorDecision = null; NotifyChanged(); }
    public void SetSimulatorFeatureKey(string value) { SimulatorFeatureKey = value; NormalizeSimulatorAction(); SimulatorDecision = null; NotifyChanged(); }
    public void SetSimulatorAction(AccessAction value) { SimulatorAction = value; SimulatorDecision = null; NotifyChanged(); }
    public void SetSimulatorAppKey(string value) { SimulatorAppKey = value; SimulatorDecision = null; NotifyChanged(); }
    public void SetSimulatorTenantKey(string value) { SimulatorTenantKey = value; SimulatorDecision = null; NotifyChanged(); }
    public void SetSimulatorResourceType(string value) { SimulatorResourceType = value; SimulatorDecision = null; NotifyChanged(); }
    public void SetSimulatorResourceId(string value) { SimulatorResourceId = value; SimulatorDecision = null; NotifyChanged(); }

    /// <summary>
    /// Looks the user up by exact id; an unknown id is shown as the raw id, and a null id as an
    /// empty string.
    /// </summary>
    public string GetUserLabel(string userId)
    {
        var user = People.FirstOrDefault(x => string.Equals(x.Id, userId, StringComparison.Ordinal));
        return user is null ? userId ?? "" : $"{user.DisplayName} ({user.Email})";
    }

    /// <summary>
    /// Groups are matched by exact id, while role and feature labels below match keys
    /// case-insensitively.
    /// </summary>
    public string GetGroupLabel(string groupId)
    {
        var group = Groups.FirstOrDefault(x => string.Equals(x.Id, groupId, StringComparison.Ordinal));
        return group is null ? groupId ?? "" : group.Name;
    }

    public string GetRoleLabel(string roleKey)
    {
        var role = Roles.FirstOrDefault(x => string.Equals(x.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase));
        return role is null ? roleKey ?? "" : $"{role.DisplayName} ({role.RoleKey})";
    }

    public string GetFeatureLabel(string featureKey)
    {
        var feature = Features.FirstOrDefault(x => string.Equals(x.Key, featureKey, StringComparison.OrdinalIgnoreCase));
        return feature is null ? featureKey ?? "" : $"{feature.DisplayName} ({feature.Key})";
    }

    /// <summary>
    /// Same ordering as PermissionMatrixFeatures, restricted to one domain compared
    /// case-insensitively.
    /// </summary>
    public IReadOnlyList<AccessFeatureDescriptor> GetFeaturesByDomain(string domain)
    {
        return Features
            .Where(x => string.Equals(x.Domain, domain, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.ParentKey is null ? 0 : 1)
            .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// For a known feature, returns its distinct declared actions, which may be empty. For an
    /// unknown or blank feature key, returns every AccessAction value.
    /// </summary>
    public IReadOnlyList<AccessAction> GetSimulatorActionOptions()
    {
        var actions = Features.FirstOrDefault(x => string.Equals(x.Key, SimulatorFeatureKey, StringComparison.OrdinalIgnoreCase))
            ?.Actions.Select(x => x.Action)
            .Distinct()
            .ToArray();
        return actions ?? ActionValues;
    }

    /// <summary>
    /// Same rule as the simulator options, but keyed by the draft feature;
    /// PrepareRolePermissionEditor and NormalizePermissionDraftAction depend on it.
    /// </summary>
    public IReadOnlyList<AccessAction> GetPermissionDraftActionOptions()
    {
        var actions = Features.FirstOrDefault(x => string.Equals(x.Key, PermissionDraftFeatureKey, StringComparison.OrdinalIgnoreCase))
            ?.Actions.Select(x => x.Action)
            .Distinct()
            .ToArray();
        return actions ?? ActionValues;
    }

    /// <summary>
    /// Distinct actions in enum order, giving the matrix a fixed column order per feature.
    /// </summary>
    public IReadOnlyList<AccessAction> GetPermissionMatrixActionOptions(AccessFeatureDescriptor feature)
    {
        return feature.Actions.Select(x => x.Action).Distinct().Order().ToArray();
    }

    /// <summary>
    /// A standard grant is Global with no resource type; a matrix cell is ticked only when such a
    /// grant exists for that feature and action.
    /// </summary>
    public bool HasStandardRolePermissionDraft(string featureKey, AccessAction action)
    {
        return EditingRolePermissions.Any(permission =>
            string.Equals(permission.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase) &&
            permission.Action == action &&
            IsStandardRolePermissionGrant(permission));
    }

    /// <summary>
    /// Reports grants for the same feature and action that are narrower or resource-typed; the
    /// matrix toggle does not add or remove these.
    /// </summary>
    public bool HasScopedRolePermissionDraft(string featureKey, AccessAction action)
    {
        return EditingRolePermissions.Any(permission =>
            string.Equals(permission.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase) &&
            permission.Action == action &&
            !IsStandardRolePermissionGrant(permission));
    }

    /// <summary>
    /// A system role returns silently before the permission check; an unknown role key (role null)
    /// does not stop the edit here.
    /// </summary>
    public void SetRolePermissionMatrixValue(string featureKey, AccessAction action, bool value)
    {
        var role = GetEditingRolePermissionRole();
        if (role?.IsSystem == true)
        {
            return;
        }

        if (!CanManageAccessControl)
        {
            SetManagePermissionError();
            return;
        }

        if (string.IsNullOrWhiteSpace(EditingRolePermissionRoleKey) || string.IsNullOrWhiteSpace(featureKey))
        {
            return;
        }

        // Removes only the standard grant for this feature and action; scoped or resource-typed
        // grants for the same pair are kept. Turning a cell on therefore replaces any existing
        // standard grant instead of duplicating it.
        var permissions = EditingRolePermissions
            .Where(permission =>
                !string.Equals(permission.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase) ||
                permission.Action != action ||
                !IsStandardRolePermissionGrant(permission))
            .ToList();

        if (value)
        {
            // A cell toggled on always adds a Global grant with no resource type, never a scoped
            // one.
            permissions.Add(new AccessPermissionGrant(
                EditingRolePermissionRoleKey,
                featureKey,
                action,
                AccessControlScopeType.Global,
                null,
                false));
        }

        // Sorted on all four grant fields, so the list order is fully determined whichever path
        // added the grants.
        EditingRolePermissions = [.. permissions
            .OrderBy(x => x.FeatureKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Action)
            .ThenBy(x => x.MaxScopeType)
            .ThenBy(x => x.ResourceType, StringComparer.OrdinalIgnoreCase)];
        ErrorMessage = null;
        NotifyChanged();
    }

    public string GetPermissionMatrixActionLabel(AccessFeatureDescriptor feature, AccessAction action)
    {
        return $"{feature.DisplayName} {action}";
    }

    /// <summary>
    /// Grants for one feature across all roles, from the saved RolePermissions rather than the
    /// editor draft.
    /// </summary>
    public IReadOnlyList<AccessPermissionGrant> GetFeatureRoleGrants(string featureKey)
    {
        return RolePermissions
            .Where(x => string.Equals(x.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Action)
            .ToArray();
    }

    public int GetFeaturePermissionCount(string featureKey)
    {
        return RolePermissions.Count(x => string.Equals(x.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null MaxScopeType reads as Any scope; otherwise, for example, "Viewer (console.viewer) -
    /// Read - Up to App".
    /// </summary>
    public string GetPermissionGrantSummary(AccessPermissionGrant grant)
    {
        var scope = grant.MaxScopeType is null ? "Any scope" : $"Up to {grant.MaxScopeType}";
        return $"{GetRoleLabel(grant.RoleKey)} - {grant.Action} - {scope}";
    }

    /// <summary>
    /// Resolves the role under edit by case-insensitive key; returns null when nothing is being
    /// edited or the role has gone after a reload.
    /// </summary>
    public AccessRoleDefinition? GetEditingRolePermissionRole()
    {
        return Roles.FirstOrDefault(x => string.Equals(x.RoleKey, EditingRolePermissionRoleKey, StringComparison.OrdinalIgnoreCase));
    }

    public int GetRolePermissionCount(string roleKey)
    {
        return RolePermissions.Count(x => string.Equals(x.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any principal type other than Group is labelled as a user.
    /// </summary>
    public string GetPrincipalLabel(RoleBinding binding) =>
        binding.PrincipalType == AccessControlPrincipalType.Group
            ? GetGroupLabel(binding.PrincipalId)
            : GetUserLabel(binding.PrincipalId);

    /// <summary>
    /// Labels ids for the grant dialog using the selected principal type rather than the id itself;
    /// the comparison with "Group" here is case-sensitive.
    /// </summary>
    public string GetPrincipalIdLabel(string principalId) =>
        GrantPrincipalType == PrincipalGroup
            ? GetGroupLabel(principalId)
            : GetUserLabel(principalId);

    /// <summary>
    /// Compares the principal type case-insensitively, so "group" also yields group ids.
    /// </summary>
    public IReadOnlyList<string> GetPrincipalIdOptions() =>
        string.Equals(GrantPrincipalType, PrincipalGroup, StringComparison.OrdinalIgnoreCase)
            ? GroupIdOptions
            : UserIdOptions;

    public IReadOnlyList<GroupMembership> GetGroupMembers(string groupId)
    {
        return GroupMemberships.Where(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal)).ToArray();
    }

    public IReadOnlyList<GroupMembership> GetUserGroupMemberships(string userId)
    {
        return GroupMemberships.Where(x => string.Equals(x.UserId, userId, StringComparison.Ordinal)).ToArray();
    }

    public int GroupMemberCount(string groupId)
    {
        return GroupMemberships.Count(x => string.Equals(x.GroupId, groupId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Direct bindings sort by effect, then role, scope type and scope key, so all bindings of one
    /// effect are grouped together.
    /// </summary>
    public IReadOnlyList<RoleBinding> GetDirectUserRoleBindings(string userId)
    {
        return RoleBindings
            .Where(x => x.PrincipalType == AccessControlPrincipalType.User &&
                        string.Equals(x.PrincipalId, userId, StringComparison.Ordinal))
            .OrderBy(x => x.Effect)
            .ThenBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ScopeType)
            .ThenBy(x => x.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<RoleBinding> GetGroupRoleBindings(string groupId)
    {
        return RoleBindings
            .Where(x => x.PrincipalType == AccessControlPrincipalType.Group &&
                        string.Equals(x.PrincipalId, groupId, StringComparison.Ordinal))
            .OrderBy(x => x.Effect)
            .ThenBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ScopeType)
            .ThenBy(x => x.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Collects bindings on every group the user belongs to, ordered first by group label so each
    /// group's bindings appear together.
    /// </summary>
    public IReadOnlyList<RoleBinding> GetInheritedUserRoleBindings(string userId)
    {
        var groupIds = GetUserGroupMemberships(userId).Select(x => x.GroupId).ToHashSet(StringComparer.Ordinal);
        return RoleBindings
            .Where(x => x.PrincipalType == AccessControlPrincipalType.Group && groupIds.Contains(x.PrincipalId))
            .OrderBy(x => GetGroupLabel(x.PrincipalId), StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Effect)
            .ThenBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ScopeType)
            .ThenBy(x => x.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Merges direct and inherited bindings. The dedupe key includes principal type and id, so a
    /// direct binding and a group binding for the same role stay as separate rows; only identical
    /// bindings collapse, keeping the first, which favours the direct one.
    /// </summary>
    public IReadOnlyList<RoleBinding> GetEffectiveUserRoleBindings(string userId)
    {
        return GetDirectUserRoleBindings(userId)
            .Concat(GetInheritedUserRoleBindings(userId))
            .GroupBy(x => $"{x.Effect}:{x.PrincipalType}:{x.PrincipalId}:{x.RoleKey}:{x.ScopeType}:{x.ScopeKey}", StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .OrderBy(x => x.Effect)
            .ThenBy(x => x.RoleKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ScopeType)
            .ThenBy(x => x.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Everyone bound to a role, grouped by effect and principal type, then by display label.
    /// </summary>
    public IReadOnlyList<RoleBinding> GetRoleBindings(string roleKey)
    {
        return RoleBindings
            .Where(x => string.Equals(x.RoleKey, roleKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Effect)
            .ThenBy(x => x.PrincipalType)
            .ThenBy(GetPrincipalLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.ScopeType)
            .ThenBy(x => x.ScopeKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Shows just the scope type when there is no key, otherwise type:key, for example
    /// App:workdesk.
    /// </summary>
    public string GetBindingScopeLabel(RoleBinding binding) =>
        string.IsNullOrWhiteSpace(binding.ScopeKey) ? binding.ScopeType.ToString() : $"{binding.ScopeType}:{binding.ScopeKey}";

    /// <summary>
    /// Users are shown as "Person" rather than "User"; groups use the Group constant.
    /// </summary>
    public string GetRoleBindingPrincipalTypeLabel(RoleBinding binding) =>
        binding.PrincipalType == AccessControlPrincipalType.Group ? PrincipalGroup : "Person";

    public string GetRoleBindingEffectLabel(AccessBindingEffect effect) =>
        effect == AccessBindingEffect.Deny ? "Deny" : "Allow";

    public string GetAccessBindingEffectLocalizationKey(AccessBindingEffect effect) =>
        effect == AccessBindingEffect.Deny
            ? "Admin.AccessControl.Deny"
            : "Admin.AccessControl.Allow";

    /// <summary>
    /// Only the two deny-binding evidence kinds count as deny; every other kind is shown as Allow.
    /// </summary>
    public bool IsDenyEvidence(AccessDecisionEvidence evidence) =>
        evidence.Kind is AccessDecisionEvidenceKind.DirectDenyRoleBinding or AccessDecisionEvidenceKind.GroupDenyRoleBinding;

    public AccessBindingEffect GetDecisionEvidenceEffect(AccessDecisionEvidence evidence) =>
        IsDenyEvidence(evidence) ? AccessBindingEffect.Deny : AccessBindingEffect.Allow;

    /// <summary>
    /// Maps each evidence kind to a localisation key; any kind not listed falls back to the generic
    /// DecisionEvidence key.
    /// </summary>
    public string GetDecisionEvidenceKindLocalizationKey(AccessDecisionEvidence evidence) =>
        evidence.Kind switch
        {
            AccessDecisionEvidenceKind.DirectRoleBinding => "Admin.AccessControl.DecisionEvidenceDirectRoleBinding",
            AccessDecisionEvidenceKind.GroupRoleBinding => "Admin.AccessControl.DecisionEvidenceGroupRoleBinding",
            AccessDecisionEvidenceKind.SystemRole => "Admin.AccessControl.DecisionEvidenceSystemRole",
            AccessDecisionEvidenceKind.LegacyRoleAlias => "Admin.AccessControl.DecisionEvidenceLegacyRoleAlias",
            AccessDecisionEvidenceKind.ResourceBridge => "Admin.AccessControl.DecisionEvidenceResourceBridge",
            AccessDecisionEvidenceKind.DirectDenyRoleBinding => "Admin.AccessControl.DecisionEvidenceDirectDenyBinding",
            AccessDecisionEvidenceKind.GroupDenyRoleBinding => "Admin.AccessControl.DecisionEvidenceGroupDenyBinding",
            _ => "Admin.AccessControl.DecisionEvidence"
        };

    public string GetDecisionEvidencePrincipalLabel(AccessDecisionEvidence evidence) =>
        evidence.PrincipalType == AccessControlPrincipalType.Group
            ? GetGroupLabel(evidence.PrincipalId)
            : GetUserLabel(evidence.PrincipalId);

    public string GetDecisionEvidenceScopeLabel(AccessDecisionEvidence evidence) =>
        string.IsNullOrWhiteSpace(evidence.ScopeKey) ? evidence.ScopeType.ToString() : $"{evidence.ScopeType}:{evidence.ScopeKey}";

    /// <summary>
    /// Only grant and deny audit events carry an effect or a kind key; all other kinds return null,
    /// which callers must handle.
    /// </summary>
    public AccessBindingEffect? GetAuditEventEffect(AccessAuditEvent audit) =>
        audit.Kind switch
        {
            AccessAuditEventKind.RoleGranted => AccessBindingEffect.Allow,
            AccessAuditEventKind.RoleDenied => AccessBindingEffect.Deny,
            _ => null
        };

    public string? GetAuditEventKindLocalizationKey(AccessAuditEventKind kind) =>
        kind switch
        {
            AccessAuditEventKind.RoleGranted => "Admin.AccessControl.AuditRoleGranted",
            AccessAuditEventKind.RoleDenied => "Admin.AccessControl.AuditRoleDenied",
            _ => null
        };

    /// <summary>
    /// Lists at most three distinct group names, compared case-insensitively; memberships pointing
    /// at groups not in Groups are skipped. With no names left it returns "No groups".
    /// </summary>
    public string GetUserGroupSummary(string userId)
    {
        var groups = GroupMemberships
            .Where(x => string.Equals(x.UserId, userId, StringComparison.Ordinal))
            .Select(x => Groups.FirstOrDefault(group => string.Equals(group.Id, x.GroupId, StringComparison.Ordinal))?.Name)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToArray();
        return groups.Length == 0 ? "No groups" : string.Join(", ", groups);
    }

    /// <summary>
    /// A role can be deleted only by a manager, only when it is not a system role, and only while
    /// no binding of either effect references it.
    /// </summary>
    public bool CanDeleteRole(AccessRoleDefinition role)
    {
        return CanManageAccessControl && !role.IsSystem && RoleBindings.All(x => !string.Equals(x.RoleKey, role.RoleKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An id not present in People is ignored with no message; otherwise the stored profile fields
    /// are resent with only the status changed.
    /// </summary>
    private async Task SetPersonStatusAsync(string userId, AccessControlUserStatus status)
    {
        var user = People.FirstOrDefault(x => string.Equals(x.Id, userId, StringComparison.Ordinal));
        if (user is null)
        {
            return;
        }

        await RunMutationAsync(
            ct => _accessControl.UpdateUserAsync(user.Id, new UpdateUserRequest(user.DisplayName, status, user.PreferredCulture, user.TimeZoneId, null), ct),
            status == AccessControlUserStatus.Active ? "Person activated." : "Person suspended.");
    }

    /// <summary>
    /// Loads every list one after another with the same token; effective permissions come first
    /// because the permission checks depend on them.
    /// </summary>
    private async Task ReloadCoreAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        CurrentEffectivePermissions = await _accessControl.GetCurrentEffectivePermissionsAsync(cancellationToken);
        People = await _accessControl.ListUsersAsync(cancellationToken);
        Groups = await _accessControl.ListGroupsAsync(cancellationToken);
        GroupMemberships = await _accessControl.ListGroupMembershipsAsync(cancellationToken);
        Roles = await _accessControl.ListRoleDefinitionsAsync(cancellationToken);
        RoleBindings = await _accessControl.ListRoleBindingsAsync(cancellationToken);
        Invitations = await _accessControl.ListInvitationsAsync(cancellationToken);
        AuditEvents = await _accessControl.ListAuditEventsAsync(cancellationToken);
        Features = await _accessControl.ListFeaturesAsync(cancellationToken);
        RolePermissions = await _accessControl.ListRolePermissionsAsync(cancellationToken);
        // Blank role selections fall back to the first loaded role key, or console.viewer when
        // there are no roles.
        if (string.IsNullOrWhiteSpace(GrantRoleKey))
        {
            GrantRoleKey = RoleKeyOptions.FirstOrDefault() ?? "console.viewer";
        }

        if (string.IsNullOrWhiteSpace(InviteRoleKey))
        {
            InviteRoleKey = RoleKeyOptions.FirstOrDefault() ?? "console.viewer";
        }

        // Keeps the simulator's user if it still exists; otherwise picks the first Active person,
        // then the first person, then an empty id.
        if (string.IsNullOrWhiteSpace(SimulatorUserId) || People.All(x => !string.Equals(x.Id, SimulatorUserId, StringComparison.Ordinal)))
        {
            SimulatorUserId = People.FirstOrDefault(x => x.Status == AccessControlUserStatus.Active)?.Id
                ?? People.FirstOrDefault()?.Id
                ?? "";
        }

        // Same rule for the simulator feature, compared case-insensitively; the action is
        // normalised after this because its valid options depend on the feature.
        if (string.IsNullOrWhiteSpace(SimulatorFeatureKey) || Features.All(x => !string.Equals(x.Key, SimulatorFeatureKey, StringComparison.OrdinalIgnoreCase)))
        {
            SimulatorFeatureKey = FeatureKeyOptions.FirstOrDefault() ?? "";
        }

        NormalizeSimulatorAction();
        // The draft feature is repaired the same way before its action is normalised, so the
        // editor never points at a feature that no longer exists.
        if (string.IsNullOrWhiteSpace(PermissionDraftFeatureKey) || Features.All(x => !string.Equals(x.Key, PermissionDraftFeatureKey, StringComparison.OrdinalIgnoreCase)))
        {
            PermissionDraftFeatureKey = FeatureKeyOptions.FirstOrDefault() ?? "";
        }
        NormalizePermissionDraftAction();
        // IsLoading is cleared before the administration data is fetched, which happens only when
        // the URL ends in the administration segment.
        IsLoading = false;
        if (IsAdministrationView)
        {
            await LoadAdministrationAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Common path for every write: check the manage permission, clear messages, run the action,
    /// set the success message, reload everything, then run afterReload. afterReload runs only when
    /// both the action and the reload succeed.
    /// </summary>
    private async Task RunMutationAsync(Func<CancellationToken, Task> action, string successMessage, Action? afterReload = null)
    {
        // Checked against the permissions from the last load, before any call is made; when
        // missing, the action never runs.
        if (!CanManageAccessControl)
        {
            SetManagePermissionError();
            return;
        }

        IsMutating = true;
        ErrorMessage = null;
        SuccessMessage = null;
        NotifyChanged();
        try
        {
            // Runs with no cancellation token, so a started write is not cancelled by navigation.
            await action(CancellationToken.None);
            SuccessMessage = successMessage;
            await ReloadCoreAsync(CancellationToken.None);
            afterReload?.Invoke();
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException or ArgumentException)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            IsMutating = false;
            NotifyChanged();
        }
    }

    private void ClearMessages()
    {
        ErrorMessage = null;
        SuccessMessage = null;
    }

    /// <summary>
    /// Seeds the draft from the saved grants whose role key matches case-insensitively, resets the
    /// draft inputs to the first feature, its first action, Global and no resource type, and opens
    /// the dialog. With no features the action becomes the enum's default value.
    /// </summary>
    private void PrepareRolePermissionEditor(AccessRoleDefinition role)
    {
        EditingRolePermissionRoleKey = role.RoleKey;
        EditingRolePermissions = [.. RolePermissions
            .Where(x => string.Equals(x.RoleKey, role.RoleKey, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.FeatureKey, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Action)];
        PermissionDraftFeatureKey = FeatureKeyOptions.FirstOrDefault() ?? "";
        PermissionDraftAction = GetPermissionDraftActionOptions().FirstOrDefault();
        PermissionDraftMaxScopeType = AccessControlScopeType.Global;
        PermissionDraftResourceType = "";
        EditRolePermissionsDialogOpen = true;
    }

    /// <summary>
    /// Turns blank input into null and trims the rest, for example "  ops " becomes "ops", so
    /// optional request fields never carry whitespace.
    /// </summary>
    private static string? Optional(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A standard grant has Global max scope and no resource type; this is what the permission
    /// matrix toggles.
    /// </summary>
    private static bool IsStandardRolePermissionGrant(AccessPermissionGrant permission)
    {
        return permission.MaxScopeType == AccessControlScopeType.Global && string.IsNullOrWhiteSpace(permission.ResourceType);
    }

    /// <summary>
    /// Leaves the action unchanged when the feature has no actions, or when the action is already
    /// valid; otherwise switches to the first option.
    /// </summary>
    private void NormalizeSimulatorAction()
    {
        var options = GetSimulatorActionOptions();
        if (options.Count > 0 && !options.Contains(SimulatorAction))
        {
            SimulatorAction = options[0];
        }
    }

    private void NormalizePermissionDraftAction()
    {
        var options = GetPermissionDraftActionOptions();
        if (options.Count > 0 && !options.Contains(PermissionDraftAction))
        {
            PermissionDraftAction = options[0];
        }
    }

    /// <summary>
    /// Deny beats allow: any matching Deny entry returns false before Allow entries are checked.
    /// For example, a Deny with action Manage on feature admin blocks both Read and Approve on
    /// admin.access-control, whatever Allow entries exist.
    /// </summary>
    private bool HasCurrentPermission(string featureKey, AccessAction action)
    {
        var required = new AccessPermissionRef(featureKey, action);
        if (CurrentEffectivePermissions.Any(permission =>
            permission.Effect == AccessBindingEffect.Deny &&
            MatchesPermission(permission, required)))
        {
            return false;
        }

        return CurrentEffectivePermissions.Any(permission =>
            permission.Effect == AccessBindingEffect.Allow &&
            MatchesPermission(permission, required));
    }

    private void SetManagePermissionError()
    {
        ErrorMessage = "Access control management permission is required.";
        SuccessMessage = null;
        NotifyChanged();
    }

    /// <summary>
    /// The token is percent-escaped and resolved against the app's base URI; for example, a token
    /// "a b+c" becomes "a%20b%2Bc" in the query.
    /// </summary>
    private string BuildInvitationLink(string token) =>
        _navigation.ToAbsoluteUri($"/admin/access-control/accept-invitation?token={Uri.EscapeDataString(token)}").ToString();

    private static AccessControlPrincipalType ParsePrincipalType(string value) =>
        string.Equals(value, PrincipalGroup, StringComparison.OrdinalIgnoreCase) ? AccessControlPrincipalType.Group : AccessControlPrincipalType.User;

    /// <summary>
    /// Shared by all grant and deny shortcuts: fills the grant form, falls back to the first role
    /// key for a blank key, resets the scope to Global with no key, and opens the dialog.
    /// </summary>
    private void OpenRoleBinding(string principalType, string principalId, string roleKey, AccessBindingEffect effect)
    {
        GrantPrincipalType = principalType;
        GrantPrincipalId = principalId;
        GrantRoleKey = string.IsNullOrWhiteSpace(roleKey) ? RoleKeyOptions.FirstOrDefault() ?? "console.viewer" : roleKey;
        GrantScopeType = AccessControlScopeType.Global;
        GrantScopeKey = "";
        GrantEffect = effect;
        GrantRoleDialogOpen = true;
        ClearMessages();
        NotifyChanged();
    }

    /// <summary>
    /// A granted permission matches when its feature equals or is an ancestor of the required
    /// feature, and its action covers the required action.
    /// </summary>
    private static bool MatchesPermission(EffectivePermission permission, AccessPermissionRef required)
    {
        return FeatureMatches(permission.FeatureKey, required.FeatureKey) && ActionCovers(permission.Action, required.Action);
    }

    /// <summary>
    /// Both keys are normalised first; ancestry needs a dot boundary. A grant on admin matches
    /// admin.access-control, while a grant on admin.access does not, because the required key must
    /// start with "admin.access.".
    /// </summary>
    private static bool FeatureMatches(string grantedFeatureKey, string requiredFeatureKey)
    {
        var granted = AccessFeatureCatalog.NormalizeFeatureKey(grantedFeatureKey);
        var required = AccessFeatureCatalog.NormalizeFeatureKey(requiredFeatureKey);
        return string.Equals(granted, required, StringComparison.OrdinalIgnoreCase) ||
               required.StartsWith(granted + ".", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Actions form a ladder: Manage covers everything; Approve covers Run, Write, Read and
    /// Evaluate; Write covers Read and Evaluate; Read covers Evaluate; Run covers only itself. So
    /// an Approve grant satisfies CanReadAccessControl as well as CanManageAccessControl.
    /// </summary>
    private static bool ActionCovers(AccessAction granted, AccessAction required) => granted switch
    {
        AccessAction.Manage => true,
        AccessAction.Approve => required is AccessAction.Approve or AccessAction.Run or AccessAction.Write or AccessAction.Read or AccessAction.Evaluate,
        AccessAction.Write => required is AccessAction.Write or AccessAction.Read or AccessAction.Evaluate,
        AccessAction.Read => required is AccessAction.Read or AccessAction.Evaluate,
        AccessAction.Evaluate => required is AccessAction.Evaluate,
        AccessAction.Run => required is AccessAction.Run,
        _ => false
    };

    /// <summary>
    /// Takes the last non-empty path segment, ignoring any query or trailing slash. For example,
    /// /admin/access-control/people/ gives people, while /admin/access-control gives
    /// access-control, which falls to overview. The match is case-sensitive.
    /// </summary>
    private static string ResolveCurrentView(string uri)
    {
        // NavigationManager.Uri is absolute, so this parse uses UriKind.Absolute.
        var absolute = new Uri(uri, UriKind.Absolute);
        var segments = absolute.AbsolutePath.TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var last = segments.LastOrDefault();
        return last switch
        {
            PeopleView => PeopleView,
            GroupsView => GroupsView,
            RolesView => RolesView,
            InvitationsView => InvitationsView,
            FeaturesView => FeaturesView,
            AppAccessView => AppAccessView,
            AdministrationView => AdministrationView,
            _ => OverviewView
        };
    }
}
