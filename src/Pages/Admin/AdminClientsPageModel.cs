using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Page model for the admin clients page.
/// </summary>
[SxAgentObject("Admin Clients", Name = "adminClients", Description = "Live admin client statistics page object.")]
[SxAgentRoute("/admin/clients", DisplayName = "Clients")]
public sealed class AdminClientsPageModel : SxPageModel
{
    private readonly AdminContextService _context;
    private readonly IAdminProviderFactory _providerFactory;
    private int _loadCount;

    /// <summary>
    /// Whether client stats are loading.
    /// </summary>
    public bool StatsLoading { get; private set; } = true;

    /// <summary>
    /// Creates a new AdminClientsPageModel.
    /// </summary>
    public AdminClientsPageModel(AdminContextService context, IAdminProviderFactory providerFactory)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
    }

    /// <summary>
    /// Total number of clients in the current realm.
    /// </summary>
    [SxAgentState("Total number of clients", Name = "total-clients", Domain = "admin")]
    public int TotalClients { get; private set; }

    /// <summary>
    /// Number of active clients in the current realm.
    /// </summary>
    [SxAgentState("Number of enabled (active) clients", Name = "active-clients", Domain = "admin")]
    public int ActiveClients { get; private set; }

    /// <summary>
    /// Number of confidential clients in the current realm.
    /// </summary>
    [SxAgentState("Number of confidential clients", Name = "confidential-clients", Domain = "admin")]
    public int ConfidentialClients { get; private set; }

    /// <summary>
    /// Number of public clients in the current realm.
    /// </summary>
    [SxAgentState("Number of public clients", Name = "public-clients", Domain = "admin")]
    public int PublicClients { get; private set; }

    /// <inheritdoc />
    protected override ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        _context.ContextChanged += OnContextChanged;
        // Unsubscribes on dispose so the shared context service does not keep calling into a
        // disposed page.
        OnDispose(() => _context.ContextChanged -= OnContextChanged);

        // Loading is started without awaiting so initialization returns at once; each step reports
        // its progress through NotifyChanged.
        _ = InitializeAndLoadAsync();

        return ValueTask.CompletedTask;
    }

    private async Task InitializeAndLoadAsync()
    {
        if (!_context.IsInitialized)
        {
            await _context.InitializeAsync();
        }

        await LoadStatsAsync();
    }

    /// <summary>
    /// Each context change starts a new load without waiting for a running one; overlapping loads
    /// can finish in either order, and only the last one started sets the counts.
    /// </summary>
    private void OnContextChanged() =>
        _ = LoadStatsAsync();

    // ============================================================
    // CLIENT STATS
    // ============================================================

    /// <summary>
    /// Reloads client statistics (total / active / confidential / public) by
    /// querying the live client list for the current realm.
    /// </summary>
    [SxAgentAction("Reload client statistics (total / active / confidential / public)", Name = "reload-client-stats", Domain = "admin", ReadOnly = true)]
    public Task ReloadStatsAsync() => LoadStatsAsync();

    /// <summary>
    /// Loads client statistics for the current realm.
    /// </summary>
    public async Task LoadStatsAsync()
    {
        // Each load takes the next number; one that a later load has overtaken sets nothing.
        var load = ++_loadCount;
        // Only Keycloak servers are queried; with no server or another type all counts show zero
        // and loading ends without any call.
        if (_context.CurrentServer == null || _context.CurrentServer.Type != ServerType.Keycloak)
        {
            SetCounts(0, 0, 0, 0);
            StatsLoading = false;
            NotifyChanged();
            return;
        }

        StatsLoading = true;
        NotifyChanged();

        try
        {
            var provider = _providerFactory.CreateProvider(_context.CurrentServer);
            // When the factory returns some other provider type, the counts are left as they were
            // and only the loading flag is cleared.
            if (provider is KeycloakAdminProvider kcProvider)
            {
                // With no realm selected the counts come from the "master" realm.
                var realm = _context.CurrentRealm ?? "master";
                var clients = await kcProvider.GetClientsAsync(realm);
                if (load != _loadCount) return;

                TotalClients = clients.Count;
                ActiveClients = clients.Count(c => c.Enabled);
                // A client that is neither public nor bearer-only counts as confidential, so
                // bearer-only clients fall in neither this count nor the public one and the four
                // counts need not add up to the total.
                ConfidentialClients = clients.Count(c => !c.PublicClient && !c.BearerOnly);
                PublicClients = clients.Count(c => c.PublicClient);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load client stats: {ex.Message}");
            // On failure the counts are reset to zero rather than left from an earlier realm, and
            // the finally block still clears the loading flag.
            if (load == _loadCount) SetCounts(0, 0, 0, 0);
        }
        finally
        {
            if (load == _loadCount)
            {
                StatsLoading = false;
                NotifyChanged();
            }
        }
    }

    private void SetCounts(int total, int active, int confidential, int @public)
    {
        TotalClients = total;
        ActiveClients = active;
        ConfidentialClients = confidential;
        PublicClients = @public;
    }
}
