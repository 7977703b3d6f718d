/*
 * Request body for revoking a device, carrying only an optional reason.
 */
namespace BrinoRex.Admin.DeviceAuthorization;

public sealed class DeviceRevokeRequestDto
{
    public string? Reason { get; set; }
}
