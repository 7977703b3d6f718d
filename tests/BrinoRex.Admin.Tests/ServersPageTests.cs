/*
 * Drives the servers page through its markup. The test adds a server through the dialog, tests its
 * connection, then edits and deletes it, checking config storage after each step. Buttons are
 * picked by position, so the test depends on row button order: 0 tests the connection, 3 edits and
 * 4 deletes. A row has five buttons once the server has connected.
 */
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

public class ServersPageTests : AdminTestContext
{
    [Fact]
    public async Task ServersPageSavesTestsEditsAndDeletesAServer()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var storage = Services.GetRequiredService<IAdminConfigStorage>();
        var page = Render<AdminServersPage>();

        page.Find(".sx-admin-server-list-header button").Click();
        var inputs = page.FindAll(".sx-dialog input.sx-input");
        inputs[0].Change("Stand-in Keycloak");
        inputs[1].Change("http://127.0.0.1:5080/keycloak");
        // The second dialog action saves. The only saved server is expected to become the default.
        page.FindAll(".sx-dialog-actions button")[1].Click();
        var saved = Assert.Single(await storage.GetServersAsync());
        Assert.Equal("Stand-in Keycloak", saved.Name);
        Assert.True(saved.IsDefault);

        page.FindAll(".sx-admin-server-row button")[0].Click();
        page.WaitForAssertion(() => Assert.Contains("Connected", page.Find(".sx-admin-server-test").TextContent), TimeSpan.FromSeconds(10));
        // A successful connection test stamps LastConnectedAt in storage. .Result is used because
        // the polled predicate is synchronous.
        await WaitUntilAsync(() => storage.GetServersAsync().Result.Single().LastConnectedAt is not null);
        page.WaitForAssertion(() => Assert.Equal(5, page.FindAll(".sx-admin-server-row button").Count));

        page.FindAll(".sx-admin-server-row button")[3].Click();
        page.FindAll(".sx-dialog input.sx-input")[0].Change("Renamed");
        page.FindAll(".sx-dialog-actions button")[1].Click();
        Assert.Equal("Renamed", Assert.Single(await storage.GetServersAsync()).Name);
        Assert.Contains("Renamed", page.Find(".sx-message-bar").TextContent);

        // Deleting empties both storage and the rendered rows.
        page.FindAll(".sx-admin-server-row button")[4].Click();
        Assert.Empty(await storage.GetServersAsync());
        Assert.Empty(page.FindAll(".sx-admin-server-row"));
    }
}
