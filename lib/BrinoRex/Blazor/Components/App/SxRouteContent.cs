using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Renders the routed page with its route values, without a layout.
/// </summary>
public sealed class SxRouteContent : ComponentBase
{
    [Parameter, EditorRequired] public RouteData RouteData { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent(0, RouteData.PageType);
        foreach (var (name, value) in RouteData.RouteValues)
        {
            builder.AddComponentParameter(1, name, value);
        }

        builder.CloseComponent();
    }
}
