/*
 * Backs a group-administration page. It holds a tree of groups, the selected group's members and
 * roles, and the open/closed state and inputs of the add, edit, delete, member and role dialogs,
 * and it reaches the server through a provider that exists only for Keycloak servers.
 * Initialization subscribes to the context's change event and starts loading in the background. A
 * server change clears the selection, rebuilds the provider and reloads the groups, and the reload
 * reselects the group stored in browser localStorage or falls back to the first root group. The
 * id-based action methods fill the same fields the dialogs use and then call the dialog handlers,
 * so both paths share their checks and their reload behaviour.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components.SxTree;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Admin.Pages.Admin;

[SxAgentObject("Admin Groups", Name = "adminGroups", Description = "Live admin group management page object.")]
[SxAgentRoute("/admin/groups", DisplayName = "Groups")]
public sealed class AdminGroupsPageModel : SxPageModel
{
    private readonly AdminContextService _context;
    private readonly IAdminProviderFactory _providerFactory;
    private readonly IJSRuntime _js;
    /// <summary>
    /// Null unless SelectedServer is a Keycloak server, because LoadProvider only creates one for
    /// that type. Every method that calls the provider checks for null first.
    /// </summary>
    private IAdminProvider? _provider;

    /// <summary>
    /// Stored as the text of a double and read back with double.TryParse, both using the current
    /// culture.
    /// </summary>
    private const string SplitterStorageKey = "admin-groups-splitter";
    /// <summary>
    /// Holds a group id under one key shared by all servers, so an id saved for one server is
    /// simply not found on another and the first root group is chosen instead.
    /// </summary>
    private const string SelectedGroupStorageKey = "admin-groups-selected";

    public AdminGroupsPageModel(
        AdminContextService context,
        IAdminProviderFactory providerFactory,
        IJSRuntime js)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
        _js = js ?? throw new ArgumentNullException(nameof(js));
    }

    public AdminServer? SelectedServer { get; private set; }
    public AdminGroup? SelectedGroup { get; private set; }
    public bool Loading { get; private set; }
    public string? Error { get; private set; }

    [SxAgentState("Total number of groups (including loaded / counted subgroups)", Name = "total-groups", Domain = "admin")]
    public int TotalGroups { get; private set; }

    [SxAgentState("Number of root groups", Name = "root-groups", Domain = "admin")]
    public int RootGroups { get; private set; }

    /// <summary>
    /// Holds root groups only; children live in each group's SubGroups and are filled in lazily
    /// when a tree node is expanded.
    /// </summary>
    public List<AdminGroup> Groups { get; private set; } = new();
    /// <summary>
    /// Rebuilt from Groups by UpdateStats; each item carries its AdminGroup in Data, which is how
    /// tree clicks and selection highlighting map back to groups.
    /// </summary>
    public List<SxTreeItemData> GroupTreeItems { get; private set; } = new();
    public List<AdminUser> GroupMembers { get; private set; } = new();
    public List<AdminRole> GroupRoles { get; private set; } = new();
    public string MemberSearchText { get; private set; } = "";
    /// <summary>
    /// Values read back from storage are clamped to 10–40, while values passed to
    /// OnSplitterPositionChanged are kept as given.
    /// </summary>
    public double SplitterPosition { get; private set; } = 15;

    /// <summary>
    /// Computed on every read. Blank search text returns GroupMembers itself, not a copy. Otherwise
    /// a new list holds members whose first name, last name or email contains the text, ignoring
    /// case, with a null field counting as no match; for example "an" matches LastName "Hansen".
    /// The items are the same instances as in GroupMembers, so RemoveMember works on them.
    /// </summary>
    public List<AdminUser> FilteredMembers
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(MemberSearchText))
            {
                return [.. GroupMembers.Where(m =>
                    (m.FirstName?.Contains(MemberSearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (m.LastName?.Contains(MemberSearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (m.Email?.Contains(MemberSearchText, StringComparison.OrdinalIgnoreCase) ?? false))];
            }
            return GroupMembers;
        }
    }

    public string NewGroupName { get; private set; } = "";
    /// <summary>
    /// An empty string means a root group; AddGroup turns it into a null parent id.
    /// </summary>
    public string NewGroupParent { get; private set; } = "";
    public bool AddGroupDialogOpen { get; private set; }

    public AdminGroup? EditingGroup { get; private set; }
    public string EditGroupName { get; private set; } = "";
    public bool EditGroupDialogOpen { get; private set; }

    public AdminGroup? DeletingGroup { get; private set; }
    public bool DeleteGroupDialogOpen { get; private set; }

    public string UserSearchText { get; private set; } = "";
    public List<AdminUser> AvailableUsers { get; private set; } = new();
    /// <summary>
    /// Toggled per user by ToggleUserSelection, so clicking the same user twice leaves them
    /// unselected.
    /// </summary>
    public HashSet<string> SelectedUserIds { get; private set; } = new();
    public bool AddMemberDialogOpen { get; private set; }

    public List<RoleSelection> AvailableRoles { get; private set; } = new();
    public bool AddRoleDialogOpen { get; private set; }

    /// <summary>
    /// A mutable wrapper so a dialog checkbox can flip IsSelected in place; AddRoles later reads
    /// which wrappers are set.
    /// </summary>
    public sealed class RoleSelection
    {
        public AdminRole Role { get; set; } = new();
        public bool IsSelected { get; set; }
    }

    public bool IsKeycloakServer => SelectedServer?.Type is ServerType.Keycloak;

    /// <summary>
    /// The handler is removed through OnDispose so the context no longer calls this object once it
    /// is disposed. The load is started without awaiting, so initialization returns at once and the
    /// page fills in through NotifyChanged.
    /// </summary>
    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        _context.ContextChanged += OnContextChanged;
        OnDispose(() =>
        {
            _context.ContextChanged -= OnContextChanged;
        });

        // Initialize async in background
        _ = InitializeAndLoadAsync();

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Two separate try blocks are used so that the splitter position is still restored when
    /// loading the groups fails.
    /// </summary>
    public async Task InitializeAndLoadAsync()
    {
        try
        {
            // Ensure context is initialized
            if (!_context.IsInitialized)
            {
                await _context.InitializeAsync();
            }

            // Read only after the context has been initialized, since CurrentServer is taken from
            // the context.
            SelectedServer = _context.CurrentServer;
            LoadProvider();
            await LoadGroupsAsync();
        }
        catch (Exception ex)
        {
            // The saved servers could not be read, so no server or group can be shown.
            Error = "Failed to load groups: " + ex.Message;
            NotifyChanged();
        }

        // Load splitter position
        try
        {
            var storedValue = await _js.InvokeAsync<string?>("localStorage.getItem", SplitterStorageKey);
            // Parsed values are clamped, for example "25" stays 25, "5" becomes 10 and "55"
            // becomes 40. Unparsable or missing values leave the default of 15.
            if (!string.IsNullOrEmpty(storedValue) && double.TryParse(storedValue, out var pos))
            {
                SplitterPosition = Math.Clamp(pos, 10, 40);
                NotifyChanged();
            }
        }
        catch
        {
            // Keep default if localStorage fails
        }
    }

    private void OnContextChanged()
    {
        // The event handler is synchronous, so the async work is started and its task discarded.
        _ = HandleContextChangedAsync();
    }

    /// <summary>
    /// The selection and its members and roles are cleared before reloading, so lists from the
    /// previous server are never shown beside the new server's tree. LoadGroupsAsync then restores
    /// a selection from storage.
    /// </summary>
    private async Task HandleContextChangedAsync()
    {
        SelectedServer = _context.CurrentServer;
        SelectedGroup = null;
        GroupMembers = [];
        GroupRoles = [];
        LoadProvider();
        await LoadGroupsAsync();
        NotifyChanged();
    }

    /// <summary>
    /// Always drops the old provider first, so switching to a non-Keycloak or null server leaves no
    /// provider at all.
    /// </summary>
    private void LoadProvider()
    {
        _provider = null;
        if (SelectedServer?.Type == ServerType.Keycloak)
        {
            _provider = _providerFactory.CreateProvider(SelectedServer);
        }
    }

    public async Task SetSelectedServer(AdminServer? server)
    {
        // Setting the same server again returns without clearing the selection or reloading.
        if (SelectedServer == server)
        {
            return;
        }

        SelectedServer = server;
        SelectedGroup = null;
        GroupMembers = [];
        GroupRoles = [];
        LoadProvider();
        await LoadGroupsAsync();
        NotifyChanged();
    }

    [SxAgentAction("Load (refresh) the group tree and statistics", Name = "reload-groups", Domain = "admin", ReadOnly = true)]
    public async Task LoadGroupsAsync()
    {
        // Without a provider the page shows an empty tree with no error; SelectedGroup is not
        // touched here, which is why the server-change paths clear it themselves.
        if (_provider == null)
        {
            Groups = [];
            Error = null;
            UpdateStats();
            NotifyChanged();
            return;
        }

        Loading = true;
        Error = null;
        // Notified before the await so the page can show the loading state while the provider call
        // runs.
        NotifyChanged();

        try
        {
            Groups = await _provider.GetGroupsAsync();
            // Runs before the restore step because SelectGroup marks the selection in
            // GroupTreeItems, which must already be rebuilt from the new Groups.
            UpdateStats();

            // Restore previously selected group
            await RestoreSelectedGroupAsync();
        }
        catch (Exception ex)
        {
            // Provider errors are kept in Error instead of being thrown, so callers such as
            // AddGroup and DeleteGroup never see reload failures.
            Error = "Failed to load groups: " + ex.Message;
            Groups = [];
        }
        finally
        {
            Loading = false;
            NotifyChanged();
        }
    }

    [SxAgentAction("List all groups (id + name + path)", Name = "list-groups", Domain = "admin", ReadOnly = true)]
    public async Task<IReadOnlyList<GroupSummary>> ListGroupsAsync()
    {
        // Loads only when nothing is loaded yet and a provider exists; without a provider the
        // result is empty.
        if (Groups.Count == 0 && _provider != null)
        {
            await LoadGroupsAsync();
        }

        // Contains only groups loaded so far, listed parent before children, so subgroups under
        // nodes never expanded are missing.
        return [.. GetFlatGroups().Select(g => new GroupSummary(g.Id, g.Name, g.Path))];
    }

    private async Task RestoreSelectedGroupAsync()
    {
        // Clears the selection when there is nothing to select, for example after a failed load or
        // on an empty server.
        if (Groups.Count == 0)
        {
            SelectedGroup = null;
            return;
        }

        try
        {
            var storedGroupId = await _js.InvokeAsync<string?>("localStorage.getItem", SelectedGroupStorageKey);
            if (!string.IsNullOrEmpty(storedGroupId))
            {
                // Only loaded groups are searched, so a stored subgroup id whose parent has not
                // been expanded is not found and the first root group is chosen.
                var group = GetGroupById(storedGroupId);
                if (group != null)
                {
                    await SelectGroup(group);
                    return;
                }
            }
        }
        catch
        {
            // Ignore localStorage errors
        }

        // Default to first group
        await SelectGroup(Groups[0]);
    }

    private void UpdateStats()
    {
        // Count total groups including all loaded subgroups
        TotalGroups = CountAllGroups(Groups);
        RootGroups = Groups.Count;
        GroupTreeItems = ConvertGroupsToTreeItems(Groups);
    }

    private static int CountAllGroups(List<AdminGroup> groups)
    {
        int count = 0;
        foreach (var group in groups)
        {
            count++; // Count this group
            // Count all subgroups (loaded ones)
            if (group.SubGroups.Count > 0)
            {
                count += CountAllGroups(group.SubGroups);
            }
            else if (group.SubGroupCount > 0)
            {
                // Has subgroups but not loaded, count them from SubGroupCount
                count += group.SubGroupCount;
            }
        }
        return count;
    }

    /// <summary>
    /// A group with an unloaded SubGroupCount gets one placeholder child so the tree offers to
    /// expand it. The placeholder id has a suffix so it cannot clash with the group's own id, and
    /// it has no Data, so clicking it selects nothing. Loaded children are converted recursively
    /// and every node starts collapsed.
    /// </summary>
    private List<SxTreeItemData> ConvertGroupsToTreeItems(List<AdminGroup> groups)
    {
        return [.. groups.Select(g => new SxTreeItemData
        {
            Id = g.Id,
            Text = g.Name,
            Icon = g.HasChildren ? "folder" : "users",
            IsExpanded = false, // Start collapsed for lazy loading
            IsSelected = g == SelectedGroup,
            Children = g.SubGroups.Count > 0 
                ? ConvertGroupsToTreeItems(g.SubGroups)
                : (g.SubGroupCount > 0
                    ? [new SxTreeItemData { Id = g.Id + "_placeholder", Text = "Loading...", Icon = "spinner" }]
                    : []),
            Data = g
        })];
    }

    /// <summary>
    /// Walks the whole tree, including children added by expansion, and marks exactly the items
    /// whose Data is the given group.
    /// </summary>
    private void UpdateTreeItemSelection(List<SxTreeItemData> items, AdminGroup? selectedGroup)
    {
        foreach (var item in items)
        {
            item.IsSelected = item.Data == selectedGroup;
            if (item.Children.Count > 0)
            {
                UpdateTreeItemSelection(item.Children, selectedGroup);
            }
        }
    }

    public async Task OnGroupTreeSelected(SxTreeItemData item)
    {
        // Items without an AdminGroup in Data, such as the Loading placeholder, are ignored.
        if (item.Data is AdminGroup group)
        {
            await SelectGroup(group);
            UpdateTreeItemSelection(GroupTreeItems, group);
            NotifyChanged();
        }
    }

    public async Task OnGroupTreeExpanded(SxTreeItemData item)
    {
        if (item.Data is AdminGroup group && _provider != null)
        {
            // Children are fetched only while none are loaded. After a fetch SubGroups is
            // non-empty and later expansions skip it, but an empty reply leaves it empty, so the
            // next expansion fetches again.
            if (group.SubGroupCount > 0 && group.SubGroups.Count == 0)
            {
                try
                {
                    var children = await _provider.GetGroupChildrenAsync(group.Id);
                    // Stored on both the group and the tree item, so GetFlatGroups and
                    // GetGroupById can find the new children. TotalGroups is only recalculated on
                    // the next full load.
                    group.SubGroups = children;
                    item.Children = ConvertGroupsToTreeItems(children);
                    NotifyChanged();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to load group children: " + ex.Message);
                    // The placeholder goes, so the group no longer shows as loading.
                    item.Children = [];
                    Error = "Failed to load subgroups: " + ex.Message;
                    NotifyChanged();
                }
            }
        }
    }

    /// <summary>
    /// The previous group's members and roles are cleared first so they never show under the new
    /// selection. The localStorage write lets a reload or server return pick the same group again.
    /// Members and roles are fetched one after the other, and a fetch failure is only logged, so
    /// the lists stay empty and Error is not set.
    /// </summary>
    public async Task SelectGroup(AdminGroup group)
    {
        SelectedGroup = group;
        GroupMembers = [];
        GroupRoles = [];

        // Save to localStorage
        try
        {
            await _js.InvokeVoidAsync("localStorage.setItem", SelectedGroupStorageKey, group.Id);
        }
        catch
        {
            // Ignore localStorage errors
        }

        UpdateTreeItemSelection(GroupTreeItems, group);

        if (_provider != null)
        {
            try
            {
                // A reply that arrives after another group was selected is dropped.
                var members = await _provider.GetGroupMembersAsync(group.Id);
                if (SelectedGroup == group) GroupMembers = members;
                var roles = await _provider.GetGroupRolesAsync(group.Id);
                if (SelectedGroup == group) GroupRoles = roles;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to load group details: " + ex.Message);
            }
        }

        NotifyChanged();
    }

    public IEnumerable<string> GetParentOptions()
    {
        // The empty entry stands for "no parent"; the rest are ids of all loaded groups, listed
        // parent before children.
        yield return "";
        foreach (var group in GetFlatGroups())
        {
            yield return group.Id;
        }
    }

    public string GetParentLabel(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "None (Root Group)";
        }
        // Falls back to the raw id when the group is not among the loaded groups.
        return GetGroupById(value)?.Path ?? value;
    }

    /// <summary>
    /// Does not call NotifyChanged, since the splitter itself already shows the new position.
    /// </summary>
    public async Task OnSplitterPositionChanged(double position)
    {
        SplitterPosition = position;
        try
        {
            await _js.InvokeVoidAsync("localStorage.setItem", SplitterStorageKey, position.ToString());
        }
        catch
        {
            // Ignore localStorage errors
        }
    }

    /// <summary>
    /// The setters below share one pattern: null becomes empty, and an ordinal equality check skips
    /// NotifyChanged when nothing changed.
    /// </summary>
    public void SetMemberSearchText(string? value)
    {
        var next = value ?? string.Empty;
        if (string.Equals(MemberSearchText, next, StringComparison.Ordinal))
        {
            return;
        }

        MemberSearchText = next;
        NotifyChanged();
    }

    public void SetNewGroupName(string? value)
    {
        var next = value ?? string.Empty;
        if (string.Equals(NewGroupName, next, StringComparison.Ordinal))
        {
            return;
        }

        NewGroupName = next;
        NotifyChanged();
    }

    public void SetNewGroupParent(string? value)
    {
        var next = value ?? string.Empty;
        if (string.Equals(NewGroupParent, next, StringComparison.Ordinal))
        {
            return;
        }

        NewGroupParent = next;
        NotifyChanged();
    }

    public void SetEditGroupName(string? value)
    {
        var next = value ?? string.Empty;
        if (string.Equals(EditGroupName, next, StringComparison.Ordinal))
        {
            return;
        }

        EditGroupName = next;
        NotifyChanged();
    }

    /// <summary>
    /// Unlike the other setters, there is no equality check, so every call runs a new provider
    /// search.
    /// </summary>
    public async Task OnUserSearchChanged(string? value)
    {
        UserSearchText = value ?? string.Empty;
        await SearchUsersAsync();
    }

    /// <summary>
    /// The dialog setters only notify on a real change of the flag.
    /// </summary>
    public void SetAddGroupDialogOpen(bool open)
    {
        if (AddGroupDialogOpen == open)
        {
            return;
        }

        AddGroupDialogOpen = open;
        NotifyChanged();
    }

    public void SetEditGroupDialogOpen(bool open)
    {
        if (EditGroupDialogOpen == open)
        {
            return;
        }

        EditGroupDialogOpen = open;
        NotifyChanged();
    }

    public void SetDeleteGroupDialogOpen(bool open)
    {
        if (DeleteGroupDialogOpen == open)
        {
            return;
        }

        DeleteGroupDialogOpen = open;
        NotifyChanged();
    }

    public void SetAddMemberDialogOpen(bool open)
    {
        if (AddMemberDialogOpen == open)
        {
            return;
        }

        AddMemberDialogOpen = open;
        NotifyChanged();
    }

    public void SetAddRoleDialogOpen(bool open)
    {
        if (AddRoleDialogOpen == open)
        {
            return;
        }

        AddRoleDialogOpen = open;
        NotifyChanged();
    }

    public void OpenAddGroupDialog() => SetAddGroupDialogOpen(true);

    public void OpenAddMemberDialog() => SetAddMemberDialogOpen(true);

    /// <summary>
    /// The current name prefills the edit field; SaveGroup later writes the edited name back to
    /// this same object.
    /// </summary>
    public void EditGroup(AdminGroup group)
    {
        EditingGroup = group;
        EditGroupName = group.Name;
        EditGroupDialogOpen = true;
        NotifyChanged();
    }

    public void ConfirmDeleteGroup(AdminGroup group)
    {
        DeletingGroup = group;
        DeleteGroupDialogOpen = true;
        NotifyChanged();
    }

    [SxAgentAction("Create a group (name required, parentId optional)", Name = "create-group", Domain = "admin", Risk = BrinoRexToolRiskLevel.Mutating)]
    public async Task<bool> CreateGroupAsync(string name, string? parentId = null)
    {
        if (_provider == null || string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        NewGroupName = name;
        NewGroupParent = parentId ?? string.Empty;
        await AddGroup();
        return true;
    }

    public async Task AddGroup()
    {
        if (_provider == null || string.IsNullOrWhiteSpace(NewGroupName))
        {
            return;
        }

        // Reloading rebuilds the tree collapsed and reselects the stored group, so the new group
        // appears at the place the provider puts it.
        try
        {
            var group = new AdminGroup
            {
                Name = NewGroupName
            };
            await _provider.CreateGroupAsync(group, string.IsNullOrEmpty(NewGroupParent) ? null : NewGroupParent);
            await LoadGroupsAsync();
        }
        catch (Exception ex)
        {
            Error = "Failed to create group: " + ex.Message;
        }
        finally
        {
            // The dialog closes and its inputs reset on success and on failure alike.
            AddGroupDialogOpen = false;
            NewGroupName = "";
            NewGroupParent = "";
            NotifyChanged();
        }
    }

    [SxAgentAction("Rename a group by id", Name = "update-group", Domain = "admin", Risk = BrinoRexToolRiskLevel.Mutating)]
    public async Task<bool> RenameGroupByIdAsync(string groupId, string newName)
    {
        if (_provider == null || string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(newName))
        {
            return false;
        }

        var group = GetGroupById(groupId);
        if (group == null)
        {
            return false;
        }

        EditingGroup = group;
        EditGroupName = newName;
        await SaveGroup();
        return true;
    }

    public async Task SaveGroup()
    {
        if (_provider == null || EditingGroup == null || string.IsNullOrWhiteSpace(EditGroupName))
        {
            return;
        }

        try
        {
            // The new name is written to the cached group before the call, so on failure this
            // object keeps the edited name until the next reload replaces Groups.
            EditingGroup.Name = EditGroupName;
            await _provider.UpdateGroupAsync(EditingGroup.Id, EditingGroup);
            await LoadGroupsAsync();
        }
        catch (Exception ex)
        {
            Error = "Failed to update group: " + ex.Message;
        }
        finally
        {
            EditGroupDialogOpen = false;
            EditingGroup = null;
            EditGroupName = "";
            NotifyChanged();
        }
    }

    [SxAgentAction("Delete a group by id (including subgroups, destructive and irreversible)", Name = "delete-group", Domain = "admin", Risk = BrinoRexToolRiskLevel.Destructive)]
    public async Task<bool> DeleteGroupByIdAsync(string groupId)
    {
        if (_provider == null || string.IsNullOrWhiteSpace(groupId))
        {
            return false;
        }

        var group = GetGroupById(groupId);
        if (group == null)
        {
            return false;
        }

        DeletingGroup = group;
        await DeleteGroup();
        return true;
    }

    public async Task DeleteGroup()
    {
        if (_provider == null || DeletingGroup == null)
        {
            return;
        }

        try
        {
            await _provider.DeleteGroupAsync(DeletingGroup.Id);
            // If the deleted group was selected, the reload finds its stored id missing and falls
            // back to the first root group.
            if (SelectedGroup == DeletingGroup)
            {
                SelectedGroup = null;
                GroupMembers = [];
                GroupRoles = [];
            }
            await LoadGroupsAsync();
        }
        catch (Exception ex)
        {
            Error = "Failed to delete group: " + ex.Message;
        }
        finally
        {
            DeleteGroupDialogOpen = false;
            DeletingGroup = null;
            NotifyChanged();
        }
    }

    [SxAgentAction("Remove a member from the currently selected group by user id (destructive, revokes group access)", Name = "remove-member", Domain = "admin", Risk = BrinoRexToolRiskLevel.Destructive)]
    public async Task<bool> RemoveMemberByIdAsync(string userId)
    {
        if (_provider == null || SelectedGroup == null || string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        var member = GroupMembers.FirstOrDefault(m => string.Equals(m.Id, userId, StringComparison.Ordinal));
        if (member == null)
        {
            return false;
        }

        await RemoveMember(member);
        return true;
    }

    /// <summary>
    /// The member is removed from the local list only after the provider call succeeds; an item
    /// taken from FilteredMembers works because it is the same instance.
    /// </summary>
    public async Task RemoveMember(AdminUser member)
    {
        if (_provider == null || SelectedGroup == null)
        {
            return;
        }

        try
        {
            await _provider.RemoveUserFromGroupAsync(SelectedGroup.Id, member.Id);
            GroupMembers.Remove(member);
        }
        catch (Exception ex)
        {
            Error = "Failed to remove member: " + ex.Message;
        }
        finally
        {
            NotifyChanged();
        }
    }

    [SxAgentAction("Revoke a role from the currently selected group by role id (destructive, revokes the group's role grant)", Name = "remove-role", Domain = "admin", Risk = BrinoRexToolRiskLevel.Destructive)]
    public async Task<bool> RemoveRoleByIdAsync(string roleId)
    {
        if (_provider == null || SelectedGroup == null || string.IsNullOrWhiteSpace(roleId))
        {
            return false;
        }

        var role = GroupRoles.FirstOrDefault(r => string.Equals(r.Id, roleId, StringComparison.Ordinal));
        if (role == null)
        {
            return false;
        }

        await RemoveRole(role);
        return true;
    }

    public async Task RemoveRole(AdminRole role)
    {
        if (_provider == null || SelectedGroup == null)
        {
            return;
        }

        try
        {
            await _provider.RemoveGroupRolesAsync(SelectedGroup.Id, [role.Id]);
            // Updated locally instead of refetched, so the list matches the server only while the
            // provider call did what was asked.
            GroupRoles.Remove(role);
        }
        catch (Exception ex)
        {
            Error = "Failed to remove role: " + ex.Message;
        }
        finally
        {
            NotifyChanged();
        }
    }

    public void ToggleUserSelection(AdminUser user)
    {
        if (SelectedUserIds.Contains(user.Id))
        {
            SelectedUserIds.Remove(user.Id);
        }
        else
        {
            SelectedUserIds.Add(user.Id);
        }
        NotifyChanged();
    }

    /// <summary>
    /// Asks for the first page of 10 matches and drops current members afterwards, so fewer than 10
    /// may show; for example 10 hits with 3 members already in the group shows 7.
    /// </summary>
    public async Task SearchUsersAsync()
    {
        if (_provider == null || string.IsNullOrWhiteSpace(UserSearchText))
        {
            AvailableUsers = [];
            NotifyChanged();
            return;
        }

        try
        {
            var query = new UserQuery { Search = UserSearchText, Page = 0, PageSize = 10 };
            var result = await _provider.GetUsersAsync(query);
            var memberIds = GroupMembers.Select(m => m.Id).ToHashSet();
            AvailableUsers = [.. result.Items.Where(u => !memberIds.Contains(u.Id))];
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to search users: " + ex.Message);
            AvailableUsers = [];
        }

        NotifyChanged();
    }

    [SxAgentAction("Add a member to the currently selected group by user id", Name = "add-member", Domain = "admin", Risk = BrinoRexToolRiskLevel.Mutating)]
    public async Task<bool> AddMemberByIdAsync(string userId)
    {
        if (_provider == null || SelectedGroup == null || string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        // Replaces any users picked in the dialog, so exactly this one user is added.
        SelectedUserIds = new HashSet<string> { userId };
        await AddMembers();
        return true;
    }

    public async Task AddMembers()
    {
        if (_provider == null || SelectedGroup == null)
        {
            return;
        }

        try
        {
            // Users are added one at a time; if one call throws, the ones before it stay added,
            // the rest are skipped and the member list is not refetched.
            foreach (var userId in SelectedUserIds)
            {
                await _provider.AddUserToGroupAsync(SelectedGroup.Id, userId);
            }
            GroupMembers = await _provider.GetGroupMembersAsync(SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            Error = "Failed to add members: " + ex.Message;
        }
        finally
        {
            // The selection and search are reset whatever the outcome, so reopening the dialog
            // starts empty.
            AddMemberDialogOpen = false;
            SelectedUserIds.Clear();
            UserSearchText = "";
            AvailableUsers = [];
            NotifyChanged();
        }
    }

    /// <summary>
    /// Offers every role not already assigned to the group. The dialog opens only when the roles
    /// load; a failure is logged and the dialog stays closed.
    /// </summary>
    public async Task OpenAddRoleDialog()
    {
        if (_provider == null || SelectedGroup == null)
        {
            return;
        }

        try
        {
            var allRoles = await _provider.GetRolesAsync();
            var assignedRoleIds = GroupRoles.Select(r => r.Id).ToHashSet();
            AvailableRoles = [.. allRoles.Where(r => !assignedRoleIds.Contains(r.Id)).Select(r => new RoleSelection { Role = r, IsSelected = false })];
            AddRoleDialogOpen = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to load roles: " + ex.Message);
            AvailableRoles = [];
        }

        NotifyChanged();
    }

    public void OnRoleCheckboxChanged(RoleSelection role, bool value)
    {
        role.IsSelected = value;
        NotifyChanged();
    }

    [SxAgentAction("Assign a role to the currently selected group by role id", Name = "assign-role", Domain = "admin", Risk = BrinoRexToolRiskLevel.Mutating)]
    public async Task<bool> AssignRoleByIdAsync(string roleId)
    {
        if (_provider == null || SelectedGroup == null || string.IsNullOrWhiteSpace(roleId))
        {
            return false;
        }

        try
        {
            await _provider.AssignGroupRolesAsync(SelectedGroup.Id, [roleId]);
            GroupRoles = await _provider.GetGroupRolesAsync(SelectedGroup.Id);
        }
        catch (Exception ex)
        {
            Error = "Failed to assign role: " + ex.Message;
            NotifyChanged();
            return false;
        }

        NotifyChanged();
        return true;
    }

    public async Task AddRoles()
    {
        if (_provider == null || SelectedGroup == null)
        {
            return;
        }

        try
        {
            // With nothing ticked, no provider call is made and the dialog simply closes.
            var selectedRoleIds = AvailableRoles.Where(r => r.IsSelected).Select(r => r.Role.Id).ToList();
            if (selectedRoleIds.Count > 0)
            {
                await _provider.AssignGroupRolesAsync(SelectedGroup.Id, selectedRoleIds);
                GroupRoles = await _provider.GetGroupRolesAsync(SelectedGroup.Id);
            }
        }
        catch (Exception ex)
        {
            Error = "Failed to add roles: " + ex.Message;
        }
        finally
        {
            AddRoleDialogOpen = false;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Builds a new list on every call, depth first with each parent before its children, so
    /// lookups cost one full walk of the loaded groups.
    /// </summary>
    private List<AdminGroup> GetFlatGroups()
    {
        var result = new List<AdminGroup>();
        FlattenGroups(Groups, result);
        return result;
    }

    private static void FlattenGroups(List<AdminGroup> groups, List<AdminGroup> result)
    {
        foreach (var group in groups)
        {
            result.Add(group);
            FlattenGroups(group.SubGroups, result);
        }
    }

    /// <summary>
    /// Returns the first loaded group whose id is equal by ordinal comparison, or null.
    /// </summary>
    private AdminGroup? GetGroupById(string id)
    {
        return GetFlatGroups().FirstOrDefault(g => g.Id == id);
    }

    public sealed record GroupSummary(string Id, string Name, string Path);
}
