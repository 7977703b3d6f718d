/*
 * Runs an admin page for per-app device authorization: it lists app policies, edits one policy per
 * app key and entitlement scope, and shows or revokes that scope's device bindings. Initialization
 * starts RefreshAsync to load the app list. Selecting an app loads its policy into the draft
 * fields, then loads its devices. Saving or revoking writes through the client, then reloads the
 * devices and the app list so the counts stay current. Any exception becomes the Error text
 * through ToFriendlyError, and every state change calls NotifyChanged so the view re-renders.
 */
using System.Threading;
using BrinoRex.Admin.DeviceAuthorization;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Services;

namespace BrinoRex.Admin.Pages.Admin;

[SxAgentObject(
    "Admin Device Authorization",
    Name = "adminDeviceAuthorization",
    Description = "Manage per-user per-app device authorization policies and bindings.")]
[SxAgentRoute("/admin/device-authorizations", DisplayName = "Device Authorization")]
public sealed class AdminDeviceAuthorizationsPageModel : SxPageModel
{
  /// <summary>
  /// Every read and write of policies and devices goes through this client.
  /// </summary>
  private readonly IAppDeviceAuthorizationAdminClient _client;
  /// <summary>
  /// Used only for success toasts. Failures go to Error instead.
  /// </summary>
  private readonly ISxToastService _toastService;

  public AdminDeviceAuthorizationsPageModel(
      IAppDeviceAuthorizationAdminClient client,
      ISxToastService toastService)
  {
    // Both dependencies are required up front, so the methods below never null-check them.
    _client = client ?? throw new ArgumentNullException(nameof(client));
    _toastService = toastService ?? throw new ArgumentNullException(nameof(toastService));
  }

  /// <summary>
  /// Starts true because initialization does not await the first load, so the first render already
  /// shows the loading state.
  /// </summary>
  public bool Loading { get; private set; } = true;

  /// <summary>
  /// Set only while LoadCurrentPolicyAndDevicesAsync runs. Device-only reloads leave it false.
  /// </summary>
  public bool LoadingDetail { get; private set; }

  public bool SavingPolicy { get; private set; }

  public bool Revoking { get; private set; }

  public string? Error { get; private set; }

  [SxAgentState(
      "Configured app device authorization policies",
      Name = "device-authorization-apps",
      Domain = "admin")]
  public IReadOnlyList<DeviceAuthorizationAppSummaryDto> Apps { get; private set; } =
      Array.Empty<DeviceAuthorizationAppSummaryDto>();

  /// <summary>
  /// The last policy the server returned for the selected key and scope. It is null until a load or
  /// save succeeds, and again after a failed load or ShowAppList.
  /// </summary>
  public DeviceAuthorizationPolicyDto? Policy { get; private set; }

  /// <summary>
  /// Follows Policy, not SelectedAppKey, so a key typed with SetSelectedAppKey does not count as
  /// selected until a load succeeds.
  /// </summary>
  public bool HasSelectedApp => Policy is not null;

  public string? AppSearchText { get; private set; }

  public string SelectedAppKey { get; private set; } = "";

  public string SelectedEntitlementScope { get; private set; } = "default";

  public string? UserFilter { get; private set; }

  public string? DisplayNameDraft { get; private set; }

  public bool EnabledDraft { get; private set; }

  /// <summary>
  /// Editing copies of the policy fields. ApplyPolicyDraft overwrites them from each policy the
  /// server returns.
  /// </summary>
  public int MaxActiveDevicesDraft { get; private set; } = 5;

  public bool CountWebDevicesDraft { get; private set; }

  public bool AllowUserDeactivateDraft { get; private set; } = true;

  public bool AllowCurrentDeviceDeactivateDraft { get; private set; } = true;

  public bool IncludeInactive { get; private set; } = true;

  [SxAgentState(
      "Device bindings under the current filter",
      Name = "device-authorization-devices",
      Domain = "admin")]
  public IReadOnlyList<DeviceAuthorizationDeviceDto> Devices { get; private set; } =
      Array.Empty<DeviceAuthorizationDeviceDto>();

  public int AppCount => AppRows.Count;

  /// <summary>
  /// Counts apps with at least one enabled scope, not enabled scopes.
  /// </summary>
  public int EnabledAppCount => AppRows.Count(app => app.AnyEnabled);

  public int TotalActiveDeviceCount => AppRows.Sum(app => app.ActiveDeviceCount);

  /// <summary>
  /// Counts only the currently loaded device list. The status match is case-sensitive.
  /// </summary>
  public int ActiveDeviceCount => Devices.Count(device =>
      device.Status == "Active" &&
      device.CountsTowardLimit);

  public int TotalDeviceCount => Devices.Count;

  /// <summary>
  /// Matches the friendly 401/403 texts ToFriendlyError gives, and the same substrings it tests
  /// in a raw message.
  /// </summary>
  public bool HasAuthorizationError =>
      Error is TokenRejectedError or AdminRoleMissingError ||
      Error?.Contains("401", StringComparison.OrdinalIgnoreCase) == true ||
      Error?.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) == true ||
      Error?.Contains("403", StringComparison.OrdinalIgnoreCase) == true ||
      Error?.Contains("Forbidden", StringComparison.OrdinalIgnoreCase) == true;

  /// <summary>
  /// Falls back to the raw key when the policy has no display name, or when no policy is loaded.
  /// </summary>
  public string SelectedAppTitle =>
      string.IsNullOrWhiteSpace(Policy?.DisplayName) ? SelectedAppKey : Policy!.DisplayName;

  /// <summary>
  /// AppRows is rebuilt from Apps on every access. Policies are grouped by key, ignoring case, and
  /// the "default" scope sorts first, then the other scopes alphabetically. For example, scopes
  /// "pro" and "Default" give "Default", then "pro", so "Default" becomes the primary scope. A
  /// group always has at least one policy, so policies[0] exists.
  /// </summary>
  public IReadOnlyList<DeviceAuthorizationAppListItemDto> AppRows => Apps
      .GroupBy(app => app.AppKey, StringComparer.OrdinalIgnoreCase)
      .Select(group =>
      {
        var policies = group
            .OrderByDescending(policy =>
                string.Equals(
                    policy.EntitlementScope,
                    "default",
                    StringComparison.OrdinalIgnoreCase))
            .ThenBy(policy => policy.EntitlementScope, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var primary = policies[0];
        // Takes the first non-blank display name in that same scope order, or null if every
        // scope's name is blank.
        var displayName = policies
            .Select(policy => policy.DisplayName)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return new DeviceAuthorizationAppListItemDto(
            primary.AppKey,
            displayName,
            policies.Count,
            policies.Count(policy => policy.Enabled),
            policies.Sum(policy => policy.ActiveDeviceCount),
            policies.Sum(policy => policy.TotalDeviceCount),
            policies.Count(policy => policy.CountWebDevices),
            policies.Any(policy => policy.Enabled),
            policies.Max(policy => policy.MaxActiveDevices),
            policies.Max(policy => policy.UpdatedAt),
            primary.EntitlementScope);
      })
      .OrderBy(app => app.AppKey, StringComparer.OrdinalIgnoreCase)
      .ToList();

  /// <summary>
  /// Same ordering as AppRows, so the scope tabs list "default" first.
  /// </summary>
  public IReadOnlyList<DeviceAuthorizationAppSummaryDto> SelectedAppPolicies =>
      string.IsNullOrWhiteSpace(SelectedAppKey)
          ? []
          : Apps
              .Where(app => string.Equals(app.AppKey, SelectedAppKey, StringComparison.OrdinalIgnoreCase))
              .OrderByDescending(policy =>
                  string.Equals(
                      policy.EntitlementScope,
                      "default",
                      StringComparison.OrdinalIgnoreCase))
              .ThenBy(policy => policy.EntitlementScope, StringComparer.OrdinalIgnoreCase)
              .ToList();

  public bool HasMultipleSelectedScopes => SelectedAppPolicies.Count > 1;

  public IReadOnlyList<DeviceAuthorizationAppListItemDto> FilteredAppRows
  {
    get
    {
      // Null or blank search text shows every app.
      if (string.IsNullOrWhiteSpace(AppSearchText))
      {
        return AppRows;
      }

      var search = AppSearchText.Trim();
      // An app matches if the search text appears in its key, its display name or any of its scope
      // names. For example, "pro" matches an app whose key lacks it but that has a "pro" scope.
      return AppRows
          .Where(app =>
              app.AppKey.Contains(search, StringComparison.OrdinalIgnoreCase) ||
              (app.DisplayName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
              SelectedAppPoliciesFor(app.AppKey).Any(policy =>
                  policy.EntitlementScope.Contains(search, StringComparison.OrdinalIgnoreCase)))
          .ToList();
    }
  }

  protected override ValueTask OnInitializeAsync(
      SxPresentationModelContext context,
      CancellationToken cancellationToken)
  {
    // The refresh is started but not awaited, so initialization finishes at once. RefreshAsync
    // reports its own failures through Error.
    _ = RefreshAsync();
    return ValueTask.CompletedTask;
  }

  [SxAgentAction(
      "Refresh device authorization app policies",
      Name = "refresh-device-authorization-apps",
      Domain = "admin",
      ReadOnly = true)]
  public async Task RefreshAsync()
  {
    Loading = true;
    Error = null;
    NotifyChanged();

    try
    {
      Apps = await _client.GetAppsAsync();
      // Reloads the detail view only when a policy is open, so its drafts and devices match the
      // new list.
      if (Policy is not null)
      {
        await LoadCurrentPolicyAndDevicesAsync();
      }
    }
    catch (Exception ex)
    {
      Error = ToFriendlyError(ex);
    }
    finally
    {
      Loading = false;
      NotifyChanged();
    }
  }

  [SxAgentAction(
      "Select an app key and entitlement scope for device authorization management",
      Name = "select-device-authorization-app",
      Domain = "admin")]
  public async Task SelectAppAsync(string appKey, string? entitlementScope = null)
  {
    // A blank key becomes "". LoadCurrentPolicyAndDevicesAsync then does nothing and leaves the
    // current state as it is.
    SelectedAppKey = string.IsNullOrWhiteSpace(appKey) ? "" : appKey.Trim();
    // Must run after the key is set, because the scope is chosen from that key's policies in Apps.
    SelectedEntitlementScope = ResolveScopeForApp(SelectedAppKey, entitlementScope);
    await LoadCurrentPolicyAndDevicesAsync();
  }

  public Task SelectAppAsync(DeviceAuthorizationAppListItemDto app)
  {
    return SelectAppAsync(app.AppKey, app.PrimaryEntitlementScope);
  }

  public Task SelectPolicyScopeAsync(DeviceAuthorizationAppSummaryDto policy)
  {
    return SelectAppAsync(policy.AppKey, policy.EntitlementScope);
  }

  [SxAgentAction(
      "Return to the device authorization app key list",
      Name = "show-device-authorization-app-list",
      Domain = "admin",
      ReadOnly = true)]
  public void ShowAppList()
  {
    Policy = null;
    Devices = Array.Empty<DeviceAuthorizationDeviceDto>();
    SelectedAppKey = "";
    SelectedEntitlementScope = "default";
    UserFilter = null;
    Error = null;
    NotifyChanged();
  }

  [SxAgentAction(
      "Update the selected app's device authorization policy",
      Name = "update-device-authorization-policy",
      Domain = "admin",
      Risk = BrinoRexToolRiskLevel.Medium)]
  public async Task SavePolicyAsync()
  {
    // Without a key there is no policy to write, so the call returns without any error.
    if (string.IsNullOrWhiteSpace(SelectedAppKey))
    {
      return;
    }

    SavingPolicy = true;
    Error = null;
    NotifyChanged();

    try
    {
      // The server's response replaces Policy, so the drafts are refreshed from the saved values
      // rather than from what was typed. The limit is clamped again here, so 0 is sent as 1 and
      // 250 as 100.
      Policy = await _client.UpdatePolicyAsync(SelectedAppKey, new DevicePolicyUpdateDto
      {
        EntitlementScope = SelectedEntitlementScope,
        DisplayName = DisplayNameDraft,
        Enabled = EnabledDraft,
        MaxActiveDevices = Math.Clamp(MaxActiveDevicesDraft, 1, 100),
        CountWebDevices = CountWebDevicesDraft,
        AllowUserDeactivate = AllowUserDeactivateDraft,
        AllowCurrentDeviceDeactivate = AllowCurrentDeviceDeactivateDraft
      });

      ApplyPolicyDraft(Policy);
      // Device reload failures are caught inside LoadDevicesAsync, so the toast still follows a
      // successful save.
      await LoadDevicesAsync();
      await RefreshAppsPreservingSelectionAsync();
      _toastService.Notify("Device authorization policy updated.", "Device Authorization");
    }
    catch (Exception ex)
    {
      Error = ToFriendlyError(ex);
    }
    finally
    {
      SavingPolicy = false;
      NotifyChanged();
    }
  }

  [SxAgentAction(
      "Revoke a device binding by id",
      Name = "revoke-device-authorization",
      Domain = "admin",
      Risk = BrinoRexToolRiskLevel.High)]
  public async Task RevokeDeviceAsync(string deviceId, string? reason = null)
  {
    // A blank id is ignored without calling the server.
    if (string.IsNullOrWhiteSpace(deviceId))
    {
      return;
    }

    Revoking = true;
    Error = null;
    NotifyChanged();

    try
    {
      await _client.RevokeDeviceAsync(deviceId, reason);
      await LoadDevicesAsync();
      // Refreshes the app list so the per-app active and total device counts reflect the revoked
      // binding.
      await RefreshAppsPreservingSelectionAsync();
      _toastService.Notify("Device revoked.", "Device Authorization", ToastAppearance.Success);
    }
    catch (Exception ex)
    {
      Error = ToFriendlyError(ex);
    }
    finally
    {
      Revoking = false;
      NotifyChanged();
    }
  }

  public Task HandleLoadSelectionAsync()
  {
    // Reloads whatever key and scope were typed into the setters. A blank key does nothing.
    return string.IsNullOrWhiteSpace(SelectedAppKey)
        ? Task.CompletedTask
        : SelectAppAsync(SelectedAppKey, SelectedEntitlementScope);
  }

  public Task HandleRefreshDevicesAsync()
  {
    return LoadDevicesAsync();
  }

  public Task HandleRevokeDeviceAsync(DeviceAuthorizationDeviceDto device)
  {
    return RevokeDeviceAsync(device.Id, "Revoked from the admin console.");
  }

  public void SetAppSearchText(string? value)
  {
    AppSearchText = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    NotifyChanged();
  }

  public void SetSelectedAppKey(string? value)
  {
    SelectedAppKey = string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    NotifyChanged();
  }

  public void SetSelectedEntitlementScope(string? value)
  {
    SelectedEntitlementScope = string.IsNullOrWhiteSpace(value)
        ? "default"
        : value.Trim();
    NotifyChanged();
  }

  public void SetUserFilter(string? value)
  {
    UserFilter = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    NotifyChanged();
  }

  public void SetDisplayNameDraft(string? value)
  {
    DisplayNameDraft = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    NotifyChanged();
  }

  public void SetEnabledDraft(bool value)
  {
    EnabledDraft = value;
    NotifyChanged();
  }

  public void SetMaxActiveDevicesDraft(int? value)
  {
    // A cleared numeric input (null) becomes 1, the lowest allowed limit.
    MaxActiveDevicesDraft = Math.Clamp(value ?? 1, 1, 100);
    NotifyChanged();
  }

  public void SetMaxActiveDevicesDraft(int value)
  {
    MaxActiveDevicesDraft = Math.Clamp(value, 1, 100);
    NotifyChanged();
  }

  public void SetCountWebDevicesDraft(bool value)
  {
    CountWebDevicesDraft = value;
    NotifyChanged();
  }

  public void SetAllowUserDeactivateDraft(bool value)
  {
    AllowUserDeactivateDraft = value;
    NotifyChanged();
  }

  public void SetAllowCurrentDeviceDeactivateDraft(bool value)
  {
    AllowCurrentDeviceDeactivateDraft = value;
    NotifyChanged();
  }

  public async Task SetIncludeInactiveAsync(bool value)
  {
    IncludeInactive = value;
    NotifyChanged();
    // The device list is reloaded at once with the new filter. A blank key clears the list
    // instead.
    await LoadDevicesAsync();
  }

  /// <summary>
  /// Loads the policy, then its devices. ApplyPolicyDraft replaces SelectedAppKey and
  /// SelectedEntitlementScope with the server's values, so their casing follows the stored policy.
  /// </summary>
  private async Task LoadCurrentPolicyAndDevicesAsync()
  {
    if (string.IsNullOrWhiteSpace(SelectedAppKey))
    {
      return;
    }

    LoadingDetail = true;
    Error = null;
    NotifyChanged();

    try
    {
      Policy = await _client.GetPolicyAsync(SelectedAppKey, SelectedEntitlementScope);
      ApplyPolicyDraft(Policy);
      await LoadDevicesAsync();
    }
    catch (Exception ex)
    {
      // The previous app's policy and devices are not shown, or saved, under the new key.
      Policy = null;
      Devices = Array.Empty<DeviceAuthorizationDeviceDto>();
      Error = ToFriendlyError(ex);
    }
    finally
    {
      LoadingDetail = false;
      NotifyChanged();
    }
  }

  /// <summary>
  /// Does not toggle any loading flag. A successful load clears Error, which can hide an earlier
  /// error from the same operation.
  /// </summary>
  private async Task LoadDevicesAsync()
  {
    if (string.IsNullOrWhiteSpace(SelectedAppKey))
    {
      Devices = Array.Empty<DeviceAuthorizationDeviceDto>();
      NotifyChanged();
      return;
    }

    try
    {
      Devices = await _client.GetDevicesAsync(
          UserFilter,
          SelectedAppKey,
          SelectedEntitlementScope,
          IncludeInactive);
      Error = null;
    }
    catch (Exception ex)
    {
      Error = ToFriendlyError(ex);
    }
    finally
    {
      NotifyChanged();
    }
  }

  private void ApplyPolicyDraft(DeviceAuthorizationPolicyDto policy)
  {
    SelectedAppKey = policy.AppKey;
    SelectedEntitlementScope = policy.EntitlementScope;
    DisplayNameDraft = policy.DisplayName;
    EnabledDraft = policy.Enabled;
    MaxActiveDevicesDraft = policy.MaxActiveDevices;
    CountWebDevicesDraft = policy.CountWebDevices;
    AllowUserDeactivateDraft = policy.AllowUserDeactivate;
    AllowCurrentDeviceDeactivateDraft = policy.AllowCurrentDeviceDeactivate;
  }

  private IReadOnlyList<DeviceAuthorizationAppSummaryDto> SelectedAppPoliciesFor(string appKey)
  {
    return Apps
        .Where(app => string.Equals(app.AppKey, appKey, StringComparison.OrdinalIgnoreCase))
        .ToList();
  }

  /// <summary>
  /// An explicit scope wins after trimming. Otherwise the app's "default" scope is used in its
  /// stored casing (such as "Default"), then the app's first scope in Apps order, then the literal
  /// "default" when the key has no policies.
  /// </summary>
  private string ResolveScopeForApp(string appKey, string? requestedScope)
  {
    if (!string.IsNullOrWhiteSpace(requestedScope))
    {
      return requestedScope.Trim();
    }

    var policies = SelectedAppPoliciesFor(appKey);
    return policies
               .FirstOrDefault(policy => string.Equals(
                   policy.EntitlementScope,
                   "default",
                   StringComparison.OrdinalIgnoreCase))
               ?.EntitlementScope
           ?? policies.FirstOrDefault()?.EntitlementScope
           ?? "default";
  }

  /// <summary>
  /// Replaces only Apps. Loading, Error, Policy and the drafts stay untouched, so the open policy
  /// and its devices remain on screen.
  /// </summary>
  private async Task RefreshAppsPreservingSelectionAsync()
  {
    try
    {
      Apps = await _client.GetAppsAsync();
    }
    catch
    {
      // The main save/revoke operation already completed. Keep the existing list on refresh errors.
    }
  }

  /// <summary>
  /// HasAuthorizationError compares Error against these exact texts, so any edit here applies to
  /// both places.
  /// </summary>
  private const string TokenRejectedError =
      "DataServer rejected the current admin token. In local development, use Demo Admin or sign in with a Keycloak user that has the admin role.";

  private const string AdminRoleMissingError =
      "The current user is signed in but does not have the DataServer admin role.";

  private static string ToFriendlyError(Exception ex)
  {
    var message = ex.Message;
    // Raw messages are checked for 401-style substrings before 403-style ones. A message
    // containing both maps to the token text. For example, "Response status code 403 (Forbidden)"
    // maps to the missing-role text. Any other message is shown unchanged.
    if (message.Contains("401", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
    {
      return TokenRejectedError;
    }

    if (message.Contains("403", StringComparison.OrdinalIgnoreCase) ||
        message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
    {
      return AdminRoleMissingError;
    }

    return message;
  }
}
