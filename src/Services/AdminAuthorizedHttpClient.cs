/*
 * Wraps an HttpClient so that requests to the client's own origin carry a Bearer token from an
 * optional identity service. Every public send path goes through AddAuthorizationAsync, which
 * skips requests that already have an Authorization header, that target another origin, or that
 * run without an identity service. ResolveAccessTokenAsync supplies the token: it tries the stored
 * one first and refreshes once for an authenticated user when that is blank.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Identity;

namespace BrinoRex.Admin.Services;

public sealed class AdminAuthorizedHttpClient
{
    /// <summary>
    /// Resolves nothing, so the single-argument constructor can reuse the main one and leave
    /// identityService null.
    /// </summary>
    private sealed class EmptyServiceProvider : IServiceProvider
    {
        public static readonly EmptyServiceProvider Instance = new();

        private EmptyServiceProvider()
        {
        }

        public object? GetService(Type serviceType) => null;
    }

    private readonly HttpClient httpClient;
    private readonly IIdentityService? identityService;

    public AdminAuthorizedHttpClient(HttpClient httpClient, IServiceProvider services)
    {
        this.httpClient = httpClient;
        // GetService yields null when no IIdentityService is registered, which turns token
        // handling off instead of failing construction.
        identityService = services.GetService<IIdentityService>();
    }

    public AdminAuthorizedHttpClient(HttpClient httpClient) : this(httpClient, EmptyServiceProvider.Instance)
    {
    }

    public async Task<T?> GetFromJsonAsync<T>(string requestUri, JsonSerializerOptions options, CancellationToken cancellationToken = default)
    {
        // Only this helper disposes its request and response; the others return the response for
        // the caller to dispose.
        using var request = await CreateRequestAsync(HttpMethod.Get, requestUri).ConfigureAwait(false);
        using var response = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws here, before any body is read.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<T>(options, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken = default)
    {
        var request = await CreateRequestAsync(HttpMethod.Get, requestUri).ConfigureAwait(false);
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content, CancellationToken cancellationToken = default)
    {
        var request = await CreateRequestAsync(HttpMethod.Post, requestUri).ConfigureAwait(false);
        request.Content = content;
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> PostAsJsonAsync<T>(string requestUri, T? value, JsonSerializerOptions options, CancellationToken cancellationToken = default)
    {
        var request = await CreateRequestAsync(HttpMethod.Post, requestUri).ConfigureAwait(false);
        request.Content = JsonContent.Create(value, options: options);

        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> PutAsJsonAsync<T>(string requestUri, T? value, JsonSerializerOptions options, CancellationToken cancellationToken = default)
    {
        var request = await CreateRequestAsync(HttpMethod.Put, requestUri).ConfigureAwait(false);
        request.Content = JsonContent.Create(value, options: options);

        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken = default)
    {
        var request = await CreateRequestAsync(HttpMethod.Delete, requestUri).ConfigureAwait(false);
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For requests from CreateRequestAsync this second pass returns early once a header is set; if
    /// the first pass found no token, it tries again.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        await AddAuthorizationAsync(request).ConfigureAwait(false);
        return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string requestUri)
    {
        var request = new HttpRequestMessage(method, requestUri);
        await AddAuthorizationAsync(request).ConfigureAwait(false);
        return request;
    }

    private async Task AddAuthorizationAsync(HttpRequestMessage request)
    {
        // A header the caller already set is kept unchanged.
        if (identityService is null
            || request.Headers.Authorization is not null
            || !IsSameOriginRequest(request.RequestUri))
        {
            return;
        }

        var token = await ResolveAccessTokenAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }

    /// <summary>
    /// Null and relative URIs count as same-origin because HttpClient resolves them against
    /// BaseAddress. An absolute URI matches only when its scheme and host (ignoring case) and its
    /// port equal BaseAddress's, and with no BaseAddress every absolute URI fails. Uri.Port fills
    /// in the scheme's default, so an https URI with no explicit port matches a base on port 443.
    /// </summary>
    private bool IsSameOriginRequest(Uri? requestUri)
    {
        if (requestUri is null)
        {
            return true;
        }

        if (!requestUri.IsAbsoluteUri)
        {
            return true;
        }

        var baseAddress = httpClient.BaseAddress;
        return baseAddress is not null
            && string.Equals(requestUri.Scheme, baseAddress.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(requestUri.Host, baseAddress.Host, StringComparison.OrdinalIgnoreCase)
            && requestUri.Port == baseAddress.Port;
    }

    /// <summary>
    /// A refresh runs only when the first token is null or whitespace and the user is
    /// authenticated; after a successful refresh the token is read again and may still be blank,
    /// which AddAuthorizationAsync then ignores.
    /// </summary>
    private async Task<string?> ResolveAccessTokenAsync()
    {
        if (identityService is null)
        {
            return null;
        }

        var token = await identityService.GetAccessTokenAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(token))
        {
            return token;
        }

        var hasToken = identityService.CurrentUser.IsAuthenticated
            && await identityService.RefreshTokenAsync().ConfigureAwait(false);

        return hasToken
            ? await identityService.GetAccessTokenAsync().ConfigureAwait(false)
            : null;
    }
}
