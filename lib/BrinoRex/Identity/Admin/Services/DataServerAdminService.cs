/*
 * Wraps the data server's admin HTTP API for the console's pages. Most calls build a path under
 * {base}/admin/data with each segment escaped by E, attach the signed-in user's bearer token in
 * CreateRequestAsync, and then either read JSON through GetAsync or hand a checked response to the
 * caller through SendAsync. Every non-success answer passes through EnsureSuccessAsync, which
 * throws an HttpRequestException carrying the status and body. On 401 or 403 it also sets
 * HasAuthorizationError, which stays set through later successful calls until ClearRequestState.
 * List reads turn a JSON null body into an empty list, while single-object reads return null.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// Reads and manages a data server's namespaces, tables, rows and managed tables. A 401 or 403
/// answer sets <see cref="HasAuthorizationError"/> until <see cref="ClearRequestState"/>.
/// </summary>
public interface IDataServerAdminService
{
    bool HasAuthorizationError { get; }
    void ClearRequestState();
    Task<DataServerOverview?> GetOverviewAsync(string baseUrl);
    Task<List<NamespaceInfo>?> GetNamespacesAsync(string baseUrl);
    Task<List<TableInfo>> GetTablesAsync(string baseUrl, string ns);
    Task<List<TableUserInfo>> GetTableUsersAsync(string baseUrl, string ns, string table);
    Task<DataPage> GetDataAsync(string baseUrl, string ns, string table, DataQueryOptions options);
    Task<List<DataHistoryRow>> GetDataHistoryAsync(string baseUrl, string ns, string table, string rowId, string? userId);
    Task<byte[]> ExportDataAsync(string baseUrl, string ns, string table, DataQueryOptions options);
    Task<ManagedTableDefinitionInfo?> GetManagedTableDefinitionAsync(string baseUrl, string ns, string table);
    Task<ManagedTableDefinitionInfo> UpsertManagedTableAsync(string baseUrl, ManagedTableUpsertRequest request);
    Task DeleteManagedTableAsync(string baseUrl, string ns, string table);
    Task<UserDataSummary?> GetUserSummaryAsync(string baseUrl, string userId);
    Task<IReadOnlyList<SharedProfileLookupResult>> LookupSharedProfilesAsync(string sharedProfileUrl, IEnumerable<string> userIds);
}

/// <summary>
/// The data server's admin API under <c>{base}/admin/data</c>, called with the signed-in user's
/// bearer token.
/// </summary>
public sealed class DataServerAdminService : IDataServerAdminService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching. The same options
    /// are used for request bodies and response reads, so both sides follow one naming rule.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly IIdentityService _identityService;

    public DataServerAdminService(HttpClient httpClient, IIdentityService identityService)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
    }

    /// <summary>
    /// Only EnsureSuccessAsync sets this, and a later successful request does not reset it. Because
    /// the flag lives on this instance, it covers every call made through it.
    /// </summary>
    public bool HasAuthorizationError { get; private set; }

    public void ClearRequestState() => HasAuthorizationError = false;

    public Task<DataServerOverview?> GetOverviewAsync(string baseUrl) => GetAsync<DataServerOverview>(baseUrl, "overview");

    public Task<List<NamespaceInfo>?> GetNamespacesAsync(string baseUrl) => GetAsync<List<NamespaceInfo>>(baseUrl, "namespaces");

    /// <summary>
    /// The ?? [] handles only a body that deserializes to null. HTTP failures still throw from
    /// EnsureSuccessAsync.
    /// </summary>
    public async Task<List<TableInfo>> GetTablesAsync(string baseUrl, string ns)
        => await GetAsync<List<TableInfo>>(baseUrl, $"namespaces/{E(ns)}/tables") ?? [];

    public async Task<List<TableUserInfo>> GetTableUsersAsync(string baseUrl, string ns, string table)
        => await GetAsync<List<TableUserInfo>>(baseUrl, $"{TablePath(ns, table)}/users") ?? [];

    /// <summary>
    /// A null body becomes an empty page with a total of 0, so callers can always read the rows and
    /// the count.
    /// </summary>
    public async Task<DataPage> GetDataAsync(string baseUrl, string ns, string table, DataQueryOptions options)
        => await GetAsync<DataPage>(baseUrl, $"{TablePath(ns, table)}/rows{Query(options)}") ?? new DataPage([], 0);

    /// <summary>
    /// The userId query is added only when it is non-blank. Both ids are escaped, so a rowId of
    /// "a/b" is sent as "a%2Fb" and stays one path segment.
    /// </summary>
    public async Task<List<DataHistoryRow>> GetDataHistoryAsync(string baseUrl, string ns, string table, string rowId, string? userId)
        => await GetAsync<List<DataHistoryRow>>(baseUrl, $"{TablePath(ns, table)}/rows/{E(rowId)}/history{(string.IsNullOrWhiteSpace(userId) ? "" : "?userId=" + E(userId))}") ?? [];

    public async Task<byte[]> ExportDataAsync(string baseUrl, string ns, string table, DataQueryOptions options)
    {
        // SendAsync has already thrown on a failure status, so only a success body is returned as
        // bytes. The response is disposed once the bytes are read.
        using var response = await SendAsync(HttpMethod.Get, baseUrl, $"{TablePath(ns, table)}/export{Query(options)}", null);
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// With notFoundIsNull, a 404 means no definition exists yet and returns null instead of
    /// throwing or setting the authorization flag. Any other failure still throws.
    /// </summary>
    public Task<ManagedTableDefinitionInfo?> GetManagedTableDefinitionAsync(string baseUrl, string ns, string table)
        => GetAsync<ManagedTableDefinitionInfo>(baseUrl, $"managed-tables/{E(ns)}/{E(table)}", notFoundIsNull: true);

    public async Task<ManagedTableDefinitionInfo> UpsertManagedTableAsync(string baseUrl, ManagedTableUpsertRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var response = await SendAsync(HttpMethod.Put, baseUrl, $"managed-tables/{E(request.Namespace)}/{E(request.TableName)}", request);
        // The namespace and table name in the URL come from the request object itself, and the
        // body returned by the server is read back as the stored definition.
        return (await response.Content.ReadFromJsonAsync<ManagedTableDefinitionInfo>(JsonOptions))!;
    }

    public async Task DeleteManagedTableAsync(string baseUrl, string ns, string table)
    {
        // The response is only disposed. The call matters for its status check, which throws on
        // failure.
        using var response = await SendAsync(HttpMethod.Delete, baseUrl, $"managed-tables/{E(ns)}/{E(table)}", null);
    }

    public Task<UserDataSummary?> GetUserSummaryAsync(string baseUrl, string userId) => GetAsync<UserDataSummary>(baseUrl, $"users/{E(userId)}/summary");

    /// <summary>Asks the shared-profile API at <paramref name="sharedProfileUrl"/> for the profiles of these users.</summary>
    public async Task<IReadOnlyList<SharedProfileLookupResult>> LookupSharedProfilesAsync(string sharedProfileUrl, IEnumerable<string> userIds)
    {
        using var request = await CreateRequestAsync(HttpMethod.Post, sharedProfileUrl.TrimEnd('/') + "/lookup", new { userIds = userIds.ToArray() });
        using var response = await SendCheckedAsync(request);
        return await response.Content.ReadFromJsonAsync<List<SharedProfileLookupResult>>(JsonOptions) ?? [];
    }

    /// <summary>
    /// Escapes a single path or query value; for example "a b/c" becomes "a%20b%2Fc".
    /// </summary>
    private static string E(string value) => Uri.EscapeDataString(value);

    private static string TablePath(string ns, string table) => $"namespaces/{E(ns)}/tables/{E(table)}";

    /// <summary>
    /// Paging and the two flags are always sent. bool.ToString gives "True", so the flags are
    /// lowercased to "true" or "false". For Skip 0, Take 50 and nothing else set, the result is
    /// "?skip=0&amp;take=50&amp;includeDeleted=false&amp;sortDescending=false".
    /// </summary>
    private static string Query(DataQueryOptions options)
    {
        var query = new List<string> { $"skip={options.Skip}", $"take={options.Take}", $"includeDeleted={options.IncludeDeleted.ToString().ToLowerInvariant()}", $"sortDescending={options.SortDescending.ToString().ToLowerInvariant()}" };
        void Add(string name, string? value)
        {
            // Blank optional values are left out entirely rather than sent empty.
            if (!string.IsNullOrWhiteSpace(value)) query.Add($"{name}={E(value)}");
        }

        Add("userId", options.UserId);
        Add("rowId", options.RowId);
        Add("source", options.Source);
        Add("search", options.Search);
        Add("sortField", options.SortField);
        // A null Filters list adds nothing. Each filter becomes a repeated "filter" parameter of
        // the form field:operator:value, escaped as a whole so its colons are sent as %3A. Because
        // of the colons it is never blank, so it is always added.
        foreach (var filter in options.Filters ?? [])
        {
            Add("filter", $"{filter.Field}:{filter.Operator}:{filter.Value}");
        }

        return "?" + string.Join("&", query);
    }

    private async Task<T?> GetAsync<T>(string baseUrl, string path, bool notFoundIsNull = false) where T : class
    {
        using var request = await CreateRequestAsync(HttpMethod.Get, Url(baseUrl, path), null);
        using var response = await _httpClient.SendAsync(request);
        // The 404 check comes before EnsureSuccessAsync. Without that order, a missing resource
        // would throw instead of returning null.
        if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string baseUrl, string path, object? body)
    {
        // The request is disposed when this method returns, but the response is returned to the
        // caller, who must dispose it.
        using var request = await CreateRequestAsync(method, Url(baseUrl, path), body);
        return await SendCheckedAsync(request);
    }

    /// <summary>
    /// On success, the caller owns the returned response. On failure, the response is disposed here
    /// before the exception is rethrown, because no caller will receive it.
    /// </summary>
    private async Task<HttpResponseMessage> SendCheckedAsync(HttpRequestMessage request)
    {
        var response = await _httpClient.SendAsync(request);
        try
        {
            await EnsureSuccessAsync(response);
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    private static string Url(string baseUrl, string path) => $"{baseUrl.TrimEnd('/')}/admin/data/{path}";

    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string url, object? body)
    {
        var request = new HttpRequestMessage(method, url);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        // When no token is available, the request is sent without an Authorization header, and the
        // server's 401 then sets HasAuthorizationError.
        await _identityService.AddBearerTokenAsync(request);

        return request;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // Other failures, for example a 500, throw without touching the flag.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            HasAuthorizationError = true;
        }

        // The body is read into the exception message so the server's error text reaches the page
        // that catches it.
        var content = await response.Content.ReadAsStringAsync();
        throw new HttpRequestException($"DataServer request failed with {(int)response.StatusCode} {response.ReasonPhrase}: {content}", null, response.StatusCode);
    }
}
