/*
 * Holds whether admin navigation is collapsed; ToggleCollapsed and SetCollapsed raise Changed only
 * when the value actually flips, never for an equal value.
 */
namespace BrinoRex.Admin.Services;

/// <summary>
/// Admin-scoped navigation UI state.
/// </summary>
public sealed class AdminNavState
{
    public bool IsNavCollapsed { get; private set; }

    public event Action? Changed;

    public void ToggleCollapsed() => SetCollapsed(!IsNavCollapsed);

    public void SetCollapsed(bool value)
    {
        if (IsNavCollapsed == value)
            return;

        IsNavCollapsed = value;
        Changed?.Invoke();
    }
}
