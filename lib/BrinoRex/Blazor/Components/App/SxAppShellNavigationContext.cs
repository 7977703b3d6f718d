using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

public sealed class SxAppShellNavigateRequest
{
    public string Href { get; init; } = "/";
}

/// <summary>
/// Cascaded by <c>SxAppShell</c>: lets a page move the shell to another route.
/// </summary>
public sealed class SxAppShellNavigationContext
{
    private readonly NavigationManager _navigation;

    public SxAppShellNavigationContext(NavigationManager navigation)
    {
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
    }

    public Task NavigateAsync(SxAppShellNavigateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        _navigation.NavigateTo(request.Href);
        return Task.CompletedTask;
    }
}
