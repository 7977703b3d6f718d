// Stand-in server: hosts the admin app and answers, from in-memory state, for the servers the app
// talks to and which cannot be had here (the product's data server / host backend and a
// Keycloak-style identity server's admin API). It is not the real backend.
using BrinoRex.StandIn;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<AccessControlState>();
builder.Services.AddSingleton<DeviceAuthorizationState>();
builder.Services.AddSingleton<InboxState>();
builder.Services.AddSingleton<DataState>();
// The plugin directory (Plugins:Directory) starts as a copy of the sample plugins in Data/plugins.
builder.Services.AddSingleton(services => new PluginHost(PluginDirectory(builder.Configuration["Plugins:Directory"], builder.Environment.ContentRootPath)));
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

var app = builder.Build();

app.MapStaticAssets();
app.MapGatewayDownloads();
app.MapKeycloakStandIn();
app.MapAccessControlStandIn();
app.MapPluginHostStandIn();
app.Services.GetRequiredService<DeviceAuthorizationState>().Map(app.MapGroup("/dataserver/m/device-authorizations/admin"));
app.Services.GetRequiredService<InboxState>().Map(app);
app.Services.GetRequiredService<DataState>().Map(app);
app.MapSharedProfilesStandIn();

// API paths the stand-in does not serve answer 404, never the app's index.html.
app.MapFallback("/api/{**path}", () => Results.NotFound());
app.MapFallback("/dataserver/{**path}", () => Results.NotFound());
app.MapFallbackToFile("index.html");

app.Run();

static string PluginDirectory(string? configured, string contentRoot)
{
    if (!string.IsNullOrWhiteSpace(configured)) return configured;
    var directory = Path.Combine(Path.GetTempPath(), $"brinorex-standin-plugins-{Guid.NewGuid():N}");
    PluginHost.CopyDirectory(Path.Combine(contentRoot, "Data", "plugins"), directory);
    return directory;
}

public partial class Program;
