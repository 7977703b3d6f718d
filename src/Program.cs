/*
 * Starts the admin console as a WebAssembly app and registers a base-address HttpClient and the
 * console services. It then restores the demo user before running.
 */
using BrinoRex.Admin;
using BrinoRex.Identity.Builtin;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<AdminApp>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

builder.Services.AddScoped(_ => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
builder.Services.AddBrinoRexAdminConsole();

var host = builder.Build();
// The signed-in demo user is restored from localStorage before the first render.
await host.Services.GetRequiredService<BuiltinIdentityService>().InitializeAsync();
await host.RunAsync();
