/*
 * Immutable record for one user's device under an app, giving its status, timestamps and lease
 * expiry, and flags for counting toward the limit and deactivation.
 */
namespace BrinoRex.Admin.DeviceAuthorization;

public sealed record DeviceAuthorizationDeviceDto(
    string Id,
    string UserId,
    string AppKey,
    string EntitlementScope,
    string DisplayName,
    string Platform,
    string ClientKind,
    string OsVersion,
    string AppVersion,
    string Channel,
    string Status,
    bool CountsTowardLimit,
    bool IsCurrent,
    bool CanDeactivate,
    DateTimeOffset FirstActivatedUtc,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset? DisabledUtc,
    string DisabledReason,
    DateTimeOffset LeaseExpiresUtc);
