/*
 * Checks the admin server layer. It covers AdminContextService choosing and switching the current
 * server, the Keycloak admin provider reading users, roles and groups, and the URL rules for data
 * server endpoints. It also covers the overview page model's counts. Provider tests sign in first
 * because the answers depend on the signed-in user: without the admin role the server replies 403.
 */
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

public class IdentityServerTests : AdminTestContext
{
    /// <summary>
    /// Casts to the concrete Keycloak provider, so the test fails with an invalid cast if the
    /// factory returns some other provider for a Keycloak server.
    /// </summary>
    private KeycloakAdminProvider KeycloakProvider(AdminServer server)
        => (KeycloakAdminProvider)Services.GetRequiredService<IAdminProviderFactory>().CreateProvider(server);

    [Fact]
    public async Task ContextPicksTheDefaultServerAndRaisesChangedOnSwitch()
    {
        // Other is saved first and the Keycloak server second. InitializeAsync must still pick the
        // Keycloak server, with master as its realm.
        var other = await SaveServerAsync(new AdminServer { Name = "Other", BaseUrl = "http://127.0.0.1:5080/other" });
        var keycloak = await SaveKeycloakServerAsync();
        var context = Services.GetRequiredService<AdminContextService>();

        await context.InitializeAsync();
        Assert.Equal(keycloak.Id, context.CurrentServer!.Id);
        Assert.Equal("master", context.CurrentRealm);

        // The counter shows that one switch raises ContextChanged exactly once.
        var changes = 0;
        context.ContextChanged += () => changes++;
        await context.SetCurrentServerAsync(other);
        Assert.Equal(other.Id, context.CurrentServer!.Id);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task KeycloakProviderReadsUsersRolesAndGroupsFromTheStandIn()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var provider = KeycloakProvider(await SaveKeycloakServerAsync());

        // Pages are zero-based: with five users and page size two, page 2 holds only the fifth
        // user. Search ignores case, so ALI finds alice, and TotalCount counts the matches, not
        // all users.
        var firstPage = await provider.GetUsersAsync(new UserQuery { Page = 0, PageSize = 2 });
        var lastPage = await provider.GetUsersAsync(new UserQuery { Page = 2, PageSize = 2 });
        var found = await provider.GetUsersAsync(new UserQuery { Search = "ALI", PageSize = 10 });
        Assert.Equal(5, firstPage.TotalCount);
        Assert.Equal(2, firstPage.Items.Count);
        Assert.Single(lastPage.Items);
        Assert.Equal("alice", Assert.Single(found.Items).Username);
        Assert.Equal(1, found.TotalCount);
        Assert.Contains("admin", firstPage.Items.Single(user => user.Username == "admin").Roles);

        var roles = await provider.GetRolesAsync();
        // default-roles-master is marked as a system role and manager is not.
        Assert.True(roles.Single(role => role.Name == "default-roles-master").IsSystem);
        Assert.False(roles.Single(role => role.Name == "manager").IsSystem);

        var groups = await provider.GetGroupsAsync();
        var engineering = groups.Single(group => group.Name == "Engineering");
        Assert.True(engineering.HasChildren);
        Assert.Equal("/Engineering/Platform", Assert.Single(await provider.GetGroupChildrenAsync(engineering.Id)).Path);
    }

    [Fact]
    public async Task KeycloakProviderIsRefusedWithoutTheAdminRole()
    {
        await Identity.LoginAsAsync(DemoUsers.Bob);
        var provider = KeycloakProvider(await SaveKeycloakServerAsync());

        // The 403 surfaces as an HttpRequestException carrying StatusCode, not as an empty result.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetRolesAsync());
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, error.StatusCode);
    }

    [Fact]
    public void EndpointResolverPrefersTheDataServerAndDerivesFromTheSharedProfileApi()
    {
        // A non-blank data server URL wins, trimmed of spaces and a trailing slash. Otherwise the
        // second URL is used, with a trailing /api/shared-profiles/ removed. If both are blank or
        // null the result is null. NormalizeSharedProfileUrl goes the other way: it drops the
        // trailing slash and appends the path.
        Assert.Equal("http://ds.local", AdminServerEndpointResolver.ResolveDataServerUrl(" http://ds.local/ ", "http://other"));
        Assert.Equal("http://ds.local", AdminServerEndpointResolver.ResolveDataServerUrl(null, "http://ds.local/api/shared-profiles/"));
        Assert.Equal("http://main.local", AdminServerEndpointResolver.ResolveDataServerUrl("", "http://main.local"));
        Assert.Null(AdminServerEndpointResolver.ResolveDataServerUrl(" ", null));
        Assert.Equal("http://ds.local/api/shared-profiles", AdminServerEndpointResolver.NormalizeSharedProfileUrl("http://ds.local/"));
    }

    [Fact]
    public async Task OverviewCountsTheRealmForAnAdminAndFallsBackToDemoMode()
    {
        await SaveServerAsync(new AdminServer { Name = "Data", Type = ServerType.DataServer, BaseUrl = "http://127.0.0.1:5080/dataserver" });
        await SaveKeycloakServerAsync();
        await Identity.LoginAsAsync(DemoUsers.Admin);

        var model = await CreateModelAsync<AdminOverviewPageModel>();
        await WaitUntilAsync(() => !model.StatsLoading);

        // With a data server and a Keycloak server saved, the model still reports Demo mode. It
        // counts both servers and reads five users, four of them active.
        Assert.Equal(IdentityMode.Demo, model.IdentityMode);
        Assert.Equal(2, model.ServerCount);
        Assert.Equal(5, model.TotalUsers);
        Assert.Equal(4, model.ActiveUsers);
    }
}
