/*
 * Renders the page's Body inside an SxAppRoot component, wrapped in a div that is one viewport
 * tall, scrolls its own overflow and takes its background from a CSS variable.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components.App;

namespace BrinoRex.Admin.Layout;

public class StandaloneLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers are fixed literals so Blazor's diffing can match these frames
        // across renders.
        __builder.OpenComponent<SxAppRoot>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(2, "div");
            __builder2.AddAttribute(3, "style", "height: 100vh; overflow: auto; background: var(--sx-colorNeutralBackground2);");
            __builder2.AddContent(4, Body);
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
