/*
 * Renders the admin clients page as a hand-built render tree. An auth guard wraps a model host,
 * which builds the page model through CreateModel and hands it to RenderPage, and unauthorized
 * visitors get RenderUnauthorized instead. RenderPage lays out a server selector, four statistic
 * cards fed by the model, an optional registration action and the connected client list. Two
 * fields carry state between renders: _model, captured when the host calls the factory, and
 * _clientListVersion, which feeds the list's key. After a registration, HandleClientRegistered
 * bumps the version so the list remounts and asks the captured model to reload its statistics.
 */
using BrinoRex.Blazor.Components.Identity;

namespace BrinoRex.Admin.Pages.Admin;

using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Admin;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// The localized title and subtitle come from the L indexer, which is not declared in this class
/// and so is supplied by LocalizedComponentBase; every other label on the page is a literal English
/// string.
/// </summary>
[Route("/admin/clients")]
public class AdminClientsPage : LocalizedComponentBase
{
    /// <summary>
    /// Identity server selected in the dropdown.
    /// </summary>
    private AdminServer? _selectedServer;

    /// <summary>
    /// Bumped after a successful registration so the connected client list
    /// remounts and reloads its data.
    /// </summary>
    private int _clientListVersion;

    /// <summary>
    /// CurrentServer from this service is read on every render to decide whether registration is
    /// offered and to build the client list key, and it also seeds _selectedServer in
    /// OnInitialized.
    /// </summary>
    [Inject] private AdminContextService ContextService { get; set; } = null!;
    /// <summary>
    /// Only the unauthorized view uses this, to choose between a login button and the signed-in
    /// user's name and roles.
    /// </summary>
    [Inject] private ICurrentUser CurrentUser { get; set; } = null!;

    /// <summary>
    /// Assigned only inside CreateModel, so it stays null until the model host has invoked the
    /// factory; HandleClientRegistered checks for that before reloading statistics.
    /// </summary>
    private AdminClientsPageModel? _model;

    /// <summary>
    /// Builds the outer shell: SxAuthGuard receives two fragments, ChildContent holding the model
    /// host and the real page, and UnauthorizedContent holding the access-denied view. Which of
    /// them is shown is decided by the guard.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxAuthGuard>(0);
        // RedirectToLogin is passed false, so the page supplies its own UnauthorizedContent rather
        // than leaving the unauthorized case to the guard's redirect option.
        builder.AddComponentParameter(1, nameof(SxAuthGuard.RedirectToLogin), false);
        builder.AddAttribute(2, nameof(SxAuthGuard.ChildContent), (RenderFragment)(guardBuilder =>
        {
            guardBuilder.OpenComponent<SxModelHost<AdminClientsPageModel>>(0);
            // The host receives a fixed key string and the factory below; the key is passed
            // through unchanged.
            guardBuilder.AddComponentParameter(1, nameof(SxModelHost<AdminClientsPageModel>.ModelKey), "admin-clients");
            // Passed as a method group so that the host supplies its own IServiceProvider when it
            // needs a model, and CreateModel can keep a reference to the instance it returns.
            guardBuilder.AddComponentParameter(2, nameof(SxModelHost<AdminClientsPageModel>.ModelFactory), (Func<IServiceProvider, AdminClientsPageModel>)CreateModel);
            guardBuilder.AddAttribute(3, nameof(SxModelHost<AdminClientsPageModel>.ChildContent),
                (RenderFragment<AdminClientsPageModel>)(model => pageBuilder => RenderPage(pageBuilder, model)));
            guardBuilder.CloseComponent();
        }));
        builder.AddAttribute(3, nameof(SxAuthGuard.UnauthorizedContent), (RenderFragment)(unauthorizedBuilder =>
            unauthorizedBuilder.AddContent(0, RenderUnauthorized())));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the authorized page from top to bottom: header, a card with the server selector, a
    /// grid of four statistic cards, then a card with the optional registration action and the
    /// connected client list.
    /// </summary>
    private void RenderPage(RenderTreeBuilder builder, AdminClientsPageModel model)
    {
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, nameof(SxPageHeader.Title), L["Admin.Clients.Title"]);
        builder.AddComponentParameter(2, nameof(SxPageHeader.Description), L["Admin.Clients.Subtitle"]);
        builder.AddComponentParameter(3, nameof(SxPageHeader.Icon), "window-restore");
        builder.CloseComponent();

        builder.OpenComponent<SxSection>(4);
        builder.AddComponentParameter(1, nameof(SxSection.GutterSize), ControlSize.None);
        builder.AddComponentParameter(2, nameof(SxSection.Fill), true);
        builder.AddAttribute(3, nameof(SxSection.ChildContent), (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenComponent<SxPageBox>(0);
            childBuilder.AddComponentParameter(1, nameof(SxPageBox.Fill), true);
            childBuilder.AddComponentParameter(2, nameof(SxPageBox.PaddingSize), ControlSize.None);
            childBuilder.AddAttribute(3, nameof(SxPageBox.ChildContent), (RenderFragment)(innerBuilder =>
            {
                innerBuilder.OpenComponent<SxStack>(0);
                innerBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Vertical);
                innerBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Large);
                innerBuilder.AddAttribute(3, nameof(SxStack.ChildContent), (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenComponent<SxCard>(0);
                    contentBuilder.AddComponentParameter(1, nameof(SxCard.Flat), true);
                    contentBuilder.AddAttribute(2, nameof(SxCard.ChildContent), (RenderFragment)(cardBuilder =>
                    {
                        cardBuilder.OpenComponent<SxStack>(0);
                        cardBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Horizontal);
                        cardBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Medium);
                        cardBuilder.AddComponentParameter(3, nameof(SxStack.VerticalAlignment), VerticalAlignment.Center);
                        cardBuilder.AddAttribute(4, nameof(SxStack.ChildContent), (RenderFragment)(serverBuilder =>
                        {
                            serverBuilder.OpenComponent<SxIcon>(0);
                            serverBuilder.AddComponentParameter(1, nameof(SxIcon.Name), "server");
                            serverBuilder.CloseComponent();

                            serverBuilder.OpenComponent<SxTypography>(2);
                            serverBuilder.AddComponentParameter(3, nameof(SxTypography.Variant), TypographyVariant.BodyStrong);
                            serverBuilder.AddAttribute(4, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder => txtBuilder.AddContent(0, "Identity Server:")));
                            serverBuilder.CloseComponent();

                            // The selector's displayed value is _selectedServer, and the callback
                            // below is its only writer besides OnInitialized.
                            serverBuilder.OpenComponent<SxAdminServerSelector>(5);
                            serverBuilder.AddComponentParameter(6, nameof(SxAdminServerSelector.Width), "300px");
                            serverBuilder.AddComponentParameter(7, nameof(SxAdminServerSelector.Value), _selectedServer);
                            serverBuilder.AddComponentParameter(8, nameof(SxAdminServerSelector.ValueChanged),
                                EventCallback.Factory.Create<AdminServer>(this, value => { _selectedServer = value; }));
                            serverBuilder.CloseComponent();
                        }));
                        cardBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();

                    // Plain div with a class and an extra attribute; the four stat cards are
                    // placed as its children.
                    contentBuilder.OpenElement(3, "div");
                    contentBuilder.AddAttribute(4, "class", "stats-grid");
                    contentBuilder.AddAttribute(5, "b-g883esrafx");
                    // Each card gets its own outer sequence number (6 to 9), and RenderStatCard
                    // wraps its output in a region, so all four can reuse the same inner sequence
                    // numbers without clashing. All four receive the same StatsLoading flag, so
                    // they switch between spinner and number together.
                    RenderStatCard(contentBuilder, 6, "window-restore", "color: var(--sx-colorBrandForeground1);", model.StatsLoading, model.TotalClients, "Total Clients");
                    RenderStatCard(contentBuilder, 7, "circle-check", "color: var(--sx-colorSuccessForeground1);", model.StatsLoading, model.ActiveClients, "Active");
                    RenderStatCard(contentBuilder, 8, "lock", "color: var(--sx-colorPaletteDarkOrangeForeground1);", model.StatsLoading, model.ConfidentialClients, "Confidential");
                    RenderStatCard(contentBuilder, 9, "globe", "color: var(--sx-colorPaletteGreenForeground1);", model.StatsLoading, model.PublicClients, "Public");
                    contentBuilder.CloseElement();

                    contentBuilder.OpenComponent<SxCard>(10);
                    contentBuilder.AddComponentParameter(11, nameof(SxCard.Flat), true);
                    contentBuilder.AddAttribute(12, nameof(SxCard.ChildContent), (RenderFragment)(cardBuilder =>
                    {
                        cardBuilder.OpenComponent<SxStack>(0);
                        cardBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Vertical);
                        cardBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Medium);
                        cardBuilder.AddAttribute(3, nameof(SxStack.ChildContent), (RenderFragment)(listBuilder =>
                        {
                            // Read at render time, so the registration action appears or
                            // disappears to match the context server at each render, regardless of
                            // what _selectedServer holds.
                            var server = ContextService.CurrentServer;
                            // Registration is offered only when the admin context's current server
                            // is of type BrinoRex. The client list below is rendered for every
                            // server, including when none is selected.
                            if (server is not null && server.Type == ServerType.BrinoRex)
                            {
                                listBuilder.OpenComponent<SxStack>(0);
                                listBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Horizontal);
                                listBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Medium);
                                listBuilder.AddComponentParameter(3, nameof(SxStack.VerticalAlignment), VerticalAlignment.Center);
                                listBuilder.AddComponentParameter(4, nameof(SxStack.Style), "justify-content: space-between; width: 100%;");
                                listBuilder.AddAttribute(5, nameof(SxStack.ChildContent), (RenderFragment)(actionsBuilder =>
                                {
                                    actionsBuilder.OpenComponent<SxTypography>(0);
                                    actionsBuilder.AddComponentParameter(1, nameof(SxTypography.Variant), TypographyVariant.BodyStrong);
                                    actionsBuilder.AddAttribute(2, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder => txtBuilder.AddContent(0, "Quick Actions")));
                                    actionsBuilder.CloseComponent();

                                    // The registrar sits beside the "Quick Actions" label, pushed
                                    // apart by the space-between style on the enclosing horizontal
                                    // stack.
                                    actionsBuilder.OpenComponent<SxAdminClientRegistrar>(3);
                                    actionsBuilder.AddComponentParameter(4, nameof(SxAdminClientRegistrar.OnClientRegistered),
                                        EventCallback.Factory.Create<BrinoRexClientProvisioningResult>(this, HandleClientRegistered));
                                    actionsBuilder.CloseComponent();
                                }));
                                listBuilder.CloseComponent();
                            }

                            // The list gets no parameters from this page; any data it shows it
                            // must obtain on its own.
                            listBuilder.OpenComponent<SxAdminClientListConnected>(6);
                            // Changing a component's key makes Blazor discard the old instance and
                            // mount a new one. For example, server id "a" at version 0 gives
                            // "a:0"; after one registration it becomes "a:1", forcing a fresh
                            // list. Switching servers also changes the key, and with no current
                            // server the id part is empty, giving ":0".
                            listBuilder.SetKey($"{ContextService.CurrentServer?.Id}:{_clientListVersion}");
                            listBuilder.CloseComponent();
                        }));
                        cardBuilder.CloseComponent();
                    }));
                    contentBuilder.CloseComponent();
                }));
                innerBuilder.CloseComponent();
            }));
            childBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one statistic card: an icon with the given style, then either a small progress ring
    /// while loading or the value in large text, then the label. The icon and label are rendered in
    /// both cases.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string icon, string iconStyle, bool loading, object? value, string label)
    {
        // The region scopes the inner sequence numbers 0 to 11 to this call, which is what lets
        // the caller invoke this helper repeatedly with only one outer sequence number each.
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, nameof(SxCard.Flat), true);
        builder.AddAttribute(2, nameof(SxCard.ChildContent), (RenderFragment)(cardBuilder =>
        {
            cardBuilder.OpenComponent<SxStack>(0);
            cardBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Vertical);
            cardBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.ExtraSmall);
            cardBuilder.AddAttribute(3, nameof(SxStack.ChildContent), (RenderFragment)(statBuilder =>
            {
                statBuilder.OpenComponent<SxIcon>(0);
                statBuilder.AddComponentParameter(1, nameof(SxIcon.Name), icon);
                statBuilder.AddComponentParameter(2, nameof(SxIcon.Size), IconSize.Large);
                statBuilder.AddComponentParameter(3, nameof(SxIcon.Style), iconStyle);
                statBuilder.CloseComponent();

                // While loading, the value is not rendered at all, so a stale or default count is
                // never shown beside the spinner.
                if (loading)
                {
                    statBuilder.OpenComponent<SxProgressRing>(4);
                    statBuilder.AddComponentParameter(5, nameof(SxProgressRing.Size), ControlSize.Small);
                    statBuilder.CloseComponent();
                }
                else
                {
                    // Sequence numbers 4 and 6 stay distinct between the two branches, so
                    // switching from loading to loaded replaces the ring with the text rather than
                    // trying to update it in place.
                    statBuilder.OpenComponent<SxTypography>(6);
                    statBuilder.AddComponentParameter(7, nameof(SxTypography.Variant), TypographyVariant.DisplayMedium);
                    // AddContent with an object renders its string form, so a count of 12 appears
                    // as "12"; a null value renders nothing.
                    statBuilder.AddAttribute(8, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder => txtBuilder.AddContent(0, value)));
                    statBuilder.CloseComponent();
                }

                statBuilder.OpenComponent<SxTypography>(9);
                statBuilder.AddComponentParameter(10, nameof(SxTypography.Variant), TypographyVariant.BodyMedium);
                statBuilder.AddAttribute(11, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder => txtBuilder.AddContent(0, label)));
                statBuilder.CloseComponent();
            }));
            cardBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// ActivatorUtilities builds the model by resolving its constructor parameters from the host's
    /// service provider, so the model does not need to be registered in that provider itself.
    /// </summary>
    private AdminClientsPageModel CreateModel(IServiceProvider services)
    {
        var model = ActivatorUtilities.CreateInstance<AdminClientsPageModel>(services);
        // Keeping the instance lets HandleClientRegistered reach the same model that the host
        // passes to RenderPage. If the host calls the factory again, this field follows the latest
        // instance.
        _model = model;
        return model;
    }

    /// <summary>
    /// Refresh both the client list (remount) and the KPIs (in-place) after a
    /// fresh client is registered — without this the new client never appears
    /// until you switch servers.
    /// </summary>
    private async Task HandleClientRegistered(BrinoRexClientProvisioningResult _)
    {
        // The new version changes the list's key on the next render, which remounts
        // SxAdminClientListConnected so it loads its data again.
        _clientListVersion++;
        // Skipped when the factory has not run yet, in which case only the list remount happens.
        if (_model is not null)
            await _model.LoadStatsAsync();
    }

    /// <summary>
    /// Builds the access-denied view with the same header as the authorized page. Its body depends
    /// on CurrentUser: anonymous visitors get a login button, and signed-in users see their display
    /// name and role badges.
    /// </summary>
    private RenderFragment RenderUnauthorized()
    {
        return builder =>
        {
            builder.OpenComponent<SxPageHeader>(0);
            builder.AddComponentParameter(1, nameof(SxPageHeader.Title), L["Admin.Clients.Title"]);
            builder.AddComponentParameter(2, nameof(SxPageHeader.Description), L["Admin.Clients.Subtitle"]);
            builder.AddComponentParameter(3, nameof(SxPageHeader.Icon), "window-restore");
            builder.CloseComponent();

            builder.OpenComponent<SxSection>(4);
            // Uses Large gutter and padding, where the authorized page uses None, so this short
            // message sits inside visible spacing.
            builder.AddComponentParameter(1, nameof(SxSection.GutterSize), ControlSize.Large);
            builder.AddComponentParameter(2, nameof(SxSection.Fill), true);
            builder.AddAttribute(3, nameof(SxSection.ChildContent), (RenderFragment)(childBuilder =>
            {
                childBuilder.OpenComponent<SxPageBox>(0);
                childBuilder.AddComponentParameter(1, nameof(SxPageBox.Fill), true);
                childBuilder.AddComponentParameter(2, nameof(SxPageBox.PaddingSize), ControlSize.Large);
                childBuilder.AddAttribute(3, nameof(SxPageBox.ChildContent), (RenderFragment)(innerBuilder =>
                {
                    innerBuilder.OpenComponent<SxStack>(0);
                    innerBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Vertical);
                    innerBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Large);
                    innerBuilder.AddComponentParameter(3, nameof(SxStack.HorizontalAlignment), HorizontalAlignment.Center);
                    innerBuilder.AddComponentParameter(4, nameof(SxStack.Style), "padding: var(--sx-spacing-xxl) 0;");
                    innerBuilder.AddAttribute(5, nameof(SxStack.ChildContent), (RenderFragment)(contentBuilder =>
                    {
                        contentBuilder.OpenComponent<SxIcon>(0);
                        contentBuilder.AddComponentParameter(1, nameof(SxIcon.Name), "window-restore");
                        contentBuilder.AddComponentParameter(2, nameof(SxIcon.Style), "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
                        contentBuilder.CloseComponent();

                        contentBuilder.OpenComponent<SxTypography>(1);
                        contentBuilder.AddComponentParameter(1, nameof(SxTypography.Variant), TypographyVariant.TitleLarge);
                        contentBuilder.AddAttribute(2, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder => txtBuilder.AddContent(0, "Access Denied")));
                        contentBuilder.CloseComponent();

                        contentBuilder.OpenComponent<SxTypography>(2);
                        contentBuilder.AddComponentParameter(1, nameof(SxTypography.Variant), TypographyVariant.BodyLarge);
                        contentBuilder.AddComponentParameter(2, nameof(SxTypography.Style), "text-align: center; max-width: 400px;");
                        contentBuilder.AddAttribute(3, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder =>
                        {
                            // Markup content is inserted without HTML encoding; the literal here
                            // contains only text and surrounding whitespace.
                            txtBuilder.AddMarkupContent(0, @"
                        You need administrator privileges to manage clients.
                    ");
                        }));
                        contentBuilder.CloseComponent();

                        // The check runs each time this fragment renders, so the view switches
                        // between the login button and the user details as the current user's
                        // authentication state changes.
                        if (!CurrentUser.IsAuthenticated)
                        {
                            contentBuilder.OpenComponent<SxLoginButton>(0);
                            // The parameter is named by a string literal rather than nameof, so it
                            // must match a parameter name on SxLoginButton exactly.
                            contentBuilder.AddComponentParameter(1, "Text", "Login as Admin");
                            contentBuilder.CloseComponent();
                        }
                        else
                        {
                            contentBuilder.OpenComponent<SxStack>(0);
                            contentBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Vertical);
                            contentBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Small);
                            contentBuilder.AddComponentParameter(3, nameof(SxStack.HorizontalAlignment), HorizontalAlignment.Center);
                            contentBuilder.AddAttribute(4, nameof(SxStack.ChildContent), (RenderFragment)(innerContentBuilder =>
                            {
                                innerContentBuilder.OpenComponent<SxTypography>(0);
                                innerContentBuilder.AddComponentParameter(1, nameof(SxTypography.Variant), TypographyVariant.BodyMedium);
                                innerContentBuilder.AddAttribute(2, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder =>
                                {
                                    // The surrounding whitespace in this literal is emitted as is;
                                    // the display name follows as a separate frame.
                                    txtBuilder.AddMarkupContent(0, @"
                                Currently logged in as: ");
                                    // Unlike the markup above, AddContent HTML-encodes the display
                                    // name, so characters in the name render as text.
                                    txtBuilder.AddContent(1, CurrentUser.DisplayName);
                                }));
                                innerContentBuilder.CloseComponent();

                                innerContentBuilder.OpenComponent<SxStack>(1);
                                innerContentBuilder.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Horizontal);
                                innerContentBuilder.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Small);
                                innerContentBuilder.AddAttribute(3, nameof(SxStack.ChildContent), (RenderFragment)(rolesBuilder =>
                                {
                                    rolesBuilder.OpenComponent<SxTypography>(0);
                                    rolesBuilder.AddComponentParameter(1, nameof(SxTypography.Variant), TypographyVariant.BodyMedium);
                                    rolesBuilder.AddAttribute(2, nameof(SxTypography.ChildContent), (RenderFragment)(txtBuilder => txtBuilder.AddContent(0, "Your roles:")));
                                    rolesBuilder.CloseComponent();

                                    // One tinted badge per role, all at sequence 0, which is
                                    // acceptable inside a loop. With no roles, only the "Your
                                    // roles:" label is shown.
                                    foreach (var role in CurrentUser.Roles)
                                    {
                                        rolesBuilder.OpenComponent<SxBadge>(0);
                                        rolesBuilder.AddComponentParameter(1, nameof(SxBadge.Appearance), BadgeAppearance.Tint);
                                        // The lambda captures the loop variable, which in a
                                        // foreach is a fresh variable on each pass, so each badge
                                        // shows its own role.
                                        rolesBuilder.AddAttribute(2, nameof(SxBadge.ChildContent), (RenderFragment)(txtBuilder => txtBuilder.AddContent(0, role)));
                                        rolesBuilder.CloseComponent();
                                    }
                                }));
                                innerContentBuilder.CloseComponent();
                            }));
                            contentBuilder.CloseComponent();
                        }
                    }));
                    innerBuilder.CloseComponent();
                }));
                childBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Runs only once, when the component is first initialised, so later changes to the context
    /// server are not copied into the field; after this, only the selector's ValueChanged callback
    /// updates it.
    /// </summary>
    protected override void OnInitialized()
    {
        // Seed the dropdown from the server currently held by the admin context.
        _selectedServer = ContextService.CurrentServer;
    }
}
