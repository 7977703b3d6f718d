namespace BrinoRex.Identity.Builtin;

/// <summary>
/// A built-in demo account.
/// </summary>
public sealed record DemoUser(
    string UserId,
    string DisplayName,
    string Email,
    string? AvatarUrl,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Groups);

/// <summary>
/// The demo accounts the built-in identity service signs in; no password is involved.
/// </summary>
public static class DemoUsers
{
    public static DemoUser Admin { get; } = new("demo-admin", "Demo Admin", "admin@demo.local", null, ["admin", "user"], ["administrators"]);

    public static DemoUser Alice { get; } = new("demo-alice", "Alice Chen", "alice@demo.local", null, ["user", "manager"], ["sales"]);

    public static DemoUser Bob { get; } = new("demo-bob", "Bob Li", "bob@demo.local", null, ["user", "developer"], ["engineering"]);

    public static IReadOnlyList<DemoUser> GetAll() => [Admin, Alice, Bob];
}
