/*
 * Tests the plugins page model, the plugin runtime page and the sidebar against the plugin host
 * served to tests. PluginSource writes a plugin.json manifest into a new temporary folder, so
 * every install uses its own id and cannot collide with another test. The install tests walk
 * through the host's answers in turn: approval required for high risk, success, already-installed,
 * replace, and refusal for a missing folder or a stream that is not a zip.
 */
using System.Text.Json;
using BrinoRex.Admin.Layout;
using BrinoRex.Admin.Pages;
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Admin.Plugins;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

/// <summary>
/// The plugins page model, runtime page and sidebar against the stand-in plugin host. Each
/// install test writes a plugin folder of its own, with its own id.
/// </summary>
public class PluginTests : AdminTestContext
{
    /// <summary>
    /// The manifest holds the id, a sidebar nav item, one permission whose risk the caller chooses
    /// and one GET endpoint. The folder is named by a new GUID and left on disk.
    /// </summary>
    private static string PluginSource(string id, string risk = "low")
    {
        var directory = Path.Combine(Path.GetTempPath(), "brinorex-test-plugin-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "plugin.json"), JsonSerializer.Serialize(new
        {
            id,
            displayName = "Plugin " + id,
            version = "1.0.0",
            trust = "trusted-local",
            ui = new { routePrefix = "/plugins/" + id, nav = new[] { new { slot = "sidebar", title = "Open " + id, route = "/plugins/" + id } } },
            permissions = new[] { new { name = id + ".use", displayName = "Use", risk } },
            endpoints = new[] { new { method = "GET", route = "summary" } }
        }));
        return directory;
    }

    private async Task<AdminPluginsPageModel> PageModelAsync()
    {
        var model = await CreateModelAsync<AdminPluginsPageModel>();
        // Waits until Loading is false and the list is non-empty before returning the model.
        await WaitUntilAsync(() => !model.Loading && model.Plugins.Count > 0);
        return model;
    }

    [Fact]
    public async Task CatalogAndRuntimeReachThePageModel()
    {
        var model = await PageModelAsync();
        var sample = model.Plugins.Single(plugin => plugin.Id == "hello-reports");
        Assert.True(sample.RuntimeLoaded);
        Assert.Equal("Loaded", sample.Status);
        Assert.True(sample.HasHealthEndpoint);
        Assert.Contains(sample.NavItems, item => item.Title == "Reports");
    }

    [Fact]
    public async Task InstallFromADirectoryNeedsApprovalAndReplace()
    {
        var model = await PageModelAsync();
        // The first six hex characters of a new GUID keep the id short and unique per run.
        var id = "risky-" + Guid.NewGuid().ToString("N")[..6];
        // A high-risk permission makes the first install answer with ApprovalRequired, and the
        // plugin is not added.
        model.SetInstallDirectoryPath(PluginSource(id, "high"));
        await model.InstallDirectoryAsync();
        Assert.True(model.LastInstallResult!.ApprovalRequired);
        Assert.DoesNotContain(model.Plugins, plugin => plugin.Id == id);

        model.SetApproveHighRisk(true);
        await model.InstallDirectoryAsync();
        Assert.True(model.LastInstallResult!.Succeeded);
        Assert.True(model.Plugins.Single(plugin => plugin.Id == id).RuntimeLoaded);

        // Installing the same folder again is refused as already-installed until replace is turned
        // on. The high-risk approval set above stays on for these calls.
        await model.InstallDirectoryAsync();
        Assert.Equal("already-installed", model.LastInstallResult!.Status);
        model.SetReplaceExistingPlugin(true);
        await model.InstallDirectoryAsync();
        Assert.True(model.LastInstallResult!.Replaced);
    }

    [Fact]
    public async Task InstallFromAMissingDirectoryShowsTheHostsAnswer()
    {
        var model = await PageModelAsync();
        model.SetInstallDirectoryPath("/no/such/plugin");
        await model.InstallDirectoryAsync();
        Assert.False(model.LastInstallResult!.Succeeded);
        Assert.Contains("does not exist", model.Error);
    }

    [Fact]
    public async Task UploadAPackageThenReload()
    {
        var model = await PageModelAsync();
        var id = "pkg-" + Guid.NewGuid().ToString("N")[..6];
        var package = new MemoryStream();
        // The plugin folder is zipped into memory, and the stream is rewound because writing
        // leaves it at the end.
        System.IO.Compression.ZipFile.CreateFromDirectory(PluginSource(id), package);
        package.Position = 0;
        await model.InstallPackageAsync(package, id + ".nplug");
        Assert.True(model.LastInstallResult!.Succeeded);
        Assert.Contains(model.Plugins, plugin => plugin.Id == id && plugin.RuntimeLoaded);

        // Reloading must keep the uploaded plugin loaded and set a status message.
        await model.ReloadPluginsAsync();
        Assert.Contains(model.Plugins, plugin => plugin.Id == id && plugin.RuntimeLoaded);
        Assert.NotNull(model.StatusMessage);
    }

    [Fact]
    public async Task APackageTooShortForAZipIsRefusedAsNotAnArchive()
    {
        var model = await PageModelAsync();
        // These nine bytes are shorter than a zip's 22-byte end-of-central-directory record, so
        // the host refuses them as not an archive.
        await model.InstallPackageAsync(new MemoryStream("not a zip"u8.ToArray()), "short.nplug");
        Assert.False(model.LastInstallResult!.Succeeded);
        Assert.Contains("not a valid .nplug archive", model.Error);
    }

    [Fact]
    public void RuntimePageShowsThePluginSummary()
    {
        var page = Render<AdminPluginRuntimePage>(parameters => parameters.Add(p => p.PluginSlug, "hello-reports"));
        // The page shows the summary endpoint's JSON, matched here by its indented pluginId field.
        page.WaitForAssertion(() => Assert.Contains("\"pluginId\": \"hello-reports\"", page.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task SidebarListsAllowedPluginItemsOnly()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var sidebar = Render<AdminSidebar>();
        // The sidebar must show the plugin's own route but not its /admin route.
        sidebar.WaitForAssertion(() => Assert.Contains("/plugins/hello-reports", sidebar.Markup), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("/plugins/hello-reports/admin", sidebar.Markup);
    }
}
