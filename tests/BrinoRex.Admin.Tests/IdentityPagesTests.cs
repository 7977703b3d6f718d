/*
 * Tests the identity admin page models and the user list component against a saved Keycloak-type
 * server, mostly signed in as the admin. Several tests pin race ordering: HoldRequests parks
 * matching HTTP requests until released. A test can then start a load, change the server or
 * selection while that load is stuck, and check that the late reply does not overwrite the newer
 * state. Other tests cover failure paths, such as saved servers that cannot be parsed. The user
 * detail model tests cover profile and role edits, enabling and disabling, session termination and
 * deletion.
 */
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Blazor.Components.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

public class IdentityPagesTests : AdminTestContext
{
    /// <summary>
    /// Signs in, saves a Keycloak server and builds a provider for it. Tests that ignore the
    /// returned provider still need the sign-in and the saved server for their page models to load.
    /// </summary>
    private async Task<IAdminProvider> SignedInProviderAsync()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        return Services.GetRequiredService<IAdminProviderFactory>().CreateProvider(await SaveKeycloakServerAsync());
    }

    [Fact]
    public async Task UsersModelCountsTheRealmsUsers()
    {
        await SignedInProviderAsync();
        var model = await CreateModelAsync<AdminUsersPageModel>();
        await WaitUntilAsync(() => !model.StatsLoading);

        // Expected split: five users in total, four active, one admin and one disabled. Active
        // plus disabled accounts for all five.
        Assert.Equal((5, 4, 1, 1), (model.TotalUsers, model.ActiveUsers, model.AdminUsers, model.DisabledUsers));
    }

    /// <summary>Holds back the app's requests whose path ends so until the returned source is set.</summary>
    private TaskCompletionSource HoldRequests(string pathEnd, out Task reached)
    {
        // RunContinuationsAsynchronously stops the awaiting test code from running inline inside
        // TrySetResult or SetResult. Without it, that code would run inside the request hook or
        // inside the test's own release call.
        var held = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        reached = held.Task;
        // Replaces the hook for all later requests. A non-matching path passes at once. Every
        // matching request signals reached and then waits on release, so TrySetResult is used
        // because more than one request may match.
        BeforeSend = request =>
        {
            // Only the path is compared, so a query string does not affect the match. Any path
            // ending in pathEnd is held, not just an exact one.
            if (!request.RequestUri!.AbsolutePath.EndsWith(pathEnd)) return Task.CompletedTask;
            held.TrySetResult();
            return release.Task;
        };
        return release;
    }

    [Fact]
    public async Task UsersModelKeepsTheCountsOfTheServerChosenLast()
    {
        await SignedInProviderAsync();
        var model = await CreateModelAsync<AdminUsersPageModel>();
        await WaitUntilAsync(() => !model.StatsLoading);

        // The stats reload is held at its /users request while the current server switches to a
        // data server. After release, the newer server must win: TotalUsers ends at 0 with loading
        // finished, not at the held reply's five.
        var release = HoldRequests("/users", out var reached);
        var earlier = model.ReloadStatsAsync();
        await reached;
        var data = await SaveServerAsync(new AdminServer { Name = "Data", Type = ServerType.DataServer, BaseUrl = "http://127.0.0.1:5080/dataserver" });
        await Services.GetRequiredService<AdminContextService>().SetCurrentServerAsync(data);
        release.SetResult();
        await earlier;
        Assert.Equal((0, false), (model.TotalUsers, model.StatsLoading));
    }

    [Fact]
    public async Task StatsModelsEndLoadingWhenTheSavedServersCannotBeRead()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        // Text that is not JSON under the saved-servers key makes reading the server list fail.
        // Each model must still clear its loading flag, and the sessions model must report an
        // Error.
        LocalStorage.Items["brinorex.admin.servers"] = "not json";
        var users = await CreateModelAsync<AdminUsersPageModel>();
        var roles = await CreateModelAsync<AdminRolesPageModel>();
        var sessions = await CreateModelAsync<AdminSessionsPageModel>();
        await WaitUntilAsync(() => !users.StatsLoading && !roles.StatsLoading && !sessions.Loading);
        Assert.NotNull(sessions.Error);
    }

    [Fact]
    public async Task UserListPagesAndSearches()
    {
        await SignedInProviderAsync();
        // With page size two and five users, the pager shows three pages (2 + 2 + 1).
        var list = Render<SxAdminUserListConnected>(parameters => parameters.Add(p => p.PageSize, 2));
        list.WaitForAssertion(() => Assert.Equal(2, list.FindAll(".sx-admin-user-row").Count), TimeSpan.FromSeconds(10));
        Assert.Contains("Page 1 of 3", list.Markup);
        // The first row links to the admin user's detail page by user id.
        Assert.Equal("/admin/users/demo-admin", list.Find(".sx-admin-user-row a").GetAttribute("href"));

        // Clicking the second pager button must land on page 2.
        list.FindAll(".sx-resource-table-pager button")[1].Click();
        list.WaitForAssertion(() => Assert.Contains("Page 2 of 3", list.Markup));

        // Typing in the search box narrows the list to the one matching user.
        list.Find(".sx-search").Input("carol");
        list.WaitForAssertion(() => Assert.Equal("carol", list.Find(".sx-admin-user-row a").TextContent));
        Assert.Single(list.FindAll(".sx-admin-user-row"));
    }

    [Fact]
    public async Task RolesModelCountsSystemCompositeAndCustomRoles()
    {
        await SignedInProviderAsync();
        var model = await CreateModelAsync<AdminRolesPageModel>();
        await WaitUntilAsync(() => !model.StatsLoading);

        // Six roles split into three system and three custom. Composite is not a third bucket: one
        // of those six is composite, since 3 + 3 already makes 6.
        Assert.Equal(6, model.TotalRoles);
        Assert.Equal(3, model.SystemRoles);
        Assert.Equal(1, model.CompositeRoles);
        Assert.Equal(3, model.CustomRoles);
    }

    [Fact]
    public async Task GroupsModelCreatesAChildGroupAddsAMemberAndAssignsARole()
    {
        var provider = await SignedInProviderAsync();
        var model = await CreateModelAsync<AdminGroupsPageModel>();
        await WaitUntilAsync(() => model.Groups.Count > 0);
        var sales = model.Groups.Single(group => group.Name == "Sales");

        // A blank name is refused with false and creates nothing. The single child asserted next
        // confirms that no blank group was added.
        Assert.False(await model.CreateGroupAsync(" ", sales.Id));
        Assert.True(await model.CreateGroupAsync("Key Accounts", sales.Id));
        var child = Assert.Single(await provider.GetGroupChildrenAsync(sales.Id));
        // The child's path is the parent's path joined with the new name.
        Assert.Equal("/Sales/Key Accounts", child.Path);

        // Selecting the child makes it the target of the member and role calls that follow.
        await model.SelectGroup(child);
        Assert.True(await model.AddMemberByIdAsync("demo-bob"));
        var manager = (await provider.GetRolesAsync()).Single(role => role.Name == "manager");
        Assert.True(await model.AssignRoleByIdAsync(manager.Id));

        // Both changes are checked through the provider, so they must have reached the server and
        // not only the model.
        Assert.Equal("bob", Assert.Single(await provider.GetGroupMembersAsync(child.Id)).Username);
        Assert.Equal("manager", Assert.Single(await provider.GetGroupRolesAsync(child.Id)).Name);
    }

    [Fact]
    public async Task GroupsModelShowsTheMembersOfTheGroupSelectedLast()
    {
        await SignedInProviderAsync();
        var model = await CreateModelAsync<AdminGroupsPageModel>();
        await WaitUntilAsync(() => model.Groups.Count > 0 && !model.Loading);
        var engineering = model.Groups.Single(group => group.Name == "Engineering");

        // Engineering's members request is held while Sales is selected. Once released, the model
        // must keep Sales with its empty member list, not Engineering's members.
        var release = HoldRequests($"/groups/{engineering.Id}/members", out var reached);
        var earlier = model.SelectGroup(engineering);
        await reached;
        await model.SelectGroup(model.Groups.Single(group => group.Name == "Sales"));
        release.SetResult();
        await earlier;
        Assert.Equal("Sales", model.SelectedGroup!.Name);
        Assert.Empty(model.GroupMembers);
    }
}

/// <summary>
/// User detail model tests, each starting from demo-alice loaded by a signed-in admin. Edits,
/// roles, enabling and disabling, and sessions are checked through the model's own state.
/// </summary>
public class UserDetailModelTests : AdminTestContext
{
    /// <summary>
    /// Creates the detail model for id demo-alice and waits for its first load to end.
    /// </summary>
    private async Task<AdminUserDetailPageModel> LoadedAliceAsync()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var model = await CreateModelAsync<AdminUserDetailPageModel>("demo-alice");
        await WaitUntilAsync(() => !model.Loading);
        return model;
    }

    [Fact]
    public async Task ViewLoadsTheDemoUser()
    {
        var model = await LoadedAliceAsync();
        Assert.Equal("Alice Chen", model.UserDisplayName);
        Assert.Equal(["manager", "user"], model.AvailableRoles.Where(role => role.IsSelected).Select(role => role.Name).Order());
        // Two sessions are expected, which TerminateOneAndAllSessions relies on.
        Assert.Equal(2, model.UserSessionCount);
    }

    [Fact]
    public async Task SigningOutDuringALoadLeavesTheDetailsCleared()
    {
        var model = await LoadedAliceAsync();
        // The reload starts before sign-out and is awaited after it. It must end with User null
        // and no sessions, not with data fetched while still signed in.
        var load = model.LoadUserAsync();
        await Identity.LogoutAsync();
        await load;
        Assert.Null(model.User);
        Assert.Equal(0, model.UserSessionCount);
    }

    [Fact]
    public async Task EditProfileSavesTheEditedFields()
    {
        var model = await LoadedAliceAsync();
        model.OpenEditDialog();
        model.SetEditDisplayName("Alice C.");
        model.SetEditEmail("alice.c@demo.local");
        // SaveProfile returns synchronously, so the closed dialog and the new fields are checked
        // at once.
        model.SaveProfile();
        Assert.False(model.EditDialogOpen);
        Assert.Equal(("Alice C.", "alice.c@demo.local"), (model.User!.DisplayName, model.User.Email));
    }

    [Fact]
    public async Task EditRolesKeepsOnlyTheSelectedRoles()
    {
        var model = await LoadedAliceAsync();
        // IsSelected is set directly on the role entries. SaveRoles turns the selected set into
        // the user's roles, dropping manager and adding developer.
        model.AvailableRoles.Single(role => role.Name == "manager").IsSelected = false;
        model.AvailableRoles.Single(role => role.Name == "developer").IsSelected = true;
        model.SaveRoles();
        Assert.Equal(["developer", "user"], model.User!.Roles.Order());
    }

    [Fact]
    public async Task ResetPasswordClosesItsDialog()
    {
        var model = await LoadedAliceAsync();
        model.OpenResetPasswordDialog();
        model.ResetPassword();
        Assert.False(model.ResetPasswordDialogOpen);
    }

    [Fact]
    public async Task DisableAndEnableToggleTheUser()
    {
        var model = await LoadedAliceAsync();
        model.DisableUser();
        Assert.False(model.UserIsActive);
        model.EnableUser();
        Assert.True(model.UserIsActive);
    }

    [Fact]
    public async Task DeleteReturnsToTheUserList()
    {
        var model = await LoadedAliceAsync();
        // DeleteUser navigates back to the user list, shown by the NavigationManager's URI.
        await model.DeleteUser();
        Assert.EndsWith("/admin/users", Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task TerminateOneAndAllSessions()
    {
        var model = await LoadedAliceAsync();
        // Index 5 is past the two sessions, so it is refused with false. Index 0 removes one,
        // leaving 1.
        Assert.False(await model.TerminateSessionAtAsync(5));
        Assert.True(await model.TerminateSessionAtAsync(0));
        Assert.Equal(1, model.UserSessionCount);
        model.TerminateAllSessions();
        Assert.Equal(0, model.UserSessionCount);
    }
}
