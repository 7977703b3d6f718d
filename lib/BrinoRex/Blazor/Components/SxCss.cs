/*
 * Maps component size and alignment values to CSS spacing variables and flexbox keywords.
 */
namespace BrinoRex.Blazor.Components;

/// <summary>
/// CSS values for the size and alignment enums.
/// </summary>
internal static class SxCss
{
    public static string Space(ControlSize size) => size switch
    {
        ControlSize.None => "0",
        ControlSize.Tiny or ControlSize.ExtraSmall or ControlSize.XSmall => "var(--sx-spacing-xs)",
        ControlSize.Small or ControlSize.Sm => "var(--sx-spacing-s)",
        ControlSize.Medium or ControlSize.Md => "var(--sx-spacing-m)",
        _ => "var(--sx-spacing-l)"
    };

    /// <summary>
    /// Matching is case-sensitive on enum names; null, "center" or "Stretch" all give stretch.
    /// </summary>
    public static string Align(string? alignment) => alignment switch
    {
        "Center" => "center",
        "End" or "Bottom" => "flex-end",
        "Start" or "Top" => "flex-start",
        _ => "stretch"
    };
}
