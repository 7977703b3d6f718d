/*
 * Tests the access-control administration page model and its rendered page against the in-process
 * server through the inherited bUnit context. Each test starts with AdministrationModelAsync,
 * which signs a user in, navigates to the administration address and then builds and initialises
 * the model. Tests then either call the model's setters and async actions directly and read its
 * state, or render the page and retry markup checks until loading is done. New keys, emails and
 * group names come from AccessControlTests.Unique, while seeded data such as the Sales group, the
 * workdesk.agent role and an expired invitation are used as given.
 */
using BrinoRex.AccessControl;
using BrinoRex.Admin.AccessControl;
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

/// <summary>
/// The access-control administration view: the page's model on /admin/access-control/administration
/// and the real client against the stand-in. Each test works on names of its own.
/// </summary>
public class AdministrationTests : AdminTestContext
{
    /// <summary>
    /// Login and navigation both happen before the model is created, so both are already in place
    /// when CreateModelAsync initialises it; with no user given it signs in the admin demo user.
    /// </summary>
    private async Task<AdminAccessControlPageModel> AdministrationModelAsync(DemoUser? user = null)
    {
        await Identity.LoginAsAsync(user ?? DemoUsers.Admin);
        Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/access-control/administration");
        return await CreateModelAsync<AdminAccessControlPageModel>();
    }

    /// <summary>
    /// The same page is rendered twice under two sign-ins: the admin sees all eight sections, and a
    /// viewer gets only the view navigation.
    /// </summary>
    [Fact]
    public async Task PageShowsEverySectionToTheAdminAndNoneToAViewer()
    {
        await AdministrationModelAsync();
        var page = Render<AdminAccessControlPage>();
        string[] sections = ["assignment", "users", "org-groups", "roles", "invitation-list", "app-access", "feature-catalog", "data-scopes"];
        // WaitForAssertion retries until every section class has at least one element, for up to
        // ten seconds, because the sections fill in after data arrives from the server.
        page.WaitForAssertion(() => Assert.All(sections, section => Assert.NotEmpty(page.FindAll($".admin-access-control__{section}"))), TimeSpan.FromSeconds(10));

        // Logging in again changes the identity in the same service container, so the second
        // render runs as the viewer.
        await Identity.LoginAsAsync(DemoUsers.Bob);
        var viewer = Render<AdminAccessControlPage>();
        viewer.WaitForAssertion(() => Assert.NotEmpty(viewer.FindAll(".admin-access-control__view-nav")), TimeSpan.FromSeconds(10));
        // Checked once, after the view navigation has appeared, so empty results come from a
        // loaded page rather than one still loading.
        Assert.All(sections, section => Assert.Empty(viewer.FindAll($".admin-access-control__{section}")));
    }

    [Fact]
    public async Task AChangeKeepsTheSectionsAndTheRoleChosenForDataScopes()
    {
        await AdministrationModelAsync();
        var page = Render<AdminAccessControlPage>();
        const string roleSelect = ".admin-access-control__data-scopes select";
        // The role select is filled from the server, so the test waits until it lists
        // workdesk.agent before choosing it.
        page.WaitForAssertion(() => Assert.Contains("workdesk.agent", page.Find(roleSelect).InnerHtml), TimeSpan.FromSeconds(10));
        var roles = page.FindAll($"{roleSelect} option").Select(option => option.TextContent).ToList();
        // The select is driven by option position, so the role's index in the option texts is
        // passed as the changed value.
        page.Find(roleSelect).Change(roles.IndexOf("workdesk.agent").ToString());
        // The Roles section follows the choice once the role's scope is read; a change made before then reloads the model under it.
        var model = page.FindComponent<AdminAccessControlAdministration>().Instance.model;
        page.WaitForAssertion(() => Assert.Equal("workdesk.agent", model.EditingRolePermissionRoleKey), TimeSpan.FromSeconds(10));

        // Saving an unrelated section must leave the role chosen for data scopes selected in the
        // select.
        page.Find("button:contains('Save app access')").Click();
        page.WaitForAssertion(() => Assert.False(model.IsMutating), TimeSpan.FromSeconds(10));
        Assert.Contains("App access saved.", page.Markup);
        Assert.Equal("workdesk.agent", page.Find($"{roleSelect} option[selected]").TextContent);

        // Creating a role changes the role list the select is built from; the chosen role must
        // still stay selected afterwards.
        var roleKey = AccessControlTests.Unique("scoped");
        // The model calls run through InvokeAsync so they execute on the renderer's dispatcher,
        // like a handler the page itself would run.
        await page.InvokeAsync(async () =>
        {
            model.SetNewRoleKey(roleKey);
            await model.UpsertRoleAsync();
        });
        page.WaitForAssertion(() => Assert.Contains(roleKey, page.Find(roleSelect).InnerHtml), TimeSpan.FromSeconds(10));
        Assert.Equal("workdesk.agent", page.Find($"{roleSelect} option[selected]").TextContent);
    }

    /// <summary>
    /// The pickers must show people by display name and email, and parent groups by name, never by
    /// their raw ids.
    /// </summary>
    [Fact]
    public async Task UserAndParentGroupPickersNameTheirChoices()
    {
        await AdministrationModelAsync();
        var page = Render<AdminAccessControlPage>();
        page.WaitForAssertion(() => Assert.Contains("Alice Chen (alice@demo.local)", page.Find(".admin-access-control__assignment select").InnerHtml), TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("demo-alice", page.Find(".admin-access-control__assignment select").InnerHtml);
        // The second select in the org-group form is the parent-group picker checked here.
        var parents = page.FindAll(".admin-access-control__org-group-form select")[1].InnerHtml;
        Assert.Contains(">Sales<", parents);
        Assert.DoesNotContain("og-", parents);
    }

    /// <summary>
    /// A new person starts with only console.viewer. Their roles and setup flag are changed and
    /// saved, then read back through a fresh model.
    /// </summary>
    [Fact]
    public async Task RoleAssignmentIsSavedAndTheSetupSuperAdministratorKeepsItsRoles()
    {
        var model = await AdministrationModelAsync();
        var email = AccessControlTests.Unique("assign") + "@example.com";
        model.SetNewPersonEmail(email);
        await model.CreatePersonAsync();
        // Single throws unless exactly one person has the new email, so the create must have added
        // the person once.
        var person = model.People.Single(p => p.Email == email);

        await model.SetAssignmentUser(person.Id);
        Assert.Equal(["console.viewer"], model.EditingRoles);
        model.AddEditingRole("workdesk.agent");
        model.RemoveEditingRole("console.viewer");
        model.SetEditingSetupAdministrator(true);
        await model.SaveAdministrationStateAsync();
        Assert.Equal("Role assignment saved.", model.SuccessMessage);

        // A second model loads from the server, so matching values here show the save reached the
        // server and not only the first model's memory.
        var reloaded = await AdministrationModelAsync();
        await reloaded.SetAssignmentUser(person.Id);
        Assert.Equal(["workdesk.agent"], reloaded.EditingRoles);
        Assert.True(reloaded.EditingSetupAdministrator);

        // The admin demo user is the protected setup super administrator: removing a role and
        // saving is refused with an error instead of a success message.
        await reloaded.SetAssignmentUser(DemoUsers.Admin.UserId);
        Assert.True(reloaded.IsSetupSuperAdministratorProtected);
        reloaded.RemoveEditingRole("console.admin");
        await reloaded.SaveAdministrationStateAsync();
        Assert.Contains("keeps its roles", reloaded.ErrorMessage);
    }

    [Fact]
    public async Task UserListSearchesFiltersPagesAndUnlocks()
    {
        var model = await AdministrationModelAsync();
        await model.SearchUsersAsync("bob");
        // Searching narrows the page to exactly one matching email.
        Assert.Equal(["bob@demo.local"], model.UsersPage!.Items.Select(u => u.Email));

        // The search is cleared first so the role-admin filter and the paging below work on the
        // whole user list.
        await model.SearchUsersAsync("");
        await model.SetUserRoleAdminFilter("admins");
        Assert.All(model.UsersPage!.Items, user => Assert.True(user.IsRoleAdministrator));
        await model.SetUserRoleAdminFilter("");
        // With a page size of two, the first page's ids are kept and the page at index 1 must
        // share none of them.
        await model.SetUserPageSize(2);
        var first = model.UsersPage!.Items.Select(u => u.Id).ToList();
        await model.SetUserPageAsync(1);
        Assert.Equal(2, first.Count);
        Assert.Empty(model.UsersPage!.Items.Select(u => u.Id).Intersect(first));

        // The seed has exactly one locked user; after unlocking it the locked filter returns
        // nothing, so the list reloads after the unlock.
        await model.SetUserLockoutFilter("locked");
        var erin = Assert.Single(model.UsersPage!.Items);
        await model.UnlockUserAsync(erin);
        Assert.Empty(model.UsersPage!.Items);
    }

    [Fact]
    public async Task OrgGroupsAreCreatedMovedUnderAnotherAndDeletedAndACycleIsRefused()
    {
        var model = await AdministrationModelAsync();
        // Applying with no name set is refused before anything is saved.
        await model.ApplyOrgGroupAsync();
        Assert.Contains("A group name is required.", model.ErrorMessage);

        var name = AccessControlTests.Unique("Ops");
        model.SetOrgGroupName(name);
        await model.ApplyOrgGroupAsync();
        var ops = model.OrgGroups.Single(node => node.Name == name);
        // A new group sits at depth 1; dropping it on Sales below makes it depth 2.
        Assert.Equal(1, ops.Depth);

        model.BeginOrgGroupDrag(ops);
        await model.DropOrgGroupAsync(model.OrgGroups.Single(node => node.Name == "Sales"));
        Assert.Equal(2, model.OrgGroups.Single(node => node.Name == name).Depth);

        // Dragging Sales under its own new child would form a cycle, so the drop is refused with
        // an error.
        model.BeginOrgGroupDrag(model.OrgGroups.Single(node => node.Name == "Sales"));
        await model.DropOrgGroupAsync(model.OrgGroups.Single(node => node.Name == name));
        Assert.Contains("cannot move under itself", model.ErrorMessage);

        await model.DeleteOrgGroupAsync(model.OrgGroups.Single(node => node.Name == name));
        Assert.DoesNotContain(model.OrgGroups, node => node.Name == name);
    }

    [Fact]
    public async Task RolePermissionFlagsChooseTheDraftActionAndSaveWithTheState()
    {
        var model = await AdministrationModelAsync();
        var key = AccessControlTests.Unique("admin-role");
        // The role is created with the permissions dialog turned off, which is why the dialog
        // stays closed when the role is selected.
        model.PrepareCreateRoleDialog();
        model.SetNewRoleKey(key);
        model.SetConfigureRolePermissionsAfterCreate(false);
        await model.UpsertRoleAsync();

        model.SelectAdministrationRole(key);
        Assert.False(model.EditRolePermissionsDialogOpen);
        model.SetPermissionDraftFeatureKey("workdesk.tickets");
        // The draft's action follows its flags: turning on role assignment sets it to Approve
        // before the draft is added.
        model.SetPermissionDraftAssignRoles(true);
        Assert.Equal(AccessAction.Approve, model.PermissionDraftAction);
        model.AddRolePermissionDraft();
        // The draft is stored only by the shared state save, and it comes back as exactly one
        // feature:action pair for the new role.
        await model.SaveAdministrationStateAsync();
        Assert.Equal(["workdesk.tickets:Approve"], model.RolePermissions.Where(p => p.RoleKey == key).Select(p => $"{p.FeatureKey}:{p.Action}"));
    }

    [Fact]
    public async Task InvitationsFilterResendOpenAndDelete()
    {
        var model = await AdministrationModelAsync();
        var email = AccessControlTests.Unique("inv") + "@example.com";
        model.SetInviteEmail(email);
        await model.CreateInvitationAsync();
        await model.SearchInvitationsAsync(email);
        var invitation = Assert.Single(model.Invitations);
        // After revoking, resend is refused because only pending or expired invitations can be
        // sent again.
        await model.RevokeInvitationAsync(invitation.Id);
        await model.ResendSelectedInvitationAsync(model.Invitations.Single());
        Assert.Contains("Only a pending or expired invitation", model.ErrorMessage);

        await model.SearchInvitationsAsync("");
        // With the Expired filter, resending a seeded expired invitation returns a link carrying a
        // token and removes that invitation from the filtered list.
        await model.SetInvitationStatusFilter(nameof(AccessInvitationStatus.Expired));
        var expired = model.Invitations.First(i => i.Email == "finn@example.com");
        await model.ResendSelectedInvitationAsync(expired);
        Assert.Contains("token=", model.LatestInvitationLink);
        Assert.DoesNotContain(model.Invitations, i => i.Id == expired.Id);

        // Opening the accept page navigates the app to the accept-invitation address with a token.
        await model.OpenInvitationAcceptPage(expired);
        Assert.Contains("/admin/access-control/accept-invitation?token=", Services.GetRequiredService<NavigationManager>().Uri);
        await model.DeleteInvitationAsync(invitation);
        // The deletion is checked through the API client directly, not through the model's list.
        Assert.DoesNotContain((await Services.GetRequiredService<AdminAccessControlApiClient>().ListInvitationsAsync(CancellationToken.None)), i => i.Id == invitation.Id);
    }

    [Fact]
    public async Task AppAccessSavesAnEditableRuleAndRefusesABadOrigin()
    {
        var model = await AdministrationModelAsync();
        // The api interface rule cannot be switched off, so setting it to false leaves it allowed.
        model.SetInterfaceRuleAllowed("api", false);
        Assert.True(model.GetEditingInterfaceRule("api")!.IsAllowed);
        model.SetInterfaceRuleAllowed("desktop", true);
        model.SetInterfaceRuleAllowedOrigins("desktop", "http://127.0.0.1:8400");
        await model.SaveClientApplicationAsync();
        // A freshly loaded model must show the desktop rule as allowed, so the change was saved on
        // the server.
        Assert.True((await AdministrationModelAsync()).ClientApplication!.InterfaceRules.Single(r => r.ClientInterfaceId == "desktop").IsAllowed);

        // An origin that is not an http(s) origin is refused on save with an error naming it.
        model.SetInterfaceRuleAllowedOrigins("desktop", "not an origin");
        await model.SaveClientApplicationAsync();
        Assert.Contains("is not an http(s) origin", model.ErrorMessage);
    }

    [Fact]
    public async Task FeatureCatalogCreatesEditsDisablesAndDeletesAndRefusesMistakes()
    {
        var model = await AdministrationModelAsync();
        var key = AccessControlTests.Unique("reports") + ".export";
        // Key and domain are set again before the second apply, so the refusal comes from the
        // duplicate key and not from an empty form.
        model.SetFeatureKey(key);
        model.SetFeatureDomain("reports");
        await model.ApplyFeatureAsync();
        model.SetFeatureKey(key);
        model.SetFeatureDomain("reports");
        await model.ApplyFeatureAsync();
        Assert.Contains("already exists", model.ErrorMessage);

        // The search narrows the list to the new feature, which is then renamed and disabled.
        await model.SearchFeaturesAsync(key);
        model.StartEditFeature(Assert.Single(model.Features));
        model.SetFeatureDisplayName("Report export");
        await model.ApplyFeatureAsync();
        await model.SetFeatureEnabledAsync(model.Features.Single(), false);
        // Under the disabled filter the feature still appears with its new name and IsEnabled
        // false.
        await model.SetFeatureStatusFilter("disabled");
        Assert.Equal(("Report export", false), (model.Features.Single().DisplayName, model.Features.Single().IsEnabled));

        // Deleting the only listed feature empties the filtered list.
        await model.DeleteFeatureAsync(model.Features.Single());
        Assert.Empty(model.Features);
        // The status filter is cleared so the standard feature is listed; deleting it is then
        // refused.
        await model.SearchFeaturesAsync("admin.servers");
        await model.SetFeatureStatusFilter("");
        await model.DeleteFeatureAsync(model.Features.Single());
        Assert.Contains("A standard feature cannot be deleted.", model.ErrorMessage);
    }

    [Fact]
    public async Task DataContentScopeIsSavedForTheChosenRole()
    {
        var model = await AdministrationModelAsync();
        string? changed = null;
        // The data-scope section is rendered alone, with the model's org groups, and the role it
        // reports through OnRoleChanged is captured.
        var section = Render<AdminDataContentScopeSection>(parameters => parameters
            .Add(p => p.OrgGroups, model.OrgGroups)
            .Add(p => p.OnRoleChanged, roleKey => changed = roleKey));
        section.WaitForAssertion(() => Assert.Contains("workdesk.agent", section.Find("select").InnerHtml), TimeSpan.FromSeconds(10));
        var options = section.FindAll("select option").Select(option => option.TextContent).ToList();
        section.Find("select").Change(options.IndexOf("workdesk.agent").ToString());
        section.WaitForAssertion(() => Assert.Equal("workdesk.agent", changed), TimeSpan.FromSeconds(10));

        // The second checkbox is ticked before saving; the expected scope below is og-sales.
        section.FindAll("input[type=checkbox]")[1].Change(true);
        section.Find("button:contains('Save data scope')").Click();
        var client = Services.GetRequiredService<AdminAccessControlApiClient>();
        IReadOnlyList<string> saved = [];
        // The click does not hand back its save work, so the API is polled up to 50 times, 100 ms
        // apart (about five seconds), until the role's scope has any group ids.
        for (var tries = 0; tries < 50 && saved.Count == 0; tries++)
        {
            await Task.Delay(100);
            saved = (await client.GetDataContentScopeAsync("workdesk.agent", CancellationToken.None)).OrgGroupIds;
        }

        Assert.Equal(["og-sales"], saved);
    }
}
