/*
 * Exposes the access-control HTTP API to the admin console as typed async calls over an injected
 * HttpClient. Each public method picks an HTTP verb and a relative path, escaping path segments
 * with Uri.EscapeDataString, then hands off to one of four helpers: GetJsonAsync, GetListAsync,
 * SendJsonAsync or SendAsync. Every helper builds its request with CreateRequestAsync, which adds
 * a bearer token when an identity service is present. Each response then goes through
 * EnsureSuccessAsync before any body is read. All bodies are written and read with one shared set
 * of web-default serializer options that treats enums as names, and the relative paths need the
 * HttpClient to have a BaseAddress.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.AccessControl;
using BrinoRex.Identity;

namespace BrinoRex.Admin.AccessControl;

public sealed class AdminAccessControlApiClient
{
    /// <summary>
    /// Built once and used for every request and response body, so both directions agree on
    /// property casing and enum form.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Optional. When it is null, CreateRequestAsync sets no Authorization header.
    /// </summary>
    private readonly IIdentityService? _identityService;

    public AdminAccessControlApiClient(HttpClient httpClient, IIdentityService? identityService = null)
    {
        _httpClient = httpClient;
        _identityService = identityService;
    }

    /// <summary>
    /// Like every list call here, this goes through GetListAsync, so a JSON null body gives an
    /// empty list instead of an exception.
    /// </summary>
    public Task<IReadOnlyList<ConsoleUser>> ListUsersAsync(CancellationToken cancellationToken)
        => GetListAsync<ConsoleUser>("api/access-control/users", cancellationToken);

    public Task<IReadOnlyList<AccessGroup>> ListGroupsAsync(CancellationToken cancellationToken)
        => GetListAsync<AccessGroup>("api/access-control/groups", cancellationToken);

    public Task<IReadOnlyList<GroupMembership>> ListGroupMembershipsAsync(CancellationToken cancellationToken)
        => GetListAsync<GroupMembership>("api/access-control/group-memberships", cancellationToken);

    public Task<IReadOnlyList<AccessRoleDefinition>> ListRoleDefinitionsAsync(CancellationToken cancellationToken)
        => GetListAsync<AccessRoleDefinition>("api/access-control/roles", cancellationToken);

    public Task<IReadOnlyList<RoleBinding>> ListRoleBindingsAsync(CancellationToken cancellationToken)
        => GetListAsync<RoleBinding>("api/access-control/role-bindings", cancellationToken);

    public Task<IReadOnlyList<AccessInvitation>> ListInvitationsAsync(CancellationToken cancellationToken)
        => GetListAsync<AccessInvitation>("api/access-control/invitations", cancellationToken);

    public Task<IReadOnlyList<AccessAuditEvent>> ListAuditEventsAsync(CancellationToken cancellationToken)
        => GetListAsync<AccessAuditEvent>("api/access-control/audit-events", cancellationToken);

    public Task<IReadOnlyList<AccessFeatureDescriptor>> ListFeaturesAsync(CancellationToken cancellationToken)
        => GetListAsync<AccessFeatureDescriptor>("api/access-control/features", cancellationToken);

    public Task<IReadOnlyList<AccessPermissionGrant>> ListRolePermissionsAsync(CancellationToken cancellationToken)
        => GetListAsync<AccessPermissionGrant>("api/access-control/role-permissions", cancellationToken);

    /// <summary>
    /// Unlike the other calls, a 401 or 403 returns null here instead of throwing, so "not signed
    /// in" and "not allowed" reach the caller as a normal result. Any other failure status still
    /// throws through EnsureSuccessAsync, and a JSON null body also yields null.
    /// </summary>
    public async Task<CurrentAccessControlUserResult?> GetCurrentUserAsync(CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, "api/access-control/me").ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CurrentAccessControlUserResult>(JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<EffectivePermission>> GetCurrentEffectivePermissionsAsync(CancellationToken cancellationToken)
        => GetListAsync<EffectivePermission>("api/access-control/me/effective-permissions", cancellationToken);

    public Task<ConsoleUser> RegisterUserAsync(RegisterLocalUserRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<ConsoleUser>(HttpMethod.Post, "api/access-control/users", request, cancellationToken);

    /// <summary>
    /// Users are changed with PATCH, while groups, roles and most other resources use PUT. Each
    /// call keeps the verb it already uses.
    /// </summary>
    public Task<ConsoleUser> UpdateUserAsync(string userId, UpdateUserRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<ConsoleUser>(HttpMethod.Patch, $"api/access-control/users/{Uri.EscapeDataString(userId)}", request, cancellationToken);

    /// <summary>
    /// No response body is read. Success means only that the status was 2xx.
    /// </summary>
    public Task DeleteUserAsync(string userId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/users/{Uri.EscapeDataString(userId)}", cancellationToken);

    public Task<AccessGroup> CreateGroupAsync(CreateGroupRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<AccessGroup>(HttpMethod.Post, "api/access-control/groups", request, cancellationToken);

    public Task<AccessGroup> UpdateGroupAsync(string groupId, UpdateGroupRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<AccessGroup>(HttpMethod.Put, $"api/access-control/groups/{Uri.EscapeDataString(groupId)}", request, cancellationToken);

    public Task DeleteGroupAsync(string groupId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/groups/{Uri.EscapeDataString(groupId)}", cancellationToken);

    /// <summary>
    /// The membership is named entirely by the two escaped path segments. SendAsync attaches no
    /// request content.
    /// </summary>
    public Task AddUserToGroupAsync(string groupId, string userId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"api/access-control/groups/{Uri.EscapeDataString(groupId)}/members/{Uri.EscapeDataString(userId)}", cancellationToken);

    public Task RemoveUserFromGroupAsync(string groupId, string userId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/groups/{Uri.EscapeDataString(groupId)}/members/{Uri.EscapeDataString(userId)}", cancellationToken);

    public Task<AccessRoleDefinition> UpsertRoleDefinitionAsync(UpsertRoleDefinitionRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<AccessRoleDefinition>(HttpMethod.Post, "api/access-control/roles", request, cancellationToken);

    /// <summary>
    /// The role key is taken from the request and placed in the path, and it is also serialized
    /// again inside the body. The reply is read as the full list of grants.
    /// </summary>
    public Task<IReadOnlyList<AccessPermissionGrant>> ReplaceRolePermissionsAsync(ReplaceRolePermissionsRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<IReadOnlyList<AccessPermissionGrant>>(HttpMethod.Put, $"api/access-control/roles/{Uri.EscapeDataString(request.RoleKey)}/permissions", request, cancellationToken);

    public Task DeleteRoleDefinitionAsync(string roleKey, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/roles/{Uri.EscapeDataString(roleKey)}", cancellationToken);

    public Task<RoleBinding> GrantRoleAsync(GrantRoleRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<RoleBinding>(HttpMethod.Post, "api/access-control/role-bindings", request, cancellationToken);

    public Task RevokeRoleBindingAsync(string bindingId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/role-bindings/{Uri.EscapeDataString(bindingId)}", cancellationToken);

    public Task<CreateInvitationResult> CreateInvitationAsync(CreateInvitationRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<CreateInvitationResult>(HttpMethod.Post, "api/access-control/invitations", request, cancellationToken);

    /// <summary>
    /// The token and display name are wrapped in AcceptInvitationTokenRequest, which the web
    /// defaults serialize as {"token": ..., "displayName": ...}.
    /// </summary>
    public Task<AcceptInvitationResult> AcceptInvitationAsync(string token, string? displayName, CancellationToken cancellationToken)
        => SendJsonAsync<AcceptInvitationResult>(HttpMethod.Post, "api/access-control/invitations/accept", new AcceptInvitationTokenRequest(token, displayName), cancellationToken);

    /// <summary>
    /// SendJsonAsync always attaches content, so an empty anonymous object is sent as the body {}.
    /// The updated invitation is read back.
    /// </summary>
    public Task<AccessInvitation> RevokeInvitationAsync(string invitationId, CancellationToken cancellationToken)
        => SendJsonAsync<AccessInvitation>(HttpMethod.Post, $"api/access-control/invitations/{Uri.EscapeDataString(invitationId)}/revoke", new { }, cancellationToken);

    /// <summary>
    /// The reply is deserialized into the same request type that was sent.
    /// </summary>
    public Task<ConfigureAppAccessRequest> ConfigureAppAccessAsync(ConfigureAppAccessRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<ConfigureAppAccessRequest>(HttpMethod.Post, "api/access-control/app-access", request, cancellationToken);

    public Task<AccessDecision> SimulateAccessAsync(AccessPermissionRequest request, CancellationToken cancellationToken)
        => SendJsonAsync<AccessDecision>(HttpMethod.Post, "api/access-control/decisions/simulate", request, cancellationToken);

    public Task<AccessControlSettings> GetSettingsAsync(CancellationToken cancellationToken)
        => GetJsonAsync<AccessControlSettings>("api/access-control/settings", cancellationToken);

    /// <summary>
    /// Every filter is sent even when empty, because Query turns a null value into an empty one.
    /// For example, search "a b", page 2 and pageSize 25 produce
    /// "?search=a%20b&amp;role=...&amp;page=2&amp;pageSize=25", with the names in this fixed order.
    /// </summary>
    public Task<AccessControlPage<AccessControlUserSummary>> QueryUsersAsync(string search, string role, string assignment, string display, string roleAdmin, string lockout, int page, int pageSize, CancellationToken cancellationToken)
        => GetJsonAsync<AccessControlPage<AccessControlUserSummary>>("api/access-control/users/page" + Query(("search", search), ("role", role), ("assignment", assignment),
            ("display", display), ("roleAdmin", roleAdmin), ("lockout", lockout), ("page", page.ToString()), ("pageSize", pageSize.ToString())), cancellationToken);

    public Task<UserRoleAssignment> GetUserAssignmentAsync(string userId, CancellationToken cancellationToken)
        => GetJsonAsync<UserRoleAssignment>($"api/access-control/users/{Uri.EscapeDataString(userId)}/assignment", cancellationToken);

    /// <summary>
    /// The path takes the user id from the assignment itself, so UserId must be set before saving.
    /// </summary>
    public Task<UserRoleAssignment> SaveUserAssignmentAsync(UserRoleAssignment assignment, CancellationToken cancellationToken)
        => SendJsonAsync<UserRoleAssignment>(HttpMethod.Put, $"api/access-control/users/{Uri.EscapeDataString(assignment.UserId)}/assignment", assignment, cancellationToken);

    public Task UnlockUserAsync(string userId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"api/access-control/users/{Uri.EscapeDataString(userId)}/unlock", cancellationToken);

    public Task<IReadOnlyList<AccessOrgGroup>> ListOrgGroupsAsync(CancellationToken cancellationToken)
        => GetListAsync<AccessOrgGroup>("api/access-control/org-groups", cancellationToken);

    /// <summary>Creates the group when <paramref name="groupId"/> is null, else updates it.</summary>
    public Task<AccessOrgGroup> SaveOrgGroupAsync(string? groupId, UpsertOrgGroupRequest request, CancellationToken cancellationToken)
        => groupId is null
            ? SendJsonAsync<AccessOrgGroup>(HttpMethod.Post, "api/access-control/org-groups", request, cancellationToken)
            : SendJsonAsync<AccessOrgGroup>(HttpMethod.Put, $"api/access-control/org-groups/{Uri.EscapeDataString(groupId)}", request, cancellationToken);

    /// <summary>
    /// The anonymous object is serialized as {"parentId": ...} under web camel casing.
    /// </summary>
    public Task<AccessOrgGroup> MoveOrgGroupAsync(string groupId, string parentId, CancellationToken cancellationToken)
        => SendJsonAsync<AccessOrgGroup>(HttpMethod.Put, $"api/access-control/org-groups/{Uri.EscapeDataString(groupId)}/parent", new { parentId }, cancellationToken);

    public Task DeleteOrgGroupAsync(string groupId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/org-groups/{Uri.EscapeDataString(groupId)}", cancellationToken);

    /// <summary>
    /// One method covers both directions on the same path. When member is true it POSTs the
    /// membership, and when false it DELETEs it.
    /// </summary>
    public Task SetOrgGroupMemberAsync(string groupId, string userId, bool member, CancellationToken cancellationToken)
        => SendAsync(member ? HttpMethod.Post : HttpMethod.Delete, $"api/access-control/org-groups/{Uri.EscapeDataString(groupId)}/members/{Uri.EscapeDataString(userId)}", cancellationToken);

    public Task<AccessControlPage<AccessInvitation>> QueryInvitationsAsync(string search, string scope, string status, int page, int pageSize, CancellationToken cancellationToken)
        => GetJsonAsync<AccessControlPage<AccessInvitation>>("api/access-control/invitations/page" + Query(("search", search), ("scope", scope), ("status", status),
            ("page", page.ToString()), ("pageSize", pageSize.ToString())), cancellationToken);

    /// <summary>
    /// Like revoke, this posts an empty {} body. It reads the reply as a CreateInvitationResult,
    /// the same type that CreateInvitationAsync returns.
    /// </summary>
    public Task<CreateInvitationResult> ResendInvitationAsync(string invitationId, CancellationToken cancellationToken)
        => SendJsonAsync<CreateInvitationResult>(HttpMethod.Post, $"api/access-control/invitations/{Uri.EscapeDataString(invitationId)}/resend", new { }, cancellationToken);

    public Task<CreateInvitationResult> GetInvitationLinkAsync(string invitationId, CancellationToken cancellationToken)
        => GetJsonAsync<CreateInvitationResult>($"api/access-control/invitations/{Uri.EscapeDataString(invitationId)}/link", cancellationToken);

    public Task DeleteInvitationAsync(string invitationId, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/invitations/{Uri.EscapeDataString(invitationId)}", cancellationToken);

    public Task<AccessClientApplication> GetClientApplicationAsync(CancellationToken cancellationToken)
        => GetJsonAsync<AccessClientApplication>("api/access-control/client-application", cancellationToken);

    public Task<AccessClientApplication> SaveClientApplicationAsync(AccessClientApplication application, CancellationToken cancellationToken)
        => SendJsonAsync<AccessClientApplication>(HttpMethod.Put, "api/access-control/client-application", application, cancellationToken);

    /// <summary>
    /// Paged queries share the Query builder, so the same null-to-empty rule and fixed parameter
    /// order apply.
    /// </summary>
    public Task<AccessControlPage<AccessFeatureDescriptor>> QueryFeaturesAsync(string search, string source, string status, string risk, int page, int pageSize, CancellationToken cancellationToken)
        => GetJsonAsync<AccessControlPage<AccessFeatureDescriptor>>("api/access-control/features/page" + Query(("search", search), ("source", source), ("status", status),
            ("risk", risk), ("page", page.ToString()), ("pageSize", pageSize.ToString())), cancellationToken);

    /// <summary>Creates the feature when <paramref name="update"/> is false, else updates the feature with the request's key.</summary>
    public Task<AccessFeatureDescriptor> SaveFeatureAsync(UpsertFeatureRequest request, bool update, CancellationToken cancellationToken)
        => update
            ? SendJsonAsync<AccessFeatureDescriptor>(HttpMethod.Put, $"api/access-control/features/{Uri.EscapeDataString(request.Key)}", request, cancellationToken)
            : SendJsonAsync<AccessFeatureDescriptor>(HttpMethod.Post, "api/access-control/features", request, cancellationToken);

    /// <summary>
    /// The flag is sent as {"enabled": true} or {"enabled": false}, and the updated descriptor is
    /// read back.
    /// </summary>
    public Task<AccessFeatureDescriptor> SetFeatureEnabledAsync(string featureKey, bool enabled, CancellationToken cancellationToken)
        => SendJsonAsync<AccessFeatureDescriptor>(HttpMethod.Put, $"api/access-control/features/{Uri.EscapeDataString(featureKey)}/enabled", new { enabled }, cancellationToken);

    public Task DeleteFeatureAsync(string featureKey, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Delete, $"api/access-control/features/{Uri.EscapeDataString(featureKey)}", cancellationToken);

    public Task<DataContentScope> GetDataContentScopeAsync(string roleKey, CancellationToken cancellationToken)
        => GetJsonAsync<DataContentScope>($"api/access-control/data-scopes/{Uri.EscapeDataString(roleKey)}", cancellationToken);

    /// <summary>
    /// The role key in the path comes from the scope object, so it must match the role being saved.
    /// </summary>
    public Task<DataContentScope> SaveDataContentScopeAsync(DataContentScope scope, CancellationToken cancellationToken)
        => SendJsonAsync<DataContentScope>(HttpMethod.Put, $"api/access-control/data-scopes/{Uri.EscapeDataString(scope.RoleKey)}", scope, cancellationToken);

    /// <summary>
    /// Joins the pairs in the order given as "?name=value&amp;name=value". Only values are escaped,
    /// and names are inserted as written. For example, ("search", null) and ("page", "1") give
    /// "?search=&amp;page=1". With no pairs the result is a bare "?".
    /// </summary>
    private static string Query(params (string Name, string Value)[] parameters)
        => "?" + string.Join("&", parameters.Select(parameter => $"{parameter.Name}={Uri.EscapeDataString(parameter.Value ?? "")}"));

    /// <summary>
    /// Returns a single object. A JSON null body throws InvalidOperationException, so callers
    /// always get a non-null T or an exception. The body is read inside the using scope, before the
    /// response is disposed.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, path).ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Access control API returned an empty response.");
    }

    /// <summary>
    /// Differs from GetJsonAsync only in how it treats a null body: a JSON null becomes an empty
    /// array instead of an exception.
    /// </summary>
    private async Task<IReadOnlyList<T>> GetListAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, path).ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<T>>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? Array.Empty<T>();
    }

    /// <summary>
    /// Serializes the body with the shared options and attaches it after CreateRequestAsync
    /// returns, so the headers set there are kept. A JSON null reply throws, just as in
    /// GetJsonAsync.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(method, path).ConfigureAwait(false);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? throw new InvalidOperationException("Access control API returned an empty response.");
    }

    /// <summary>
    /// Used for calls that send no body and expect none back. The response content is read only
    /// when the status fails.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        using var request = await CreateRequestAsync(method, path).ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a request with a relative URI, which HttpClient resolves against its BaseAddress
    /// when the request is sent.
    /// </summary>
    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);

        // The server uses the Authorization header to identify the actor when
        // accepting invitations, authorizing administration, and recording audit data.
        if (_identityService is not null)
        {
            // The token is requested again for every call. This class never stores it.
            var accessToken = await _identityService.GetAccessTokenAsync().ConfigureAwait(false);
            // A null, empty or whitespace-only token is skipped, so no "Bearer " header with an
            // empty value is ever sent.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }
        }

        return request;
    }

    /// <summary>
    /// Any status outside 2xx throws HttpRequestException, and its message carries the numeric
    /// code, the reason phrase and the raw body, for example "failed with 409 Conflict: {...}". The
    /// message-only constructor leaves the exception's StatusCode property unset, so the status
    /// appears only in the text.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error body is read with the caller's token, so a cancellation at this point surfaces
        // as an OperationCanceledException rather than the HTTP error.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new HttpRequestException($"Access control API request failed with {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // The web defaults give camelCase property names, case-insensitive matching on read, and
        // numbers accepted from JSON strings.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Enums are written as their member names, and on read they are accepted as names or as
        // integers.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    // Local wire DTO: the accept endpoint intentionally uses `token` rather than the
    // shared request's `invitationId`, so this stays small and internal to the client.
    private sealed record AcceptInvitationTokenRequest(string Token, string? DisplayName);
}
