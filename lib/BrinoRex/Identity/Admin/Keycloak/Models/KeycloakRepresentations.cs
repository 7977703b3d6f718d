/*
 * These are plain property bags that System.Text.Json fills from admin REST responses and writes
 * back as request bodies. Non-nullable strings start empty and lists start empty, so a field
 * missing from the JSON does not leave a null behind. The provider maps users, roles and groups
 * onto the admin-console models and uses clients and sessions as they are.
 */
namespace BrinoRex.Identity.Admin.Keycloak.Models;

// The shapes of the Keycloak admin REST API that the provider reads and writes (camelCase JSON).

public sealed class UserRepresentation
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool Enabled { get; set; }
    public bool EmailVerified { get; set; }
    /// <summary>
    /// This value is milliseconds since the Unix epoch; the provider turns it into a DateTimeOffset
    /// with FromUnixTimeMilliseconds.
    /// </summary>
    public long? CreatedTimestamp { get; set; }
}

public sealed class RoleRepresentation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool Composite { get; set; }
}

public sealed class GroupRepresentation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public int SubGroupCount { get; set; }
}

public sealed class ClientRepresentation
{
    public string Id { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Enabled and Protocol have non-default starting values, so a client built in code and posted
    /// without setting them is sent enabled and with openid-connect.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool PublicClient { get; set; }
    public bool BearerOnly { get; set; }
    public string Protocol { get; set; } = "openid-connect";
    public List<string> RedirectUris { get; set; } = [];
    public string? Secret { get; set; }
}

public sealed class UserSessionRepresentation
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string UserId { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public long Start { get; set; }
    public long LastAccess { get; set; }
    /// <summary>Client ids by the client's internal id.</summary>
    public Dictionary<string, string>? Clients { get; set; }
}
