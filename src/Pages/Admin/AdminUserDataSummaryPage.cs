/*
 * Renders an admin page with a per-user data summary for one configured server, wrapped in
 * SxAuthGuard with a header-only fallback as UnauthorizedContent. On initialization, an
 * authenticated user holding the "admin" role triggers LoadAsync. LoadAsync finds the server by
 * the route's ServerId, works out a data-server base URL from the server's type, and requests the
 * summary for UserId. Rendering reads the shared _loading, _server and _summary fields and the
 * data service's HasAuthorizationError flag. It then shows either a reauthentication warning or
 * the summary component, whose navigation callbacks map back to URLs built from ServerId and
 * UserId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Models;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Admin.Pages;
using BrinoRex.Blazor.Components.Identity;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// The route template binds its {ServerId} and {UserId} segments to the two string parameters
/// below, so both come straight from the URL.
/// </summary>
[Route("/admin/servers/{ServerId}/users/{UserId}/data")]
public class AdminUserDataSummaryPage : LocalizedComponentBase
{
    // -- DI --
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    /// <summary>
    /// Used only by HandleReauthenticate, which calls LoginAsync with the current URI.
    /// </summary>
    [Inject] private IIdentityService IdentityService { get; set; } = null!;
    /// <summary>
    /// Serves two roles: it fetches the summary in LoadAsync, and its HasAuthorizationError flag
    /// decides at render time whether the warning or the summary component appears.
    /// </summary>
    [Inject] private IDataServerAdminService DataServerAdminService { get; set; } = null!;
    /// <summary>
    /// Supplies the server list that LoadAsync searches for an entry whose Id equals ServerId.
    /// </summary>
    [Inject] private IAdminConfigStorage ConfigStorage { get; set; } = null!;
    [Inject] private ICurrentUser CurrentUser { get; set; } = null!;

    // -- Parameters --
    [Parameter] public string ServerId { get; set; } = "";
    /// <summary>
    /// Sent unescaped to GetUserSummaryAsync, but escaped when placed in the table navigation query
    /// string.
    /// </summary>
    [Parameter] public string UserId { get; set; } = "";

    // -- State --
    private bool _loading = true;
    /// <summary>
    /// Stays null until LoadAsync finds a matching server, and stays null if none matches. While
    /// null, the breadcrumb shows "..." and GetEffectiveDataServerBaseUrl returns null.
    /// </summary>
    private AdminServer? _server;
    /// <summary>
    /// Remains null when no server or base URL is found or when the request throws; the child
    /// component receives it as is.
    /// </summary>
    private UserDataSummary? _summary;

    // -- Breadcrumbs --
    private IReadOnlyList<BreadcrumbItem> BreadcrumbItems => new[]
    {
        new BreadcrumbItem { Text = "Admin", Href = "/admin" },
        new BreadcrumbItem { Text = L["Admin.ServerDetail.BreadcrumbServers"], Href = "/admin/servers" },
        new BreadcrumbItem { Text = _server?.Name ?? "...", Href = $"/admin/servers/{ServerId}" },
        new BreadcrumbItem { Text = L["Admin.UserDataSummary.Breadcrumb"] }
    };

    // -- Layout --

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer sequence numbers let Blazor's diffing match frames between renders. Keep
        // each one fixed at its place in the source, with gaps allowed, rather than renumbering
        // when content is inserted.
        builder.OpenComponent<SxAuthGuard>(0);
        builder.AddComponentParameter(1, "RedirectToLogin", false);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(guard =>
        {
            guard.OpenComponent<SxPageHeader>(3);
            guard.AddComponentParameter(4, "Title", L["Admin.UserDataSummary.PageTitle"].ToString());
            guard.AddComponentParameter(5, "Description", L["Admin.UserDataSummary.PageSubtitle"].ToString());
            guard.AddComponentParameter(6, "Icon", "database");
            guard.CloseComponent();

            guard.OpenComponent<SxSection>(8);
            guard.AddComponentParameter(9, "GutterSize", ControlSize.None);
            guard.AddComponentParameter(10, "Fill", true);
            guard.AddAttribute(11, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<SxPageBox>(12);
                section.AddComponentParameter(13, "Fill", true);
                section.AddComponentParameter(14, "PaddingSize", ControlSize.None);
                section.AddAttribute(15, "ChildContent", (RenderFragment)(box =>
                {
                    box.OpenComponent<SxStack>(16);
                    box.AddComponentParameter(17, "Orientation", StackOrientation.Vertical);
                    box.AddComponentParameter(18, "Gap", ControlSize.Medium);
                    box.AddAttribute(19, "ChildContent", (RenderFragment)(stack =>
                    {
                        stack.OpenComponent<SxBreadcrumb>(20);
                        stack.AddComponentParameter(21, "Items", BreadcrumbItems);
                        stack.CloseComponent();

                        // This check and the negated one below read the same flag in one render
                        // pass, so only one of the warning and the summary component is emitted.
                        if (DataServerAdminService.HasAuthorizationError)
                        {
                            stack.OpenComponent<SxMessageBar>(22);
                            stack.AddComponentParameter(23, "Intent", MessageIntent.Warning);
                            stack.AddAttribute(24, "ChildContent", (RenderFragment)(message =>
                            {
                                message.OpenComponent<SxStack>(25);
                                message.AddComponentParameter(26, "Orientation", StackOrientation.Vertical);
                                message.AddComponentParameter(27, "Gap", ControlSize.Small);
                                message.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
                                {
                                    content.OpenComponent<SxTypography>(29);
                                    content.AddComponentParameter(30, "Variant", TypographyVariant.Subtitle);
                                    content.AddAttribute(31, "ChildContent", (RenderFragment)(text =>
                                        text.AddContent(32, L["Admin.DataServer.AuthorizationRequired"])));
                                    content.CloseComponent();

                                    content.OpenComponent<SxTypography>(34);
                                    content.AddComponentParameter(35, "Variant", TypographyVariant.Body);
                                    content.AddAttribute(36, "ChildContent", (RenderFragment)(text =>
                                        text.AddContent(37, L["Admin.DataServer.AuthorizationRequiredDesc"])));
                                    content.CloseComponent();

                                    content.OpenElement(39, "div");
                                    content.OpenComponent<SxButton>(40);
                                    content.AddComponentParameter(41, "Appearance", ButtonAppearance.Primary);
                                    content.AddComponentParameter(42, "Size", ControlSize.Small);
                                    content.AddComponentParameter(43, "OnClick",
                                        EventCallback.Factory.Create<MouseEventArgs>(this, HandleReauthenticate));
                                    content.AddAttribute(44, "ChildContent", (RenderFragment)(button =>
                                    {
                                        button.OpenComponent<SxIcon>(45);
                                        button.AddComponentParameter(46, "Name", "arrow-right-to-bracket");
                                        button.CloseComponent();
                                        button.AddContent(48, L["Admin.DataServer.Reauthenticate"]);
                                    }));
                                    content.CloseComponent();
                                    content.CloseElement();
                                }));
                                message.CloseComponent();
                            }));
                            stack.CloseComponent();
                        }

                        if (!DataServerAdminService.HasAuthorizationError)
                        {
                            // Receives _loading and _summary as they are at render time, so the
                            // StateHasChanged calls in LoadAsync are what push fresh values down
                            // to it.
                            stack.OpenComponent<SxAdminUserDataSummaryPage>(49);
                            stack.AddComponentParameter(50, "Loading", _loading);
                            stack.AddComponentParameter(51, "Summary", _summary);
                            stack.AddComponentParameter(52, "OnNavigateBack",
                                EventCallback.Factory.Create(this, HandleNavigateBack));
                            stack.AddComponentParameter(53, "OnNavigateToTable",
                                EventCallback.Factory.Create<(string, string)>(this, HandleNavigateToTable));
                            stack.CloseComponent();
                        }
                    }));
                    box.CloseComponent();
                }));
                section.CloseComponent();
            }));
            guard.CloseComponent();
        }));
        // Only the page header is shown here, so unauthorized viewers see no breadcrumb, warning
        // or summary.
        builder.AddAttribute(54, "UnauthorizedContent", (RenderFragment)(unauthorized =>
        {
            unauthorized.OpenComponent<SxPageHeader>(55);
            unauthorized.AddComponentParameter(56, "Title", L["Admin.UserDataSummary.PageTitle"].ToString());
            unauthorized.AddComponentParameter(57, "Description", L["Admin.UserDataSummary.PageSubtitle"].ToString());
            unauthorized.AddComponentParameter(58, "Icon", "database");
            unauthorized.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // -- Data Loading --

    protected override async Task OnInitializedAsync()
    {
        // Non-admins never call LoadAsync. Clearing _loading for them keeps the page from staying
        // in its loading state indefinitely.
        if (CurrentUser.IsAuthenticated && CurrentUser.Roles.Contains("admin"))
        {
            await LoadAsync();
        }
        else
        {
            _loading = false;
        }
    }

    private async Task LoadAsync()
    {
        // The service's earlier request state is cleared and a render is forced before any await,
        // so the loading state appears before the slow calls begin.
        _loading = true;
        DataServerAdminService.ClearRequestState();
        StateHasChanged();
        try
        {
            var servers = await ConfigStorage.GetServersAsync();
            // Matching uses plain string equality on Id; if ids repeat, the first entry in storage
            // order wins.
            _server = servers.FirstOrDefault(s => s.Id == ServerId);

            // Unified servers pass their BaseUrl as the second argument and data servers as the
            // first; a missing server or any other type yields null, which skips the summary
            // request so the page shows no summary instead of failing.
            var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
            // Null, empty or whitespace-only URLs skip the request, leaving _summary untouched.
            if (!string.IsNullOrWhiteSpace(dataServerBaseUrl))
            {
                _summary = await DataServerAdminService.GetUserSummaryAsync(dataServerBaseUrl, UserId);
            }
        }
        catch (Exception ex)
        {
            // Failures are only written to the console and not shown in the UI, so the page
            // renders whatever _summary already held, which is null on first load.
            Console.WriteLine($"Failed to load user data summary: {ex.Message}");
        }
        finally
        {
            // Running in finally means that a thrown exception still clears loading and triggers a
            // re-render.
            _loading = false;
            StateHasChanged();
        }
    }

    // -- Event Handlers --

    private Task HandleNavigateBack()
    {
        // With forceLoad false the router navigates within the running app instead of reloading
        // the page.
        Navigation.NavigateTo($"/admin/servers/{ServerId}/data", forceLoad: false);
        return Task.CompletedTask;
    }

    private Task HandleNavigateToTable((string PackageName, string TableName) args)
    {
        // Package, table and user id are escaped, while ServerId is inserted raw. For example,
        // PackageName "a/b", TableName "t 1" and UserId "u" with ServerId "S" give
        // /admin/servers/S/data/a%2Fb/t%201?userId=u.
        Navigation.NavigateTo(
            $"/admin/servers/{ServerId}/data/{Uri.EscapeDataString(args.PackageName)}/{Uri.EscapeDataString(args.TableName)}?userId={Uri.EscapeDataString(UserId)}",
            forceLoad: false);
        return Task.CompletedTask;
    }

    private string? GetEffectiveDataServerBaseUrl()
    {
        // A null _server gives a null Type, which falls to the discard arm and returns null. Only
        // UnifiedServer and DataServer are resolved, with BaseUrl passed in different argument
        // positions.
        return _server?.Type switch
        {
            ServerType.UnifiedServer => AdminServerEndpointResolver.ResolveDataServerUrl(null, _server.BaseUrl),
            ServerType.DataServer => AdminServerEndpointResolver.ResolveDataServerUrl(_server.BaseUrl, null),
            _ => null
        };
    }

    private Task HandleReauthenticate()
    {
        // The current page URI is passed as the first argument to LoginAsync, and the task is
        // returned directly for the event callback to await.
        return IdentityService.LoginAsync(Navigation.Uri, null);
    }
}
