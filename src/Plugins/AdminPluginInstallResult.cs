/*
 * Describes the outcome of an install attempt. An unset result defaults to a failed, unsucceeded
 * state with empty lists, a new snapshot and false flags, so callers set only what applies.
 */
namespace BrinoRex.Admin.Plugins;

public sealed record AdminPluginInstallResult
{
    public bool Succeeded { get; init; }

    /// <summary>
    /// Starts as "failed", so it agrees with Succeeded being false until both are set.
    /// </summary>
    public string Status { get; init; } = "failed";

    public string? PluginId { get; init; }

    public string? DisplayName { get; init; }

    public string? Version { get; init; }

    public string? InstalledDirectory { get; init; }

    public bool Replaced { get; init; }

    public bool ApprovalRequired { get; init; }

    /// <summary>
    /// Defaults to empty arrays rather than null, so callers can enumerate these lists without null
    /// checks.
    /// </summary>
    public IReadOnlyList<string> ApprovalReasons { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public bool ClientReloadRequired { get; init; }

    public bool ServerRestartRequired { get; init; }

    public AdminPluginSnapshot Snapshot { get; init; } = new();
}
