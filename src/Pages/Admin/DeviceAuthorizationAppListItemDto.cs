using System;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// One row of the Device Authorization app list, keyed by <c>appKey</c>.
/// </summary>
public sealed record DeviceAuthorizationAppListItemDto(
    string AppKey,
    string DisplayName,
    int ScopeCount,
    int EnabledScopeCount,
    int ActiveDeviceCount,
    int TotalDeviceCount,
    int WebCountedScopeCount,
    bool AnyEnabled,
    int MaxActiveDevices,
    DateTimeOffset UpdatedAt,
    string PrimaryEntitlementScope);
