// Stand-in for the data server's device-authorization admin API (/dataserver/m/device-authorizations/admin/*):
// app policies per entitlement scope and the devices activated under them, held in memory. Callers
// must be signed in with the admin role.
using BrinoRex.Admin.DeviceAuthorization;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.StandIn;

public sealed class DeviceAuthorizationState
{
    private readonly object _gate = new();
    private readonly List<DeviceAuthorizationPolicyDto> _policies = [];
    private readonly List<DeviceAuthorizationDeviceDto> _devices = [];

    public DeviceAuthorizationState()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var (app, scope, name, max) in new[] { ("workdesk", "standard", "Workdesk", 2), ("workdesk", "premium", "Workdesk Premium", 5), ("helpdesk", "standard", "Helpdesk", 1) })
        {
            _policies.Add(new DeviceAuthorizationPolicyDto(app, scope, name, true, "limit", max, false, true, false, 30, 24, now.AddDays(-60), now.AddDays(-2)));
        }

        Device("dev-1", DemoUsers.Alice.UserId, "workdesk", "standard", "Alice's laptop", "windows", "desktop", now.AddDays(-20));
        Device("dev-2", DemoUsers.Alice.UserId, "workdesk", "standard", "Alice's phone", "ios", "mobile", now.AddDays(-5));
        Device("dev-3", DemoUsers.Bob.UserId, "workdesk", "premium", "Bob's workstation", "linux", "desktop", now.AddDays(-40));
        Device("dev-4", DemoUsers.Bob.UserId, "helpdesk", "standard", "Bob's tablet", "android", "mobile", now.AddDays(-3));
        _devices[^1] = _devices[^1] with { Status = "Revoked", CountsTowardLimit = false, DisabledUtc = now.AddDays(-1), DisabledReason = "Lost device" };
    }

    private void Device(string id, string user, string app, string scope, string name, string platform, string kind, DateTimeOffset activated)
        => _devices.Add(new DeviceAuthorizationDeviceDto(id, user, app, scope, name, platform, kind, "", "1.0.0", "stable", "Active", true, false, true,
            activated, DateTimeOffset.UtcNow.AddHours(-2), null, "", DateTimeOffset.UtcNow.AddDays(30)));

    private DeviceAuthorizationPolicyDto? Policy(string appKey, string? scope)
        => _policies.FirstOrDefault(p => p.AppKey == appKey && (string.IsNullOrWhiteSpace(scope) || p.EntitlementScope == scope));

    public void Map(RouteGroupBuilder api)
    {
        api.AddEndpointFilter(async (context, next) =>
            DevToken.ReadCaller(context.HttpContext.Request) is not { } caller ? Results.Unauthorized()
            : !caller.Roles.Contains("admin") ? Results.StatusCode(StatusCodes.Status403Forbidden)
            : await next(context));

        api.MapGet("/apps", () => Locked(() => Results.Ok(_policies.Select(p =>
        {
            var devices = _devices.Where(d => d.AppKey == p.AppKey && d.EntitlementScope == p.EntitlementScope).ToList();
            return new DeviceAuthorizationAppSummaryDto(p.AppKey, p.EntitlementScope, p.DisplayName, p.Enabled, p.MaxActiveDevices, p.CountWebDevices,
                devices.Count(d => d.Status == "Active"), devices.Count, p.UpdatedAt);
        }).ToList())));
        api.MapGet("/apps/{appKey}/policy", (string appKey, string? entitlementScope) => Locked(() =>
            Policy(appKey, entitlementScope) is { } policy ? Results.Ok(policy) : Results.NotFound()));
        api.MapPut("/apps/{appKey}/policy", (string appKey, DevicePolicyUpdateDto update) => Locked(() =>
        {
            if (Policy(appKey, update.EntitlementScope) is not { } policy) return Results.NotFound();
            if (update.MaxActiveDevices is < 0) return Results.BadRequest(new { error = "The device limit cannot be negative." });
            var updated = policy with
            {
                DisplayName = update.DisplayName ?? policy.DisplayName,
                Enabled = update.Enabled ?? policy.Enabled,
                MaxActiveDevices = update.MaxActiveDevices ?? policy.MaxActiveDevices,
                CountWebDevices = update.CountWebDevices ?? policy.CountWebDevices,
                AllowUserDeactivate = update.AllowUserDeactivate ?? policy.AllowUserDeactivate,
                AllowCurrentDeviceDeactivate = update.AllowCurrentDeviceDeactivate ?? policy.AllowCurrentDeviceDeactivate,
                LeaseDurationDays = update.LeaseDurationDays ?? policy.LeaseDurationDays,
                HeartbeatIntervalHours = update.HeartbeatIntervalHours ?? policy.HeartbeatIntervalHours,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            _policies[_policies.IndexOf(policy)] = updated;
            return Results.Ok(updated);
        }));
        api.MapGet("/devices", (string? userId, string? appKey, string? entitlementScope, bool? includeInactive) => Locked(() => Results.Ok(_devices
            .Where(d => string.IsNullOrWhiteSpace(userId) || d.UserId == userId)
            .Where(d => string.IsNullOrWhiteSpace(appKey) || d.AppKey == appKey)
            .Where(d => string.IsNullOrWhiteSpace(entitlementScope) || d.EntitlementScope == entitlementScope)
            .Where(d => includeInactive != false || d.Status == "Active")
            .OrderByDescending(d => d.LastSeenUtc)
            .ToList())));
        api.MapPost("/devices/{id}/revoke", (string id, DeviceRevokeRequestDto request) => Locked(() =>
        {
            var index = _devices.FindIndex(d => d.Id == id);
            if (index < 0) return Results.NotFound();
            _devices[index] = _devices[index] with
            {
                Status = "Revoked", CountsTowardLimit = false, CanDeactivate = false, DisabledUtc = DateTimeOffset.UtcNow, DisabledReason = request.Reason ?? ""
            };
            return Results.Ok(_devices[index]);
        }));
    }

    private IResult Locked(Func<IResult> action)
    {
        lock (_gate) return action();
    }
}
