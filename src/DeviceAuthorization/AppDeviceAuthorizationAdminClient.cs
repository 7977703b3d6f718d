/*
 * Calls a DataServer's device-authorization admin HTTP endpoints to list apps, read and update an
 * app's device policy, list devices and revoke a device. Each public method builds its request
 * through CreateRequestAsync, which looks up the base URL and attaches a bearer token. It then
 * sends the request with the shared HttpClient, passes the response through EnsureSuccessAsync and
 * reads the JSON body with one shared set of serializer options. The token comes from a locally
 * built development token when the current user is an authenticated admin and the endpoint is
 * loopback. Otherwise it comes from the identity service, if one was supplied. If neither yields a
 * token, the request is sent with no Authorization header.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using BrinoRex.Admin.Modules;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;

namespace BrinoRex.Admin.DeviceAuthorization;

public sealed class AppDeviceAuthorizationAdminClient : IAppDeviceAuthorizationAdminClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for both request
    /// bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly IAdminDataServerEndpointLocator _endpointLocator;
    /// <summary>
    /// Both are optional; with neither, requests carry no Authorization header.
    /// </summary>
    private readonly IIdentityService? _identityService;
    private readonly ICurrentUser? _currentUser;

    public AppDeviceAuthorizationAdminClient(
        HttpClient httpClient,
        IAdminDataServerEndpointLocator endpointLocator,
        IIdentityService? identityService = null,
        ICurrentUser? currentUser = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _endpointLocator = endpointLocator ?? throw new ArgumentNullException(nameof(endpointLocator));
        _identityService = identityService;
        _currentUser = currentUser;
    }

    public async Task<IReadOnlyList<DeviceAuthorizationAppSummaryDto>> GetAppsAsync(
        CancellationToken cancellationToken = default)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, "/m/device-authorizations/admin/apps", cancellationToken)
            .ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A body of JSON null yields an empty list instead of null.
        return await response.Content.ReadFromJsonAsync<List<DeviceAuthorizationAppSummaryDto>>(JsonOptions, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    public async Task<DeviceAuthorizationPolicyDto> GetPolicyAsync(
        string appKey,
        string? entitlementScope = null,
        CancellationToken cancellationToken = default)
    {
        // The app key is percent-escaped so spaces or slashes stay inside one path segment. The
        // scope is appended only when it is not blank, so " eu " becomes "?entitlementScope=eu".
        using var request = await CreateRequestAsync(
                HttpMethod.Get,
                $"/m/device-authorizations/admin/apps/{Uri.EscapeDataString(appKey)}/policy{BuildScopeQuery(entitlementScope)}",
                cancellationToken)
            .ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // Unlike the list methods, a JSON null body here is treated as an error.
        return await response.Content.ReadFromJsonAsync<DeviceAuthorizationPolicyDto>(JsonOptions, cancellationToken)
                   .ConfigureAwait(false)
               ?? throw new InvalidOperationException("DataServer returned an empty device authorization policy response.");
    }

    public async Task<DeviceAuthorizationPolicyDto> UpdatePolicyAsync(
        string appKey,
        DevicePolicyUpdateDto request,
        CancellationToken cancellationToken = default)
    {
        using var message = await CreateRequestAsync(
                HttpMethod.Put,
                $"/m/device-authorizations/admin/apps/{Uri.EscapeDataString(appKey)}/policy",
                cancellationToken)
            .ConfigureAwait(false);
        // The body is attached after CreateRequestAsync returns; disposing the message through its
        // using also disposes this content.
        message.Content = JsonContent.Create(request, options: JsonOptions);
        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<DeviceAuthorizationPolicyDto>(JsonOptions, cancellationToken)
                   .ConfigureAwait(false)
               ?? throw new InvalidOperationException("DataServer returned an empty device authorization policy response.");
    }

    public async Task<IReadOnlyList<DeviceAuthorizationDeviceDto>> GetDevicesAsync(
        string? userId = null,
        string? appKey = null,
        string? entitlementScope = null,
        bool includeInactive = true,
        CancellationToken cancellationToken = default)
    {
        // Blank filters are left out, but includeInactive is always sent, so the query string is
        // never empty. For example, userId " u 1 " with the other filters null and false gives
        // "userId=u%201&includeInactive=false".
        var query = new List<string>();
        AddQuery(query, "userId", userId);
        AddQuery(query, "appKey", appKey);
        AddQuery(query, "entitlementScope", entitlementScope);
        // bool.ToString gives "True" or "False", so it is lowercased for the query.
        query.Add($"includeInactive={includeInactive.ToString().ToLowerInvariant()}");

        using var request = await CreateRequestAsync(
                HttpMethod.Get,
                $"/m/device-authorizations/admin/devices?{string.Join("&", query)}",
                cancellationToken)
            .ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<List<DeviceAuthorizationDeviceDto>>(JsonOptions, cancellationToken)
                   .ConfigureAwait(false)
               ?? [];
    }

    public async Task<DeviceAuthorizationDeviceDto?> RevokeDeviceAsync(
        string deviceId,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        using var request = await CreateRequestAsync(
                HttpMethod.Post,
                $"/m/device-authorizations/admin/devices/{Uri.EscapeDataString(deviceId)}/revoke",
                cancellationToken)
            .ConfigureAwait(false);
        request.Content = JsonContent.Create(new DeviceRevokeRequestDto { Reason = reason }, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // 404 is checked before EnsureSuccessAsync, so an unknown device returns null instead of
        // throwing; other failures still throw.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // There is no fallback here, so a JSON null body also returns null, the same result as a
        // 404.
        return await response.Content.ReadFromJsonAsync<DeviceAuthorizationDeviceDto>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    private static string BuildScopeQuery(string? entitlementScope)
    {
        // A whitespace-only scope counts as absent, so no query is added.
        return string.IsNullOrWhiteSpace(entitlementScope)
            ? ""
            : $"?entitlementScope={Uri.EscapeDataString(entitlementScope.Trim())}";
    }

    /// <summary>
    /// Values are trimmed before escaping, and blank values add nothing.
    /// </summary>
    private static void AddQuery(List<string> query, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            query.Add($"{name}={Uri.EscapeDataString(value.Trim())}");
        }
    }

    private async Task<HttpRequestMessage> CreateRequestAsync(
        HttpMethod method,
        string path,
        CancellationToken cancellationToken)
    {
        // The base URL is resolved on every request rather than cached in the client.
        var endpoint = await _endpointLocator.GetDataServerBaseUrlAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            throw new InvalidOperationException("No DataServer is configured for the admin console.");
        }

        var request = new HttpRequestMessage(method, endpoint.TrimEnd('/') + path);
        // The development token is tried first; the identity service is asked only when that gives
        // nothing.
        var accessToken = TryCreateDevelopmentAdminTokenForLoopback(endpoint);
        if (string.IsNullOrWhiteSpace(accessToken) && _identityService is not null)
        {
            accessToken = await _identityService.GetAccessTokenAsync().ConfigureAwait(false);
        }

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        return request;
    }

    private string? TryCreateDevelopmentAdminTokenForLoopback(string baseUrl)
    {
        // All five checks must pass; if any fails, the method returns null and the caller falls
        // back to the identity service.
        if (_currentUser is not { IsAuthenticated: true } ||
            !_currentUser.IsInRole("admin") ||
            string.IsNullOrWhiteSpace(_currentUser.UserId) ||
            !Uri.TryCreate(baseUrl, UriKind.Absolute, out var endpoint) ||
            !endpoint.IsLoopback)
        {
            return null;
        }

        var userId = _currentUser.UserId.Trim();
        // Colons are replaced because the colon separates payload fields. A blank display name
        // falls back to the user id.
        var displayName = string.IsNullOrWhiteSpace(_currentUser.DisplayName)
            ? userId
            : _currentUser.DisplayName.Replace(':', ' ').Trim();
        // Example: user id " u1 " with display name "A:B" gives "u1:A B:<unix seconds>", which is
        // Base64-encoded and wrapped as "brinorex.dev.<base64>.signature".
        var payload = $"{userId}:{displayName}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        var encodedPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        return $"brinorex.dev.{encodedPayload}.signature";
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The response body is put into the exception message so the server's error text is
        // visible, for example "400 Bad Request: <body>".
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new HttpRequestException(
            $"DataServer device authorization request failed with {(int)response.StatusCode} {response.ReasonPhrase}: {content}");
    }
}
