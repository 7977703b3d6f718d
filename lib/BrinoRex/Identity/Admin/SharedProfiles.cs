/*
 * Defines the shared profile record and its admin contract, plus an in-memory implementation that
 * seeds one profile per demo user in a dictionary keyed by user id. Reads return copies and
 * updates store a copy, so callers never hold the stored instances. Patching edits the stored
 * entry in place. Each change that takes effect raises ProfilesChanged. Nothing is persisted, so
 * the profiles last only as long as the service instance.
 */
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Identity.Admin;

/// <summary>A user's profile shared across applications.</summary>
public sealed class SharedProfile
{
    public string UserId { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public string? PreferredLanguage { get; set; }
    public string? ThemePreference { get; set; }
    public string? Timezone { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Lists and changes the shared profiles; <see cref="ProfilesChanged"/> fires after each change.</summary>
public interface ISharedProfileAdminService
{
    event Action? ProfilesChanged;

    Task<List<SharedProfile>> GetAllProfilesAsync();

    /// <summary>Creates the profile or replaces the one with the same user id.</summary>
    Task UpdateProfileAsync(string userId, SharedProfile profile);

    /// <summary>Sets the named fields (displayName, avatarUrl, preferredLanguage, themePreference, timezone).</summary>
    Task PatchProfileAsync(string userId, Dictionary<string, object?> updates);

    Task DeleteProfileAsync(string userId);
}

/// <summary>
/// The mock shared-profile service: profiles kept in memory for this app session, seeded with the
/// demo users'.
/// </summary>
public sealed class InMemorySharedProfileAdminService : ISharedProfileAdminService
{
    /// <summary>
    /// Seeded when the instance is created, with UpdatedAt set to that moment. ToDictionary throws
    /// on duplicate ids; the demo ids are distinct.
    /// </summary>
    private readonly Dictionary<string, SharedProfile> _profiles = DemoUsers.GetAll().ToDictionary(
        user => user.UserId,
        user => new SharedProfile { UserId = user.UserId, DisplayName = user.DisplayName, PreferredLanguage = "en-US", ThemePreference = "system", Timezone = "UTC", UpdatedAt = DateTimeOffset.UtcNow });

    public event Action? ProfilesChanged;

    /// <summary>
    /// Ordinal order by user id, for example demo-admin, demo-alice, demo-bob. Each entry is a
    /// copy, so editing a result changes nothing stored.
    /// </summary>
    public Task<List<SharedProfile>> GetAllProfilesAsync()
        => Task.FromResult(_profiles.Values.OrderBy(profile => profile.UserId, StringComparer.Ordinal).Select(Copy).ToList());

    public Task UpdateProfileAsync(string userId, SharedProfile profile)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        ArgumentNullException.ThrowIfNull(profile);
        // Storing a copy keeps later edits to the caller's object from reaching the store. The
        // userId argument overrides whatever profile.UserId holds.
        var stored = Copy(profile);
        stored.UserId = userId;
        stored.UpdatedAt = DateTimeOffset.UtcNow;
        _profiles[userId] = stored;
        ProfilesChanged?.Invoke();
        return Task.CompletedTask;
    }

    public Task PatchProfileAsync(string userId, Dictionary<string, object?> updates)
    {
        ArgumentNullException.ThrowIfNull(updates);
        // An unknown id throws rather than creating a profile; UpdateProfileAsync is the call that
        // creates one.
        if (!_profiles.TryGetValue(userId, out var profile))
        {
            throw new KeyNotFoundException($"No shared profile exists for '{userId}'.");
        }

        // Fields are applied in order. An unknown field throws partway through, which leaves the
        // earlier fields changed, UpdatedAt not bumped and no event raised.
        foreach (var (field, value) in updates)
        {
            // Values are stored as their string form, so 5 becomes "5" and null clears the field.
            var text = value?.ToString();
            // Names are matched case-sensitively, so "DisplayName" falls to the default and
            // throws.
            switch (field)
            {
                case "displayName": profile.DisplayName = text; break;
                case "avatarUrl": profile.AvatarUrl = text; break;
                case "preferredLanguage": profile.PreferredLanguage = text; break;
                case "themePreference": profile.ThemePreference = text; break;
                case "timezone": profile.Timezone = text; break;
                default: throw new ArgumentException($"'{field}' is not a shared profile field.", nameof(updates));
            }
        }

        profile.UpdatedAt = DateTimeOffset.UtcNow;
        ProfilesChanged?.Invoke();
        return Task.CompletedTask;
    }

    public Task DeleteProfileAsync(string userId)
    {
        // Removing a missing id does nothing and raises no event.
        if (_profiles.Remove(userId))
        {
            ProfilesChanged?.Invoke();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies all seven properties. A property added to SharedProfile must also be added here, or
    /// copies will drop it.
    /// </summary>
    private static SharedProfile Copy(SharedProfile profile) => new()
    {
        UserId = profile.UserId, DisplayName = profile.DisplayName, AvatarUrl = profile.AvatarUrl, PreferredLanguage = profile.PreferredLanguage,
        ThemePreference = profile.ThemePreference, Timezone = profile.Timezone, UpdatedAt = profile.UpdatedAt
    };
}
