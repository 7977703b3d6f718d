namespace BrinoRex.Identity.Admin.Models;

/// <summary>
/// The kinds of server the admin console can manage.
/// </summary>
public enum ServerType
{
    Keycloak,
    BrinoRex,
    Main,
    DataServer,
    UnifiedServer,
    Profile
}

/// <summary>
/// A server saved in the admin console's settings.
/// </summary>
public sealed class AdminServer
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "";

    public ServerType Type { get; set; } = ServerType.Keycloak;

    public string BaseUrl { get; set; } = "";

    /// <summary>The realm the provider works in; blank means <c>master</c>.</summary>
    public string? Realm { get; set; }

    public bool IsDefault { get; set; }

    public DateTime? LastConnectedAt { get; set; }
}
