using System;
using System.Linq;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Admin.Pages.Admin;

#pragma warning disable SXAGENT009

/// <summary>
/// Agent-visible page model for aggregate user counts from the current server's provider.
/// </summary>
[SxAgentObject("Admin Users", Name = "adminUsers",
    Description = "Live admin user statistics page object.")]
[SxAgentRoute("/admin/users", DisplayName = "Users")]
public sealed class AdminUsersPageModel : SxPageModel
{
    private readonly AdminContextService _context;
    private readonly IAdminProviderFactory _providerFactory;
    private int _loadCount;

    public AdminUsersPageModel(AdminContextService context,
        IAdminProviderFactory providerFactory)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
    }

    public bool StatsLoading { get; private set; } = true;

    [SxAgentState("Total number of users", Name = "total-users", Domain = "admin")]
    public int TotalUsers { get; private set; }
    [SxAgentState("Number of enabled (active) users", Name = "active-users", Domain = "admin")]
    public int ActiveUsers { get; private set; }
    [SxAgentState("Number of users with the admin role", Name = "admin-users", Domain = "admin")]
    public int AdminUsers { get; private set; }
    [SxAgentState("Number of disabled users", Name = "disabled-users", Domain = "admin")]
    public int DisabledUsers { get; private set; }

    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        // Every context change triggers a reload. The handler is detached on dispose.
        _context.ContextChanged += OnContextChanged;
        OnDispose(() =>
        {
            _context.ContextChanged -= OnContextChanged;
        });

        // The load task is discarded. StatsLoading starts true, so the view shows loading until it
        // completes.
        _ = InitializeAndLoadAsync();
        return ValueTask.CompletedTask;
    }

    private async Task InitializeAndLoadAsync()
    {
        // The context is initialized once, before the first load reads CurrentServer.
        try
        {
            if (!_context.IsInitialized)
                await _context.InitializeAsync();
        }
        catch (Exception ex)
        {
            // Without the saved servers there is no current server; the load below ends loading.
            Console.WriteLine($"Failed to initialize the admin context: {ex.Message}");
        }

        await LoadStatsAsync();
    }

    private void OnContextChanged()
        => _ = LoadStatsAsync();

    [SxAgentAction("Reload user statistics (total / active / admin / disabled)",
        Name = "reload-user-stats", Domain = "admin", ReadOnly = true)]
    public Task ReloadStatsAsync()
        => LoadStatsAsync();

    public async Task LoadStatsAsync()
    {
        // Each load takes the next number; one that a later load has overtaken sets nothing.
        var load = ++_loadCount;
        // With no server selected, counts are zeroed and loading ends without calling a provider.
        if (_context.CurrentServer == null)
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
            var (users, totalCount) = await ReadAllUsersAsync(provider);

            if (load != _loadCount) return;
            TotalUsers = totalCount;
            // Active and disabled partition the returned users, so they sum to their count. The
            // admin count overlaps both: 3 enabled, 1 disabled and 2 admins give 3/1/2.
            ActiveUsers = users.Count(u => u.Enabled);
            DisabledUsers = users.Count(u => !u.Enabled);
            AdminUsers = users.Count(u => u.Roles.Contains("admin"));
        }
        catch (Exception ex)
        {
            // Counts are zeroed on failure, so numbers from an earlier server or load are not left
            // showing.
            Console.WriteLine($"Failed to load user stats: {ex.Message}");
            if (load == _loadCount) SetCounts(0, 0, 0, 0);
        }
        finally
        {
            // Runs on success and failure alike, so the loading state ends with the latest load.
            if (load == _loadCount)
            {
                StatsLoading = false;
                NotifyChanged();
            }
        }
    }

    /// <summary>
    /// Reads every user of the provider, page by page, with the total it reports; the overview
    /// counts from the same read.
    /// </summary>
    internal static async Task<(List<AdminUser> Users, int TotalCount)> ReadAllUsersAsync(IAdminProvider provider)
    {
        var query = new UserQuery { PageSize = 1000 };  // Get all users to count
        var result = await provider.GetUsersAsync(query);
        // Pages of 1000 are read until every user is counted.
        var users = result.Items.ToList();
        while (users.Count < result.TotalCount && result.Items.Count > 0)
        {
            query.Page++;
            result = await provider.GetUsersAsync(query);
            users.AddRange(result.Items);
        }

        return (users, result.TotalCount);
    }

    private void SetCounts(int total, int active, int admin, int disabled)
    {
        TotalUsers = total;
        ActiveUsers = active;
        AdminUsers = admin;
        DisabledUsers = disabled;
    }
}
