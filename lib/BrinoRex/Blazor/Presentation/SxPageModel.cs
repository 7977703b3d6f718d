using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// What the host hands a page model when it initialises it.
/// </summary>
public sealed class SxPresentationModelContext
{
    public SxPresentationModelContext(string modelKey, IServiceProvider services)
    {
        ModelKey = modelKey;
        Services = services;
    }

    public string ModelKey { get; }

    public IServiceProvider Services { get; }
}

/// <summary>
/// The state and actions behind a page; <see cref="NotifyChanged"/> tells the host to re-render.
/// </summary>
public abstract class SxPageModel : IDisposable
{
    private readonly List<Action> _disposeActions = [];
    private bool _initialized;
    private bool _disposed;

    public event Action? Changed;

    public async ValueTask InitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken = default)
    {
        if (_initialized) return;
        _initialized = true;
        await OnInitializeAsync(context, cancellationToken);
    }

    protected virtual ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
        => ValueTask.CompletedTask;

    protected void NotifyChanged() => Changed?.Invoke();

    /// <summary>Runs <paramref name="action"/> when the model is disposed.</summary>
    protected void OnDispose(Action action) => _disposeActions.Add(action);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var action in _disposeActions)
        {
            action();
        }

        Changed = null;
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// A base for components of the presentation layer.
/// </summary>
public abstract class SxComponent : ComponentBase
{
}
