/*
 * Code-behind for the admin plugins page. It builds its page model from the service provider,
 * installs an uploaded plugin package through that model and maps plugin status and risk strings
 * to badge styles and short display text. Install failures are reported through the model instead
 * of being thrown.
 */
using BrinoRex.Admin.Plugins;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core.Identity;
using BrinoRex.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using System.IO;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminPluginsPage : LocalizedComponentBase
{
    /// <summary>
    /// Raised after every install attempt, whether it succeeded or failed.
    /// </summary>
    private int _packagePickCount;

    [Inject]
    private ICurrentUser CurrentUser { get; set; } = null!;

    private AdminPluginsPageModel CreateModel(IServiceProvider services)
        => ActivatorUtilities.CreateInstance<AdminPluginsPageModel>(services);

    /// <summary>
    /// Opening the stream and installing share one catch, so no exception escapes the file-input
    /// handler. The stream is disposed when the install ends.
    /// </summary>
    private async Task InstallPackageAsync(AdminPluginsPageModel model, InputFileChangeEventArgs e)
    {
        try
        {
            await using Stream stream = model.OpenPluginPackageReadStream(e.File);
            await model.InstallPackageAsync(stream, e.File.Name);
        }
        catch (Exception ex)
        {
            model.ReportInstallError($"Plugin package could not be read: {ex.Message}");
        }
        finally
        {
            _packagePickCount++;
        }
    }

    /// <summary>
    /// A "Loaded" status counts as success only while the plugin is also runtime-loaded. Otherwise,
    /// like any unrecognised status, it gets a warning badge.
    /// </summary>
    private static BadgeAppearance GetStatusAppearance(AdminPluginSummary plugin)
    {
        if (plugin.Status.Equals("Loaded", StringComparison.OrdinalIgnoreCase) && plugin.RuntimeLoaded)
        {
            return BadgeAppearance.Success;
        }

        if (plugin.Status.Equals("Invalid", StringComparison.OrdinalIgnoreCase)
            || plugin.Status.Equals("UnsupportedTrust", StringComparison.OrdinalIgnoreCase)
            || plugin.Status.Equals("IncompatibleHost", StringComparison.OrdinalIgnoreCase))
        {
            return BadgeAppearance.Danger;
        }

        return BadgeAppearance.Warning;
    }

    /// <summary>
    /// Matching ignores case. Any value besides "high" or "medium", unknown ones included, gets the
    /// info badge.
    /// </summary>
    private static BadgeAppearance GetRiskAppearance(string risk)
    {
        if (risk.Equals("high", StringComparison.OrdinalIgnoreCase))
        {
            return BadgeAppearance.Danger;
        }

        if (risk.Equals("medium", StringComparison.OrdinalIgnoreCase))
        {
            return BadgeAppearance.Warning;
        }

        return BadgeAppearance.Info;
    }

    /// <summary>
    /// For example, (1, "entry") gives "1 entry", (3, "entry") gives "3 entries" and (0, "plugin")
    /// gives "0 plugins".
    /// </summary>
    private static string FormatCount(int count, string noun)
    {
        return count == 1
            ? $"1 {noun}"
            : noun.EndsWith("y", StringComparison.OrdinalIgnoreCase)
                ? $"{count} {noun[..^1]}ies"
                : $"{count} {noun}s";
    }

    /// <summary>
    /// This yields "Provider / Mode" and adds " / schema X" only when the schema is not blank.
    /// </summary>
    private static string FormatStorage(AdminPluginSummary plugin)
    {
        return plugin.Storage is null
            ? "None"
            : plugin.Storage.Provider + " / " + plugin.Storage.Mode
              + (string.IsNullOrWhiteSpace(plugin.Storage.Schema) ? "" : " / schema " + plugin.Storage.Schema);
    }

    private static string PluginHealthUrl(AdminPluginSummary plugin)
    {
        // The id is escaped so that a space or slash stays inside one segment: "a b" becomes
        // "/plugins/a%20b/api/health".
        return "/plugins/" + Uri.EscapeDataString(plugin.Id) + "/api/health";
    }
}
