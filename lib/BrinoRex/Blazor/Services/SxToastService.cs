/*
 * Keeps an in-memory list of toasts and raises Changed on each add or removal so a host can
 * re-render. Notify schedules an automatic Dismiss once the duration has passed.
 */
using BrinoRex.Blazor.Components;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// A short message shown by <c>SxGlobalPageHost</c>.
/// </summary>
public sealed record SxToast(Guid Id, string Message, string? Title, ToastAppearance Appearance);

public interface ISxToastService
{
    IReadOnlyList<SxToast> Toasts { get; }

    event Action? Changed;

    void Notify(string message, string? title = null, ToastAppearance appearance = ToastAppearance.Info, int duration = 5000);

    void Dismiss(Guid id);
}

/// <summary>
/// Keeps the toasts on show; each one leaves after its duration.
/// </summary>
public sealed class SxToastService : ISxToastService
{
    private readonly List<SxToast> _toasts = [];

    /// <summary>
    /// Returns a copy, so callers can enumerate while toasts are added or removed.
    /// </summary>
    public IReadOnlyList<SxToast> Toasts => _toasts.ToList();

    public event Action? Changed;

    public void Notify(string message, string? title = null, ToastAppearance appearance = ToastAppearance.Info, int duration = 5000)
    {
        var toast = new SxToast(Guid.NewGuid(), message, title, appearance);
        _toasts.Add(toast);
        Changed?.Invoke();
        if (duration > 0)
        {
            // A zero or negative duration keeps the toast until Dismiss is called; the delayed
            // Dismiss runs on the thread pool.
            _ = Task.Delay(duration).ContinueWith(_ => Dismiss(toast.Id), TaskScheduler.Default);
        }
    }

    public void Dismiss(Guid id)
    {
        // Dismissing an id that is already gone raises no Changed.
        if (_toasts.RemoveAll(toast => toast.Id == id) > 0)
        {
            Changed?.Invoke();
        }
    }
}
