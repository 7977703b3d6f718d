/*
 * Renders child content inside a heading or paragraph element chosen from the variant, and adds a
 * variant-specific CSS class to any caller class. Variants it does not list fall back to p.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Text in one of the type ramp's variants; headings render as h1-h6, the rest as p.
/// </summary>
public sealed class SxTypography : ComponentBase
{
    [Parameter] public TypographyVariant Variant { get; set; } = TypographyVariant.Body;
    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var tag = Variant switch
        {
            TypographyVariant.H1 or TypographyVariant.Heading1 or TypographyVariant.DisplayMedium or TypographyVariant.PageTitle or TypographyVariant.TitleLarge => "h1",
            TypographyVariant.H2 or TypographyVariant.Title1 => "h2",
            TypographyVariant.H3 or TypographyVariant.Heading3 or TypographyVariant.Title2 or TypographyVariant.SectionTitle => "h3",
            TypographyVariant.H4 or TypographyVariant.Title3 => "h4",
            TypographyVariant.H5 or TypographyVariant.Subtitle or TypographyVariant.Subtitle1 => "h5",
            TypographyVariant.H6 or TypographyVariant.Subtitle2 => "h6",
            _ => "p"
        };
        builder.OpenElement(0, tag);
        // Captured attributes go first, so the explicit class and style after them take precedence
        // over a captured attribute of the same name.
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        // Example: H2 with no Class gives "sx-typography sx-typography--h2"; TrimEnd drops the
        // space left by the empty Class.
        builder.AddAttribute(2, "class", $"sx-typography sx-typography--{Variant.ToString().ToLowerInvariant()} {Class}".TrimEnd());
        // A null Style leaves the attribute out of the rendered element.
        builder.AddAttribute(3, "style", Style);
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }
}
