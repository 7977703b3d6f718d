/*
 * Exercises the admin sessions, clients and shared-profile page models and pages against the test
 * context's identity services. Most tests first call SignInWithKeycloakAsync, because the session
 * and client figures they assert come from the current Keycloak-type server. Page models are built
 * with CreateModelAsync and polled with WaitUntilAsync until their loading flags clear. Rendered
 * pages are checked with bUnit WaitForAssertion, since their data arrives asynchronously after the
 * first render.
 */
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Admin.Pages.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

public class SessionsClientsProfilesTests : AdminTestContext
{
    /// <summary>
    /// Signs in as the admin demo user first, then saves a Keycloak-type server. The sessions and
    /// clients models read their data from that server.
    /// </summary>
    private async Task SignInWithKeycloakAsync()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        await SaveKeycloakServerAsync();
    }

    [Fact]
    public async Task SessionsModelCountsAndTerminatesStandInSessions()
    {
        await SignInWithKeycloakAsync();
        var model = await CreateModelAsync<AdminSessionsPageModel>();
        // Loading covers only the session list. The expected (3, 3, 2) means three sessions held
        // by three distinct users across two clients, so one client holds two of them.
        await WaitUntilAsync(() => !model.Loading);
        Assert.Equal((3, 3, 2), (model.TotalSessions, model.UniqueUsers, model.ClientsWithSessions));

        // Searching narrows FilteredSessions to a single match. ConfirmTerminate selects the
        // session that TerminateSession then ends, so it must be called first.
        model.SetSearchText("carol");
        var carol = Assert.Single(model.FilteredSessions);
        model.ConfirmTerminate(carol);
        await model.TerminateSession();
        // RefreshSessions reloads the data before each check, so the assertions see the server's
        // state after termination.
        await model.RefreshSessions();
        Assert.Equal(2, model.TotalSessions);
        Assert.DoesNotContain(model.Sessions, session => session.Username == "carol");

        // The terminate-all dialog is opened before TerminateAllSessions, following the page's own
        // flow. Afterwards both the list and the per-client count must drop to zero.
        model.SetTerminateAllDialogOpen(true);
        await model.TerminateAllSessions();
        await model.RefreshSessions();
        Assert.Empty(model.Sessions);
        Assert.Equal(0, model.ClientsWithSessions);
    }

    [Fact]
    public async Task SessionsModelEmptiesWhenTheServerIsNotKeycloak()
    {
        await SignInWithKeycloakAsync();
        var model = await CreateModelAsync<AdminSessionsPageModel>();
        // Statistics load separately from the list, so this waits on both flags and on the count.
        // The first session id is kept so the test can try to terminate it after switching
        // servers.
        await WaitUntilAsync(() => !model.Loading && !model.StatsLoading && model.TotalSessions == 3);
        var loaded = model.Sessions[0].Id;

        var data = await SaveServerAsync(new AdminServer { Name = "Data", Type = ServerType.DataServer, BaseUrl = "http://127.0.0.1:5080/dataserver" });
        // No refresh is called after switching to a data server, so the model must react to the
        // server change by itself. Terminating the earlier id then returns false.
        await Services.GetRequiredService<AdminContextService>().SetCurrentServerAsync(data);
        await WaitUntilAsync(() => model.TotalSessions == 0);
        Assert.Empty(model.Sessions);
        Assert.Equal((0, 0), (model.UniqueUsers, model.ClientsWithSessions));
        Assert.False(await model.TerminateSessionByIdAsync(loaded));
    }

    [Fact]
    public async Task ClientsModelCountsAndARegistrationShowsInTheList()
    {
        await SignInWithKeycloakAsync();
        var model = await CreateModelAsync<AdminClientsPageModel>();
        await WaitUntilAsync(() => !model.StatsLoading);
        // Three clients, all of them active, split into one confidential and two public, so the
        // last two counts add up to the total.
        Assert.Equal((3, 3, 1, 2), (model.TotalClients, model.ActiveClients, model.ConfidentialClients, model.PublicClients));

        // With a BrinoRex-type server made current, the rendered page is still expected to show
        // the same three client rows.
        var brinoRex = await SaveServerAsync(new AdminServer { Name = "BrinoRex identity", Type = ServerType.BrinoRex, BaseUrl = "http://127.0.0.1:5080/keycloak" });
        await Services.GetRequiredService<AdminContextService>().SetCurrentServerAsync(brinoRex);
        var page = Render<AdminClientsPage>();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".sx-admin-client-row").Count), TimeSpan.FromSeconds(10));

        // The first input in the register dialog takes the client id. The new row must appear
        // last, and the dialog's message bar must show a secret.
        page.Find("button:contains('Register client')").Click();
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".sx-dialog input.sx-input")));
        page.FindAll(".sx-dialog input.sx-input")[0].Change("billing-portal");
        page.Find(".sx-dialog-actions button:contains('Register')").Click();

        page.WaitForAssertion(() => Assert.Contains("billing-portal", page.FindAll(".sx-admin-client-row").Select(row => row.TextContent).Last()), TimeSpan.FromSeconds(10));
        page.WaitForAssertion(() => Assert.Contains("Secret:", page.Find(".sx-dialog .sx-message-bar").TextContent));
    }

    [Fact]
    public async Task ClientsPageDrawsItsStatsWhileTheyLoad()
    {
        await SignInWithKeycloakAsync();
        // Nothing waits for the model's statistics here. The rows must still appear while the
        // stats are loading.
        var page = Render<AdminClientsPage>();
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".sx-admin-client-row").Count), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task SharedProfilesPageShowsAChangeMadeOffItsRenderer()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var page = Render<SharedProfileAdminPage>();
        page.WaitForAssertion(() => Assert.Contains("Alice Chen", page.Markup), TimeSpan.FromSeconds(10));

        // The patch goes through the service rather than the page, so the rendered page must pick
        // up a change made outside its own renderer.
        await Services.GetRequiredService<ISharedProfileAdminService>().PatchProfileAsync(DemoUsers.Alice.UserId, new() { ["displayName"] = "Alice Renamed" });
        page.WaitForAssertion(() => Assert.Contains("Alice Renamed", page.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ProfilesModelCreatesPatchesAndDeletesThroughTheService()
    {
        var service = Services.GetRequiredService<ISharedProfileAdminService>();
        // No sign-in happens here; the profiles model works through ISharedProfileAdminService
        // directly.
        var model = await CreateModelAsync<AdminProfilesPageModel>();
        await WaitUntilAsync(() => !model.Loading);

        // A blank user id is rejected with false.
        Assert.False(await model.CreateProfileAsync(" "));
        Assert.True(await model.CreateProfileAsync("user-9", "Nina", "ja-JP"));
        Assert.Equal("Nina", (await service.GetAllProfilesAsync()).Single(profile => profile.UserId == "user-9").DisplayName);

        await WaitUntilAsync(() => model.Profiles.Any(profile => profile.UserId == "user-9"));
        // Only the display name and theme are passed. The language set at creation must survive,
        // as the tuple assertion checks.
        Assert.True(await model.UpdateProfileByIdAsync("user-9", displayName: "Nina K.", themePreference: "dark"));
        var patched = (await service.GetAllProfilesAsync()).Single(profile => profile.UserId == "user-9");
        Assert.Equal(("Nina K.", "dark", "ja-JP"), (patched.DisplayName, patched.ThemePreference, patched.PreferredLanguage));

        Assert.True(await model.DeleteProfileByIdAsync("user-9"));
        Assert.DoesNotContain(await service.GetAllProfilesAsync(), profile => profile.UserId == "user-9");
    }
}
