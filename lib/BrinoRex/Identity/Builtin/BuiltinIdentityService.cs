/*
 * Signs in one of the fixed demo users without a password and remembers the choice by writing the
 * user id to browser localStorage through JS interop. It acts as both the identity service and the
 * current-user view. Until InitializeAsync runs, no user is loaded and IsAuthenticated is false.
 * Each sign-in, sign-out or restore raises Changed. Access tokens are rebuilt on every request
 * from the user and the current time.
 */
using System.Text;
using BrinoRex.Core.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Builtin;

/// <summary>
/// Sign-in with the demo users, kept in the browser's localStorage. The access token is the
/// loopback development token (<c>brinorex.dev.&lt;base64 userId:name:unix&gt;.signature</c>).
/// </summary>
public sealed class BuiltinIdentityService : IIdentityService, ICurrentUser
{
    private const string StorageKey = "brinorex.identity.user";
    private readonly IJSRuntime _jsRuntime;
    private readonly NavigationManager _navigation;
    /// <summary>
    /// Null means signed out; every user property below is derived from this field.
    /// </summary>
    private DemoUser? _user;

    public BuiltinIdentityService(IJSRuntime jsRuntime, NavigationManager navigation)
    {
        _jsRuntime = jsRuntime ?? throw new ArgumentNullException(nameof(jsRuntime));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
    }

    public event Action? Changed;

    public ICurrentUser CurrentUser => this;

    public bool IsAuthenticated => _user is not null;

    public string? UserId => _user?.UserId;

    public string? DisplayName => _user?.DisplayName;

    public string? Email => _user?.Email;

    public IReadOnlyList<string> Roles => _user?.Roles ?? [];

    /// <summary>
    /// Case-insensitive, so "Admin" matches the role "admin".
    /// </summary>
    public bool IsInRole(string role) => Roles.Contains(role, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Restores the user saved by an earlier sign-in.
    /// </summary>
    public async Task InitializeAsync()
    {
        // A missing item (null) or an id that no longer matches a demo user leaves the service
        // signed out. Changed fires either way.
        var userId = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        _user = DemoUsers.GetAll().FirstOrDefault(user => user.UserId == userId);
        Changed?.Invoke();
    }

    public Task<string?> GetAccessTokenAsync()
    {
        if (_user is null)
        {
            return Task.FromResult<string?>(null);
        }

        // Colons in the name are replaced so the payload splits into exactly three parts, for
        // example "demo-alice:Alice Chen:" followed by the Unix seconds.
        var payload = $"{_user.UserId}:{_user.DisplayName.Replace(':', ' ')}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        return Task.FromResult<string?>($"brinorex.dev.{Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))}.signature");
    }

    /// <summary>
    /// Nothing is refreshed; the result only reports whether a user is signed in.
    /// </summary>
    public Task<bool> RefreshTokenAsync() => Task.FromResult(_user is not null);

    /// <summary>
    /// Signs in the demo admin, then goes to <paramref name="returnUrl"/> when one is given.
    /// </summary>
    public async Task LoginAsync(string? returnUrl = null, string? loginHint = null)
    {
        // The hint must equal a user id exactly. A null or unmatched hint signs in Admin.
        var user = DemoUsers.GetAll().FirstOrDefault(candidate => candidate.UserId == loginHint) ?? DemoUsers.Admin;
        await LoginAsAsync(user);
        if (!string.IsNullOrWhiteSpace(returnUrl))
        {
            _navigation.NavigateTo(returnUrl);
        }
    }

    public async Task LoginAsAsync(DemoUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        _user = user;
        // The in-memory user is set before the storage write, and Changed fires only after the
        // write completes.
        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", StorageKey, user.UserId);
        Changed?.Invoke();
    }

    public async Task LogoutAsync(string? returnUrl = null)
    {
        _user = null;
        await _jsRuntime.InvokeVoidAsync("localStorage.removeItem", StorageKey);
        Changed?.Invoke();
        // Navigation happens after Changed, so listeners see the signed-out state first.
        if (!string.IsNullOrWhiteSpace(returnUrl))
        {
            _navigation.NavigateTo(returnUrl);
        }
    }
}
