/*
 * Reports the IDs of the loaded modules as a set asynchronously, or returns null.
 */
namespace BrinoRex.Admin.Modules;

public interface IAdminModuleStatusSource
{
    Task<IReadOnlySet<string>?> GetLoadedModuleIdsAsync(CancellationToken cancellationToken = default);
}
