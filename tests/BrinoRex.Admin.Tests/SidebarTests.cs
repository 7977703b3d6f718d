/*
 * Checks how admin modules and their nav items are filtered by roles and effective permissions,
 * and how AdminSidebar follows the signed-in user. Pure filtering goes through
 * AdminModuleUiCatalog.FilterByAccess via the Visible helper. Sidebar tests render the component,
 * seed or read LocalStorage and switch users on the renderer's dispatcher.
 */
using BrinoRex.AccessControl;
using BrinoRex.Admin.Layout;
using BrinoRex.Admin.Modules;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

public class SidebarTests : AdminTestContext
{
    /// <summary>
    /// A module with configurable roles, permission and nav items. ServerGated is false, so only
    /// roles and permissions decide its visibility.
    /// </summary>
    private sealed class TestModule(IReadOnlyList<string>? roles = null, AccessPermissionRef? permission = null, params AdminModuleNavItem[] items) : IAdminModuleUi
    {
        public string ModuleId => "test";
        public string DisplayName => "Test";
        public IReadOnlyList<AdminModuleNavItem> NavItems => items;
        public System.Reflection.Assembly PagesAssembly => typeof(TestModule).Assembly;
        public IReadOnlyList<string>? RequiredRoles => roles;
        public AccessPermissionRef? RequiredPermission => permission;
        public bool ServerGated => false;
    }

    /// <summary>
    /// Returns true when FilterByAccess keeps the single module passed in.
    /// </summary>
    private static bool Visible(IAdminModuleUi module, IReadOnlyList<EffectivePermission>? permissions, BrinoRex.Core.Identity.ICurrentUser? user = null)
        => AdminModuleUiCatalog.FilterByAccess([module], user, permissions).Count == 1;

    /// <summary>
    /// Builds an effective permission that defaults to Allow.
    /// </summary>
    private static EffectivePermission Grant(string feature, AccessAction action, AccessBindingEffect effect = AccessBindingEffect.Allow) => new(feature, action, effect);

    [Fact]
    public async Task FilterByAccessAppliesRolesPermissionsDenyPrefixAndActionLadder()
    {
        // This module requires Read on orders.export. A module with no requirements must stay
        // visible even with no permissions.
        var guarded = new TestModule(permission: new AccessPermissionRef("orders.export", AccessAction.Read));
        Assert.True(Visible(new TestModule(), []));
        Assert.False(Visible(guarded, []));
        Assert.True(Visible(guarded, [Grant("orders.export", AccessAction.Read)]));
        // Update on the parent feature, in a different case, covers Read on orders.export.
        // Matching is therefore case-insensitive by prefix, and a higher action covers Read.
        Assert.True(Visible(guarded, [Grant("Orders", AccessAction.Update)]));
        // Shares leading letters but has no dot boundary, so even Manage grants nothing.
        Assert.False(Visible(guarded, [Grant("ordersarchive", AccessAction.Manage)]));
        // An exact Deny must override a broader Allow.
        Assert.False(Visible(guarded, [Grant("orders", AccessAction.Manage), Grant("orders.export", AccessAction.Read, AccessBindingEffect.Deny)]));
        // The next three cases pin the action ladder: Execute does not cover Read, Update does not
        // cover Write, and Write does cover Execute.
        Assert.False(Visible(guarded, [Grant("orders.export", AccessAction.Execute)]));
        Assert.False(Visible(new TestModule(permission: new AccessPermissionRef("orders", AccessAction.Write)), [Grant("orders", AccessAction.Update)]));
        Assert.True(Visible(new TestModule(permission: new AccessPermissionRef("orders", AccessAction.Execute)), [Grant("orders", AccessAction.Write)]));

        var roleModule = new TestModule(roles: ["manager"]);
        // A module that needs a role is hidden with no user signed in. After signing in as
        // DemoUsers.Alice it is shown, so that user holds the manager role.
        Assert.False(Visible(roleModule, null, Identity));
        await Identity.LoginAsAsync(DemoUsers.Alice);
        Assert.True(Visible(roleModule, null, Identity));

        // Nav items are filtered individually by their RequiredRoles. The signed-in user lacks
        // admin, so only the open item is kept.
        var items = AdminModuleUiCatalog.FilterByAccess(
            [new TestModule(null, null, new AdminModuleNavItem("Open", "/open"), new AdminModuleNavItem("Admin only", "/admin-only", RequiredRoles: ["admin"]))],
            Identity,
            null).Single().NavItems;
        Assert.Equal(["Open"], items.Select(item => item.Title));
    }

    [Fact]
    public async Task SidebarKeepsCollapsedGroupsPerUser()
    {
        await Identity.LoginAsAsync(DemoUsers.Alice);
        // The storage key carries the user id, and the preloaded state marks AdminPlatform as
        // collapsed.
        var aliceKey = "brinorex.admin.sidebar.v1:demo-alice";
        LocalStorage.Items[aliceKey] = """{"Version":1,"Collapsed":["AdminPlatform"]}""";
        var sidebar = Render<AdminSidebar>();

        sidebar.WaitForAssertion(() => Assert.Contains("/plugins/hello-reports", sidebar.Markup), TimeSpan.FromSeconds(10));
        // The first top-level group must render collapsed from the stored state.
        sidebar.WaitForAssertion(() => Assert.DoesNotContain("sx-nav-menu-group--expanded", sidebar.Find("[data-level='1']").ClassName));

        sidebar.FindAll(".sx-nav-menu-group-header")[1].Click();
        // Collapsing the second group must save this exact JSON, so the order of the names is part
        // of the check.
        sidebar.WaitForAssertion(() => Assert.Equal("""{"Version":1,"Collapsed":["AdminAccessControl","AdminPlatform"]}""", LocalStorage.Items[aliceKey]));

        // Login runs on the renderer's dispatcher because the sidebar reacts to the user change.
        // DemoUsers.Bob has no stored state, so the group shows expanded.
        await sidebar.InvokeAsync(() => Identity.LoginAsAsync(DemoUsers.Bob));
        sidebar.WaitForAssertion(() => Assert.Contains("sx-nav-menu-group--expanded", sidebar.Find("[data-level='1']").ClassName));
    }

    [Fact]
    public async Task SidebarFollowsTheRolesOfTheUserWhoSignsInNext()
    {
        // The extra module is registered before rendering and needs the manager role.
        Services.AddSingleton<IAdminModuleUi>(new TestModule(["manager"], null, new AdminModuleNavItem("Team", "/team")));
        await Identity.LoginAsAsync(DemoUsers.Alice);
        var sidebar = Render<AdminSidebar>();
        sidebar.WaitForAssertion(() => Assert.Contains("/plugins/hello-reports", sidebar.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("/team", sidebar.Markup);

        await sidebar.InvokeAsync(() => Identity.LoginAsAsync(DemoUsers.Bob));
        // DemoUsers.Bob lacks the manager role, so the link must disappear without any manual
        // re-render.
        sidebar.WaitForAssertion(() => Assert.DoesNotContain("/team", sidebar.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void SidebarFilterNarrowsLinks()
    {
        var sidebar = Render<AdminSidebar>();
        sidebar.WaitForAssertion(() => Assert.Contains("/plugins/hello-reports", sidebar.Markup), TimeSpan.FromSeconds(10));
        sidebar.WaitForAssertion(() =>
        {
            sidebar.Find(".sx-nav-menu-filter").Input("sessions");
            Assert.Equal(["Sessions"], sidebar.FindAll(".sx-nav-menu-item-link").Select(link => link.TextContent.Trim()));
        }, TimeSpan.FromSeconds(10));
    }
}
