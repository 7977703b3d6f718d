/*
 * Immutable records with init-only properties that carry plugin admin data: the HTTP method, route
 * and required policies of a plugin endpoint, the outcome of loading plugins, a request to install
 * a plugin from a directory, and the outcome of that install, which can embed a load result.
 */
namespace BrinoRex.Admin.Plugins;

internal sealed record PluginEndpointRouteDto
{
    public string Method { get; init; } = "GET";

    public string Route { get; init; } = "";

    /// <summary>
    /// List properties start as empty collections, not null.
    /// </summary>
    public IReadOnlyList<string> RequiredPolicies { get; init; } = [];
}

internal sealed record PluginLoadResultDto
{
    public IReadOnlyList<PluginRuntimeDescriptorDto> Plugins { get; init; } = [];

    public IReadOnlyList<string> Diagnostics { get; init; } = [];

    public bool ClientReloadRequired { get; init; }

    public bool ServerRestartRequired { get; init; }
}

internal sealed record PluginInstallDirectoryRequestDto
{
    public string SourceDirectory { get; init; } = "";

    public bool Replace { get; init; }

    /// <summary>
    /// Defaults to true, so an install also asks for a load unless the request turns it off.
    /// </summary>
    public bool LoadAfterInstall { get; init; } = true;

    public bool ApproveHighRisk { get; init; }
}

internal sealed record PluginInstallResultDto
{
    public bool Succeeded { get; init; }

    /// <summary>
    /// Starts as "failed" while Succeeded starts false, so a result that sets neither reads as a
    /// failure.
    /// </summary>
    public string Status { get; init; } = "failed";

    public string? PluginId { get; init; }

    public string? DisplayName { get; init; }

    public string? Version { get; init; }

    public string? InstalledDirectory { get; init; }

    public bool Replaced { get; init; }

    public bool ApprovalRequired { get; init; }

    public IReadOnlyList<string> ApprovalReasons { get; init; } = [];

    public IReadOnlyList<string> Diagnostics { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public bool ClientReloadRequired { get; init; }

    public bool ServerRestartRequired { get; init; }

    /// <summary>
    /// Nullable; it stays null unless an initializer sets it.
    /// </summary>
    public PluginLoadResultDto? LoadResult { get; init; }
}
