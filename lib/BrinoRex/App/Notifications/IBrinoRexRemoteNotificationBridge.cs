using BrinoRex.Core.Notifications;

namespace BrinoRex.App.Notifications;

/// <summary>
/// Mirrors a server inbox into the notification center and sends read, state and delete changes
/// back to the server.
/// </summary>
public interface IBrinoRexRemoteNotificationBridge
{
    Task RefreshAsync(bool requestServerInboxSync = true, bool runSyncAfterServerInbox = true, CancellationToken cancellationToken = default);

    Task LoadLocalAsync(CancellationToken cancellationToken = default);

    Task SetReadStateAsync(BrinoRexNotificationItem notification, bool isRead, CancellationToken cancellationToken = default);

    Task SetStateAsync(BrinoRexNotificationItem notification, string state, CancellationToken cancellationToken = default);

    Task DeleteAsync(BrinoRexNotificationItem notification, CancellationToken cancellationToken = default);
}
