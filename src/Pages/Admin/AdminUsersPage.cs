/*
 * Renders the admin user management page by building its render tree directly with
 * RenderTreeBuilder. An auth guard picks between two views. The authorized view is wrapped in a
 * model host keyed "admin-users", which creates an AdminUsersPageModel through dependency
 * injection. That model is passed down to the stat cards, alongside a server selector and a paged
 * user list. The selected server is seeded from the admin context service in OnInitialized and
 * afterwards changes only through the selector's callback. The access-denied view offers a login
 * button to anonymous visitors, or shows the signed-in user's name and roles.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Admin users management page.
/// </summary>
[Route("/admin/users")]
public class AdminUsersPage : LocalizedComponentBase
{
    /// <summary>
    /// Read only in OnInitialized, to seed the selected server.
    /// </summary>
    [Inject]
    private AdminContextService ContextService { get; set; } = default!;

    /// <summary>
    /// Used only by the access-denied view, to decide between a login button and showing the
    /// current identity.
    /// </summary>
    [Inject]
    private ICurrentUser CurrentUser { get; set; } = default!;

    /// <summary>
    /// Null until OnInitialized runs, then replaced on each selector change; in this page it is
    /// handed only to the server selector.
    /// </summary>
    private AdminServer? _selectedServer;

    /// <summary>
    /// The guard receives two contents: ChildContent is the RenderAuthorized method group, while
    /// UnauthorizedContent is built by calling RenderUnauthorized on each render. RedirectToLogin
    /// is false, so what unauthorized visitors see comes from UnauthorizedContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxAuthGuard>(0);
        builder.AddComponentParameter(1, "RedirectToLogin", false);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderAuthorized);
        builder.AddAttribute(3, "UnauthorizedContent", RenderUnauthorized());
        builder.CloseComponent();
    }

    /// <summary>
    /// The host gets a fixed key and a factory, and its ChildContent is a RenderFragment&lt;T&gt;.
    /// The model it supplies is threaded through RenderContent and RenderBody, so every stat card
    /// reads the same instance.
    /// </summary>
    private void RenderAuthorized(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<AdminUsersPageModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "admin-users");
        // The factory only wraps CreateModel; when and how often it is invoked is up to
        // SxModelHost.
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, AdminUsersPageModel>(CreateModel));
        // Curried lambda: given the model, it returns a fragment whose closure captures that model
        // for all nested fragments.
        builder.AddAttribute(3, "ChildContent",
            (RenderFragment<AdminUsersPageModel>)(model => content => RenderContent(content, model)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The header is followed by a section with no gutter, a box with no padding and a vertical
    /// stack with a large gap. Sequence numbers restart at 0 inside each lambda because every
    /// nested fragment writes through its own builder call.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder, AdminUsersPageModel model)
    {
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, "Title", L["Admin.Users.Title"]);
        builder.AddComponentParameter(2, "Description", L["Admin.Users.Subtitle"]);
        builder.AddComponentParameter(3, "Icon", "users");
        builder.CloseComponent();

        builder.OpenComponent<SxSection>(4);
        builder.AddComponentParameter(5, "GutterSize", ControlSize.None);
        builder.AddComponentParameter(6, "Fill", true);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxPageBox>(0);
            section.AddComponentParameter(1, "Fill", true);
            section.AddComponentParameter(2, "PaddingSize", ControlSize.None);
            section.AddAttribute(3, "ChildContent", (RenderFragment)(box =>
            {
                box.OpenComponent<SxStack>(0);
                box.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                box.AddComponentParameter(2, "Gap", ControlSize.Large);
                box.AddAttribute(3, "ChildContent", (RenderFragment)(body => RenderBody(body, model)));
                box.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits three blocks in order: the server selector card, the stats grid and the user list
    /// card.
    /// </summary>
    private void RenderBody(RenderTreeBuilder builder, AdminUsersPageModel model)
    {
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Flat", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxStack>(0);
            card.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
            card.AddComponentParameter(2, "Gap", ControlSize.Medium);
            card.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
            card.AddAttribute(4, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<SxIcon>(0);
                row.AddComponentParameter(1, "Name", "server");
                row.CloseComponent();

                row.OpenComponent<SxTypography>(2);
                row.AddComponentParameter(3, "Variant", TypographyVariant.Body2);
                row.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Identity Server:")));
                row.CloseComponent();

                // Value plus ValueChanged form a manual two-way binding. The callback stores the
                // chosen server in _selectedServer, and on the next render that value is passed
                // back in as Value.
                row.OpenComponent<SxAdminServerSelector>(5);
                row.AddComponentParameter(6, "Width", "300px");
                row.AddComponentParameter(7, "Value", _selectedServer);
                row.AddComponentParameter(8, "ValueChanged",
                    EventCallback.Factory.Create<AdminServer>(this, value => _selectedServer = value));
                row.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();

        // Sequence numbers continue from 3 after the card's 0–2 in the same builder. Each stat
        // card then takes its own region number (5–8), which lets its internal numbering restart
        // at 0.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stats-grid");
        // Values are passed as Func<object>, so they are read only when the card's innermost
        // fragment renders. For example, Total Users reads model.TotalUsers at that moment, and
        // the int is boxed.
        RenderStatCard(builder, 5, model, "users", "color: var(--sx-colorBrandForeground1);", () => model.TotalUsers, "Total Users");
        RenderStatCard(builder, 6, model, "user-check", "color: var(--sx-colorSuccessForeground1);", () => model.ActiveUsers, "Active Users");
        RenderStatCard(builder, 7, model, "shield-halved", "color: var(--sx-colorPaletteDarkOrangeForeground1);", () => model.AdminUsers, "Admins");
        RenderStatCard(builder, 8, model, "user-xmark", "color: var(--sx-colorPaletteRedForeground1);", () => model.DisabledUsers, "Disabled");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "user-list-container");
        builder.OpenComponent<SxCard>(11);
        builder.AddComponentParameter(12, "Flat", true);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxAdminUserListConnected>(0);
            // The user list gets a fixed page size of 20 and no other parameters from this page.
            card.AddComponentParameter(1, "PageSize", 20);
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Static helper that depends only on its arguments. The caller's region number isolates the
    /// helper's fixed sequence numbers, so the four calls with identical internal numbers do not
    /// collide with each other or with the caller's frames.
    /// </summary>
    private static void RenderStatCard(
        RenderTreeBuilder builder,
        int region,
        AdminUsersPageModel model,
        string icon,
        string iconStyle,
        Func<object> value,
        string label)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Flat", true);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxStack>(0);
            card.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
            card.AddComponentParameter(2, "Gap", ControlSize.ExtraSmall);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxIcon>(0);
                stack.AddComponentParameter(1, "Name", icon);
                stack.AddComponentParameter(2, "Size", IconSize.ExtraLarge);
                stack.AddComponentParameter(3, "Style", iconStyle);
                stack.CloseComponent();

                // While StatsLoading is true, a small progress ring replaces the number; the icon
                // and caption render in both states. The branches use different sequence numbers
                // (4–5 versus 6–8), so the diff treats them as different frames.
                if (model.StatsLoading)
                {
                    stack.OpenComponent<SxProgressRing>(4);
                    stack.AddComponentParameter(5, "Size", ControlSize.Small);
                    stack.CloseComponent();
                }
                else
                {
                    stack.OpenComponent<SxTypography>(6);
                    stack.AddComponentParameter(7, "Variant", TypographyVariant.H1);
                    // value() is invoked here, inside the typography content, rather than when
                    // RenderStatCard is called.
                    stack.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, value())));
                    stack.CloseComponent();
                }

                stack.OpenComponent<SxTypography>(9);
                stack.AddComponentParameter(10, "Variant", TypographyVariant.Caption);
                stack.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
                stack.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a new fragment on each call. It repeats the authorized header, but with Large gutter
    /// and padding and a centered stack with extra vertical padding around the access-denied
    /// content.
    /// </summary>
    private RenderFragment RenderUnauthorized()
    {
        return builder =>
        {
            builder.OpenComponent<SxPageHeader>(0);
            builder.AddComponentParameter(1, "Title", L["Admin.Users.Title"]);
            builder.AddComponentParameter(2, "Description", L["Admin.Users.Subtitle"]);
            builder.AddComponentParameter(3, "Icon", "users");
            builder.CloseComponent();

            builder.OpenComponent<SxSection>(4);
            builder.AddComponentParameter(5, "GutterSize", ControlSize.Large);
            builder.AddComponentParameter(6, "Fill", true);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<SxPageBox>(0);
                section.AddComponentParameter(1, "Fill", true);
                section.AddComponentParameter(2, "PaddingSize", ControlSize.Large);
                section.AddAttribute(3, "ChildContent", (RenderFragment)(box =>
                {
                    box.OpenComponent<SxStack>(0);
                    box.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                    box.AddComponentParameter(2, "Gap", ControlSize.Large);
                    box.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Center);
                    box.AddComponentParameter(4, "Style", "padding: var(--sx-spacing-xxl) 0;");
                    box.AddAttribute(5, "ChildContent", (RenderFragment)RenderAccessDenied);
                    box.CloseComponent();
                }));
                section.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Draws a large icon, an "Access Denied" heading and an explanatory message, then branches on
    /// authentication.
    /// </summary>
    private void RenderAccessDenied(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxIcon>(0);
        builder.AddComponentParameter(1, "Name", "users");
        builder.AddComponentParameter(2, "Style", "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(3);
        builder.AddComponentParameter(4, "Variant", TypographyVariant.H3);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Access Denied")));
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(6);
        builder.AddComponentParameter(7, "Variant", TypographyVariant.Body1);
        builder.AddComponentParameter(8, "Style", "text-align: center; max-width: 400px;");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(0,
            "You need administrator privileges to access user management. Please log in with an admin account.")));
        builder.CloseComponent();

        // Anonymous visitors get a login button. An authenticated user who still lands here sees
        // their display name and roles instead. The two branches use distinct sequence ranges
        // (10–11 and 12–16).
        if (!CurrentUser.IsAuthenticated)
        {
            builder.OpenComponent<SxLoginButton>(10);
            builder.AddComponentParameter(11, "Text", "Login as Admin");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxStack>(12);
            builder.AddComponentParameter(13, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(14, "Gap", ControlSize.Small);
            builder.AddComponentParameter(15, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxTypography>(0);
                stack.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
                stack.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
                {
                    // The label and the display name are separate content frames within the same
                    // text fragment.
                    text.AddContent(0, "Currently logged in as: ");
                    text.AddContent(1, CurrentUser.DisplayName);
                }));
                stack.CloseComponent();

                stack.OpenComponent<SxStack>(3);
                stack.AddComponentParameter(4, "Orientation", StackOrientation.Horizontal);
                stack.AddComponentParameter(5, "Gap", ControlSize.Small);
                stack.AddAttribute(6, "ChildContent", (RenderFragment)(roles =>
                {
                    roles.OpenComponent<SxTypography>(0);
                    roles.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
                    roles.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Your roles:")));
                    roles.CloseComponent();

                    // One outline badge is added per role. Inside the loop every badge reuses
                    // sequence numbers 3–5 with no key, so the diff matches badges by position.
                    // With no roles, only the "Your roles:" caption appears.
                    foreach (var role in CurrentUser.Roles)
                    {
                        roles.OpenComponent<SxBadge>(3);
                        roles.AddComponentParameter(4, "Appearance", BadgeAppearance.Outline);
                        roles.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, role)));
                        roles.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs once per component instance before the first render. Later changes to
    /// ContextService.CurrentServer are not copied into the field; only the selector callback
    /// changes it after this point.
    /// </summary>
    protected override void OnInitialized()
    {
        _selectedServer = ContextService.CurrentServer;
    }

    /// <summary>
    /// ActivatorUtilities.CreateInstance builds the model from whatever provider the host passes
    /// in, resolving the model's constructor arguments from that provider. The model type itself
    /// therefore does not need its own registration.
    /// </summary>
    private AdminUsersPageModel CreateModel(IServiceProvider services)
    {
        return ActivatorUtilities.CreateInstance<AdminUsersPageModel>(services);
    }
}
