/*
 * Finds the data server base address from the stored server entries first and the application
 * configuration last. A stored data-server entry wins outright. Failing that, a stored main-server
 * entry is tried. When neither yields an address, or reading storage throws, the two identity
 * configuration keys decide, and with no configuration the result is null.
 */
using Microsoft.Extensions.Configuration;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
namespace BrinoRex.Admin.Modules;
public sealed class AdminConfigDataServerEndpointLocator : IAdminDataServerEndpointLocator
{
    private readonly IAdminConfigStorage _configStorage;
    private readonly IConfiguration? _configuration;
     public AdminConfigDataServerEndpointLocator(
        IAdminConfigStorage configStorage,
        IConfiguration? configuration = null)
    {
        _configStorage = configStorage ?? throw new ArgumentNullException(nameof(configStorage));
        _configuration = configuration;
    }
     public async Task<string?> GetDataServerBaseUrlAsync(
        CancellationToken cancellationToken = default)
    {
        List<AdminServer> servers;
        try
        {
            servers = await _configStorage.GetServersAsync().ConfigureAwait(false);
        }
        catch
        {
            // Any storage failure skips both stored lookups and goes straight to configuration
            // instead of propagating.
            return ResolveConfiguredDataServerUrl();
        }
         // Entries flagged as default sort ahead of the rest, and the stable ordering keeps
         // storage order among equals, so the first default data server is picked.
         var dataServer = servers
            .Where(static server => server.Type == ServerType.DataServer)
            .OrderByDescending(static server => server.IsDefault)
            .FirstOrDefault();
        if (dataServer is not null)
            return AdminServerEndpointResolver.ResolveDataServerUrl(
                dataServer.BaseUrl,
                null);
         var mainServer = servers
            .Where(static server => server.Type == ServerType.Main)
            .OrderByDescending(static server => server.IsDefault)
            .FirstOrDefault();
        if (mainServer is not null)
        {
            var resolved = AdminServerEndpointResolver.ResolveDataServerUrl(
                null,
                mainServer.BaseUrl);
            // Only a non-blank result from the main server ends the search; otherwise
            // configuration is consulted.
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;
        }
         return ResolveConfiguredDataServerUrl();
    }
     private string? ResolveConfiguredDataServerUrl()
        => _configuration is null
            ? null
            : AdminServerEndpointResolver.ResolveDataServerUrl(
                _configuration["Identity:DataServerApi"],
                _configuration["Identity:SharedProfileApi"]);
}
