/*
 * Renders the admin shell's MainLayout and NavMenu with bUnit and checks routing and menu
 * behaviour. The tests cover a known route, an unknown route, filtering by title and by subtitle,
 * and switching between grouped and alphabetical lists.
 */
using BrinoRex.Admin.Layout;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

public class ShellTests : AdminTestContext
{
    [Fact]
    public void ShellRoutesKnownPageAndShowsNotFoundForUnknown()
    {
        var navigation = Services.GetRequiredService<NavigationManager>();
        // Navigating before the first render makes the layout open on the settings page.
        navigation.NavigateTo("/settings");
        var layout = Render<MainLayout>();
        Assert.Contains("Settings", layout.Find(".sx-workbench-body h1").TextContent);

        navigation.NavigateTo("/no-such-page");
        // The layout re-renders only after the location changes, so the not-found check has to
        // wait.
        layout.WaitForAssertion(() => Assert.Contains("Page Not Found", layout.Find(".sx-workbench-not-found").TextContent));
    }

    [Fact]
    public void NavMenuFilterKeepsOnlyMatchingItems()
    {
        var menu = Render<NavMenu>();
        Assert.Contains("SxButton", menu.Markup);

        // Filtering by an exact item title must leave exactly one link.
        menu.Find(".sx-nav-menu-filter").Input("Design Tokens");

        var links = menu.FindAll(".sx-nav-menu-item-link").Select(link => link.TextContent).ToList();
        Assert.Single(links);
        Assert.Contains("Design Tokens", links[0]);
    }

    [Fact]
    public void LayoutsGalleryMenuFiltersOnSubtitlesAndOpensCollapsedGroups()
    {
        var layout = Render<MainLayout>();
        // This term matches an item's subtitle rather than its title.
        layout.Find(".sx-workbench-nav .sx-nav-menu-filter").Input("按钮");
        Assert.Contains(layout.FindAll(".sx-workbench-nav .sx-nav-menu-item-link"), link => link.TextContent.Contains("SxLoginButton"));

        // The link exists in the markup only if its collapsed group opens for a lowercase match.
        layout.Find(".sx-workbench-nav .sx-nav-menu-filter").Input("grid");
        Assert.Contains(layout.FindAll(".sx-workbench-nav a"), link => link.GetAttribute("href")?.Contains("SxDataGrid") == true);
    }

    [Fact]
    public void NavMenuSwitchesBetweenGroupedAndAlphabeticalLists()
    {
        var menu = Render<NavMenu>();
        Assert.Contains("Data Display", menu.Markup);

        // The first group-action button switches to the alphabetical list, which drops the group
        // headings but keeps the items.
        menu.Find(".sx-nav-menu-group-actions button").Click();

        Assert.DoesNotContain("Data Display", menu.Markup);
        Assert.Contains("SxButton", menu.Markup);
    }
}
