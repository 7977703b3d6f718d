using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using BrinoRex.Blazor.Presentation;
using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BrinoRex.Admin.Tests;

/// <summary>
/// A bUnit context with the services Program.cs registers, its HttpClient pointing at the
/// stand-in server run in-process.
/// </summary>
public abstract class AdminTestContext : BunitContext
{
    private static readonly WebApplicationFactory<Program> StandIn = new();

    protected AdminTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IJSRuntime>(LocalStorage);
        Services.AddScoped(_ => StandInClient(new BeforeSendHandler(this)));
        Services.AddBrinoRexAdminConsole();
        Services.AddLogging();
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Identity:DataServerApi"] = "http://127.0.0.1:5080/dataserver"
        }).Build());
    }

    /// <summary>An HttpClient on the in-process stand-in, as the app's own is on its host.</summary>
    protected static HttpClient StandInClient(params DelegatingHandler[] handlers)
    {
        var client = StandIn.CreateDefaultClient(handlers);
        client.BaseAddress = new Uri("http://127.0.0.1:5080/");
        return client;
    }

    /// <summary>Runs before each request the app sends; a test sets it to hold a request back or change it.</summary>
    protected Func<HttpRequestMessage, Task>? BeforeSend { get; set; }

    private sealed class BeforeSendHandler(AdminTestContext test) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (test.BeforeSend is { } before) await before(request);
            return await base.SendAsync(request, cancellationToken);
        }
    }

    protected LocalStorageJSRuntime LocalStorage { get; } = new();

    /// <summary>Saves the stand-in's Keycloak realm as the default server.</summary>
    protected Task<AdminServer> SaveKeycloakServerAsync()
        => SaveServerAsync(new AdminServer { Name = "Stand-in Keycloak", Type = ServerType.Keycloak, BaseUrl = "http://127.0.0.1:5080/keycloak", IsDefault = true });

    protected async Task<AdminServer> SaveServerAsync(AdminServer server)
    {
        await Services.GetRequiredService<IAdminConfigStorage>().SaveServerAsync(server);
        return server;
    }

    /// <summary>Builds and initialises a page model as SxModelHost does.</summary>
    protected async Task<TModel> CreateModelAsync<TModel>(params object[] arguments) where TModel : SxPageModel
    {
        var model = ActivatorUtilities.CreateInstance<TModel>(Services, arguments);
        await model.InitializeAsync(new SxPresentationModelContext(typeof(TModel).Name, Services));
        return model;
    }

    /// <summary>Waits up to ten seconds for work a model started without awaiting it.</summary>
    protected static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            if (waited > 10_000) throw new TimeoutException("The condition did not hold within ten seconds.");
            await Task.Delay(20);
        }
    }

    protected BuiltinIdentityService Identity => Services.GetRequiredService<BuiltinIdentityService>();
}
