/*
 * Shows four role counts for the admin context's current server. Setup subscribes to
 * ContextChanged, then in the background initializes the context if needed and loads the counts.
 * Each context change or agent reload starts another load. Loads are numbered through _loadCount,
 * so only the newest load may write counts or clear StatsLoading.
 */
namespace BrinoRex.Admin.Pages.Admin;

using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Identity.Admin;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

[SxAgentObject("Admin Roles", Name = "adminRoles", Description = "Live admin role statistics page object.")]
[SxAgentRoute("/admin/roles", DisplayName = "Roles")]
public sealed class AdminRolesPageModel : SxPageModel
{
    private readonly AdminContextService _context;
    private readonly IAdminProviderFactory _providerFactory;
    /// <summary>
    /// Counts loads started; a load compares its own number with this value after each await to
    /// tell whether a newer load has started since.
    /// </summary>
    private int _loadCount;

    public bool StatsLoading { get; private set; } = true;

    public AdminRolesPageModel(AdminContextService context, IAdminProviderFactory providerFactory)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
    }

    [SxAgentState("Total number of roles", Name = "total-roles", Domain = "admin")]
    public int TotalRoles { get; private set; }

    [SxAgentState("Number of built-in system roles", Name = "system-roles", Domain = "admin")]
    public int SystemRoles { get; private set; }

    [SxAgentState("Number of composite roles", Name = "composite-roles", Domain = "admin")]
    public int CompositeRoles { get; private set; }

    [SxAgentState("Number of custom (non-system, non-composite) roles", Name = "custom-roles", Domain = "admin")]
    public int CustomRoles { get; private set; }

    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        _context.ContextChanged += OnContextChanged;
        OnDispose(() => _context.ContextChanged -= OnContextChanged);

        _ = InitializeAndLoadAsync();
        return ValueTask.CompletedTask;
    }

    private async Task InitializeAndLoadAsync()
    {
        try
        {
            // An initialization failure is only logged; the load still runs, and with no current
            // server it zeroes the counts and clears StatsLoading.
            if (!_context.IsInitialized) await _context.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Without the saved servers there is no current server; the load below ends loading.
            Console.WriteLine($"Failed to initialize the admin context: {ex.Message}");
        }

        await LoadStatsAsync();
    }

    private void OnContextChanged()
    {
        _ = LoadStatsAsync();
    }

    /// <summary>从 Provider 加载角色，统计 total / system / composite / custom。</summary>
    [SxAgentAction("Reload role statistics (total / system / composite / custom)", Name = "reload-role-stats", Domain = "admin", ReadOnly = true)]
    public Task ReloadStatsAsync() => LoadStatsAsync();

    public async Task LoadStatsAsync()
    {
        // Each load takes the next number; one that a later load has overtaken sets nothing.
        var load = ++_loadCount;
        var server = _context.CurrentServer;
        // With no server, the counts are zeroed at once; because the counter was already
        // incremented, any load still in flight for an earlier server is made stale.
        if (server == null)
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
            var provider = _providerFactory.CreateProvider(server);
            var roles = await provider.GetRolesAsync();
            // Example: load 1 starts, the context changes and load 2 starts, then load 1's roles
            // arrive; 1 differs from 2, so it returns, and its finally block also leaves
            // StatsLoading to load 2.
            if (load != _loadCount) return;
            TotalRoles = roles.Count;
            SystemRoles = roles.Count(r => r.IsSystem);
            CompositeRoles = roles.Count(r => r.IsComposite);
            // A role that is both system and composite is counted in both totals, so for roles
            // {system, composite, both, plain} the counts are total 4, system 2, composite 2 and
            // custom 1.
            CustomRoles = roles.Count(r => !r.IsSystem && !r.IsComposite);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load role stats: {ex.Message}");
            // A failed load zeroes the counts only while it is still the newest, so it cannot wipe
            // results from a later success.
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

    private void SetCounts(int total, int system, int composite, int custom)
    {
        TotalRoles = total;
        SystemRoles = system;
        CompositeRoles = composite;
        CustomRoles = custom;
    }
}
