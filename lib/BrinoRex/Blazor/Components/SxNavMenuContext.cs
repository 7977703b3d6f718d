namespace BrinoRex.Blazor.Components;

/// <summary>
/// Cascaded by <see cref="SxNavMenu"/>: the text typed into its filter box.
/// </summary>
public sealed class SxNavMenuContext
{
    public string? FilterText { get; set; }

    public bool IsFiltering => !string.IsNullOrWhiteSpace(FilterText);

    /// <summary>
    /// True when the component that supplies this context filters its own items (on texts the menu
    /// does not see); its groups and links then show all that they are given.
    /// </summary>
    public bool OwnerFilters { get; init; }

    /// <summary>True when groups and links hide what the filter does not match.</summary>
    public bool HidesUnmatched => IsFiltering && !OwnerFilters;

    /// <summary>
    /// True when no filter is typed or <paramref name="text"/> contains it, ignoring case.
    /// </summary>
    public bool IsMatch(string? text)
        => !IsFiltering || (!string.IsNullOrEmpty(text) && text.Contains(FilterText!.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// A group or link of a navigation menu, as its parent group sees it while filtering.
/// </summary>
public interface ISxNavMenuNode
{
    bool HasMatch();
}
