using BrinoRex.Admin.AccessControl;
using BrinoRex.Admin.Modules;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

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
        Services.AddScoped(_ => StandInClient());
        Services.AddSingleton<IBrinoRexLocalizer, BrinoRexLocalizer>();
        Services.AddSingleton<IThemeState, ThemeState>();
        Services.AddSingleton<ISxToastService, SxToastService>();
        Services.AddScoped<BuiltinIdentityService>();
        Services.AddScoped<IIdentityService>(sp => sp.GetRequiredService<BuiltinIdentityService>());
        Services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<BuiltinIdentityService>());
        Services.AddScoped<IAdminConfigStorage, LocalStorageAdminConfigStorage>();
        Services.AddBrinoRexAdminModuleUi();
        Services.AddScoped<AdminAccessControlApiClient>();
    }

    /// <summary>An HttpClient on the in-process stand-in, as the app's own is on its host.</summary>
    protected static HttpClient StandInClient()
    {
        var client = StandIn.CreateClient();
        client.BaseAddress = new Uri("http://127.0.0.1:5080/");
        return client;
    }

    protected BuiltinIdentityService Identity => Services.GetRequiredService<BuiltinIdentityService>();
}
