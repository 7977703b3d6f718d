/*
 * Renders the admin roles page at /admin/roles by building its render tree by hand instead of from
 * markup. An auth guard chooses between two views: an authorized dashboard and an access-denied
 * panel. The dashboard gets its page model from a model host under the key "admin-roles" and shows
 * a header, a server selector, four statistic cards and a connected role list. The selector shows
 * and updates the private _selectedServer field. The role list is instead keyed on the shared
 * context service's current server id. The denied panel offers a login button to anonymous users
 * and shows name and roles to signed-in ones.
 */
using System;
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

[Route("/admin/roles")]
public class AdminRolesPage : LocalizedComponentBase
{
    /// <summary>
    /// Server shown in the selector. It is seeded once from the context service and from then on
    /// changed only by the selector's ValueChanged callback.
    /// </summary>
    private AdminServer? _selectedServer;

    [Inject]
    private AdminContextService ContextService { get; set; } = default!;

    [Inject]
    private ICurrentUser CurrentUser { get; set; } = default!;

    protected override void OnInitialized()
    {
        // OnInitialized runs once per component instance, so any later change to
        // ContextService.CurrentServer is not copied into this field.
        _selectedServer = ContextService.CurrentServer;
    }

    /// <summary>
    /// ActivatorUtilities fills the constructor arguments from the provider passed in, so the model
    /// type does not have to be registered itself. The model host calls this with its own provider.
    /// </summary>
    private AdminRolesPageModel CreateModel(IServiceProvider services)
        => ActivatorUtilities.CreateInstance<AdminRolesPageModel>(services);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals rather than computed values, so the render-tree diff
        // can match each frame to the same frame on the next render.
        builder.OpenComponent<SxAuthGuard>(0);
        builder.AddComponentParameter(1, "RedirectToLogin", false);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderAuthorized);
        // RenderUnauthorized is called here and returns a fragment, while ChildContent receives
        // the RenderAuthorized method group; the guard decides which of the two delegates it
        // invokes.
        builder.AddComponentParameter(3, "UnauthorizedContent", RenderUnauthorized());
        builder.CloseComponent();
    }

    private void RenderAuthorized(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<AdminRolesPageModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "admin-roles");
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, AdminRolesPageModel>(CreateModel));
        // A curried fragment: the host passes in the model it holds and gets back a fragment that
        // draws the page content for that model.
        builder.AddComponentParameter(3, "ChildContent",
            (RenderFragment<AdminRolesPageModel>)(model => content => RenderModelContent(content, model)));
        builder.CloseComponent();
    }

    private void RenderModelContent(RenderTreeBuilder builder, AdminRolesPageModel model)
    {
        // The header helper wraps its output in a region at sequence 0, so its inner numbers
        // starting at 0 cannot clash with the section frames 1 to 4 that follow.
        RenderPageHeader(builder, 0);

        builder.OpenComponent<SxSection>(1);
        builder.AddComponentParameter(2, "GutterSize", ControlSize.None);
        builder.AddComponentParameter(3, "Fill", true);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxPageBox>(0);
            section.AddComponentParameter(1, "Fill", true);
            section.AddComponentParameter(2, "PaddingSize", ControlSize.None);
            section.AddComponentParameter(3, "ChildContent", (RenderFragment)(box =>
            {
                box.OpenComponent<SxStack>(0);
                box.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                box.AddComponentParameter(2, "Gap", ControlSize.Medium);
                box.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack => RenderDashboard(stack, model)));
                box.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDashboard(RenderTreeBuilder builder, AdminRolesPageModel model)
    {
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Flat", true);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderServerSelector);
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stats-grid");
        // Each card gets its own outer sequence (5 to 8) and wraps itself in a region, so their
        // identical inner numbering stays separate. The selector lambdas are not read here; each
        // value is read only when that card's fragment renders.
        RenderStatCard(builder, 5, "shield-halved", model, m => m.TotalRoles, "Total Roles");
        RenderStatCard(builder, 6, "lock", model, m => m.SystemRoles, "System Roles");
        RenderStatCard(builder, 7, "layer-group", model, m => m.CompositeRoles, "Composite Roles");
        RenderStatCard(builder, 8, "user-shield", model, m => m.CustomRoles, "Custom Roles");
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "role-list-container");
        builder.OpenComponent<SxCard>(11);
        builder.AddComponentParameter(12, "Flat", true);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxAdminRoleListConnected>(0);
            card.AddComponentParameter(1, "HeaderText", "Realm Roles");
            // When the id differs from the previous render, Blazor disposes the old list and
            // builds a new one instead of reusing it with new parameters. With no current server
            // the key is null.
            card.SetKey(ContextService.CurrentServer?.Id);
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderServerSelector(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<SxIcon>(0);
            stack.AddComponentParameter(1, "Name", "server");
            stack.CloseComponent();

            // The caption takes sequence 2, between the icon frames 0 and 1 and the selector
            // frames 3 to 6.
            RenderText(stack, 2, TypographyVariant.Body, "Identity Server:");

            stack.OpenComponent<SxAdminServerSelector>(3);
            stack.AddComponentParameter(4, "Width", "300px");
            stack.AddComponentParameter(5, "Value", _selectedServer);
            stack.AddComponentParameter(6, "ValueChanged",
                EventCallback.Factory.Create<AdminServer>(this, value => _selectedServer = value));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void RenderStatCard(
        RenderTreeBuilder builder,
        int sequence,
        string icon,
        AdminRolesPageModel model,
        Func<AdminRolesPageModel, object?> valueSelector,
        string label)
    {
        // The region scopes the card's inner sequence numbers, so calling this helper several
        // times with different outer sequences gives no duplicate frame ids.
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxCard>(0);
        builder.AddComponentParameter(1, "Flat", true);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<SxStack>(0);
            card.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
            card.AddComponentParameter(2, "Gap", ControlSize.Tiny);
            card.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxIcon>(0);
                stack.AddComponentParameter(1, "Name", icon);
                stack.AddComponentParameter(2, "Size", IconSize.Large);
                stack.AddComponentParameter(3, "Style", "color: var(--sx-colorBrandForeground1);");
                stack.CloseComponent();

                // The spinner (4 and 5) and the value (6 to 8) use different sequence numbers, so
                // when loading ends the diff swaps the component rather than trying to turn one
                // into the other.
                if (model.StatsLoading)
                {
                    stack.OpenComponent<SxProgressRing>(4);
                    stack.AddComponentParameter(5, "Size", ControlSize.Small);
                    stack.CloseComponent();
                }
                else
                {
                    stack.OpenComponent<SxTypography>(6);
                    stack.AddComponentParameter(7, "Variant", TypographyVariant.Heading1);
                    stack.AddComponentParameter(8, "ChildContent",
                        (RenderFragment)(content => content.AddContent(0, valueSelector(model))));
                    stack.CloseComponent();
                }

                // Sequence 9 lies past both branches, so the label frame keeps the same identity
                // whether or not the stats are loading.
                RenderText(stack, 9, TypographyVariant.Caption, label);
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderPageHeader(RenderTreeBuilder builder, int sequence)
    {
        // L is looked up on every render, so the header always shows text for the culture active
        // at that moment.
        string title = L["Admin.Roles.Title"];
        string description = L["Admin.Roles.Subtitle"];

        builder.OpenRegion(sequence);
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, "Title", title);
        builder.AddComponentParameter(2, "Description", description);
        builder.AddComponentParameter(3, "Icon", "user-shield");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderText(RenderTreeBuilder builder, int sequence, TypographyVariant variant, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each call returns a new delegate. BuildRenderTree calls this once per render, and the guard
    /// receives the result as its UnauthorizedContent.
    /// </summary>
    private RenderFragment RenderUnauthorized() => builder =>
    {
        RenderPageHeader(builder, 0);

        builder.OpenComponent<SxSection>(1);
        builder.AddComponentParameter(2, "GutterSize", ControlSize.Medium);
        builder.AddComponentParameter(3, "Fill", true);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxPageBox>(0);
            section.AddComponentParameter(1, "Fill", true);
            section.AddComponentParameter(2, "PaddingSize", ControlSize.Medium);
            section.AddComponentParameter(3, "ChildContent", (RenderFragment)(box =>
            {
                box.OpenComponent<SxStack>(0);
                box.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                box.AddComponentParameter(2, "Gap", ControlSize.Medium);
                box.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Center);
                box.AddComponentParameter(4, "Style", "padding: var(--sx-spacing-xxl) 0;");
                box.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderAccessDenied);
                box.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private void RenderAccessDenied(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxIcon>(0);
        builder.AddComponentParameter(1, "Name", "shield-halved");
        builder.AddComponentParameter(2, "Style", "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
        builder.CloseComponent();

        // RenderText opens its own region at 3, just after the icon frames 0 to 2.
        RenderText(builder, 3, TypographyVariant.Heading3, "Access Denied");

        builder.OpenComponent<SxTypography>(4);
        builder.AddComponentParameter(5, "Variant", TypographyVariant.Subtitle1);
        builder.AddComponentParameter(6, "Style", "text-align: center; max-width: 400px;");
        builder.AddComponentParameter(7, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, "You need administrator privileges to manage roles.")));
        builder.CloseComponent();

        // An anonymous user sees only a login button. The return skips the user-info block, whose
        // sequences 10 to 14 are therefore absent.
        if (!CurrentUser.IsAuthenticated)
        {
            builder.OpenComponent<SxLoginButton>(8);
            builder.AddComponentParameter(9, "Text", "Login as Admin");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<SxStack>(10);
        builder.AddComponentParameter(11, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(12, "Gap", ControlSize.ExtraSmall);
        builder.AddComponentParameter(13, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(userInfo =>
        {
            userInfo.OpenComponent<SxTypography>(0);
            userInfo.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
            userInfo.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, "Currently logged in as: ");
                // The display name goes in its own text frame after the fixed prefix, so only that
                // frame changes when the name differs.
                content.AddContent(1, CurrentUser.DisplayName);
            }));
            userInfo.CloseComponent();

            userInfo.OpenComponent<SxStack>(3);
            userInfo.AddComponentParameter(4, "Orientation", StackOrientation.Horizontal);
            userInfo.AddComponentParameter(5, "Gap", ControlSize.ExtraSmall);
            userInfo.AddComponentParameter(6, "ChildContent", (RenderFragment)(roles =>
            {
                RenderText(roles, 0, TypographyVariant.Caption, "Your roles:");

                // Every badge reuses sequences 1 to 3, as usual for loops, and has no key, so
                // badges are matched by position between renders. An empty role list leaves only
                // the "Your roles:" caption.
                foreach (var role in CurrentUser.Roles)
                {
                    roles.OpenComponent<SxBadge>(1);
                    roles.AddComponentParameter(2, "Appearance", BadgeAppearance.Outline);
                    // role is a new variable on each iteration, so each badge's lambda captures
                    // its own role and not the last one.
                    roles.AddComponentParameter(3, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, role)));
                    roles.CloseComponent();
                }
            }));
            userInfo.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
