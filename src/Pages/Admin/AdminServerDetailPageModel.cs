/*
 * Drives the admin page for one configured identity server. It loads the server record, tests its
 * connection and then fetches user, role and group counts, plus a namespace overview for
 * data-capable servers. It also runs a managed-table editor with create, update and delete flows
 * against the data server. Loading starts from initialization and runs again whenever the current
 * user changes. Each state change calls NotifyChanged so the view re-renders, and every data call
 * is made only after the admin check has passed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Live admin identity-server detail page object.
/// </summary>
[SxAgentObject("Admin Server Detail", Name = "adminServerDetail", Description = "Live admin identity-server detail page object.")]
[SxAgentRoute("/admin/servers/{ServerId}", DisplayName = "Server Detail")]
public sealed class AdminServerDetailPageModel : SxPageModel
{
    /// <summary>
    /// The route id, fixed for the page's lifetime; it selects the server in LoadServerAsync and is
    /// embedded in data-browser links.
    /// </summary>
    private readonly string _serverId;
    private readonly ICurrentUser _currentUser;
    private readonly IIdentityService _identityService;
    private readonly IAdminConfigStorage _configStorage;
    private readonly ServerConnectionTester _connectionTester;
    private readonly IAdminProviderFactory _providerFactory;
    private readonly IDataServerAdminService _dataServerAdminService;
    private readonly NavigationManager _navigation;

    /// <summary>
    /// Every dependency is required; a null argument throws ArgumentNullException before any state
    /// is set.
    /// </summary>
    public AdminServerDetailPageModel(string serverId, ICurrentUser currentUser, IIdentityService identityService, IAdminConfigStorage configStorage, ServerConnectionTester connectionTester, IAdminProviderFactory providerFactory, IDataServerAdminService dataServerAdminService, NavigationManager navigation)
    {
        _serverId = serverId ?? throw new ArgumentNullException(nameof(serverId));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        _configStorage = configStorage ?? throw new ArgumentNullException(nameof(configStorage));
        _connectionTester = connectionTester ?? throw new ArgumentNullException(nameof(connectionTester));
        _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
        _dataServerAdminService = dataServerAdminService ?? throw new ArgumentNullException(nameof(dataServerAdminService));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
    }

    /// <summary>
    /// The default English text is used until the view assigns a localized string; it is shown when
    /// no data server URL can be resolved for the editor.
    /// </summary>
    [SxAgentIgnore("View-injected localized message string, not agent business state.")]
    public string TableEditorServerUnavailableMessage { get; set; } = "DataServer is unavailable.";

    /// <summary>
    /// Used by LoadStatsAsync when the factory has no provider for the server's type.
    /// </summary>
    [SxAgentIgnore("View-injected localized message string, not agent business state.")]
    public string ProviderNotAvailableMessage { get; set; } = "Provider not available for this server type.";

    [SxAgentState("The server ID loaded by the current detail page", Name = "detail-server-id", Domain = "admin")]
    public string ServerId => _serverId;
    /// <summary>
    /// Starts true so the view shows a loading state until the first load or the failed admin check
    /// clears it.
    /// </summary>
    public bool Loading { get; private set; } = true;
    public AdminServer? Server { get; private set; }
    public ConnectionTestResult? ConnectionResult { get; private set; }
    public bool ConnectionTesting { get; private set; }
    public bool StatsLoading { get; private set; }
    /// <summary>
    /// Null means not loaded yet, cleared by Refresh, or the user query failed.
    /// </summary>
    [SxAgentState("The current server's user count (empty when not loaded / unavailable)", Name = "server-user-count", Domain = "admin")]
    public int? UserCount { get; private set; }

    [SxAgentState("The current server's role count (empty when not loaded / unavailable)", Name = "server-role-count", Domain = "admin")]
    public int? RoleCount { get; private set; }

    [SxAgentState("The current server's group count (empty when not loaded / unavailable)", Name = "server-group-count", Domain = "admin")]
    public int? GroupCount { get; private set; }
    public string? StatsError { get; private set; }
    public DataServerOverview? DataServerOverview { get; private set; }
    public List<NamespaceInfo>? Namespaces { get; private set; }
    public bool DataOverviewLoading { get; private set; }
    /// <summary>
    /// Incremented after each successful managed-table save or delete, before the overview reload,
    /// so the view can tell the table set has changed.
    /// </summary>
    public int DataOverviewRevision { get; private set; }
    public bool HasAuthorizationError => _dataServerAdminService.HasAuthorizationError;
    public bool TableEditorOpen { get; private set; }
    public bool TableEditorSaving { get; private set; }
    public bool DeleteManagedTableConfirmOpen { get; private set; }
    public bool TableDeleting { get; private set; }
    public bool IsNewManagedTable { get; private set; }
    public string? TableEditorError { get; private set; }
    public string? TableEditorDefaultNamespace { get; private set; }
    public ManagedTableDefinitionInfo? EditingManagedTableDefinition { get; private set; }
    /// <summary>
    /// Incremented on each CreateTable or ManageTable open, giving the view a new value per editor
    /// session even when the same table is reopened.
    /// </summary>
    public int TableEditorSessionId { get; private set; }

    [SxAgentIgnore("View-injected navigation delegate (wired from a cascading parameter), not agent business state.")]
    public Func<string, Task>? ShellNavigate { get; set; }

    /// <summary>
    /// The handler is detached through OnDispose, so user-change events stop reaching a disposed
    /// page. The load is started without awaiting, so initialization returns at once while Loading
    /// stays true.
    /// </summary>
    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        _currentUser.Changed += OnUserChanged;
        OnDispose(() => _currentUser.Changed -= OnUserChanged);
        _ = InitializeAndLoadAsync();
        return ValueTask.CompletedTask;
    }

    private async Task InitializeAndLoadAsync()
    {
        // The role check is an exact "admin" match; a non-admin only gets Loading cleared and
        // never reads the server config.
        if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
        {
            await LoadServerAsync();
        }
        else
        {
            Loading = false;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Event handlers are synchronous, so the async work is started and its task discarded.
    /// </summary>
    private void OnUserChanged()
    {
        _ = HandleUserChangedAsync();
    }

    private async Task HandleUserChangedAsync()
    {
        if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
        {
            await LoadServerAsync();
        }
        else
        {
            // Clearing Server on sign-out or role loss removes the loaded server details from the
            // view.
            Server = null;
            Loading = false;
            NotifyChanged();
        }
    }

    [SxAgentAction("Load (refresh) the current server's config, connection, and statistics", Name = "load-server", Domain = "admin", ReadOnly = true)]
    public async Task LoadServerAsync()
    {
        Loading = true;
        NotifyChanged();

        try
        {
            // Reads every stored server and picks the one whose Id matches the route id; no match
            // leaves Server null.
            var servers = await _configStorage.GetServersAsync();
            // A sign-out or a lost admin role during the read keeps the server cleared.
            Server = _currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin")
                ? servers.FirstOrDefault(s => s.Id == _serverId)
                : null;

            // Loading is cleared before the connection test so the server details render while the
            // test and stats still run.
            if (Server != null)
            {
                Loading = false;
                NotifyChanged();

                await TestConnectionAndLoadStatsAsync();
            }
        }
        catch
        {
            // Any failure reading config leaves Server null, and the finally block still clears
            // Loading.
            Server = null;
        }
        finally
        {
            Loading = false;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Tests the connection first and only loads stats and the data overview when the test
    /// succeeds, so an unreachable server shows its failure without further calls.
    /// </summary>
    private async Task TestConnectionAndLoadStatsAsync()
    {
        if (Server == null) return;

        ConnectionTesting = true;
        NotifyChanged();

        try
        {
            ConnectionResult = await _connectionTester.TestConnectionAsync(Server);
            // On success the server's LastConnectedAt is stamped and persisted; if that save
            // throws, the catch replaces ConnectionResult with a failed result carrying the save
            // error.
            if (ConnectionResult.Success)
            {
                Server.LastConnectedAt = DateTime.UtcNow;
                await _configStorage.SaveServerAsync(Server);
            }
        }
        catch (Exception ex)
        {
            ConnectionResult = ConnectionTestResult.Failed(ex.Message);
        }
        finally
        {
            ConnectionTesting = false;
            NotifyChanged();
        }

        if (ConnectionResult?.Success == true)
        {
            // Stats and the data overview start together and are awaited jointly; non-data servers
            // get a completed task in place of the overview.
            var statsTask = LoadStatsAsync();
            var dataOverviewTask = IsDataServer() ? LoadDataServerOverviewAsync() : Task.CompletedTask;
            await Task.WhenAll(statsTask, dataOverviewTask);
        }
    }

    /// <summary>
    /// Counts come from the provider built for the server's type; each count is independent, so one
    /// failing query leaves only that count null.
    /// </summary>
    public async Task LoadStatsAsync()
    {
        if (Server == null) return;

        StatsLoading = true;
        StatsError = null;
        NotifyChanged();

        try
        {
            // The early return still runs the finally block, so StatsLoading is cleared and the
            // message is shown.
            if (!_providerFactory.IsProviderAvailable(Server.Type))
            {
                StatsError = ProviderNotAvailableMessage;
                return;
            }

            var provider = _providerFactory.CreateProvider(Server);

            // PageSize is 1 because only TotalCount is read, which keeps the user query small; a
            // failure becomes null instead of aborting the other counts.
            var userTask = Task.Run(async () =>
            {
                try
                {
                    var usersResult = await provider.GetUsersAsync(new UserQuery { PageSize = 1 });
                    return (int?)usersResult.TotalCount;
                }
                catch
                {
                    return (int?)null;
                }
            });

            var roleTask = Task.Run(async () =>
            {
                try
                {
                    var roles = await provider.GetRolesAsync();
                    return (int?)roles.Count;
                }
                catch
                {
                    return (int?)null;
                }
            });

            var groupTask = Task.Run(async () =>
            {
                try
                {
                    var groups = await provider.GetGroupsAsync();
                    return (int?)groups.Count;
                }
                catch
                {
                    return (int?)null;
                }
            });

            // After WhenAll every task has completed, so reading Result returns at once; each
            // lambda catches its own errors, so these tasks do not fault.
            await Task.WhenAll(userTask, roleTask, groupTask);

            UserCount = userTask.Result;
            RoleCount = roleTask.Result;
            GroupCount = groupTask.Result;
        }
        catch (Exception ex)
        {
            // Reached when the provider factory itself throws, since the count queries handle
            // their own errors.
            StatsError = ex.Message;
        }
        finally
        {
            StatsLoading = false;
            NotifyChanged();
        }
    }

    [SxAgentAction("Test the current server connection and refresh statistics", Name = "test-connection", Domain = "admin", Risk = BrinoRexToolRiskLevel.Low)]
    public Task TestConnection() => TestConnectionAndLoadStatsAsync();

    /// <summary>
    /// LoadServerAsync does not clear earlier results itself, so they are reset here first;
    /// otherwise old counts and namespaces would stay visible while reloading.
    /// </summary>
    public async Task Refresh()
    {
        ConnectionResult = null;
        UserCount = null;
        RoleCount = null;
        GroupCount = null;
        StatsError = null;
        DataServerOverview = null;
        Namespaces = null;
        await LoadServerAsync();
    }

    public Task NavigateBack() => NavigateToAsync("/admin/servers");
    public Task NavigateToUsers() => NavigateToAsync("/admin/users");
    public Task NavigateToRoles() => NavigateToAsync("/admin/roles");
    /// <summary>
    /// Goes to the server list, the same target as NavigateBack.
    /// </summary>
    public Task EditServer() => NavigateToAsync("/admin/servers");

    public Task NavigateToDataBrowser() => NavigateToAsync($"/admin/servers/{_serverId}/data");

    /// <summary>
    /// Each segment is escaped separately, so a namespace "a b" becomes "a%20b" and a slash inside
    /// a name cannot add a path segment.
    /// </summary>
    public Task NavigateToTable((string ns, string table) args)
        => NavigateToAsync($"/admin/servers/{_serverId}/data/{Uri.EscapeDataString(args.ns)}/{Uri.EscapeDataString(args.table)}");

    /// <summary>
    /// The shell delegate, when the view has wired it, takes priority over plain NavigationManager
    /// navigation.
    /// </summary>
    private async Task NavigateToAsync(string href)
    {
        if (ShellNavigate != null)
        {
            await ShellNavigate(href);
        }
        else
        {
            _navigation.NavigateTo(href);
        }
    }

    public Task Reauthenticate()
    {
        // Passes the current page URI to the login call.
        return _identityService.LoginAsync(_navigation.Uri);
    }

    public async Task<List<TableInfo>> LoadTablesForNamespace(string ns)
    {
        // An empty list is returned when no data server URL resolves, so callers need no null
        // check.
        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl))
            return [];

        return await _dataServerAdminService.GetTablesAsync(dataServerBaseUrl, ns);
    }

    public bool IsDataServer()
    {
        // Both DataServer and UnifiedServer servers expose data endpoints; a null Server yields
        // false.
        return Server?.Type is ServerType.DataServer or ServerType.UnifiedServer;
    }

    /// <summary>
    /// Namespaces are fetched only when the overview is non-null. Failures are written to the
    /// console and leave the previous overview and namespaces in place.
    /// </summary>
    public async Task LoadDataServerOverviewAsync()
    {
        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl)) return;

        DataOverviewLoading = true;
        // The service's request state is cleared before each overview load.
        _dataServerAdminService.ClearRequestState();
        NotifyChanged();
        try
        {
            DataServerOverview = await _dataServerAdminService.GetOverviewAsync(dataServerBaseUrl);
            if (DataServerOverview is not null)
                Namespaces = await _dataServerAdminService.GetNamespacesAsync(dataServerBaseUrl);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load DataServer overview: {ex.Message}");
        }
        finally
        {
            DataOverviewLoading = false;
            NotifyChanged();
        }
    }

    public void CreateTable(string ns)
    {
        // A blank namespace falls back to the most populated existing namespace, or "_default".
        TableEditorDefaultNamespace = string.IsNullOrWhiteSpace(ns) ? GetSuggestedCreateNamespace() : ns;
        IsNewManagedTable = true;
        EditingManagedTableDefinition = null;
        TableEditorError = null;
        DeleteManagedTableConfirmOpen = false;
        TableEditorSessionId++;
        TableEditorOpen = true;
        NotifyChanged();
    }

    /// <summary>
    /// Opens the editor for an existing table. A null definition from the service is replaced by a
    /// seeded default, and a load failure still opens the editor with the seed and shows the error.
    /// </summary>
    public async Task ManageTable((string ns, string table) args)
    {
        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl))
        {
            TableEditorError = TableEditorServerUnavailableMessage;
            NotifyChanged();
            return;
        }

        try
        {
            var definition = await _dataServerAdminService.GetManagedTableDefinitionAsync(dataServerBaseUrl, args.ns, args.table);

            TableEditorDefaultNamespace = args.ns;
            IsNewManagedTable = false;
            EditingManagedTableDefinition = definition ?? SeedManagedTableDefinition(args.ns, args.table);
            TableEditorError = null;
            DeleteManagedTableConfirmOpen = false;
            TableEditorSessionId++;
            TableEditorOpen = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load managed table definition: {ex.Message}");
            TableEditorError = ex.Message;
            EditingManagedTableDefinition = SeedManagedTableDefinition(args.ns, args.table);
            TableEditorDefaultNamespace = args.ns;
            IsNewManagedTable = false;
            TableEditorSessionId++;
            TableEditorOpen = true;
        }
        NotifyChanged();
    }

    /// <summary>
    /// A null request means the editor's own validation failed; only its message is shown and
    /// nothing is sent.
    /// </summary>
    [SxAgentAction("Save (create / update) a managed table definition", Name = "save-managed-table", Domain = "admin", Risk = BrinoRexToolRiskLevel.Low)]
    public async Task SaveManagedTableAsync(ManagedTableUpsertRequest? request, string? validationError)
    {
        if (request == null)
        {
            TableEditorError = validationError;
            NotifyChanged();
            return;
        }

        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (string.IsNullOrWhiteSpace(dataServerBaseUrl))
        {
            TableEditorError = TableEditorServerUnavailableMessage;
            NotifyChanged();
            return;
        }

        TableEditorSaving = true;
        TableEditorError = null;
        NotifyChanged();

        try
        {
            // Success closes the editor and reloads the overview; failure leaves the editor open
            // with the exception message.
            await _dataServerAdminService.UpsertManagedTableAsync(dataServerBaseUrl, request);
            TableEditorOpen = false;
            EditingManagedTableDefinition = null;
            TableEditorDefaultNamespace = null;
            DataOverviewRevision++;
            await LoadDataServerOverviewAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to save managed table definition: {ex.Message}");
            TableEditorError = ex.Message;
        }
        finally
        {
            TableEditorSaving = false;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Ignored while a save is running, so the editor cannot close under an in-flight upsert.
    /// </summary>
    public void CloseTableEditor()
    {
        if (TableEditorSaving) return;
        TableEditorOpen = false;
        TableEditorError = null;
        EditingManagedTableDefinition = null;
        TableEditorDefaultNamespace = null;
        DeleteManagedTableConfirmOpen = false;
        NotifyChanged();
    }

    /// <summary>
    /// Setter for a two-way bound open flag; closing goes through CloseTableEditor so its guard and
    /// resets apply.
    /// </summary>
    public void SetTableEditorOpen(bool open)
    {
        if (TableEditorOpen == open) return;
        if (!open)
        {
            CloseTableEditor();
            return;
        }
        TableEditorOpen = true;
        NotifyChanged();
    }

    public void OpenDeleteManagedTableConfirm()
    {
        // Not offered for unsaved new tables or while a save or delete is running.
        if (IsNewManagedTable || TableEditorSaving || TableDeleting) return;
        DeleteManagedTableConfirmOpen = true;
        TableEditorError = null;
        NotifyChanged();
    }

    public void CloseDeleteManagedTableConfirm()
    {
        // The dialog stays open while a delete is in progress.
        if (TableDeleting) return;
        DeleteManagedTableConfirmOpen = false;
        NotifyChanged();
    }

    /// <summary>
    /// Setter for the bound dialog flag, routing to the guarded open and close methods.
    /// </summary>
    public void SetDeleteManagedTableConfirmOpen(bool open)
    {
        if (DeleteManagedTableConfirmOpen == open) return;
        if (!open)
        {
            CloseDeleteManagedTableConfirm();
            return;
        }
        OpenDeleteManagedTableConfirm();
    }

    [SxAgentAction("Delete a managed table by namespace and table name (destructive, irreversible)", Name = "delete-managed-table", Domain = "admin", Risk = BrinoRexToolRiskLevel.Critical)]
    public async Task<bool> DeleteManagedTableByNameAsync(string ns, string table)
    {
        if (string.IsNullOrWhiteSpace(ns) || string.IsNullOrWhiteSpace(table)) return false;
        if (string.IsNullOrWhiteSpace(GetEffectiveDataServerBaseUrl())) return false;

        IsNewManagedTable = false;
        EditingManagedTableDefinition = SeedManagedTableDefinition(ns, table);
        await DeleteManagedTableAsync();
        return true;
    }

    /// <summary>
    /// Deletes the table named by EditingManagedTableDefinition; it does nothing for new tables, a
    /// missing data server URL, or a blank namespace or table name.
    /// </summary>
    public async Task DeleteManagedTableAsync()
    {
        var dataServerBaseUrl = GetEffectiveDataServerBaseUrl();
        if (IsNewManagedTable || string.IsNullOrWhiteSpace(dataServerBaseUrl) || string.IsNullOrWhiteSpace(EditingManagedTableDefinition?.Namespace) || string.IsNullOrWhiteSpace(EditingManagedTableDefinition?.TableName)) return;

        TableDeleting = true;
        TableEditorError = null;
        NotifyChanged();
        try
        {
            await _dataServerAdminService.DeleteManagedTableAsync(dataServerBaseUrl, EditingManagedTableDefinition.Namespace, EditingManagedTableDefinition.TableName);
            DeleteManagedTableConfirmOpen = false;
            TableEditorOpen = false;
            EditingManagedTableDefinition = null;
            TableEditorDefaultNamespace = null;
            DataOverviewRevision++;
            // The overview is reloaded after the editor state is cleared, so the deleted table
            // disappears from the listing.
            await LoadDataServerOverviewAsync();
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

    /// <summary>
    /// Example: namespaces A with 3 tables, B with 5 and C with 5 give B, because ties on count are
    /// broken by ordinal name order. An empty or null list gives "_default".
    /// </summary>
    public string GetSuggestedCreateNamespace()
    {
        if (Namespaces is { Count: > 0 })
            return Namespaces
                .OrderByDescending(namespaceInfo => namespaceInfo.TableCount)
                .ThenBy(namespaceInfo => namespaceInfo.Namespace, StringComparer.Ordinal)
                .Select(namespaceInfo => namespaceInfo.Namespace)
                .FirstOrDefault() ?? "_default";

        return "_default";
    }

    public static ManagedTableDefinitionInfo SeedManagedTableDefinition(string ns, string table)
    {
        // One timestamp is taken and used for both trailing date values, so they are equal.
        var now = DateTime.UtcNow;
        return new ManagedTableDefinitionInfo(ns, table, "user", "private", 1, ns, table, null, null, "last_write_wins", true, true, null, null, null, null, false, null, null, "off", [], [], now, now);
    }

    /// <summary>
    /// A DataServer passes its BaseUrl as the first resolver argument and a UnifiedServer as the
    /// second. Any other type, or no Server, gives null, which every caller treats as an
    /// unavailable data server.
    /// </summary>
    public string? GetEffectiveDataServerBaseUrl()
    {
        return Server?.Type switch
        {
            ServerType.DataServer => AdminServerEndpointResolver.ResolveDataServerUrl(Server.BaseUrl, null),
            ServerType.UnifiedServer => AdminServerEndpointResolver.ResolveDataServerUrl(null, Server.BaseUrl),
            _ => null
        };
    }
}
