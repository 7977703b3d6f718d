/*
 * Admin-side contract for device authorization: listing apps, reading and updating an app's
 * policy, listing devices, and revoking a device. The optional filters default to null, device
 * listings include inactive devices unless told otherwise, and a revoke may return null.
 */
namespace BrinoRex.Admin.DeviceAuthorization;

public interface IAppDeviceAuthorizationAdminClient
{
    Task<IReadOnlyList<DeviceAuthorizationAppSummaryDto>> GetAppsAsync(
        CancellationToken cancellationToken = default);

    Task<DeviceAuthorizationPolicyDto> GetPolicyAsync(
        string appKey,
        string? entitlementScope = null,
        CancellationToken cancellationToken = default);

    Task<DeviceAuthorizationPolicyDto> UpdatePolicyAsync(
        string appKey,
        DevicePolicyUpdateDto request,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DeviceAuthorizationDeviceDto>> GetDevicesAsync(
        string? userId = null,
        string? appKey = null,
        string? entitlementScope = null,
        bool includeInactive = true,
        CancellationToken cancellationToken = default);

    Task<DeviceAuthorizationDeviceDto?> RevokeDeviceAsync(
        string deviceId,
        string? reason = null,
        CancellationToken cancellationToken = default);
}
