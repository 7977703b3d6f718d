/*
 * Page model that, once initialised, fetches the gateway package list from the host with the
 * user's bearer token and exposes loading, error and package state for rendering. Only the first
 * InitializeAsync call runs the fetch, which ends by clearing Loading and raising Changed so the
 * page re-renders.
 */
using System.Net.Http.Json;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Identity;

namespace BrinoRex.App.Components;

/// <summary>
/// One installable gateway package, as <c>GET api/gateway/downloads</c> lists it.
/// </summary>
public sealed record GatewayPackage(string Channel, string Version, string Platform, string FileName, long SizeBytes, string DownloadUrl);

/// <summary>
/// Loads the gateway packages from the host with the signed-in user's token.
/// </summary>
public sealed class GatewayDownloadsModel : SxPageModel
{
    private readonly HttpClient _httpClient;
    private readonly IIdentityService _identityService;

    public GatewayDownloadsModel(HttpClient httpClient, IIdentityService identityService)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
    }

    public bool Loading { get; private set; } = true;

    public string? Error { get; private set; }

    public IReadOnlyList<GatewayPackage> Packages { get; private set; } = [];

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/gateway/downloads");
            // The token is added before sending; the relative path resolves against the
            // HttpClient's BaseAddress.
            await _identityService.AddBearerTokenAsync(request);

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // A non-success status throws HttpRequestException, which the catch turns into Error
            // while Packages stays empty.
            response.EnsureSuccessStatusCode();
            // A JSON null body yields an empty list.
            Packages = await response.Content.ReadFromJsonAsync<List<GatewayPackage>>(cancellationToken) ?? [];
        }
        catch (HttpRequestException exception)
        {
            Error = $"Gateway packages could not be loaded: {exception.Message}";
        }

        Loading = false;
        NotifyChanged();
    }
}
