namespace BrinoRex.Core.Identity;

/// <summary>
/// The signed-in user; <see cref="Changed"/> fires on sign-in and sign-out.
/// </summary>
public interface ICurrentUser
{
    bool IsAuthenticated { get; }

    string? UserId { get; }

    string? DisplayName { get; }

    string? Email { get; }

    IReadOnlyList<string> Roles { get; }

    bool IsInRole(string role);

    event Action? Changed;
}
