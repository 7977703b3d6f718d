/*
 * Mirrors a server-side notification inbox into the local notification center and sends local read
 * and state changes back to the server. RefreshAsync fetches the inbox items and hands them to
 * LoadItemsAsync. LoadItemsAsync publishes each new or changed item into the center under a
 * "remote:" deduplication key and deletes local copies of items the server no longer lists. A
 * per-message RemoteState cache keeps the last known read flag, state and server revision, so
 * loads skip unchanged items and persistence sends only differences. The center's Changed event
 * starts a background persist pass serialized by a semaphore, and the _loading flag mutes that
 * event while the bridge itself writes into the center.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrinoRex.Admin.Modules;
using BrinoRex.App.Notifications;
using BrinoRex.Core.Notifications;
using BrinoRex.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BrinoRex.Admin.Services;

/// <summary>
/// Only notifications whose deduplication key carries a server message id are ever sent to the
/// server; all others are skipped by every mutating method.
/// </summary>
public sealed class AdminRemoteNotificationInboxBridge : IBrinoRexRemoteNotificationBridge, IDisposable
{
    /// <summary>
    /// Followed by the MessageId in "N" format (32 hex digits, no hyphens), which TryGetRemoteId
    /// parses back into a Guid.
    /// </summary>
    private const string RemotePrefix = "remote:";
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IIdentityService _identityService;
    private readonly IAdminDataServerEndpointLocator _endpointLocator;
    private readonly IBrinoRexNotificationCenter _notificationCenter;
    private readonly ILogger<AdminRemoteNotificationInboxBridge> _logger;
    private readonly string _appKey;
    /// <summary>
    /// Lets only one persist pass run at a time, so overlapping Changed events queue instead of
    /// sending interleaved updates.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);
    /// <summary>
    /// Keyed by server MessageId. Load adds or replaces entries, a successful PUT updates one, and
    /// a delete or an item missing from a load removes one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RemoteState> _remoteStates = new();
    /// <summary>
    /// True while LoadItemsAsync writes into the center, so the Changed events it causes are not
    /// echoed back to the server as user edits.
    /// </summary>
    private bool _loading;
    private bool _disposed;

    public AdminRemoteNotificationInboxBridge(
        HttpClient httpClient,
        IIdentityService identityService,
        IAdminDataServerEndpointLocator endpointLocator,
        IBrinoRexNotificationCenter notificationCenter,
        IConfiguration configuration,
        ILogger<AdminRemoteNotificationInboxBridge> logger)
    {
        _httpClient = httpClient;
        _identityService = identityService;
        _endpointLocator = endpointLocator;
        _notificationCenter = notificationCenter;
        _logger = logger;
        var configuredKey = configuration["BrinoRexInbox:AppKey"]?.Trim();
        // With no configured key, "brinorex-admin" is used. The key is sent with every server inbox
        // sync.
        _appKey = string.IsNullOrWhiteSpace(configuredKey) ? "brinorex-admin" : configuredKey;
        // Dispose unsubscribes, so the bridge must be disposed to stop receiving events.
        _notificationCenter.Changed += HandleNotificationCenterChanged;
    }

    /// <summary>
    /// Returns silently when no base URL or token is available. Failures other than cancellation
    /// are logged at debug level and swallowed, while cancellation propagates to the caller.
    /// </summary>
    public async Task RefreshAsync(bool requestServerInboxSync = true, bool runSyncAfterServerInbox = true, CancellationToken cancellationToken = default)
    {
        var baseUrl = await _endpointLocator.GetDataServerBaseUrlAsync(cancellationToken).ConfigureAwait(false);
        var accessToken = await GetAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            return;
        }

        try
        {
            IReadOnlyList<InboxItem> items;
            // The sync POST returns items wrapped in an envelope, and the plain GET returns a bare
            // list.
            if (requestServerInboxSync)
            {
                using var request = CreateRequest(HttpMethod.Post, baseUrl + "/m/notifications/inbox/sync", accessToken);
                // Group ids and role keys are always sent as null; only the app key scopes the
                // sync.
                request.Content = JsonContent.Create(new InboxSyncRequest(_appKey, null, null), options: JsonOptions);
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogDebug("Admin notification inbox sync returned HTTP {StatusCode}.", (int)response.StatusCode);
                    // A refused sync stops before loading, so the local notifications and the
                    // cache stay as they were.
                    return;
                }

                var result = await response.Content.ReadFromJsonAsync<InboxSyncResult>(JsonOptions, cancellationToken).ConfigureAwait(false);
                // A null body or null Items becomes an empty list, and loading an empty list
                // removes every tracked notification locally.
                items = result?.Items ?? Array.Empty<InboxItem>();
            }
            else
            {
                items = await ReadInboxAsync(baseUrl, accessToken, cancellationToken).ConfigureAwait(false);
            }

            await LoadItemsAsync(items, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogDebug(exception, "Admin notification inbox refresh failed.");
        }
    }

    /// <summary>
    /// Still calls the server, but reads the inbox with GET instead of requesting a sync.
    /// </summary>
    public Task LoadLocalAsync(CancellationToken cancellationToken = default)
        => RefreshAsync(requestServerInboxSync: false, runSyncAfterServerInbox: false, cancellationToken);

    /// <summary>
    /// State is sent as null, so only the read flag is part of the update.
    /// </summary>
    public Task SetReadStateAsync(BrinoRexNotificationItem notification, bool isRead, CancellationToken cancellationToken = default)
        => MutateAsync(notification, isRead, null, cancellationToken);

    /// <summary>
    /// Changing the state also marks the notification read.
    /// </summary>
    public Task SetStateAsync(BrinoRexNotificationItem notification, string state, CancellationToken cancellationToken = default)
        => MutateAsync(notification, isRead: true, state, cancellationToken);

    /// <summary>
    /// Sends a DELETE for server-origin notifications only. A 404 counts as success because the
    /// item is already gone, and either way the cache entry is dropped. The local notification is
    /// not touched here, and transport exceptions propagate to the caller.
    /// </summary>
    public async Task DeleteAsync(BrinoRexNotificationItem notification, CancellationToken cancellationToken = default)
    {
        if (!TryGetRemoteId(notification, out var remoteId))
        {
            return;
        }

        var context = await GetRequestContextAsync(cancellationToken).ConfigureAwait(false);
        if (context is null)
        {
            return;
        }

        using var request = CreateRequest(HttpMethod.Delete, $"{context.Value.BaseUrl}/m/notifications/inbox/{remoteId}", context.Value.Token);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound)
        {
            _remoteStates.TryRemove(remoteId, out _);
            return;
        }

        _logger.LogDebug("Admin notification inbox delete returned HTTP {StatusCode}.", (int)response.StatusCode);
    }

    /// <summary>
    /// Repeated calls do nothing. Afterwards HandleNotificationCenterChanged ignores events because
    /// it checks _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _notificationCenter.Changed -= HandleNotificationCenterChanged;
        _mutationGate.Dispose();
    }

    private async Task<IReadOnlyList<InboxItem>> ReadInboxAsync(string baseUrl, string token, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(HttpMethod.Get, baseUrl + "/m/notifications/inbox", token);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogDebug("Admin notification inbox read returned HTTP {StatusCode}.", (int)response.StatusCode);
            // A refused read is no empty inbox: the refresh stops and the local notifications stay.
            response.EnsureSuccessStatusCode();
        }

        // A null JSON body is read as an empty inbox.
        return await response.Content.ReadFromJsonAsync<List<InboxItem>>(JsonOptions, cancellationToken).ConfigureAwait(false)
               ?? new List<InboxItem>();
    }

    /// <summary>
    /// Example: the cache holds A at revision 3 and B at revision 1, and the server returns A at
    /// revision 3 and C at revision 1. A is skipped, C is published, and B's local notification is
    /// deleted and its cache entry removed.
    /// </summary>
    private async Task LoadItemsAsync(IReadOnlyList<InboxItem> items, CancellationToken cancellationToken)
    {
        _loading = true;
        try
        {
            var incomingIds = items.Select(item => item.MessageId).ToHashSet();
            foreach (var item in items)
            {
                // Any revision difference, higher or lower, republishes the item.
                if (_remoteStates.TryGetValue(item.MessageId, out var current) && current.ServerRevision == item.ServerRevision)
                {
                    continue;
                }

                // The returned item's Id, not the MessageId, is what the read and state calls
                // below use.
                var notification = await _notificationCenter.PublishAsync(new BrinoRexNotificationRequest
                {
                    DeduplicationKey = RemotePrefix + item.MessageId.ToString("N"),
                    Source = item.Source,
                    Title = item.Title,
                    Message = item.Message,
                    Kind = ParseKind(item.Kind),
                    Severity = ParseSeverity(item.Severity),
                    Attention = ParseAttention(item.Attention),
                    Origin = BrinoRexNotificationOrigin.Server,
                    Audience = ParseAudience(item.AudienceKind),
                    IsSyncable = true,
                    Channel = item.Channel,
                    NavigateTo = item.NavigateTo,
                    DueAt = AsDateTimeOffset(item.StartsAtUtc),
                    ExpiresAt = item.ExpiresAtUtc is { } expires ? AsDateTimeOffset(expires) : null
                }, cancellationToken).ConfigureAwait(false);

                // The read flag is set in both directions, so the server's value overrides
                // whatever the user set locally.
                if (item.IsRead)
                {
                    _notificationCenter.MarkRead(notification.Id);
                }
                else
                {
                    _notificationCenter.MarkUnread(notification.Id);
                }

                // Only completed, dismissed and archived change the local status; "active" and
                // unknown values leave it as published.
                ApplyState(notification.Id, item.State);
                // The state is stored normalized, so it compares directly with StatusToState
                // output during persistence.
                _remoteStates[item.MessageId] = new RemoteState(item.IsRead, NormalizeState(item.State), item.ServerRevision);
            }

            // Snapshots the tracked ids that are absent from this load before removing any of
            // them.
            foreach (var removedId in _remoteStates.Keys.Where(id => !incomingIds.Contains(id)).ToArray())
            {
                // Finds the local copy by parsing deduplication keys. If none is found, only the
                // cache entry is dropped.
                var local = _notificationCenter.Notifications.FirstOrDefault(notification => TryGetRemoteId(notification, out var id) && id == removedId);
                if (local is not null)
                {
                    _notificationCenter.Delete(local.Id);
                }

                _remoteStates.TryRemove(removedId, out _);
            }
        }
        finally
        {
            // Reset in finally so that a failed load does not keep muting change events.
            _loading = false;
        }
    }

    /// <summary>
    /// Sends a PUT and, on success, records the new values in the cache while keeping the cached
    /// revision, or 0 when none exists. A null argument falls back to the notification's own value.
    /// Example: SetReadStateAsync(n, false) with n archived caches (false, "archived", revision).
    /// </summary>
    private async Task MutateAsync(BrinoRexNotificationItem notification, bool? isRead, string? state, CancellationToken cancellationToken)
    {
        if (!TryGetRemoteId(notification, out var remoteId))
        {
            return;
        }

        var context = await GetRequestContextAsync(cancellationToken).ConfigureAwait(false);
        if (context is null)
        {
            return;
        }

        using var request = CreateRequest(HttpMethod.Put, $"{context.Value.BaseUrl}/m/notifications/inbox/{remoteId}", context.Value.Token);
        request.Content = JsonContent.Create(new InboxMutationRequest(isRead, state), options: JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogDebug("Admin notification inbox update returned HTTP {StatusCode}.", (int)response.StatusCode);
            // A refused update leaves the cache unchanged, so the next persist pass sees the
            // difference again and resends it.
            return;
        }

        var revision = _remoteStates.TryGetValue(remoteId, out var current) ? current.ServerRevision : 0;
        _remoteStates[remoteId] = new RemoteState(isRead ?? notification.IsRead, NormalizeState(state ?? StatusToState(notification.Status)), revision);
    }

    /// <summary>
    /// Event handler. It cannot await, so it starts a pass and returns.
    /// </summary>
    private void HandleNotificationCenterChanged()
    {
        if (_loading || _disposed)
        {
            return;
        }

        // The result is discarded; PersistNotificationCenterChangesAsync catches and logs its own
        // failures.
        _ = PersistNotificationCenterChangesAsync();
    }

    private async Task PersistNotificationCenterChangesAsync()
    {
        await _mutationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Considers only notifications with a cache entry, so locally created items and items
            // not yet loaded are never sent.
            foreach (var notification in _notificationCenter.Notifications)
            {
                if (!TryGetRemoteId(notification, out var remoteId) || !_remoteStates.TryGetValue(remoteId, out var current))
                {
                    continue;
                }

                // Example: the cache holds (true, "active") and the local item is unread and
                // active, so a PUT with isRead false and state "active" is sent.
                var nextState = StatusToState(notification.Status);
                if (current.IsRead != notification.IsRead || !string.Equals(current.State, nextState, StringComparison.Ordinal))
                {
                    // There is no caller token in a background pass, so the request cannot be
                    // cancelled.
                    await MutateAsync(notification, notification.IsRead, nextState, CancellationToken.None).ConfigureAwait(false);
                }
            }
        }
        catch (Exception exception)
        {
            // The catch sits outside the loop, so one failed request ends the rest of this pass.
            _logger.LogDebug(exception, "Admin notification inbox state persistence failed.");
        }
        finally
        {
            _mutationGate.Release();
        }
    }

    /// <summary>
    /// Returns null when either the URL or the token is missing. The base URL loses its trailing
    /// slashes so appended paths don't double them.
    /// </summary>
    private async Task<(string BaseUrl, string Token)?> GetRequestContextAsync(CancellationToken cancellationToken)
    {
        var baseUrl = await _endpointLocator.GetDataServerBaseUrlAsync(cancellationToken).ConfigureAwait(false);
        var token = await GetAccessTokenAsync().ConfigureAwait(false);
        return string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token)
            ? null
            : (baseUrl.TrimEnd('/'), token);
    }

    /// <summary>
    /// Tries the current token first. When it is empty and the user is authenticated, it refreshes
    /// once and reads the token again; otherwise it returns null.
    /// </summary>
    private async Task<string?> GetAccessTokenAsync()
    {
        var token = await _identityService.GetAccessTokenAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(token))
        {
            return token;
        }

        if (_identityService.CurrentUser.IsAuthenticated && await _identityService.RefreshTokenAsync().ConfigureAwait(false))
        {
            return await _identityService.GetAccessTokenAsync().ConfigureAwait(false);
        }

        return null;
    }

    /// <summary>
    /// The caller owns and disposes the returned message.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, string token)
    {
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// True only for syncable, server-origin notifications whose key is the prefix followed by a
    /// parseable Guid. remoteId is default otherwise.
    /// </summary>
    private static bool TryGetRemoteId(BrinoRexNotificationItem notification, out Guid remoteId)
    {
        remoteId = default;
        return notification.IsSyncable &&
               notification.Origin == BrinoRexNotificationOrigin.Server &&
               notification.DeduplicationKey?.StartsWith(RemotePrefix, StringComparison.Ordinal) == true &&
               Guid.TryParse(notification.DeduplicationKey[RemotePrefix.Length..], out remoteId);
    }

    private void ApplyState(Guid notificationId, string state)
    {
        switch (NormalizeState(state))
        {
            case "completed":
                _notificationCenter.Complete(notificationId);
                break;
            case "dismissed":
                _notificationCenter.Dismiss(notificationId);
                break;
            case "archived":
                _notificationCenter.Archive(notificationId);
                break;
        }
    }

    /// <summary>
    /// Any status other than the three listed maps to "active".
    /// </summary>
    private static string StatusToState(BrinoRexNotificationStatus status) => status switch
    {
        BrinoRexNotificationStatus.Completed => "completed",
        BrinoRexNotificationStatus.Dismissed => "dismissed",
        BrinoRexNotificationStatus.Archived => "archived",
        _ => "active"
    };

    /// <summary>
    /// Also used by the parsers below for case-insensitive matching. Null or blank input becomes
    /// "active", which lands in each parser's default arm.
    /// </summary>
    private static string NormalizeState(string? state) =>
        string.IsNullOrWhiteSpace(state) ? "active" : state.Trim().ToLowerInvariant();

    /// <summary>
    /// Unknown or missing kinds become Notification.
    /// </summary>
    private static BrinoRexNotificationKind ParseKind(string? value) => NormalizeState(value) switch
    {
        "reminder" => BrinoRexNotificationKind.Reminder,
        "message" => BrinoRexNotificationKind.Message,
        "alert" => BrinoRexNotificationKind.Alert,
        _ => BrinoRexNotificationKind.Notification
    };

    /// <summary>
    /// Three server spellings map to Critical, and anything unrecognized becomes Information.
    /// </summary>
    private static BrinoRexNotificationSeverity ParseSeverity(string? value) => NormalizeState(value) switch
    {
        "success" => BrinoRexNotificationSeverity.Success,
        "warning" => BrinoRexNotificationSeverity.Warning,
        "critical" or "danger" or "error" => BrinoRexNotificationSeverity.Critical,
        _ => BrinoRexNotificationSeverity.Information
    };

    /// <summary>
    /// Unknown or missing values become Normal.
    /// </summary>
    private static BrinoRexNotificationAttention ParseAttention(string? value) => NormalizeState(value) switch
    {
        "passive" => BrinoRexNotificationAttention.Passive,
        "prominent" => BrinoRexNotificationAttention.Prominent,
        _ => BrinoRexNotificationAttention.Normal
    };

    /// <summary>
    /// "app" and "apps" mean Applications; every other value, including none, means
    /// HostAndApplications.
    /// </summary>
    private static BrinoRexNotificationAudience ParseAudience(string? value) => NormalizeState(value) switch
    {
        "apps" or "app" => BrinoRexNotificationAudience.Applications,
        _ => BrinoRexNotificationAudience.HostAndApplications
    };

    /// <summary>
    /// Relabels the value as UTC without converting it, so a Local-kind value keeps its clock
    /// reading and gets offset zero.
    /// </summary>
    private static DateTimeOffset AsDateTimeOffset(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Utc));

    /// <summary>
    /// Body of the inbox sync POST.
    /// </summary>
    private sealed record InboxSyncRequest(
        string AppKey,
        IReadOnlyList<string>? GroupIds,
        IReadOnlyList<string>? RoleKeys);

    private sealed record InboxSyncResult(IReadOnlyList<InboxItem> Items);

    /// <summary>
    /// Body of the per-message PUT.
    /// </summary>
    private sealed record InboxMutationRequest(bool? IsRead, string? State);

    /// <summary>
    /// Last known server view of one message, compared against local items during persistence.
    /// </summary>
    private sealed record RemoteState(bool IsRead, string State, long ServerRevision);

    /// <summary>
    /// One server inbox entry. MessageId links it to the local notification and the cache, and
    /// ServerRevision decides whether a load republishes it.
    /// </summary>
    private sealed record InboxItem(
        Guid MessageId,
        string Source,
        string Title,
        string Message,
        string Kind,
        string Severity,
        string Attention,
        string AudienceKind,
        string? Channel,
        string? ContentType,
        string? NavigateTo,
        DateTime StartsAtUtc,
        DateTime? ExpiresAtUtc,
        DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc,
        bool IsRead,
        string State,
        long ServerRevision);
}
