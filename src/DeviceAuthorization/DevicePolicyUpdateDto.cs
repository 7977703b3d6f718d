/*
 * Mutable policy-change payload whose every property is nullable, so any field can be left unset.
 */
namespace BrinoRex.Admin.DeviceAuthorization;

public sealed class DevicePolicyUpdateDto
{
    public string? EntitlementScope { get; set; }
    public string? DisplayName { get; set; }
    public bool? Enabled { get; set; }
    public int? MaxActiveDevices { get; set; }
    public bool? CountWebDevices { get; set; }
    public bool? AllowUserDeactivate { get; set; }
    public bool? AllowCurrentDeviceDeactivate { get; set; }
    /// <summary>
    /// Durations are plain integers in the units their names state, and no range is checked here.
    /// </summary>
    public int? LeaseDurationDays { get; set; }
    public int? HeartbeatIntervalHours { get; set; }
}
