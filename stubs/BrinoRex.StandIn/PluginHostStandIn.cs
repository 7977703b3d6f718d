// Stand-in for the host backend's plugin host (/api/admin/plugins*, /plugins/{id}/api/*). Plugins
// are folders holding a plugin.json manifest under a plugin directory, read at start and on
// reload; installing copies a folder (or an unpacked .nplug package) in. Nothing is executed: a
// "loaded" plugin answers its summary, settings, capabilities and health from its manifest.
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.StandIn;

public sealed class PluginHost
{
    private const string ManifestFile = "plugin.json";
    private readonly object _gate = new();
    private readonly Dictionary<string, (JsonObject Manifest, DateTimeOffset LoadedAt)> _loaded = new(StringComparer.Ordinal);
    private List<JsonObject> _entries = [];
    private List<string> _diagnostics = [];

    public PluginHost(string pluginDirectory)
    {
        PluginDirectory = pluginDirectory;
        Directory.CreateDirectory(pluginDirectory);
        Reload();
    }

    public string PluginDirectory { get; }

    /// <summary>Reads every plugin folder again and loads the valid, trusted ones.</summary>
    public JsonObject Reload()
    {
        lock (_gate)
        {
            _loaded.Clear();
            foreach (var folder in Directory.GetDirectories(PluginDirectory))
            {
                var (manifest, errors) = ReadManifest(Path.Combine(folder, ManifestFile));
                if (errors.Count == 0 && (string?)manifest!["trust"] == "trusted-local")
                {
                    _loaded[(string)manifest["id"]!] = (manifest, DateTimeOffset.UtcNow);
                }
            }

            Scan();
            return LoadResult(clientReload: _loaded.Count > 0, serverRestart: false);
        }
    }

    /// <summary>The catalogue: each folder's manifest and whether it is loaded, invalid or untrusted.</summary>
    private void Scan()
    {
        _diagnostics = [];
        _entries = [];
        foreach (var folder in Directory.GetDirectories(PluginDirectory).Order(StringComparer.Ordinal))
        {
            var manifestPath = Path.Combine(folder, ManifestFile);
            if (!File.Exists(manifestPath))
            {
                _diagnostics.Add($"{Path.GetFileName(folder)}: no {ManifestFile}.");
                continue;
            }

            var (manifest, errors) = ReadManifest(manifestPath);
            var status = errors.Count > 0 ? "Invalid"
                : (string?)manifest!["trust"] != "trusted-local" ? "UnsupportedTrust"
                : _loaded.ContainsKey((string)manifest["id"]!) ? "Loaded" : "Disabled";
            _entries.Add(new JsonObject
            {
                ["manifestPath"] = manifestPath,
                ["pluginDirectory"] = folder,
                ["pagesAssemblyPath"] = manifest?["ui"]?["pagesAssembly"] is { } pages ? Path.Combine(folder, (string)pages!) : "",
                ["status"] = status,
                ["errors"] = new JsonArray([.. errors.Select(e => (JsonNode)e)]),
                ["warnings"] = new JsonArray(),
                ["clientReloadRequired"] = false,
                ["serverRestartRequired"] = false,
                ["manifest"] = manifest?.DeepClone() ?? new JsonObject { ["id"] = Path.GetFileName(folder) }
            });
        }
    }

    private static (JsonObject? Manifest, List<string> Errors) ReadManifest(string path)
    {
        if (!File.Exists(path))
        {
            return (null, [$"No {ManifestFile}."]);
        }

        try
        {
            var manifest = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace((string?)manifest?["id"])) errors.Add("The manifest has no id.");
            if (string.IsNullOrWhiteSpace((string?)manifest?["version"])) errors.Add("The manifest has no version.");
            return (manifest, errors);
        }
        catch (JsonException exception)
        {
            return (null, [$"The manifest is not valid JSON: {exception.Message}"]);
        }
    }

    private static JsonObject Runtime(JsonObject manifest) => new()
    {
        ["pluginId"] = (string?)manifest["id"],
        ["displayName"] = (string?)manifest["displayName"],
        ["version"] = (string?)manifest["version"],
        ["endpoints"] = manifest["endpoints"]?.DeepClone() ?? new JsonArray(),
        ["clientReloadRequired"] = manifest["ui"] is not null,
        ["serverRestartRequired"] = false
    };

    private JsonObject LoadResult(bool clientReload, bool serverRestart) => new()
    {
        ["plugins"] = new JsonArray([.. _loaded.Values.Select(p => (JsonNode)Runtime(p.Manifest))]),
        ["diagnostics"] = new JsonArray([.. _diagnostics.Select(d => (JsonNode)d)]),
        ["clientReloadRequired"] = clientReload,
        ["serverRestartRequired"] = serverRestart
    };

    public JsonObject Catalog()
    {
        lock (_gate)
        {
            return new JsonObject
            {
                ["pluginDirectory"] = PluginDirectory,
                ["diagnostics"] = new JsonArray([.. _diagnostics.Select(d => (JsonNode)d)]),
                ["entries"] = new JsonArray([.. _entries.Select(e => e.DeepClone())])
            };
        }
    }

    public JsonArray RuntimeList()
    {
        lock (_gate) return new JsonArray([.. _loaded.Values.Select(p => (JsonNode)Runtime(p.Manifest))]);
    }

    /// <summary>
    /// Copies a plugin folder in. Refused with succeeded:false when the source is missing or
    /// invalid, when the plugin is installed and replace is off, or when it asks for a high-risk
    /// permission that was not approved.
    /// </summary>
    public JsonObject Install(string sourceDirectory, bool replace, bool loadAfterInstall, bool approveHighRisk)
    {
        lock (_gate)
        {
            var manifestPath = Path.Combine(sourceDirectory, ManifestFile);
            if (!Directory.Exists(sourceDirectory) || !File.Exists(manifestPath))
            {
                return Result("invalid", [$"Plugin source directory '{sourceDirectory}' does not exist or has no {ManifestFile}."]);
            }

            var (manifest, errors) = ReadManifest(manifestPath);
            if (errors.Count > 0)
            {
                return Result("invalid", errors);
            }

            var id = (string)manifest!["id"]!;
            var target = Path.Combine(PluginDirectory, id);
            var exists = Directory.Exists(target);
            if (exists && !replace)
            {
                return Result("already-installed", [$"Plugin '{id}' is already installed; choose replace to overwrite it."], manifest);
            }

            var highRisk = (manifest["permissions"]?.AsArray() ?? [])
                .Where(p => string.Equals((string?)p?["risk"], "high", StringComparison.OrdinalIgnoreCase))
                .Select(p => $"Permission '{(string?)p!["name"]}' is high risk.")
                .ToList();
            if (highRisk.Count > 0 && !approveHighRisk)
            {
                var refused = Result("approval-required", [], manifest);
                refused["approvalRequired"] = true;
                refused["approvalReasons"] = new JsonArray([.. highRisk.Select(r => (JsonNode)r)]);
                return refused;
            }

            var wasLoaded = _loaded.ContainsKey(id);
            if (exists) Directory.Delete(target, recursive: true);
            CopyDirectory(sourceDirectory, target);
            if (loadAfterInstall)
            {
                _loaded[id] = (JsonNode.Parse(File.ReadAllText(Path.Combine(target, ManifestFile)))!.AsObject(), DateTimeOffset.UtcNow);
            }
            else
            {
                _loaded.Remove(id);
            }

            Scan();
            var result = Result("installed", [], manifest);
            result["succeeded"] = true;
            result["installedDirectory"] = target;
            result["replaced"] = exists;
            result["clientReloadRequired"] = manifest["ui"] is not null;
            result["serverRestartRequired"] = wasLoaded;
            result["loadResult"] = loadAfterInstall ? LoadResult(manifest["ui"] is not null, wasLoaded) : null;
            return result;
        }
    }

    public JsonObject InstallPackage(Stream package, bool replace, bool loadAfterInstall, bool approveHighRisk)
    {
        var unpacked = Path.Combine(Path.GetTempPath(), "brinorex-nplug-" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(package, unpacked);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentOutOfRangeException)
        {
            return Result("invalid", [$"The package is not a valid .nplug archive: {exception.Message}"]);
        }

        try
        {
            return Install(unpacked, replace, loadAfterInstall, approveHighRisk);
        }
        finally
        {
            Directory.Delete(unpacked, recursive: true);
        }
    }

    private static JsonObject Result(string status, IEnumerable<string> diagnostics, JsonObject? manifest = null) => new()
    {
        ["succeeded"] = false,
        ["status"] = status,
        ["pluginId"] = (string?)manifest?["id"],
        ["displayName"] = (string?)manifest?["displayName"],
        ["version"] = (string?)manifest?["version"],
        ["diagnostics"] = new JsonArray([.. diagnostics.Select(d => (JsonNode)d)]),
        ["approvalReasons"] = new JsonArray()
    };

    internal static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
    }

    /// <summary>A loaded plugin's own API, answered from its manifest.</summary>
    public IResult PluginApi(string id, string route)
    {
        lock (_gate)
        {
            if (!_loaded.TryGetValue(id, out var plugin)) return Results.NotFound(new { error = $"Plugin '{id}' is not loaded." });
            var manifest = plugin.Manifest;
            var declared = (manifest["endpoints"]?.AsArray() ?? []).Any(e => string.Equals(((string?)e?["route"])?.Trim('/'), route, StringComparison.OrdinalIgnoreCase));
            if (!declared) return Results.NotFound(new { error = $"Plugin '{id}' has no endpoint '{route}'." });
            return route switch
            {
                "summary" => Results.Json(new { pluginId = id, displayName = (string?)manifest["displayName"], version = (string?)manifest["version"], description = (string?)manifest["description"], loadedAt = plugin.LoadedAt }),
                "settings" => Results.Json(manifest["settings"] ?? new JsonObject()),
                "capabilities" => Results.Json(manifest["requestedCapabilities"] ?? new JsonArray()),
                "health" => Results.Json(new { status = "Healthy", pluginId = id, checkedAt = DateTimeOffset.UtcNow }),
                _ => Results.NotFound()
            };
        }
    }
}

public static class PluginHostStandIn
{
    public static void MapPluginHostStandIn(this WebApplication app)
    {
        var host = app.Services.GetRequiredService<PluginHost>();
        app.MapGet("/api/admin/plugins", () => Results.Json(host.Catalog()));
        app.MapGet("/api/admin/plugins/runtime", () => Results.Json(host.RuntimeList()));
        app.MapPost("/api/admin/plugins/reload", () => Results.Json(host.Reload()));
        app.MapPost("/api/admin/plugins/install-directory", (InstallDirectoryRequest request) =>
            Results.Json(host.Install(request.SourceDirectory ?? "", request.Replace, request.LoadAfterInstall, request.ApproveHighRisk)));
        app.MapPost("/api/admin/plugins/install-package", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("package") is not { } file) return Results.BadRequest(new { error = "A package file is required." });
            await using var stream = file.OpenReadStream();
            return Results.Json(host.InstallPackage(stream, IsTrue(form["replace"]), IsTrue(form["loadAfterInstall"]), IsTrue(form["approveHighRisk"])));
        }).DisableAntiforgery();
        app.MapGet("/plugins/{id}/api/{route}", (string id, string route) => host.PluginApi(id, route));
        app.MapFallback("/plugins/{id}/api/{**path}", () => Results.NotFound());
    }

    private static bool IsTrue(string? value) => bool.TryParse(value, out var result) && result;

    public sealed record InstallDirectoryRequest(string? SourceDirectory, bool Replace, bool LoadAfterInstall, bool ApproveHighRisk);
}
