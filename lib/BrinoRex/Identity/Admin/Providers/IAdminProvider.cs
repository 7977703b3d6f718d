/*
 * Declares the contract for administering one identity server's users, roles and groups, and a
 * factory that chooses an implementation from a saved server's type. Only Keycloak servers get a
 * provider. IsProviderAvailable applies the same test as CreateProvider, so callers can check
 * first instead of catching NotSupportedException. Every provider the factory creates shares the
 * factory's HttpClient and identity service.
 */
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>A page of users to fetch; <see cref="Page"/> counts from 0.</summary>
public sealed class UserQuery
{
    public string? Search { get; set; }
    /// <summary>
    /// Page is multiplied by PageSize to find the first row: Page 2 with the default PageSize of 20
    /// starts at row 40 in the Keycloak provider.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// Administers the users, roles and groups of one identity server (and realm).
/// </summary>
public interface IAdminProvider
{
    Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query);
    Task<List<AdminRole>> GetRolesAsync();
    Task<List<AdminGroup>> GetGroupsAsync();
    Task<List<AdminGroup>> GetGroupChildrenAsync(string groupId);
    Task<List<AdminUser>> GetGroupMembersAsync(string groupId);
    Task<List<AdminRole>> GetGroupRolesAsync(string groupId);
    /// <summary>
    /// A null parentId creates a top-level group; otherwise the new group becomes a child of the
    /// group with that id.
    /// </summary>
    Task CreateGroupAsync(AdminGroup group, string? parentId);
    Task UpdateGroupAsync(string groupId, AdminGroup group);
    Task DeleteGroupAsync(string groupId);
    Task AddUserToGroupAsync(string groupId, string userId);
    Task RemoveUserFromGroupAsync(string groupId, string userId);
    /// <summary>
    /// These methods take role ids, not role names.
    /// </summary>
    Task AssignGroupRolesAsync(string groupId, IEnumerable<string> roleIds);
    Task RemoveGroupRolesAsync(string groupId, IEnumerable<string> roleIds);
}

public interface IAdminProviderFactory
{
    bool IsProviderAvailable(ServerType type);

    IAdminProvider CreateProvider(AdminServer server);
}

/// <summary>
/// Keycloak servers get a <see cref="KeycloakAdminProvider"/>; no other server type has one.
/// </summary>
public sealed class AdminProviderFactory : IAdminProviderFactory
{
    private readonly HttpClient _httpClient;
    private readonly IIdentityService _identityService;

    public AdminProviderFactory(HttpClient httpClient, IIdentityService identityService)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
    }

    public bool IsProviderAvailable(ServerType type) => type == ServerType.Keycloak;

    public IAdminProvider CreateProvider(AdminServer server)
    {
        ArgumentNullException.ThrowIfNull(server);
        return server.Type == ServerType.Keycloak
            ? new KeycloakAdminProvider(_httpClient, _identityService, server)
            : throw new NotSupportedException($"No admin provider is available for {server.Type} servers.");
    }
}
