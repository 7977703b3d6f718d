/*
 * Builds the admin navigation sidebar and remembers, per user in browser local storage, which
 * groups the user has collapsed. Initialization pulls the module catalog, current user and
 * access-control client from the service provider, then the async steps load effective
 * permissions, visible modules and loaded plugins. Each of these feeds the role-filtered module
 * list or plugin group list that RenderNavigation draws. The collapsed set is the only persisted
 * state, and the expanded set is rebuilt from it. Stored state is read only after the first
 * render, and saving is held back until that read finishes so the defaults never overwrite a
 * stored layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using BrinoRex.Admin.Modules;
using BrinoRex.Admin.Plugins;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Core.Identity;
using BrinoRex.AccessControl;
using BrinoRex.Admin.AccessControl;
using System.Text.Json;

namespace BrinoRex.Admin.Layout;

public partial class AdminSidebar : LocalizedComponentBase
{
    /// <summary>
    /// Fixed group ids for the three built-in groups; module and plugin groups get prefixed ids
    /// from ModuleGroupId and PluginGroupId, so no two kinds of group share an id.
    /// </summary>
    private const string GroupAdmin = "AdminPlatform";
    private const string GroupAccessControl = "AdminAccessControl";
    private const string GroupIdentitySources = "AdminIdentitySources";
    /// <summary>
    /// Prefix of the per-user local storage key; NavigationStorageKey appends the escaped user id.
    /// </summary>
    private const string StorageKeyPrefix = "brinorex.admin.sidebar.v1:";

    /// <summary>
    /// Groups shown open; starts with the built-in groups, and module and plugin groups are added
    /// as they load unless the user has collapsed them.
    /// </summary>
    private HashSet<string> _expandedIds = new()
    {
        GroupAdmin,
        GroupAccessControl,
        GroupIdentitySources
    };

    /// <summary>
    /// The user's explicit collapses, the only set that is saved; a group in it stays closed even
    /// if ambient defaults would open it.
    /// </summary>
    private HashSet<string> _collapsedIds = new(StringComparer.Ordinal);
    private bool _stateLoaded;
    private bool _disposed;
    private IReadOnlyList<IAdminModuleUi> _visibleModules = Array.Empty<IAdminModuleUi>();
    private IReadOnlyList<AdminModuleUiCatalog.VisibleModule> _roleFilteredModules =
        Array.Empty<AdminModuleUiCatalog.VisibleModule>();
    private AdminModuleUiCatalog _moduleCatalog = default!;
    private ICurrentUser _currentUser = default!;
    private AdminAccessControlApiClient? _accessControlApi;
    private IReadOnlyList<EffectivePermission>? _effectivePermissions;
    private IReadOnlyList<PluginNavGroup> _pluginNavGroups = Array.Empty<PluginNavGroup>();

    [Parameter]
    public bool UseLocalIamGate { get; set; }

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    /// <summary>
    /// Serialized shape of the stored state; Version is checked on load so only version 1 payloads
    /// are applied.
    /// </summary>
    private sealed record AdminSidebarState(int Version, string[] Collapsed);

    /// <summary>
    /// Everything the sidebar shows is child content of a single SxNavMenu, produced by
    /// RenderNavigation.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxNavMenu>(0);
        builder.AddComponentParameter(1, "Collapsible", true);
        builder.AddComponentParameter(2, "Expanded", true);
        builder.AddComponentParameter(3, "ExpanderPosition", NavMenuExpanderPosition.Start);
        builder.AddComponentParameter(4, "ShowFilter", true);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderNavigation);
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws groups in a fixed order: primary modules, the Platform, Access Control and Identity
    /// Sources groups, the remaining modules, then plugin groups.
    /// </summary>
    private void RenderNavigation(RenderTreeBuilder builder)
    {
        foreach (var visible in GetPrimaryModuleGroups())
        {
            builder.AddContent(0, RenderModuleGroup(visible));
        }

        // Only the overview link passes NavLinkMatch.All, since its "/admin" route is a prefix of
        // every other admin route here.
        AddNavGroup(builder, 1, L["Admin.Nav.Platform"], "/admin", "shield-halved", GroupAdmin, links =>
        {
            AddNavLink(links, 0, L["Admin.Nav.Overview"], "/admin", "gauge-high", NavLinkMatch.All);
            AddNavLink(links, 1, L["Admin.Nav.Servers"], "/admin/servers", "server");
            AddNavLink(links, 2, L["Admin.Nav.Plugins"], "/admin/plugins", "plug");
            AddNavLink(links, 3, "Gateway Downloads", "/admin/gateway-downloads", "download");
        });

        AddNavGroup(builder, 2, L["Admin.Nav.AccessControl"], null, "user-shield", GroupAccessControl, links =>
        {
            AddNavLink(links, 0, L["Admin.Nav.AccessControlOverview"], "/admin/access-control", "gauge");
            AddNavLink(links, 1, L["Admin.Nav.People"], "/admin/access-control/people", "users");
            AddNavLink(links, 2, L["Admin.Nav.ConsoleGroups"], "/admin/access-control/groups", "users-rectangle");
            AddNavLink(links, 3, L["Admin.Nav.ConsoleRoles"], "/admin/access-control/roles", "user-lock");
            AddNavLink(links, 4, L["Admin.Nav.Invitations"], "/admin/access-control/invitations", "envelope-open-text");
            AddNavLink(links, 5, L["Admin.Nav.FeatureAccess"], "/admin/access-control/features", "sitemap");
            AddNavLink(links, 6, L["Admin.Nav.AppAccess"], "/admin/access-control/app-access", "briefcase");
            AddNavLink(links, 7, L["Admin.Nav.DeviceAuthorizations"], "/admin/device-authorizations", "desktop");
            AddNavLink(links, 8, L["Admin.Nav.Administration"], "/admin/access-control/administration", "screwdriver-wrench");
        });

        AddNavGroup(builder, 3, L["Admin.Nav.IdentitySources"], null, "id-card", GroupIdentitySources, links =>
        {
            AddNavLink(links, 0, L["Admin.Nav.ExternalUsers"], "/admin/users", "users");
            AddNavLink(links, 1, L["Admin.Nav.ExternalRoles"], "/admin/roles", "user-shield");
            AddNavLink(links, 2, L["Admin.Nav.ExternalGroups"], "/admin/groups", "users-rectangle");
            AddNavLink(links, 3, L["Admin.Nav.Clients"], "/admin/clients", "window-restore");
            AddNavLink(links, 4, L["Admin.Nav.Profiles"], "/admin/profiles", "sliders");
            AddNavLink(links, 5, L["Admin.Nav.Sessions"], "/admin/sessions", "clock-rotate-left");
            AddNavLink(links, 6, L["Admin.Nav.SharedProfiles"], "/admin/shared-profiles", "users-gear");
        });

        // Sequence numbers repeat inside these loops, which works because AddContent with a
        // fragment and AddNavGroup each open their own region, so inner sequence numbers stay
        // local.
        foreach (var visible in GetSecondaryModuleGroups())
        {
            builder.AddContent(4, RenderModuleGroup(visible));
        }

        // Each plugin group is keyed by its plugin id, so its expanded or collapsed state survives
        // reloads independently of the others.
        foreach (var plugin in _pluginNavGroups)
        {
            AddNavGroup(builder, 5, plugin.DisplayName, plugin.SectionRoute, "plug", PluginGroupId(plugin.PluginId), links =>
            {
                foreach (var item in plugin.NavItems)
                {
                    AddNavLink(links, 0, item.Title, item.Route, item.Icon);
                }
            });
        }
    }

    /// <summary>
    /// Emits one group wrapped in a region, so callers can use one outer sequence number per group
    /// while the inner numbers 0 to 6 stay fixed.
    /// </summary>
    private void AddNavGroup(
        RenderTreeBuilder builder,
        int sequence,
        string text,
        string? href,
        string iconName,
        string groupId,
        RenderFragment childContent)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxNavMenuGroup>(0);
        builder.AddComponentParameter(1, "Text", text);
        // Groups without an href (Access Control, Identity Sources, or plugins whose section route
        // is null) render as headers that only expand and collapse.
        if (href is not null)
        {
            builder.AddComponentParameter(2, "Href", href);
        }

        builder.AddComponentParameter(3, "IconName", iconName);
        builder.AddComponentParameter(4, "Expanded", IsGroupExpanded(groupId));
        // Toggling routes through HandleGroupExpandedChanged with the captured group id, which
        // updates both sets and may persist them.
        builder.AddComponentParameter(5, "ExpandedChanged",
            EventCallback.Factory.Create<bool>(this, value => HandleGroupExpandedChanged(groupId, value)));
        builder.AddAttribute(6, "ChildContent", childContent);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddNavLink(
        RenderTreeBuilder builder,
        int sequence,
        string text,
        string? href,
        string? iconName,
        NavLinkMatch? match = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxNavMenuLink>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Href", href);
        builder.AddComponentParameter(3, "IconName", iconName);
        // Match is set only when the caller supplies one, otherwise the component's own default
        // applies.
        if (match is { } linkMatch)
        {
            builder.AddComponentParameter(4, "Match", linkMatch);
        }

        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static string ModuleGroupId(IAdminModuleUi module) =>
        $"AdminModule:{module.ModuleId}";

    private static string PluginGroupId(string pluginId) =>
        $"AdminPlugin:{pluginId}";

    private static bool IsPrimaryModule(IAdminModuleUi module) =>
        PrimaryModuleOrder(module) < int.MaxValue;

    /// <summary>
    /// Module ids are compared case-insensitively: "HelpDesk" lowercases to "helpdesk" and gets
    /// order 1, placing it after "workdesk" at 0; any other id gets int.MaxValue and is treated as
    /// secondary.
    /// </summary>
    private static int PrimaryModuleOrder(IAdminModuleUi module) =>
        module.ModuleId.ToLowerInvariant() switch
        {
            "workdesk" => 0,
            "helpdesk" => 1,
            _ => int.MaxValue
        };

    /// <summary>
    /// Primary modules are sorted by that fixed order; secondary modules below keep the catalog's
    /// order.
    /// </summary>
    private IEnumerable<AdminModuleUiCatalog.VisibleModule> GetPrimaryModuleGroups() =>
        _roleFilteredModules
            .Where(static visible => IsPrimaryModule(visible.Module))
            .OrderBy(static visible => PrimaryModuleOrder(visible.Module));

    private IEnumerable<AdminModuleUiCatalog.VisibleModule> GetSecondaryModuleGroups() =>
        _roleFilteredModules.Where(static visible => !IsPrimaryModule(visible.Module));

    /// <summary>
    /// Module groups use the module's display name and section route, fall back to the
    /// "puzzle-piece" icon, and pick a navigation target per route.
    /// </summary>
    private RenderFragment RenderModuleGroup(AdminModuleUiCatalog.VisibleModule visible) => builder =>
    {
        var groupId = ModuleGroupId(visible.Module);
        string text = L[visible.Module.DisplayName];

        builder.OpenComponent<SxNavMenuGroup>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddComponentParameter(2, "Href", visible.Module.SectionRoute);
        builder.AddComponentParameter(3, "IconName", visible.Module.Icon ?? "puzzle-piece");
        builder.AddComponentParameter(4, "NavigationTarget", ResolveModuleNavigationTarget(visible.Module.SectionRoute));
        builder.AddComponentParameter(5, "Expanded", IsGroupExpanded(groupId));
        builder.AddComponentParameter(6, "ExpandedChanged",
            EventCallback.Factory.Create<bool>(this, value => HandleGroupExpandedChanged(groupId, value)));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(childBuilder =>
        {
            // A module that supplies its own sidebar component replaces the whole list of nav
            // items with that component.
            if (visible.Module.SidebarComponentType is { } sidebarType)
            {
                childBuilder.OpenComponent<DynamicComponent>(8);
                childBuilder.AddComponentParameter(9, "Type", sidebarType);
                childBuilder.CloseComponent();
                return;
            }

            foreach (var navItem in visible.NavItems)
            {
                string title = L[navItem.Title];
                childBuilder.OpenComponent<SxNavMenuLink>(10);
                childBuilder.AddComponentParameter(11, "Text", title);
                childBuilder.AddComponentParameter(12, "Href", navItem.Route);
                childBuilder.AddComponentParameter(13, "IconName", navItem.Icon);
                childBuilder.AddComponentParameter(14, "NavigationTarget", ResolveModuleNavigationTarget(navItem.Route));
                childBuilder.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Routes under "/app" are sent to the host application; every other route, including null or
    /// blank, stays in the admin area.
    /// </summary>
    private static SxNavMenuNavigationTarget ResolveModuleNavigationTarget(string? route) =>
        IsHostedAppRoute(route)
            ? SxNavMenuNavigationTarget.HostApp
            : SxNavMenuNavigationTarget.Admin;

    private static bool IsHostedAppRoute(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return false;
        }

        // Trimming lets " /App/x " count as a hosted route, while "/apps" does not because it
        // matches neither "/app" nor the "/app/" prefix.
        var normalized = route.Trim();
        return string.Equals(normalized, "/app", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/app/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Filter once per nav-item-set change instead of on every sidebar re-render.</summary>
    private void RecomputeRoleFilter()
    {
        // With the local IAM gate on, every module keeps all its nav items unfiltered; otherwise
        // access filtering uses the current user and whatever permissions have loaded, which may
        // still be null.
        _roleFilteredModules = !UseLocalIamGate
            ? AdminModuleUiCatalog.FilterByAccess(_visibleModules, _currentUser, _effectivePermissions)
            : _visibleModules.Select(module => new AdminModuleUiCatalog.VisibleModule(module, module.NavItems)).ToList();
    }

    /// <summary>
    /// Runs synchronously before the first render so the sidebar can draw right away from the
    /// catalog's current module list, with every module group open by default.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _moduleCatalog = (AdminModuleUiCatalog)ServiceProvider.GetService(typeof(AdminModuleUiCatalog))!;
        _visibleModules = _moduleCatalog?.Modules ?? Array.Empty<IAdminModuleUi>();
        foreach (var module in _visibleModules)
        {
            _expandedIds.Add(ModuleGroupId(module));
        }

        _currentUser = (ServiceProvider.GetService(typeof(ICurrentUser)) as ICurrentUser)!;
        if (_currentUser is not null)
        {
            // The subscription is removed in Dispose; while it is active, a user change reloads
            // permissions, plugins and stored state.
            _currentUser.Changed += HandleCurrentUserChanged;
        }

        _accessControlApi = ServiceProvider.GetService(typeof(AdminAccessControlApiClient)) as AdminAccessControlApiClient;
        RecomputeRoleFilter();
    }

    /// <summary>
    /// Permissions load first so the later filter recomputations already see them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadEffectivePermissionsAsync();

        // With no catalog or an empty catalog, module loading is skipped and only plugins are
        // loaded.
        if (_moduleCatalog is null || _moduleCatalog.Modules.Count == 0)
        {
            await LoadPluginNavAsync();
            return;
        }

        var modules = await _moduleCatalog.GetVisibleModulesAsync();
        // The filter is recomputed and a render requested only when the catalog hands back a
        // different list instance than the one already shown.
        if (!ReferenceEquals(modules, _visibleModules))
        {
            _visibleModules = modules;
            RecomputeRoleFilter();
            StateHasChanged();
        }

        await LoadPluginNavAsync();
    }

    /// <summary>
    /// Stored state is read only after the first render, once the component is interactive.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await LoadNavigationStateAsync();
        }
    }

    private async Task LoadEffectivePermissionsAsync()
    {
        // Nothing is fetched when the local gate is on, when there is no client, or when the user
        // is not signed in; the filter is then left as it was.
        if (UseLocalIamGate || _accessControlApi is null || _currentUser?.IsAuthenticated != true)
        {
            return;
        }

        try
        {
            _effectivePermissions = await _accessControlApi.GetCurrentEffectivePermissionsAsync(CancellationToken.None);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            // A failed request leaves permissions null, and the filter is still recomputed with
            // that null.
            _effectivePermissions = null;
        }

        RecomputeRoleFilter();
    }

    private bool IsGroupExpanded(string id) => _expandedIds.Contains(id);

    /// <summary>
    /// Expanding and collapsing move the id between the two sets, so an id is never in both after a
    /// toggle.
    /// </summary>
    private async Task HandleGroupExpandedChanged(string id, bool expanded)
    {
        if (expanded)
        {
            _expandedIds.Add(id);
            _collapsedIds.Remove(id);
        }
        else
        {
            _expandedIds.Remove(id);
            _collapsedIds.Add(id);
        }

        // Before stored state has loaded, toggles change only memory, which keeps default layouts
        // from overwriting the user's saved collapses.
        if (_stateLoaded)
        {
            await SaveNavigationStateAsync();
        }
    }

    private async Task LoadPluginNavAsync()
    {
        if (ServiceProvider.GetService(typeof(AdminPluginApiClient)) is not AdminPluginApiClient client)
        {
            return;
        }

        try
        {
            var snapshot = await client.GetSnapshotAsync();
            // Only plugins that are runtime-loaded and report status "Loaded" (any case)
            // contribute, and plugins left without any sidebar items are dropped.
            _pluginNavGroups = snapshot.Plugins
                .Where(plugin => plugin.RuntimeLoaded && plugin.Status.Equals("Loaded", StringComparison.OrdinalIgnoreCase))
                .Select(ToPluginNavGroup)
                .Where(group => group.NavItems.Count > 0)
                .ToList();

            // New plugin groups open unless the user has collapsed them before.
            foreach (var group in _pluginNavGroups)
            {
                var id = PluginGroupId(group.PluginId);
                if (!_collapsedIds.Contains(id))
                {
                    _expandedIds.Add(id);
                }
            }

            StateHasChanged();
        }
        catch
        {
            // Any failure empties the plugin list instead of failing the render.
            _pluginNavGroups = Array.Empty<PluginNavGroup>();
        }
    }

    private string NavigationStorageKey
    {
        get
        {
            // Signed-out users, or users with a blank id, share the "anonymous" key.
            var userId = _currentUser?.IsAuthenticated == true && !string.IsNullOrWhiteSpace(_currentUser.UserId)
                ? _currentUser.UserId
                : "anonymous";
            // The id is escaped so it forms a single key segment; for example "a b" becomes
            // "a%20b".
            return StorageKeyPrefix + Uri.EscapeDataString(userId);
        }
    }

    private async Task LoadNavigationStateAsync()
    {
        try
        {
            var json = await JSRuntime.InvokeAsync<string?>("localStorage.getItem", NavigationStorageKey);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var state = JsonSerializer.Deserialize<AdminSidebarState>(json);
                // A payload with any other version, or JSON that deserializes to null, is ignored
                // and the current sets are kept.
                if (state?.Version == 1)
                {
                    // The stored list replaces the collapsed set, and the expanded set is rebuilt
                    // from defaults minus those ids.
                    _collapsedIds = new HashSet<string>(state.Collapsed ?? Array.Empty<string>(), StringComparer.Ordinal);
                    ResetExpandedGroups();
                }
            }
        }
        catch (Exception ex) when (ex is JSException or JsonException or InvalidOperationException)
        {
            // Unreadable storage or bad JSON resets to the default layout with nothing collapsed.
            _collapsedIds.Clear();
            ResetExpandedGroups();
        }
        finally
        {
            // Set in finally so saving is enabled even after a failed read.
            _stateLoaded = true;
        }

        // The read is awaited, so the component may already be disposed by the time it completes.
        if (!_disposed)
        {
            StateHasChanged();
        }
    }

    private async Task SaveNavigationStateAsync()
    {
        try
        {
            // Ids are sorted ordinally, so the same collapsed set always serializes to the same
            // JSON.
            var state = new AdminSidebarState(1, _collapsedIds.OrderBy(id => id, StringComparer.Ordinal).ToArray());
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", NavigationStorageKey, JsonSerializer.Serialize(state));
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Rebuilds the default expanded set from the built-in groups, every visible module and every
    /// plugin group, then removes anything the user collapsed.
    /// </summary>
    private void ResetExpandedGroups()
    {
        _expandedIds = new HashSet<string>(StringComparer.Ordinal)
        {
            GroupAdmin,
            GroupAccessControl,
            GroupIdentitySources
        };
        foreach (var module in _visibleModules)
        {
            _expandedIds.Add(ModuleGroupId(module));
        }

        foreach (var group in _pluginNavGroups)
        {
            _expandedIds.Add(PluginGroupId(group.PluginId));
        }

        // Collapsed presence wins over ambient expansion.
        _expandedIds.ExceptWith(_collapsedIds);
    }

    private void HandleCurrentUserChanged()
    {
        // Marshalled onto the renderer's context because the user-change event can arrive from
        // outside it.
        _ = InvokeAsync(async () =>
        {
            // Saving is disabled until the new user's state is read, so resetting to defaults here
            // is never written under the new user's key.
            _stateLoaded = false;
            _collapsedIds.Clear();
            // The previous user's permissions, module filter and plugin items go with them; the
            // new user's are read before their stored state.
            _effectivePermissions = null;
            RecomputeRoleFilter();
            ResetExpandedGroups();
            await LoadEffectivePermissionsAsync();
            await LoadPluginNavAsync();
            await LoadNavigationStateAsync();
        });
    }

    /// <summary>
    /// Marks the component disposed so a pending state load skips its re-render, and unsubscribes
    /// from user changes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        _disposed = true;
        if (disposing && _currentUser is not null)
        {
            _currentUser.Changed -= HandleCurrentUserChanged;
        }

        base.Dispose(disposing);
    }

    private sealed record PluginNavGroup(
        string PluginId,
        string DisplayName,
        string? SectionRoute,
        IReadOnlyList<PluginNavItem> NavItems);

    private sealed record PluginNavItem(string Title, string? Route, string? Icon);

    /// <summary>
    /// Keeps only sidebar-slot items that have a route and pass the plugin policy check; a blank
    /// title falls back to the plugin's display name.
    /// </summary>
    private PluginNavGroup ToPluginNavGroup(AdminPluginSummary plugin)
    {
        var items = plugin.NavItems
            .Where(item => item.Slot.Equals("sidebar", StringComparison.OrdinalIgnoreCase))
            .Where(item => !string.IsNullOrWhiteSpace(item.Route))
            .Where(item => PluginPolicyAllowed(item.RequiredPolicies))
            .Select(item => new PluginNavItem(
                string.IsNullOrWhiteSpace(item.Title) ? plugin.DisplayName : item.Title,
                item.Route,
                item.Icon))
            .ToList();

        // The first item's route serves as the group's section link; it is null only for an empty
        // group, and those groups are dropped by the caller.
        var sectionRoute = items.FirstOrDefault()?.Route;
        return new PluginNavGroup(plugin.Id, plugin.DisplayName, sectionRoute, items);
    }
}
