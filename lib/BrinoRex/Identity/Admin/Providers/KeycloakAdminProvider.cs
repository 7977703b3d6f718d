/*
 * Implements the admin contract, plus extra client and session calls, over Keycloak's admin REST
 * API. Every call goes through SendCoreAsync, which builds the URL from the server's base URL, the
 * escaped realm and a relative path, attaches the signed-in user's bearer token and sends the
 * request. A non-success status becomes an HttpRequestException that carries the status and the
 * response body. GetAsync then reads the JSON body as the requested type, while SendAsync discards
 * it. The interface methods use Realm; the client and session methods take a realm argument.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Providers;

/// <summary>
/// Talks to a Keycloak admin REST API at <c>{BaseUrl}/admin/realms/{realm}</c> with the signed-in
/// user's bearer token.
/// </summary>
public sealed class KeycloakAdminProvider : IAdminProvider
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, which match the Keycloak
    /// JSON shapes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// ToAdminRole flags roles with these names, plus the realm's default-roles-{realm} role, as
    /// IsSystem.
    /// </summary>
    private static readonly string[] SystemRoleNames = ["offline_access", "uma_authorization"];
    private readonly HttpClient _httpClient;
    private readonly IIdentityService _identityService;
    private readonly AdminServer _server;

    public KeycloakAdminProvider(HttpClient httpClient, IIdentityService identityService, AdminServer server)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        _server = server ?? throw new ArgumentNullException(nameof(server));
    }

    /// <summary>The realm this provider works in: the server's, else <c>master</c>.</summary>
    public string Realm => string.IsNullOrWhiteSpace(_server.Realm) ? "master" : _server.Realm;

    public async Task<PagedResult<AdminUser>> GetUsersAsync(UserQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The search part starts with '&' so it can follow the paging parameters, and the count
        // call trims that '&' so the same filter forms its own query string. An empty search
        // leaves both requests unfiltered.
        var search = string.IsNullOrWhiteSpace(query.Search) ? "" : $"&search={Uri.EscapeDataString(query.Search)}";
        // Keycloak pages by offset: Page 3 with PageSize 20 sends first=60&max=20.
        var users = await GetAsync<List<UserRepresentation>>(Realm, $"users?first={query.Page * query.PageSize}&max={query.PageSize}{search}");
        // The total comes from a separate count request, so it covers the whole filtered list, not
        // just this page.
        var total = await GetAsync<int>(Realm, $"users/count?{search.TrimStart('&')}");
        var items = new List<AdminUser>();
        foreach (var user in users)
        {
            // One extra request per user fetches that user's realm role mappings, so a page of 20
            // users takes 22 requests in all.
            var roles = await GetAsync<List<RoleRepresentation>>(Realm, $"users/{Escape(user.Id)}/role-mappings/realm");
            items.Add(ToAdminUser(user, roles.Select(role => role.Name)));
        }

        return new PagedResult<AdminUser> { Items = items, TotalCount = total };
    }

    public async Task<List<AdminRole>> GetRolesAsync()
        => (await GetAsync<List<RoleRepresentation>>(Realm, "roles?briefRepresentation=false")).Select(ToAdminRole).ToList();

    public async Task<List<AdminGroup>> GetGroupsAsync()
        => (await GetAsync<List<GroupRepresentation>>(Realm, "groups?briefRepresentation=false")).Select(ToAdminGroup).ToList();

    public async Task<List<AdminGroup>> GetGroupChildrenAsync(string groupId)
        => (await GetAsync<List<GroupRepresentation>>(Realm, $"groups/{Escape(groupId)}/children")).Select(ToAdminGroup).ToList();

    /// <summary>
    /// Members are mapped with an empty role list; their roles are not fetched here.
    /// </summary>
    public async Task<List<AdminUser>> GetGroupMembersAsync(string groupId)
        => (await GetAsync<List<UserRepresentation>>(Realm, $"groups/{Escape(groupId)}/members")).Select(user => ToAdminUser(user, [])).ToList();

    public async Task<List<AdminRole>> GetGroupRolesAsync(string groupId)
        => (await GetAsync<List<RoleRepresentation>>(Realm, $"groups/{Escape(groupId)}/role-mappings/realm")).Select(ToAdminRole).ToList();

    /// <summary>
    /// Only the group's name is sent; the Path and SubGroupCount of the given group are not used.
    /// </summary>
    public Task CreateGroupAsync(AdminGroup group, string? parentId)
        => SendAsync(HttpMethod.Post, Realm, parentId is null ? "groups" : $"groups/{Escape(parentId)}/children", new { name = group.Name });

    /// <summary>
    /// Only the name is sent in the PUT body.
    /// </summary>
    public Task UpdateGroupAsync(string groupId, AdminGroup group)
        => SendAsync(HttpMethod.Put, Realm, $"groups/{Escape(groupId)}", new { name = group.Name });

    public Task DeleteGroupAsync(string groupId) => SendAsync(HttpMethod.Delete, Realm, $"groups/{Escape(groupId)}");

    public Task AddUserToGroupAsync(string groupId, string userId)
        => SendAsync(HttpMethod.Put, Realm, $"users/{Escape(userId)}/groups/{Escape(groupId)}");

    public Task RemoveUserFromGroupAsync(string groupId, string userId)
        => SendAsync(HttpMethod.Delete, Realm, $"users/{Escape(userId)}/groups/{Escape(groupId)}");

    /// <summary>Keycloak wants each role's id and name, so the names are looked up first.</summary>
    public async Task AssignGroupRolesAsync(string groupId, IEnumerable<string> roleIds)
        => await SendAsync(HttpMethod.Post, Realm, $"groups/{Escape(groupId)}/role-mappings/realm", await ResolveRolesAsync(roleIds));

    /// <summary>
    /// The mappings are removed with a DELETE request whose JSON body lists the matched roles.
    /// </summary>
    public async Task RemoveGroupRolesAsync(string groupId, IEnumerable<string> roleIds)
        => await SendAsync(HttpMethod.Delete, Realm, $"groups/{Escape(groupId)}/role-mappings/realm", await ResolveRolesAsync(roleIds));

    public Task<List<ClientRepresentation>> GetClientsAsync(string realm) => GetAsync<List<ClientRepresentation>>(realm, "clients");

    public Task CreateClientAsync(string realm, ClientRepresentation client) => SendAsync(HttpMethod.Post, realm, "clients", client);

    /// <summary>The sessions of every client, each session once.</summary>
    public async Task<List<UserSessionRepresentation>> GetAllSessionsAsync(string realm)
    {
        // Sessions are keyed by session id, so a session reported under several clients appears
        // once; TryAdd keeps the first copy seen.
        var sessions = new Dictionary<string, UserSessionRepresentation>();
        foreach (var client in await GetClientsAsync(realm))
        {
            foreach (var session in await GetAsync<List<UserSessionRepresentation>>(realm, $"clients/{Escape(client.Id)}/user-sessions"))
            {
                sessions.TryAdd(session.Id, session);
            }
        }

        return sessions.Values.ToList();
    }

    /// <summary>How many clients have at least one active session.</summary>
    public async Task<int> GetActiveClientSessionCountAsync(string realm)
    {
        // Each stat is read as raw JSON, and only its active property counts. That property is
        // parsed through ToString, so both a number and a numeric string are accepted. A client
        // whose active value is 0, missing or not numeric is not counted.
        var stats = await GetAsync<List<JsonElement>>(realm, "client-session-stats");
        return stats.Count(stat => stat.TryGetProperty("active", out var active) && long.TryParse(active.ToString(), out var count) && count > 0);
    }

    public Task RemoveSessionAsync(string sessionId, string realm) => SendAsync(HttpMethod.Delete, realm, $"sessions/{Escape(sessionId)}");

    public Task LogoutAllUsersAsync(string realm) => SendAsync(HttpMethod.Post, realm, "logout-all");

    private async Task<List<object>> ResolveRolesAsync(IEnumerable<string> roleIds)
    {
        // The ids are matched against all realm roles: an id with no matching role is dropped
        // without an error, and duplicate ids collapse into one.
        var wanted = roleIds.ToHashSet();
        var roles = await GetAsync<List<RoleRepresentation>>(Realm, "roles");
        // Each match is cast to object so the anonymous id-and-name objects can go in one list,
        // which SendAsync sends as the body.
        return roles.Where(role => wanted.Contains(role.Id)).Select(role => (object)new { id = role.Id, name = role.Name }).ToList();
    }

    /// <summary>
    /// CreatedAt stays null when Keycloak gives no timestamp; otherwise the milliseconds become a
    /// UTC DateTimeOffset.
    /// </summary>
    private static AdminUser ToAdminUser(UserRepresentation user, IEnumerable<string> roles) => new()
    {
        Id = user.Id,
        Username = user.Username,
        Email = user.Email,
        FirstName = user.FirstName,
        LastName = user.LastName,
        Enabled = user.Enabled,
        EmailVerified = user.EmailVerified,
        CreatedAt = user.CreatedTimestamp is { } created ? DateTimeOffset.FromUnixTimeMilliseconds(created) : null,
        Roles = roles.ToList()
    };

    /// <summary>
    /// This method is not static because the default-role name depends on Realm: in realm master,
    /// the role default-roles-master is marked IsSystem.
    /// </summary>
    private AdminRole ToAdminRole(RoleRepresentation role) => new()
    {
        Id = role.Id,
        Name = role.Name,
        Description = role.Description,
        IsComposite = role.Composite,
        IsSystem = SystemRoleNames.Contains(role.Name) || role.Name == $"default-roles-{Realm}"
    };

    private static AdminGroup ToAdminGroup(GroupRepresentation group) => new()
    {
        Id = group.Id,
        Name = group.Name,
        Path = group.Path,
        SubGroupCount = group.SubGroupCount
    };

    /// <summary>
    /// Every id and realm placed in a path is escaped, so a '/' inside a value becomes %2F instead
    /// of a path separator.
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value);

    private async Task<T> GetAsync<T>(string realm, string path)
    {
        using var response = await SendCoreAsync(HttpMethod.Get, realm, path, null);
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions))!;
    }

    private async Task SendAsync(HttpMethod method, string realm, string path, object? body = null)
    {
        // The response is disposed without being read; only SendCoreAsync's status check matters
        // here.
        using var response = await SendCoreAsync(method, realm, path, body);
    }

    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string realm, string path, object? body)
    {
        // The trailing slash is trimmed so that exactly one '/' joins the base URL to
        // /admin/realms: a BaseUrl ending in '/', realm master and path roles give
        // BaseUrl-without-slash/admin/realms/master/roles.
        using var request = new HttpRequestMessage(method, $"{_server.BaseUrl.TrimEnd('/')}/admin/realms/{Escape(realm)}/{path}");
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        // Every admin call relies on the bearer token, so it must be attached before the request
        // is sent.
        await _identityService.AddBearerTokenAsync(request);

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            // On failure the body is read for the message, and the response is disposed before the
            // throw. Callers get the status code on the exception and never hold a failed
            // response.
            var content = await response.Content.ReadAsStringAsync();
            response.Dispose();
            throw new HttpRequestException($"Keycloak admin request {method} {path} failed with {(int)response.StatusCode}: {content}", null, response.StatusCode);
        }

        // A successful response is returned undisposed; the callers' using declarations own it and
        // dispose it.
        return response;
    }
}
