namespace BrinoRex.Blazor.Components.Identity.Setup.Models;

public enum IdentityMode
{
    NotConfigured,
    Demo,
    Keycloak
}

/// <summary>What the setup service found configured.</summary>
public sealed class DetectionResult
{
    public IdentityMode CurrentMode { get; init; }
    public string? CurrentAuthority { get; init; }
    public string? CurrentClientId { get; init; }
    public DetectedServices Services { get; init; } = new();
}

public enum ServiceState
{
    Unknown,
    Stopped,
    Running
}

/// <summary>The state of the local services the console can use.</summary>
public sealed class DetectedServices
{
    public ServiceState Keycloak { get; init; }
}

/// <summary>Sign-in through an OpenID Connect authority such as a Keycloak realm.</summary>
public sealed class OidcConfig
{
    public string Authority { get; set; } = "";
    public string ClientId { get; set; } = "";
}

/// <summary>Sign-in with the built-in demo users.</summary>
public sealed class MockConfig
{
}
