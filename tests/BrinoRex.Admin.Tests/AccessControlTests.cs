/*
 * Tests log in as a demo user through the shared Identity helper, build an
 * AdminAccessControlPageModel, fill its dialog state through setters, run one async action, then
 * assert on the model's lists and messages. The setters only stage input, so they must come before
 * the action that sends it. Some tests go through AdminAccessControlApiClient directly, or render
 * the pages with bUnit and wait on the markup. Names, emails and keys come from Unique so that
 * records made by one test can't match another test's lookups.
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
/// The access-control page model and the real client against the stand-in API. The stand-in's
/// state is shared by the tests, so each one works on names of its own.
/// </summary>
public class AccessControlTests : AdminTestContext
{
    /// <summary>
    /// Every test that writes starts here. It checks the admin's manage right up front, so a
    /// missing right fails on this assertion and not later as an unexplained ErrorMessage.
    /// </summary>
    private async Task<AdminAccessControlPageModel> ManagerModelAsync()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var model = await CreateModelAsync<AdminAccessControlPageModel>();
        Assert.True(model.CanManageAccessControl);
        return model;
    }

    /// <summary>
    /// Keeps the prefix, the hyphen and the first 8 of the 32 hex digits of a new Guid. For "p" the
    /// length is 1 + 9 = 10, giving something like "p-3f9a0c12". That is short enough for keys
    /// while still leaving 32 random bits per call.
    /// </summary>
    internal static string Unique(string prefix) => $"{prefix}-{Guid.NewGuid():N}"[..(prefix.Length + 9)];

    /// <summary>
    /// Opens the dialog first, then stages the email and display name. Single throws if the email
    /// is missing or appears twice, so callers must pass an email no other record uses.
    /// </summary>
    private static async Task<ConsoleUser> CreatePersonAsync(AdminAccessControlPageModel model, string email)
    {
        model.SetCreatePersonDialogOpen(true);
        model.SetNewPersonEmail(email);
        model.SetNewPersonDisplayName("Person " + email);
        await model.CreatePersonAsync();
        Assert.Equal("Person created.", model.SuccessMessage);
        return model.People.Single(person => person.Email == email);
    }

    /// <summary>
    /// Logging in as Admin first and then as Bob shows the same page model giving different rights
    /// per caller. Bob can read but not manage.
    /// </summary>
    [Fact]
    public async Task ManagerAndNonManager()
    {
        await ManagerModelAsync();
        await Identity.LoginAsAsync(DemoUsers.Bob);
        var viewer = await CreateModelAsync<AdminAccessControlPageModel>();
        Assert.True(viewer.CanReadAccessControl);
        Assert.False(viewer.CanManageAccessControl);

        // No dialog is opened here. The refusal must surface as an ErrorMessage, and the person
        // list must not gain the email.
        viewer.SetNewPersonEmail("nobody@example.com");
        await viewer.CreatePersonAsync();
        Assert.NotNull(viewer.ErrorMessage);
        Assert.DoesNotContain(viewer.People, person => person.Email == "nobody@example.com");
    }

    /// <summary>
    /// Once one person exists, an empty email must be refused with its message and must leave the
    /// count unchanged, so nothing was added.
    /// </summary>
    [Fact]
    public async Task CreatePersonAndTheEmailRule()
    {
        var model = await ManagerModelAsync();
        var email = Unique("p") + "@example.com";
        await CreatePersonAsync(model, email);
        var count = model.People.Count;

        model.SetNewPersonEmail("");
        await model.CreatePersonAsync();
        Assert.Contains("An email is required.", model.ErrorMessage);
        Assert.Equal(count, model.People.Count);
    }

    [Fact]
    public async Task EditSuspendActivateAndDeleteAPerson()
    {
        var model = await ManagerModelAsync();
        var person = await CreatePersonAsync(model, Unique("e") + "@example.com");

        // OpenEditPerson loads the person into the edit state; the setters change that draft and
        // SavePersonAsync sends it.
        model.OpenEditPerson(person);
        model.SetEditPersonDisplayName("Renamed person");
        model.SetEditPersonTimeZoneId("Asia/Tokyo");
        await model.SavePersonAsync();
        // The display name and time zone are checked together as one tuple on the single row with
        // the person's id.
        Assert.Equal(("Renamed person", "Asia/Tokyo"), model.People.Where(p => p.Id == person.Id).Select(p => (p.DisplayName, p.TimeZoneId)).Single());

        // The status is read back after each call, so both directions of the change are proven.
        await model.SuspendPersonAsync(person.Id);
        Assert.Equal(AccessControlUserStatus.Suspended, model.People.Single(p => p.Id == person.Id).Status);
        await model.ActivatePersonAsync(person.Id);
        Assert.Equal(AccessControlUserStatus.Active, model.People.Single(p => p.Id == person.Id).Status);

        await model.DeletePersonAsync(person.Id);
        Assert.DoesNotContain(model.People, p => p.Id == person.Id);
    }

    /// <summary>
    /// The group is found again by its unique name to get the id the member calls need.
    /// </summary>
    [Fact]
    public async Task CreateAGroupAddAndRemoveAMemberThenDeleteIt()
    {
        var model = await ManagerModelAsync();
        var name = Unique("grp");
        model.SetNewGroupName(name);
        await model.CreateGroupAsync();
        var group = model.Groups.Single(g => g.Name == name);

        model.OpenAddGroupMemberForGroup(group.Id);
        model.SetAddMemberUserId(DemoUsers.Bob.UserId);
        await model.AddGroupMemberAsync();
        Assert.Contains(model.GroupMemberships, m => m.GroupId == group.Id && m.UserId == DemoUsers.Bob.UserId);

        // Only Bob was added, so after his removal the group must have no memberships left at all.
        await model.RemoveGroupMemberAsync(group.Id, DemoUsers.Bob.UserId);
        Assert.DoesNotContain(model.GroupMemberships, m => m.GroupId == group.Id);

        await model.DeleteGroupAsync(group.Id);
        Assert.DoesNotContain(model.Groups, g => g.Id == group.Id);
    }

    [Fact]
    public async Task CreateARoleEditItsPermissionsAndDeleteIt()
    {
        var model = await ManagerModelAsync();
        var key = Unique("role");
        // With SetConfigureRolePermissionsAfterCreate(true), the upsert must also open the
        // permissions dialog, which the next assertions check.
        model.PrepareCreateRoleDialog();
        model.SetNewRoleKey(key);
        model.SetNewRoleDisplayName("Test role");
        model.SetConfigureRolePermissionsAfterCreate(true);
        await model.UpsertRoleAsync();
        Assert.Contains(model.Roles, role => role.RoleKey == key);
        Assert.True(model.EditRolePermissionsDialogOpen);

        // One permission comes from ticking the matrix and one from the free-form draft, where key
        // and action are staged before AddRolePermissionDraft. Both must be saved.
        model.SetRolePermissionMatrixValue("admin.servers", AccessAction.Read, true);
        model.SetPermissionDraftFeatureKey("workdesk.tickets");
        model.SetPermissionDraftAction(AccessAction.Approve);
        model.AddRolePermissionDraft();
        await model.SaveRolePermissionsAsync();
        // Each saved permission is compared as a sorted "feature:action" string, so the order the
        // server returns doesn't matter.
        Assert.Equal(["admin.servers:Read", "workdesk.tickets:Approve"],
            model.RolePermissions.Where(p => p.RoleKey == key).Select(p => $"{p.FeatureKey}:{p.Action}").Order());

        // Deleting the role must also drop its permissions from the model.
        await model.DeleteRoleAsync(key);
        Assert.DoesNotContain(model.Roles, role => role.RoleKey == key);
        Assert.DoesNotContain(model.RolePermissions, p => p.RoleKey == key);
    }

    [Fact]
    public async Task GrantAndDenyRolesToPeopleAndGroupsAndRevokeABinding()
    {
        var model = await ManagerModelAsync();
        var person = await CreatePersonAsync(model, Unique("g") + "@example.com");

        // The user grant is scoped to the app "workdesk", and its binding must come back as Allow
        // with that scope key.
        model.OpenGrantRoleForUser(person.Id);
        model.SetGrantRoleKey("workdesk.agent");
        model.SetGrantScopeType(AccessControlScopeType.App);
        model.SetGrantScopeKey("workdesk");
        await model.GrantRoleAsync();
        var binding = model.RoleBindings.Single(b => b.PrincipalId == person.Id && b.RoleKey == "workdesk.agent");
        Assert.Equal((AccessBindingEffect.Allow, "workdesk"), (binding.Effect, binding.ScopeKey));

        // Only the role key is set for the group's deny. The binding found for "g-support" must
        // carry the Deny effect.
        model.OpenDenyRoleForGroup("g-support");
        model.SetGrantRoleKey("console.viewer");
        await model.GrantRoleAsync();
        var deny = model.RoleBindings.Single(b => b.PrincipalId == "g-support" && b.RoleKey == "console.viewer");
        Assert.Equal(AccessBindingEffect.Deny, deny.Effect);

        // After both bindings are revoked, the audit list must still hold a RoleDenied event.
        await model.RevokeRoleBindingAsync(deny.Id);
        await model.RevokeRoleBindingAsync(binding.Id);
        Assert.DoesNotContain(model.RoleBindings, b => b.Id == deny.Id || b.Id == binding.Id);
        Assert.Contains(model.AuditEvents, e => e.Kind == AccessAuditEventKind.RoleDenied);
    }

    [Fact]
    public async Task GrantTargetsBindTheRoleOnEachResource()
    {
        var model = await ManagerModelAsync();
        var person = await CreatePersonAsync(model, Unique("t") + "@example.com");
        // AddGrantTargetDraft appends a draft each time, so indexes 0 and 1 follow the order of
        // the adds. ApplyGrantAsync must then make one binding per target.
        model.OpenGrantRoleForUser(person.Id);
        model.SetGrantRoleKey("workdesk.agent");
        model.AddGrantTargetDraft();
        model.SetGrantTargetResourceType(model.GrantTargets[0], "App");
        model.SetGrantTargetResourceId(model.GrantTargets[0], "workdesk");
        model.AddGrantTargetDraft();
        model.SetGrantTargetResourceType(model.GrantTargets[1], "Tenant");
        model.SetGrantTargetResourceId(model.GrantTargets[1], "north");
        await model.ApplyGrantAsync();

        // For the two targets this gives exactly "App:workdesk" and "Tenant:north".
        Assert.Equal(["App:workdesk", "Tenant:north"], model.RoleBindings.Where(b => b.PrincipalId == person.Id && b.RoleKey == "workdesk.agent").Select(b => $"{b.ScopeType}:{b.ScopeKey}").Order());
    }

    [Fact]
    public async Task InviteAcceptOnceAndRevokeAnother()
    {
        var model = await ManagerModelAsync();
        model.SetInviteDialogOpen(true);
        model.SetInviteEmail("carol.invited@example.com");
        await model.CreateInvitationAsync();
        // The token is the text after "token=" in the invitation link; it is used later in both
        // the page URL and the direct client call.
        var token = model.LatestInvitationLink!.Split("token=")[1];

        // A second invitation is made only to be revoked, so both end states can be checked on the
        // list page.
        model.SetInviteEmail("dave.invited@example.com");
        await model.CreateInvitationAsync();
        var other = model.Invitations.Single(i => i.Email == "dave.invited@example.com");
        await model.RevokeInvitationAsync(other.Id);
        Assert.Equal(AccessInvitationStatus.Revoked, model.Invitations.Single(i => i.Id == other.Id).Status);

        var text = Services.GetRequiredService<BrinoRex.Core.IBrinoRexLocalizer>();
        var navigation = Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("/admin/access-control/accept-invitation");
        // Without a token query the page must show the missing-token text. The text is read
        // through the localizer so the test doesn't depend on its wording.
        Assert.Contains(text["Admin.AccessControl.InvitationTokenMissing"], Render<AdminAcceptInvitationPage>().Markup);

        // When signed out, the button must sign the user in and come back to the same accept URL
        // with the token still in it.
        await Identity.LogoutAsync();
        navigation.NavigateTo("/admin/access-control/accept-invitation?token=" + token);
        var page = Render<AdminAcceptInvitationPage>();
        page.Find(".admin-accept-invitation button").Click();
        Assert.True(Identity.IsAuthenticated);
        Assert.EndsWith("accept-invitation?token=" + token, navigation.Uri);

        // The login runs on the renderer's dispatcher through InvokeAsync, and the page is
        // rendered again so the button reflects the signed-in state. The accept runs
        // asynchronously, so the markup is polled for up to 10 seconds.
        await page.InvokeAsync(() => Identity.LoginAsAsync(DemoUsers.Alice));
        page.Render();
        page.Find(".admin-accept-invitation button").Click();
        page.WaitForAssertion(() => Assert.Contains(text["Admin.AccessControl.InvitationAccepted"], page.Markup), TimeSpan.FromSeconds(10));

        var client = Services.GetRequiredService<AdminAccessControlApiClient>();
        // Reusing the accepted token must fail with HttpRequestException. As admin, exactly one
        // console.viewer binding for Alice must then exist, which is what the accept granted.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.AcceptInvitationAsync(token, null, CancellationToken.None));
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var bindings = await client.ListRoleBindingsAsync(CancellationToken.None);
        Assert.Single(bindings, b => b.PrincipalId == DemoUsers.Alice.UserId && b.RoleKey == "console.viewer");

        navigation.NavigateTo("/admin/access-control/invitations");
        var list = Render<AdminAccessControlPage>();
        // Returns the class of the last badge whose parent element's text holds the email.
        string Badge(string email) => list.FindAll(".sx-badge").Last(badge => badge.ParentElement!.TextContent.Contains(email)).ClassName!;
        // The accepted invitation shows a success badge and the revoked one a danger badge. The
        // first check waits because the list loads asynchronously.
        list.WaitForAssertion(() => Assert.Contains("sx-badge--success", Badge("carol.invited@example.com")), TimeSpan.FromSeconds(10));
        Assert.Contains("sx-badge--danger", Badge("dave.invited@example.com"));
    }

    [Fact]
    public async Task ConfigureAppAccessClosesTheAppInTheSimulator()
    {
        // Closing the app "helpdesk" must deny even the admin reading admin.servers on that
        // resource, with ResourceBridge evidence in the decision.
        var model = await ManagerModelAsync();
        model.OpenAppAccessDialog();
        model.AppAccessResourceId = "helpdesk";
        model.AppAccessIsAllowed = false;
        await model.ConfigureAppAccessAsync();
        Assert.Equal("App access saved.", model.SuccessMessage);

        var client = Services.GetRequiredService<AdminAccessControlApiClient>();
        var decision = await client.SimulateAccessAsync(new AccessPermissionRequest(DemoUsers.Admin.UserId, "admin.servers", AccessAction.Read, "helpdesk", null, null), CancellationToken.None);
        Assert.False(decision.Allowed);
        Assert.Contains(decision.Evidence, e => e.Kind == AccessDecisionEvidenceKind.ResourceBridge);
    }

    [Fact]
    public async Task SimulatorAllowsAndDeniesByDenyAndByNoGrant()
    {
        var model = await ManagerModelAsync();
        // Stages the simulator fields, runs the simulation and returns the decision the model
        // keeps.
        async Task<AccessDecision> SimulateAsync(string userId, string feature, AccessAction action)
        {
            model.SetSimulatorUserId(userId);
            model.SetSimulatorFeatureKey(feature);
            model.SetSimulatorAction(action);
            await model.SimulateAccessAsync();
            return model.SimulatorDecision!;
        }

        // Bob is allowed by exactly one piece of evidence, a direct role binding.
        var allowed = await SimulateAsync(DemoUsers.Bob.UserId, "admin.servers", AccessAction.Read);
        Assert.True(allowed.Allowed);
        Assert.Equal(AccessDecisionEvidenceKind.DirectRoleBinding, Assert.Single(allowed.Evidence).Kind);

        // With no grant at all, the decision is a denial with empty evidence.
        var noGrant = await SimulateAsync(DemoUsers.Bob.UserId, "admin.plugins", AccessAction.Manage);
        Assert.False(noGrant.Allowed);
        Assert.Empty(noGrant.Evidence);

        var person = await CreatePersonAsync(model, Unique("d") + "@example.com");
        // The same role is granted to the person twice, once as Allow and once as Deny; the dialog
        // is opened again for each grant.
        foreach (var effect in new[] { AccessBindingEffect.Allow, AccessBindingEffect.Deny })
        {
            model.OpenGrantRoleForUser(person.Id);
            model.SetGrantRoleKey("console.viewer");
            model.SetGrantEffect(effect);
            await model.GrantRoleAsync();
        }

        // With both bindings present the deny must win, with DirectDenyRoleBinding in the
        // evidence.
        var denied = await SimulateAsync(person.Id, "admin.servers", AccessAction.Read);
        Assert.False(denied.Allowed);
        Assert.Contains(denied.Evidence, e => e.Kind == AccessDecisionEvidenceKind.DirectDenyRoleBinding);
    }

    /// <summary>
    /// One rendered page must redraw when the route changes. The summary appears on the overview
    /// route and must be gone on the roles route.
    /// </summary>
    [Fact]
    public async Task MovingBetweenViewsDrawsTheNewView()
    {
        await Identity.LoginAsAsync(DemoUsers.Admin);
        var navigation = Services.GetRequiredService<NavigationManager>();
        navigation.NavigateTo("/admin/access-control");
        var page = Render<AdminAccessControlPage>();
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".admin-access-control__summary")), TimeSpan.FromSeconds(10));

        navigation.NavigateTo("/admin/access-control/roles");
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".admin-access-control__summary")));
    }

    [Fact]
    public async Task PermissionMatrixTicksTheFeaturesOwnActions()
    {
        var model = await ManagerModelAsync();
        var key = Unique("matrix");
        model.PrepareCreateRoleDialog();
        model.SetNewRoleKey(key);
        model.SetConfigureRolePermissionsAfterCreate(true);
        await model.UpsertRoleAsync();
        // Renders only the permissions body part of the role dialogs, bound to the model that just
        // created the role.
        var dialog = Render<AdminAccessControlRoleDialogs>(parameters => parameters.Add(p => p.Model, model).Add(p => p.Part, AdminAccessControlRoleDialogs.PermissionsBodyPart));

        // The admin.servers row must offer exactly Read and Write, in that order. Ticking Write
        // must stage a standard draft on the model without saving it.
        var servers = dialog.FindAll(".sx-access-control__permission-matrix-row").Single(row => row.InnerHtml.Contains("title=\"admin.servers\""));
        Assert.Equal(["Read", "Write"], servers.QuerySelectorAll("input[type=checkbox]").Select(box => box.GetAttribute("value")));
        servers.QuerySelectorAll("input[value=Write]").Single().Change(true);
        Assert.True(model.HasStandardRolePermissionDraft("admin.servers", AccessAction.Write));
        // The role is deleted so it doesn't stay in the shared state.
        await model.DeleteRoleAsync(key);
    }

    [Fact]
    public void RouteTableHoldsEachAccessControlRouteOnce()
    {
        // Collects every RouteAttribute template in the admin assembly that starts with
        // "/admin/access-control".
        var routes = typeof(AdminApp).Assembly.GetTypes()
            .SelectMany(type => type.GetCustomAttributes(typeof(RouteAttribute), false).Cast<RouteAttribute>())
            .Select(route => route.Template)
            .Where(template => template.StartsWith("/admin/access-control"))
            .ToList();
        // Expects nine such templates, with no template declared twice.
        Assert.Equal(9, routes.Count);
        Assert.Equal(routes.Count, routes.Distinct().Count());
    }
}
