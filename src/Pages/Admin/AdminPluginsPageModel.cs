/*
 * Backs the admin plugin catalog page through AdminPluginApiClient: it loads a snapshot of the
 * plugins, diagnostics and plugin directory, reloads plugins, and installs them from a server-side
 * directory or an uploaded package stream. Each of these operations sets a busy flag, clears
 * Error, calls the client and merges the returned snapshot through ApplySnapshot. It then resets
 * the flag in a finally block with NotifyChanged, so the view re-renders on both success and
 * failure. Install options are built from the replace, load-after-install and high-risk approval
 * flags, which the view sets through the setter methods. The selection is kept on an id present in
 * the current list, or null.
 */
#pragma warning disable CS1591

using System.Collections.Generic;
using System.Linq;
using BrinoRex.Admin.Plugins;
using Microsoft.AspNetCore.Components.Forms;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using BrinoRex.Blazor.Presentation;

namespace BrinoRex.Admin.Pages.Admin
{
    [SxAgentObject("Admin Plugins", Name = "adminPlugins", Description = "Live admin plugin catalog and runtime status page object.")]
    [SxAgentRoute("/admin/plugins", DisplayName = "Plugins")]
    public sealed class AdminPluginsPageModel : SxPageModel
    {
        private readonly AdminPluginApiClient _plugins;
        /// <summary>
        /// The byte limit for reading an uploaded package, 268435456 bytes or 256 MiB. It is passed
        /// to IBrowserFile.OpenReadStream, which throws once a larger file is read.
        /// </summary>
        private const long MaxPluginPackageBytes = 268435456;

        /// <summary>
        /// Starts in the loading state with empty lists, so the counts are zero and SelectedPlugin
        /// is null until the first snapshot arrives. Loading after install defaults to on.
        /// </summary>
        public AdminPluginsPageModel(AdminPluginApiClient plugins)
        {
            _plugins = plugins;
            Loading = true;
            Plugins = Array.Empty<AdminPluginSummary>();
            Diagnostics = Array.Empty<string>();
            InstallDirectoryPath = "";
            LoadAfterInstall = true;
        }

        [SxAgentState("Number of plugin manifests discovered by the admin plugin catalog", Name = "plugin-count", Domain = "admin")]
        public int PluginCount => Plugins.Count;

        [SxAgentState("Number of plugins loaded into the admin runtime", Name = "loaded-plugin-count", Domain = "admin")]
        public int LoadedPluginCount => Plugins.Count(plugin => plugin.RuntimeLoaded);

        [SxAgentState("Number of plugin manifests with invalid catalog status", Name = "invalid-plugin-count", Domain = "admin")]
        public int InvalidPluginCount => Plugins.Count(plugin =>
            plugin.Status.Equals("Invalid", StringComparison.OrdinalIgnoreCase));

        [SxAgentState("Number of plugins whose latest load result requires the admin client to reload", Name = "client-reload-required-plugin-count", Domain = "admin")]
        public int ClientReloadRequiredPluginCount => Plugins.Count(plugin => plugin.ClientReloadRequired);

        [SxAgentState("Number of plugins whose latest load result requires a server restart", Name = "server-restart-required-plugin-count", Domain = "admin")]
        public int ServerRestartRequiredPluginCount => Plugins.Count(plugin => plugin.ServerRestartRequired);

        [SxAgentState("Selected plugin id on the admin plugin catalog page", Name = "selected-plugin-id", Domain = "admin")]
        public string? SelectedPluginAgentState => SelectedPluginId;

        public bool Loading { get; private set; }
        public bool Reloading { get; private set; }
        public bool Installing { get; private set; }
        public string? Error { get; private set; }
        public string? StatusMessage { get; private set; }
        public string? PluginDirectory { get; private set; }
        public IReadOnlyList<string> Diagnostics { get; private set; }
        public IReadOnlyList<AdminPluginSummary> Plugins { get; private set; }
        public string? SelectedPluginId { get; private set; }
        public string InstallDirectoryPath { get; private set; }
        public bool ReplaceExistingPlugin { get; private set; }
        public bool LoadAfterInstall { get; private set; }
        public bool ApproveHighRisk { get; private set; }
        public AdminPluginInstallResult? LastInstallResult { get; private set; }

        /// <summary>
        /// Uses ordinal comparison, and is null when nothing is selected or the selected id is not
        /// in the list.
        /// </summary>
        public AdminPluginSummary? SelectedPlugin => Plugins.FirstOrDefault(plugin =>
            plugin.Id.Equals(SelectedPluginId, StringComparison.Ordinal));

        protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
        {
            // The first load is awaited during initialization, so the page starts with either a
            // snapshot or an error.
            await LoadAsync(cancellationToken).ConfigureAwait(false);
        }

        [SxAgentAction("Reload installed admin plugins and refresh the manifest/runtime catalog", Name = "reload-admin-plugins", Domain = "admin")]
        public Task ReloadPluginsAsync()
        {
            // A wrapper without a token for agent use, like the parameterless
            // InstallDirectoryAsync below.
            return ReloadAsync(CancellationToken.None);
        }

        [SxAgentAction("Install a trusted local admin plugin from a server-side expanded plugin directory", Name = "install-admin-plugin-directory", Domain = "admin")]
        public Task InstallDirectoryAsync()
        {
            return InstallDirectoryAsync(CancellationToken.None);
        }

        public async Task LoadAsync(CancellationToken cancellationToken = default)
        {
            Loading = true;
            Error = null;
            NotifyChanged();

            try
            {
                AdminPluginSnapshot snapshot = await _plugins.GetSnapshotAsync(cancellationToken).ConfigureAwait(false);
                ApplySnapshot(snapshot);
                StatusMessage = null;
            }
            catch (Exception ex)
            {
                // On failure the catalog is emptied instead of showing stale data, and the
                // selection is cleared. StatusMessage keeps its previous value in that case.
                Error = "Plugin catalog is unavailable: " + ex.Message;
                Plugins = Array.Empty<AdminPluginSummary>();
                Diagnostics = Array.Empty<string>();
                PluginDirectory = null;
                SelectedPluginId = null;
            }
            finally
            {
                Loading = false;
                NotifyChanged();
            }
        }

        public async Task InstallDirectoryAsync(CancellationToken cancellationToken = default)
        {
            // A blank or whitespace-only path is rejected before the client is called, and
            // Installing is never set in that case.
            if (string.IsNullOrWhiteSpace(InstallDirectoryPath))
            {
                Error = "Plugin source directory is required.";
                NotifyChanged();
                return;
            }

            await InstallAsync(
                () => _plugins.InstallDirectoryAsync(InstallDirectoryPath, CreateInstallOptions(), cancellationToken),
                "directory").ConfigureAwait(false);
        }

        public async Task InstallPackageAsync(Stream packageStream, string fileName, CancellationToken cancellationToken = default)
        {
            // The file name is used both for the client call and as the fallback label in status
            // messages. The stream is not disposed here, so the caller owns it.
            await InstallAsync(
                () => _plugins.InstallPackageAsync(packageStream, fileName, CreateInstallOptions(), cancellationToken),
                fileName).ConfigureAwait(false);
        }

        public async Task ReloadAsync(CancellationToken cancellationToken = default)
        {
            Reloading = true;
            Error = null;
            StatusMessage = null;
            NotifyChanged();

            try
            {
                AdminPluginReloadResult result = await _plugins.ReloadAsync(cancellationToken).ConfigureAwait(false);
                ApplySnapshot(result.Snapshot);
                // Reload diagnostics replace those from the snapshot only when they are non-empty.
                // Example: with zero reload diagnostics, the list that ApplySnapshot just set
                // remains.
                Diagnostics = result.Diagnostics.Count > 0 ? result.Diagnostics : Diagnostics;
                // When both flags are reported, the server restart message takes precedence over
                // the client reload message.
                StatusMessage = result.ServerRestartRequired
                    ? "Plugins reloaded. One or more plugins reported that a server restart is required."
                    : result.ClientReloadRequired
                        ? "Plugins reloaded. Refresh the Admin UI to pick up client-side pages or navigation."
                        : "Plugins reloaded without requiring a server restart.";
            }
            catch (Exception ex)
            {
                Error = "Plugin reload failed: " + ex.Message;
            }
            finally
            {
                Reloading = false;
                NotifyChanged();
            }
        }

        public void SelectPlugin(string pluginId)
        {
            // An id not in the current list is ignored without notifying, so the selection always
            // names a listed plugin or is null.
            if (Plugins.Any(plugin => plugin.Id.Equals(pluginId, StringComparison.Ordinal)))
            {
                SelectedPluginId = pluginId;
                NotifyChanged();
            }
        }

        public void ClearStatus()
        {
            StatusMessage = null;
            NotifyChanged();
        }

        public void ReportInstallError(string message)
        {
            // Lets the view report failures that happen outside InstallAsync, such as reading the
            // uploaded file, and clears the busy flag.
            Installing = false;
            Error = message;
            StatusMessage = null;
            NotifyChanged();
        }

        public void SetInstallDirectoryPath(string? path)
        {
            InstallDirectoryPath = path ?? "";
            NotifyChanged();
        }

        public void SetReplaceExistingPlugin(bool value)
        {
            ReplaceExistingPlugin = value;
            NotifyChanged();
        }

        public void SetLoadAfterInstall(bool value)
        {
            LoadAfterInstall = value;
            NotifyChanged();
        }

        public void SetApproveHighRisk(bool value)
        {
            ApproveHighRisk = value;
            NotifyChanged();
        }

        public Stream OpenPluginPackageReadStream(IBrowserFile file)
        {
            return file.OpenReadStream(MaxPluginPackageBytes);
        }

        /// <summary>
        /// Keeps the selection if its id is still listed and otherwise falls back to the first
        /// plugin, while an empty list clears it. Example: with "b" selected and a new list of "a"
        /// and "c", the selection becomes "a".
        /// </summary>
        private void ApplySnapshot(AdminPluginSnapshot snapshot)
        {
            PluginDirectory = snapshot.PluginDirectory;
            Plugins = snapshot.Plugins;
            Diagnostics = snapshot.Diagnostics;

            if (Plugins.Count == 0)
            {
                SelectedPluginId = null;
                return;
            }

            if (SelectedPluginId == null || Plugins.All(plugin => !plugin.Id.Equals(SelectedPluginId, StringComparison.Ordinal)))
            {
                SelectedPluginId = Plugins[0].Id;
            }
        }

        private async Task InstallAsync(
            Func<Task<AdminPluginInstallResult>> install,
            string sourceLabel)
        {
            Installing = true;
            Error = null;
            StatusMessage = null;
            LastInstallResult = null;
            NotifyChanged();

            try
            {
                // The delegate builds the install options when it runs here, so it uses the flag
                // values current at that moment.
                AdminPluginInstallResult result = await install().ConfigureAwait(false);
                LastInstallResult = result;
                ApplySnapshot(result.Snapshot);
                Diagnostics = result.Diagnostics.Count > 0 ? result.Diagnostics : Diagnostics;

                // On success the installed plugin is selected when an id is returned. An approval
                // requirement is reported as a status rather than an error. Any other outcome
                // shows the first diagnostic, or the result Status when there are none.
                if (result.Succeeded)
                {
                    if (!string.IsNullOrWhiteSpace(result.PluginId))
                    {
                        SelectedPluginId = result.PluginId;
                    }

                    StatusMessage = result.ServerRestartRequired
                        ? "Installed " + FormatInstallSubject(result, sourceLabel) + ". A server restart is required before every contribution is active."
                        : result.ClientReloadRequired
                            ? "Installed " + FormatInstallSubject(result, sourceLabel) + ". Refresh the Admin UI to pick up client-side pages or navigation."
                            : "Installed " + FormatInstallSubject(result, sourceLabel) + ".";
                }
                else if (result.ApprovalRequired)
                {
                    StatusMessage = "Installation of " + FormatInstallSubject(result, sourceLabel) + " requires explicit approval for high-risk permissions or capabilities.";
                }
                else
                {
                    string diagnostic = result.Diagnostics.FirstOrDefault() ?? result.Status;
                    Error = "Plugin installation did not complete: " + diagnostic;
                }
            }
            catch (Exception ex)
            {
                Error = "Plugin installation failed: " + ex.Message;
            }
            finally
            {
                Installing = false;
                NotifyChanged();
            }
        }

        private AdminPluginInstallOptions CreateInstallOptions()
        {
            return new AdminPluginInstallOptions
            {
                Replace = ReplaceExistingPlugin,
                LoadAfterInstall = LoadAfterInstall,
                ApproveHighRisk = ApproveHighRisk
            };
        }

        /// <summary>
        /// Example: display name "Sample" with version "1.2" gives "Sample v1.2". A blank display
        /// name gives the fallback instead, which is the word "directory" or the package file name.
        /// </summary>
        private static string FormatInstallSubject(AdminPluginInstallResult result, string fallback)
        {
            return string.IsNullOrWhiteSpace(result.DisplayName)
                ? fallback
                : result.DisplayName + " v" + result.Version;
        }
    }
}
