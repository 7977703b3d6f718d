/*
 * Reports a reload's snapshot, its diagnostics, and whether clients must reload or the server must
 * restart. Fields left unset stay empty or false.
 */
namespace BrinoRex.Admin.Plugins;

public sealed record AdminPluginReloadResult
{
    public AdminPluginSnapshot Snapshot { get; init; } = new();

    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();

    public bool ClientReloadRequired { get; init; }

    public bool ServerRestartRequired { get; init; }
}
