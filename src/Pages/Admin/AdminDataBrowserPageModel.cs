/*
 * Runs an admin data browser for one configured server. It resolves that server's DataServer
 * endpoint, loads the namespaces and tables, picks a table that was requested or a default one,
 * and supplies paged, filtered rows through a grid callback. Filter edits only change properties.
 * ProvideGridItemsAsync reads those properties on every query, and the search and user-filter
 * paths write the table URL with NavigateTo. A concurrent user cache is filled from table users
 * and grid rows through batched shared-profile lookups; it backs ranked suggestions and display
 * labels. Managed-table create, edit and delete run through dialog flags, and each change reloads
 * the lists and moves the selection.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// The admin data browser page model that owns filter/pagination state plus table selection.
/// </summary>
[SxAgentObject("Admin Data Browser", Name = "adminDataBrowser", Description = "Live admin data browser page object.")]
[SxAgentRoute("/admin/servers/{ServerId}/data", DisplayName = "Data Browser")]
public sealed class AdminDataBrowserPageModel : SxPageModel
{
    /// <summary>
    /// Used as the page size only when the grid's request leaves Count null. ProvideGridItemsAsync
    /// then asks for 50 rows starting at the grid's StartIndex.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>
    /// The only required string argument. It selects the configured server during load and becomes
    /// the path segment in every browser, table and user-summary URL built here.
    /// </summary>
    private readonly string _serverId;
    /// <summary>
    /// Requested table inputs. GetRequestedNamespace prefers this value over _queryNamespace, the
    /// table comes only from _initTable, and both are unescaped with Uri.UnescapeDataString before
    /// use.
    /// </summary>
    private readonly string? _initNamespace;
    private readonly string? _initTable;
    /// <summary>
    /// Query inputs, read only while LoadServerAndNamespacesAsync runs. The user id is unescaped,
    /// the drawer is compared case-insensitively with "filters" and "insights", and the dialog
    /// value is normalized by GetRequestedDialogAction.
    /// </summary>
    private readonly string? _queryNamespace;
    private readonly string? _queryUserId;
    private readonly string? _queryDrawer;
    private readonly string? _queryDialog;
    private readonly ICurrentUser _currentUser;
    private readonly IAdminConfigStorage _configStorage;
    private readonly IDataServerAdminService _dataServerAdminService;
    private readonly IIdentityService _identityService;
    private readonly NavigationManager _navigation;
    private readonly IJSRuntime _js;
    /// <summary>
    /// Makes the dialog requested in the query open at most once per load.
    /// LoadServerAndNamespacesAsync resets it, so a manual refresh can open the dialog again.
    /// </summary>
    private bool _requestedDialogHandled;
    /// <summary>
    /// Stays null when no configured server has _serverId. GetEffectiveDataServerBaseUrl then
    /// returns null, and every path that needs the DataServer returns early.
    /// </summary>
    private AdminServer? _server;
    /// <summary>
    /// The full configured server list, kept so that GetSharedProfileLookupUrl can prefer a Profile
    /// server over the page's own server.
    /// </summary>
    private List<AdminServer> _servers = new();

    /// <summary>Whether the page is loading.</summary>
    public bool Loading { get; private set; } = true;

    /// <summary>Suggestions for the user filter box.</summary>
    public List<UserFilterSuggestion> UserFilterSuggestions { get; private set; } = new();
    /// <summary>Cache of known / resolved users (used to backfill the display name when it is missing).</summary>
    private readonly ConcurrentDictionary<string, UserFilterSuggestion> _userDirectory = new(StringComparer.Ordinal);

    /// <summary>Current data source filter (all / user / app).</summary>
    [SxAgentState("The current source filter (all / user / app)", Name = "source-filter", Domain = "admin")]
    public string SourceFilter { get; private set; } = "all";
    /// <summary>Viewer-localized message when the editor cannot locate a DataServer endpoint.</summary>
    [SxAgentIgnore("View-injected localized message string, not agent business state.")]
    public string TableEditorServerUnavailableMessage { get; set; } = "The DataServer endpoint is unavailable.";

    /// <summary>Creates a new page model.</summary>
    public AdminDataBrowserPageModel(
        string serverId,
        string? initNamespace,
        string? initTable,
        string? queryNamespace,
        string? queryUserId,
        string? queryDrawer,
        string? queryDialog,
        ICurrentUser currentUser,
        IAdminConfigStorage configStorage,
        IDataServerAdminService dataServerAdminService,
        IIdentityService identityService,
        NavigationManager navigation,
        IJSRuntime js)
    {
        // Only serverId is checked here among the string inputs; all the requested namespace,
        // table, user, drawer and dialog values may be null.
        _serverId = serverId ?? throw new ArgumentNullException(nameof(serverId));
        _initNamespace = initNamespace;
        _initTable = initTable;
        _queryNamespace = queryNamespace;
        _queryUserId = queryUserId;
        _queryDrawer = queryDrawer;
        _queryDialog = queryDialog;
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _configStorage = configStorage ?? throw new ArgumentNullException(nameof(configStorage));
        _dataServerAdminService = dataServerAdminService ?? throw new ArgumentNullException(nameof(dataServerAdminService));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
        _js = js ?? throw new ArgumentNullException(nameof(js));
    }

    /// <summary>The server ID loaded by the current data browser page.</summary>
    [SxAgentState("The server ID loaded by the current data browser page", Name = "browser-server-id", Domain = "admin")]
    public string ServerId => _serverId;

    /// <summary>Whether an export file is being downloaded.</summary>
    public bool Exporting { get; private set; }

    /// <summary>Whether table-user data is loading.</summary>
    public bool TableUsersLoading { get; private set; }

    /// <summary>Available namespaces.</summary>
    public List<NamespaceInfo>? Namespaces { get; private set; }

    /// <summary>Table list for the selected namespace.</summary>
    public List<TableInfo>? Tables { get; private set; }

    /// <summary>User list for the currently selected table.</summary>
    public List<TableUserInfo>? TableUsers { get; private set; }

    /// <summary>The currently selected namespace.</summary>
    [SxAgentState("The currently selected namespace", Name = "selected-namespace", Domain = "admin")]
    public string? SelectedNamespace { get; private set; }

    /// <summary>The currently selected table name.</summary>
    [SxAgentState("The currently selected table name", Name = "selected-table", Domain = "admin")]
    public string? SelectedTable { get; private set; }

    /// <summary>The current value of the user filter box.</summary>
    public string? UserFilterText { get; private set; }

    /// <summary>Whether the suggestion dropdown is loading.</summary>
    public bool UserFilterLoading { get; private set; }

    /// <summary>Currently known provider-level user directory entries.</summary>
    public IReadOnlyDictionary<string, UserFilterSuggestion> UserDirectory => _userDirectory;
    /// <summary>Token triggering a one-time "open filters drawer" request for the host.</summary>
    public int OpenFiltersRequestId { get; private set; }
    /// <summary>Token triggering a one-time "open insights dialog" request for the host.</summary>
    public int OpenInsightsRequestId { get; private set; }

    /// <summary>The current filter value by user id (empty if none).</summary>
    [SxAgentState("The current filter value by user id (empty if none)", Name = "user-id-filter", Domain = "admin")]
    public string? UserIdFilter { get; private set; }
    /// <summary>The current filter value by record id (empty if none).</summary>
    public string? RowIdFilter { get; private set; }
    /// <summary>The current full-text search keyword.</summary>
    [SxAgentState("The current full-text search keyword", Name = "search-text", Domain = "admin")]
    public string? SearchText { get; private set; }
    /// <summary>The currently selected structured-filter field.</summary>
    public string? StructuredField { get; private set; }
    /// <summary>The currently selected structured-filter operator.</summary>
    public string? StructuredOperator { get; private set; }
    /// <summary>The current structured-filter value.</summary>
    public string? StructuredValue { get; private set; }
    /// <summary>The current sort field.</summary>
    public string? SortField { get; private set; }
    /// <summary>Whether the sort is descending.</summary>
    public bool SortDescending { get; private set; }
    /// <summary>Whether to include soft-deleted rows.</summary>
    [SxAgentState("Whether to include (soft-)deleted rows in the results", Name = "include-deleted", Domain = "admin")]
    public bool IncludeDeleted { get; private set; }

    /// <summary>The contract of the currently selected table.</summary>
    public TableInfo? SelectedTableInfo { get; private set; }
    /// <summary>The server-configured managed-table definition for the selected table.</summary>
    public ManagedTableDefinitionInfo? SelectedManagedTableDefinition { get; private set; }

    /// <summary>The currently selected row detail.</summary>
    public DataRow? SelectedRow { get; private set; }
    /// <summary>History rows for the selected managed entity.</summary>
    public List<DataHistoryRow>? SelectedRowHistory { get; private set; }
    /// <summary>Whether row history is being loaded.</summary>
    public bool RowHistoryLoading { get; private set; }
    /// <summary>Error when loading row history fails.</summary>
    public string? RowHistoryError { get; private set; }

    /// <summary>Whether the create / edit managed-table dialog is open.</summary>
    public bool TableEditorOpen { get; private set; }
    /// <summary>Whether a create / edit managed-table save is in progress.</summary>
    public bool TableEditorSaving { get; private set; }
    /// <summary>Whether the destructive delete confirmation dialog for the selected managed table is open.</summary>
    public bool DeleteManagedTableConfirmOpen { get; private set; }
    /// <summary>Whether a delete managed-table request is in progress.</summary>
    public bool TableDeleting { get; private set; }
    /// <summary>Whether the dialog is creating a new managed table.</summary>
    public bool IsNewManagedTable { get; private set; }
    /// <summary>Error from the most recent managed-table save.</summary>
    public string? TableEditorError { get; private set; }
    /// <summary>The managed table being edited.</summary>
    public ManagedTableDefinitionInfo? EditingManagedTableDefinition { get; private set; }
    /// <summary>A token that changes whenever the modal session is opened.</summary>
    public int TableEditorSessionId { get; private set; }

    /// <summary>Whether the SharedDataServer rejected admin-console proof for this operation.</summary>
    public bool HasAuthorizationError => _dataServerAdminService.HasAuthorizationError;

    /// <inheritdoc />
    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // The load is started without awaiting it, so initialization finishes at once and the page
        // renders with Loading still true. Progress reaches the view through NotifyChanged calls
        // inside the load.
        _ = InitializeAndLoadAsync();
        return ValueTask.CompletedTask;
    }

    private async Task InitializeAndLoadAsync()
    {
        // Only an authenticated user holding the "admin" role causes any server call. Anyone else
        // just gets Loading cleared, with every list left null.
        if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
        {
            await LoadServerAndNamespacesAsync();
        }
        else
        {
            Loading = false;
            NotifyChanged();
        }
    }

    /// <summary>Load (refresh) the server and namespaces and locate the first table.</summary>
    [SxAgentAction("Load (refresh) the server and namespaces and locate the first table",
        Name = "load-data-browser", Domain = "admin", ReadOnly = true)]
    public async Task LoadServerAndNamespacesAsync()
    {
        // Clears the dialog-handled flag and the service's request state before any call, so
        // HasAuthorizationError and the requested dialog both reflect this load alone.
        Loading = true;
        _requestedDialogHandled = false;
        _dataServerAdminService.ClearRequestState();
        NotifyChanged();

        try
        {
            var allServers = await _configStorage.GetServersAsync();
            _servers = allServers;
            _server = allServers.FirstOrDefault(s => s.Id == _serverId);

            if (_server != null)
            {
                // A missing or blank endpoint skips every branch below; only the finally block
                // then runs, which clears Loading.
                var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
                if (!string.IsNullOrWhiteSpace(dataServerBaseUrl))
                {
                    Namespaces = await _dataServerAdminService.GetNamespacesAsync(dataServerBaseUrl);
                    var requestedNamespace = GetRequestedNamespace();
                    var requestedTable = GetRequestedTable();
                    var requestedDialog = GetRequestedDialogAction();

                    // A user id from the query fills both the applied filter and the visible text
                    // box, so the first grid query is already filtered by that user.
                    UserIdFilter = string.IsNullOrWhiteSpace(_queryUserId)
                        ? null
                        : Uri.UnescapeDataString(_queryUserId);
                    UserFilterText = UserIdFilter;

                    // Incrementing a token, rather than setting a flag, gives the host a changed
                    // value it can treat as one open request.
                    if (string.Equals(_queryDrawer, "filters", StringComparison.OrdinalIgnoreCase))
                    {
                        OpenFiltersRequestId++;
                    }
                    else if (string.Equals(_queryDrawer, "insights", StringComparison.OrdinalIgnoreCase))
                    {
                        OpenInsightsRequestId++;
                    }

                    // First path: a namespace was requested, so its tables are fetched even if
                    // that namespace is missing from Namespaces.
                    if (!string.IsNullOrWhiteSpace(requestedNamespace))
                    {
                        SelectedNamespace = requestedNamespace;
                        Tables = await _dataServerAdminService.GetTablesAsync(dataServerBaseUrl, requestedNamespace);
                        // A requested table is selected even when Tables lacks it.
                        // SelectedTableInfo is then null, and ApplyTableQueryDefaults clears the
                        // structured filter and sort.
                        if (!string.IsNullOrWhiteSpace(requestedTable) && Tables != null)
                        {
                            SelectedTable = requestedTable;
                            SelectedTableInfo = Tables.FirstOrDefault(t => t.TableName == requestedTable);
                            // With resetFilters false, a structured field, operator or sort that
                            // is still valid for the table is kept. This matters when a refresh
                            // calls this method again with filters set.
                            ApplyTableQueryDefaults(resetFilters: false);
                            // Loading is cleared and published before the context fetch, so the
                            // grid can render while the table users and the managed definition
                            // load.
                            Loading = false;
                            NotifyChanged();
                            await LoadTableContextAsync();
                            await TryOpenRequestedDialogAsync();
                            return;
                        }

                        // With a namespace but no table requested, the busiest table there is
                        // chosen. A create request instead leaves the table unselected so the
                        // dialog opens on that namespace.
                        if (!string.Equals(requestedDialog, "create", StringComparison.Ordinal))
                        {
                            SelectedTableInfo = GetDefaultTable(Tables);
                            SelectedTable = SelectedTableInfo?.TableName;
                            ApplyTableQueryDefaults(resetFilters: false);
                            if (!string.IsNullOrWhiteSpace(SelectedTable))
                            {
                                Loading = false;
                                NotifyChanged();
                                // Writes the chosen table into the URL as a new history entry.
                                // BuildTableUrl also carries the userId taken from the query.
                                _navigation.NavigateTo(BuildTableUrl(SelectedNamespace!, SelectedTable), replace: false);
                                await LoadTableContextAsync();
                                await TryOpenRequestedDialogAsync();
                                return;
                            }
                        }
                    }

                    // Reached when nothing was requested, or the requested namespace has no usable
                    // table; the default namespace then replaces the requested one, except for the
                    // create dialog, which stays on the requested namespace.
                    if (Namespaces is { Count: > 0 } &&
                        (string.IsNullOrWhiteSpace(requestedNamespace) || !string.Equals(requestedDialog, "create", StringComparison.Ordinal)))
                    {
                        // Fallback path: the "_default" namespace wins if present, otherwise the
                        // one with the most rows. Its busiest table is then selected as above.
                        SelectedNamespace = GetDefaultNamespace(Namespaces);
                        if (!string.IsNullOrWhiteSpace(SelectedNamespace))
                        {
                            Tables = await _dataServerAdminService.GetTablesAsync(dataServerBaseUrl, SelectedNamespace);
                            SelectedTableInfo = GetDefaultTable(Tables);
                            SelectedTable = SelectedTableInfo?.TableName;
                            ApplyTableQueryDefaults(resetFilters: false);

                            if (!string.IsNullOrWhiteSpace(SelectedTable))
                            {
                                Loading = false;
                                NotifyChanged();
                                _navigation.NavigateTo(BuildTableUrl(SelectedNamespace!, SelectedTable), replace: false);
                                await LoadTableContextAsync();
                                await TryOpenRequestedDialogAsync();
                                return;
                            }
                        }
                    }

                    // Reached only when no table was selected. For create, the namespace falls
                    // back from the one already chosen to the requested one, then the default,
                    // then the literal "_default". Tables becomes an empty list rather than null
                    // before the dialog opens.
                    if (string.Equals(requestedDialog, "create", StringComparison.OrdinalIgnoreCase))
                    {
                        SelectedNamespace ??= requestedNamespace
                            ?? GetDefaultNamespace(Namespaces ?? new List<NamespaceInfo>())
                            ?? "_default";
                        Tables ??= new List<TableInfo>();
                        Loading = false;
                        NotifyChanged();
                        await TryOpenRequestedDialogAsync();
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure in the load is only logged. The finally block still clears Loading and
            // notifies, and it also runs after the early returns above.
            Console.WriteLine($"Failed to load server/namespaces: {ex.Message}");
        }
        finally
        {
            Loading = false;
            NotifyChanged();
        }
    }

    /// <summary>Select a namespace (loads its table list).</summary>
    [SxAgentAction("Select a namespace (loads its table list)",
        Name = "select-namespace", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public async Task HandleNamespaceChanged(string? ns)
    {
        // Clears every piece of state tied to the previous table before fetching, so the detail
        // view and user list go blank at once. Tables keeps its old value until the fetch returns.
        SelectedNamespace = ns;
        SelectedTable = null;
        SelectedTableInfo = null;
        SelectedManagedTableDefinition = null;
        SelectedRow = null;
        SelectedRowHistory = null;
        RowHistoryError = null;
        TableUsers = null;
        NotifyChanged();

        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        // Skips the fetch when the endpoint or the new selection is empty; in that case Tables
        // keeps the previous namespace's list.
        if (!string.IsNullOrEmpty(dataServerBaseUrl) && !string.IsNullOrEmpty(ns))
        {
            Tables = await _dataServerAdminService.GetTablesAsync(dataServerBaseUrl, ns);
            NotifyChanged();
        }
    }

    /// <summary>Select a table (switch to it and load its rows / context).</summary>
    [SxAgentAction("Select a table (switch to it and load its rows / context)",
        Name = "select-table", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public async Task HandleTableChanged(string? table)
    {
        SelectedTable = table;
        // The lookup uses an exact, case-sensitive name. An unknown table leaves SelectedTableInfo
        // null, so ApplyTableQueryDefaults clears the structured filter and sort.
        SelectedTableInfo = Tables?.FirstOrDefault(t => t.TableName == table);
        SelectedManagedTableDefinition = null;
        SelectedRow = null;
        SelectedRowHistory = null;
        RowHistoryError = null;
        // Passing true returns the structured field, operator, value and sort to the new table's
        // defaults instead of carrying the old table's choices over.
        ApplyTableQueryDefaults(resetFilters: true);
        TableUsers = null;

        // The URL changes only when a namespace is selected; the user id filter carries over into
        // the new table's URL.
        if (!string.IsNullOrEmpty(SelectedNamespace))
        {
            _navigation.NavigateTo(BuildTableUrl(SelectedNamespace, table!), replace: false);
        }

        NotifyChanged();

        // The context fetch runs after navigation and notification, so the new table's grid starts
        // loading before its user list arrives.
        await LoadTableContextAsync();
    }

    /// <summary>Filter the current table's data by user id.</summary>
    [SxAgentAction("Filter the current table's data by user id",
        Name = "set-user-filter", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public void HandleUserIdFilterChanged(string? userId)
    {
        // Sets the filter without navigating. The next grid query picks it up through
        // BuildQueryOptions.
        UserIdFilter = userId;
        UserFilterText = userId;
        NotifyChanged();
    }

    /// <summary>Update the visible user filter text and refresh suggestions.</summary>
    /// <param name="value">the text the user has currently typed</param>
    public async Task HandleUserFilterTextChanged(string? value)
    {
        UserFilterText = value;

        // Blank input clears the suggestions but keeps UserIdFilter, so the applied filter stays
        // until HandleClearUserFilter runs.
        if (string.IsNullOrWhiteSpace(value))
        {
            UserFilterSuggestions = new List<UserFilterSuggestion>();
            UserFilterLoading = false;
            NotifyChanged();
            return;
        }

        // Suggestions come only from TableUsers of the current table, with names filled in from
        // the user cache. No server call is made while typing.
        var suggestions = BuildLocalUserFilterSuggestions(value);
        UserFilterSuggestions = suggestions;
        UserFilterLoading = false;
        // The suggestions already come from the cache or are id-only placeholders, so this mainly
        // adds placeholders for users not seen before.
        RememberUserSuggestions(UserFilterSuggestions);

        var resolved = ResolveUserSuggestion(value, UserFilterSuggestions);
        // Auto-applies only on an exact, case-insensitive match of id, name, username, email or
        // label that differs from the current filter. Re-typing the same user does not navigate
        // again.
        if (resolved is not null && !string.Equals(UserIdFilter, resolved.UserId, StringComparison.Ordinal))
        {
            // Shows the friendly label instead of the typed text. For example, typing a user's
            // exact username shows their display name when the cache has one.
            UserFilterText = BuildUserSuggestionLabel(resolved);
            await ApplyUserFilterAsync(resolved.UserId, "filters");
            return;
        }

        NotifyChanged();
    }

    /// <summary>Clear the current user id filter.</summary>
    [SxAgentAction("Clear the current user id filter",
        Name = "clear-user-filter", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public async Task HandleClearUserFilter()
    {
        // The text and suggestions are always cleared. Navigation happens only if a filter was
        // actually applied, which avoids a history entry for a no-op.
        UserFilterText = null;
        UserFilterSuggestions = new List<UserFilterSuggestion>();
        if (string.IsNullOrWhiteSpace(UserIdFilter))
        {
            NotifyChanged();
            return;
        }

        UserIdFilter = null;
        if (!string.IsNullOrEmpty(SelectedNamespace) && !string.IsNullOrEmpty(SelectedTable))
        {
            _navigation.NavigateTo(BuildTableUrl(SelectedNamespace, SelectedTable), replace: false);
        }
        NotifyChanged();
        // No asynchronous work remains; the awaited completed task only lets the method keep its
        // Task signature.
        await Task.CompletedTask;
    }

    /// <summary>Update the row id filter value.</summary>
    public void HandleRowIdFilterChanged(string? rowId)
    {
        RowIdFilter = rowId;
        NotifyChanged();
    }

    /// <summary>Set the data source filter.</summary>
    [SxAgentAction("Set the source filter (all / user / app)",
        Name = "set-source-filter", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public void HandleSourceChanged(string? source)
    {
        // Stored exactly as given. BuildQueryOptions passes it unchanged to the DataServer as the
        // source value.
        SourceFilter = source!;
        NotifyChanged();
    }

    /// <summary>Update the search keyword.</summary>
    [SxAgentAction("Set the full-text search keyword",
        Name = "set-search", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public void HandleSearchTextChanged(string? searchText)
    {
        SearchText = searchText;
        NotifyChanged();
    }

    /// <summary>Update the structured-filter field.</summary>
    [SxAgentAction("Set the structured filter field (auto-selects the default operator)",
        Name = "set-structured-field", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public void HandleStructuredFieldChanged(string? field)
    {
        StructuredField = field;
        // Finds the field among the table's filterable fields case-insensitively and preselects
        // its first operator. The operator becomes null when the field is not filterable or lists
        // no operators; StructuredValue is kept.
        var metadata = SelectedTableInfo?.QueryableFields?.FirstOrDefault(x =>
            x.Filterable && string.Equals(x.FieldKey, field, StringComparison.OrdinalIgnoreCase));
        StructuredOperator = metadata?.Operators?.FirstOrDefault();
        NotifyChanged();
    }

    /// <summary>Update the structured-filter operator.</summary>
    public void HandleStructuredOperatorChanged(string? value)
    {
        StructuredOperator = value;
        NotifyChanged();
    }

    /// <summary>Update the structured-filter value.</summary>
    public void HandleStructuredValueChanged(string? value)
    {
        StructuredValue = value;
        NotifyChanged();
    }

    /// <summary>Update the sort field.</summary>
    [SxAgentAction("Set the sort field",
        Name = "set-sort-field", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public void HandleSortFieldChanged(string? value)
    {
        SortField = value;
        NotifyChanged();
    }

    /// <summary>Update whether the sort is descending.</summary>
    public void HandleSortDescendingChanged(bool value)
    {
        SortDescending = value;
        NotifyChanged();
    }

    /// <summary>Update whether to include soft-deleted rows.</summary>
    [SxAgentAction("Set whether to include (soft-)deleted rows in the results",
        Name = "set-include-deleted", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public void HandleIncludeDeletedChanged(bool includeDeleted)
    {
        IncludeDeleted = includeDeleted;
        NotifyChanged();
    }

    /// <summary>Apply the current filters (URL changes trigger grid reload).</summary>
    public async Task HandleSearch()
    {
        // Only the user id (and no drawer) goes into the URL. Row id, search, source, structured
        // filter and sort stay in properties and reach the server through BuildQueryOptions.
        if (!string.IsNullOrEmpty(SelectedNamespace) && !string.IsNullOrEmpty(SelectedTable))
        {
            _navigation.NavigateTo(BuildTableUrl(SelectedNamespace, SelectedTable), replace: false);
        }
        NotifyChanged();
        await Task.CompletedTask;
    }

    /// <summary>Load the currently selected table's context (user list + managed-table definition).</summary>
    [SxAgentAction("Load the currently selected table's context (user list + managed-table definition)",
        Name = "load-table-context", Domain = "admin", ReadOnly = true)]
    public async Task LoadTableContextAsync()
    {
        // Needs an endpoint, a namespace and a table. Without them it returns with TableUsers and
        // the definition left untouched.
        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl) ||
            string.IsNullOrEmpty(SelectedNamespace) ||
            string.IsNullOrEmpty(SelectedTable))
        {
            return;
        }

        TableUsersLoading = true;
        SelectedManagedTableDefinition = null;
        // Clears the request state so that an authorization error raised by this fetch is not
        // confused with an earlier one.
        _dataServerAdminService.ClearRequestState();
        NotifyChanged();

        try
        {
            TableUsers = await _dataServerAdminService.GetTableUsersAsync(dataServerBaseUrl, SelectedNamespace, SelectedTable);
            // Warms the cache with the table's user ids first, so suggestions and grid labels can
            // show names instead of raw ids.
            await WarmKnownUserDirectoryAsync(TableUsers.Select(x => x.UserId));
            SelectedManagedTableDefinition = await _dataServerAdminService.GetManagedTableDefinitionAsync(dataServerBaseUrl, SelectedNamespace, SelectedTable);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load table context: {ex.Message}");
            // On failure the user list becomes empty rather than null, and the definition stays
            // null. Suggestions then find no users.
            TableUsers = new List<TableUserInfo>();
            SelectedManagedTableDefinition = null;
        }
        finally
        {
            TableUsersLoading = false;
            NotifyChanged();
        }
    }

    /// <summary>View row detail.</summary>
    public async Task HandleViewRow(DataRow row)
    {
        SelectedRow = row;
        SelectedRowHistory = null;
        RowHistoryError = null;

        // Row history is fetched only when the managed definition's HistoryMode is "snapshot",
        // matched case-insensitively. For any other mode SelectedRowHistory stays null.
        if (string.Equals(SelectedManagedTableDefinition?.HistoryMode, "snapshot", StringComparison.OrdinalIgnoreCase))
        {
            var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
            if (!string.IsNullOrWhiteSpace(dataServerBaseUrl) &&
                !string.IsNullOrWhiteSpace(SelectedNamespace) &&
                !string.IsNullOrWhiteSpace(SelectedTable))
            {
                RowHistoryLoading = true;
                // Publishes the loading flag before the request so the detail view can show
                // progress while the history loads.
                NotifyChanged();
                try
                {
                    SelectedRowHistory = await _dataServerAdminService.GetDataHistoryAsync(
                        dataServerBaseUrl,
                        SelectedNamespace,
                        SelectedTable,
                        row.RowId,
                        row.UserId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to load row history: {ex.Message}");
                    // The message is kept for display while SelectedRowHistory stays null. The
                    // final NotifyChanged publishes either outcome.
                    RowHistoryError = ex.Message;
                }
                finally
                {
                    RowHistoryLoading = false;
                }
            }
        }

        NotifyChanged();
    }

    /// <summary>Close the detail dialog.</summary>
    public void HandleCloseDetail()
    {
        SelectedRow = null;
        SelectedRowHistory = null;
        RowHistoryLoading = false;
        RowHistoryError = null;
        NotifyChanged();
    }

    /// <summary>Copy JSON to the clipboard.</summary>
    public Task HandleCopyJson(string json) => HandleCopyValue(json);

    /// <summary>Copy a text value to the clipboard.</summary>
    public async Task HandleCopyValue(string value)
    {
        try
        {
            // Calls the browser clipboard API through IJSRuntime. A rejection from the browser is
            // only logged, with no feedback to the view.
            await _js.InvokeVoidAsync("navigator.clipboard.writeText", value);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to copy to clipboard: {ex.Message}");
        }
    }

    /// <summary>Navigate to a user's personal data summary.</summary>
    public Task HandleNavigateToUserSummary(string userId)
    {
        // The user id is escaped because it becomes a path segment; the server id is inserted as
        // it is.
        _navigation.NavigateTo($"/admin/servers/{_serverId}/users/{Uri.EscapeDataString(userId)}/data");
        return Task.CompletedTask;
    }

    /// <summary>Filter the current table by the given user.</summary>
    public async Task HandleFilterByUser(string userId)
    {
        // The label source is tried in order: current suggestions, then the user cache, then an
        // id-only entry if the user appears in TableUsers. If none of these has the user, the raw
        // id is shown.
        var directoryEntry = UserFilterSuggestions.FirstOrDefault(x => string.Equals(x.UserId, userId, StringComparison.Ordinal))
            ?? (_userDirectory.TryGetValue(userId, out var cachedEntry) ? cachedEntry : null)
            ?? TableUsers?
                .Where(x => string.Equals(x.UserId, userId, StringComparison.Ordinal))
                .Select(x => new UserFilterSuggestion(x.UserId, null, null, null, null))
                .FirstOrDefault();

        UserFilterText = directoryEntry is not null ? BuildUserSuggestionLabel(directoryEntry) : userId;
        // Bumps the drawer token so the host opens the filters drawer. ApplyUserFilterAsync also
        // adds drawer=filters to the URL.
        OpenFiltersRequestId++;
        await ApplyUserFilterAsync(userId, "filters");
    }

    // ===== Export actions =====

    /// <summary>Export the current table's data (under the current filters) to a JSON file.</summary>
    [SxAgentAction("Export the current table's data (under the current filters) to a JSON file",
        Name = "export-data", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public async Task HandleExport()
    {
        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl) || string.IsNullOrEmpty(SelectedNamespace) || string.IsNullOrEmpty(SelectedTable))
            return;

        Exporting = true;
        NotifyChanged();

        try
        {
            // Export passes skip 0 and no row limit, so the server is asked for every row under
            // the current filters, not the grid's current page.
            var bytes = await _dataServerAdminService.ExportDataAsync(dataServerBaseUrl, SelectedNamespace, SelectedTable, BuildQueryOptions(0, int.MaxValue));

            // An empty result produces no download, while Exporting is still reset in the finally
            // block.
            if (bytes.Length > 0)
            {
                // The file name joins namespace, table and the untrimmed user filter. For example,
                // "_default", "notes" and user "u1" give "_default_notes_u1_export.json".
                var filterPart = string.IsNullOrWhiteSpace(UserIdFilter) ? "" : $"_{UserIdFilter}";
                var fileName = $"{SelectedNamespace}_{SelectedTable}{filterPart}_export.json";
                await DownloadFileAsync(fileName, bytes);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to export data: {ex.Message}");
        }
        finally
        {
            Exporting = false;
            NotifyChanged();
        }
    }

    /// <summary>Open the create-table dialog.</summary>
    public Task HandleOpenCreateTable()
    {
        // Keeps a namespace that is already selected. Otherwise GetCreateNamespace picks the
        // default namespace, or "_default" when none is known.
        SelectedNamespace ??= GetCreateNamespace();
        IsNewManagedTable = true;
        EditingManagedTableDefinition = null;
        TableEditorError = null;
        DeleteManagedTableConfirmOpen = false;
        // A new session id on every open lets the host tell a fresh dialog session from the
        // previous one.
        TableEditorSessionId++;
        TableEditorOpen = true;
        NotifyChanged();
        return Task.CompletedTask;
    }

    /// <summary>Open the edit dialog for the currently selected managed table.</summary>
    public async Task HandleOpenManageTable()
    {
        if (string.IsNullOrWhiteSpace(SelectedNamespace) || string.IsNullOrWhiteSpace(SelectedTable))
        {
            return;
        }

        // Uses the cached definition or fetches it. If the server has none, one is seeded from the
        // table's contract, so an unmanaged table opens in edit mode with prefilled values.
        var definition = SelectedManagedTableDefinition;
        if (definition is null)
        {
            var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
            if (!string.IsNullOrWhiteSpace(dataServerBaseUrl))
            {
                definition = await _dataServerAdminService.GetManagedTableDefinitionAsync(dataServerBaseUrl, SelectedNamespace, SelectedTable);
            }
        }

        definition ??= SeedManagedTableDefinition();
        // IsNewManagedTable is false even for a seeded definition, so saving it goes through the
        // same upsert as an edit and delete stays available.
        IsNewManagedTable = false;
        EditingManagedTableDefinition = definition;
        TableEditorError = null;
        DeleteManagedTableConfirmOpen = false;
        TableEditorSessionId++;
        TableEditorOpen = true;
        NotifyChanged();
    }

    /// <summary>Close the managed-table limit editor.</summary>
    public void HandleCloseTableEditor()
    {
        // Closing is refused while a save runs; a successful save closes the dialog itself.
        if (TableEditorSaving)
        {
            return;
        }

        TableEditorOpen = false;
        TableEditorError = null;
        EditingManagedTableDefinition = null;
        DeleteManagedTableConfirmOpen = false;
        NotifyChanged();
    }

    /// <summary>Set the modal open state requested by the dialog host.</summary>
    public void SetTableEditorOpen(bool open)
    {
        // Ignores requests that match the current state. A close request goes through
        // HandleCloseTableEditor and its saving guard, while an open request only sets the flag
        // and keeps whatever definition is being edited.
        if (TableEditorOpen == open)
        {
            return;
        }

        if (!open)
        {
            HandleCloseTableEditor();
            return;
        }

        TableEditorOpen = true;
        NotifyChanged();
    }

    /// <summary>Open the destructive confirmation dialog for the selected existing managed table.</summary>
    public void HandleOpenDeleteManagedTableConfirm()
    {
        // Confirmation applies only to an existing table and is refused while a save or delete is
        // running.
        if (IsNewManagedTable || TableEditorSaving || TableDeleting)
        {
            return;
        }

        DeleteManagedTableConfirmOpen = true;
        TableEditorError = null;
        NotifyChanged();
    }

    /// <summary>Close the destructive confirmation dialog.</summary>
    public void HandleCloseDeleteManagedTableConfirm()
    {
        // Keeps the confirmation open while the delete runs, so its outcome stays visible in the
        // dialog.
        if (TableDeleting)
        {
            return;
        }

        DeleteManagedTableConfirmOpen = false;
        NotifyChanged();
    }

    /// <summary>Set the confirmation dialog open state requested by the dialog host.</summary>
    public void SetDeleteManagedTableConfirmOpen(bool open)
    {
        if (DeleteManagedTableConfirmOpen == open)
        {
            return;
        }

        if (!open)
        {
            HandleCloseDeleteManagedTableConfirm();
            return;
        }

        // Opening goes through the same guard as the button, so a host request can be silently
        // refused.
        HandleOpenDeleteManagedTableConfirm();
    }

    /// <summary>Save (create / update) a managed table definition.</summary>
    [SxAgentAction("Save (create / update) a managed table definition",
        Name = "save-managed-table", Domain = "admin", Risk = BrinoRexToolRiskLevel.Write)]
    public async Task SaveManagedTableAsync(ManagedTableUpsertRequest? request, string? validationError)
    {
        // A null request means the form's validation failed. The caller's validation message is
        // shown and nothing is sent.
        if (request is null)
        {
            TableEditorError = validationError;
            NotifyChanged();
            return;
        }

        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl))
        {
            // Uses the localized message that the view injects, since no endpoint could be
            // resolved for this server.
            TableEditorError = TableEditorServerUnavailableMessage;
            NotifyChanged();
            return;
        }

        TableEditorSaving = true;
        TableEditorError = null;
        NotifyChanged();

        try
        {
            var saved = await _dataServerAdminService.UpsertManagedTableAsync(dataServerBaseUrl, request);
            // After the upsert the selection moves to the saved table. Both lists are reloaded so
            // that a newly created namespace or table appears.
            SelectedNamespace = request.Namespace;
            SelectedTable = request.TableName;
            Namespaces = await _dataServerAdminService.GetNamespacesAsync(dataServerBaseUrl);
            Tables = await _dataServerAdminService.GetTablesAsync(dataServerBaseUrl, request.Namespace);
            SelectedTableInfo = Tables.FirstOrDefault(t => string.Equals(t.TableName, request.TableName, StringComparison.Ordinal));
            // The returned definition is shown at once. LoadTableContextAsync then clears it and
            // fetches it again together with the table users.
            SelectedManagedTableDefinition = saved;
            TableEditorOpen = false;
            EditingManagedTableDefinition = null;
            _navigation.NavigateTo(BuildTableUrl(request.Namespace, request.TableName), replace: false);
            await LoadTableContextAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to save managed table definition: {ex.Message}");
            // On failure the editor stays open with the server's message, and the saving flag is
            // reset in the finally block.
            TableEditorError = ex.Message;
        }
        finally
        {
            TableEditorSaving = false;
            NotifyChanged();
        }
    }

    /// <summary>Delete the currently selected managed table (destructive, irreversible).</summary>
    [SxAgentAction("Delete the currently selected managed table (destructive, irreversible)",
        Name = "delete-managed-table", Domain = "admin", Risk = BrinoRexToolRiskLevel.Destructive)]
    public async Task HandleDeleteManagedTableAsync()
    {
        // A delete needs an existing managed table and a full selection; a dialog opened for
        // create never deletes anything.
        if (IsNewManagedTable || string.IsNullOrWhiteSpace(SelectedNamespace) || string.IsNullOrWhiteSpace(SelectedTable))
        {
            return;
        }

        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl))
        {
            TableEditorError = TableEditorServerUnavailableMessage;
            NotifyChanged();
            return;
        }

        TableDeleting = true;
        TableEditorError = null;
        NotifyChanged();

        try
        {
            // The names are captured first because SelectedNamespace and SelectedTable are
            // replaced below.
            var deletedNamespace = SelectedNamespace;
            var deletedTable = SelectedTable;
            await _dataServerAdminService.DeleteManagedTableAsync(dataServerBaseUrl, deletedNamespace, deletedTable);

            DeleteManagedTableConfirmOpen = false;
            TableEditorOpen = false;
            EditingManagedTableDefinition = null;
            SelectedManagedTableDefinition = null;
            SelectedRow = null;
            SelectedRowHistory = null;
            RowHistoryError = null;
            TableUsers = null;

            Namespaces = await _dataServerAdminService.GetNamespacesAsync(dataServerBaseUrl);
            // If the namespace still exists it stays selected. Otherwise the default namespace is
            // chosen, or, with no namespaces left, the deleted name is kept with an empty table
            // list.
            if (Namespaces.Any(namespaceInfo => string.Equals(namespaceInfo.Namespace, deletedNamespace, StringComparison.Ordinal)))
            {
                SelectedNamespace = deletedNamespace;
                Tables = await _dataServerAdminService.GetTablesAsync(dataServerBaseUrl, deletedNamespace);
            }
            else if (Namespaces.Count > 0)
            {
                SelectedNamespace = GetDefaultNamespace(Namespaces);
                Tables = string.IsNullOrWhiteSpace(SelectedNamespace)
                    ? new List<TableInfo>()
                    : await _dataServerAdminService.GetTablesAsync(dataServerBaseUrl, SelectedNamespace);
            }
            else
            {
                SelectedNamespace = deletedNamespace;
                Tables = new List<TableInfo>();
            }

            // Moves to the busiest remaining table and resets the filters, since the old table's
            // fields no longer apply.
            SelectedTableInfo = GetDefaultTable(Tables);
            SelectedTable = SelectedTableInfo?.TableName;
            ApplyTableQueryDefaults(resetFilters: true);

            if (!string.IsNullOrWhiteSpace(SelectedNamespace) && !string.IsNullOrWhiteSpace(SelectedTable))
            {
                _navigation.NavigateTo(BuildTableUrl(SelectedNamespace, SelectedTable), replace: false);
                await LoadTableContextAsync();
            }
            else
            {
                // With no table left, the URL carries only the namespace as a query value. For
                // server "s1" and "_default" it becomes "/admin/servers/s1/data?ns=_default".
                _navigation.NavigateTo(BuildBrowserUrl(SelectedNamespace, null), replace: false);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to delete managed table definition: {ex.Message}");
            TableEditorError = ex.Message;
        }
        finally
        {
            TableDeleting = false;
            NotifyChanged();
        }
    }

    /// <summary>Provide grid results for the data grid's load-data callback.</summary>
    public async ValueTask<AdminDataGridPage> ProvideGridItemsAsync(AdminDataGridRequest request, CancellationToken cancellationToken)
    {
        // Without a selection the grid gets an empty page with a total of 0, and no request is
        // sent.
        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl) || string.IsNullOrWhiteSpace(SelectedNamespace) || string.IsNullOrWhiteSpace(SelectedTable))
            return new AdminDataGridPage(new List<DataRow>(), 0);

        try
        {
            // The grid's start index and count pass straight through as skip and take, and its
            // sort, when set, overrides the page's SortField.
            var result = await _dataServerAdminService.GetDataAsync(
                dataServerBaseUrl,
                SelectedNamespace,
                SelectedTable,
                BuildQueryOptions(request.StartIndex, request.Count ?? PageSize, request.SortField, request.SortDescending));
            // Cancellation is checked after the fetch. A canceled request then surfaces as a
            // cancellation, rethrown below, instead of an empty page.
            cancellationToken.ThrowIfCancellationRequested();

            // Names for the page's users are resolved before the page is returned, so the grid's
            // first render can use cached labels.
            await WarmUserDirectoryAsync(result.Items, cancellationToken);
            return new AdminDataGridPage(result.Items, result.TotalCount);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure yields an empty page with a total of 0 and a console log, with no
            // error state for the view.
            Console.WriteLine($"Failed to load grid data: {ex.Message}");
            return new AdminDataGridPage(new List<DataRow>(), 0);
        }
    }

    /// <summary>Start the interactive login flow.</summary>
    public Task HandleReauthenticate()
    {
        // Passes the current page URI to the identity service's login flow.
        return _identityService.LoginAsync(_navigation.Uri);
    }

    // ===== Private methods =====

    private async Task DownloadFileAsync(string fileName, byte[] data)
    {
        // The whole file goes into a base64 data URI. Base64 uses only letters, digits, '+', '/'
        // and '=', so it fits inside the single-quoted script string.
        var base64 = Convert.ToBase64String(data);
        // Serializing the name yields a double-quoted string literal with quotes and backslashes
        // escaped, which is pasted into the script as a JavaScript literal.
        var fileNameLiteral = JsonSerializer.Serialize(fileName);
        await _js.InvokeVoidAsync("eval", $@"
            (function() {{
                var link = document.createElement('a');
                link.download = {fileNameLiteral};
                link.href = 'data:application/json;base64,{base64}';
                document.body.appendChild(link);
                link.click();
                document.body.removeChild(link);
            }})()
        ");
    }

    /// <summary>
    /// Export uses this overload, which applies the page's own sort field and direction.
    /// </summary>
    private DataQueryOptions BuildQueryOptions(int skip, int take)
        => BuildQueryOptions(skip, take, null, null);

    private DataQueryOptions BuildQueryOptions(int skip, int take, string? overrideSortField, bool? overrideSortDescending)
    {
        // Blank text filters become null, and all others are trimmed. For example, " u1 " is sent
        // as "u1".
        var userIdFilter = string.IsNullOrWhiteSpace(UserIdFilter)
            ? null
            : UserIdFilter?.Trim();
        var rowIdFilter = string.IsNullOrWhiteSpace(RowIdFilter)
            ? null
            : RowIdFilter?.Trim();
        var source = SourceFilter;
        var searchText = string.IsNullOrWhiteSpace(SearchText)
            ? null
            : SearchText?.Trim();
        var includeDeleted = IncludeDeleted;
        var rowSkip = skip;
        var rowTake = take;
        var filters = BuildFieldFilters();
        // Sort precedence is a non-blank override, then a non-blank SortField, then null. For
        // example, override null with SortField "createdAt " gives "createdAt".
        var sort = string.IsNullOrWhiteSpace(overrideSortField)
            ? string.IsNullOrWhiteSpace(SortField)
                ? null
                : SortField?.Trim()
            : overrideSortField?.Trim();
        // The direction override applies only when it is non-null, so a grid without a direction
        // keeps SortDescending.
        var desc = overrideSortDescending ?? SortDescending;

        return new DataQueryOptions(
            userId: userIdFilter,
            rowId: rowIdFilter,
            source: source,
            search: searchText,
            includeDeleted: includeDeleted,
            skip: rowSkip,
            take: rowTake,
            filters: filters,
            sortField: sort,
            sortDescending: desc);
    }

    /// <summary>The default namespace to select when opening the create-table dialog.</summary>
    public string GetCreateNamespace()
        => string.IsNullOrWhiteSpace(SelectedNamespace)
            ? GetDefaultNamespace(Namespaces ?? new List<NamespaceInfo>()) ?? "_default"
            : SelectedNamespace;

    private string? GetRequestedNamespace()
    {
        // _initNamespace takes precedence over _queryNamespace; blank values count as absent.
        if (!string.IsNullOrWhiteSpace(_initNamespace))
        {
            return Uri.UnescapeDataString(_initNamespace);
        }

        if (!string.IsNullOrWhiteSpace(_queryNamespace))
        {
            return Uri.UnescapeDataString(_queryNamespace);
        }

        return null;
    }

    /// <summary>
    /// Only _initTable can request a table; the query offers no table value.
    /// </summary>
    private string? GetRequestedTable()
    {
        if (string.IsNullOrWhiteSpace(_initTable))
        {
            return null;
        }

        return Uri.UnescapeDataString(_initTable);
    }

    /// <summary>
    /// Trimmed and lowercased before matching. For example, " Manage " gives "manage", and any
    /// value other than create or manage gives null.
    /// </summary>
    private string? GetRequestedDialogAction()
        => _queryDialog?.Trim().ToLowerInvariant() switch
        {
            "create" => "create",
            "manage" => "manage",
            _ => null,
        };

    private async Task TryOpenRequestedDialogAsync()
    {
        // Once handled, later calls in the same load do nothing.
        if (_requestedDialogHandled)
        {
            return;
        }

        var requestedAction = GetRequestedDialogAction();
        if (requestedAction is null)
        {
            // Nothing was requested, so the flag is set and later calls skip straight out.
            _requestedDialogHandled = true;
            return;
        }

        // Create opens whatever the selection is; HandleOpenCreateTable fills in a namespace when
        // none is set.
        if (string.Equals(requestedAction, "create", StringComparison.Ordinal))
        {
            _requestedDialogHandled = true;
            await HandleOpenCreateTable();
            return;
        }

        // Manage needs a selected table. Without one the flag stays false, so a later call in the
        // same load can still open the dialog.
        if (string.Equals(requestedAction, "manage", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(SelectedNamespace) &&
            !string.IsNullOrWhiteSpace(SelectedTable))
        {
            _requestedDialogHandled = true;
            await HandleOpenManageTable();
        }
    }

    private ManagedTableDefinitionInfo? SeedManagedTableDefinition()
    {
        // Returns null without a full selection, which is why HandleOpenManageTable can leave the
        // definition null only if its own guard is bypassed.
        if (string.IsNullOrWhiteSpace(SelectedNamespace) || string.IsNullOrWhiteSpace(SelectedTable))
        {
            return null;
        }

        // Each value comes from the table's contract when present, otherwise from the selection or
        // a literal. For example, with no contract, namespace "_default" and table "notes" give
        // scope "user", physical schema "_default" and physical table "notes".
        var scope = string.IsNullOrWhiteSpace(SelectedTableInfo?.Scope) ? "user" : SelectedTableInfo!.Scope;
        var physicalSchema = string.IsNullOrWhiteSpace(SelectedTableInfo?.PhysicalSchema)
            ? SelectedNamespace
            : SelectedTableInfo!.PhysicalSchema;
        var physicalTable = string.IsNullOrWhiteSpace(SelectedTableInfo?.PhysicalTable)
            ? SelectedTable
            : SelectedTableInfo!.PhysicalTable;
        // One timestamp fills both time arguments, so the seeded definition starts with equal
        // values.
        var now = DateTime.UtcNow;

        return new ManagedTableDefinitionInfo(
            SelectedNamespace!,
            SelectedTable!,
            scope,
            "private",
            1,
            physicalSchema,
            physicalTable,
            SelectedTableInfo?.DisplayName,
            SelectedTableInfo?.Description,
            SelectedTableInfo?.MergeStrategy ?? "last_write_wins",
            SelectedTableInfo?.SoftDelete ?? true,
            SelectedTableInfo?.ClockProtection ?? true,
            SelectedTableInfo?.PrimaryDisplayField,
            SelectedTableInfo?.SearchableFields,
            SelectedTableInfo?.AdditiveFields,
            SelectedTableInfo?.DefaultSortField,
            SelectedTableInfo?.DefaultSortDescending ?? true,
            SelectedTableInfo?.SchemaHint,
            null,
            "off",
            SelectedTableInfo?.ColumnDefinitions,
            new List<TableIndexInfo>(),
            now,
            now);
    }

    private List<DataFieldFilter>? BuildFieldFilters()
    {
        // A structured filter is sent only when field, operator and value are all non-blank. For
        // example, field "title", operator "eq" and an empty value send no filter.
        if (string.IsNullOrWhiteSpace(StructuredField) ||
            string.IsNullOrWhiteSpace(StructuredOperator) ||
            string.IsNullOrWhiteSpace(StructuredValue))
        {
            return null;
        }

        return new List<DataFieldFilter>
        {
            new(
                StructuredField!.Trim(),
                StructuredOperator!.Trim(),
                StructuredValue!.Trim())
        };
    }

    /// <summary>
    /// Builds the table path, then appends the trimmed user filter and an optional drawer. For
    /// example, namespace "a b", table "t", filter " u1 " and drawer "filters" give
    /// "/admin/servers/s1/data/a%20b/t?userId=u1&amp;drawer=filters".
    /// </summary>
    private string BuildTableUrl(string ns, string table, string? drawer = null)
    {
        // The dialog is always null here, so a table URL never carries a dialog request and
        // reloading it does not reopen a dialog.
        var url = BuildBrowserUrl(ns, table, dialog: null);
        var queryParameters = new List<string>();
        if (!string.IsNullOrWhiteSpace(UserIdFilter))
        {
            queryParameters.Add($"userId={Uri.EscapeDataString(UserIdFilter.Trim())}");
        }

        if (!string.IsNullOrWhiteSpace(drawer))
        {
            queryParameters.Add($"drawer={Uri.EscapeDataString(drawer.Trim())}");
        }

        if (queryParameters.Count > 0)
        {
            url += $"?{string.Join("&", queryParameters)}";
        }

        return url;
    }

    private string BuildBrowserUrl(string? ns, string? table, string? dialog = null)
    {
        var url = $"/admin/servers/{_serverId}/data";
        // Path segments are added only when both names are present. A namespace without a table
        // goes into the ns query value below instead.
        if (!string.IsNullOrWhiteSpace(ns) && !string.IsNullOrWhiteSpace(table))
        {
            url += $"/{Uri.EscapeDataString(ns!)}/{Uri.EscapeDataString(table!)}";
        }

        var queryParameters = new List<string>();
        if (!string.IsNullOrWhiteSpace(ns) && string.IsNullOrWhiteSpace(table))
        {
            queryParameters.Add($"ns={Uri.EscapeDataString(ns!)}");
        }

        if (!string.IsNullOrWhiteSpace(dialog))
        {
            queryParameters.Add($"dialog={Uri.EscapeDataString(dialog!)}");
        }

        if (queryParameters.Count > 0)
        {
            url += $"?{string.Join("&", queryParameters)}";
        }

        return url;
    }

    /// <summary>
    /// Applies the filter and writes it, with the optional drawer, into the table URL. Without a
    /// selection only the property changes.
    /// </summary>
    private async Task ApplyUserFilterAsync(string userId, string? drawer = null)
    {
        UserIdFilter = userId;
        if (!string.IsNullOrEmpty(SelectedNamespace) && !string.IsNullOrEmpty(SelectedTable))
        {
            _navigation.NavigateTo(BuildTableUrl(SelectedNamespace, SelectedTable, drawer), replace: false);
        }

        NotifyChanged();
        await Task.CompletedTask;
    }

    private string? GetSharedProfileLookupUrl()
    {
        // Without a loaded server there is no lookup URL, and cache warming then stores id-only
        // entries.
        if (_server is null)
        {
            return null;
        }

        // Any configured Profile server is preferred: first one marked default, then by name
        // ignoring case.
        var preferredProfileServer = _servers
            .Where(static server => server.Type == ServerType.Profile)
            .OrderByDescending(static server => server.IsDefault)
            .ThenBy(static server => server.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        if (preferredProfileServer is not null)
        {
            return AdminServerEndpointResolver.NormalizeSharedProfileUrl(preferredProfileServer.BaseUrl);
        }

        // Without a Profile server, the page's own server is used. A DataServer gets
        // "/api/shared-profiles" appended after any trailing slash is trimmed; other types get no
        // lookup.
        return _server.Type switch
        {
            ServerType.Profile => AdminServerEndpointResolver.NormalizeSharedProfileUrl(_server.BaseUrl),
            ServerType.DataServer => string.IsNullOrWhiteSpace(GetEffectiveDataServerBaseUrl())
                ? null
                : GetEffectiveDataServerBaseUrl()!.TrimEnd('/') + "/api/shared-profiles",
            _ => null
        };
    }

    private static UserFilterSuggestion? ResolveUserSuggestion(string? value, IEnumerable<UserFilterSuggestion> suggestions)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Matches the trimmed text exactly, ignoring case, against id, display name, username,
        // email or label. The first suggestion that matches wins in list order.
        var normalized = value.Trim();
        return suggestions.FirstOrDefault(x =>
            string.Equals(x.UserId, normalized, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.DisplayName, normalized, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Username, normalized, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Email, normalized, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(BuildUserSuggestionLabel(x), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Label precedence is display name, then username, then email, then id; blank values count as
    /// missing.
    /// </summary>
    private static string BuildUserSuggestionLabel(UserFilterSuggestion suggestion)
    {
        if (!string.IsNullOrWhiteSpace(suggestion.DisplayName))
        {
            return suggestion.DisplayName!;
        }

        if (!string.IsNullOrWhiteSpace(suggestion.Username))
        {
            return suggestion.Username!;
        }

        if (!string.IsNullOrWhiteSpace(suggestion.Email))
        {
            return suggestion.Email!;
        }

        return suggestion.UserId;
    }

    /// <summary>
    /// A later entry for the same id replaces the earlier one, and entries without an id are
    /// skipped.
    /// </summary>
    private void RememberUserSuggestions(IEnumerable<UserFilterSuggestion> suggestions)
    {
        foreach (var suggestion in suggestions)
        {
            if (!string.IsNullOrWhiteSpace(suggestion.UserId))
            {
                _userDirectory[suggestion.UserId] = suggestion;
            }
        }
    }

    private async Task WarmUserDirectoryAsync(IEnumerable<DataRow> rows, CancellationToken cancellationToken)
    {
        // Forwards the grid rows' user ids and the grid's cancellation token.
        await WarmKnownUserDirectoryAsync(rows.Select(row => row.UserId), cancellationToken);
    }

    private async Task WarmKnownUserDirectoryAsync(IEnumerable<string?> userIds, CancellationToken cancellationToken = default)
    {
        // Ids are trimmed, deduplicated with ordinal comparison and filtered to those not yet
        // cached, so each user is looked up at most once.
        var unresolvedIds = userIds
            .Where(userId => !string.IsNullOrWhiteSpace(userId))
            .Select(userId => userId!.Trim())
            .Distinct(StringComparer.Ordinal)
            .Where(userId => !_userDirectory.ContainsKey(userId))
            .ToList();

        if (unresolvedIds.Count == 0)
        {
            return;
        }

        var sharedProfileLookupUrl = GetSharedProfileLookupUrl();
        if (!string.IsNullOrWhiteSpace(sharedProfileLookupUrl))
        {
            try
            {
                // Ids are sent in batches of 100; for example, 250 ids make requests of 100, 100
                // and 50.
                foreach (var batch in unresolvedIds.Chunk(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // ConfigureAwait(false) lets the continuation resume off the caller's context;
                    // the cache it writes is a ConcurrentDictionary.
                    var sharedProfiles = await _dataServerAdminService.LookupSharedProfilesAsync(sharedProfileLookupUrl, batch).ConfigureAwait(false);
                    RememberUserSuggestions(sharedProfiles.Select(profile => new UserFilterSuggestion(
                        profile.UserId,
                        profile.DisplayName,
                        profile.Email,
                        profile.Username,
                        profile.AvatarUrl)));
                }
            }
            catch (Exception ex)
            {
                // A failed batch is only logged. Profiles stored from earlier batches stay in the
                // cache.
                Console.WriteLine($"Failed to batch-resolve shared profiles for data browser: {ex.Message}");
            }

            // Recomputed after the lookup, so only users the profile service did not return are
            // left.
            unresolvedIds = unresolvedIds.Where(id => !_userDirectory.ContainsKey(id)).ToList();
        }

        if (unresolvedIds.Count > 0)
        {
            // Unresolved users are cached as id-only entries. The ContainsKey check then skips
            // them on later warms, so they are not looked up again.
            RememberUserSuggestions(unresolvedIds.Select(id => new UserFilterSuggestion(id, null, null, null, null)));
        }
    }

    private List<UserFilterSuggestion> BuildLocalUserFilterSuggestions(string? value)
    {
        // Blank input or an empty TableUsers list gives no suggestions.
        if (string.IsNullOrWhiteSpace(value))
        {
            return new List<UserFilterSuggestion>();
        }

        var query = value.Trim();
        var knownUsers = TableUsers ?? new List<TableUserInfo>();
        if (knownUsers.Count == 0)
        {
            return new List<UserFilterSuggestion>();
        }

        // Row counts are keyed by id ordinally and used as the second ranking key.
        var rowCounts = knownUsers.ToDictionary(x => x.UserId, x => x.RowCount, StringComparer.Ordinal);

        // Ranks by match score, then by row count descending, then by label ignoring case, and
        // keeps 10. For example, with query "ann", display name "Ann" scores 0, username "annabel"
        // scores 1 and "joanna" scores 2, giving that order.
        return knownUsers
            .Select(x => _userDirectory.TryGetValue(x.UserId, out var info)
                ? info
                : new UserFilterSuggestion(x.UserId, null, null, null, null))
            .DistinctBy(x => x.UserId, StringComparer.Ordinal)
            .Select(suggestion => new
            {
                Suggestion = suggestion,
                Score = GetUserSuggestionScore(query, suggestion),
                RowCount = rowCounts.GetValueOrDefault(suggestion.UserId)
            })
            .Where(x => x.Score is not null)
            .OrderBy(x => x.Score)
            .ThenByDescending(x => x.RowCount)
            .ThenBy(x => GetSortLabel(x.Suggestion), StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .Select(x => x.Suggestion)
            .ToList();
    }

    private static int? GetUserSuggestionScore(string query, UserFilterSuggestion suggestion)
    {
        var candidates = new[]
        {
            suggestion.DisplayName,
            suggestion.Username,
            suggestion.Email,
            suggestion.UserId
        };

        // The lowest score among the four fields wins, and blank fields are skipped. Null means no
        // field matched, and BuildLocalUserFilterSuggestions then drops the user.
        int? bestScore = null;
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var score = GetTextMatchScore(candidate, query);
            if (score is null)
            {
                continue;
            }

            if (bestScore is null || score < bestScore)
            {
                bestScore = score;
            }
        }

        return bestScore;
    }

    private static int? GetTextMatchScore(string source, string query)
    {
        // Exact match scores 0, prefix 1 and substring 2, all ignoring case. For example, source
        // "Joanna" with query "ann" scores 2.
        if (string.Equals(source, query, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        if (source.StartsWith(query, StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (source.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        return null;
    }

    private static string GetSortLabel(UserFilterSuggestion suggestion)
    {
        // Only null values are skipped here, unlike BuildUserSuggestionLabel, so an empty display
        // name sorts as an empty string.
        return suggestion.DisplayName
            ?? suggestion.Username
            ?? suggestion.Email
            ?? suggestion.UserId;
    }

    /// <summary>
    /// Without a loaded server there is no endpoint, and every server call in this class is
    /// skipped.
    /// </summary>
    private string? GetEffectiveDataServerBaseUrl()
    {
        if (_server is null)
        {
            return null;
        }

        // A DataServer passes its base URL as the first resolver argument and a Profile server as
        // the second; any other server type gets no endpoint.
        return _server.Type switch
        {
            ServerType.DataServer => AdminServerEndpointResolver.ResolveDataServerUrl(_server.BaseUrl, null),
            ServerType.Profile => AdminServerEndpointResolver.ResolveDataServerUrl(null, _server.BaseUrl),
            _ => null
        };
    }

    private static string? GetDefaultNamespace(IEnumerable<NamespaceInfo>? namespaces)
    {
        // "_default" comes first regardless of size, then the namespace with the most user plus
        // app rows, then ordinal name order. For example, with no "_default", a namespace with 7 +
        // 3 rows beats one with 5 + 0.
        return namespaces?
            .OrderByDescending(ns => string.Equals(ns.Namespace, "_default", StringComparison.Ordinal))
            .ThenByDescending(ns => ns.UserDataRows + ns.AppDataRows)
            .ThenBy(ns => ns.Namespace, StringComparer.Ordinal)
            .Select(ns => ns.Namespace)
            .FirstOrDefault();
    }

    private static TableInfo? GetDefaultTable(IEnumerable<TableInfo>? tables)
    {
        // The table with the most user plus app rows comes first, with ties broken by ordinal
        // name; null or empty input gives null.
        return tables?
            .OrderByDescending(table => table.UserDataRows + table.AppDataRows)
            .ThenBy(table => table.TableName, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    private void ApplyTableQueryDefaults(bool resetFilters)
    {
        // A table without a contract or queryable fields is treated as having none, which clears
        // the structured filter below.
        var queryableFields = SelectedTableInfo?.QueryableFields ?? new List<QueryableFieldInfo>();
        var filterableFields = queryableFields.Where(x => x.Filterable).ToList();
        var sortableFields = queryableFields.Where(x => x.Sortable).ToList();

        // The current field is kept unless a reset is asked for or it is not filterable in this
        // table; otherwise the first filterable field, or null, is taken.
        if (resetFilters || !filterableFields.Any(x => string.Equals(x.FieldKey, StructuredField, StringComparison.OrdinalIgnoreCase)))
        {
            StructuredField = filterableFields.FirstOrDefault()?.FieldKey;
        }

        var selectedFilterableField = filterableFields.FirstOrDefault(x => string.Equals(x.FieldKey, StructuredField, StringComparison.OrdinalIgnoreCase));
        if (selectedFilterableField is null)
        {
            // With no filterable field selected, operator and value are both cleared so no
            // structured filter is sent.
            StructuredOperator = null;
            StructuredValue = null;
        }
        else if (resetFilters || selectedFilterableField.Operators is null || !selectedFilterableField.Operators.Contains(StructuredOperator ?? string.Empty, StringComparer.OrdinalIgnoreCase))
        {
            // The operator falls back to the field's first listed one when it is missing or not
            // allowed. The value is cleared only on a reset, so a kept field keeps its value.
            StructuredOperator = selectedFilterableField.Operators?.FirstOrDefault();
            if (resetFilters)
            {
                StructuredValue = null;
            }
        }

        // A sort that is still sortable in this table survives unless a reset is asked for. For
        // example, SortField "title" stays when "title" is sortable.
        if (resetFilters || !sortableFields.Any(x => string.Equals(x.FieldKey, SortField, StringComparison.OrdinalIgnoreCase)))
        {
            // Prefers the table's DefaultSortField when it is sortable, otherwise the first
            // sortable field. The direction follows DefaultSortDescending, or false when the table
            // gives none.
            SortField = sortableFields.FirstOrDefault(x => string.Equals(x.FieldKey, SelectedTableInfo?.DefaultSortField, StringComparison.OrdinalIgnoreCase))?.FieldKey
                ?? sortableFields.FirstOrDefault()?.FieldKey;
            SortDescending = SelectedTableInfo?.DefaultSortDescending ?? false;
        }
    }
}
