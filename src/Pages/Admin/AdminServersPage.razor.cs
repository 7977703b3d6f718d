/*
 * Renders an admin page for server management inside an auth guard, which shows either the server
 * list with two help cards or a message explaining why access is denied. The list component
 * performs add, edit, delete, select and connection tests itself. This page only receives its
 * callbacks and turns them into one dismissible status bar through ShowStatus and ClearStatus,
 * which share _statusMessage and _statusIntent. Detail navigation prefers the cascaded shell
 * context and otherwise falls back to NavigationManager. The CurrentUser.Changed subscription made
 * in OnInitialized must be removed in Dispose, so that user changes re-render the page only while
 * it is alive.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Admin.Pages.Admin;

[Route("/admin/servers")]
public class AdminServersPage : LocalizedComponentBase, IDisposable
{
    /// <summary>
    /// Inline style that reads a CSS custom property, so provider icons follow the theme's brand
    /// colour; RenderProvider applies it to every provider icon.
    /// </summary>
    private const string BrandIconStyle = "color: var(--sx-colorBrandForeground1);";

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ServerConnectionTester ConnectionTester { get; set; } = default!;

    [Inject]
    private IIdentityService IdentityService { get; set; } = default!;

    [Inject]
    private ICurrentUser CurrentUser { get; set; } = default!;

    /// <summary>
    /// Null when no ancestor cascades a shell navigation context; HandleViewDetails checks for this
    /// before using it.
    /// </summary>
    [CascadingParameter]
    private SxAppShellNavigationContext? ShellNavigation { get; set; }

    /// <summary>
    /// The render tree is built by hand, so sequence numbers must stay literal constants: the diff
    /// matches frames across renders by these numbers, and computing them would make Blazor rebuild
    /// instead of update.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both ChildContent and UnauthorizedContent are supplied, and each branch renders the same
        // page header first, so the title stays visible whichever branch the guard picks.
        builder.OpenComponent<SxAuthGuard>(0);
        builder.AddComponentParameter(1, "RedirectToLogin", false);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(authorized =>
        {
            RenderPageHeader(authorized);
            authorized.OpenComponent<SxSection>(3);
            // The authorized branch uses no gutter or padding so the list card can span the full
            // width; the unauthorized branch below uses Large spacing and centres its content
            // instead.
            authorized.AddComponentParameter(4, "GutterSize", ControlSize.None);
            authorized.AddComponentParameter(5, "Fill", true);
            authorized.AddAttribute(6, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<SxPageBox>(7);
                section.AddComponentParameter(8, "Fill", true);
                section.AddComponentParameter(9, "PaddingSize", ControlSize.None);
                section.AddAttribute(10, "ChildContent", (RenderFragment)(box =>
                {
                    box.OpenComponent<SxStack>(11);
                    box.AddComponentParameter(12, "Orientation", StackOrientation.Vertical);
                    box.AddComponentParameter(13, "Gap", ControlSize.Large);
                    // The method group is cast to RenderFragment, so RenderServerContent runs each
                    // time the stack renders its child content.
                    box.AddAttribute(14, "ChildContent", (RenderFragment)RenderServerContent);
                    box.CloseComponent();
                }));
                section.CloseComponent();
            }));
            authorized.CloseComponent();
        }));
        builder.AddAttribute(15, "UnauthorizedContent", (RenderFragment)(unauthorized =>
        {
            RenderPageHeader(unauthorized);
            unauthorized.OpenComponent<SxSection>(16);
            unauthorized.AddComponentParameter(17, "GutterSize", ControlSize.Large);
            unauthorized.AddComponentParameter(18, "Fill", true);
            unauthorized.AddAttribute(19, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<SxPageBox>(20);
                section.AddComponentParameter(21, "Fill", true);
                section.AddComponentParameter(22, "PaddingSize", ControlSize.Large);
                section.AddAttribute(23, "ChildContent", (RenderFragment)(box =>
                {
                    box.OpenComponent<SxStack>(24);
                    box.AddComponentParameter(25, "Orientation", StackOrientation.Vertical);
                    box.AddComponentParameter(26, "Gap", ControlSize.Large);
                    box.AddComponentParameter(27, "HorizontalAlignment", HorizontalAlignment.Center);
                    box.AddComponentParameter(28, "Class", "admin-servers-unauth-container");
                    box.AddAttribute(29, "ChildContent", (RenderFragment)RenderUnauthorizedContent);
                    box.CloseComponent();
                }));
                section.CloseComponent();
            }));
            unauthorized.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by both guard branches; like the other helpers it restarts sequence numbering at 0
    /// inside whichever builder it is given.
    /// </summary>
    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, "Title", L["Admin.ServersPage.Title"]);
        builder.AddComponentParameter(2, "Description", L["Admin.ServersPage.Subtitle"]);
        builder.AddComponentParameter(3, "Icon", "server");
        builder.CloseComponent();
    }

    private void RenderServerContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Flat", true);
        builder.AddComponentParameter(2, "Style", "width: 100%;");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxAdminServerList>(4);
            card.AddComponentParameter(5, "HeaderText", L["Admin.ServersPage.ListHeader"]);
            // Each callback is created with this page as its receiver, so Blazor re-renders the
            // page after the handler's task completes, in addition to the StateHasChanged inside
            // ShowStatus.
            card.AddComponentParameter(6, "OnServerSelected", EventCallback.Factory.Create<AdminServer>(this, HandleServerSelected));
            card.AddComponentParameter(7, "OnServerAdded", EventCallback.Factory.Create<AdminServer>(this, HandleServerAdded));
            card.AddComponentParameter(8, "OnServerEdited", EventCallback.Factory.Create<AdminServer>(this, HandleServerEdited));
            card.AddComponentParameter(9, "OnServerDeleted", EventCallback.Factory.Create<AdminServer>(this, HandleServerDeleted));
            card.AddComponentParameter(10, "OnViewDetails", EventCallback.Factory.Create<AdminServer>(this, HandleViewDetails));
            // Passed as a plain Func rather than an EventCallback, so the list awaits the
            // ConnectionTestResult directly and invoking it does not trigger a re-render of this
            // page.
            card.AddComponentParameter(11, "TestConnectionHandler", new Func<AdminServer, Task<ConnectionTestResult>>(TestConnectionAsync));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        // The bar appears only while a non-empty message is set; ClearStatus sets it to null,
        // which removes the bar on the next render.
        if (!string.IsNullOrEmpty(_statusMessage))
        {
            builder.OpenComponent<SxMessageBar>(12);
            builder.AddComponentParameter(13, "Intent", _statusIntent);
            builder.AddComponentParameter(14, "Dismissible", true);
            // Dismissing the bar calls ClearStatus, which hides it until the next list callback
            // sets a new message.
            builder.AddComponentParameter(15, "OnDismiss", EventCallback.Factory.Create(this, ClearStatus));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(bar => bar.AddContent(17, _statusMessage)));
            builder.CloseComponent();
        }

        // The wrapping div holds the two help cards, supported providers and quick start, which
        // the help-grid class lays out.
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "help-grid");

        builder.OpenComponent<SxCard>(20);
        builder.AddComponentParameter(21, "Flat", true);
        builder.AddAttribute(22, "Header", (RenderFragment)(header =>
            RenderText(header, TypographyVariant.Title3, L["Admin.ServersPage.SupportedProviders"])));
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxStack>(24);
            card.AddComponentParameter(25, "Orientation", StackOrientation.Vertical);
            card.AddComponentParameter(26, "Gap", ControlSize.Medium);
            card.AddAttribute(27, "ChildContent", (RenderFragment)(providers =>
            {
                // Each row takes an icon name plus title and description localization keys; the
                // keys are resolved through L inside RenderProvider.
                RenderProvider(providers, "key", "Admin.ServersPage.Provider.Keycloak.Title", "Admin.ServersPage.Provider.Keycloak.Desc");
                RenderProvider(providers, "id-card", "Admin.ServersPage.Provider.SharedProfile.Title", "Admin.ServersPage.Provider.SharedProfile.Desc");
                RenderProvider(providers, "globe", "Admin.ServersPage.Provider.BrinoRexApp.Title", "Admin.ServersPage.Provider.BrinoRexApp.Desc");
                RenderProvider(providers, "database", "Admin.ServersPage.Provider.DataServer.Title", "Admin.ServersPage.Provider.DataServer.Desc");
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxCard>(28);
        builder.AddComponentParameter(29, "Flat", true);
        builder.AddAttribute(30, "Header", (RenderFragment)(header =>
            RenderText(header, TypographyVariant.Title3, L["Admin.ServersPage.QuickStart"])));
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxStack>(32);
            card.AddComponentParameter(33, "Orientation", StackOrientation.Vertical);
            card.AddComponentParameter(34, "Gap", ControlSize.Medium);
            card.AddAttribute(35, "ChildContent", (RenderFragment)(steps =>
            {
                // Step numbers are passed as strings and rendered verbatim inside an outline badge
                // next to the localized step text.
                RenderQuickStartStep(steps, "1", "Admin.ServersPage.QuickStart.Step1");
                RenderQuickStartStep(steps, "2", "Admin.ServersPage.QuickStart.Step2");
                RenderQuickStartStep(steps, "3", "Admin.ServersPage.QuickStart.Step3");
                RenderQuickStartStep(steps, "4", "Admin.ServersPage.QuickStart.Step4");
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one horizontal row: a brand-coloured icon, then a div that stacks the strong title
    /// above the caption description. The parameters are captured by the row fragment's closure.
    /// </summary>
    private void RenderProvider(RenderTreeBuilder builder, string icon, string titleKey, string descriptionKey)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<SxIcon>(5);
            row.AddComponentParameter(6, "Name", icon);
            row.AddComponentParameter(7, "Style", BrandIconStyle);
            row.CloseComponent();
            row.OpenElement(8, "div");
            RenderText(row, TypographyVariant.Body1Strong, L[titleKey]);
            RenderText(row, TypographyVariant.Caption1, L[descriptionKey]);
            row.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderQuickStartStep(RenderTreeBuilder builder, string number, string textKey)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Top);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<SxBadge>(5);
            row.AddComponentParameter(6, "Appearance", BadgeAppearance.Outline);
            row.AddAttribute(7, "ChildContent", (RenderFragment)(badge => badge.AddContent(8, number)));
            row.CloseComponent();
            RenderText(row, TypographyVariant.Body1, L[textKey]);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it uses only its arguments; every text block on the page goes through it,
    /// wrapping the string in an SxTypography of the given variant.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, TypographyVariant variant, string text, string? cssClass = null)
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        // Class is added only when one is given, so the component keeps its own default otherwise.
        // Skipping sequence 2 is allowed because sequence numbers only need to increase.
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Splits on sign-in state: anonymous visitors get a login button, while a signed-in user who
    /// still lands here sees their name and roles, plus a hint when the builtin identity service is
    /// active.
    /// </summary>
    private void RenderUnauthorizedContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxIcon>(0);
        builder.AddComponentParameter(1, "Name", "server");
        builder.AddComponentParameter(2, "Class", "admin-servers-unauth-icon");
        builder.CloseComponent();

        RenderText(builder, TypographyVariant.Title2, L["Admin.ServersPage.Unauthorized.Title"]);
        RenderText(builder, TypographyVariant.Body1, L["Admin.ServersPage.Unauthorized.Body"], "admin-servers-unauth-text");

        // CurrentUser is read at render time, so this branch stays current only because
        // OnUserChanged re-renders the page when the user changes.
        if (!CurrentUser.IsAuthenticated)
        {
            builder.OpenComponent<SxLoginButton>(3);
            builder.AddComponentParameter(4, "Text", L["Admin.ServersPage.Unauthorized.Login"]);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxStack>(5);
            builder.AddComponentParameter(6, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(7, "Gap", ControlSize.Small);
            builder.AddComponentParameter(8, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(details =>
            {
                RenderText(details, TypographyVariant.Caption1,
                    L["Admin.ServersPage.Unauthorized.CurrentUser", CurrentUser.DisplayName ?? CurrentUser.UserId ?? ""]);

                details.OpenComponent<SxStack>(10);
                details.AddComponentParameter(11, "Orientation", StackOrientation.Horizontal);
                details.AddComponentParameter(12, "Gap", ControlSize.Small);
                details.AddAttribute(13, "ChildContent", (RenderFragment)(roles =>
                {
                    RenderText(roles, TypographyVariant.Caption1, L["Admin.ServersPage.Unauthorized.RolesLabel"]);
                    // Emits one outline badge per role, reusing sequence 14 for each iteration
                    // because they come from the same code location; with no roles only the label
                    // is shown.
                    foreach (var role in CurrentUser.Roles)
                    {
                        roles.OpenComponent<SxBadge>(14);
                        roles.AddComponentParameter(15, "Appearance", BadgeAppearance.Outline);
                        roles.AddAttribute(16, "ChildContent", (RenderFragment)(badge => badge.AddContent(17, role)));
                        roles.CloseComponent();
                    }
                }));
                details.CloseComponent();

                // A runtime type check on the injected service; any other IIdentityService
                // implementation, including subclasses not derived from BuiltinIdentityService,
                // gets no hint.
                if (IdentityService is BuiltinIdentityService)
                {
                    RenderText(details, TypographyVariant.Caption1, L["Admin.ServersPage.Unauthorized.MockHint"], "admin-servers-mock-hint");
                }
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Subscribes to the user-changed notification so the unauthorized
    /// branch refreshes when the current user changes.
    /// </summary>
    protected override void OnInitialized()
    {
        CurrentUser.Changed += OnUserChanged;
    }

    /// <summary>
    /// The Changed event may be raised outside the renderer's synchronization context, so
    /// StateHasChanged is marshalled through InvokeAsync; the returned task is not awaited.
    /// </summary>
    private void OnUserChanged() =>
        InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler added in OnInitialized; without this, CurrentUser would keep a reference
    /// to the page and call StateHasChanged on it after it is gone.
    /// </summary>
    public void Dispose()
    {
        CurrentUser.Changed -= OnUserChanged;
    }

    /// <summary>
    /// Thin wrapper handed to the list as TestConnectionHandler; any exception from the tester
    /// propagates to the list that awaits it.
    /// </summary>
    private async Task<ConnectionTestResult> TestConnectionAsync(AdminServer server)
        => await ConnectionTester.TestConnectionAsync(server);

    /// <summary>
    /// Both paths target the same URL built from server.Id; for example, Id 7 becomes
    /// "/admin/servers/7".
    /// </summary>
    private async Task HandleViewDetails(AdminServer server)
    {
        // The shell's navigation is used when it is cascaded; otherwise NavigationManager
        // navigates directly.
        if (ShellNavigation is not null)
        {
            await ShellNavigation.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = $"/admin/servers/{server.Id}"
            });
        }
        else
        {
            Navigation.NavigateTo($"/admin/servers/{server.Id}");
        }
    }

    /// <summary>
    /// The four list handlers differ only in localization key and intent. Each completes
    /// synchronously and returns a finished task, because EventCallback.Factory expects a
    /// Task-returning delegate here.
    /// </summary>
    private Task HandleServerSelected(AdminServer server)
    {
        // server.Name is passed as the format argument of the localized string.
        ShowStatus(L["Admin.ServersPage.Status.DefaultServer", server.Name], MessageIntent.Success);
        return Task.CompletedTask;
    }

    private Task HandleServerAdded(AdminServer server)
    {
        ShowStatus(L["Admin.ServersPage.Status.Added", server.Name], MessageIntent.Success);
        return Task.CompletedTask;
    }

    private Task HandleServerEdited(AdminServer server)
    {
        ShowStatus(L["Admin.ServersPage.Status.Updated", server.Name], MessageIntent.Success);
        return Task.CompletedTask;
    }

    private Task HandleServerDeleted(AdminServer server)
    {
        // Deletion is reported with Warning rather than Success, so the bar's intent differs from
        // the other three actions.
        ShowStatus(L["Admin.ServersPage.Status.Deleted", server.Name], MessageIntent.Warning);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only one status is held at a time: each ShowStatus overwrites the previous message, and null
    /// means no bar is rendered.
    /// </summary>
    private string? _statusMessage;
    /// <summary>
    /// Matters only while _statusMessage is set; ClearStatus leaves it unchanged, and the next
    /// ShowStatus overwrites it.
    /// </summary>
    private MessageIntent _statusIntent = MessageIntent.Success;

    /// <summary>
    /// Sets the message and intent together before requesting a render, so the bar never shows a
    /// new message with a stale intent.
    /// </summary>
    private void ShowStatus(string message, MessageIntent intent)
    {
        _statusMessage = message;
        _statusIntent = intent;
        StateHasChanged();
    }

    /// <summary>
    /// Clears only the message, since the intent is ignored while no message is set.
    /// </summary>
    private void ClearStatus()
    {
        _statusMessage = null;
        StateHasChanged();
    }
}
