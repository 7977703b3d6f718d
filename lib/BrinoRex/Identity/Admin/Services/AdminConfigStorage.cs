/*
 * Stores the admin console's server list as a single JSON array under one localStorage key,
 * reached through JS interop. Each save or delete reads the whole list, changes it in memory and
 * writes all of it back.
 */
using System.Text.Json;
using BrinoRex.Identity.Admin.Models;
using Microsoft.JSInterop;

namespace BrinoRex.Identity.Admin.Services;

/// <summary>
/// The servers saved for the admin console.
/// </summary>
public interface IAdminConfigStorage
{
    Task<List<AdminServer>> GetServersAsync();

    Task SaveServerAsync(AdminServer server);

    Task DeleteServerAsync(string serverId);
}

/// <summary>
/// Keeps the saved servers in the browser's localStorage; saving a default server clears the flag
/// on the others.
/// </summary>
public sealed class LocalStorageAdminConfigStorage : IAdminConfigStorage
{
    private const string StorageKey = "brinorex.admin.servers";
    private readonly IJSRuntime _jsRuntime;

    public LocalStorageAdminConfigStorage(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime ?? throw new ArgumentNullException(nameof(jsRuntime));
    }

    public async Task<List<AdminServer>> GetServersAsync()
    {
        var json = await _jsRuntime.InvokeAsync<string?>("localStorage.getItem", StorageKey);
        // A missing or blank entry, or JSON that reads as null, gives an empty list.
        return string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<AdminServer>>(json) ?? [];
    }

    public async Task SaveServerAsync(AdminServer server)
    {
        ArgumentNullException.ThrowIfNull(server);
        var servers = await GetServersAsync();
        // Clearing every flag first leaves the saved server as the only default; saving a
        // non-default server leaves the other flags as they were.
        if (server.IsDefault)
        {
            servers.ForEach(saved => saved.IsDefault = false);
        }

        // A match by Id replaces the existing entry in place and keeps its position; a new Id is
        // appended.
        var index = servers.FindIndex(saved => saved.Id == server.Id);
        if (index >= 0) servers[index] = server;
        else servers.Add(server);
        await WriteAsync(servers);
    }

    public async Task DeleteServerAsync(string serverId)
    {
        var servers = await GetServersAsync();
        // An unknown id removes nothing, but the list is still written back.
        servers.RemoveAll(saved => saved.Id == serverId);
        await WriteAsync(servers);
    }

    private async Task WriteAsync(List<AdminServer> servers)
        => await _jsRuntime.InvokeVoidAsync("localStorage.setItem", StorageKey, JsonSerializer.Serialize(servers));
}
