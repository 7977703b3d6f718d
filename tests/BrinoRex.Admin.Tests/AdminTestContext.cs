using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Builtin;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Admin.Tests;

/// <summary>
/// A bUnit context with the services Program.cs registers for the shell.
/// </summary>
public abstract class AdminTestContext : BunitContext
{
    protected AdminTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IBrinoRexLocalizer, BrinoRexLocalizer>();
        Services.AddSingleton<IThemeState, ThemeState>();
        Services.AddSingleton<ISxToastService, SxToastService>();
        Services.AddScoped<BuiltinIdentityService>();
        Services.AddScoped<IIdentityService>(sp => sp.GetRequiredService<BuiltinIdentityService>());
        Services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<BuiltinIdentityService>());
    }

    protected BuiltinIdentityService Identity => Services.GetRequiredService<BuiltinIdentityService>();
}
