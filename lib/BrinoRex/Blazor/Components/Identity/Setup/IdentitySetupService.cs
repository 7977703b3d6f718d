using System.Text.Json;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using Microsoft.JSInterop;

namespace BrinoRex.Blazor.Components.Identity.Setup;

/// <summary>The identity configuration the setup wizard chose.</summary>
public sealed record IdentityConfiguration(IdentityMode Mode, OidcConfig? Oidc);

/// <summary>Detects and stores how the console signs users in.</summary>
public interface IIdentitySetupService
{
    Task<DetectionResult> DetectEnvironmentAsync();

    Task ApplyConfigurationAsync(OidcConfig? oidc, MockConfig? mock);
}

/// <summary>
/// Keeps the chosen identity configuration in the browser's localStorage.
/// </summary>
public sealed class IdentitySetupService : IIdentitySetupService
{
    private const string StorageKey = "brinorex.identity.setup";
    private readonly IJSRuntime _jsRuntime;

    public IdentitySetupService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime ?? throw new ArgumentNullException(nameof(jsRuntime));
    }

    public async Task<DetectionResult> DetectEnvironmentAsync()
    {
        var json = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        var stored = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<IdentityConfiguration>(json);
        return new DetectionResult
        {
            CurrentMode = stored?.Mode ?? IdentityMode.NotConfigured,
            CurrentAuthority = stored?.Oidc?.Authority,
            CurrentClientId = stored?.Oidc?.ClientId
        };
    }

    /// <summary>An OIDC configuration wins over the demo one when both are given.</summary>
    public async Task ApplyConfigurationAsync(OidcConfig? oidc, MockConfig? mock)
    {
        var configuration = oidc is not null
            ? new IdentityConfiguration(IdentityMode.Keycloak, oidc)
            : mock is not null
                ? new IdentityConfiguration(IdentityMode.Demo, null)
                : throw new ArgumentException("Either an OIDC or a demo configuration is required.");
        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", StorageKey, JsonSerializer.Serialize(configuration));
    }
}
