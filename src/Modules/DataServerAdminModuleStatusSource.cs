/*
 * Asks the data server which modules it has loaded and returns their IDs as a case-insensitive
 * set. The address comes from the endpoint locator, and a bearer token is attached when an
 * identity service exists. Every failure path returns null rather than an empty set, and the
 * catalog answers null by showing all modules.
 */
using System.Net.Http;
 using System.Net.Http.Headers;
 using System.Net.Http.Json;
 using System.Text.Json;
 using BrinoRex.Identity;
 namespace BrinoRex.Admin.Modules;
 public sealed class DataServerAdminModuleStatusSource : IAdminModuleStatusSource
{
    /// <summary>
    /// Web defaults match JSON property names case-insensitively, so a camel-case moduleId fills
    /// ModuleId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);
     private readonly HttpClient _httpClient;
    private readonly IAdminDataServerEndpointLocator _endpointLocator;
    private readonly IIdentityService? _identityService;
     public DataServerAdminModuleStatusSource(
        HttpClient httpClient,
        IAdminDataServerEndpointLocator endpointLocator,
        IIdentityService? identityService = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _endpointLocator = endpointLocator ?? throw new ArgumentNullException(nameof(endpointLocator));
        _identityService = identityService;
    }
     public async Task<IReadOnlySet<string>?> GetLoadedModuleIdsAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var baseUrl = await _endpointLocator.GetDataServerBaseUrlAsync(cancellationToken)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(baseUrl))
                return null;
             // Trailing slashes are trimmed first, so a base address ending in one or more slashes
             // still yields a single slash before admin/modules.
             using var request = new HttpRequestMessage(
                HttpMethod.Get,
                baseUrl.TrimEnd('/') + "/admin/modules");
            if (_identityService is not null)
            {
                var token = await _identityService.GetAccessTokenAsync().ConfigureAwait(false);
                // A blank token sends the request with no Authorization header rather than an
                // empty bearer value.
                if (!string.IsNullOrWhiteSpace(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
             using var response = await _httpClient.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
             var modules = await response.Content
                .ReadFromJsonAsync<List<LoadedModule>>(JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            if (modules is null)
                return null;
            // Blank IDs are dropped, and IDs that differ only in case collapse into one entry.
            return modules
                .Select(static module => module.ModuleId)
                .Where(static id => !string.IsNullOrWhiteSpace(id))
                .Select(static id => id!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // The catch also covers cancellation, so a cancelled request yields null instead of
            // throwing.
            return null;
        }
    }
     private sealed record LoadedModule(
        string? ModuleId
    );
}
