/*
 * Resolves the data server's base URL asynchronously. The result may be null.
 */
namespace BrinoRex.Admin.Modules;

public interface IAdminDataServerEndpointLocator
{
    Task<string?> GetDataServerBaseUrlAsync(CancellationToken cancellationToken = default);
}
