/*
 * Declares the sign-in contract the admin services depend on, plus an extension that turns the
 * current access token into a bearer Authorization header.
 */
using BrinoRex.Core.Identity;

namespace BrinoRex.Identity;

public interface IIdentityService
{
    ICurrentUser CurrentUser { get; }

    Task<string?> GetAccessTokenAsync();

    Task<bool> RefreshTokenAsync();

    Task LoginAsync(string? returnUrl = null, string? loginHint = null);

    Task LogoutAsync(string? returnUrl = null);
}

public static class IdentityServiceExtensions
{
    /// <summary>Adds the signed-in user's access token to <paramref name="request"/> as a bearer token, when there is one.</summary>
    public static async Task AddBearerTokenAsync(this IIdentityService identityService, HttpRequestMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var token = await identityService.GetAccessTokenAsync();
        // A null or blank token leaves any existing Authorization header as it is, and the request
        // goes out without a token.
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
    }
}
