/*
 * One breadcrumb entry: display text plus an optional link target.
 */
namespace BrinoRex.Blazor.Components;

public sealed class BreadcrumbItem
{
    public string Text { get; set; } = "";
    public string? Href { get; set; }
}
