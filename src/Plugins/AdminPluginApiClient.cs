/*
 * Wraps the admin plugin HTTP endpoints and turns their DTOs into admin view models. Every public
 * call ends by combining the server's plugin catalog with a list of runtime descriptors through
 * Merge, so callers always receive a fresh AdminPluginSnapshot along with any operation-specific
 * data. Reload and install first POST and check the status code, then re-read the catalog so the
 * snapshot reflects the change. The only state is the injected HttpClient, whose base address must
 * resolve the relative "/api/admin/plugins" paths, and one static serializer options instance.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrinoRex.Admin.Plugins;

public sealed class AdminPluginApiClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so server JSON binds to the
    /// PascalCase DTO properties; this one static instance is reused by every request and response.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    /// <summary>
    /// The client is stored as given; this class neither creates nor disposes it, and every
    /// relative path below depends on its BaseAddress.
    /// </summary>
    public AdminPluginApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<AdminPluginSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // GetFromJsonAsync throws on a non-success status, while a literal JSON null body yields
        // an empty DTO instead, so Merge never receives null.
        var catalog = await _httpClient.GetFromJsonAsync<PluginCatalogSnapshotDto>(
                              "/api/admin/plugins",
                              JsonOptions,
                              cancellationToken)
                              .ConfigureAwait(false) ?? new PluginCatalogSnapshotDto();
        // Runs only after the catalog request completes; the two GETs are sequential, not
        // parallel.
        var runtimes = await _httpClient.GetFromJsonAsync<IReadOnlyList<PluginRuntimeDescriptorDto>>(
                              "/api/admin/plugins/runtime",
                              JsonOptions,
                              cancellationToken)
                              .ConfigureAwait(false) ?? [];
        return Merge(catalog, runtimes);
    }

    /// <summary>
    /// Triggers a server-side reload, then builds the snapshot from a fresh catalog plus the
    /// runtime list carried in the reload response, without calling the runtime endpoint.
    /// </summary>
    public async Task<AdminPluginReloadResult> ReloadAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync("/api/admin/plugins/reload", null, cancellationToken)
                                              .ConfigureAwait(false);
        // Throws HttpRequestException on a non-success status before the body is read, so a failed
        // reload never produces a result object.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<PluginLoadResultDto>(JsonOptions, cancellationToken)
                                    .ConfigureAwait(false) ?? new PluginLoadResultDto();
        // The catalog is fetched after the reload so entry statuses describe the state the reload
        // produced.
        var catalog = await _httpClient.GetFromJsonAsync<PluginCatalogSnapshotDto>(
                              "/api/admin/plugins",
                              JsonOptions,
                              cancellationToken)
                              .ConfigureAwait(false) ?? new PluginCatalogSnapshotDto();
        return new AdminPluginReloadResult
        {
            Snapshot = Merge(catalog, result.Plugins),
            Diagnostics = result.Diagnostics,
            ClientReloadRequired = result.ClientReloadRequired,
            ServerRestartRequired = result.ServerRestartRequired
        };
    }

    /// <summary>
    /// Sends only the directory path as a JSON body; no files are uploaded, so the path has to be
    /// meaningful to the server that receives it.
    /// </summary>
    public async Task<AdminPluginInstallResult> InstallDirectoryAsync(
        string sourceDirectory,
        AdminPluginInstallOptions options,
        CancellationToken cancellationToken = default)
    {
        var request = new PluginInstallDirectoryRequestDto
        {
            SourceDirectory = sourceDirectory,
            Replace = options.Replace,
            LoadAfterInstall = options.LoadAfterInstall,
            ApproveHighRisk = options.ApproveHighRisk
        };

        using var response = await _httpClient.PostAsJsonAsync(
                                                  "/api/admin/plugins/install-directory",
                                                  request,
                                                  JsonOptions,
                                                  cancellationToken)
                                              .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<PluginInstallResultDto>(JsonOptions, cancellationToken)
                                    .ConfigureAwait(false) ?? new PluginInstallResultDto();
        return await ToInstallResultAsync(result, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AdminPluginInstallResult> InstallPackageAsync(
        Stream packageStream,
        string fileName,
        AdminPluginInstallOptions options,
        CancellationToken cancellationToken = default)
    {
        // Disposing the form and the StreamContent at method exit also disposes packageStream, so
        // the caller cannot reuse that stream afterwards.
        using var form = new MultipartFormDataContent();
        using var content = new StreamContent(packageStream);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The part name "package" and the supplied file name are what the server sees as the
        // uploaded file.
        form.Add(content, "package", fileName);
        // These form fields carry bool.ToString text, "True" or "False", rather than JSON
        // literals.
        form.Add(new StringContent(options.Replace.ToString()), "replace");
        form.Add(new StringContent(options.LoadAfterInstall.ToString()), "loadAfterInstall");
        form.Add(new StringContent(options.ApproveHighRisk.ToString()), "approveHighRisk");

        using var response = await _httpClient.PostAsync("/api/admin/plugins/install-package", form, cancellationToken)
                                              .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<PluginInstallResultDto>(JsonOptions, cancellationToken)
                                    .ConfigureAwait(false) ?? new PluginInstallResultDto();
        return await ToInstallResultAsync(result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared tail of both install paths: it re-reads the catalog and picks a runtime list, then
    /// copies the install DTO into the result with a merged snapshot.
    /// </summary>
    private async Task<AdminPluginInstallResult> ToInstallResultAsync(
        PluginInstallResultDto result,
        CancellationToken cancellationToken)
    {
        var catalog = await _httpClient.GetFromJsonAsync<PluginCatalogSnapshotDto>(
                              "/api/admin/plugins",
                              JsonOptions,
                              cancellationToken)
                              .ConfigureAwait(false) ?? new PluginCatalogSnapshotDto();
        // The ?? operators group from the right, so the runtime endpoint is called only when the
        // install response has no load result or that result has no plugin list, and a null
        // runtime body becomes an empty list.
        var runtimes = result.LoadResult?.Plugins ?? await _httpClient.GetFromJsonAsync<IReadOnlyList<PluginRuntimeDescriptorDto>>(
                                     "/api/admin/plugins/runtime",
                                     JsonOptions,
                                     cancellationToken)
                                 .ConfigureAwait(false) ?? [];
        // Reload and restart flags are true if either the install or its load result asks for
        // them; comparing with true treats a missing load result as false.
        return new AdminPluginInstallResult
        {
            Succeeded = result.Succeeded,
            Status = result.Status,
            PluginId = result.PluginId,
            DisplayName = result.DisplayName,
            Version = result.Version,
            InstalledDirectory = result.InstalledDirectory,
            Replaced = result.Replaced,
            ApprovalRequired = result.ApprovalRequired,
            ApprovalReasons = result.ApprovalReasons,
            Diagnostics = result.Diagnostics,
            Warnings = result.Warnings,
            ClientReloadRequired = result.ClientReloadRequired || result.LoadResult?.ClientReloadRequired == true,
            ServerRestartRequired = result.ServerRestartRequired || result.LoadResult?.ServerRestartRequired == true,
            Snapshot = Merge(catalog, runtimes)
        };
    }

    /// <summary>
    /// Catalog entries are primary: each non-blank manifest id is paired with its runtime
    /// descriptor by exact, case-sensitive match, and runtimes matched by no catalog id are
    /// appended afterwards as runtime-only rows.
    /// </summary>
    private static AdminPluginSnapshot Merge(
        PluginCatalogSnapshotDto catalog,
        IReadOnlyList<PluginRuntimeDescriptorDto> runtimes)
    {
        // Descriptors with blank ids are left out of the lookup; two descriptors sharing a
        // non-blank id make ToDictionary throw ArgumentException.
        var runtimeById = runtimes
                          .Where(runtime => !string.IsNullOrWhiteSpace(runtime.PluginId))
                          .ToDictionary(runtime => runtime.PluginId, StringComparer.Ordinal);
        var plugins = new List<AdminPluginSummary>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in catalog.Entries)
        {
            var id = entry.Manifest.Id;
            // Catalog entries with a blank manifest id are dropped from the result entirely.
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            runtimeById.TryGetValue(id, out var runtime);
            plugins.Add(ToSummary(entry, runtime));
            // Duplicate catalog ids each still produce a row; the set only records which ids were
            // matched so the second loop can skip their runtimes.
            seen.Add(id);
        }

        // Every runtime whose id was not recorded, including any with a blank id, becomes a row
        // without manifest data.
        foreach (var runtime in runtimes.Where(runtime => !seen.Contains(runtime.PluginId)))
        {
            plugins.Add(ToRuntimeOnlySummary(runtime));
        }

        // Rows sort by display name ignoring case, then by id ordinally for ties; for example
        // "alpha" precedes "Beta", and two rows both named "Logs" order by their ids.
        return new AdminPluginSnapshot
        {
            PluginDirectory = catalog.PluginDirectory,
            Plugins = plugins
                      .OrderBy(plugin => plugin.DisplayName, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(plugin => plugin.Id, StringComparer.Ordinal)
                      .ToList(),
            Diagnostics = catalog.Diagnostics
        };
    }

    /// <summary>
    /// Runtime is null when no descriptor matched this entry; the summary then has no endpoints and
    /// RuntimeLoaded is false.
    /// </summary>
    private static AdminPluginSummary ToSummary(
        PluginCatalogEntryDto entry,
        PluginRuntimeDescriptorDto? runtime)
    {
        var manifest = entry.Manifest;
        var endpoints = runtime?.Endpoints.Select(ToEndpoint).ToList() ?? [];
        // A blank display name falls back to the id; the reload and restart flags are true if
        // either the catalog entry or the runtime asks; a null Ui leaves nav items and settings
        // sections empty, while Permissions is read without a null check.
        return new AdminPluginSummary
        {
            Id = manifest.Id,
            DisplayName = string.IsNullOrWhiteSpace(manifest.DisplayName) ? manifest.Id : manifest.DisplayName,
            Version = manifest.Version,
            Publisher = manifest.Publisher,
            Description = manifest.Description,
            Status = FormatStatus(entry.Status),
            Trust = manifest.Trust,
            ManifestPath = entry.ManifestPath,
            PluginDirectory = entry.PluginDirectory,
            PagesAssemblyPath = entry.PagesAssemblyPath,
            RoutePrefix = manifest.Ui?.RoutePrefix,
            RuntimeLoaded = runtime is not null,
            ClientReloadRequired = entry.ClientReloadRequired || runtime?.ClientReloadRequired == true,
            ServerRestartRequired = entry.ServerRestartRequired || runtime?.ServerRestartRequired == true,
            RequestedCapabilities = manifest.RequestedCapabilities,
            Endpoints = endpoints,
            NavItems = manifest.Ui?.Nav.Select(ToNavItem).ToList() ?? [],
            SettingsSections = manifest.Ui?.SettingsSections.Select(ToSettingsSection).ToList() ?? [],
            Permissions = manifest.Permissions.Select(ToPermission).ToList(),
            Storage = manifest.Storage is null ? null : ToStorage(manifest.Storage),
            Errors = entry.Errors,
            Warnings = entry.Warnings
        };
    }

    /// <summary>
    /// Runtime-only rows always report status "Loaded" with RuntimeLoaded set, and leave
    /// manifest-only fields such as publisher, permissions, nav items and storage at their
    /// defaults.
    /// </summary>
    private static AdminPluginSummary ToRuntimeOnlySummary(PluginRuntimeDescriptorDto runtime)
    {
        return new AdminPluginSummary
        {
            Id = runtime.PluginId,
            DisplayName = string.IsNullOrWhiteSpace(runtime.DisplayName) ? runtime.PluginId : runtime.DisplayName,
            Version = runtime.Version,
            Status = "Loaded",
            RuntimeLoaded = true,
            ClientReloadRequired = runtime.ClientReloadRequired,
            ServerRestartRequired = runtime.ServerRestartRequired,
            Endpoints = runtime.Endpoints.Select(ToEndpoint).ToList()
        };
    }

    /// <summary>
    /// This and the following mappers copy DTO fields one-to-one into the matching admin types.
    /// </summary>
    private static AdminPluginEndpointRoute ToEndpoint(PluginEndpointRouteDto endpoint)
    {
        return new AdminPluginEndpointRoute
        {
            Method = endpoint.Method,
            Route = endpoint.Route,
            RequiredPolicies = endpoint.RequiredPolicies
        };
    }

    private static AdminPluginNavItem ToNavItem(PluginNavItemManifestDto item)
    {
        return new AdminPluginNavItem
        {
            Slot = item.Slot,
            Title = item.Title,
            Route = item.Route,
            Icon = item.Icon,
            RequiredPolicies = item.RequiredPolicies
        };
    }

    private static AdminPluginSettingsSection ToSettingsSection(PluginSettingsSectionManifestDto section)
    {
        return new AdminPluginSettingsSection
        {
            Slot = section.Slot,
            Title = section.Title,
            Route = section.Route,
            Icon = section.Icon,
            RequiredPolicies = section.RequiredPolicies
        };
    }

    private static AdminPluginPermission ToPermission(PluginPermissionManifestDto permission)
    {
        return new AdminPluginPermission
        {
            Name = permission.Name,
            DisplayName = permission.DisplayName,
            Risk = permission.Risk,
            Description = permission.Description
        };
    }

    private static AdminPluginStorage ToStorage(PluginStorageManifestDto storage)
    {
        return new AdminPluginStorage
        {
            Mode = storage.Mode,
            Provider = storage.Provider,
            Schema = storage.Schema,
            ConnectionSecret = storage.ConnectionSecret,
            DataRetention = storage.DataRetention
        };
    }

    /// <summary>
    /// Accepts the status either as a string or as a numeric value and returns display text for
    /// both forms.
    /// </summary>
    private static string FormatStatus(JsonElement status)
    {
        // Integers map to names, for example 2 gives "Invalid" and 9 gives "Status 9"; a number
        // such as 1.5 fails TryGetInt32 and, like null or any other kind, yields "Unknown".
        return status.ValueKind switch
        {
            JsonValueKind.String => status.GetString() ?? "Unknown",
            JsonValueKind.Number when status.TryGetInt32(out var statusCode) => statusCode switch
            {
                0 => "Loaded",
                1 => "Disabled",
                2 => "Invalid",
                3 => "UnsupportedTrust",
                4 => "IncompatibleHost",
                _ => $"Status {statusCode}"
            },
            _ => "Unknown"
        };
    }
}

/// <summary>
/// Collections default to empty arrays, so a snapshot created without them can be enumerated
/// without null checks.
/// </summary>
public sealed record AdminPluginSnapshot
{
    public string? PluginDirectory { get; init; }

    public IReadOnlyList<AdminPluginSummary> Plugins { get; init; } = Array.Empty<AdminPluginSummary>();

    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();
}
