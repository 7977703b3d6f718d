/*
 * Holds install choices: loading after install defaults to on, while replacing and approving high
 * risk default to off.
 */
namespace BrinoRex.Admin.Plugins;

public sealed record AdminPluginInstallOptions
{
    public bool Replace { get; init; }

    public bool LoadAfterInstall { get; init; } = true;

    public bool ApproveHighRisk { get; init; }
}
