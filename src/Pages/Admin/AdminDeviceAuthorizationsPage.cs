/*
 * Renders the tenant-admin screen for device authorization policies by building the Blazor render
 * tree by hand. The root wraps everything in SxAuthGuard, handing it the model-backed page as
 * ChildContent and a warning-only layout as UnauthorizedContent. The page body is built through
 * SxModelHost, which receives a factory for AdminDeviceAuthorizationsPageModel under a fixed key.
 * Every value shown and every event handler comes from that model, so this class keeps no state of
 * its own. The content switches between an app list (metrics, search, grid) and a selected-app
 * detail (policy form plus device grid). Each small helper wraps one Sx component in its own
 * region, so callers can reuse sequence numbers freely.
 */
using System.Linq.Expressions;
using BrinoRex.Admin.DeviceAuthorization;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Admin page for managing the device authorization policy surface.
/// Tenant admins list apps, edit per-entitlement-scope policy, and manage which
/// devices are counted against that limit, revoking devices when needed.
/// </summary>
[Route("/admin/device-authorizations")]
public class AdminDeviceAuthorizationsPage : LocalizedComponentBase
{
    /// <summary>
    /// Entry point of the render tree; both the authorized and the unauthorized layout are passed
    /// as RenderFragment delegates, so neither is built until the guard renders that slot.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxAuthGuard>(0);
        // RedirectToLogin is passed as false, so a user who fails the guard can be shown the
        // UnauthorizedContent fragment rather than being sent elsewhere by this parameter.
        builder.AddComponentParameter(1, "RedirectToLogin", false);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildModelHost);
        builder.AddAttribute(3, "UnauthorizedContent", (RenderFragment)BuildUnauthorizedContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Hosts the page model; the ChildContent template receives the model instance from the host
    /// and forwards it to BuildPage, which is how every later builder gets its model argument.
    /// </summary>
    private void BuildModelHost(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<AdminDeviceAuthorizationsPageModel>>(0);
        // The host is given a constant key, so the model it resolves is tied to this string rather
        // than to any per-request value built here.
        builder.AddComponentParameter(1, "ModelKey", "admin-device-authorizations");
        // The factory is a method group bound to CreateModel, so the host decides when the model
        // is constructed and this page never calls it directly.
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, AdminDeviceAuthorizationsPageModel>(CreateModel));
        builder.AddAttribute(3, "ChildContent", (RenderFragment<AdminDeviceAuthorizationsPageModel>)(model => pageBuilder => BuildPage(pageBuilder, model)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the shared page chrome (header, large-gutter section, filled page box) and puts the
    /// model-driven content inside it; BuildUnauthorizedContent repeats the same outer shape with a
    /// different inner box.
    /// </summary>
    private void BuildPage(RenderTreeBuilder builder, AdminDeviceAuthorizationsPageModel model)
    {
        AddPageHeader(builder, 0);
        builder.AddMarkupContent(1, "\n\n");
        builder.OpenComponent<SxSection>(2);
        builder.AddComponentParameter(3, "GutterSize", ControlSize.Large);
        builder.AddComponentParameter(4, "Fill", true);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(sectionBuilder =>
        {
            sectionBuilder.OpenComponent<SxPageBox>(0);
            sectionBuilder.AddComponentParameter(1, "Fill", true);
            sectionBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(boxBuilder => BuildPageContent(boxBuilder, model)));
            sectionBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Chooses between the app list and the app detail from model.HasSelectedApp, with an optional
    /// error bar shown above either view.
    /// </summary>
    private void BuildPageContent(RenderTreeBuilder builder, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "device-auth-page");

        // A whitespace-only error counts as no error, so the message bar is skipped for null,
        // empty and blank strings alike.
        if (!string.IsNullOrWhiteSpace(model.Error))
        {
            // An authorization error is shown as a warning and any other error as an error; the
            // bar uses sequence 2, which is simply skipped when there is no error.
            AddMessageBar(builder, 2, model.HasAuthorizationError ? MessageIntent.Warning : MessageIntent.Error, model.Error);
        }

        if (!model.HasSelectedApp)
        {
            // The two views sit in regions with different sequence numbers (3 and 4), so switching
            // views replaces one subtree with the other instead of diffing list markup against
            // detail markup.
            builder.OpenRegion(3);
            BuildAppOverview(builder, model);
            BuildAppList(builder, model);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(4);
            BuildAppDetail(builder, model);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the intro text and three numeric tiles; the counts come straight from the model and
    /// are not recomputed from the grid rows.
    /// </summary>
    private void BuildAppOverview(RenderTreeBuilder builder, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "device-auth-overview");
        builder.AddAttribute(2, "aria-label", "device-authorization-overview");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "device-auth-overview__intro");
        AddTypography(builder, 5, TypographyVariant.Title2, Text("Admin.DeviceAuthorizations.AppListTitle"));
        builder.AddMarkupContent(6, "\n");
        AddTypography(builder, 7, TypographyVariant.Body, Text("Admin.DeviceAuthorizations.AppListDescription"), "sx-text-muted");
        builder.CloseElement();

        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "device-auth-metrics");
        builder.AddAttribute(11, "aria-label", "device-authorization-summary");
        // AddMetric takes an int and renders it through AddTypography as text; for example an
        // AppCount of 4 shows the Apps label with a large "4" below it.
        AddMetric(builder, 12, Text("Admin.DeviceAuthorizations.Apps"), model.AppCount);
        builder.AddMarkupContent(13, "\n");
        AddMetric(builder, 14, Text("Admin.DeviceAuthorizations.EnabledApps"), model.EnabledAppCount);
        builder.AddMarkupContent(15, "\n");
        AddMetric(builder, 16, Text("Admin.DeviceAuthorizations.ActiveDevices"), model.TotalActiveDeviceCount);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the search toolbar and then exactly one of three states: a loading indicator, an
    /// empty message, or the app grid.
    /// </summary>
    private void BuildAppList(RenderTreeBuilder builder, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "device-auth-list-section");
        builder.AddAttribute(2, "aria-label", "device-authorization-app-list");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "device-auth-toolbar");
        builder.OpenComponent<SxInput>(5);
        builder.AddComponentParameter(6, "Value", model.AppSearchText);
        // Each keystroke result goes through model.SetAppSearchText; the grid below reads
        // model.FilteredAppRows, so filtering is done by the model, not here.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetAppSearchText));
        builder.AddComponentParameter(8, "Label", Text("Admin.DeviceAuthorizations.SearchApps"));
        builder.AddComponentParameter(9, "Placeholder", Text("Admin.DeviceAuthorizations.SearchAppsPlaceholder"));
        builder.AddComponentParameter(10, "Class", "device-auth-search");
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n");
        // The refresh button is disabled while model.Loading is true, which stops a second refresh
        // from being started from this button during a load.
        AddButton(builder, 12, ButtonAppearance.Secondary, ControlSize.Small,
            EventCallback.Factory.Create<MouseEventArgs>(this, model.RefreshAsync), model.Loading,
            IconWithText("arrows-rotate", Text("Admin.DeviceAuthorizations.Refresh")));
        builder.CloseElement();

        // Loading is checked first, so while a load is running the empty message and the grid are
        // both hidden even if FilteredAppRows still has rows.
        if (model.Loading)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "device-auth-loading");
            AddProgressRing(builder, 15);
            builder.AddMarkupContent(16, "\n");
            AddTypography(builder, 17, TypographyVariant.Caption, Text("Admin.DeviceAuthorizations.LoadingApps"));
            builder.CloseElement();
        }
        else if (model.FilteredAppRows.Count == 0)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "device-auth-empty");
            AddIcon(builder, 20, "desktop", IconSize.Size48);
            builder.AddMarkupContent(21, "\n");
            AddTypography(builder, 22, TypographyVariant.BodyStrong, Text("Admin.DeviceAuthorizations.NoApps"));
            builder.AddMarkupContent(23, "\n");
            AddTypography(builder, 24, TypographyVariant.Caption, Text("Admin.DeviceAuthorizations.NoAppsHint"), "sx-text-muted");
            builder.CloseElement();
        }
        else
        {
            AddAppGrid(builder, 25, model);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the app grid inside a region at the caller's sequence so its column helpers can
    /// number from 0 without clashing with BuildAppList's own numbers.
    /// </summary>
    private void AddAppGrid(RenderTreeBuilder builder, int sequence, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxDataGrid<DeviceAuthorizationAppListItemDto>>(0);
        // The in-memory row list is wrapped with AsQueryable because the grid's Items parameter
        // takes an IQueryable; no query provider beyond LINQ to Objects is involved.
        builder.AddComponentParameter(1, "Items", model.FilteredAppRows.AsQueryable());
        builder.AddComponentParameter(2, "Class", "device-auth-grid");
        builder.AddComponentParameter(3, "ShowHover", true);
        builder.AddComponentParameter(4, "RowSize", DataGridRowSize.Medium);
        builder.AddComponentParameter(5, "Sizing", DataGridSizing.FillContainer);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(columns =>
        {
            // Each template column receives the row item and returns a cell fragment; the lambdas
            // capture the row, so every cell renders from its own app.
            AddTemplateColumn<DeviceAuthorizationAppListItemDto>(columns, 0, Text("Admin.DeviceAuthorizations.App"), "18rem", app => cell =>
            {
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "device-auth-app-cell");
                // The bold line falls back to AppKey when DisplayName is null, and the key is
                // always repeated below in muted text.
                AddTypography(cell, 2, TypographyVariant.BodyStrong, app.DisplayName ?? app.AppKey);
                cell.AddMarkupContent(3, "\n");
                AddTypography(cell, 4, TypographyVariant.Caption, app.AppKey, "sx-text-muted");
                cell.CloseElement();
            });
            columns.AddMarkupContent(1, "\n");
            // Enforcement shows Enabled when AnyEnabled is true for the app, otherwise the
            // NotEnforced text.
            AddTemplateColumn<DeviceAuthorizationAppListItemDto>(columns, 2, Text("Admin.DeviceAuthorizations.Enforcement"), "11rem", app => cell =>
                AddBadge(cell, 0, app.AnyEnabled ? BadgeAppearance.Success : BadgeAppearance.Neutral,
                    app.AnyEnabled ? Text("Admin.DeviceAuthorizations.Enabled") : Text("Admin.DeviceAuthorizations.NotEnforced")));
            columns.AddMarkupContent(3, "\n");
            AddTemplateColumn<DeviceAuthorizationAppListItemDto>(columns, 4, Text("Admin.DeviceAuthorizations.ActiveDevices"), "8rem", app => cell =>
                AddTypography(cell, 0, TypographyVariant.BodyStrong, app.ActiveDeviceCount));
            columns.AddMarkupContent(5, "\n");
            AddTemplateColumn<DeviceAuthorizationAppListItemDto>(columns, 6, Text("Admin.DeviceAuthorizations.PolicyLimit"), "9rem", app => cell =>
                AddTypography(cell, 0, TypographyVariant.Caption,
                    app.AnyEnabled ? app.MaxActiveDevices.ToString() : Text("Admin.DeviceAuthorizations.NoLimit")));
            columns.AddMarkupContent(7, "\n");
            AddTemplateColumn<DeviceAuthorizationAppListItemDto>(columns, 8, Text("Admin.DeviceAuthorizations.Scopes"), "8rem", app => cell =>
                AddTypography(cell, 0, TypographyVariant.Caption,
                    Text("Admin.DeviceAuthorizations.ScopeCount", app.EnabledScopeCount, app.ScopeCount)));
            columns.AddMarkupContent(9, "\n");
            AddTemplateColumn<DeviceAuthorizationAppListItemDto>(columns, 10, Text("Admin.DeviceAuthorizations.TotalDevices"), "8rem", app => cell =>
                AddTypography(cell, 0, TypographyVariant.Caption, app.TotalDeviceCount));
            columns.AddMarkupContent(11, "\n");
            // The action column has an empty title; its button captures the row, so clicking
            // Manage calls model.SelectAppAsync with that row's app.
            AddTemplateColumn<DeviceAuthorizationAppListItemDto>(columns, 12, "", "8rem", app => cell =>
                AddButton(cell, 0, ButtonAppearance.Secondary, ControlSize.Small,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SelectAppAsync(app)), null,
                    content => content.AddContent(0, Text("Admin.DeviceAuthorizations.Manage"))));
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Detail view for one selected app: a header row with back button, title, key and scope, then
    /// the policy and device panels side by side.
    /// </summary>
    private void BuildAppDetail(RenderTreeBuilder builder, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "device-auth-detail-header");
        builder.AddAttribute(2, "aria-label", "device-authorization-detail-header");
        AddButton(builder, 3, ButtonAppearance.Subtle, ControlSize.Small,
            EventCallback.Factory.Create<MouseEventArgs>(this, model.ShowAppList), null,
            IconWithText("arrow-left", Text("Admin.DeviceAuthorizations.BackToApps")));
        builder.AddMarkupContent(4, "\n");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "device-auth-detail-title");
        AddTypography(builder, 7, TypographyVariant.Title2, model.SelectedAppTitle);
        builder.AddMarkupContent(8, "\n");
        AddTypography(builder, 9, TypographyVariant.Caption,
            Text("Admin.DeviceAuthorizations.AppKeyAndScope", model.SelectedAppKey, model.SelectedEntitlementScope), "sx-text-muted");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");
        // The spacer sits between the title block and the badge, so the badge is pushed to the far
        // end of the header row.
        builder.OpenComponent<SxSpacer>(11);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n");
        // The badge reads EnabledDraft, not the saved policy, so it changes as soon as the switch
        // is toggled, before any save.
        AddBadge(builder, 13, model.EnabledDraft ? BadgeAppearance.Success : BadgeAppearance.Neutral,
            model.EnabledDraft ? Text("Admin.DeviceAuthorizations.Enabled") : Text("Admin.DeviceAuthorizations.NotEnforced"));
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "device-auth-detail-grid");
        // Each panel is in its own region so the two panels' internal sequence numbers are
        // independent of each other and of this method.
        builder.OpenRegion(16);
        BuildPolicyPanel(builder, model);
        builder.CloseRegion();
        builder.AddMarkupContent(17, "\n\n");
        builder.OpenRegion(18);
        BuildDevicesPanel(builder, model);
        builder.CloseRegion();
        builder.CloseElement();
    }

    /// <summary>
    /// Policy editor: header with mode and load indicator, an optional scope picker, the draft
    /// form, and the save action.
    /// </summary>
    private void BuildPolicyPanel(RenderTreeBuilder builder, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "device-auth-policy-panel");
        builder.AddAttribute(2, "aria-label", "device-authorization-policy");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "device-auth-panel-header");
        builder.OpenElement(5, "div");
        AddTypography(builder, 6, TypographyVariant.Title3, Text("Admin.DeviceAuthorizations.Policy"));
        builder.AddMarkupContent(7, "\n");
        AddTypography(builder, 8, TypographyVariant.Caption,
            Text("Admin.DeviceAuthorizations.PolicyModeValue", model.Policy?.PolicyMode ?? "SimpleSwap"), "sx-text-muted");
        builder.CloseElement();
        // The progress ring only appears while the detail is loading; the form below still renders
        // from the current drafts during that time.
        if (model.LoadingDetail)
        {
            AddProgressRing(builder, 9);
        }
        builder.CloseElement();

        // The scope picker is only rendered when the selected app has more than one policy scope;
        // a single scope gets no picker.
        if (model.HasMultipleSelectedScopes)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "device-auth-scope-list");
            builder.AddAttribute(12, "aria-label", "device-authorization-policy-scopes");
            AddTypography(builder, 13, TypographyVariant.Caption, Text("Admin.DeviceAuthorizations.ScopeSelector"), "sx-text-muted");
            builder.AddMarkupContent(14, "\n");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "device-auth-scope-list__items");
            // Every scope button reuses sequence 17; AddButton opens a region at that number, so
            // each button is handled as a separate region in the loop.
            foreach (var policy in model.SelectedAppPolicies)
            {
                AddButton(builder, 17,
                    policy.EntitlementScope == model.SelectedEntitlementScope ? ButtonAppearance.Primary : ButtonAppearance.Secondary,
                    ControlSize.Small,
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SelectPolicyScopeAsync(policy)), null,
                    content => content.AddContent(0, policy.EntitlementScope));
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The info hint shows whenever the enforcement draft is off, including before any edit if
        // the loaded policy is disabled.
        if (!model.EnabledDraft)
        {
            AddMessageBar(builder, 18, MessageIntent.Info, Text("Admin.DeviceAuthorizations.DisabledHint"));
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "device-auth-form");
        // Every form control writes to a draft setter on the model; nothing is sent until
        // SavePolicyAsync runs.
        AddSwitch(builder, 21, model.EnabledDraft, EventCallback.Factory.Create<bool>(this, model.SetEnabledDraft),
            Text("Admin.DeviceAuthorizations.EnableEnforcement"));
        builder.AddMarkupContent(22, "\n");
        AddTypography(builder, 23, TypographyVariant.Caption, Text("Admin.DeviceAuthorizations.EnableEnforcementHint"), "sx-text-muted");
        builder.AddMarkupContent(24, "\n");
        builder.OpenComponent<SxInput>(25);
        builder.AddComponentParameter(26, "Value", model.DisplayNameDraft);
        builder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetDisplayNameDraft));
        builder.AddComponentParameter(28, "Label", Text("Admin.DeviceAuthorizations.DisplayName"));
        // The placeholder shows the app key, so an empty display name field hints at the value the
        // list falls back to.
        builder.AddComponentParameter(29, "Placeholder", model.SelectedAppKey);
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n");
        builder.OpenComponent<SxNumberInput<int>>(31);
        builder.AddComponentParameter(32, "Value", model.MaxActiveDevicesDraft);
        builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<int>(this, model.SetMaxActiveDevicesDraft));
        builder.AddComponentParameter(34, "Label", Text("Admin.DeviceAuthorizations.MaxDevices"));
        // The number input receives its bounds 1 and 100 as string parameters.
        builder.AddComponentParameter(35, "Min", "1");
        builder.AddComponentParameter(36, "Max", "100");
        builder.CloseComponent();
        builder.AddMarkupContent(37, "\n");
        AddSwitch(builder, 38, model.CountWebDevicesDraft, EventCallback.Factory.Create<bool>(this, model.SetCountWebDevicesDraft),
            Text("Admin.DeviceAuthorizations.CountWeb"));
        builder.AddMarkupContent(39, "\n");
        AddSwitch(builder, 40, model.AllowUserDeactivateDraft, EventCallback.Factory.Create<bool>(this, model.SetAllowUserDeactivateDraft),
            Text("Admin.DeviceAuthorizations.AllowUserDeactivate"));
        builder.AddMarkupContent(41, "\n");
        AddSwitch(builder, 42, model.AllowCurrentDeviceDeactivateDraft, EventCallback.Factory.Create<bool>(this, model.SetAllowCurrentDeviceDeactivateDraft),
            Text("Admin.DeviceAuthorizations.AllowCurrentDeactivate"));
        builder.CloseElement();

        builder.AddMarkupContent(43, "\n\n");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "device-auth-panel-actions");
        // Save is disabled while the detail is loading or a save is already running, so a save
        // cannot start from stale or half-loaded drafts or run twice at once.
        AddButton(builder, 46, ButtonAppearance.Primary, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, model.SavePolicyAsync), model.LoadingDetail || model.SavingPolicy,
            content =>
            {
                // The ring and the floppy-disk icon use different sequence numbers (0 and 1), so
                // the diff swaps one component for the other rather than reusing it.
                if (model.SavingPolicy)
                {
                    AddProgressRing(content, 0);
                }
                else
                {
                    AddIcon(content, 1, "floppy-disk");
                }
                content.AddContent(2, Text("Admin.DeviceAuthorizations.SavePolicy"));
            });
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Device panel: header with counts and controls, a user filter toolbar, then either an empty
    /// message or the device grid.
    /// </summary>
    private void BuildDevicesPanel(RenderTreeBuilder builder, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "device-auth-devices-panel");
        builder.AddAttribute(2, "aria-label", "device-authorization-devices");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "device-auth-panel-header");
        builder.OpenElement(5, "div");
        AddTypography(builder, 6, TypographyVariant.Title3, Text("Admin.DeviceAuthorizations.Devices"));
        builder.AddMarkupContent(7, "\n");
        AddTypography(builder, 8, TypographyVariant.Caption,
            Text("Admin.DeviceAuthorizations.DevicesSummary", model.ActiveDeviceCount, model.TotalDeviceCount), "sx-text-muted");
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n");
        builder.OpenComponent<SxSpacer>(10);
        builder.CloseComponent();
        builder.AddMarkupContent(11, "\n");
        // Toggling this switch calls an async setter on the model, which is where any reload for
        // the include-inactive change happens.
        AddSwitch(builder, 12, model.IncludeInactive, EventCallback.Factory.Create<bool>(this, model.SetIncludeInactiveAsync),
            Text("Admin.DeviceAuthorizations.IncludeInactive"));
        builder.AddMarkupContent(13, "\n");
        // Refresh and the Load button below call the same handler; only Refresh is disabled during
        // LoadingDetail, since Load passes null for Disabled.
        AddButton(builder, 14, ButtonAppearance.Secondary, ControlSize.Small,
            EventCallback.Factory.Create<MouseEventArgs>(this, model.HandleRefreshDevicesAsync), model.LoadingDetail,
            IconWithText("arrows-rotate", Text("Admin.DeviceAuthorizations.Refresh")));
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n\n");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "device-auth-toolbar device-auth-toolbar--compact");
        builder.OpenComponent<SxInput>(18);
        builder.AddComponentParameter(19, "Value", model.UserFilter);
        // The user filter only updates the model value; the device list changes when a refresh or
        // load handler runs.
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetUserFilter));
        builder.AddComponentParameter(21, "Label", Text("Admin.DeviceAuthorizations.UserFilter"));
        builder.AddComponentParameter(22, "Placeholder", "user id");
        builder.AddComponentParameter(23, "Class", "device-auth-search");
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n");
        AddButton(builder, 25, ButtonAppearance.Secondary, ControlSize.Small,
            EventCallback.Factory.Create<MouseEventArgs>(this, model.HandleRefreshDevicesAsync), null,
            IconWithText("magnifying-glass", Text("Admin.DeviceAuthorizations.Load")));
        builder.CloseElement();

        // An empty device list shows the compact empty state; there is no separate loading state
        // in this panel beyond the header ring and disabled refresh.
        if (model.Devices.Count == 0)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "device-auth-empty device-auth-empty--compact");
            AddIcon(builder, 28, "desktop", IconSize.Size32);
            builder.AddMarkupContent(29, "\n");
            AddTypography(builder, 30, TypographyVariant.Body, Text("Admin.DeviceAuthorizations.Empty"));
            builder.CloseElement();
        }
        else
        {
            AddDeviceGrid(builder, 31, model);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the device grid inside a region at the caller's sequence, mixing property columns
    /// driven by expressions with template columns for formatted cells.
    /// </summary>
    private void AddDeviceGrid(RenderTreeBuilder builder, int sequence, AdminDeviceAuthorizationsPageModel model)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxDataGrid<DeviceAuthorizationDeviceDto>>(0);
        builder.AddComponentParameter(1, "Items", model.Devices.AsQueryable());
        builder.AddComponentParameter(2, "Class", "device-auth-grid device-auth-grid--devices");
        builder.AddComponentParameter(3, "ShowHover", true);
        builder.AddComponentParameter(4, "RowSize", DataGridRowSize.Medium);
        builder.AddComponentParameter(5, "Sizing", DataGridSizing.FillContainer);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(columns =>
        {
            // Property columns take an expression, so the null fallback "-" for DisplayName and
            // Platform is part of the expression passed to the column.
            AddDevicePropertyColumn(columns, 0, d => d.DisplayName ?? "-", Text("Admin.DeviceAuthorizations.Device"), "12rem");
            columns.AddMarkupContent(1, "\n");
            AddDevicePropertyColumn(columns, 2, d => d.UserId, Text("Admin.DeviceAuthorizations.User"), "13rem");
            columns.AddMarkupContent(3, "\n");
            AddTemplateColumn<DeviceAuthorizationDeviceDto>(columns, 4, Text("Admin.DeviceAuthorizations.Status"), "8rem", device => cell =>
                AddBadge(cell, 0, GetStatusAppearance(device.Status), device.Status));
            columns.AddMarkupContent(5, "\n");
            AddDevicePropertyColumn(columns, 6, d => d.ClientKind, Text("Admin.DeviceAuthorizations.ClientKind"), "7rem");
            columns.AddMarkupContent(7, "\n");
            AddDevicePropertyColumn(columns, 8, d => d.Platform ?? "-", Text("Admin.DeviceAuthorizations.Platform"), "8rem");
            columns.AddMarkupContent(9, "\n");
            AddTemplateColumn<DeviceAuthorizationDeviceDto>(columns, 10, Text("Admin.DeviceAuthorizations.LastSeen"), "11rem", device => cell =>
                AddTypography(cell, 0, TypographyVariant.Caption, device.LastSeenUtc.LocalDateTime.ToString("g")));
            columns.AddMarkupContent(11, "\n");
            AddTemplateColumn<DeviceAuthorizationDeviceDto>(columns, 12, Text("Admin.DeviceAuthorizations.Counts"), "6rem", device => cell =>
                AddBadge(cell, 0, device.CountsTowardLimit ? BadgeAppearance.Info : BadgeAppearance.Neutral,
                    device.CountsTowardLimit ? Text("Common.Yes") : Text("Common.No")));
            columns.AddMarkupContent(13, "\n");
            AddTemplateColumn<DeviceAuthorizationDeviceDto>(columns, 14, "", "5rem", device => cell =>
            {
                // Only rows whose Status is exactly "Active" get a revoke button; every other row
                // leaves the last cell empty.
                if (device.Status == "Active")
                {
                    cell.OpenComponent<SxTooltip>(0);
                    // The tooltip text is read from the localizer directly, giving the same string
                    // as the button's accessible label.
                    cell.AddComponentParameter(1, "Text", L["Admin.DeviceAuthorizations.Revoke"]);
                    cell.AddAttribute(2, "ChildContent", (RenderFragment)(tooltipBuilder =>
                        AddButton(tooltipBuilder, 0, ButtonAppearance.Subtle, ControlSize.Small,
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => model.HandleRevokeDeviceAsync(device)), model.Revoking,
                            content => AddIcon(content, 0, "ban"),
                            Text("Admin.DeviceAuthorizations.Revoke"))));
                    cell.CloseComponent();
                }
            });
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shown in the guard's UnauthorizedContent slot; it keeps the same header and section layout
    /// as the authorized page but its box holds only a warning bar.
    /// </summary>
    private void BuildUnauthorizedContent(RenderTreeBuilder builder)
    {
        AddPageHeader(builder, 0);
        builder.AddMarkupContent(1, "\n\n");
        builder.OpenComponent<SxSection>(2);
        builder.AddComponentParameter(3, "GutterSize", ControlSize.Large);
        builder.AddComponentParameter(4, "Fill", true);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(sectionBuilder =>
        {
            sectionBuilder.OpenComponent<SxPageBox>(0);
            sectionBuilder.AddComponentParameter(1, "Fill", true);
            sectionBuilder.AddComponentParameter(2, "PaddingSize", ControlSize.Large);
            sectionBuilder.AddAttribute(3, "ChildContent", (RenderFragment)(boxBuilder =>
                AddMessageBar(boxBuilder, 0, MessageIntent.Warning, Text("Admin.DeviceAuthorizations.AdminRequired"))));
            sectionBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header is wrapped in a region at the caller's sequence, so both page layouts can place
    /// it at sequence 0 and still use their own numbering after it.
    /// </summary>
    private void AddPageHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, "Title", Text("Admin.DeviceAuthorizations.Title"));
        builder.AddComponentParameter(2, "Description", Text("Admin.DeviceAuthorizations.Subtitle"));
        builder.AddComponentParameter(3, "Icon", "desktop");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A metric tile is a caption label over a large number; the int is passed to AddTypography as
    /// object and rendered as text.
    /// </summary>
    private static void AddMetric(RenderTreeBuilder builder, int sequence, string label, int value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "device-auth-metric");
        AddTypography(builder, 2, TypographyVariant.Caption, label);
        builder.AddMarkupContent(3, "\n");
        AddTypography(builder, 4, TypographyVariant.Title1, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Content is typed object, so strings and ints both go through AddContent, which writes them
    /// as text; a null content renders nothing.
    /// </summary>
    private static void AddTypography(RenderTreeBuilder builder, int sequence, TypographyVariant variant, object? content, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        // The Class parameter is skipped entirely when cssClass is null, leaving the component's
        // own default class handling in place.
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(0, content)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The message text may be null; AddContent then adds no text, but the bar itself is still
    /// rendered with the given intent.
    /// </summary>
    private static void AddMessageBar(RenderTreeBuilder builder, int sequence, MessageIntent intent, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxMessageBar>(0);
        builder.AddComponentParameter(1, "Intent", intent);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddBadge(RenderTreeBuilder builder, int sequence, BadgeAppearance appearance, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxBadge>(0);
        builder.AddComponentParameter(1, "Appearance", appearance);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(contentBuilder => contentBuilder.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Size is optional; when null the Size parameter is not set and the icon keeps its own default
    /// size.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, IconSize? size = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        if (size.HasValue)
        {
            builder.AddComponentParameter(2, "Size", size.Value);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddProgressRing(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxProgressRing>(0);
        builder.AddComponentParameter(1, "Size", ControlSize.Small);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Used for every on/off control on the page; the value and callback pair is how each switch
    /// reports changes to a model setter.
    /// </summary>
    private static void AddSwitch(RenderTreeBuilder builder, int sequence, bool value, EventCallback<bool> valueChanged, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxSwitch>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", valueChanged);
        builder.AddComponentParameter(3, "Label", label);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shared button builder; each nullable argument, when null, leaves that parameter unset
    /// instead of passing a default value.
    /// </summary>
    private static void AddButton(
        RenderTreeBuilder builder,
        int sequence,
        ButtonAppearance appearance,
        ControlSize? size,
        EventCallback<MouseEventArgs> onClick,
        bool? disabled,
        RenderFragment content,
        string? ariaLabel = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", appearance);
        if (size.HasValue)
        {
            builder.AddComponentParameter(2, "Size", size.Value);
        }
        if (ariaLabel is not null)
        {
            builder.AddComponentParameter(3, "AriaLabel", ariaLabel);
        }
        // A null disabled flag means no Disabled parameter at all, which is different from passing
        // false explicitly.
        if (disabled.HasValue)
        {
            builder.AddComponentParameter(4, "Disabled", disabled.Value);
        }
        builder.AddComponentParameter(5, "OnClick", onClick);
        builder.AddAttribute(6, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a reusable fragment that puts the named icon before the text, used for the refresh,
    /// search and back buttons.
    /// </summary>
    private static RenderFragment IconWithText(string icon, string text) => builder =>
    {
        AddIcon(builder, 0, icon);
        builder.AddMarkupContent(1, "\n");
        builder.AddContent(2, text);
    };

    /// <summary>
    /// Wraps one template column in a region; the template is a RenderFragment of the row type, and
    /// the grid supplies each row when rendering cells.
    /// </summary>
    private static void AddTemplateColumn<TItem>(RenderTreeBuilder builder, int sequence, string title, string width, RenderFragment<TItem> template)
        where TItem : class
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTemplateColumn<TItem>>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "Width", width);
        builder.AddAttribute(3, "ChildContent", template);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Property columns are fixed to string values, so every expression passed here must produce a
    /// string, including the null-coalesced fallbacks.
    /// </summary>
    private static void AddDevicePropertyColumn(
        RenderTreeBuilder builder,
        int sequence,
        Expression<Func<DeviceAuthorizationDeviceDto, string>> property,
        string title,
        string width)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxPropertyColumn<DeviceAuthorizationDeviceDto, string>>(0);
        builder.AddComponentParameter(1, "Property", property);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "Width", width);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Reads a localized string with no arguments; used for every plain label on the page.
    /// </summary>
    private string Text(string key) => L[key];

    /// <summary>
    /// Passes the arguments to the localizer for formatting; the order of arguments must match the
    /// placeholders in the localized resource.
    /// </summary>
    private string Text(string key, params object[] arguments) => L[key, arguments];

    /// <summary>
    /// ActivatorUtilities builds a new model by resolving its constructor parameters from the given
    /// provider, so the model type itself need not be registered.
    /// </summary>
    private AdminDeviceAuthorizationsPageModel CreateModel(IServiceProvider services)
    {
        return ActivatorUtilities.CreateInstance<AdminDeviceAuthorizationsPageModel>(services);
    }

    private static BadgeAppearance GetStatusAppearance(string status)
    {
        // Status matching is exact and case-sensitive; "Active", "Revoked" and "Disabled" get
        // their own colours and any other value, including a different casing, falls to Neutral.
        return status switch
        {
            "Active" => BadgeAppearance.Success,
            "Revoked" => BadgeAppearance.Danger,
            "Disabled" => BadgeAppearance.Warning,
            _ => BadgeAppearance.Neutral,
        };
    }
}
