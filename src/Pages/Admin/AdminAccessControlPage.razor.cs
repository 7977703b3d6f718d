/*
 * Renders the navigation row for the admin access-control page. The row holds eight small link
 * buttons, one for each view, and each button points at its own /admin/access-control route. The
 * button whose view string matches the model's CurrentView uses the Neutral appearance, and the
 * others use Subtle. All those routes lead to this same component, so it listens to
 * NavigationManager.LocationChanged from initialization until disposal and re-renders on each
 * move.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// Builds the page model through ActivatorUtilities, so its constructor dependencies are
    /// resolved from the given service provider rather than passed in by hand.
    /// </summary>
    private AdminAccessControlPageModel CreateModel(IServiceProvider services) =>
        ActivatorUtilities.CreateInstance<AdminAccessControlPageModel>(services);

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>The routes share this page, so a move between its views draws the new view.</summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        Navigation.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// InvokeAsync puts the re-render on the component's dispatcher, because LocationChanged is
    /// raised by the navigation manager and not by this component's own event handling.
    /// </summary>
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs args) => InvokeAsync(StateHasChanged);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing here stops the longer-lived NavigationManager from holding on to this
            // component and re-rendering it after disposal.
            Navigation.LocationChanged -= OnLocationChanged;
        }

        base.Dispose(disposing);
    }

    private RenderFragment AccessControlViewNav(AdminAccessControlPageModel model) =>
        (RenderTreeBuilder __builder) =>
        {
            // Each sequence number is fixed to its source position so Blazor's diff can match
            // every button across renders; adding a view means renumbering the entries after it.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "admin-access-control__view-nav");
            __builder.AddAttribute(2, CssScope);
            __builder.AddContent(3, ViewNavButton(model, AdminAccessControlPageModel.OverviewView, "/admin/access-control", "chart-simple", L["Nav.Overview"]));
            __builder.AddMarkupContent(4, "\n            ");
            __builder.AddContent(5, ViewNavButton(model, AdminAccessControlPageModel.PeopleView, "/admin/access-control/people", "users", L["Admin.AccessControl.People"]));
            __builder.AddMarkupContent(6, "\n            ");
            __builder.AddContent(7, ViewNavButton(model, AdminAccessControlPageModel.GroupsView, "/admin/access-control/groups", "users-rectangle", L["Admin.AccessControl.Groups"]));
            __builder.AddMarkupContent(8, "\n            ");
            __builder.AddContent(9, ViewNavButton(model, AdminAccessControlPageModel.RolesView, "/admin/access-control/roles", "user-shield", L["Admin.AccessControl.Roles"]));
            __builder.AddMarkupContent(10, "\n            ");
            __builder.AddContent(11, ViewNavButton(model, AdminAccessControlPageModel.FeaturesView, "/admin/access-control/features", "sitemap", L["Admin.AccessControl.FeatureAccess"]));
            __builder.AddMarkupContent(12, "\n            ");
            __builder.AddContent(13, ViewNavButton(model, AdminAccessControlPageModel.AppAccessView, "/admin/access-control/app-access", "briefcase", L["Admin.AccessControl.AppAccess"]));
            __builder.AddMarkupContent(14, "\n            ");
            __builder.AddContent(15, ViewNavButton(model, AdminAccessControlPageModel.InvitationsView, "/admin/access-control/invitations", "envelope-open-text", L["Admin.AccessControl.Invitations"]));
            __builder.AddMarkupContent(16, "\n            ");
            __builder.AddContent(17, ViewNavButton(model, AdminAccessControlPageModel.AdministrationView, "/admin/access-control/administration", "screwdriver-wrench", L["Admin.AccessControl.Administration"]));
            __builder.CloseElement();
        };

    private RenderFragment ViewNavButton(AdminAccessControlPageModel model, string view, string href, string icon, string label) =>
        (RenderTreeBuilder __builder) =>
        {
            // The match is ordinal and case-sensitive, so CurrentView must be exactly the same
            // string as the view constant for that button to look active.
            var isActive = string.Equals(model.CurrentView, view, StringComparison.Ordinal);
            __builder.OpenComponent<SxButton>(0);
            __builder.AddComponentParameter(1, "Appearance", isActive ? ButtonAppearance.Neutral : ButtonAppearance.Subtle);
            __builder.AddComponentParameter(2, "Size", ControlSize.Small);
            __builder.AddComponentParameter(3, "IconStart", icon);
            __builder.AddComponentParameter(4, "Href", href);
            // The label goes in as ChildContent, and its sequence number belongs to the child
            // builder, apart from the outer button's numbers.
            __builder.AddComponentParameter(5, "ChildContent", (RenderFragment)((RenderTreeBuilder childBuilder) =>
            {
                childBuilder.AddContent(6, label);
            }));
            __builder.CloseComponent();
        };
}
