/*
 * Renders the admin landing page entirely through RenderTreeBuilder calls rather than Razor
 * markup. A host component is given a key and a factory that builds an AdminOverviewPageModel
 * through dependency injection. An auth guard then chooses between the dashboard and an access
 * prompt, and both fragments close over the same model instance. The dashboard shows four linked
 * stat cards, an optional identity-mode switch, quick links and a fixed empty activity card. The
 * prompt shows one of four messages in a fixed order of precedence. Small static helpers wrap each
 * child component in its own sequence region, and each user action is forwarded to a model method
 * through an EventCallback created with this component as receiver.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Threading.Tasks;
using BrinoRex.Admin.AccessControl;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Blazor.Components.Identity.Setup;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using BrinoRex.Core.Identity;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// The root path, /admin and /admin/overview all map to this one page, so visiting the site root
/// lands on the admin overview.
/// </summary>
[Route("/")]
[Route("/admin")]
[Route("/admin/overview")]
public class AdminOverviewPage : LocalizedComponentBase
{
    /// <summary>
    /// Inline CSS built on theme custom properties, shared so icons, captions and prompt texts in
    /// different branches get identical colours and spacing.
    /// </summary>
    private const string BrandColorStyle = "color: var(--sx-colorBrandForeground1);";
    private const string SuccessColorStyle = "color: var(--sx-colorSuccessForeground1);";
    private const string NeutralColorStyle = "color: var(--sx-colorNeutralForeground3);";
    private const string SectionStyle = "width: 100%; margin-top: var(--sx-spacing-l);";
    private const string PromptTextStyle = "text-align: center; max-width: 25rem;";
    private const string ButtonIconStyle = "margin-right: var(--sx-spacing-xs);";

    /// <summary>
    /// Filled by property injection before the first render; the default! initializer only silences
    /// the nullable warning.
    /// </summary>
    [Inject]
    private ICurrentUser CurrentUser { get; set; } = default!;

    private bool IsDevelopment => false;

    /// <summary>
    /// ChildContent is typed as RenderFragment&lt;AdminOverviewPageModel&gt;, so the model the host
    /// supplies flows into every nested fragment as the same instance, and state changed from the
    /// dashboard or the prompt is read back by both on the next render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<AdminOverviewPageModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "admin-overview");
        // The factory is passed as a delegate rather than a built model, so a model is constructed
        // only when the host asks for it.
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, AdminOverviewPageModel>(CreateModel));
        builder.AddAttribute(3, "ChildContent", (RenderFragment<AdminOverviewPageModel>)(model => content =>
        {
            content.OpenComponent<SxAuthGuard>(0);
            content.AddComponentParameter(1, "Roles", AdminPageAuthorizationRoles.ConsoleAccess);
            content.AddComponentParameter(2, "RedirectToLogin", false);
            // The authorized and unauthorized fragments receive the same model, so the wizard
            // state and login actions they use act on one shared object.
            content.AddAttribute(3, "ChildContent", (RenderFragment)(authorized => RenderDashboard(authorized, model)));
            content.AddAttribute(4, "UnauthorizedContent", (RenderFragment)(unauthorized => RenderAccessPrompt(unauthorized, model)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// ActivatorUtilities resolves the model's constructor arguments from the given provider, so
    /// the model type does not have to be registered itself; a constructor argument the provider
    /// cannot supply makes CreateInstance throw.
    /// </summary>
    private AdminOverviewPageModel CreateModel(IServiceProvider services)
    {
        return ActivatorUtilities.CreateInstance<AdminOverviewPageModel>(services);
    }

    /// <summary>
    /// The wizard takes sequences 1–4 under 0, then the header and frame take 5 and 6, so the
    /// wizard is always part of the dashboard tree and only its IsOpen value changes between
    /// renders.
    /// </summary>
    private void RenderDashboard(RenderTreeBuilder builder, AdminOverviewPageModel model)
    {
        builder.OpenComponent<SxIdentitySetupWizard>(0);
        // IsOpen paired with IsOpenChanged follows Blazor's two-way binding convention: a change
        // reported by the wizard goes to model.SetWizardOpen, and the next render passes the
        // updated WizardOpen back in.
        builder.AddComponentParameter(1, "IsOpen", model.WizardOpen);
        builder.AddComponentParameter(2, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, new Action<bool>(model.SetWizardOpen)));
        // Completion hands the finished IdentityConfiguration to the model, while cancel only
        // closes the wizard.
        builder.AddComponentParameter(3, "OnComplete", EventCallback.Factory.Create<IdentityConfiguration>(this, new Action<IdentityConfiguration>(model.HandleSetupComplete)));
        builder.AddComponentParameter(4, "OnCancel", EventCallback.Factory.Create(this, new Action(model.CloseWizard)));
        builder.CloseComponent();

        RenderPageHeader(builder, 5);

        // The dashboard frame uses ControlSize.None, whereas the access prompt uses Large; in both
        // cases the one size drives the section gutter and the page-box padding.
        RenderPageFrame(builder, 6, ControlSize.None, frame =>
            RenderStack(frame, 0, StackOrientation.Vertical, ControlSize.Large, null, null,
                stack => RenderDashboardContent(stack, model)));
    }

    /// <summary>
    /// Sequence numbers 0–20 are unique across this method, including the conditional switch block
    /// (6–18), so when that block appears or disappears the diff does not misalign the two sections
    /// that follow it.
    /// </summary>
    private void RenderDashboardContent(RenderTreeBuilder builder, AdminOverviewPageModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "stats-grid");
        // Only the server and user cards take model.StatsLoading; the health and session cards
        // pass false because their values are constants or come from CurrentUser and have nothing
        // to wait for.
        RenderStatCard(builder, 2, "/admin/servers", "server", BrandColorStyle, model.StatsLoading,
            model.ServerCount, "Active Servers", "Registered servers", NeutralColorStyle);
        RenderStatCard(builder, 3, "/admin/users", "users", SuccessColorStyle, model.StatsLoading,
            model.TotalUsers, "Total Users",
            model.ActiveUsers > 0 ? $"{model.ActiveUsers} active" : "From current server", NeutralColorStyle);
        RenderStatCard(builder, 4, "/admin/health", "circle-check", SuccessColorStyle, false,
            "100%", "System Health", "All operational", SuccessColorStyle);
        // Counts only the current viewer: an authenticated user sees "1" and "You are online",
        // anyone else "0" and "No active session"; a null caption style leaves the caption
        // unstyled.
        RenderStatCard(builder, 5, "/admin/sessions", "clock", BrandColorStyle, false,
            CurrentUser.IsAuthenticated ? "1" : "0", "Active Sessions",
            CurrentUser.IsAuthenticated ? "You are online" : "No active session", null);
        builder.CloseElement();

        // The switch and wizard shortcut appear only for the two identity modes tested here; in
        // any other mode sequences 6–18 are left out of the tree.
        if (model.IdentityMode == IdentityMode.Demo || model.IdentityMode == IdentityMode.Keycloak)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "style", "display: flex; justify-content: flex-end; align-items: center; gap: var(--sx-spacing-s); width: 100%; margin-top: var(--sx-spacingVerticalM);");
            builder.OpenComponent<SxSwitch>(8);
            builder.AddComponentParameter(9, "Value", model.UseDemoMode);
            // ValueChanged wraps an async handler, so the toggle awaits
            // model.HandleDemoModeToggle, and IsDisabled follows IsSwitchingMode so the switch
            // cannot be flipped again while the model reports a switch in progress.
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<bool>(this, new Func<bool, Task>(model.HandleDemoModeToggle)));
            builder.AddComponentParameter(11, "Label", "Demo Mode");
            builder.AddComponentParameter(12, "IsDisabled", model.IsSwitchingMode);
            builder.CloseComponent();
            builder.OpenComponent<SxButton>(13);
            builder.AddComponentParameter(14, "Appearance", ButtonAppearance.Subtle);
            builder.AddComponentParameter(15, "Size", ControlSize.Small);
            // The MouseEventArgs callback is built from a parameterless Action, so the click
            // arguments are dropped and OpenWizard is called directly.
            builder.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(model.OpenWizard)));
            builder.AddComponentParameter(17, "Title", "Configure authentication");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(button => RenderIcon(button, 0, "gear", IconSize.Size16)));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Both lower sections share SectionStyle, so they span the full width with the same top
        // margin.
        RenderStack(builder, 19, StackOrientation.Vertical, ControlSize.Small, null, SectionStyle, section =>
        {
            RenderText(section, 0, TypographyVariant.Title3, "Quick Actions");
            section.OpenComponent<SxCommandBar>(1);
            section.AddComponentParameter(2, "LayoutMode", CommandBarLayoutMode.Wrap);
            section.AddComponentParameter(3, "WrapMinItemWidth", "140px");
            section.AddComponentParameter(4, "Appearance", ButtonAppearance.Outline);
            section.AddAttribute(5, "ChildContent", (RenderFragment)(commands =>
            {
                // Each item gets its own outer sequence, and because RenderCommandItem opens a
                // region, its inner sequences 0–3 can repeat across all seven items.
                RenderCommandItem(commands, 0, "users", "Manage Users", "/admin/users");
                RenderCommandItem(commands, 1, "shield-halved", "Manage Roles", "/admin/roles");
                RenderCommandItem(commands, 2, "users-rectangle", "Manage Groups", "/admin/groups");
                RenderCommandItem(commands, 3, "window-restore", "Manage Clients", "/admin/clients");
                RenderCommandItem(commands, 4, "address-card", "User Profiles", "/admin/profiles");
                RenderCommandItem(commands, 5, "clock-rotate-left", "Active Sessions", "/admin/sessions");
                RenderCommandItem(commands, 6, "server", "Manage Servers", "/admin/servers");
            }));
            section.CloseComponent();
        });

        RenderStack(builder, 20, StackOrientation.Vertical, ControlSize.Small, null, SectionStyle, section =>
        {
            RenderText(section, 0, TypographyVariant.Title3, "Recent Activity");
            section.OpenComponent<SxCard>(1);
            section.AddComponentParameter(2, "Flat", true);
            section.AddComponentParameter(3, "Style", "width: 100%;");
            // The activity card has no data behind it and always renders the same centred empty
            // state of icon, heading and note.
            section.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
                RenderStack(card, 0, StackOrientation.Vertical, ControlSize.Medium, HorizontalAlignment.Center,
                    "padding: var(--sx-spacingVerticalXXL) var(--sx-spacingHorizontalL);", empty =>
                    {
                        RenderIcon(empty, 0, "clock-rotate-left", IconSize.Size32, NeutralColorStyle);
                        RenderText(empty, 1, TypographyVariant.Body1, "No recent activity", NeutralColorStyle);
                        RenderText(empty, 2, TypographyVariant.Body2,
                            "Activity logging is not yet configured. User actions will appear here once enabled.",
                            "color: var(--sx-colorNeutralForeground4); text-align: center;");
                    })));
            section.CloseComponent();
        });
    }

    /// <summary>
    /// Mirrors the dashboard layout with the same header and frame helpers, but centres its content
    /// inside a Large frame.
    /// </summary>
    private void RenderAccessPrompt(RenderTreeBuilder builder, AdminOverviewPageModel model)
    {
        RenderPageHeader(builder, 0);

        RenderPageFrame(builder, 1, ControlSize.Large, frame =>
            RenderStack(frame, 0, StackOrientation.Vertical, ControlSize.Large, HorizontalAlignment.Center,
                "padding: var(--sx-spacingVerticalXXL) 0;", prompt => RenderAccessPromptContent(prompt, model)));
    }

    /// <summary>
    /// Checks run in precedence order and each branch returns early: setup prompt, then demo-admin
    /// prompt, then login for anonymous users, then access denied for a signed-in user without the
    /// roles. Each branch uses its own sequence range (0–11, 20–26, 30–34, 40–43), so a switch
    /// between branches replaces frames instead of patching unrelated ones.
    /// </summary>
    private void RenderAccessPromptContent(RenderTreeBuilder builder, AdminOverviewPageModel model)
    {
        if (model.ShouldShowIdentitySetupPrompt)
        {
            RenderIcon(builder, 0, "gear", IconSize.Size48, BrandColorStyle);
            RenderText(builder, 1, TypographyVariant.Title3, "Authentication Not Configured");
            RenderText(builder, 2, TypographyVariant.Body1,
                "No identity provider is configured. Set up authentication to enable admin access.", PromptTextStyle);
            // The primary action opens the model's wizard through a parameterless Action,
            // discarding the click arguments.
            builder.OpenComponent<SxButton>(3);
            builder.AddComponentParameter(4, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(model.OpenWizard)));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(button =>
            {
                RenderIcon(button, 0, "wand-magic-sparkles", IconSize.Size16, ButtonIconStyle);
                button.AddContent(1, "Configure Authentication");
            }));
            builder.CloseComponent();
            RenderText(builder, 7, TypographyVariant.Body2,
                "Or continue with the built-in demo administrator while you finish configuring authentication.",
                "color: var(--sx-colorNeutralForeground3); margin-top: var(--sx-spacing-m);");
            builder.OpenComponent<SxButton>(8);
            builder.AddComponentParameter(9, "Appearance", ButtonAppearance.Outline);
            // Both this branch and the demo prompt below call LoginAsDemoAdminAsync, so the demo
            // administrator is offered even while authentication is still unconfigured.
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(model.LoginAsDemoAdminAsync)));
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(button =>
            {
                RenderIcon(button, 0, "right-to-bracket", IconSize.Size16, ButtonIconStyle);
                button.AddContent(1, "Login as Admin");
            }));
            builder.CloseComponent();
            return;
        }

        // Reached only when no setup prompt applies; it offers just the demo login, with no wizard
        // button.
        if (model.ShouldShowDemoAdminLoginPrompt)
        {
            RenderIcon(builder, 20, "flask", IconSize.Size48, BrandColorStyle);
            RenderText(builder, 21, TypographyVariant.Title3, "Demo Mode");
            RenderText(builder, 22, TypographyVariant.Body1,
                "Running in demo mode. Log in to access the admin panel.", PromptTextStyle);
            builder.OpenComponent<SxButton>(23);
            builder.AddComponentParameter(24, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(model.LoginAsDemoAdminAsync)));
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Login as Admin")));
            builder.CloseComponent();
            return;
        }

        // Reached only when neither model prompt applies; an anonymous user gets the login button,
        // while a signed-in user falls through to the denied view below.
        if (!CurrentUser.IsAuthenticated)
        {
            RenderIcon(builder, 30, "shield-halved", IconSize.Size48, NeutralColorStyle);
            RenderText(builder, 31, TypographyVariant.Title3, "Login Required");
            RenderText(builder, 32, TypographyVariant.Body1,
                "You need administrator privileges to access this page. Please log in with an admin account.", PromptTextStyle);
            builder.OpenComponent<SxLoginButton>(33);
            builder.AddComponentParameter(34, "Text", "Login as Admin");
            builder.CloseComponent();
            return;
        }

        // At this point the user is authenticated but failed the guard's role check, so the view
        // lists who they are and which roles they hold.
        RenderIcon(builder, 40, "shield-halved", IconSize.Size48, NeutralColorStyle);
        RenderText(builder, 41, TypographyVariant.Title3, "Access Denied");
        RenderText(builder, 42, TypographyVariant.Body1,
            "You need administrator privileges to access this page.", PromptTextStyle);
        RenderStack(builder, 43, StackOrientation.Vertical, ControlSize.Small, HorizontalAlignment.Center, null, details =>
        {
            // A null DisplayName interpolates as an empty string, leaving only the label text.
            RenderText(details, 0, TypographyVariant.Body2, $"Currently logged in as: {CurrentUser.DisplayName}");
            RenderStack(details, 1, StackOrientation.Horizontal, ControlSize.Small, null, null, roles =>
            {
                RenderText(roles, 0, TypographyVariant.Body2, "Your roles:");
                // Every badge reuses sequences 1–3 inside the loop, which the diff matches by
                // position; the foreach variable is scoped per iteration, so each badge fragment
                // captures its own role. With no roles, only the "Your roles:" label is shown.
                foreach (string role in CurrentUser.Roles)
                {
                    roles.OpenComponent<SxBadge>(1);
                    roles.AddComponentParameter(2, "Appearance", BadgeAppearance.Tint);
                    roles.AddAttribute(3, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, role)));
                    roles.CloseComponent();
                }
            });

            // Only in Demo mode is a signed-in user without the needed roles offered the demo
            // administrator login from this view.
            if (model.IdentityMode == IdentityMode.Demo)
            {
                RenderText(details, 2, TypographyVariant.Body2,
                    "In Demo mode, try logging in as \"Admin\" user.", "margin-top: var(--sx-spacing-m);");
                details.OpenComponent<SxButton>(3);
                details.AddComponentParameter(4, "Appearance", ButtonAppearance.Primary);
                details.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(model.LoginAsDemoAdminAsync)));
                details.AddAttribute(6, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Login as Admin")));
                details.CloseComponent();
            }

            // The null check on DetectionResult runs first, so Services is read only when a result
            // exists; the notice then shows when there is no result yet or the reported identity
            // service state is anything but Running.
            if (IsDevelopment && (model.DetectionResult == null || model.DetectionResult.Services.Keycloak != ServiceState.Running))
            {
                RenderDeveloperNotice(details, 7, model);
            }
        });
    }

    /// <summary>
    /// The caller supplies the outer sequence because the notice sits inside another region's
    /// numbering (7 within the details stack).
    /// </summary>
    private void RenderDeveloperNotice(RenderTreeBuilder builder, int sequence, AdminOverviewPageModel model)
    {
        RenderStack(builder, sequence, StackOrientation.Vertical, ControlSize.Medium, null,
            "margin-top: var(--sx-spacingVerticalXL); padding: var(--sx-spacing-l); border: 1px dashed var(--sx-colorWarningForeground1); border-radius: var(--sx-borderRadiusMedium);",
            notice =>
            {
                // The heading uses a custom fragment rather than RenderText so the warning icon
                // and text share one typography element.
                RenderTypography(notice, 0, TypographyVariant.Body2, "color: var(--sx-colorWarningForeground1);", heading =>
                {
                    RenderIcon(heading, 0, "triangle-exclamation");
                    heading.AddContent(1, " Developer Mode");
                });
                RenderText(notice, 1, TypographyVariant.Body2,
                    "You are running in a development environment. It appears your local identity infrastructure (e.g., Keycloak) is not running.");
                RenderStack(notice, 2, StackOrientation.Horizontal, null, HorizontalAlignment.Center,
                    "width: 100%; justify-content: center;", actions =>
                    {
                        actions.OpenComponent<SxButton>(0);
                        actions.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
                        // The handler is async via Func<Task>, and Loading follows
                        // model.StartingIdentity, so the button shows its loading text while the
                        // model reports a start in progress.
                        actions.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(model.StartLocalIdentityAsync)));
                        actions.AddComponentParameter(3, "Loading", model.StartingIdentity);
                        actions.AddComponentParameter(4, "LoadingText", "Starting Docker Containers...");
                        actions.AddComponentParameter(5, "IconStart", "play");
                        actions.AddAttribute(6, "ChildContent", (RenderFragment)(button => button.AddContent(0, "Start Local Identity Infrastructure")));
                        actions.CloseComponent();
                    });

                // Any non-null value, including an empty string, shows the error bar; null hides
                // it.
                if (model.IdentityStartError != null)
                {
                    notice.OpenComponent<SxMessageBar>(3);
                    notice.AddComponentParameter(4, "Intent", MessageIntent.Error);
                    notice.AddComponentParameter(5, "Style", "margin-top: var(--sx-spacing-s);");
                    notice.AddAttribute(6, "ChildContent", (RenderFragment)(message => message.AddContent(0, model.IdentityStartError)));
                    notice.CloseComponent();
                }
            });
    }

    /// <summary>
    /// Shared by the dashboard and the prompt so both show the same header; the region lets callers
    /// place it at different outer sequences (5 and 0) while the inner numbering stays fixed.
    /// </summary>
    private void RenderPageHeader(RenderTreeBuilder builder, int sequence)
    {
        string title = L["Admin.Overview.Title"];
        string description = L["Admin.Overview.Subtitle"];

        builder.OpenRegion(sequence);
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "Description", description);
        builder.AddComponentParameter(3, "Icon", "gauge-high");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static, so it captures no instance state; the caller's childContent goes straight into the
    /// inner page box, and size sets both the section gutter and the box padding.
    /// </summary>
    private static void RenderPageFrame(RenderTreeBuilder builder, int sequence, ControlSize size, RenderFragment childContent)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxSection>(0);
        builder.AddComponentParameter(1, "GutterSize", size);
        builder.AddComponentParameter(2, "Fill", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxPageBox>(0);
            section.AddComponentParameter(1, "Fill", true);
            section.AddComponentParameter(2, "PaddingSize", size);
            section.AddAttribute(3, "ChildContent", childContent);
            section.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// value is object so int counts and preformatted strings such as "100%" or "1" fit the same
    /// slot; the anchor wraps the whole card, so clicking anywhere on it navigates to href.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string href, string icon, string iconStyle,
        bool loading, object? value, string label, string caption, string? captionStyle)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "href", href);
        builder.AddAttribute(2, "class", "stats-card-link");
        builder.OpenComponent<SxCard>(3);
        builder.AddComponentParameter(4, "Flat", true);
        builder.AddComponentParameter(5, "Hoverable", true);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(card =>
            RenderStack(card, 0, StackOrientation.Vertical, ControlSize.XSmall, null, null, stack =>
            {
                RenderIcon(stack, 0, icon, IconSize.Size24, iconStyle);
                // The loading and loaded states use different sequences (1–2 versus 3), so
                // switching from ring to number swaps components instead of reusing one frame for
                // both.
                if (loading)
                {
                    stack.OpenComponent<SxProgressRing>(1);
                    stack.AddComponentParameter(2, "Size", ControlSize.Small);
                    stack.CloseComponent();
                }
                else
                {
                    RenderTypography(stack, 3, TypographyVariant.Title1, null, number => number.AddContent(0, value));
                }
                RenderText(stack, 4, TypographyVariant.Body2, label);
                RenderText(stack, 5, TypographyVariant.Caption1, caption, captionStyle);
            })));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderCommandItem(RenderTreeBuilder builder, int sequence, string icon, string label, string href)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxCommandItem>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Label", label);
        builder.AddComponentParameter(3, "Href", href);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Optional parameters are added only when supplied, so SxStack keeps its own defaults for an
    /// omitted gap, alignment or style; the skipped sequence numbers leave gaps, which the diff
    /// accepts because sequences need only stay in order.
    /// </summary>
    private static void RenderStack(RenderTreeBuilder builder, int sequence, StackOrientation orientation, ControlSize? gap,
        HorizontalAlignment? alignment, string? style, RenderFragment childContent)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", orientation);
        if (gap.HasValue)
        {
            builder.AddComponentParameter(2, "Gap", gap.Value);
        }
        if (alignment.HasValue)
        {
            builder.AddComponentParameter(3, "HorizontalAlignment", alignment.Value);
        }
        if (style != null)
        {
            builder.AddComponentParameter(4, "Style", style);
        }
        builder.AddAttribute(5, "ChildContent", childContent);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Size and style are optional here for the same reason as in RenderStack: leaving them out
    /// keeps the icon component's own defaults.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, IconSize? size = null, string? style = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        if (size.HasValue)
        {
            builder.AddComponentParameter(2, "Size", size.Value);
        }
        if (style != null)
        {
            builder.AddComponentParameter(3, "Style", style);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wraps a plain string in a typography fragment so callers need not build the lambda; the
    /// style default of null leaves the variant's own styling.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, TypographyVariant variant, string? text, string? style = null)
    {
        RenderTypography(builder, sequence, variant, style, content => content.AddContent(0, text));
    }

    /// <summary>
    /// Shared by RenderText and callers needing richer content, such as the stat number or the
    /// warning heading; the style is added only when non-null.
    /// </summary>
    private static void RenderTypography(RenderTreeBuilder builder, int sequence, TypographyVariant variant, string? style, RenderFragment childContent)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        if (style != null)
        {
            builder.AddComponentParameter(2, "Style", style);
        }
        builder.AddAttribute(3, "ChildContent", childContent);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
