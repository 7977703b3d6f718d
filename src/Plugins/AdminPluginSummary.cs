/*
 * Immutable records that summarise one admin plugin: identity, status and flags, declared
 * endpoints, navigation items, settings sections, permissions, storage, and diagnostic errors and
 * warnings. Text properties other than the required ones default to fixed strings, and list
 * properties default to empty lists, so an object initializer may omit them. HasHealthEndpoint is
 * derived from Endpoints rather than stored.
 */
namespace BrinoRex.Admin.Plugins;

public sealed record AdminPluginSummary
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required string Version { get; init; }

    public string Publisher { get; init; } = "";

    public string Description { get; init; } = "";

    /// <summary>
    /// When an initializer omits them, Status reads "Unknown" and Trust reads "trusted-local".
    /// </summary>
    public string Status { get; init; } = "Unknown";

    public string Trust { get; init; } = "trusted-local";

    public string ManifestPath { get; init; } = "";

    public string PluginDirectory { get; init; } = "";

    public string PagesAssemblyPath { get; init; } = "";

    public string RoutePrefix { get; init; } = "";

    public bool RuntimeLoaded { get; init; }

    public bool ClientReloadRequired { get; init; }

    public bool ServerRestartRequired { get; init; }

    public IReadOnlyList<string> RequestedCapabilities { get; init; } = [];

    public IReadOnlyList<AdminPluginEndpointRoute> Endpoints { get; init; } = [];

    public IReadOnlyList<AdminPluginNavItem> NavItems { get; init; } = [];

    public IReadOnlyList<AdminPluginSettingsSection> SettingsSections { get; init; } = [];

    public IReadOnlyList<AdminPluginPermission> Permissions { get; init; } = [];

    /// <summary>
    /// Null when the plugin declares no storage, including when an object initializer omits it;
    /// readers show "none" then.
    /// </summary>
    public AdminPluginStorage? Storage { get; init; }

    public IReadOnlyList<string> Errors { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// True when any endpoint uses GET, compared case-insensitively, and its route equals "health"
    /// after slashes are trimmed from both ends. For example "/health/" and "Health" match, but
    /// "/api/health" does not. An empty Endpoints list gives false.
    /// </summary>
    public bool HasHealthEndpoint =>
        Endpoints.Any(endpoint =>
            endpoint.Method.Equals("GET", StringComparison.OrdinalIgnoreCase)
            && endpoint.Route.Trim('/').Equals("health", StringComparison.OrdinalIgnoreCase));
}

public sealed record AdminPluginEndpointRoute
{
    /// <summary>
    /// Because Method defaults to "GET", an endpoint with only Route "health" set still counts as a
    /// health endpoint.
    /// </summary>
    public string Method { get; init; } = "GET";
    public string Route { get; init; } = "";
    public IReadOnlyList<string> RequiredPolicies { get; init; } = [];
}

public sealed record AdminPluginNavItem
{
    public string Slot { get; init; } = "sidebar";
    public string Title { get; init; } = "";
    public string Route { get; init; } = "";
    public string Icon { get; init; } = "";
    public IReadOnlyList<string> RequiredPolicies { get; init; } = [];
}

public sealed record AdminPluginSettingsSection
{
    /// <summary>
    /// The default slot is "settings" here, while nav items default to "sidebar".
    /// </summary>
    public string Slot { get; init; } = "settings";
    public string Title { get; init; } = "";
    public string Route { get; init; } = "";
    public string Icon { get; init; } = "";
    public IReadOnlyList<string> RequiredPolicies { get; init; } = [];
}
