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
