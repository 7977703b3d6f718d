/*
 * Exercises the admin app's data server features: the device authorization page model and client,
 * the remote notification bridge that copies a user's server inbox into a notification center, and
 * the module catalog that filters server-gated modules. The catalog decides by the module ids the
 * server reports as loaded. Each test signs in as a built-in user first, because the requests
 * carry that user's authorization. The refused-read test shows this by stripping the Authorization
 * header. The bridge tests check that changes made through one bridge instance are read back by a
 * new one, and that a failed read leaves the local copy alone.
 */
using System.Reflection;
using BrinoRex.Admin.DeviceAuthorization;
using BrinoRex.Admin.Modules;
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.App.Notifications;
using BrinoRex.Core.Notifications;
using BrinoRex.Identity.Builtin;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

/// <summary>Device authorizations, the notification inbox bridge and module status, against the stand-in data server.</summary>
public class DataServerPartsTests : AdminTestContext
{
    /// <summary>
    /// Minimal module UI whose id is also its display name, with no nav items. Only the gated flag
    /// differs between instances, so the catalog test can tell gated modules from ungated ones.
    /// </summary>
    private sealed class GatedModule(string id, bool gated = true) : IAdminModuleUi
    {
        public string ModuleId => id;
        public string DisplayName => id;
        public IReadOnlyList<AdminModuleNavItem> NavItems => [];
        public Assembly PagesAssembly => typeof(GatedModule).Assembly;
        public bool ServerGated => gated;
    }

    /// <summary>
    /// Status source that answers null, meaning the loaded modules are not known. The catalog must
    /// then show every module instead of hiding the gated ones, which is why three modules come
    /// back below.
    /// </summary>
    private sealed class UnknownStatus : IAdminModuleStatusSource
    {
        public Task<IReadOnlySet<string>?> GetLoadedModuleIdsAsync(CancellationToken cancellationToken = default) => Task.FromResult<IReadOnlySet<string>?>(null);
    }

    [Fact]
    public async Task DeviceModelChangesAPolicyAndRevokesADevice()
    {
        // Sign-in comes before the model is created, and the test waits for Loading to clear
        // before reading Apps.
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var model = await CreateModelAsync<AdminDeviceAuthorizationsPageModel>();
        await WaitUntilAsync(() => !model.Loading);
        Assert.Contains(model.Apps, app => app.AppKey == "workdesk" && app.EntitlementScope == "premium");

        // The policy is saved through the model and then read back through the client. This
        // confirms the value of 3 reached the server and did not stay only in the draft.
        await model.SelectAppAsync("helpdesk", "standard");
        model.SetMaxActiveDevicesDraft(3);
        await model.SavePolicyAsync();
        var client = Services.GetRequiredService<IAppDeviceAuthorizationAdminClient>();
        Assert.Equal(3, (await client.GetPolicyAsync("helpdesk", "standard")).MaxActiveDevices);

        // Selecting an app reloads Devices. Revoking updates that device in the list, so its
        // status and reason change and ActiveDeviceCount drops by exactly one.
        await model.SelectAppAsync("workdesk", "standard");
        var active = model.ActiveDeviceCount;
        Assert.True(active > 0);
        var device = model.Devices.First(d => d.Status == "Active");
        await model.RevokeDeviceAsync(device.Id, "Stolen");
        var revoked = model.Devices.Single(d => d.Id == device.Id);
        Assert.Equal(("Revoked", "Stolen"), (revoked.Status, revoked.DisabledReason));
        Assert.Equal(active - 1, model.ActiveDeviceCount);
        Assert.Null(model.Error);

        // An unknown app clears the selection and the device list and sets Error. The previous
        // app's devices are not kept on screen.
        await model.SelectAppAsync("no-such-app");
        Assert.False(model.HasSelectedApp);
        Assert.Empty(model.Devices);
        Assert.NotNull(model.Error);
    }

    [Fact]
    public async Task RevokingAnUnknownDeviceReturnsNull()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        // The client answers an unknown device id with null instead of throwing.
        Assert.Null(await Services.GetRequiredService<IAppDeviceAuthorizationAdminClient>().RevokeDeviceAsync("no-such-device", "test"));
    }

    [Fact]
    public async Task BridgeMirrorsTheInboxAndPushesChangesBack()
    {
        await Identity.LoginAsAsync(DemoUsers.Bob);
        var center = Services.GetRequiredService<IBrinoRexNotificationCenter>();
        var bridge = Services.GetRequiredService<IBrinoRexRemoteNotificationBridge>();
        // RefreshAsync pulls the signed-in user's server inbox into the shared center. The tuples
        // below pin how server items arrive: Server origin, unread and Active.
        await bridge.RefreshAsync();

        var alert = center.Notifications.Single(item => item.Title == "Plugin approval pending");
        Assert.Equal((BrinoRexNotificationKind.Alert, BrinoRexNotificationSeverity.Warning, BrinoRexNotificationAttention.Normal, BrinoRexNotificationAudience.HostAndApplications),
            (alert.Kind, alert.Severity, alert.Attention, alert.Audience));
        Assert.Equal((BrinoRexNotificationOrigin.Server, false, BrinoRexNotificationStatus.Active), (alert.Origin, alert.IsRead, alert.Status));

        // Each of these bridge calls writes to the server: the read flag, the status and a
        // deletion.
        await bridge.SetReadStateAsync(alert, true);
        await bridge.SetStateAsync(alert, "completed");
        var welcome = center.Notifications.Single(item => item.Title == "Welcome");
        await bridge.DeleteAsync(welcome);

        // A new center with its own bridge shows the changes were stored on the server.
        // LoadLocalAsync must find the alert read and Completed, and no Welcome item.
        var fresh = new BrinoRexNotificationCenter();
        // ActivatorUtilities fills the other constructor parameters from Services but takes the
        // new center as given. This bridge therefore writes into it and not into the registered
        // center.
        var reloaded = ActivatorUtilities.CreateInstance<BrinoRex.Admin.Services.AdminRemoteNotificationInboxBridge>(Services, (IBrinoRexNotificationCenter)fresh);
        await reloaded.LoadLocalAsync();
        var again = fresh.Notifications.Single(item => item.Title == "Plugin approval pending");
        Assert.Equal((true, BrinoRexNotificationStatus.Completed), (again.IsRead, again.Status));
        Assert.DoesNotContain(fresh.Notifications, item => item.Title == "Welcome");
    }

    [Fact]
    public async Task ARefusedInboxReadKeepsTheMirroredNotifications()
    {
        await Identity.LoginAsAsync(DemoUsers.Alice);
        var center = Services.GetRequiredService<IBrinoRexNotificationCenter>();
        var bridge = Services.GetRequiredService<IBrinoRexRemoteNotificationBridge>();
        await bridge.RefreshAsync();
        var mirrored = center.Notifications.Count;
        Assert.NotEqual(0, mirrored);

        // From here on every request loses its Authorization header, so the inbox read is refused.
        // LoadLocalAsync must keep the count already copied instead of clearing the center.
        BeforeSend = request =>
        {
            request.Headers.Authorization = null;
            return Task.CompletedTask;
        };
        await bridge.LoadLocalAsync();
        Assert.Equal(mirrored, center.Notifications.Count);
    }

    [Fact]
    public async Task CatalogHidesUnreportedGatedModulesUnlessTheStatusIsUnknown()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        // workdesk and billing are gated and help is not. The server reports workdesk as loaded
        // but not billing, so billing is hidden while help passes without any check. The order of
        // the modules is kept.
        IAdminModuleUi[] modules = [new GatedModule("workdesk"), new GatedModule("billing"), new GatedModule("help", gated: false)];
        var reported = new AdminModuleUiCatalog(modules, Services.GetRequiredService<IAdminModuleStatusSource>());
        Assert.Equal(["workdesk", "help"], (await reported.GetVisibleModulesAsync()).Select(module => module.ModuleId));

        var unknown = new AdminModuleUiCatalog(modules, new UnknownStatus());
        Assert.Equal(3, (await unknown.GetVisibleModulesAsync()).Count);
    }
}
