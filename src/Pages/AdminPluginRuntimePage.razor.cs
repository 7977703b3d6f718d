/*
 * Renders an admin page for one plugin found by its route slug, showing manifest facts and a live
 * JSON payload from one of the plugin's API endpoints. Whenever route parameters are set,
 * OnParametersSetAsync runs LoadAsync, which fetches the plugin snapshot, picks the plugin whose
 * declared routes match the slug, and then calls LoadPayloadAsync to GET a summary, settings or
 * capabilities endpoint chosen from the view segment. Results land in private fields that
 * BuildRenderTree reads: a loading flag, an error text, the selected plugin, and the payload text,
 * status and error. The Refresh button reruns the same load without returning to the loading view.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Admin.Plugins;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages;

/// <summary>
/// The slug is required. The second segment selects the payload view through NormalizeView, and the
/// route also accepts a third segment.
/// </summary>
[Route("/plugins/{PluginSlug}")]
[Route("/plugins/{PluginSlug}/{RouteView}")]
[Route("/plugins/{PluginSlug}/{RouteView}/{SubView}")]
public class AdminPluginRuntimePage : ComponentBase
{
    /// <summary>
    /// Shared across instances and used only to re-serialize the fetched payload with indentation
    /// for the pre block.
    /// </summary>
    private static readonly JsonSerializerOptions PrettyJsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// The snapshot entry matched by LoadAsync. It is null when the slug is missing or no plugin
    /// claims the route.
    /// </summary>
    private AdminPluginSummary? _plugin;
    /// <summary>
    /// Starts true so the first render, before OnParametersSetAsync finishes, shows the spinner
    /// rather than an empty page.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Drives only the Refresh button's loading state, so the rest of the page keeps rendering
    /// during a refresh.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set when the slug is missing or matches no plugin, and then replaces the whole page body in
    /// BuildRenderTree.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The three payload fields are cleared together at the start of LoadPayloadAsync and when no
    /// plugin matches. Status holds text such as "HTTP 200" or "failed", and a non-null payload
    /// error takes precedence over the JSON in RenderPayloadCard.
    /// </summary>
    private string? _payloadJson;
    private string? _payloadStatus;
    private string? _payloadError;

    [Parameter] public string? PluginSlug { get; set; }
    [Parameter] public string? RouteView { get; set; }
    [Parameter] public string? SubView { get; set; }

    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private AdminPluginApiClient Plugins { get; set; } = default!;

    /// <summary>
    /// Unrecognized views, including the "dashboard" default from NormalizeView, fall back to
    /// "Runtime summary". Only settings and diagnostics get their own heading, matching the
    /// endpoint choice in LoadPayloadAsync.
    /// </summary>
    private string ViewTitle => NormalizeView(RouteView) switch
    {
        "settings" => "Settings endpoint",
        "diagnostics" => "Capability diagnostics",
        "activity" => "Runtime summary",
        "help" => "Runtime summary",
        "widget" => "Runtime summary",
        _ => "Runtime summary"
    };

    /// <summary>
    /// The checks run in order: loading wins over an error, and an error wins over a plugin, so a
    /// stale _plugin is never drawn while a load is pending or has failed. If none applies, nothing
    /// is rendered.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            RenderLoading(builder);
            return;
        }

        if (_error is not null)
        {
            RenderError(builder);
            return;
        }

        if (_plugin is not null)
        {
            RenderPlugin(builder, _plugin);
        }
    }

    /// <summary>
    /// Sequence numbers here and in the other render methods are fixed literals per source
    /// position, which Blazor's diffing uses to match frames between renders. The loading, error
    /// and plugin branches use separate number ranges.
    /// </summary>
    private static void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Plugin");
        builder.AddComponentParameter(2, "Description", "Loading plugin runtime...");
        builder.AddComponentParameter(3, "Icon", "plug");
        builder.CloseComponent();

        builder.OpenComponent<SxSection>(5);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxStack>(7);
            section.AddComponentParameter(8, "Orientation", StackOrientation.Horizontal);
            section.AddComponentParameter(9, "Gap", ControlSize.Small);
            section.AddComponentParameter(10, "VerticalAlignment", VerticalAlignment.Center);
            section.AddAttribute(11, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxProgressRing>(12);
                stack.AddComponentParameter(13, "Size", ControlSize.Small);
                stack.CloseComponent();

                stack.OpenComponent<SxTypography>(15);
                stack.AddComponentParameter(16, "Variant", TypographyVariant.Body);
                stack.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, "Loading plugin runtime...")));
                stack.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows _error inside an error message bar beneath a fixed header. It is reached only after
    /// loading has finished.
    /// </summary>
    private void RenderError(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageHeader>(19);
        builder.AddComponentParameter(20, "Title", "Plugin unavailable");
        builder.AddComponentParameter(21, "Description", "The plugin route could not be resolved.");
        builder.AddComponentParameter(22, "Icon", "plug-circle-xmark");
        builder.CloseComponent();

        builder.OpenComponent<SxSection>(24);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxMessageBar>(26);
            section.AddComponentParameter(27, "Intent", MessageIntent.Error);
            section.AddAttribute(28, "ChildContent", (RenderFragment)(message => message.AddContent(29, _error)));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out a row of four metric tiles, then a main column holding the payload and
    /// contributions cards, and an aside holding the endpoints, permissions and storage cards. The
    /// Open and Close calls must balance: the outer div closes last, after both sections.
    /// </summary>
    private void RenderPlugin(RenderTreeBuilder builder, AdminPluginSummary plugin)
    {
        builder.OpenComponent<SxPageHeader>(30);
        builder.AddComponentParameter(31, "Title", plugin.DisplayName);
        builder.AddComponentParameter(32, "Description", plugin.Description ?? "Trusted local plugin runtime view generated from plugin.json and plugin API endpoints.");
        builder.AddComponentParameter(33, "Icon", "plug");
        builder.AddAttribute(34, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<SxButton>(35);
            actions.AddComponentParameter(36, "Appearance", ButtonAppearance.Outline);
            actions.AddComponentParameter(37, "Size", ControlSize.Small);
            actions.AddComponentParameter(38, "IconStart", "arrow-rotate-right");
            // Reads _refreshing at render time, so the spinner appears on any render that happens
            // while RefreshAsync is running.
            actions.AddComponentParameter(39, "Loading", _refreshing);
            actions.AddComponentParameter(40, "LoadingText", "Refreshing");
            // Bound to this component, so Blazor re-renders it around the RefreshAsync call.
            actions.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            actions.AddAttribute(42, "ChildContent", (RenderFragment)(button => button.AddContent(43, "Refresh")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxSection>(44);
        builder.AddComponentParameter(45, "GutterSize", ControlSize.None);
        builder.AddComponentParameter(46, "Fill", true);
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenElement(48, "div");
            section.AddAttribute(49, "class", "admin-plugin-runtime");

            section.OpenElement(51, "section");
            section.AddAttribute(52, "class", "admin-plugin-runtime__summary");
            section.AddAttribute(53, "aria-label", "Plugin runtime summary");
            // Each tile pairs a main value with a detail line. For example, a plugin with 5
            // permissions, two of them high risk, shows "5" over "2 high risk".
            section.AddContent(55, Metric("Runtime", plugin.RuntimeLoaded ? "Loaded" : "Not loaded", plugin.Status));
            section.AddContent(57, Metric("Version", plugin.Version, plugin.Trust));
            section.AddContent(59, Metric("Endpoints", plugin.Endpoints.Count.ToString(), plugin.HasHealthEndpoint ? "health available" : "no health"));
            section.AddContent(61, Metric("Permissions", plugin.Permissions.Count.ToString(), FormatRiskSummary(plugin)));
            section.CloseElement();

            section.OpenElement(63, "section");
            section.AddAttribute(64, "class", "admin-plugin-runtime__layout");
            section.AddAttribute(65, "aria-label", "Plugin runtime details");

            section.OpenElement(67, "div");
            section.AddAttribute(68, "class", "admin-plugin-runtime__main");
            RenderPayloadCard(section);
            RenderContributionsCard(section, plugin);
            section.CloseElement();

            // Numbering jumps to 153 because the two cards in the main column use 70 through 151.
            section.OpenElement(153, "aside");
            section.AddAttribute(154, "class", "admin-plugin-runtime__side");
            section.AddAttribute(155, "aria-label", "Plugin manifest details");
            RenderEndpointsCard(section, plugin);
            RenderPermissionsCard(section, plugin);
            RenderStorageCard(section, plugin);
            section.CloseElement();

            section.CloseElement();
            section.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header shows the view title and a status badge that is green unless _payloadError is
    /// set. The body shows a warning with the error text, else a note when no JSON exists, else the
    /// indented JSON in a pre element.
    /// </summary>
    private void RenderPayloadCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxCard>(70);
        builder.AddComponentParameter(71, "Flat", true);
        builder.AddComponentParameter(72, "Class", "admin-plugin-runtime__panel");
        builder.AddAttribute(73, "Header", (RenderFragment)(header =>
        {
            header.OpenElement(74, "div");
            header.AddAttribute(75, "class", "admin-plugin-runtime__panel-head");
            header.OpenComponent<SxTypography>(77);
            header.AddComponentParameter(78, "Variant", TypographyVariant.Subtitle);
            header.AddAttribute(79, "ChildContent", (RenderFragment)(title => title.AddContent(80, ViewTitle)));
            header.CloseComponent();
            header.OpenComponent<SxBadge>(82);
            // When the runtime is not loaded, LoadPayloadAsync leaves the status null and sets an
            // error, so the badge reads "not requested" in red.
            header.AddComponentParameter(83, "Content", _payloadStatus ?? "not requested");
            header.AddComponentParameter(84, "Appearance", _payloadError is null ? BadgeAppearance.PaletteGreenSubtle : BadgeAppearance.PaletteRedSubtle);
            header.CloseComponent();
            header.CloseElement();
        }));
        builder.AddAttribute(85, "ChildContent", (RenderFragment)(body =>
        {
            if (_payloadError is not null)
            {
                body.OpenComponent<SxMessageBar>(86);
                body.AddComponentParameter(87, "Intent", MessageIntent.Warning);
                body.AddAttribute(88, "ChildContent", (RenderFragment)(message => message.AddContent(89, _payloadError)));
                body.CloseComponent();
                return;
            }

            if (string.IsNullOrWhiteSpace(_payloadJson))
            {
                body.OpenComponent<SxTypography>(90);
                body.AddComponentParameter(91, "Variant", TypographyVariant.Body);
                body.AddAttribute(92, "ChildContent", (RenderFragment)(text => text.AddContent(93, "This plugin route has no matching demo endpoint.")));
                body.CloseComponent();
                return;
            }

            body.OpenElement(94, "pre");
            body.AddAttribute(95, "class", "admin-plugin-runtime__json");
            // AddContent writes the text as escaped content, so the JSON is shown literally rather
            // than interpreted as markup.
            body.AddContent(97, _payloadJson);
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders three captioned groups of tint badges: navigation items as "slot: title", settings
    /// section titles, and requested capability names. An empty list still renders its caption with
    /// an empty badge row.
    /// </summary>
    private static void RenderContributionsCard(RenderTreeBuilder builder, AdminPluginSummary plugin)
    {
        builder.OpenComponent<SxCard>(99);
        builder.AddComponentParameter(100, "Flat", true);
        builder.AddComponentParameter(101, "Class", "admin-plugin-runtime__panel");
        // PanelTitle claims sequences 103 through 106, which is why the next attribute starts at
        // 107.
        builder.AddAttribute(102, "Header", PanelTitle(103, "Manifest contributions"));
        builder.AddAttribute(107, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(108, "div");
            body.AddAttribute(109, "class", "admin-plugin-runtime__contribution-grid");

            body.OpenElement(111, "div");
            body.OpenComponent<SxTypography>(113);
            body.AddComponentParameter(114, "Variant", TypographyVariant.Caption);
            body.AddAttribute(115, "ChildContent", (RenderFragment)(text => text.AddContent(116, "Navigation")));
            body.CloseComponent();
            body.OpenElement(118, "div");
            body.AddAttribute(119, "class", "admin-plugin-runtime__badge-row");
            foreach (var item in plugin.NavItems)
            {
                body.OpenComponent<SxBadge>(121);
                body.AddComponentParameter(122, "Content", item.Slot + ": " + item.Title);
                body.AddComponentParameter(123, "Appearance", BadgeAppearance.Tint);
                body.CloseComponent();
            }
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(125, "div");
            body.OpenComponent<SxTypography>(127);
            body.AddComponentParameter(128, "Variant", TypographyVariant.Caption);
            body.AddAttribute(129, "ChildContent", (RenderFragment)(text => text.AddContent(130, "Settings")));
            body.CloseComponent();
            body.OpenElement(132, "div");
            body.AddAttribute(133, "class", "admin-plugin-runtime__badge-row");
            foreach (var section in plugin.SettingsSections)
            {
                body.OpenComponent<SxBadge>(135);
                body.AddComponentParameter(136, "Content", section.Title);
                body.AddComponentParameter(137, "Appearance", BadgeAppearance.Tint);
                body.CloseComponent();
            }
            body.CloseElement();
            body.CloseElement();

            body.OpenElement(139, "div");
            body.OpenComponent<SxTypography>(141);
            body.AddComponentParameter(142, "Variant", TypographyVariant.Caption);
            body.AddAttribute(143, "ChildContent", (RenderFragment)(text => text.AddContent(144, "Capabilities")));
            body.CloseComponent();
            body.OpenElement(146, "div");
            body.AddAttribute(147, "class", "admin-plugin-runtime__badge-row");
            foreach (var capability in plugin.RequestedCapabilities)
            {
                body.OpenComponent<SxBadge>(149);
                body.AddComponentParameter(150, "Content", capability);
                body.AddComponentParameter(151, "Appearance", BadgeAppearance.Tint);
                body.CloseComponent();
            }
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one row per declared endpoint: an outline badge with the HTTP method, next to the
    /// route text.
    /// </summary>
    private static void RenderEndpointsCard(RenderTreeBuilder builder, AdminPluginSummary plugin)
    {
        builder.OpenComponent<SxCard>(157);
        builder.AddComponentParameter(158, "Flat", true);
        builder.AddComponentParameter(159, "Class", "admin-plugin-runtime__panel");
        builder.AddAttribute(160, "Header", PanelTitle(161, "API endpoints"));
        builder.AddAttribute(165, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(166, "div");
            body.AddAttribute(167, "class", "admin-plugin-runtime__list");
            foreach (var endpoint in plugin.Endpoints)
            {
                body.OpenElement(169, "div");
                body.AddAttribute(170, "class", "admin-plugin-runtime__list-row");
                body.OpenComponent<SxBadge>(172);
                body.AddComponentParameter(173, "Content", endpoint.Method);
                body.AddComponentParameter(174, "Appearance", BadgeAppearance.Outline);
                body.CloseComponent();
                body.OpenElement(176, "span");
                body.AddContent(178, endpoint.Route);
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists each permission with a risk badge coloured by RiskAppearance, and applies the stacked
    /// modifier class to every row.
    /// </summary>
    private static void RenderPermissionsCard(RenderTreeBuilder builder, AdminPluginSummary plugin)
    {
        builder.OpenComponent<SxCard>(180);
        builder.AddComponentParameter(181, "Flat", true);
        builder.AddComponentParameter(182, "Class", "admin-plugin-runtime__panel");
        builder.AddAttribute(183, "Header", PanelTitle(184, "Permissions"));
        builder.AddAttribute(188, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(189, "div");
            body.AddAttribute(190, "class", "admin-plugin-runtime__list");
            foreach (var permission in plugin.Permissions)
            {
                body.OpenElement(192, "div");
                body.AddAttribute(193, "class", "admin-plugin-runtime__list-row admin-plugin-runtime__list-row--stacked");
                body.OpenElement(195, "span");
                body.AddContent(197, permission.Name);
                body.CloseElement();
                body.OpenComponent<SxBadge>(199);
                body.AddComponentParameter(200, "Content", permission.Risk);
                body.AddComponentParameter(201, "Appearance", RiskAppearance(permission.Risk));
                body.CloseComponent();
                body.CloseElement();
            }
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// When the plugin declares no storage, Storage is null and all three facts read "none". The
    /// same fallback applies to any single null field.
    /// </summary>
    private static void RenderStorageCard(RenderTreeBuilder builder, AdminPluginSummary plugin)
    {
        builder.OpenComponent<SxCard>(203);
        builder.AddComponentParameter(204, "Flat", true);
        builder.AddComponentParameter(205, "Class", "admin-plugin-runtime__panel");
        builder.AddAttribute(206, "Header", PanelTitle(207, "Storage"));
        builder.AddAttribute(211, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(212, "dl");
            body.AddAttribute(213, "class", "admin-plugin-runtime__facts");
            // The term labels are fixed markup, while the definitions go through AddContent so
            // plugin-provided values are escaped.
            body.AddMarkupContent(215, "<dt>Mode</dt>");
            body.OpenElement(216, "dd");
            body.AddContent(218, plugin.Storage?.Mode ?? "none");
            body.CloseElement();
            body.AddMarkupContent(220, "<dt>Provider</dt>");
            body.OpenElement(221, "dd");
            body.AddContent(223, plugin.Storage?.Provider ?? "none");
            body.CloseElement();
            body.AddMarkupContent(225, "<dt>Schema</dt>");
            body.OpenElement(226, "dd");
            body.AddContent(228, plugin.Storage?.Schema ?? "none");
            body.CloseElement();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a subtitle typography fragment that uses sequence through sequence + 3, so callers
    /// leave that gap before their next number.
    /// </summary>
    private static RenderFragment PanelTitle(int sequence, string title) => builder =>
    {
        builder.OpenComponent<SxTypography>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", TypographyVariant.Subtitle);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 3, title)));
        builder.CloseComponent();
    };

    /// <summary>
    /// Runs on the first load and again whenever the route parameters change. For example, moving
    /// from /plugins/backup to /plugins/backup/settings reloads the snapshot and the payload.
    /// _error is cleared first so an earlier route's failure does not hide the new result, and
    /// _loading is reset in finally so the spinner clears even if LoadAsync throws.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = null;

        try
        {
            await LoadAsync().ConfigureAwait(false);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Reloads the snapshot and payload while _loading stays false, so the current content stays
    /// visible and only the button shows progress.
    /// </summary>
    private async Task RefreshAsync()
    {
        _refreshing = true;
        try
        {
            await LoadAsync().ConfigureAwait(false);
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Resolves the slug to a plugin from a fresh snapshot and sets _error when nothing matches;
    /// otherwise it fetches the payload. A blank slug stops before any request is made.
    /// </summary>
    private async Task LoadAsync()
    {
        // Surrounding slashes are trimmed, so "/backup/" becomes "backup" and the prefix below
        // becomes "/plugins/backup".
        var id = PluginSlug?.Trim('/');
        if (string.IsNullOrWhiteSpace(id))
        {
            _error = "Plugin route is missing a slug.";
            _plugin = null;
            return;
        }

        // The snapshot is requested on every call, including refreshes.
        var snapshot = await Plugins.GetSnapshotAsync().ConfigureAwait(false);

        var routePrefix = "/plugins/" + id;
        // A plugin matches when its RoutePrefix, minus any trailing slash, equals the prefix, or
        // when any nav item or settings section route equals the prefix or sits under it. All
        // comparisons ignore case. With prefix "/plugins/backup", the routes "/plugins/Backup/"
        // and "/plugins/backup/jobs" match, but "/plugins/backups" does not, because StartsWith
        // requires the extra slash. FirstOrDefault takes the first match in snapshot order.
        _plugin = snapshot.Plugins.FirstOrDefault(plugin =>
            string.Equals(plugin.RoutePrefix?.TrimEnd('/'), routePrefix, StringComparison.OrdinalIgnoreCase) ||
            plugin.NavItems.Any(item => item.Route.Equals(routePrefix, StringComparison.OrdinalIgnoreCase) || item.Route.StartsWith(routePrefix + "/", StringComparison.OrdinalIgnoreCase)) ||
            plugin.SettingsSections.Any(item => item.Route.Equals(routePrefix, StringComparison.OrdinalIgnoreCase) || item.Route.StartsWith(routePrefix + "/", StringComparison.OrdinalIgnoreCase)));

        if (_plugin is null)
        {
            // Payload state is reset along with the error, so no response from an earlier plugin
            // is kept.
            _error = $"No loaded plugin declares route prefix '{routePrefix}'.";
            _payloadJson = null;
            _payloadStatus = null;
            _payloadError = null;
            return;
        }

        await LoadPayloadAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the previous payload state, then GETs one of the plugin's API endpoints and stores
    /// either indented JSON or an error text. Exceptions from the request, the read or the parse
    /// are caught and recorded instead of propagating.
    /// </summary>
    private async Task LoadPayloadAsync()
    {
        _payloadJson = null;
        _payloadStatus = null;
        _payloadError = null;

        // No request is made for a plugin whose runtime is not loaded. The error is set while the
        // status stays null.
        if (_plugin is null || !_plugin.RuntimeLoaded)
        {
            _payloadError = "Plugin runtime is not loaded.";
            return;
        }

        // The view picks the endpoint: "settings" keeps its name, "diagnostics" maps to
        // "capabilities", and every other view, including the "dashboard" default, uses "summary".
        var endpoint = NormalizeView(RouteView) switch
        {
            "settings" => "settings",
            "diagnostics" => "capabilities",
            _ => "summary"
        };

        // Built from the plugin's Id rather than the slug, so a plugin matched through a nav item
        // route is still queried under its own id. For RouteView "Diagnostics/" and Id "backup",
        // this is "/plugins/backup/api/capabilities". The relative path is resolved against the
        // HttpClient's base address.
        var path = $"/plugins/{_plugin.Id}/api/{endpoint}";

        try
        {
            using var response = await Http.GetAsync(path).ConfigureAwait(false);
            // The status code is recorded before the body is read, so a non-success response still
            // shows, for example, "HTTP 404" on the badge.
            _payloadStatus = $"HTTP {(int)response.StatusCode}";
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // An empty or whitespace body falls back to the reason phrase, such as "Not
                // Found".
                _payloadError = string.IsNullOrWhiteSpace(raw) ? response.ReasonPhrase : raw;
                return;
            }

            // Parsing and then re-serializing the root element produces indented output whatever
            // the original whitespace. A body that is not valid JSON throws here and is caught
            // below.
            using var document = JsonDocument.Parse(raw);
            _payloadJson = JsonSerializer.Serialize(document.RootElement, PrettyJsonOptions);
        }
        catch (Exception ex)
        {
            // Overwrites any HTTP status already recorded, so a 200 response with an unparsable
            // body shows "failed" with the parser's message.
            _payloadStatus = "failed";
            _payloadError = ex.Message;
        }
    }

    /// <summary>
    /// Null or blank views map to "dashboard". Other views lose surrounding slashes and are
    /// lower-cased invariantly, so "/Settings/" becomes "settings".
    /// </summary>
    private static string NormalizeView(string? view)
    {
        return string.IsNullOrWhiteSpace(view)
            ? "dashboard"
            : view.Trim('/').ToLowerInvariant();
    }

    /// <summary>
    /// Builds one metric tile as an article holding label, value and detail. Its sequence numbers
    /// start at 0 because content added as a fragment gets its own sequence space. The newline
    /// markup keeps whitespace between the inline elements.
    /// </summary>
    private static RenderFragment Metric(string label, string value, string detail) => builder =>
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "admin-plugin-runtime__metric");
        builder.OpenElement(2, "span");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.AddMarkupContent(4, "\n        ");
        builder.OpenElement(5, "strong");
        builder.AddContent(6, value);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n        ");
        builder.OpenElement(8, "small");
        builder.AddContent(9, detail);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Counts permissions whose risk is "high" in any letter case. Risks "high", "HIGH" and "low"
    /// give "2 high risk", and no high entries give "no high risk".
    /// </summary>
    private static string FormatRiskSummary(AdminPluginSummary plugin)
    {
        var high = plugin.Permissions.Count(permission => permission.Risk.Equals("high", StringComparison.OrdinalIgnoreCase));
        return high == 0 ? "no high risk" : $"{high} high risk";
    }

    /// <summary>
    /// Only "high" and "medium", in any letter case, get red and yellow. "low" and any unrecognized
    /// value fall through to green.
    /// </summary>
    private static BadgeAppearance RiskAppearance(string risk) => risk.ToLowerInvariant() switch
    {
        "high" => BadgeAppearance.PaletteRedSubtle,
        "medium" => BadgeAppearance.PaletteYellowSubtle,
        _ => BadgeAppearance.PaletteGreenSubtle
    };
}
