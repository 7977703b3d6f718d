using BrinoRex.Core;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// A component with the localizer <see cref="L"/>; it re-renders when the localizer changes.
/// </summary>
public abstract class LocalizedComponentBase : ComponentBase, IDisposable
{
    [Inject] protected IBrinoRexLocalizer L { get; set; } = default!;

    protected override void OnInitialized()
    {
        L.Changed += OnLocalizerChanged;
    }

    private void OnLocalizerChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            L.Changed -= OnLocalizerChanged;
        }
    }
}
