/*
 * Probes a saved server with one unauthenticated GET and returns either a success carrying the
 * elapsed time or a failure message. The base URL must parse as absolute before anything is sent.
 * It is then resolved by server type, and the probe goes either to the Keycloak realm endpoint or
 * to /health. Only HttpRequestException is turned into a failed result; other exception types,
 * such as a timeout's cancellation, reach the caller.
 */
using System.Diagnostics;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// Checks that a saved server answers: a Keycloak server's realm at <c>{base}/realms/{realm}</c>,
/// any other server's <c>{base}/health</c>.
/// </summary>
public sealed class ServerConnectionTester
{
    private readonly HttpClient _httpClient;

    public ServerConnectionTester(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(AdminServer server)
    {
        ArgumentNullException.ThrowIfNull(server);
        if (!Uri.TryCreate(server.BaseUrl, UriKind.Absolute, out _))
        {
            return ConnectionTestResult.Failed($"'{server.BaseUrl}' is not an absolute URL.");
        }

        // DataServer passes its URL as the resolver's first argument, while unified, main and
        // profile servers pass it as the second. All other types, Keycloak included, only lose
        // trailing slashes.
        var baseUrl = server.Type switch
        {
            ServerType.DataServer => AdminServerEndpointResolver.ResolveDataServerUrl(server.BaseUrl, null),
            ServerType.UnifiedServer or ServerType.Main or ServerType.Profile => AdminServerEndpointResolver.ResolveDataServerUrl(null, server.BaseUrl),
            _ => server.BaseUrl.TrimEnd('/')
        };
        // A blank realm falls back to "master", the same rule as CurrentRealm. The realm is
        // escaped, so "my realm" becomes "my%20realm".
        var url = server.Type == ServerType.Keycloak
            ? $"{baseUrl}/realms/{Uri.EscapeDataString(string.IsNullOrWhiteSpace(server.Realm) ? "master" : server.Realm)}"
            : $"{baseUrl}/health";
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await _httpClient.GetAsync(url);
            // No bearer token is attached, so an endpoint that answers 401 counts as a failed
            // connection.
            return response.IsSuccessStatusCode
                ? ConnectionTestResult.Succeeded($"Connected to {server.Name}.", watch.Elapsed)
                : ConnectionTestResult.Failed($"{url} answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        catch (HttpRequestException exception)
        {
            return ConnectionTestResult.Failed(exception.Message);
        }
    }
}
