/*
 * Immutable records describe plugins for an admin side: a public permission shape and a public
 * storage-settings shape, plus internal records for a catalog snapshot. Each snapshot entry
 * carries a manifest, its file paths, a status, errors, warnings and reload or restart flags. The
 * manifest nests permissions and optional UI and storage sections. Every string and list property
 * gets a non-null default, so an instance built with only some properties set still holds empty
 * strings and empty lists, not nulls.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.Admin.Plugins;

public sealed record AdminPluginPermission
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>
    /// Risk defaults to "low" when not set, while Name, DisplayName and Description default to
    /// empty.
    /// </summary>
    public string Risk { get; init; } = "low";
    public string Description { get; init; } = "";
}

public sealed record AdminPluginStorage
{
    public string Mode { get; init; } = "host-database";
    public string Provider { get; init; } = "postgres";
    public string Schema { get; init; } = "";
    public string ConnectionSecret { get; init; } = "";
    public string DataRetention { get; init; } = "retain-on-uninstall";
}

internal sealed record PluginCatalogSnapshotDto
{
    public string PluginDirectory { get; init; } = "";
    public IReadOnlyList<PluginCatalogEntryDto> Entries { get; init; } = Array.Empty<PluginCatalogEntryDto>();
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}

internal sealed record PluginCatalogEntryDto
{
    public PluginManifestDto Manifest { get; init; } = new();
    public string ManifestPath { get; init; } = "";
    public string PluginDirectory { get; init; } = "";
    public string EntryAssemblyPath { get; init; } = "";
    public string PagesAssemblyPath { get; init; } = "";
    /// <summary>
    /// Status has no initializer, so if never set it is default(JsonElement), whose ValueKind is
    /// Undefined; check that before reading it.
    /// </summary>
    public JsonElement Status { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public bool ClientReloadRequired { get; init; }
    public bool ServerRestartRequired { get; init; }
}

internal sealed record PluginManifestDto
{
    public string Schema { get; init; } = "brinorex.plugin.v1";
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Version { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Description { get; init; } = "";
    public string MinimumHostVersion { get; init; } = "";
    public string EntryAssembly { get; init; } = "";
    public string EntryType { get; init; } = "";
    public string Trust { get; init; } = "trusted-local";
    public IReadOnlyList<string> RequestedCapabilities { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Ui and Storage are the only nullable members here and have no default, so they stay null
    /// unless set.
    /// </summary>
    public PluginUiManifestDto? Ui { get; init; }
    public PluginStorageManifestDto? Storage { get; init; }
    public IReadOnlyList<PluginPermissionManifestDto> Permissions { get; init; } = Array.Empty<PluginPermissionManifestDto>();
}
