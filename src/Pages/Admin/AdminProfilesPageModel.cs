/*
 * Backs the admin page for shared profiles, with listing, search, create, edit and delete offered
 * both to the UI and, through the agent attributes, to agent callers. Setup subscribes to the
 * service's change event and starts a background load. Every create, save and delete ends by
 * reloading the full list, so Profiles is replaced rather than edited in place. Agent actions fill
 * the same New*, Edit* and Deleting* state the dialogs use, then run the shared CRUD methods.
 * State changes are followed by NotifyChanged, and the setters skip values that change nothing.
 */
namespace BrinoRex.Admin.Pages.Admin;

using Microsoft.JSInterop;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;

[SxAgentObject("Admin Profiles", Name = "adminProfiles", Description = "Live admin shared-profile management page object.")]
[SxAgentRoute("/admin/profiles", DisplayName = "Profiles")]
public sealed class AdminProfilesPageModel : SxPageModel
{
    private readonly ISharedProfileAdminService _adminService;

    [SxAgentState("SharedProfile service connection status (Connected / Disconnected)", Name = "profile-server-status", Domain = "admin")]
    public string ServerStatus { get; private set; } = "Connected";
    /// <summary>
    /// Replaced as a whole by each load, and set to an empty list when a load fails.
    /// </summary>
    public List<SharedProfile> Profiles { get; private set; } = new();
    /// <summary>
    /// Starts true so the page shows loading before the first load finishes; ListProfilesAsync uses
    /// this to tell "not loaded yet" from "loaded but empty".
    /// </summary>
    public bool Loading { get; private set; } = true;
    public string SearchText { get; private set; } = "";
    public string NewUserId { get; private set; } = "";
    public string NewDisplayName { get; private set; } = "";
    public string NewAvatarUrl { get; private set; } = "";
    public string NewPreferredLanguage { get; private set; } = "en-US";
    public string NewThemePreference { get; private set; } = "system";
    public string EditDisplayName { get; private set; } = "";
    public string EditAvatarUrl { get; private set; } = "";
    public string EditPreferredLanguage { get; private set; } = "en-US";
    public string EditThemePreference { get; private set; } = "system";
    public string EditTimezone { get; private set; } = "UTC";

    public AdminProfilesPageModel(ISharedProfileAdminService adminService)
    {
        _adminService = adminService ?? throw new ArgumentNullException(nameof(adminService));
    }

    [SxAgentState("Total number of loaded profiles", Name = "profile-count", Domain = "admin")]
    public int ProfileCount => Profiles.Count;
    public bool CreateDialogOpen { get; private set; }
    public bool EditDialogOpen { get; private set; }
    public SharedProfile? EditingProfile { get; private set; }
    public bool DeleteDialogOpen { get; private set; }
    public SharedProfile? DeletingProfile { get; private set; }

    /// <summary>
    /// A blank search returns the same Profiles instance; otherwise a new list keeps profiles whose
    /// UserId or DisplayName contains the text ignoring case, so "ann" matches "Joanna", and a null
    /// field counts as no match.
    /// </summary>
    public List<SharedProfile> FilteredProfiles => string.IsNullOrWhiteSpace(SearchText)
        ? Profiles
        : Profiles.Where(p => (p.UserId?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)
            || (p.DisplayName?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();

    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // 订阅 profile 列表变更：实时刷新
        _adminService.ProfilesChanged += OnProfilesChanged;
        // The handler is removed on dispose, so a disposed page no longer starts reloads when the
        // service raises the event.
        OnDispose(() => _adminService.ProfilesChanged -= OnProfilesChanged);

        // Not awaited, so initialization returns at once; the load calls NotifyChanged itself when
        // it starts and ends.
        _ = LoadProfilesAsync();
        return ValueTask.CompletedTask;
    }

    private void OnProfilesChanged()
    {
        // Each event starts its own load; if loads overlap, the one finishing last sets Profiles.
        _ = LoadProfilesAsync();
    }

    // ===== Agent 动作 =====

    /// <summary>加载（刷新）完整 profile 列表</summary>
    [SxAgentAction("Load (refresh) the full profile list", Name = "refresh-profiles", Domain = "admin", ReadOnly = true)]
    public async Task LoadProfilesAsync()
    {
        Loading = true;
        NotifyChanged();
        // Any error from the service is caught here, so callers of this method, including the
        // agent action, never see an exception; they see Disconnected and an empty list.
        try
        {
            Profiles = await _adminService.GetAllProfilesAsync();
            ServerStatus = "Connected";
        }
        catch
        {
            ServerStatus = "Disconnected";
            Profiles = new();
        }
        Loading = false;
        NotifyChanged();
    }

    public Task RefreshProfiles() => LoadProfilesAsync();

    /// <summary>总览 profile（userId + 显示名 + 语言）</summary>
    [SxAgentAction("List all profiles (userId + display name + language)", Name = "list-profiles", Domain = "admin", ReadOnly = true)]
    public async Task<IReadOnlyList<ProfileSummary>> ListProfilesAsync()
    {
        // Awaits a load only when nothing is loaded and Loading is still set, e.g. when the
        // initial background load is still running; a finished load that returned zero profiles is
        // not repeated.
        if (Profiles.Count == 0 && Loading) await LoadProfilesAsync();
        return Profiles.Select(p => new ProfileSummary(p.UserId, p.DisplayName ?? "", p.PreferredLanguage ?? "")).ToList();
    }

    public sealed record ProfileSummary(string UserId, string DisplayName, string PreferredLanguage);

    // ===== setters（跳过无变更 set）=====

    public void SetSearchText(string? value) { var v = value ?? ""; if (string.Equals(SearchText, v, StringComparison.Ordinal)) return; SearchText = v; NotifyChanged(); }
    /// <summary>
    /// Each string setter turns null into an empty string and returns without NotifyChanged when
    /// the value is ordinally equal to the current one.
    /// </summary>
    public void SetNewUserId(string? value) { var v = value ?? ""; if (string.Equals(NewUserId, v, StringComparison.Ordinal)) return; NewUserId = v; NotifyChanged(); }
    public void SetNewDisplayName(string? value) { var v = value ?? ""; if (string.Equals(NewDisplayName, v, StringComparison.Ordinal)) return; NewDisplayName = v; NotifyChanged(); }
    public void SetNewAvatarUrl(string? value) { var v = value ?? ""; if (string.Equals(NewAvatarUrl, v, StringComparison.Ordinal)) return; NewAvatarUrl = v; NotifyChanged(); }
    public void SetNewPreferredLanguage(string? value) { var v = value ?? ""; if (string.Equals(NewPreferredLanguage, v, StringComparison.Ordinal)) return; NewPreferredLanguage = v; NotifyChanged(); }
    public void SetNewThemePreference(string? value) { var v = value ?? ""; if (string.Equals(NewThemePreference, v, StringComparison.Ordinal)) return; NewThemePreference = v; NotifyChanged(); }
    public void SetEditDisplayName(string? value) { var v = value ?? ""; if (string.Equals(EditDisplayName, v, StringComparison.Ordinal)) return; EditDisplayName = v; NotifyChanged(); }
    public void SetEditAvatarUrl(string? value) { var v = value ?? ""; if (string.Equals(EditAvatarUrl, v, StringComparison.Ordinal)) return; EditAvatarUrl = v; NotifyChanged(); }
    public void SetEditPreferredLanguage(string? value) { var v = value ?? ""; if (string.Equals(EditPreferredLanguage, v, StringComparison.Ordinal)) return; EditPreferredLanguage = v; NotifyChanged(); }
    public void SetEditThemePreference(string? value) { var v = value ?? ""; if (string.Equals(EditThemePreference, v, StringComparison.Ordinal)) return; EditThemePreference = v; NotifyChanged(); }
    public void SetEditTimezone(string? value) { var v = value ?? ""; if (string.Equals(EditTimezone, v, StringComparison.Ordinal)) return; EditTimezone = v; NotifyChanged(); }
    /// <summary>
    /// The dialog flags follow the same rule: setting the current value does nothing.
    /// </summary>
    public void SetCreateDialogOpen(bool open) { if (CreateDialogOpen == open) return; CreateDialogOpen = open; NotifyChanged(); }
    public void SetEditDialogOpen(bool open) { if (EditDialogOpen == open) return; EditDialogOpen = open; NotifyChanged(); }
    public void SetDeleteDialogOpen(bool open) { if (DeleteDialogOpen == open) return; DeleteDialogOpen = open; NotifyChanged(); }

    /// <summary>打开新建弹窗</summary>
    public void OpenCreateDialog() => SetCreateDialogOpen(true);

    /// <summary>打开编辑弹窗（预填 Edit* 字段）</summary>
    public void EditProfile(SharedProfile profile)
    {
        // Missing profile values fall back to the same defaults as the field initializers, so the
        // edit form never starts from null.
        EditingProfile = profile;
        EditDisplayName = profile.DisplayName ?? "";
        EditAvatarUrl = profile.AvatarUrl ?? "";
        EditPreferredLanguage = profile.PreferredLanguage ?? "en-US";
        EditThemePreference = profile.ThemePreference ?? "system";
        EditTimezone = profile.Timezone ?? "UTC";
        EditDialogOpen = true;
        NotifyChanged();
    }

    /// <summary>打开删除确认弹窗</summary>
    public void ConfirmDelete(SharedProfile profile)
    {
        // Only records the target and opens the dialog; nothing is deleted until DeleteProfile
        // runs.
        DeletingProfile = profile;
        DeleteDialogOpen = true;
        NotifyChanged();
    }

    /// <summary>按 UserId 创建 profile（Agent 动作）</summary>
    [SxAgentAction("Create a profile (userId required, the rest optional)", Name = "create-profile", Domain = "admin", Risk = AI.Abstractions.BrinoRexToolRiskLevel.Normal)]
    public async Task<bool> CreateProfileAsync(string userId, string? displayName = null, string? preferredLanguage = null, string? themePreference = null)
    {
        // A blank userId is rejected before any page state changes.
        if (string.IsNullOrWhiteSpace(userId)) return false;
        NewUserId = userId;
        NewDisplayName = displayName ?? "";
        // Blank language or theme fall back to "en-US" and "system"; NewAvatarUrl is not set here,
        // so whatever it already holds goes into the new profile.
        NewPreferredLanguage = string.IsNullOrWhiteSpace(preferredLanguage) ? "en-US" : preferredLanguage;
        NewThemePreference = string.IsNullOrWhiteSpace(themePreference) ? "system" : themePreference;
        // 复用既有创建逻辑（UI 提交流程）
        await CreateProfile();
        // True only means the userId passed the check; a failing service call surfaces as an
        // exception from CreateProfile instead.
        return true;
    }

    /// <summary>按 UserId 更新 profile（显示名 / 语言 / 主题）</summary>
    [SxAgentAction("Update a profile by userId (display name / language / theme)", Name = "update-profile", Domain = "admin", Risk = AI.Abstractions.BrinoRexToolRiskLevel.Normal)]
    public async Task<bool> UpdateProfileByIdAsync(string userId, string? displayName = null, string? preferredLanguage = null, string? themePreference = null)
    {
        if (string.IsNullOrWhiteSpace(userId)) return false;
        // The lookup is ordinal and case-sensitive and covers only the loaded list, so a profile
        // created elsewhere but not yet reloaded gives false.
        var target = Profiles.FirstOrDefault(p => string.Equals(p.UserId, userId, StringComparison.Ordinal));
        if (target is null) return false;
        EditProfile(target);
        // A null argument keeps the value prefilled by EditProfile, while an empty string clears
        // it; timezone and avatar always keep their current values.
        if (displayName != null) EditDisplayName = displayName;
        if (preferredLanguage != null) EditPreferredLanguage = preferredLanguage;
        if (themePreference != null) EditThemePreference = themePreference;
        await SaveEditingProfile();
        return true;
    }

    /// <summary>按 UserId 删除 profile（破坏性）</summary>
    [SxAgentAction("Delete a profile by userId (destructive, irreversible)", Name = "delete-profile", Domain = "admin", Risk = AI.Abstractions.BrinoRexToolRiskLevel.Destructive)]
    public async Task<bool> DeleteProfileByIdAsync(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return false;
        var target = Profiles.FirstOrDefault(p => string.Equals(p.UserId, userId, StringComparison.Ordinal));
        if (target is null) return false;
        // Sets the target directly without opening the confirmation dialog.
        DeletingProfile = target;
        await DeleteProfile();
        return true;
    }

    // ===== 既有 CRUD 流程 =====

    public async Task CreateProfile()
    {
        // With a blank NewUserId, no service call is made, but the dialog still closes, the fields
        // clear and the list reloads.
        if (!string.IsNullOrWhiteSpace(NewUserId))
        {
            var profile = new SharedProfile
            {
                UserId = NewUserId,
                DisplayName = NewDisplayName,
                AvatarUrl = NewAvatarUrl,
                PreferredLanguage = NewPreferredLanguage,
                ThemePreference = NewThemePreference,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            await _adminService.UpdateProfileAsync(NewUserId, profile);
        }
        // These resets come after the awaited service call, so if it throws, the dialog stays open
        // with the input intact; language and theme are not reset and carry over to the next
        // create.
        CreateDialogOpen = false;
        NewUserId = "";
        NewDisplayName = "";
        NewAvatarUrl = "";
        await LoadProfilesAsync();
    }

    public async Task SaveEditingProfile()
    {
        if (EditingProfile == null) return;
        // All five fields are sent, even unchanged ones, so the patch writes back the whole edit
        // form.
        var updates = new Dictionary<string, object?>
        {
            ["displayName"] = EditDisplayName,
            ["preferredLanguage"] = EditPreferredLanguage,
            ["themePreference"] = EditThemePreference,
            ["timezone"] = EditTimezone,
            ["avatarUrl"] = EditAvatarUrl
        };
        await _adminService.PatchProfileAsync(EditingProfile.UserId, updates);
        EditDialogOpen = false;
        // Cleared so that a second save without a new EditProfile returns early at the null check.
        EditingProfile = null;
        await LoadProfilesAsync();
    }

    public async Task DeleteProfile()
    {
        // Needs a target from ConfirmDelete or DeleteProfileByIdAsync; without one, nothing
        // happens.
        if (DeletingProfile == null) return;
        await _adminService.DeleteProfileAsync(DeletingProfile.UserId);
        DeleteDialogOpen = false;
        // Cleared after the call so a repeated DeleteProfile cannot delete the same user twice.
        DeletingProfile = null;
        await LoadProfilesAsync();
    }
}
