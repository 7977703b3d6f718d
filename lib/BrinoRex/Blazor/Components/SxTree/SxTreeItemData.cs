/*
 * Mutable tree node carrying display text, icon, expansion and selection flags, child nodes and an
 * arbitrary payload.
 */
namespace BrinoRex.Blazor.Components.SxTree;

/// <summary>One node of an <see cref="SxTreeView"/>.</summary>
public sealed class SxTreeItemData
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string? Icon { get; set; }
    public bool IsExpanded { get; set; }
    public bool IsSelected { get; set; }
    public List<SxTreeItemData> Children { get; set; } = [];
    public object? Data { get; set; }
}
