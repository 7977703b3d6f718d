/*
 * Holds the session's notifications in an in-memory list and lets callers publish them, flag them
 * read or unread, change their status and delete them. PublishAsync either adds a new item at the
 * front of the list or, when the request's deduplication key matches a stored item, overwrites
 * that item's fields in place. The mark, status and delete methods find an item by Id and do
 * nothing when no item matches. Each change that finds its item raises Changed afterwards. Readers
 * get a copied list from Notifications, so they can enumerate it while the center keeps changing.
 */
namespace BrinoRex.Core.Notifications;

public enum BrinoRexNotificationKind { Notification, Reminder, Message, Alert }

public enum BrinoRexNotificationSeverity { Information, Success, Warning, Critical }

public enum BrinoRexNotificationAttention { Passive, Normal, Prominent }

public enum BrinoRexNotificationOrigin { Local, Server }

public enum BrinoRexNotificationAudience { HostAndApplications, Applications }

/// <summary>
/// Active is the default (0) value of a new item's Status; the other three values are set only
/// through Complete, Dismiss and Archive on the center.
/// </summary>
public enum BrinoRexNotificationStatus { Active, Completed, Dismissed, Archived }

/// <summary>What to publish; a request with the deduplication key of an existing item updates it.</summary>
public sealed class BrinoRexNotificationRequest
{
    public string? DeduplicationKey { get; init; }
    public string Source { get; init; } = "";
    public string Title { get; init; } = "";
    public string Message { get; init; } = "";
    public BrinoRexNotificationKind Kind { get; init; }
    public BrinoRexNotificationSeverity Severity { get; init; }
    /// <summary>
    /// The other enum properties default to their first member, but Attention starts at Normal, so
    /// a request that never sets it is published as Normal rather than Passive.
    /// </summary>
    public BrinoRexNotificationAttention Attention { get; init; } = BrinoRexNotificationAttention.Normal;
    public BrinoRexNotificationOrigin Origin { get; init; }
    public BrinoRexNotificationAudience Audience { get; init; }
    public bool IsSyncable { get; init; }
    public string? Channel { get; init; }
    public string? NavigateTo { get; init; }
    public DateTimeOffset? DueAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

public sealed class BrinoRexNotificationItem
{
    /// <summary>
    /// Id and CreatedAt are set once, when the item is built; a republish under the same
    /// deduplication key keeps both, so an updated item keeps its original creation time.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string? DeduplicationKey { get; set; }
    public string Source { get; set; } = "";
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public BrinoRexNotificationKind Kind { get; set; }
    public BrinoRexNotificationSeverity Severity { get; set; }
    public BrinoRexNotificationAttention Attention { get; set; }
    public BrinoRexNotificationOrigin Origin { get; set; }
    public BrinoRexNotificationAudience Audience { get; set; }
    public bool IsSyncable { get; set; }
    public string? Channel { get; set; }
    public string? NavigateTo { get; set; }
    public DateTimeOffset? DueAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// PublishAsync never touches IsRead or Status, so republishing a read or dismissed item under
    /// the same key leaves it read or dismissed.
    /// </summary>
    public bool IsRead { get; set; }
    public BrinoRexNotificationStatus Status { get; set; }
}

/// <summary>The notifications of this app session; <see cref="Changed"/> fires after every change.</summary>
public interface IBrinoRexNotificationCenter
{
    event Action? Changed;

    IReadOnlyList<BrinoRexNotificationItem> Notifications { get; }

    Task<BrinoRexNotificationItem> PublishAsync(BrinoRexNotificationRequest request, CancellationToken cancellationToken = default);

    void MarkRead(Guid id);
    void MarkUnread(Guid id);
    void Complete(Guid id);
    void Dismiss(Guid id);
    void Archive(Guid id);
    void Delete(Guid id);
}

/// <summary>
/// Keeps notifications in memory, newest first. Completing, dismissing or archiving an item also
/// marks it read.
/// </summary>
public sealed class BrinoRexNotificationCenter : IBrinoRexNotificationCenter
{
    private readonly List<BrinoRexNotificationItem> _items = [];

    public event Action? Changed;

    /// <summary>
    /// Each call returns a fresh copy of the list, but the items are the same objects, so edits
    /// made to them are seen by the center.
    /// </summary>
    public IReadOnlyList<BrinoRexNotificationItem> Notifications => _items.ToList();

    public Task<BrinoRexNotificationItem> PublishAsync(BrinoRexNotificationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null key never deduplicates, so each such request adds a new item. With a key, the
        // first match wins: publishing key "sync" twice leaves one item with the second request's
        // fields, and that item stays where it was instead of moving to the front.
        var item = request.DeduplicationKey is null ? null : _items.FirstOrDefault(existing => existing.DeduplicationKey == request.DeduplicationKey);
        if (item is null)
        {
            item = new BrinoRexNotificationItem { DeduplicationKey = request.DeduplicationKey };
            // Inserting at index 0 keeps the list newest first.
            _items.Insert(0, item);
        }

        item.Source = request.Source;
        item.Title = request.Title;
        item.Message = request.Message;
        item.Kind = request.Kind;
        item.Severity = request.Severity;
        item.Attention = request.Attention;
        item.Origin = request.Origin;
        item.Audience = request.Audience;
        item.IsSyncable = request.IsSyncable;
        item.Channel = request.Channel;
        item.NavigateTo = request.NavigateTo;
        item.DueAt = request.DueAt;
        item.ExpiresAt = request.ExpiresAt;
        Changed?.Invoke();
        // All the work is synchronous: the token is never read, and the returned task has already
        // completed.
        return Task.FromResult(item);
    }

    public void MarkRead(Guid id) => Update(id, item => item.IsRead = true);
    public void MarkUnread(Guid id) => Update(id, item => item.IsRead = false);
    public void Complete(Guid id) => SetStatus(id, BrinoRexNotificationStatus.Completed);
    public void Dismiss(Guid id) => SetStatus(id, BrinoRexNotificationStatus.Dismissed);
    public void Archive(Guid id) => SetStatus(id, BrinoRexNotificationStatus.Archived);

    public void Delete(Guid id)
    {
        // RemoveAll returns the number of items removed, so Changed fires only when some item had
        // this id.
        if (_items.RemoveAll(item => item.Id == id) > 0)
        {
            Changed?.Invoke();
        }
    }

    private void SetStatus(Guid id, BrinoRexNotificationStatus status) => Update(id, item =>
    {
        item.Status = status;
        item.IsRead = true;
    });

    /// <summary>
    /// The read and status methods all go through here, so an unknown id is ignored without raising
    /// Changed.
    /// </summary>
    private void Update(Guid id, Action<BrinoRexNotificationItem> change)
    {
        if (_items.FirstOrDefault(item => item.Id == id) is { } item)
        {
            change(item);
            Changed?.Invoke();
        }
    }
}
