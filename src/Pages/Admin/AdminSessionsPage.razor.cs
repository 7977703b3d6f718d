/*
 * Renders the admin page for viewing and ending user sessions. The whole view sits inside an
 * SxAuthGuard, which receives the model-backed view as its child content and the access-denied
 * fragment from RenderUnauthorized as its unauthorized content. Inside the guard, an SxModelHost
 * gets an AdminSessionsPageModel from CreateModel and passes it to the view template. The model
 * holds the data and actions: stats, loading and error flags, session lists, search text and
 * dialog flags. The page reads those and wires buttons, search and dialogs to model methods,
 * keeping only the selected server itself, seeded from the admin context at initialization.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// The route template has no parameters, so the page takes nothing from the URL. The initial server
/// selection comes from the injected context service instead.
/// </summary>
[Route("/admin/sessions")]
public class AdminSessionsPage : LocalizedComponentBase
{
    /// <summary>
    /// Source of the server selection the page starts from. It is read once in OnInitialized and
    /// not again on later renders.
    /// </summary>
    [Inject] private AdminContextService ContextService { get; set; } = null!;
    /// <summary>
    /// Used only in RenderUnauthorized, where it decides whether the access-denied view includes a
    /// login button.
    /// </summary>
    [Inject] private ICurrentUser CurrentUser { get; set; } = null!;

    /// <summary>
    /// Current value of the server selector. It is null when the context has no current server.
    /// SxAdminServerSelector writes back through its ValueChanged callback, so after the first
    /// render this field, not the context service, holds the user's choice.
    /// </summary>
    private AdminServer? _selectedServer;

    /// <summary>
    /// Runs once per component instance before the first render, so the selector shows the
    /// context's server from the start.
    /// </summary>
    protected override void OnInitialized()
    {
        // This is a one-time copy. Later changes to ContextService.CurrentServer are not reflected
        // here, and assignments to the field do not update the context.
        _selectedServer = ContextService.CurrentServer;
    }

    /// <summary>
    /// Factory delegate handed to SxModelHost. ActivatorUtilities.CreateInstance builds
    /// AdminSessionsPageModel by resolving each constructor argument from the provider it is given.
    /// The model therefore needs no registration of its own, but every dependency in its
    /// constructor must be resolvable from that provider, or creation throws.
    /// </summary>
    private AdminSessionsPageModel CreateModel(IServiceProvider services)
    {
        return ActivatorUtilities.CreateInstance<AdminSessionsPageModel>(services);
    }

    /// <summary>
    /// Turns a local timestamp into a short relative label for the Last Access column. It subtracts
    /// from DateTime.Now, so callers must pass local time, as the Last Access column does. Units
    /// are checked from smallest to largest, and each count is truncated by the int cast rather
    /// than rounded.
    /// </summary>
    private string GetTimeAgo(DateTime time)
    {
        // The difference is negative when the time lies in the future. Every Total* property is
        // then negative, so the first check catches it.
        var diff = DateTime.Now - time;
        // Anything under one minute, including a future time, becomes this fixed label.
        if (diff.TotalMinutes < 1) return "Just now";
        // Example: a difference of 59.9 minutes passes this check and truncates to "59m ago".
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
        // Example: 90 minutes fails the minute check, TotalHours is 1.5, and the label is "1h
        // ago". At 23.9 hours the label is still "23h ago".
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
        // Reached at 24 hours or more. For example, 47 hours gives "1d ago". There is no larger
        // unit, so very old sessions show large day counts.
        return $"{(int)diff.TotalDays}d ago";
    }

    /// <summary>
    /// Builds the fragment the auth guard receives as UnauthorizedContent. It repeats the page
    /// header so the title area matches the main view, then shows a centered notice. Its sequence
    /// numbers start at 326, after those used in BuildRenderTree, so no two frames in this class
    /// share a number.
    /// </summary>
    private RenderFragment RenderUnauthorized() => __builder =>
    {
        // Uses the same title key, subtitle key and icon as the header in BuildRenderTree.
        // Changing one header usually needs the same change in the other.
        __builder.OpenComponent<SxPageHeader>(326);
        __builder.AddComponentParameter(327, "Title", L["Admin.Sessions.Title"]);
        __builder.AddComponentParameter(328, "Description", L["Admin.Sessions.Subtitle"]);
        __builder.AddComponentParameter(329, "Icon", "clock-rotate-left");
        __builder.CloseComponent();
        // Unlike the main view, which uses no gutter or padding, this section and its box use
        // XXLarge spacing around the lone notice.
        __builder.OpenComponent<SxSection>(330);
        __builder.AddComponentParameter(331, "GutterSize", ControlSize.XXLarge);
        __builder.AddComponentParameter(332, "Fill", true);
        __builder.AddAttribute(333, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<SxPageBox>(334);
            __builder2.AddComponentParameter(335, "Fill", true);
            __builder2.AddComponentParameter(336, "PaddingSize", ControlSize.XXLarge);
            __builder2.AddAttribute(337, "ChildContent", (RenderFragment)((__builder3) =>
            {
                // A vertical, horizontally centered stack: large icon, heading, explanation text
                // and, only for anonymous users, a login button.
                __builder3.OpenComponent<SxStack>(338);
                __builder3.AddComponentParameter(339, "Orientation", StackOrientation.Vertical);
                __builder3.AddComponentParameter(340, "Gap", ControlSize.XXLarge);
                __builder3.AddComponentParameter(341, "HorizontalAlignment", HorizontalAlignment.Center);
                __builder3.AddComponentParameter(342, "Style", "padding: var(--sx-spacing-xxl) 0;");
                __builder3.AddAttribute(343, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<SxIcon>(344);
                    __builder4.AddComponentParameter(345, "Name", "clock-rotate-left");
                    __builder4.AddComponentParameter(346, "Style", "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
                    __builder4.CloseComponent();
                    // Whitespace-only markup between sibling components. It adds spacing text but
                    // no content.
                    __builder4.AddMarkupContent(347, "\n                    ");
                    __builder4.OpenComponent<SxTypography>(348);
                    __builder4.AddComponentParameter(349, "Variant", TypographyVariant.H6);
                    __builder4.AddAttribute(350, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(351, "Access Denied");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(352, "\n                    ");
                    __builder4.OpenComponent<SxTypography>(353);
                    __builder4.AddComponentParameter(354, "Variant", TypographyVariant.Body1);
                    __builder4.AddComponentParameter(355, "Style", "text-align: center; max-width: 400px;");
                    __builder4.AddAttribute(356, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(357, "\n                        You need administrator privileges to manage sessions.\n                    ");
                    }
                    ));
                    __builder4.CloseComponent();
                    // The login button appears only when the current user is not authenticated. A
                    // signed-in user who reaches this fragment sees the notice with no action.
                    if (!CurrentUser.IsAuthenticated)
                    {
                        __builder4.OpenComponent<SxLoginButton>(358);
                        __builder4.AddComponentParameter(359, "Text", "Login as Admin");
                        __builder4.CloseComponent();
                    }
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    };

    /// <summary>
    /// Builds the whole page tree. The outer frame is the auth guard, and inside it the model host
    /// renders a template with the server selector, three stat cards, the session grid and two
    /// confirmation dialogs. The integer passed to each builder call is a fixed sequence number the
    /// renderer uses to match frames between renders. Any new call needs its own constant number,
    /// never one computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SxAuthGuard>(0);
        // Redirect to login is turned off here. For users the guard rejects, the page's own path
        // to logging in is the access-denied fragment attached as UnauthorizedContent at the end
        // of this method.
        __builder.AddComponentParameter(1, "RedirectToLogin", false);
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)((__builder2) =>
        {
            // The host is generic over the model type. Its child content is a
            // RenderFragment<AdminSessionsPageModel>, so every part of the authorized view gets
            // its data from the model argument rather than from page fields, except the server
            // selection.
            __builder2.OpenComponent<SxModelHost<AdminSessionsPageModel>>(3);
            // A constant key passed to the host along with the factory. Every instance of this
            // page passes the same key.
            __builder2.AddComponentParameter(4, "ModelKey", "admin-sessions");
            // Wraps CreateModel in a delegate. The page never calls CreateModel itself; the host
            // decides when to invoke it.
            __builder2.AddComponentParameter(5, "ModelFactory", new Func<IServiceProvider, AdminSessionsPageModel>(CreateModel));
            // The template the host calls with the model instance. Everything inside reads model
            // properties each time it runs, so a re-render of this template picks up the model's
            // current state.
            __builder2.AddAttribute(6, "ChildContent", (RenderFragment<AdminSessionsPageModel>)((model) => (__builder3) =>
            {
                // Same header as the access-denied view, so the title area does not change between
                // the two states.
                __builder3.OpenComponent<SxPageHeader>(7);
                __builder3.AddComponentParameter(8, "Title", L["Admin.Sessions.Title"]);
                __builder3.AddComponentParameter(9, "Description", L["Admin.Sessions.Subtitle"]);
                __builder3.AddComponentParameter(10, "Icon", "clock-rotate-left");
                __builder3.CloseComponent();
                // Whitespace-only markup separating the header from the section.
                __builder3.AddMarkupContent(11, "\n\n                ");
                __builder3.OpenComponent<SxSection>(12);
                // No gutter or padding here, in contrast to the XXLarge spacing of the
                // access-denied view.
                __builder3.AddComponentParameter(13, "GutterSize", ControlSize.None);
                __builder3.AddComponentParameter(14, "Fill", true);
                __builder3.AddAttribute(15, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<SxPageBox>(16);
                    __builder4.AddComponentParameter(17, "Fill", true);
                    __builder4.AddComponentParameter(18, "PaddingSize", ControlSize.None);
                    __builder4.AddAttribute(19, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.OpenComponent<SxStack>(20);
                        __builder5.AddComponentParameter(21, "Orientation", StackOrientation.Vertical);
                        __builder5.AddComponentParameter(22, "Gap", ControlSize.XXLarge);
                        __builder5.AddAttribute(23, "ChildContent", (RenderFragment)((__builder6) =>
                        {
                            // Server picker card: an icon, a bold label and the selector, laid out
                            // in one vertically centered row.
                            __builder6.OpenComponent<SxCard>(24);
                            __builder6.AddComponentParameter(25, "Flat", true);
                            __builder6.AddAttribute(26, "ChildContent", (RenderFragment)((__builder7) =>
                            {
                                __builder7.OpenComponent<SxStack>(27);
                                __builder7.AddComponentParameter(28, "Orientation", StackOrientation.Horizontal);
                                __builder7.AddComponentParameter(29, "Gap", ControlSize.Large);
                                __builder7.AddComponentParameter(30, "VerticalAlignment", VerticalAlignment.Center);
                                __builder7.AddAttribute(31, "ChildContent", (RenderFragment)((__builder8) =>
                                {
                                    __builder8.OpenComponent<SxIcon>(32);
                                    __builder8.AddComponentParameter(33, "Name", "server");
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(34, "\n                                        ");
                                    __builder8.OpenComponent<SxTypography>(35);
                                    __builder8.AddComponentParameter(36, "Variant", TypographyVariant.Body1Strong);
                                    __builder8.AddAttribute(37, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.AddContent(38, "Identity Server:");
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(39, "\n                                        ");
                                    __builder8.OpenComponent<SxAdminServerSelector>(40);
                                    __builder8.AddComponentParameter(41, "Width", "300px");
                                    // The selector shows _selectedServer and reports changes
                                    // through the callback on the next line, which together form a
                                    // two-way binding written out by hand.
                                    __builder8.AddComponentParameter(42, "Value", _selectedServer);
                                    // The lambda only assigns the page field. Because this page is
                                    // the callback's receiver, it is the component notified after
                                    // the assignment, so its next render passes the new value back
                                    // into the selector.
                                    __builder8.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<AdminServer?>(this, value => _selectedServer = value));
                                    __builder8.CloseComponent();
                                }
                                ));
                                __builder7.CloseComponent();
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(44, "\n\n                            ");
                            // Wrapper element for the three stat cards. It stays open while the
                            // three cards are added as its children and is closed right after the
                            // third.
                            __builder6.OpenElement(45, "div");
                            __builder6.AddAttribute(46, "class", "stats-grid");
                            __builder6.AddAttribute(47, "b-ib2y6hascf");
                            // First stat card: the total number of active sessions reported by the
                            // model.
                            __builder6.OpenComponent<SxCard>(48);
                            __builder6.AddComponentParameter(49, "Flat", true);
                            __builder6.AddAttribute(50, "ChildContent", (RenderFragment)((__builder7) =>
                            {
                                __builder7.OpenComponent<SxStack>(51);
                                __builder7.AddComponentParameter(52, "Orientation", StackOrientation.Vertical);
                                __builder7.AddComponentParameter(53, "Gap", ControlSize.Small);
                                __builder7.AddAttribute(54, "ChildContent", (RenderFragment)((__builder8) =>
                                {
                                    __builder8.OpenComponent<SxIcon>(55);
                                    __builder8.AddComponentParameter(56, "Name", "users");
                                    __builder8.AddComponentParameter(57, "Size", IconSize.Size24);
                                    __builder8.AddComponentParameter(58, "Style", "color: var(--sx-colorBrandForeground1);");
                                    __builder8.CloseComponent();
                                    // While model.StatsLoading is true, this card shows a small
                                    // progress ring in place of its number. The same test is
                                    // repeated in each of the three cards, so all three switch
                                    // together.
                                    if (model.StatsLoading)
                                    {
                                        __builder8.OpenComponent<SxProgressRing>(59);
                                        __builder8.AddComponentParameter(60, "Size", ControlSize.Small);
                                        __builder8.CloseComponent();
                                    }
                                    else
                                    {
                                        // Shown once stats have loaded. AddContent with an int
                                        // writes its plain string form, for example 1234 appears
                                        // as "1234" with no grouping separators.
                                        __builder8.OpenComponent<SxTypography>(61);
                                        __builder8.AddComponentParameter(62, "Variant", TypographyVariant.H4);
                                        __builder8.AddAttribute(63, "ChildContent", (RenderFragment)((__builder9) =>
                                        {
                                            __builder9.AddContent(64, model.TotalSessions);
                                        }
                                        ));
                                        __builder8.CloseComponent();
                                    }
                                    // The caption is outside the loading test, so it appears in
                                    // both states and the card keeps its label while the number
                                    // loads.
                                    __builder8.OpenComponent<SxTypography>(65);
                                    __builder8.AddComponentParameter(66, "Variant", TypographyVariant.Subtitle2);
                                    __builder8.AddAttribute(67, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.AddContent(68, "Active Sessions");
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                }
                                ));
                                __builder7.CloseComponent();
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(69, "\n                                ");
                            // Second stat card: the number of distinct users, as reported by the
                            // model.
                            __builder6.OpenComponent<SxCard>(70);
                            __builder6.AddComponentParameter(71, "Flat", true);
                            __builder6.AddAttribute(72, "ChildContent", (RenderFragment)((__builder7) =>
                            {
                                __builder7.OpenComponent<SxStack>(73);
                                __builder7.AddComponentParameter(74, "Orientation", StackOrientation.Vertical);
                                __builder7.AddComponentParameter(75, "Gap", ControlSize.Small);
                                __builder7.AddAttribute(76, "ChildContent", (RenderFragment)((__builder8) =>
                                {
                                    __builder8.OpenComponent<SxIcon>(77);
                                    __builder8.AddComponentParameter(78, "Name", "user-check");
                                    __builder8.AddComponentParameter(79, "Size", IconSize.Size24);
                                    __builder8.AddComponentParameter(80, "Style", "color: var(--sx-colorBrandForeground1);");
                                    __builder8.CloseComponent();
                                    // Same loading switch as the first card, driven by the same
                                    // model.StatsLoading flag.
                                    if (model.StatsLoading)
                                    {
                                        __builder8.OpenComponent<SxProgressRing>(81);
                                        __builder8.AddComponentParameter(82, "Size", ControlSize.Small);
                                        __builder8.CloseComponent();
                                    }
                                    else
                                    {
                                        __builder8.OpenComponent<SxTypography>(83);
                                        __builder8.AddComponentParameter(84, "Variant", TypographyVariant.H4);
                                        __builder8.AddAttribute(85, "ChildContent", (RenderFragment)((__builder9) =>
                                        {
                                            // Reads model.UniqueUsers, a value the model computes;
                                            // the page derives no numbers itself.
                                            __builder9.AddContent(86, model.UniqueUsers);
                                        }
                                        ));
                                        __builder8.CloseComponent();
                                    }
                                    __builder8.OpenComponent<SxTypography>(87);
                                    __builder8.AddComponentParameter(88, "Variant", TypographyVariant.Subtitle2);
                                    __builder8.AddAttribute(89, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.AddContent(90, "Unique Users");
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                }
                                ));
                                __builder7.CloseComponent();
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(91, "\n                                ");
                            // Third stat card: the number of clients that currently have sessions.
                            __builder6.OpenComponent<SxCard>(92);
                            __builder6.AddComponentParameter(93, "Flat", true);
                            __builder6.AddAttribute(94, "ChildContent", (RenderFragment)((__builder7) =>
                            {
                                __builder7.OpenComponent<SxStack>(95);
                                __builder7.AddComponentParameter(96, "Orientation", StackOrientation.Vertical);
                                __builder7.AddComponentParameter(97, "Gap", ControlSize.Small);
                                __builder7.AddAttribute(98, "ChildContent", (RenderFragment)((__builder8) =>
                                {
                                    __builder8.OpenComponent<SxIcon>(99);
                                    __builder8.AddComponentParameter(100, "Name", "window-restore");
                                    __builder8.AddComponentParameter(101, "Size", IconSize.Size24);
                                    __builder8.AddComponentParameter(102, "Style", "color: var(--sx-colorBrandForeground1);");
                                    __builder8.CloseComponent();
                                    if (model.StatsLoading)
                                    {
                                        __builder8.OpenComponent<SxProgressRing>(103);
                                        __builder8.AddComponentParameter(104, "Size", ControlSize.Small);
                                        __builder8.CloseComponent();
                                    }
                                    else
                                    {
                                        __builder8.OpenComponent<SxTypography>(105);
                                        __builder8.AddComponentParameter(106, "Variant", TypographyVariant.H4);
                                        __builder8.AddAttribute(107, "ChildContent", (RenderFragment)((__builder9) =>
                                        {
                                            // Reads model.ClientsWithSessions, following the same
                                            // pattern as the other two cards.
                                            __builder9.AddContent(108, model.ClientsWithSessions);
                                        }
                                        ));
                                        __builder8.CloseComponent();
                                    }
                                    __builder8.OpenComponent<SxTypography>(109);
                                    __builder8.AddComponentParameter(110, "Variant", TypographyVariant.Subtitle2);
                                    __builder8.AddAttribute(111, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.AddContent(112, "Clients with Sessions");
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                }
                                ));
                                __builder7.CloseComponent();
                            }
                            ));
                            __builder6.CloseComponent();
                            // Closes the stats-grid div. The session list card that follows is a
                            // sibling of the div, not a child.
                            __builder6.CloseElement();
                            __builder6.AddMarkupContent(113, "\n\n                            ");
                            // Session list card. Its Header holds the title, search, Refresh and
                            // Terminate All. Its ChildContent shows an error, a loading row, or
                            // the grid with a count line, in that order of priority.
                            __builder6.OpenComponent<SxCard>(114);
                            __builder6.AddComponentParameter(115, "Flat", true);
                            __builder6.AddComponentParameter(116, "Class", "session-list-card");
                            __builder6.AddAttribute(117, "Header", (RenderFragment)((__builder7) =>
                            {
                                __builder7.OpenComponent<SxStack>(118);
                                __builder7.AddComponentParameter(119, "Orientation", StackOrientation.Horizontal);
                                __builder7.AddComponentParameter(120, "Gap", ControlSize.Large);
                                __builder7.AddComponentParameter(121, "VerticalAlignment", VerticalAlignment.Center);
                                __builder7.AddComponentParameter(122, "Style", "width: 100%;");
                                __builder7.AddAttribute(123, "ChildContent", (RenderFragment)((__builder8) =>
                                {
                                    __builder8.OpenComponent<SxTypography>(124);
                                    __builder8.AddComponentParameter(125, "Variant", TypographyVariant.H6);
                                    __builder8.AddAttribute(126, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.AddContent(127, "Active Sessions");
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(128, "\n                                        ");
                                    __builder8.OpenComponent<SxSpacer>(129);
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(130, "\n                                        ");
                                    // The search box's value comes from model.SearchText, and each
                                    // change goes to model.SetSearchText. The grid below lists
                                    // model.FilteredSessions, and this page applies no filter of
                                    // its own.
                                    __builder8.OpenComponent<SxSearch>(131);
                                    __builder8.AddComponentParameter(132, "Value", model.SearchText);
                                    // The callback's receiver is this page, so after SetSearchText
                                    // runs the page is notified and re-renders with the model's
                                    // updated search text and filtered list.
                                    __builder8.AddComponentParameter(133, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSearchText));
                                    __builder8.AddComponentParameter(134, "Placeholder", "Search by user or IP...");
                                    __builder8.AddComponentParameter(135, "Style", "width: 250px;");
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(136, "\n                                        ");
                                    __builder8.OpenComponent<SxButton>(137);
                                    __builder8.AddComponentParameter(138, "Appearance", ButtonAppearance.Subtle);
                                    __builder8.AddComponentParameter(139, "Size", ControlSize.Medium);
                                    // Refresh is delegated entirely to model.RefreshSessions. The
                                    // page shows progress or failure only by reading model.Loading
                                    // and model.Error on the next render.
                                    __builder8.AddComponentParameter(140, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.RefreshSessions));
                                    __builder8.AddAttribute(141, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.OpenComponent<SxIcon>(142);
                                        __builder9.AddComponentParameter(143, "Name", "arrows-rotate");
                                        __builder9.CloseComponent();
                                        __builder9.AddMarkupContent(144, "\n                                            Refresh\n                                        ");
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(145, "\n                                        ");
                                    __builder8.OpenComponent<SxButton>(146);
                                    __builder8.AddComponentParameter(147, "Appearance", ButtonAppearance.Danger);
                                    __builder8.AddComponentParameter(148, "Size", ControlSize.Medium);
                                    // Terminate All does not end anything directly. It only sets
                                    // the all-sessions dialog flag, and the actual call is made
                                    // from that dialog's footer.
                                    __builder8.AddComponentParameter(149, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetTerminateAllDialogOpen(true)));
                                    __builder8.AddAttribute(150, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.OpenComponent<SxIcon>(151);
                                        __builder9.AddComponentParameter(152, "Name", "right-from-bracket");
                                        __builder9.CloseComponent();
                                        __builder9.AddMarkupContent(153, "\n                                            Terminate All\n                                        ");
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                }
                                ));
                                __builder7.CloseComponent();
                            }
                            ));
                            // Body of the list card. Each branch that renders a state ends with
                            // return, so at most one of error, loading or grid output appears.
                            __builder6.AddAttribute(154, "ChildContent", (RenderFragment)((__builder7) =>
                            {
                                // An error takes precedence. When model.Error is not null, the
                                // message bar is shown even if Loading is also true, and neither
                                // the grid nor the count line is built.
                                if (model.Error != null)
                                {
                                    __builder7.OpenComponent<SxMessageBar>(155);
                                    __builder7.AddComponentParameter(156, "Intent", MessageIntent.Error);
                                    __builder7.AddAttribute(157, "ChildContent", (RenderFragment)((__builder8) =>
                                    {
                                        __builder8.AddContent(158, model.Error);
                                    }
                                    ));
                                    __builder7.CloseComponent();
                                    // Ends this fragment early, so the loading row, grid and count
                                    // line are skipped.
                                    return;
                                }
                                // Reached only when there is no error. While loading, a spinner
                                // with text replaces the grid and count line.
                                if (model.Loading)
                                {
                                    __builder7.OpenComponent<SxStack>(159);
                                    __builder7.AddComponentParameter(160, "Orientation", StackOrientation.Horizontal);
                                    __builder7.AddComponentParameter(161, "Gap", ControlSize.Medium);
                                    __builder7.AddComponentParameter(162, "VerticalAlignment", VerticalAlignment.Center);
                                    __builder7.AddAttribute(163, "ChildContent", (RenderFragment)((__builder8) =>
                                    {
                                        __builder8.OpenComponent<SxProgressRing>(164);
                                        __builder8.AddComponentParameter(165, "Size", ControlSize.Small);
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(166, "\n                                            ");
                                        __builder8.OpenComponent<SxTypography>(167);
                                        __builder8.AddAttribute(168, "ChildContent", (RenderFragment)((__builder9) =>
                                        {
                                            __builder9.AddContent(169, "Loading sessions...");
                                        }
                                        ));
                                        __builder8.CloseComponent();
                                    }
                                    ));
                                    __builder7.CloseComponent();
                                    // Ends the fragment, so the grid and count line appear only
                                    // when there is neither an error nor a load in progress.
                                    return;
                                }
                                // Grid over the filtered sessions, with one row per
                                // UserSessionRepresentation.
                                __builder7.OpenComponent<SxDataGrid<UserSessionRepresentation>>(170);
                                // Queryable.AsQueryable wraps the in-memory collection to fit the
                                // grid's Items parameter. No database query provider is involved,
                                // and the rows are exactly those in model.FilteredSessions.
                                __builder7.AddComponentParameter(171, "Items", Queryable.AsQueryable(model.FilteredSessions));
                                __builder7.AddComponentParameter(172, "ShowHover", true);
                                __builder7.AddComponentParameter(173, "RowSize", DataGridRowSize.Medium);
                                __builder7.AddComponentParameter(174, "Sizing", DataGridSizing.FillContainer);
                                // Content for a grid with no rows. This covers both an empty
                                // session list and a search that matches nothing.
                                __builder7.AddAttribute(175, "EmptyContent", (RenderFragment)((__builder8) =>
                                {
                                    __builder8.OpenComponent<SxStack>(176);
                                    __builder8.AddComponentParameter(177, "Orientation", StackOrientation.Vertical);
                                    __builder8.AddComponentParameter(178, "Gap", ControlSize.Medium);
                                    __builder8.AddComponentParameter(179, "HorizontalAlignment", HorizontalAlignment.Center);
                                    __builder8.AddComponentParameter(180, "Style", "padding: var(--sx-spacingVerticalXXL) var(--sx-spacingHorizontalL);");
                                    __builder8.AddAttribute(181, "ChildContent", (RenderFragment)((__builder9) =>
                                    {
                                        __builder9.OpenComponent<SxIcon>(182);
                                        __builder9.AddComponentParameter(183, "Name", "clock-rotate-left");
                                        __builder9.AddComponentParameter(184, "Size", IconSize.Size48);
                                        __builder9.AddComponentParameter(185, "Style", "color: var(--sx-colorNeutralForeground3);");
                                        __builder9.CloseComponent();
                                        __builder9.AddMarkupContent(186, "\n                                                    ");
                                        __builder9.OpenComponent<SxTypography>(187);
                                        __builder9.AddComponentParameter(188, "Variant", TypographyVariant.Body1);
                                        __builder9.AddAttribute(189, "ChildContent", (RenderFragment)((__builder10) =>
                                        {
                                            __builder10.AddContent(190, "No active sessions found.");
                                        }
                                        ));
                                        __builder9.CloseComponent();
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                }
                                ));
                                __builder7.AddAttribute(191, "ChildContent", (RenderFragment)((__builder8) =>
                                {
                                    // Plain property columns for user name and IP address. Each
                                    // expression names the property the column reads.
                                    __builder8.OpenComponent<SxPropertyColumn<UserSessionRepresentation, string>>(192);
                                    __builder8.AddComponentParameter(193, "Property", (Expression<Func<UserSessionRepresentation, string>>)(s => s.Username));
                                    __builder8.AddComponentParameter(194, "Title", "User");
                                    __builder8.AddComponentParameter(195, "Width", "200px");
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(196, "\n                                                ");
                                    __builder8.OpenComponent<SxPropertyColumn<UserSessionRepresentation, string>>(197);
                                    __builder8.AddComponentParameter(198, "Property", (Expression<Func<UserSessionRepresentation, string>>)(s => s.IpAddress));
                                    __builder8.AddComponentParameter(199, "Title", "IP Address");
                                    __builder8.AddComponentParameter(200, "Width", "140px");
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(201, "\n                                                ");
                                    // Template column for the clients attached to a session. The
                                    // template receives the row as context.
                                    __builder8.OpenComponent<SxTemplateColumn<UserSessionRepresentation>>(202);
                                    __builder8.AddComponentParameter(203, "Title", "Clients");
                                    __builder8.AddComponentParameter(204, "Width", "200px");
                                    __builder8.AddAttribute(205, "ChildContent", (RenderFragment<UserSessionRepresentation>)((context) => (__builder9) =>
                                    {
                                        __builder9.OpenComponent<SxTypography>(206);
                                        __builder9.AddComponentParameter(207, "Variant", TypographyVariant.Subtitle2);
                                        __builder9.AddAttribute(208, "ChildContent", (RenderFragment)((__builder10) =>
                                        {
                                            // Joins Clients.Values with ", ". Example: values
                                            // "app" and "portal" give "app, portal". A null
                                            // Clients shows "-", while an empty non-null one shows
                                            // an empty cell.
                                            __builder10.AddContent(209, context.Clients != null ? string.Join(", ", context.Clients.Values) : "-");
                                        }
                                        ));
                                        __builder9.CloseComponent();
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(210, "\n                                                ");
                                    // Start time column, formatted as an absolute local date and
                                    // time.
                                    __builder8.OpenComponent<SxTemplateColumn<UserSessionRepresentation>>(211);
                                    __builder8.AddComponentParameter(212, "Title", "Started");
                                    __builder8.AddComponentParameter(213, "Width", "150px");
                                    __builder8.AddAttribute(214, "ChildContent", (RenderFragment<UserSessionRepresentation>)((context) => (__builder9) =>
                                    {
                                        __builder9.OpenComponent<SxTypography>(215);
                                        __builder9.AddComponentParameter(216, "Variant", TypographyVariant.Subtitle2);
                                        __builder9.AddAttribute(217, "ChildContent", (RenderFragment)((__builder10) =>
                                        {
                                            // Start is read as Unix epoch milliseconds. Zero or
                                            // less shows "-". A positive value is converted to the
                                            // local time zone of the process rendering the page
                                            // and formatted with "g", the current culture's short
                                            // date plus short time.
                                            __builder10.AddContent(218, context.Start > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(context.Start).LocalDateTime.ToString("g") : "-");
                                        }
                                        ));
                                        __builder9.CloseComponent();
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(219, "\n                                                ");
                                    // Last access column, shown as a relative age instead of a
                                    // date.
                                    __builder8.OpenComponent<SxTemplateColumn<UserSessionRepresentation>>(220);
                                    __builder8.AddComponentParameter(221, "Title", "Last Access");
                                    __builder8.AddComponentParameter(222, "Width", "150px");
                                    __builder8.AddAttribute(223, "ChildContent", (RenderFragment<UserSessionRepresentation>)((context) => (__builder9) =>
                                    {
                                        __builder9.OpenComponent<SxTypography>(224);
                                        __builder9.AddComponentParameter(225, "Variant", TypographyVariant.Subtitle2);
                                        __builder9.AddAttribute(226, "ChildContent", (RenderFragment)((__builder10) =>
                                        {
                                            // LastAccess uses the same millisecond epoch encoding
                                            // and zero-or-less guard as Start. Converting to
                                            // LocalDateTime matches the DateTime.Now used in
                                            // GetTimeAgo, so both sides of its subtraction are
                                            // local.
                                            __builder10.AddContent(227, context.LastAccess > 0 ? GetTimeAgo(DateTimeOffset.FromUnixTimeMilliseconds(context.LastAccess).LocalDateTime) : "-");
                                        }
                                        ));
                                        __builder9.CloseComponent();
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(228, "\n                                                ");
                                    // Action column with an empty title, holding only the per-row
                                    // terminate button inside a tooltip.
                                    __builder8.OpenComponent<SxTemplateColumn<UserSessionRepresentation>>(229);
                                    __builder8.AddComponentParameter(230, "Title", "");
                                    __builder8.AddComponentParameter(231, "Width", "80px");
                                    __builder8.AddAttribute(232, "ChildContent", (RenderFragment<UserSessionRepresentation>)((context) => (__builder9) =>
                                    {
                                        __builder9.OpenComponent<SxTooltip>(233);
                                        __builder9.AddComponentParameter(234, "Text", "Terminate Session");
                                        __builder9.AddAttribute(235, "ChildContent", (RenderFragment)((__builder10) =>
                                        {
                                            __builder10.OpenComponent<SxButton>(236);
                                            __builder10.AddComponentParameter(237, "Appearance", ButtonAppearance.Transparent);
                                            __builder10.AddComponentParameter(238, "Size", ControlSize.Medium);
                                            // Passes the row's session object to
                                            // model.ConfirmTerminate. The lambda captures this
                                            // row's context, so each row's button refers to its
                                            // own session. The confirmation dialog further down
                                            // reads model.TerminateDialogOpen and
                                            // model.TerminatingSession.
                                            __builder10.AddComponentParameter(239, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ConfirmTerminate(context)));
                                            __builder10.AddAttribute(240, "ChildContent", (RenderFragment)((__builder11) =>
                                            {
                                                __builder11.OpenComponent<SxIcon>(241);
                                                __builder11.AddComponentParameter(242, "Name", "right-from-bracket");
                                                __builder11.CloseComponent();
                                            }
                                            ));
                                            __builder10.CloseComponent();
                                        }
                                        ));
                                        __builder9.CloseComponent();
                                    }
                                    ));
                                    __builder8.CloseComponent();
                                }
                                ));
                                __builder7.CloseComponent();
                                // Count line below the grid. Since both earlier branches return,
                                // it appears only together with the grid.
                                __builder7.OpenComponent<SxTypography>(243);
                                __builder7.AddComponentParameter(244, "Variant", TypographyVariant.Subtitle2);
                                __builder7.AddComponentParameter(245, "Style", "margin-top: var(--sx-spacing-md);");
                                __builder7.AddAttribute(246, "ChildContent", (RenderFragment)((__builder8) =>
                                {
                                    __builder8.AddMarkupContent(247, "\n                                            Showing ");
                                    // The first number is the filtered count and the second is the
                                    // full list. With 40 sessions and a search matching 3, the
                                    // text reads "Showing 3 of 40 sessions".
                                    __builder8.AddContent(248, model.FilteredSessions.Count);
                                    __builder8.AddContent(249, " of ");
                                    __builder8.AddContent(250, model.Sessions.Count);
                                    __builder8.AddMarkupContent(251, " sessions\n                                        ");
                                }
                                ));
                                __builder7.CloseComponent();
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(252, "\n\n                ");
                // Single-session confirmation dialog. It sits outside the list card, so it is
                // built in every state of the view, including error and loading.
                __builder3.OpenComponent<SxDialog>(253);
                __builder3.AddComponentParameter(254, "Visible", model.TerminateDialogOpen);
                // Visible reads model.TerminateDialogOpen, and any close the dialog reports goes
                // to SetTerminateDialogOpen, keeping the flag in the model as the single source of
                // truth.
                __builder3.AddComponentParameter(255, "VisibleChanged", EventCallback.Factory.Create<bool>(this, model.SetTerminateDialogOpen));
                __builder3.AddComponentParameter(256, "Title", "Terminate Session");
                __builder3.AddAttribute(257, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<SxStack>(258);
                    __builder4.AddComponentParameter(259, "Orientation", StackOrientation.Vertical);
                    __builder4.AddComponentParameter(260, "Gap", ControlSize.Large);
                    __builder4.AddAttribute(261, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.OpenComponent<SxMessageBar>(262);
                        __builder5.AddComponentParameter(263, "Intent", MessageIntent.Warning);
                        __builder5.AddAttribute(264, "ChildContent", (RenderFragment)((__builder6) =>
                        {
                            __builder6.AddMarkupContent(265, "\n                                The user will be logged out from this session immediately.\n                            ");
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(266, "\n                            ");
                        __builder5.OpenComponent<SxTypography>(267);
                        __builder5.AddComponentParameter(268, "Variant", TypographyVariant.Body1);
                        __builder5.AddAttribute(269, "ChildContent", (RenderFragment)((__builder6) =>
                        {
                            __builder6.AddMarkupContent(270, "\n                                Terminate session for ");
                            __builder6.OpenElement(271, "strong");
                            __builder6.AddAttribute(272, "b-ib2y6hascf");
                            // Null-conditional access lets the dialog build even when no session
                            // is set. The name then renders empty inside the bold element.
                            __builder6.AddContent(273, model.TerminatingSession?.Username);
                            __builder6.CloseElement();
                            __builder6.AddContent(274, " from ");
                            // A missing session or a null address both fall back to "unknown".
                            __builder6.AddContent(275, model.TerminatingSession?.IpAddress ?? "unknown");
                            __builder6.AddMarkupContent(276, "?\n                            ");
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                // Footer with Cancel and Terminate. Both buttons act through the model.
                __builder3.AddAttribute(277, "Footer", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<SxButton>(278);
                    __builder4.AddComponentParameter(279, "Appearance", ButtonAppearance.Subtle);
                    // Cancel closes the dialog through the same setter the dialog itself uses for
                    // VisibleChanged.
                    __builder4.AddComponentParameter(280, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetTerminateDialogOpen(false)));
                    __builder4.AddAttribute(281, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(282, "Cancel");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(283, "\n                        ");
                    __builder4.OpenComponent<SxButton>(284);
                    __builder4.AddComponentParameter(285, "Appearance", ButtonAppearance.Danger);
                    // Terminate calls model.TerminateSession with no argument, so which session
                    // ends depends on the state the model holds. The page does not close the
                    // dialog here.
                    __builder4.AddComponentParameter(286, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.TerminateSession));
                    __builder4.AddAttribute(287, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(288, "Terminate");
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(289, "\n\n                ");
                // Confirmation dialog for ending all sessions. It is bound to
                // TerminateAllDialogOpen the same way the single-session dialog is bound to its
                // flag.
                __builder3.OpenComponent<SxDialog>(290);
                __builder3.AddComponentParameter(291, "Visible", model.TerminateAllDialogOpen);
                __builder3.AddComponentParameter(292, "VisibleChanged", EventCallback.Factory.Create<bool>(this, model.SetTerminateAllDialogOpen));
                __builder3.AddComponentParameter(293, "Title", "Terminate All Sessions");
                __builder3.AddAttribute(294, "ChildContent", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<SxStack>(295);
                    __builder4.AddComponentParameter(296, "Orientation", StackOrientation.Vertical);
                    __builder4.AddComponentParameter(297, "Gap", ControlSize.Large);
                    __builder4.AddAttribute(298, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.OpenComponent<SxMessageBar>(299);
                        __builder5.AddComponentParameter(300, "Intent", MessageIntent.Error);
                        __builder5.AddAttribute(301, "ChildContent", (RenderFragment)((__builder6) =>
                        {
                            __builder6.OpenComponent<SxIcon>(302);
                            __builder6.AddComponentParameter(303, "Name", "triangle-exclamation");
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(304, "\n                                This will log out ALL users from ALL sessions immediately.\n                            ");
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(305, "\n                            ");
                        __builder5.OpenComponent<SxTypography>(306);
                        __builder5.AddComponentParameter(307, "Variant", TypographyVariant.Body1);
                        __builder5.AddAttribute(308, "ChildContent", (RenderFragment)((__builder6) =>
                        {
                            __builder6.AddMarkupContent(309, "\n                                Are you sure you want to terminate all ");
                            // Shows model.Sessions.Count, the full list rather than the filtered
                            // one. The prompt therefore reflects all loaded sessions even while a
                            // search narrows the grid.
                            __builder6.AddContent(310, model.Sessions.Count);
                            __builder6.AddMarkupContent(311, " active sessions?\n                            ");
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                // Footer mirroring the single-session dialog: Cancel clears the flag and the
                // danger button performs the action.
                __builder3.AddAttribute(312, "Footer", (RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<SxButton>(313);
                    __builder4.AddComponentParameter(314, "Appearance", ButtonAppearance.Subtle);
                    __builder4.AddComponentParameter(315, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetTerminateAllDialogOpen(false)));
                    __builder4.AddAttribute(316, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(317, "Cancel");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(318, "\n                        ");
                    __builder4.OpenComponent<SxButton>(319);
                    __builder4.AddComponentParameter(320, "Appearance", ButtonAppearance.Danger);
                    // The call that ends all sessions is wired only here, so reaching it takes two
                    // steps: the header button, then this confirmation.
                    __builder4.AddComponentParameter(321, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.TerminateAllSessions));
                    __builder4.AddAttribute(322, "ChildContent", (RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(323, "Terminate All");
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        // Second fragment given to the auth guard, alongside the model-backed child content above.
        __builder.AddAttribute(324, "UnauthorizedContent", (RenderFragment)((__builder2) =>
        {
            // Inserts the fragment returned by RenderUnauthorized. That method returns a new
            // delegate on each call, and it reads CurrentUser.IsAuthenticated whenever the
            // fragment renders.
            __builder2.AddContent(325, RenderUnauthorized());
        }
        ));
        __builder.CloseComponent();
    }
}
