/*
 * Column components register themselves with the cascading grid when initialised. The grid then
 * asks each column for a cell fragment per item and, if the column is sortable, for a sort key.
 * Property columns read a value through a compiled expression; template columns render caller
 * markup.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A column of <see cref="SxDataGrid{TItem}"/>; it renders nothing itself but joins the grid around it.
/// </summary>
public abstract class SxDataGridColumn<TItem> : ComponentBase
{
    [CascadingParameter] internal SxDataGrid<TItem>? Grid { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Width { get; set; }

    internal abstract RenderFragment RenderCell(TItem item);

    internal virtual Func<TItem, object?>? SortKey => null;

    protected override void OnInitialized() => Grid?.AddColumn(this);
}

public sealed class SxPropertyColumn<TItem, TProp> : SxDataGridColumn<TItem>
{
    private Func<TItem, TProp>? _compiled;

    [Parameter, EditorRequired] public Expression<Func<TItem, TProp>> Property { get; set; } = default!;
    [Parameter] public bool? Sortable { get; set; }

    /// <summary>
    /// Compiled on first use, then reused for every cell and sort call.
    /// </summary>
    private Func<TItem, TProp> Compiled => _compiled ??= Property.Compile();

    internal override RenderFragment RenderCell(TItem item) => builder => builder.AddContent(0, Compiled(item)?.ToString());

    /// <summary>
    /// Only Sortable == true gives a key; null or false leave the column unsortable.
    /// </summary>
    internal override Func<TItem, object?>? SortKey => Sortable == true ? item => Compiled(item) : null;
}

public sealed class SxTemplateColumn<TItem> : SxDataGridColumn<TItem>
{
    [Parameter] public RenderFragment<TItem>? ChildContent { get; set; }

    internal override RenderFragment RenderCell(TItem item) => ChildContent?.Invoke(item) ?? (_ => { });
}
