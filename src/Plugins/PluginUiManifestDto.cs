namespace BrinoRex.Admin.Plugins;

/// <summary>
/// Mirrors the server-side <c>PluginUiManifestDto</c>. Empty manifest
/// (no UI surface declared) yields default values.
/// </summary>
internal sealed record PluginUiManifestDto
{
    /// <summary>
    /// Path of the plugin's Blazor pages assembly. Null / empty for
    /// backend-only plugins.
    /// </summary>
    public string PagesAssembly { get; init; } = "";

    /// <summary>Base URL path the plugin's pages mount under.</summary>
    public string RoutePrefix { get; init; } = "";

    /// <summary>Nav items the plugin contributes.</summary>
    public IReadOnlyList<PluginNavItemManifestDto> Nav { get; init; } = Array.Empty<PluginNavItemManifestDto>();

    /// <summary>
    /// Extra cards the plugin contributes to the Settings page.
    /// Mirrors <c>PluginUiManifestDto.SettingsSections</c>.
    /// </summary>
    public IReadOnlyList<PluginSettingsSectionManifestDto> SettingsSections { get; init; } = Array.Empty<PluginSettingsSectionManifestDto>();
}

/// <summary>Mirrors the server-side <c>PluginNavItemManifestDto</c>.</summary>
internal sealed record PluginNavItemManifestDto
{
    /// <summary>Slot placement; defaults to <c>"sidebar"</c>.</summary>
    public string Slot { get; init; } = "sidebar";

    /// <summary>Visible label in the nav.</summary>
    public string Title { get; init; } = "";

    /// <summary>Path the shell routes to.</summary>
    public string Route { get; init; } = "";

    /// <summary>Optional bootstrap icon class.</summary>
    public string? Icon { get; init; }

    /// <summary>Policies the user must hold to see the entry.</summary>
    public IReadOnlyList<string> RequiredPolicies { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Mirrors the server-side <c>PluginSettingsSectionManifestDto</c>.
/// Describes a card a plugin contributes to the built-in Settings page.
/// </summary>
internal sealed record PluginSettingsSectionManifestDto
{
    /// <summary>Slot the section renders into; defaults to <c>"settings"</c>.</summary>
    public string Slot { get; init; } = "settings";

    /// <summary>Visible card title.</summary>
    public string Title { get; init; } = "";

    /// <summary>Path of the page the section shows.</summary>
    public string Route { get; init; } = "";

    /// <summary>Optional bootstrap icon class shown next to the title.</summary>
    public string? Icon { get; init; }

    /// <summary>Policies the user must hold to see this entry.</summary>
    public IReadOnlyList<string> RequiredPolicies { get; init; } = Array.Empty<string>();
}

/// <summary>Mirrors the server-side <c>PluginStorageManifestDto</c>.</summary>
internal sealed record PluginStorageManifestDto
{
    /// <summary>Required storage mode.</summary>
    public string Mode { get; init; } = "host-database";

    /// <summary>Storage provider.</summary>
    public string Provider { get; init; } = "postgres";

    /// <summary>Optional plugin-owned schema name.</summary>
    public string? Schema { get; init; }

    /// <summary>Optional secret reference for plugin-owned-database mode.</summary>
    public string? ConnectionSecret { get; init; }

    /// <summary>Uninstall behaviour for the plugin's data.</summary>
    public string DataRetention { get; init; } = "retain-on-uninstall";
}

/// <summary>Mirrors the server-side <c>PluginPermissionManifestDto</c>.</summary>
internal sealed record PluginPermissionManifestDto
{
    /// <summary>Stable, namespaced permission name.</summary>
    public string Name { get; init; } = "";

    /// <summary>Operator-facing label.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Risk category; defaults to <c>"low"</c>.</summary>
    public string Risk { get; init; } = "low";

    /// <summary>Short operator-facing explanation of what calling the permission does.</summary>
    public string? Description { get; init; }
}

/// <summary>Mirrors the server-side <c>PluginRuntimeDescriptorDto</c>.</summary>
internal sealed record PluginRuntimeDescriptorDto
{
    /// <summary>Plugin identifier. Echoes the manifest's <c>id</c>.</summary>
    public string PluginId { get; init; } = "";

    /// <summary>Operator-facing display name.</summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Version from the manifest.</summary>
    public string Version { get; init; } = "";

    /// <summary>Registered endpoint routes.</summary>
    public IReadOnlyList<PluginEndpointRouteDto> Endpoints { get; init; } = Array.Empty<PluginEndpointRouteDto>();

    /// <summary>True when the operator must reload to see the plugin.</summary>
    public bool ClientReloadRequired { get; init; }

    /// <summary>True when a server restart is required to bind routes.</summary>
    public bool ServerRestartRequired { get; init; }
}
