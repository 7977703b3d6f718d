using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// The identity server (and realm) the admin pages work on; <see cref="ContextChanged"/> fires
/// when another one is chosen.
/// </summary>
public sealed class AdminContextService
{
    private readonly IAdminConfigStorage _configStorage;
    private Task? _initialization;

    public AdminContextService(IAdminConfigStorage configStorage)
    {
        _configStorage = configStorage ?? throw new ArgumentNullException(nameof(configStorage));
    }

    public event Action? ContextChanged;

    public bool IsInitialized { get; private set; }

    public IReadOnlyList<AdminServer> Servers { get; private set; } = [];

    public AdminServer? CurrentServer { get; private set; }

    public string? CurrentRealm => CurrentServer is null ? null : string.IsNullOrWhiteSpace(CurrentServer.Realm) ? "master" : CurrentServer.Realm;

    /// <summary>Loads the saved servers once and picks the default one, else the first.</summary>
    public Task InitializeAsync() => _initialization ??= LoadAsync();

    /// <summary>Reads the saved servers again, keeping the current server when it still exists.</summary>
    public async Task ReloadAsync()
    {
        Servers = await _configStorage.GetServersAsync();
        var current = Servers.FirstOrDefault(server => server.Id == CurrentServer?.Id) ?? Servers.FirstOrDefault(server => server.IsDefault) ?? Servers.FirstOrDefault();
        var changed = current?.Id != CurrentServer?.Id;
        CurrentServer = current;
        if (changed)
        {
            ContextChanged?.Invoke();
        }
    }

    public Task SetCurrentServerAsync(AdminServer? server)
    {
        CurrentServer = server is null ? null : Servers.FirstOrDefault(saved => saved.Id == server.Id) ?? server;
        ContextChanged?.Invoke();
        return Task.CompletedTask;
    }

    private async Task LoadAsync()
    {
        Servers = await _configStorage.GetServersAsync();
        CurrentServer = Servers.FirstOrDefault(server => server.IsDefault) ?? Servers.FirstOrDefault();
        IsInitialized = true;
    }
}

/// <summary>All servers saved in the admin console.</summary>
public interface IServerRegistry
{
    Task<IReadOnlyList<AdminServer>> GetAllServersAsync();
}

public sealed class ServerRegistry : IServerRegistry
{
    private readonly IAdminConfigStorage _configStorage;

    public ServerRegistry(IAdminConfigStorage configStorage)
    {
        _configStorage = configStorage ?? throw new ArgumentNullException(nameof(configStorage));
    }

    public async Task<IReadOnlyList<AdminServer>> GetAllServersAsync() => await _configStorage.GetServersAsync();
}
