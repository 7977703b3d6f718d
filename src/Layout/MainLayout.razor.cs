/*
 * Builds the admin console's layout by hand with a RenderTreeBuilder, nesting SxAppRoot around
 * SxGlobalPageHost around SxAppShell. The shell gets its title, routing assemblies, route
 * callbacks and a navigation fragment. That fragment holds the admin sidebar plus a NavMenu under
 * a cascading SxNavMenuContext. Module page assemblies come from the injected catalog. Routed
 * pages and the not-found view both render inside body divs that carry the same scope attribute.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Admin.Modules;
using BrinoRex.App.Pages;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;

namespace BrinoRex.Admin.Layout;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Added as a valueless attribute on both body divs, so styles keyed to this attribute name
    /// apply to them.
    /// </summary>
    private const string ScopeAttribute = "b-fh4kkfxh10";

    [Inject] private AdminModuleUiCatalog ModuleCatalog { get; set; } = default!;

    /// <summary>
    /// One instance lives for the life of the layout, so every render cascades the same context
    /// object.
    /// </summary>
    private readonly SxNavMenuContext _navMenuContext = new() { OwnerFilters = true };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals and need not follow source order. Keeping them
        // constant lets Blazor's diff match frames between renders.
        RenderFragment navigation = navBuilder =>
        {
            navBuilder.OpenComponent<AdminSidebar>(32);
            navBuilder.CloseComponent();
            // The gallery menu and its SxNavMenu share one filter context; the admin sidebar keeps its own.
            navBuilder.OpenComponent<CascadingValue<SxNavMenuContext>>(40);
            // Only NavMenu receives this cascaded context; the sidebar above sits outside it.
            navBuilder.AddComponentParameter(41, "Value", _navMenuContext);
            navBuilder.AddComponentParameter(42, "ChildContent", (RenderFragment)(menuBuilder =>
            {
                menuBuilder.OpenComponent<NavMenu>(14);
                menuBuilder.CloseComponent();
            }));
            navBuilder.CloseComponent();
        };

        RenderFragment shell = shellBuilder =>
        {
            shellBuilder.OpenComponent<SxAppShell>(4);
            shellBuilder.AddComponentParameter(5, "Title", "BrinoRex Admin");
            shellBuilder.AddComponentParameter(6, "EnableSafeArea", true);
            shellBuilder.AddComponentParameter(7, "ShowCollapseToggle", false);
            shellBuilder.AddComponentParameter(8, "InitialRoute", "/admin");
            shellBuilder.AddComponentParameter(9, "RouteAppAssembly", typeof(AdminApp).Assembly);
            shellBuilder.AddComponentParameter(10, "BrinoRexAppAssembly", typeof(SettingsPage).Assembly);
            shellBuilder.AddComponentParameter(11, "RouteFound", RenderRouteContent);
            shellBuilder.AddComponentParameter(12, "RouteNotFound", RenderNotFound);
            shellBuilder.AddAttribute(13, "Navigation", navigation);
            // Module page assemblies are read from the catalog on every render of the layout.
            shellBuilder.AddComponentParameter(33, "AdditionalAssemblies", ModuleCatalog.PagesAssemblies);
            shellBuilder.CloseComponent();
        };

        RenderFragment pageHost = hostBuilder =>
        {
            hostBuilder.OpenComponent<SxGlobalPageHost>(2);
            // The shell fragment becomes the host's child content, which gives the nesting root,
            // then host, then shell.
            hostBuilder.AddAttribute(3, "ChildContent", shell);
            hostBuilder.CloseComponent();
        };

        builder.OpenComponent<SxAppRoot>(0);
        builder.AddAttribute(1, "ChildContent", pageHost);
        builder.CloseComponent();
    }

    /// <summary>
    /// Every read of this property creates a new delegate. It wraps SxRouteContent for the given
    /// route data in the scoped body div.
    /// </summary>
    private RenderFragment<RouteData> RenderRouteContent => routeData => builder =>
    {
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "sx-workbench-body");
        builder.AddAttribute(17, ScopeAttribute);
        builder.OpenComponent<SxRouteContent>(18);
        builder.AddComponentParameter(19, "RouteData", routeData);
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// The not-found view shows an H3 title and a Body1 message inside a body div with an extra
    /// not-found class.
    /// </summary>
    private RenderFragment RenderNotFound => builder =>
    {
        RenderFragment title = titleBuilder => titleBuilder.AddContent(26, "Page Not Found");
        RenderFragment message = messageBuilder => messageBuilder.AddContent(31, "The requested page could not be found.");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sx-workbench-body sx-workbench-not-found");
        builder.AddAttribute(22, ScopeAttribute);
        builder.OpenComponent<SxTypography>(23);
        builder.AddComponentParameter(24, "Variant", TypographyVariant.H3);
        builder.AddAttribute(25, "ChildContent", title);
        builder.CloseComponent();
        // This whitespace markup separates the two typography components, as it would in Razor
        // markup.
        builder.AddMarkupContent(27, "\n            ");
        builder.OpenComponent<SxTypography>(28);
        builder.AddComponentParameter(29, "Variant", TypographyVariant.Body1);
        builder.AddAttribute(30, "ChildContent", message);
        builder.CloseComponent();
        builder.CloseElement();
    };
}
