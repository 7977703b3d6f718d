// Stand-in server: hosts the admin app and answers, from in-memory state, for the servers the app
// talks to and which cannot be had here (the product's data server / host backend and a
// Keycloak-style identity server's admin API). It is not the real backend.
using BrinoRex.StandIn;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<AccessControlState>();
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

var app = builder.Build();

app.MapStaticAssets();
app.MapGatewayDownloads();
app.MapKeycloakStandIn();
app.MapAccessControlStandIn();

// API paths the stand-in does not serve answer 404, never the app's index.html.
app.MapFallback("/api/{**path}", () => Results.NotFound());
app.MapFallbackToFile("index.html");

app.Run();

public partial class Program;
