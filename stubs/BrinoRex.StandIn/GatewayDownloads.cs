// Stand-in for the host backend's gateway release downloads: a few packages held in memory, listed
// to signed-in callers and served as files.
using System.Text;
using BrinoRex.App.Components;

namespace BrinoRex.StandIn;

public static class GatewayDownloads
{
    private sealed record StoredPackage(string Channel, string Version, string Platform, string FileName, byte[] Content);

    private static readonly StoredPackage[] Packages =
    [
        Create("stable", "2.4.1", "windows-x64", "brinorex-gateway-2.4.1-win-x64.zip"),
        Create("stable", "2.4.1", "linux-x64", "brinorex-gateway-2.4.1-linux-x64.tar.gz"),
        Create("preview", "2.5.0-preview.2", "windows-x64", "brinorex-gateway-2.5.0-preview.2-win-x64.zip"),
    ];

    private static StoredPackage Create(string channel, string version, string platform, string fileName)
        => new(channel, version, platform, fileName, Encoding.UTF8.GetBytes($"BrinoRex Gateway {version} ({platform}, {channel})\n"));

    public static void MapGatewayDownloads(this WebApplication app)
    {
        app.MapGet("/api/gateway/downloads", (HttpRequest request) =>
            DevToken.ReadCaller(request) is null
                ? Results.Unauthorized()
                : Results.Ok(Packages.Select(package => new GatewayPackage(
                    package.Channel, package.Version, package.Platform, package.FileName, package.Content.Length,
                    $"api/gateway/downloads/{Uri.EscapeDataString(package.FileName)}"))));

        app.MapGet("/api/gateway/downloads/{fileName}", (string fileName) =>
            Packages.FirstOrDefault(package => package.FileName == fileName) is { } package
                ? Results.File(package.Content, "application/octet-stream", package.FileName)
                : Results.NotFound());
    }
}
