using BrinoRex.Admin;
using BrinoRex.Admin.AccessControl;
using BrinoRex.Admin.Modules;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Blazor.Components.Identity.Setup;
using BrinoRex.Identity.Builtin;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<AdminApp>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

builder.Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
builder.Services.AddSingleton<IBrinoRexLocalizer, BrinoRexLocalizer>();
builder.Services.AddSingleton<IThemeState, ThemeState>();
builder.Services.AddSingleton<ISxToastService, SxToastService>();
builder.Services.AddScoped<BuiltinIdentityService>();
builder.Services.AddScoped<IIdentityService>(sp => sp.GetRequiredService<BuiltinIdentityService>());
builder.Services.AddScoped<ICurrentUser>(sp => sp.GetRequiredService<BuiltinIdentityService>());
builder.Services.AddScoped<IAdminConfigStorage, LocalStorageAdminConfigStorage>();
builder.Services.AddScoped<AdminContextService>();
builder.Services.AddScoped<IAdminProviderFactory, AdminProviderFactory>();
builder.Services.AddScoped<IServerRegistry, ServerRegistry>();
builder.Services.AddScoped<ServerConnectionTester>();
builder.Services.AddScoped<IIdentitySetupService, IdentitySetupService>();
builder.Services.AddScoped<ISharedProfileAdminService, InMemorySharedProfileAdminService>();
builder.Services.AddBrinoRexAdminModuleUi();
builder.Services.AddScoped<AdminAccessControlApiClient>();

var host = builder.Build();
await host.Services.GetRequiredService<BuiltinIdentityService>().InitializeAsync();
await host.RunAsync();
