// Stand-in: reads the caller from the loopback development bearer token
// (brinorex.dev.<base64 userId:displayName:unix>.signature) that the admin app sends. No signature
// is checked: this is not a token issuer or validator.
using System.Text;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.StandIn;

public sealed record StandInCaller(string UserId, string DisplayName, IReadOnlyList<string> Roles);

public static class DevToken
{
    private const string Prefix = "brinorex.dev.";
    private const string Suffix = ".signature";

    /// <summary>The caller named by the request's bearer token, or null when there is none.</summary>
    public static StandInCaller? ReadCaller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header["Bearer ".Length..].Trim();
        if (!token.StartsWith(Prefix, StringComparison.Ordinal) || !token.EndsWith(Suffix, StringComparison.Ordinal)) return null;
        try
        {
            var payload = Encoding.UTF8.GetString(Convert.FromBase64String(token[Prefix.Length..^Suffix.Length]));
            var parts = payload.Split(':');
            if (parts.Length < 3 || string.IsNullOrWhiteSpace(parts[0])) return null;
            var demoUser = DemoUsers.GetAll().FirstOrDefault(user => user.UserId == parts[0]);
            return new StandInCaller(parts[0], parts[1], demoUser?.Roles ?? []);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
