/*
 * Renders the admin workbench's side navigation as an SxNavMenu whose groups and links come from
 * fixed NavItem lists held in this class. Each render filters those lists by the filter text from
 * SxNavMenuContext and drops any group that is left empty. The Components group shows its items
 * either by subcategory or as one list sorted by English name. Which groups are open and which
 * view is chosen live in _expandedIds and _isGroupedView; they are read from browser localStorage
 * after the first render and written back when the view flips or a group is opened or closed
 * outside filtering. While a filter is active, a separate collapse set decides which groups are
 * open, so browsing matches does not disturb the saved layout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;
using System.Text.Json;

namespace BrinoRex.Admin.Layout;

/// <summary>
/// Built in C# through BuildRenderTree rather than markup. IDisposable lets the component detach
/// from the theme and localizer events it subscribes to in OnInitialized. Without that, the
/// services would keep a reference to this instance through the handler delegate.
/// </summary>
public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Localizer for group titles, subcategory titles and tooltip text. Its Changed event
    /// re-renders the menu, so titles follow a language switch.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;
    /// <summary>
    /// Only its Changed event is used, to re-render the menu; no theme values are read here.
    /// </summary>
    [Inject] private IThemeState Theme { get; set; } = default!;

    /// <summary>
    /// Used for localStorage access in SaveState and LoadState through JS interop.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;

    /// <summary>
    /// localStorage key for the saved JSON, shaped like {"isGrouped":bool,"expanded":[ids]}.
    /// Renaming it means values already saved under the old key are no longer read.
    /// </summary>
    private const string NavStateKey = "sx-nav-menu-state";

    /// <summary>
    /// True shows the Components group split into subcategories; false shows one A–Z list. This
    /// default holds until LoadState applies a saved value.
    /// </summary>
    private bool _isGroupedView = true;
    /// <summary>
    /// Ids of open groups when no filter is active. The defaults open every top-level group.
    /// Component subcategories and the SxDataGrid group start closed because their ids, such as
    /// "Actions", "Data Display" and "SxDataGrid", are absent. LoadState replaces the whole set
    /// rather than merging into it.
    /// </summary>
    private HashSet<string> _expandedIds = new() { "Overview", "Application", "Identity", "Layout", "Forms", "Charts", "Components" };
    /// <summary>
    /// Groups the user closed while a filter is active. During filtering a group is open unless its
    /// id is here. The set is cleared on the first render with no filter.
    /// </summary>
    private readonly HashSet<string> _filterCollapsedIds = new();
    /// <summary>
    /// Supplies the current filter text. When it is null, IsFiltering treats that as no filter.
    /// </summary>
    [CascadingParameter] private SxNavMenuContext? NavMenuContext { get; set; }

    /// <summary>
    /// Builds the outer SxNavMenu with collapsing, a filter box and flat indentation turned on, and
    /// hands it RenderMenuContent as child content. Expanded is always passed as true and
    /// HandleMenuExpandedChanged stores nothing, so the outer menu's expand state is not tracked
    /// here. The style block is emitted after the menu as sibling markup. Every selector in it
    /// starts from the sx-workbench-nav class set here, so renaming that class detaches all the
    /// rules.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxNavMenu>(0);
        builder.AddComponentParameter(1, "Class", "sx-workbench-nav");
        builder.AddComponentParameter(2, "Collapsible", true);
        builder.AddComponentParameter(3, "Expanded", true);
        builder.AddComponentParameter(4, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, HandleMenuExpandedChanged));
        builder.AddComponentParameter(5, "ExpanderPosition", NavMenuExpanderPosition.Top);
        builder.AddComponentParameter(6, "ShowFilter", true);
        builder.AddComponentParameter(7, "ShowIndentLine", false);
        builder.AddComponentParameter(8, "IndentMode", TreeIndentMode.Flat);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderMenuContent);
        builder.CloseComponent();
        builder.AddMarkupContent(10, NavStyles);
    }

    /// <summary>
    /// Each top-level group is built only when its filtered list has items. Each group uses its own
    /// fixed sequence number (0–5), so the renderer can diff groups that appear and disappear as
    /// the filter text changes.
    /// </summary>
    private void RenderMenuContent(RenderTreeBuilder builder)
    {
        // Collapses made during a filter end with it, so a later filter starts with every group open.
        if (!IsFiltering)
        {
            _filterCollapsedIds.Clear();
        }

        // GetFilteredItems returns the whole list when not filtering, so a group is only ever
        // hidden during a filter.
        var overview = GetFilteredItems(_overviewItems);
        if (overview.Count > 0)
        {
            // The id "Overview" is what _expandedIds and _filterCollapsedIds store and what gets
            // saved. The visible title comes separately from the localizer, so a translation never
            // changes saved state.
            builder.AddContent(0, RenderTopGroup("Overview", L["Nav.Overview"], "house", overview));
        }

        var app = GetFilteredItems(_appItems);
        if (app.Count > 0)
        {
            builder.AddContent(1, RenderTopGroup("Application", L["Nav.Application"], "window-restore", app));
        }

        var identity = GetFilteredItems(_identityItems);
        if (identity.Count > 0)
        {
            builder.AddContent(2, RenderTopGroup("Identity", L["Nav.Identity"], "id-card", identity));
        }

        var layout = GetFilteredItems(_layoutItems);
        if (layout.Count > 0)
        {
            builder.AddContent(3, RenderTopGroup("Layout", L["Nav.Layout"], "layer-group", layout));
        }

        var forms = GetFilteredItems(_formItems);
        if (forms.Count > 0)
        {
            builder.AddContent(4, RenderTopGroup("Forms", L["Nav.Forms"], "keyboard", forms));
        }

        var charts = GetFilteredItems(_chartItems);
        if (charts.Count > 0)
        {
            builder.AddContent(5, RenderTopGroup("Charts", L["Nav.Charts"], "chart-line", charts));
        }

        // The Components group appears only if some component item survives the filter. Grouped
        // view tests each subcategory and A–Z view tests the flattened list; both walk the same
        // items, so they agree. For example, the query "pie" matches only SxPieChart, which sits
        // in Charts, so the Components group disappears.
        var hasComponents = _isGroupedView
            ? _componentSubCategories.Values.Any(sub => GetFilteredItems(sub.Items).Count > 0)
            : GetFilteredItems(_allComponentsSorted).Count > 0;

        if (hasComponents)
        {
            // Sequence numbers 6–12 continue after the top groups, so this block never shares a
            // number with them.
            builder.OpenComponent<SxNavMenuGroup>(6);
            builder.AddComponentParameter(7, "Text", L["Nav.Components"]);
            builder.AddComponentParameter(8, "IconName", "cubes");
            // Openness follows the same two-set rule as every other group, under the id
            // "Components".
            builder.AddComponentParameter(9, "Expanded", IsGroupExpanded("Components"));
            builder.AddComponentParameter(10, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, HandleComponentsExpandedChanged));
            // The view-mode toggle is supplied through the group's HeaderActions slot, not inside
            // its child content.
            builder.AddAttribute(11, "HeaderActions", (RenderFragment)RenderViewModeToggle);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)RenderComponentItems);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders a small transparent button inside a tooltip that flips _isGroupedView. The tooltip
    /// names the mode a click switches to, while the icon shows the current mode: "layer-group" in
    /// grouped view and "sort-alpha-down" in A–Z view. Both are recomputed on each render, so they
    /// follow the toggle.
    /// </summary>
    private void RenderViewModeToggle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTooltip>(0);
        builder.AddComponentParameter(1, "Text", _isGroupedView ? L["Common.SwitchToAZ"] : L["Common.SwitchToGrouped"]);
        builder.AddComponentParameter(2, "Position", TooltipPosition.Top);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<SxButton>(4);
            tooltip.AddComponentParameter(5, "Appearance", ButtonAppearance.Transparent);
            tooltip.AddComponentParameter(6, "Size", ControlSize.Small);
            // An EventCallback created with this component as receiver re-renders the component
            // after ToggleViewMode completes. That re-render is what rebuilds the Components list
            // in the new mode.
            tooltip.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleViewMode));
            tooltip.AddAttribute(8, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(9);
                button.AddComponentParameter(10, "Name", _isGroupedView ? "layer-group" : "sort-alpha-down");
                button.CloseComponent();
            }));
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Child content of the Components group. Grouped view emits one SxNavMenuGroup per subcategory
    /// that still has items after filtering. A–Z view emits every component item as a direct link
    /// sorted by EnName, with no subcategory headers.
    /// </summary>
    private void RenderComponentItems(RenderTreeBuilder builder)
    {
        if (_isGroupedView)
        {
            foreach (var (key, category) in _componentSubCategories)
            {
                var items = GetFilteredItems(category.Items);
                if (items.Count > 0)
                {
                    // The localizer key drops spaces while the group id keeps them. "Data Display"
                    // reads its title from "Nav.DataDisplay" but is stored in _expandedIds as
                    // "Data Display".
                    builder.AddContent(0, RenderSubGroup(key, L["Nav." + key.Replace(" ", "")], category.Icon, items));
                }
            }
        }
        else
        {
            // Repeating one sequence number inside a loop is the usual pattern for repeated
            // content. No key is set, so links are matched by position between renders.
            foreach (var item in GetFilteredItems(_allComponentsSorted))
            {
                builder.AddContent(1, RenderItem(item));
            }
        }
    }

    /// <summary>
    /// Subscribes to theme and localizer changes. Dispose removes the same handlers, so any handler
    /// added here needs a matching removal there.
    /// </summary>
    protected override void OnInitialized()
    {
        Theme.Changed += OnStateChanged;
        L.Changed += OnStateChanged;
    }

    /// <summary>
    /// The events may be raised outside the renderer's synchronization context, so StateHasChanged
    /// is marshalled through InvokeAsync. The returned task is not awaited.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Theme.Changed -= OnStateChanged;
        L.Changed -= OnStateChanged;
    }

    /// <summary>
    /// JS interop is not guaranteed to be available before the first render (during prerendering,
    /// for example). So the first render uses the field defaults, and LoadState then re-renders
    /// with the saved layout. Later renders never reload it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await LoadState();
        }
    }

    /// <summary>
    /// Writes the current view mode and open group ids as JSON, using the property names isGrouped
    /// and expanded exactly as declared. LoadState reads them back by those same names, for example
    /// {"isGrouped":true,"expanded":["Overview","Forms"]}. Any exception, such as a failed interop
    /// call, is discarded and the in-memory state stays as it is.
    /// </summary>
    private async Task SaveState()
    {
        try
        {
            // The saved ids are whatever _expandedIds holds at that moment. This includes changes
            // made during a filter, which HandleGroupExpandedChanged applied in memory without
            // saving.
            var state = new { isGrouped = _isGroupedView, expanded = _expandedIds.ToList() };
            var json = JsonSerializer.Serialize(state);
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", NavStateKey, json);
        }
        catch { }
    }

    /// <summary>
    /// Reads the saved JSON and applies each property that is present; a missing key (getItem gives
    /// null) or an empty string leaves the defaults. For example, a stored
    /// {"isGrouped":false,"expanded":["Forms"]} switches to A–Z view and leaves only Forms open.
    /// Any exception, such as a non-boolean isGrouped or a non-array expanded, is caught. Steps
    /// already applied then stay, and the re-render call is skipped.
    /// </summary>
    private async Task LoadState()
    {
        try
        {
            var json = await JSRuntime.InvokeAsync<string>("localStorage.getItem", NavStateKey);
            if (!string.IsNullOrEmpty(json))
            {
                var state = JsonSerializer.Deserialize<JsonElement>(json);
                if (state.TryGetProperty("isGrouped", out var isGrouped))
                {
                    _isGroupedView = isGrouped.GetBoolean();
                }
                if (state.TryGetProperty("expanded", out var expanded))
                {
                    // Null array entries are dropped. A non-string entry makes GetString throw,
                    // which the surrounding catch absorbs before the set is replaced.
                    var list = expanded.EnumerateArray().Select(x => x.GetString()).Where(x => x != null).Cast<string>();
                    _expandedIds = new HashSet<string>(list);
                }
                // Needed because this runs from OnAfterRenderAsync, which does not itself trigger
                // another render.
                StateHasChanged();
            }
        }
        catch { }
    }

    /// <summary>
    /// Shared handler for every group's ExpandedChanged, keyed by group id. Outside filtering it
    /// updates _expandedIds and saves. During filtering it records closes in _filterCollapsedIds
    /// and removes them on reopen, which decides what is shown. _expandedIds is still updated in
    /// memory, but it is not written until the next save.
    /// </summary>
    private async Task HandleGroupExpandedChanged(string id, bool expanded)
    {
        if (IsFiltering)
        {
            if (!expanded)
            {
                _filterCollapsedIds.Add(id);
            }
            else
            {
                _filterCollapsedIds.Remove(id);
            }
        }

        if (expanded) _expandedIds.Add(id);
        else _expandedIds.Remove(id);

        // Skipping the save keeps the localStorage copy unchanged while the user opens and closes
        // groups to browse filter results.
        if (!IsFiltering)
        {
            await SaveState();
        }
    }

    /// <summary>
    /// Adapter so the Components group's bool callback reaches the shared handler with the fixed id
    /// "Components".
    /// </summary>
    private Task HandleComponentsExpandedChanged(bool value) => HandleGroupExpandedChanged("Components", value);

    private bool IsExpanded(string id) => _expandedIds.Contains(id);

    /// <summary>
    /// Chooses which of the two sets decides openness. Suppose "Charts" is absent from _expandedIds
    /// and the filter is "pie": Charts reports open, so SxPieChart is visible. If the user closes
    /// it during the filter, it stays closed until the filter is cleared. Clearing empties
    /// _filterCollapsedIds and returns Charts to its saved closed state.
    /// </summary>
    private bool IsGroupExpanded(string id)
    {
        if (!IsFiltering)
        {
            return IsExpanded(id);
        }

        return !_filterCollapsedIds.Contains(id);
    }

    /// <summary>
    /// Whitespace-only text counts as no filter, so a filter box holding only spaces shows the
    /// saved layout and every item.
    /// </summary>
    private bool IsFiltering => !string.IsNullOrWhiteSpace(NavMenuContext?.FilterText);

    /// <summary>
    /// Unlike group changes, the new mode is saved immediately, even while a filter is active.
    /// </summary>
    private async Task ToggleViewMode()
    {
        _isGroupedView = !_isGroupedView;
        await SaveState();
    }

    /// <summary>
    /// Recomputed on every access, so each use walks all subcategories again. OrderBy is stable and
    /// compares EnName with the default culture-sensitive string comparison. For example, "Common
    /// Controls" comes first, then SxAccordion before SxAnchor.
    /// </summary>
    private List<NavItem> _allComponentsSorted => _componentSubCategories.Values
        .SelectMany(c => c.Items)
        .OrderBy(i => i.EnName)
        .ToList();

    /// <summary>
    /// Returns a fragment so RenderMenuContent can add it as content. The id and items are captured
    /// by the lambda, and the expanded state is read when the fragment runs. Each group's callback
    /// therefore reports its own id to HandleGroupExpandedChanged.
    /// </summary>
    private RenderFragment RenderTopGroup(string id, string title, string icon, IEnumerable<NavItem> items)
    {
        return builder =>
        {
            builder.OpenComponent<SxNavMenuGroup>(0);
            builder.AddComponentParameter(1, "Text", title);
            builder.AddComponentParameter(2, "IconName", icon);
            builder.AddComponentParameter(3, "Expanded", IsGroupExpanded(id));
            builder.AddComponentParameter(4, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => HandleGroupExpandedChanged(id, value)));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                foreach (var item in items)
                {
                    content.AddContent(6, RenderItem(item));
                }
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Same shape as RenderTopGroup, used for component subcategories. The two share no code, so a
    /// change meant for both has to be made in each.
    /// </summary>
    private RenderFragment RenderSubGroup(string id, string title, string icon, IEnumerable<NavItem> items)
    {
        return builder =>
        {
            builder.OpenComponent<SxNavMenuGroup>(0);
            builder.AddComponentParameter(1, "Text", title);
            builder.AddComponentParameter(2, "IconName", icon);
            builder.AddComponentParameter(3, "Expanded", IsGroupExpanded(id));
            builder.AddComponentParameter(4, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => HandleGroupExpandedChanged(id, value)));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                foreach (var item in items)
                {
                    content.AddContent(6, RenderItem(item));
                }
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Renders one entry. The item whose Href is exactly "components/SxDataGrid" becomes a
    /// collapsible group of its sub-pages. Every other item becomes a single link with the
    /// EnName-based title and CnName as a subtext line beneath it.
    /// </summary>
    private RenderFragment RenderItem(NavItem item)
    {
        return builder =>
        {
            // The match is on the exact string, so only that Data Display item takes this branch,
            // in either view mode. The sub-list's own first entry has the same href but is
            // rendered directly below, not through RenderItem.
            if (item.Href == "components/SxDataGrid")
            {
                // SxDataGrid with expandable group
                var filteredDataGridItems = GetFilteredItems(_dataGridItems);

                // Sequence numbers 0–16 here and 17–28 in the other branch never overlap, so the
                // renderer treats a switch between the two shapes as different content.
                builder.OpenComponent<SxNavMenuGroup>(0);
                builder.AddComponentParameter(1, "Text", BuildItemTitle(item));
                builder.AddComponentParameter(2, "IconName", item.Icon);
                // The id "SxDataGrid" is not in the default _expandedIds, so outside filtering the
                // sub-pages stay hidden until the user opens the group.
                builder.AddComponentParameter(3, "Expanded", IsGroupExpanded("SxDataGrid"));
                builder.AddComponentParameter(4, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, value => HandleGroupExpandedChanged("SxDataGrid", value)));
                builder.AddComponentParameter(5, "Class", GetItemClass(item));
                builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
                {
                    foreach (var subItem in filteredDataGridItems)
                    {
                        // Sub-links pass no NavigationTarget or TabKey, so those take
                        // SxNavMenuLink's own defaults.
                        content.OpenComponent<SxNavMenuLink>(7);
                        content.AddComponentParameter(8, "Text", BuildItemTitle(subItem));
                        content.AddComponentParameter(9, "Href", NormalizeHref(subItem.Href));
                        content.AddComponentParameter(10, "IconName", subItem.Icon);
                        content.AddComponentParameter(11, "Match", NavLinkMatch.All);
                        content.AddComponentParameter(12, "Class", GetItemClass(subItem));
                        content.AddAttribute(13, "ChildContent", (RenderFragment)(link =>
                        {
                            link.OpenElement(14, "span");
                            link.AddAttribute(15, "class", "sx-workbench-nav-item-subtext");
                            link.AddContent(16, subItem.CnName);
                            link.CloseElement();
                        }));
                        content.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
            else
            {
                // Normal item
                builder.OpenComponent<SxNavMenuLink>(17);
                builder.AddComponentParameter(18, "Text", BuildItemTitle(item));
                builder.AddComponentParameter(19, "Href", NormalizeHref(item.Href));
                builder.AddComponentParameter(20, "IconName", item.Icon);
                builder.AddComponentParameter(21, "Match", NavLinkMatch.All);
                builder.AddComponentParameter(22, "Class", GetItemClass(item));
                // Only the "color-preview" item sets NewTab and a TabKey; every other item passes
                // Self and null.
                builder.AddComponentParameter(23, "NavigationTarget", item.NavigationTarget);
                builder.AddComponentParameter(24, "TabKey", item.TabKey);
                builder.AddAttribute(25, "ChildContent", (RenderFragment)(link =>
                {
                    link.OpenElement(26, "span");
                    link.AddAttribute(27, "class", "sx-workbench-nav-item-subtext");
                    link.AddContent(28, item.CnName);
                    link.CloseElement();
                }));
                builder.CloseComponent();
            }
        };
    }

    /// <summary>
    /// Accepts the outer menu's expand changes without storing them, while BuildRenderTree keeps
    /// passing Expanded as true.
    /// </summary>
    private Task HandleMenuExpandedChanged(bool value) => Task.CompletedTask;

    /// <summary>
    /// Makes every link root-relative. "components/SxButton" becomes "/components/SxButton", a href
    /// that already starts with "/" is left alone, and an empty or whitespace href becomes "/".
    /// </summary>
    private static string NormalizeHref(string href)
    {
        if (string.IsNullOrWhiteSpace(href))
            return "/";
        
        return href.StartsWith("/") ? href : "/" + href;
    }

    /// <summary>
    /// Appends " (Draft)" for drafts, giving for example "SxCombobox (Draft)". Only EnName goes
    /// into the title; CnName appears separately as subtext.
    /// </summary>
    private static string BuildItemTitle(NavItem item)
    {
        var suffix = item.IsDraft ? " (Draft)" : "";
        return $"{item.EnName}{suffix}";
    }

    /// <summary>
    /// Drafts get the extra --draft class, which the style block fades to 0.4 opacity.
    /// </summary>
    private static string GetItemClass(NavItem item)
    {
        return item.IsDraft ? "sx-workbench-nav-item sx-workbench-nav-item--draft" : "sx-workbench-nav-item";
    }

    /// <summary>
    /// Always returns a new list, so callers can test Count and enumerate it without touching the
    /// source. Outside filtering it is a full copy.
    /// </summary>
    private List<NavItem> GetFilteredItems(IEnumerable<NavItem> items)
    {
        if (!IsFiltering)
        {
            return items.ToList();
        }

        return items.Where(MatchesQuery).ToList();
    }

    /// <summary>
    /// Trims the query, then matches if EnName, CnName or Href contains it, comparing
    /// case-insensitively with ordinal rules. For example, "  Picker " becomes "Picker" and matches
    /// SxDatePicker, SxTimePicker, SxColorPicker and the other picker items.
    /// </summary>
    private bool MatchesQuery(NavItem item)
    {
        if (!IsFiltering)
        {
            return true;
        }

        var q = NavMenuContext?.FilterText?.Trim();
        if (string.IsNullOrEmpty(q)) return true;

        return ContainsIgnoreCase(item.EnName, q) || 
               ContainsIgnoreCase(item.CnName, q) || 
               ContainsIgnoreCase(item.Href, q);
    }

    /// <summary>
    /// A null or empty source never matches, so an empty field cannot make an item pass the filter.
    /// </summary>
    private static bool ContainsIgnoreCase(string source, string query)
    {
        return !string.IsNullOrEmpty(source) && 
               source.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One navigation entry. Href is stored without a leading slash, which NormalizeHref adds.
    /// EnName builds the title, CnName the subtext and Icon the icon name. IsDraft adds the suffix
    /// and the faded class. NavigationTarget and TabKey pass straight to SxNavMenuLink.
    /// </summary>
    private record NavItem(string Href, string EnName, string CnName, string Icon, bool IsDraft = false, SxNavMenuNavigationTarget NavigationTarget = SxNavMenuNavigationTarget.Self, string? TabKey = null);

    /// <summary>
    /// Items of the Overview group, shown in this order. The "components" href is the Home entry,
    /// and "color-preview" is the one entry that opens in a new tab.
    /// </summary>
    private List<NavItem> _overviewItems = [
        new("components", "Home", "首页", "house"),
        new("tokens", "Design Tokens", "设计变量", "palette"),
        new("color-preview", "Color Preview", "配色预览", "swatchbook", false, SxNavMenuNavigationTarget.NewTab, "color-preview"),
        new("components/SxThemeProvider", "SxThemeProvider", "主题提供者", "palette"),
        new("theme-test", "SxTheme", "主题管理", "circle-half-stroke"),
        new("services/errors", "SxErrorBoundary", "错误捕获", "bug"),
    ];

    /// <summary>
    /// Items of the Application group, rendered under the id "Application" in this order.
    /// </summary>
    private List<NavItem> _appItems = [
        new("components/SxAppShell", "SxAppShell", "应用外壳", "window-maximize"),
        new("components/SxNavBar", "SxNavBar", "导航栏", "window-minimize"),
        new("components/SxNavBarSlot", "SxNavBarSlot", "导航栏插槽", "puzzle-piece"),
        new("components/SxUserBar", "SxUserBar", "用户栏", "user-circle"),
        new("components/SxAppRoot", "SxAppRoot", "应用根容器", "shield-check"),
        new("components/SxAppRouter", "SxAppRouter", "应用路由", "arrows-turn-to-dots"),
        new("components/SxAppGlobalMenu", "SxAppGlobalMenu", "全局控制中心", "gear"),
        new("components/SxThemeScope", "SxThemeScope", "主题作用域", "object-group"),
        new("components/SxSettings", "SxSettings", "设置中心框架", "list-check"),
    ];

    /// <summary>
    /// Items of the Identity group, rendered under the id "Identity".
    /// </summary>
    private List<NavItem> _identityItems = [
        new("components/SxLoginButton", "SxLoginButton", "登录按钮", "right-to-bracket"),
        new("components/SxUserAvatar", "SxUserAvatar", "用户头像", "user-circle"),
        new("components/SxIdentityUserBar", "SxIdentityUserBar", "用户信息栏", "address-card"),
        new("components/SxAuthGuard", "SxAuthGuard", "权限守卫", "shield-check"),
        new("components/SxTenantSwitcher", "SxTenantSwitcher", "租户切换", "building"),
        new("components/SxSharedProfile", "SxSharedProfile", "共享配置", "share-nodes"),
        new("components/SxPreferences", "SxPreferences", "分层偏好", "sliders"),
    ];

    /// <summary>
    /// Items of the Layout group, rendered under the id "Layout".
    /// </summary>
    private List<NavItem> _layoutItems = [
        new("components/SxArtboard", "SxArtboard", "画板", "crop"),
        new("components/SxStack", "SxStack", "堆叠布局", "layer-group"),
        new("components/SxGrid", "SxGrid", "网格系统", "grid-2"),
        new("components/SxCard", "SxCard", "卡片容器", "square"),
        new("components/SxHeader", "SxHeader", "顶栏", "window-maximize"),
        new("components/SxFooter", "SxFooter", "页脚", "window-minimize"),
        new("components/SxSection", "SxSection", "布局分段", "rectangle-list"),
        new("components/SxPageBox", "SxPageBox", "页面盒子", "square-full"),
        new("components/SxSpacer", "SxSpacer", "弹性间距", "arrows-left-right"),
        new("components/SxSplitter", "SxSplitter", "分割器", "columns-3"),
        new("components/SxMultiSplitter", "SxMultiSplitter", "多栏分割", "objects-column"),
        new("components/SxImage", "SxImage", "图片容器", "image"),
        new("components/SxHorizontalScroll", "SxHorizontalScroll", "横向滚动", "arrows-left-right"),
        new("components/SxOverflow", "SxOverflow", "溢出处理", "ellipsis"),
    ];

    /// <summary>
    /// Items of the Forms group. SxCombobox is the only draft here, so it renders as "SxCombobox
    /// (Draft)" with the faded class.
    /// </summary>
    private List<NavItem> _formItems = [
        new("components/SxInput", "SxInput", "输入框", "input-text"),
        new("components/SxLabel", "SxLabel", "标签", "tag"),
        new("components/SxTextArea", "SxTextArea", "文本域", "align-left"),
        new("components/SxAutoComplete", "SxAutoComplete", "自动完成", "wand-magic-sparkles"),
        new("components/SxSearch", "SxSearch", "搜索框", "magnifying-glass"),
        new("components/SxCheckbox", "SxCheckbox", "复选框", "square-check"),
        new("components/SxRadioGroup", "SxRadioGroup", "单选框组", "circle-dot"),
        new("components/SxSelect", "SxSelect", "选择器", "list-ul"),
        new("components/SxSwitch", "SxSwitch", "开关", "toggle-on"),
        new("components/SxSlider", "SxSlider", "滑块", "sliders"),
        new("components/SxNumberInput", "SxNumberInput", "数字输入", "arrow-up-9-1"),
        new("components/SxDatePicker", "SxDatePicker", "日期选择", "calendar-day"),
        new("components/SxTimePicker", "SxTimePicker", "时间选择", "clock"),
        new("components/SxTimeRangePicker", "SxTimeRangePicker", "时间范围", "clock"),
        new("components/SxDateTimePicker", "SxDateTimePicker", "日期时间", "calendar-clock"),
        new("components/SxColorPicker", "SxColorPicker", "颜色选择", "eye-dropper"),
        new("components/SxRating", "SxRating", "评分", "star"),
        new("components/SxSecurityCode", "SxSecurityCode", "验证码", "shield-keyhole"),
        new("components/SxCombobox", "SxCombobox", "组合框", "list-dropdown", IsDraft: true),
        new("components/SxListbox", "SxListbox", "列表框", "rectangle-list"),
        new("components/SxCalendar", "SxCalendar", "日历面板", "calendar-days"),
    ];

    /// <summary>
    /// Items of the Charts group. The first entry's EnName "Overview" is a page title and is
    /// unrelated to the "Overview" group id.
    /// </summary>
    private List<NavItem> _chartItems = [
        new("components/charts-overview", "Overview", "概览", "circle-info"),
        new("components/SxChart", "SxChart", "基础图表", "chart-simple"),
        new("components/SxLineChart", "SxLineChart", "折线图", "chart-line"),
        new("components/SxAreaChart", "SxAreaChart", "面积图", "chart-area"),
        new("components/SxBarChart", "SxBarChart", "柱状图", "chart-column"),
        new("components/SxPieChart", "SxPieChart", "饼图", "chart-pie"),
        new("components/SxScatterChart", "SxScatterChart", "散点图", "braille"),
        new("components/SxRadarChart", "SxRadarChart", "雷达图", "radar"),
        new("components/SxGaugeChart", "SxGaugeChart", "仪表盘", "gauge-high"),
        new("components/SxFunnelChart", "SxFunnelChart", "漏斗图", "filter"),
        new("components/SxHeatmapChart", "SxHeatmapChart", "热力图", "grip"),
        new("components/SxCalendarChart", "SxCalendarChart", "日历图", "calendar-days"),
        new("components/SxPictorialBarChart", "SxPictorialBarChart", "象形柱图", "image"),
        new("components/SxLiquidfillChart", "SxLiquidfillChart", "水球图", "droplet"),
        new("components/SxWordcloudChart", "SxWordcloudChart", "词云图", "cloud"),
        new("components/SxTreeMapChart", "SxTreeMapChart", "矩形树图", "square"),
        new("components/SxSunburstChart", "SxSunburstChart", "旭日图", "sun"),
        new("components/SxCandlestickChart", "SxCandlestickChart", "K线图", "arrow-trend-up"),
        new("components/SxBoxplotChart", "SxBoxplotChart", "箱线图", "box"),
        new("components/SxGraphChart", "SxGraphChart", "关系图", "diagram-project"),
        new("components/SxTreeChart", "SxTreeChart", "树图", "sitemap"),
        new("components/SxSankeyChart", "SxSankeyChart", "桑基图", "water"),
        new("components/SxParallelChart", "SxParallelChart", "平行坐标图", "grip-lines-vertical"),
        new("components/SxThemeRiverChart", "SxThemeRiverChart", "主题河流图", "water"),
        new("components/SxMapChart", "SxMapChart", "地图", "map"),
        new("components/SxLinesChart", "SxLinesChart", "路径图", "route"),
    ];

    /// <summary>
    /// Component subcategories. Each key is both the group id used in _expandedIds and, with spaces
    /// removed, the localizer key suffix; the tuple supplies the subgroup icon and its items.
    /// Component items are listed only here, and _allComponentsSorted flattens them for A–Z view,
    /// so an item added here reaches both views.
    /// </summary>
    private Dictionary<string, (string Icon, List<NavItem> Items)> _componentSubCategories = new()
    {
        ["Common"] = ("star", [new("components/common-controls", "Common Controls", "常用控件", "star")]),
        ["Actions"] = ("mouse-pointer", [
            new("components/SxButton", "SxButton", "按钮", "square-plus"),
            new("components/SxToggleButton", "SxToggleButton", "切换按钮", "toggle-on"),
            new("components/SxSplitButton", "SxSplitButton", "拆分按钮", "indentation"),
            new("components/SxFab", "SxFab", "悬浮按钮", "plus"),
            new("components/SxTileButton", "SxTileButton", "磁贴按钮", "grid-2"),
            new("components/SxAnchor", "SxAnchor", "超链接", "link"),
            new("components/SxSortableList", "SxSortableList", "可排序列表", "list-ol", IsDraft: true),
        ]),
        ["Data Display"] = ("chart-simple", [
            new("components/SxBadge", "SxBadge", "徽标", "certificate"),
            new("components/SxPresenceBadge", "SxPresenceBadge", "在线状态", "circle-dot"),
            new("components/SxCounterBadge", "SxCounterBadge", "计数徽标", "arrow-up-9-1", IsDraft: true),
            new("components/SxTag", "SxTag", "标签", "tag"),
            new("components/SxAvatar", "SxAvatar", "头像", "user-circle"),
            new("components/SxPersona", "SxPersona", "人物卡片", "id-card"),
            new("components/SxTable", "SxTable", "基础表格", "table"),
            new("components/SxDataGrid", "SxDataGrid", "数据表格", "table-list"),
            new("components/SxTree", "SxTree", "树形列表", "sitemap"),
            new("components/SxList", "SxList", "列表", "list"),
            new("components/SxTimeline", "SxTimeline", "时间轴", "timeline"),
            new("components/SxQRCode", "SxQRCode", "二维码", "qrcode"),
            new("components/SxIcon", "SxIcon", "图标封装", "icons"),
            new("components/SxIconGallery", "SxIconGallery", "图标库", "images"),
            new("components/SxDivider", "SxDivider", "分隔线", "grip-lines", IsDraft: true),
            new("components/SxSkeleton", "SxSkeleton", "骨架屏", "rectangle-ad"),
            new("components/SxHighlighter", "SxHighlighter", "文本高亮", "highlighter"),
            new("components/SxTypography", "SxTypography", "排版", "font"),
        ]),
        ["Navigation"] = ("location-arrow", [
            new("components/SxTabs", "SxTabs", "标签页", "table-columns"),
            new("components/SxNavMenu", "SxNavMenu", "导航菜单", "bars"),
            new("components/SxMenu", "SxMenu", "基础菜单容器", "list-dropdown"),
            new("components/SxMenuButton", "SxMenuButton", "菜单按钮", "square-list"),
            new("components/SxCommandBar", "SxCommandBar", "命令栏", "window-minimize"),
            new("components/SxContextMenu", "SxContextMenu", "右键菜单", "mouse-pointer", IsDraft: true),
            new("components/SxBreadcrumb", "SxBreadcrumb", "面包屑", "folder-tree"),
            new("components/SxPagination", "SxPagination", "分页器", "list-ol"),
            new("components/SxAccordion", "SxAccordion", "折叠面板", "bars-staggered"),
        ]),
        ["Feedback"] = ("circle-exclamation", [
            new("components/SxDialog", "SxDialog", "对话框", "window-restore"),
            new("components/SxDrawer", "SxDrawer", "抽屉", "sidebar"),
            new("components/SxToast", "SxToast", "通知", "message-dots"),
            new("components/SxTooltip", "SxTooltip", "文字提示", "comment-dots"),
            new("components/SxMessageBar", "SxMessageBar", "信息栏", "message-exclamation"),
            new("components/SxProgress", "SxProgress", "进度条", "bars-progress"),
            new("components/SxProgressRing", "SxProgressRing", "环形进度", "circle-notch"),
            new("components/SxTeachingBubble", "SxTeachingBubble", "教学气泡", "comment-dots"),
            new("components/SxPopover", "SxPopover", "弹出框", "comment-dots"),
            new("components/SxAnchoredRegion", "SxAnchoredRegion", "锚定区域", "anchor"),
            new("components/SxAnimate", "SxAnimate", "动画控制器", "wand-sparkles"),
            new("components/SxPullToRefresh", "SxPullToRefresh", "下拉刷新", "arrow-rotate-right"),
        ]),
        ["Advanced"] = ("wand-magic-sparkles", [
            new("components/SxMarkdownViewer", "SxMarkdownViewer", "Markdown 查看", "file-lines"),
            new("components/SxMarkdownEditor", "SxMarkdownEditor", "Markdown 编辑器", "pen-to-square"),
            new("components/SxHtmlEditor", "SxHtmlEditor", "富文本编辑器", "code"),
            new("components/SxCodeSnippet", "SxCodeSnippet", "代码片段", "code"),
            new("components/SxInfiniteList", "SxInfiniteList", "无限滚动列表", "infinite"),
            new("components/SxComponentDetail", "SxComponentDetail", "详情模版", "circle-info"),
            new("components/SxEmoji", "SxEmoji", "表情符号", "face-smile", IsDraft: true),
        ]),
    };

    /// <summary>
    /// Sub-pages shown inside the SxDataGrid group, in this order. They are rendered only through
    /// RenderItem's SxDataGrid branch, never as a group of their own.
    /// </summary>
    private List<NavItem> _dataGridItems = [
        new("components/SxDataGrid", "Overview", "概览", "table-list"),
        new("components/SxDataGrid/GettingStarted", "Getting started", "快速上手", "table-list"),
        new("components/SxDataGrid/TypicalUsage", "Typical grid usage", "典型用法", "table-list"),
        new("components/SxDataGrid/ContentParameters", "Content parameters", "内容参数", "table-list"),
        new("components/SxDataGrid/AutoFit", "Auto fit", "自动适配", "table-list"),
        new("components/SxDataGrid/AutoItemsPerPage", "Auto items per page", "自动分页", "table-list"),
        new("components/SxDataGrid/CustomPaging", "Custom paging", "自定义分页", "table-list"),
        new("components/SxDataGrid/Filter", "Column filtering", "列筛选", "filter"),
        new("components/SxDataGrid/MultiLineText", "Multi line text in cells", "多行文本", "table-list"),
        new("components/SxDataGrid/Scrollbars", "Table with scrollbars", "滚动条表格", "table-list"),
        new("components/SxDataGrid/CustomComparerSort", "Custom comparer sort", "自定义比较器", "table-list"),
        new("components/SxDataGrid/CustomGridSort", "Custom GridSort", "自定义排序", "table-list"),
        new("components/SxDataGrid/Selection", "Single/Multi select", "单选/多选", "table-list"),
        new("components/SxDataGrid/DynamicColumns", "Dynamic columns", "动态列", "table-list"),
        new("components/SxDataGrid/HeaderGeneration", "Header generation", "表头生成", "table-list"),
        new("components/SxDataGrid/TemplateColumns", "Template columns", "模板列", "table-list"),
        new("components/SxDataGrid/MoreTemplateColumns", "More template columns", "更多模板列", "table-list"),
        new("components/SxDataGrid/Virtualization", "Virtualized grid", "虚拟滚动", "table-list"),
        new("components/SxDataGrid/RemoteData", "Remote data", "远程数据", "table-list"),
        new("components/SxDataGrid/ManualGrid", "Manual grid", "手动网格", "table-list"),
        new("components/SxDataGrid/MenuHeader", "Menu header", "菜单表头", "table-list"),
    ];

    /// <summary>
    /// Markup emitted after the menu, with every rule scoped under .sx-workbench-nav. Level-1 and
    /// level-2 rules style group headers by their data-level attribute. Link rules lay out icon,
    /// title and the sx-workbench-nav-item-subtext span in a two-column grid. Collapsed-menu rules
    /// drop backgrounds, and the draft rule fades to 0.4 opacity. The --flat rules reset
    /// backgrounds and padding for items that carry the flat modifier class.
    /// </summary>
    private const string NavStyles = """
        <style>
            .sx-workbench-nav {
                --sx-workbench-nav-pad-x: var(--sx-spacing-xs);
                padding: 0;
                /* No fixed height - let content determine size */
                overflow: visible;
            }

            .sx-workbench-nav .sx-nav-menu-tree {
                gap: 0;
            }

            .sx-workbench-nav .sx-nav-menu-item:not([data-level="1"]) {
                padding-right: var(--sx-spacing-xs);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"] > .sx-nav-menu-group-header {
                display: flex;
                align-items: center;
                justify-content: flex-start;
                padding: var(--sx-spacing-s) var(--sx-workbench-nav-pad-x);
                cursor: pointer;
                user-select: none;
                transition: all 0.2s;
                background: var(--sx-colorNeutralBackground3);
                border-bottom: none;
                border-radius: 0;
                text-align: left;
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"] > .sx-nav-menu-group-header:hover {
                background: var(--sx-colorNeutralBackground3);
                color: var(--sx-colorBrandForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"] > .sx-nav-menu-group-header:hover .sx-nav-menu-item-text {
                color: var(--sx-colorBrandForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"] > .sx-nav-menu-group-header:hover .sx-nav-menu-icon-slot {
                color: var(--sx-colorBrandForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"] > .sx-nav-menu-group-header.sx-nav-menu-item-link--collapsed {
                background: transparent;
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"].sx-nav-menu-group--expanded > .sx-nav-menu-group-header {
                background: var(--sx-colorNeutralBackground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"] .sx-nav-menu-item-text {
                flex: 1;
                font-size: var(--sx-font-size-sm);
                font-weight: 800;
                color: var(--sx-colorNeutralForeground1);
                letter-spacing: 0.05em;
                text-transform: none;
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"].sx-nav-menu-group--expanded .sx-nav-menu-item-text {
                font-weight: 900;
                color: var(--sx-colorNeutralForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="1"] .sx-nav-menu-icon-slot {
                width: 1.25rem;
                font-size: var(--sx-icon-size-sm);
                color: var(--sx-colorNeutralForeground3);
                margin-right: var(--sx-spacing-s);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="2"] > .sx-nav-menu-group-header {
                display: grid;
                grid-template-columns: var(--sx-nav-menu-icon-slot) 1fr auto;
                column-gap: var(--sx-spacing-s);
                align-items: center;
                padding: var(--sx-spacing-s) var(--sx-workbench-nav-pad-x) var(--sx-spacing-s) calc(var(--sx-workbench-nav-pad-x) * 1.25);
                cursor: pointer;
                user-select: none;
                background: var(--sx-colorNeutralBackgroundSubtle);
                text-align: left;
                font-weight: 800;
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="2"] > .sx-nav-menu-group-header:hover {
                background: var(--sx-colorNeutralBackground3);
                color: var(--sx-colorBrandForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="2"] > .sx-nav-menu-group-header:hover .sx-nav-menu-item-text {
                color: var(--sx-colorBrandForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="2"] > .sx-nav-menu-group-header:hover .sx-nav-menu-icon-slot {
                color: var(--sx-colorBrandForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="2"] .sx-nav-menu-icon-slot {
                width: var(--sx-nav-menu-icon-slot);
                min-width: var(--sx-nav-menu-icon-slot);
                font-size: var(--sx-icon-size-sm);
                color: var(--sx-colorNeutralForeground4);
                margin-right: 0;
                text-align: center;
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="2"] .sx-nav-menu-item-text {
                flex: 1;
                font-size: var(--sx-font-size-sm);
                font-weight: 800;
                color: var(--sx-colorNeutralForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level="2"] > .sx-nav-menu-group-header .sx-nav-menu-item-text {
                font-weight: 800;
            }

            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link {
                display: grid;
                grid-template-columns: var(--sx-nav-menu-icon-slot) 1fr;
                grid-template-rows: min-content min-content;
                column-gap: var(--sx-spacing-s);
                row-gap: 0;
                align-items: start;
                padding: var(--sx-spacing-s) var(--sx-workbench-nav-pad-x);
                margin: 0;
                color: var(--sx-colorNeutralForeground1);
                text-decoration: none;
                border-radius: var(--sx-borderRadiusMedium);
                transition: all 0.2s;
                cursor: pointer;
                text-align: left;
                font-weight: var(--sx-fontWeightRegular);
            }

            .sx-workbench-nav .sx-nav-menu-item > .sx-nav-menu-item-link--collapsed:not(.sx-nav-menu-item-link--active) {
                background: transparent;
            }

            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link:hover {
                background: var(--sx-colorNeutralBackground3);
                color: var(--sx-colorNeutralForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item > .sx-nav-menu-item-link--collapsed:hover {
                outline: none;
            }

            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link .sx-nav-menu-icon-slot {
                margin-right: 0;
                width: var(--sx-nav-menu-icon-slot);
                font-size: var(--sx-icon-size-md);
                color: var(--sx-colorNeutralForeground3);
                text-align: center;
                grid-column: 1;
                grid-row: 1 / span 2;
                align-self: center;
            }

            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--active {
                background: var(--sx-colorBrandBackground1);
                color: var(--sx-colorNeutralForeground1);
                box-shadow: var(--sx-shadow4);
            }

            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link.sx-nav-menu-item-link--active:hover {
                background: var(--sx-colorBrandBackgroundHover);
                color: var(--sx-colorNeutralForeground1);
            }

            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--active .sx-nav-menu-icon-slot,
            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--active .sx-nav-menu-item-text,
            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--active .sx-workbench-nav-item-subtext {
                color: var(--sx-colorNeutralForeground1);
                opacity: 1;
            }

            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item[data-level="1"] > .sx-nav-menu-group-header,
            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item[data-level="2"] > .sx-nav-menu-group-header {
                background: transparent;
            }

            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item[data-level="1"].sx-nav-menu-group--expanded > .sx-nav-menu-group-header {
                background: transparent;
            }

            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--collapsed {
                background: transparent;
                box-shadow: none;
                outline: none;
            }

            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--collapsed.sx-nav-menu-item-link--active {
                background: transparent;
                color: var(--sx-colorBrandForeground1);
                box-shadow: none;
            }

            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--collapsed.sx-nav-menu-item-link--active .sx-nav-menu-icon-slot,
            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--collapsed.sx-nav-menu-item-link--active .sx-nav-menu-item-text,
            .sx-workbench-nav.sx-nav-menu--collapsed .sx-nav-menu-item.sx-nav-menu-link > .sx-nav-menu-item-link--collapsed.sx-nav-menu-item-link--active .sx-workbench-nav-item-subtext {
                color: var(--sx-colorBrandForeground1);
            }

            .sx-workbench-nav .sx-workbench-nav-item--draft {
                opacity: 0.4;
            }

            .sx-workbench-nav .sx-nav-menu-item.sx-nav-menu-link .sx-nav-menu-item-text {
                grid-column: 2;
                grid-row: 1;
                display: block;
                line-height: 1.05;
                font-size: var(--sx-font-size-base);
                font-weight: 400;
                color: var(--sx-colorNeutralForeground1);
                text-align: left;
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level]:not([data-level="1"]) .sx-nav-menu-item-text {
                font-weight: var(--sx-fontWeightRegular);
            }

            .sx-workbench-nav .sx-nav-menu-item[data-level]:not([data-level="1"]) > .sx-nav-menu-item-link--active {
                font-weight: var(--sx-fontWeightRegular);
            }

            .sx-workbench-nav .sx-workbench-nav-item-subtext {
                grid-column: 2;
                grid-row: 2;
                display: block;
                line-height: 1.05;
                font-size: var(--sx-font-size-xs);
                color: var(--sx-colorNeutralForeground3);
                text-align: left;
                margin-top: var(--sx-spacing-mini);
            }

            /* ===== Flat mode overrides ===== */

            /* Flat 模式：li 不加 padding-right，避免逐级累加导致宽度不一致 */
            .sx-workbench-nav .sx-nav-menu-item--flat[data-level] {
                padding-right: 0;
            }

            /* Flat 模式：level-1 背景透明 + 圆角 + icon-slot 与其他层级一致 */
            .sx-workbench-nav .sx-nav-menu-item--flat[data-level="1"] > .sx-nav-menu-group-header {
                background: transparent;
                border-radius: var(--sx-borderRadiusMedium);
                padding-left: var(--sx-workbench-nav-pad-x);
                padding-right: var(--sx-workbench-nav-pad-x);
            }

            .sx-workbench-nav .sx-nav-menu-item--flat[data-level="1"] .sx-nav-menu-icon-slot {
                width: var(--sx-nav-menu-icon-slot);
                margin-right: 0;
            }

            .sx-workbench-nav .sx-nav-menu-item--flat[data-level="1"].sx-nav-menu-group--expanded > .sx-nav-menu-group-header {
                background: transparent;
            }

            .sx-workbench-nav .sx-nav-menu-item--flat[data-level="1"] > .sx-nav-menu-group-header:hover {
                background: var(--sx-colorNeutralBackground3);
            }

            /* Flat 模式：level-2 group 背景透明 + 统一 padding */
            .sx-workbench-nav .sx-nav-menu-item--flat[data-level="2"] > .sx-nav-menu-group-header {
                background: transparent;
                padding-left: var(--sx-workbench-nav-pad-x);
                padding-right: var(--sx-workbench-nav-pad-x);
            }

            .sx-workbench-nav .sx-nav-menu-item--flat[data-level="2"] > .sx-nav-menu-group-header:hover {
                background: var(--sx-colorNeutralBackground3);
            }

            /* Flat 模式：link 统一 padding 和 margin-left（accent bar 间距） */
            .sx-workbench-nav .sx-nav-menu-item--flat.sx-nav-menu-link > .sx-nav-menu-item-link {
                padding-left: var(--sx-workbench-nav-pad-x);
                padding-right: var(--sx-workbench-nav-pad-x);
                margin-left: 5px;
            }
        </style>
        """;
}
