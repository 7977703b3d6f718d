/*
 * Immutable per-app summary that pairs device-limit settings with the app's active and total
 * device counts.
 */
namespace BrinoRex.Admin.DeviceAuthorization;

public sealed record DeviceAuthorizationAppSummaryDto(
    string AppKey,
    string EntitlementScope,
    string DisplayName,
    bool Enabled,
    int MaxActiveDevices,
    bool CountWebDevices,
    int ActiveDeviceCount,
    int TotalDeviceCount,
    DateTimeOffset UpdatedAt);
