/*
 * Carries one app's device-authorization policy as returned by the DataServer policy endpoints,
 * for both read and update.
 */
namespace BrinoRex.Admin.DeviceAuthorization;

public sealed record DeviceAuthorizationPolicyDto(
    string AppKey,
    string EntitlementScope,
    string DisplayName,
    bool Enabled,
    string PolicyMode,
    int MaxActiveDevices,
    bool CountWebDevices,
    bool AllowUserDeactivate,
    bool AllowCurrentDeviceDeactivate,
    int LeaseDurationDays,
    int HeartbeatIntervalHours,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
