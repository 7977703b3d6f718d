/*
 * Covers the page framework components. SxModelHost must keep one model per key and rerender when
 * the model calls NotifyChanged. SxAuthGuard shows its content only to a signed-in user holding a
 * listed role. The gateway downloads page must list packages once an admin signs in. The model
 * host test counts constructor calls through a static counter, so it compares against a snapshot
 * rather than absolute numbers.
 */
using BrinoRex.Admin.Pages.Admin;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Admin.Tests;

public class PageFrameworkTests : AdminTestContext
{
    private sealed class CounterModel : SxPageModel
    {
        /// <summary>
        /// Static, so it is shared by every instance and test; only differences from a snapshot are
        /// meaningful.
        /// </summary>
        public static int Created;

        public CounterModel() => Created++;

        public int Count { get; private set; }

        public void Increment()
        {
            Count++;
            NotifyChanged();
        }
    }

    [Fact]
    public void ModelHostBuildsOneModelPerKeyAndRerendersOnNotifyChanged()
    {
        CounterModel? model = null;
        // The child content stores the model it is handed, so the test can call Increment on the
        // very instance the host holds.
        RenderFragment<CounterModel> content = current => builder =>
        {
            model = current;
            builder.AddContent(0, $"count {current.Count}");
        };
        var host = Render<SxModelHost<CounterModel>>(parameters => parameters
            .Add(p => p.ModelKey, "a")
            .Add(p => p.ModelFactory, _ => new CounterModel())
            .Add(p => p.ChildContent, content));
        var created = CounterModel.Created;

        // Rendering again with the same key must reuse the model, leaving the constructor count
        // unchanged.
        host.Render(parameters => parameters.Add(p => p.ModelKey, "a"));
        Assert.Equal(created, CounterModel.Created);

        // Increment runs on the renderer's dispatcher, and NotifyChanged must make the host
        // rerender to show count 1.
        host.InvokeAsync(model!.Increment);
        Assert.Equal("count 1", host.Markup);

        // A new key builds a new model whose count starts at 0.
        host.Render(parameters => parameters.Add(p => p.ModelKey, "b"));
        Assert.Equal(created + 1, CounterModel.Created);
        Assert.Equal("count 0", host.Markup);
    }

    [Fact]
    public async Task AuthGuardShowsContentOnlyToSignedInUsersHoldingARole()
    {
        IRenderedComponent<SxAuthGuard> Guard() => Render<SxAuthGuard>(parameters => parameters
            .Add(p => p.Roles, ["manager"])
            .Add(p => p.ChildContent, "inside")
            .Add(p => p.UnauthorizedContent, "refused"));

        // Signed out, the guard shows the refusal. DemoUsers.Bob is also refused, while
        // DemoUsers.Alice, who holds the manager role, sees the content.
        Assert.Equal("refused", Guard().Markup);

        await Identity.LoginAsAsync(DemoUsers.Bob);
        Assert.Equal("refused", Guard().Markup);

        await Identity.LoginAsAsync(DemoUsers.Alice);
        Assert.Equal("inside", Guard().Markup);
    }

    [Fact]
    public async Task GatewayPageListsThePackagesTheStandInHolds()
    {
        var page = Render<AdminGatewayDownloadsPage>();
        Assert.Contains("administrator privileges", page.Markup);

        await Identity.LoginAsAsync(DemoUsers.Admin);

        // After sign-in the page should list three packages. The first link is then fetched and
        // the file's text is checked.
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll(".sx-gateway-package").Count), TimeSpan.FromSeconds(10));
        var link = page.Find(".sx-gateway-package a").GetAttribute("href")!;
        var file = await StandInClient().GetByteArrayAsync(link);
        Assert.StartsWith("BrinoRex Gateway 2.4.1", System.Text.Encoding.UTF8.GetString(file));
    }
}
