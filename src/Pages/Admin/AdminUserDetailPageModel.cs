/*
 * Holds the state and actions for one user's admin detail view, keyed by the user ID given to the
 * constructor. Initialization subscribes to the current user's Changed event, unsubscribes on
 * dispose, and starts a load without awaiting it. A load runs only while the signed-in user holds
 * the "admin" role. It waits briefly, reads the matching entry from DemoUsers, and fills User,
 * fixed sessions, role choices and edit fields. The setters and actions change only these
 * in-memory values and dialog flags, and each change ends with NotifyChanged so the view
 * re-renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.Admin.Pages.Admin;

#pragma warning disable SXAGENT009

[SxAgentObject("Admin User Detail", Name = "adminUserDetail",
    Description = "Live admin user detail page object.")]
[SxAgentRoute("/admin/users/{UserId}", DisplayName = "User Detail")]
public sealed class AdminUserDetailPageModel : SxPageModel
{
    /// <summary>
    /// Fixed for the model's lifetime; a page for another user needs a new model.
    /// </summary>
    private readonly string _userId;
    private readonly ICurrentUser _currentUser;
    private readonly NavigationManager _navigation;

    public AdminUserDetailPageModel(string userId, ICurrentUser currentUser,
        NavigationManager navigation)
    {
        // Any null argument throws here, so none of the three fields is ever null afterwards.
        _userId = userId ?? throw new ArgumentNullException(nameof(userId));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
    }

    [SxAgentState("The user ID loaded by the current detail page",
        Name = "detail-user-id", Domain = "admin")]
    public string UserId => _userId;
    /// <summary>
    /// Starts true so the view shows loading until the first load ends. Every load path sets it
    /// back to false.
    /// </summary>
    public bool Loading { get; private set; } = true;
    public UserDetail? User { get; private set; }
    public List<SessionInfo> Sessions { get; private set; } = new();

    // Edit role selections
    public List<RoleSelection> AvailableRoles { get; private set; } = new();

    [SxAgentState("The current user's display name",
        Name = "user-display-name", Domain = "admin")]
    public string UserDisplayName => User?.DisplayName ?? "";
    [SxAgentState("Whether the current user is enabled (active)",
        Name = "user-is-active", Domain = "admin")]
    public bool UserIsActive => User?.IsActive ?? false;
    [SxAgentState("The current user's active session count",
        Name = "user-session-count", Domain = "admin")]
    public int UserSessionCount => Sessions.Count;

    // Dialog states
    public bool EditDialogOpen { get; private set; }
    public bool EditRolesDialogOpen { get; private set; }
    public bool ResetPasswordDialogOpen { get; private set; }
    public bool DisableDialogOpen { get; private set; }
    public bool DeleteDialogOpen { get; private set; }

    // Edit form
    public string EditDisplayName { get; private set; } = "";
    public string EditEmail { get; private set; } = "";
    public string EditAvatarUrl { get; private set; } = "";

    /// <summary>
    /// Set by the view. When it is present, DeleteUser calls it instead of using NavigationManager.
    /// </summary>
    [SxAgentIgnore("View-injected navigation delegate (wired from a cascading parameter), not agent business state.")]
    public Func<Task>? ShellNavigateAway { get; set; }

    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        // The subscription is made before the first load starts, so a sign-in change during that
        // load triggers another load. The OnDispose removal stops the current-user object from
        // calling into a disposed model.
        _currentUser.Changed += OnUserChanged;
        OnDispose(() =>
        {
            _currentUser.Changed -= OnUserChanged;
        });

        // The task is discarded, so initialization returns at once. The load reports its results
        // later through NotifyChanged, and the caller never observes its exceptions.
        _ = InitializeAndLoadAsync();
        return ValueTask.CompletedTask;
    }

    private async Task InitializeAndLoadAsync()
    {
        // A visitor without the admin role skips the wait and gets Loading false with User still
        // null.
        if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
        {
            await LoadUserAsync();
            return;
        }

        Loading = false;
        NotifyChanged();
    }

    /// <summary>
    /// The event handler is synchronous, so the async work is started and discarded.
    /// </summary>
    private void OnUserChanged()
        => _ = HandleUserChangedAsync();

    /// <summary>
    /// Runs on every sign-in change. Losing the admin role or signing out clears User, its sessions
    /// and roles, so loaded details stop showing.
    /// </summary>
    private async Task HandleUserChangedAsync()
    {
        if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
        {
            await LoadUserAsync();
            return;
        }

        // New empty lists replace the old ones, so nothing from an earlier admin load remains
        // visible.
        User = null;
        Sessions = new();
        AvailableRoles = new();
        Loading = false;
        NotifyChanged();
    }

    [SxAgentAction("Load (refresh) the current user's profile, sessions, and available roles",
        Name = "load-user", Domain = "admin", ReadOnly = true)]
    public async Task LoadUserAsync()
    {
        // The loading state is announced before the pause so the view can show it for the whole
        // wait.
        Loading = true;
        NotifyChanged();

        // A fixed 300 ms pause. The admin check after it sees any sign-in change made during the
        // pause.
        await Task.Delay(300);
        
        // Exact match on _userId. An unknown ID leaves User null, and so does a sign-out or a lost
        // admin role during the wait.
        var userData = _currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin")
            ? DemoUsers.GetAll().FirstOrDefault(u => u.UserId == _userId)
            : null;
        if (userData != null)
        {
            // IsActive and EmailVerified are always true after a load. Random.Next excludes its
            // upper bound, so LastLogin falls 1 to 71 hours ago and CreatedAt 30 to 364 days ago,
            // with new values on every reload.
            User = new UserDetail
            {
                UserId = userData.UserId,
                DisplayName = userData.DisplayName,
                Email = userData.Email,
                AvatarUrl = userData.AvatarUrl,
                Roles = userData.Roles.ToList(),
                Groups = userData.Groups.ToList(),
                IsActive = true,
                EmailVerified = true,
                LastLogin = DateTime.Now.AddHours(-Random.Shared.Next(1, 72)),
                CreatedAt = DateTime.Now.AddDays(-Random.Shared.Next(30, 365))
            };

            // The edit fields are reset from the loaded user, so a reload discards unsaved edits.
            EditDisplayName = User.DisplayName;
            EditEmail = User.Email;
            EditAvatarUrl = User.AvatarUrl ?? "";

            // These two sessions are literals and are not read from userData. Each reload restores
            // both, even after they were terminated.
            Sessions = new List<SessionInfo>
            {
                new() { DeviceType = "Desktop", Browser = "Chrome", IpAddress = "192.168.1.100", StartTime = DateTime.Now.AddHours(-2) },
                new() { DeviceType = "Mobile", Browser = "Safari", IpAddress = "10.0.0.50", StartTime = DateTime.Now.AddDays(-1) }
            };

            // Exactly four roles are offered. A role on userData outside these four is not listed,
            // and SaveRoles rebuilds User.Roles from these four alone, so saving drops such a
            // role.
            AvailableRoles = new List<RoleSelection>
            {
                new() { Name = "admin", IsSelected = userData.Roles.Contains("admin") },
                new() { Name = "user", IsSelected = userData.Roles.Contains("user") },
                new() { Name = "manager", IsSelected = userData.Roles.Contains("manager") },
                new() { Name = "developer", IsSelected = userData.Roles.Contains("developer") }
            };
        }
        else
        {
            // For an unknown ID, Sessions, AvailableRoles and the edit fields keep whatever an
            // earlier load set.
            User = null;
        }

        Loading = false;
        NotifyChanged();
    }

    public void SetEditDisplayName(string? value)
    {
        // Null becomes an empty string. Because the comparison is ordinal, only an exact change
        // raises NotifyChanged, so repeated input of the same text causes no re-render.
        var next = value ?? "";
        if (string.Equals(EditDisplayName, next, StringComparison.Ordinal)) return;
        EditDisplayName = next;
        NotifyChanged();
    }

    public void SetEditEmail(string? value)
    {
        var next = value ?? "";
        if (string.Equals(EditEmail, next, StringComparison.Ordinal)) return;
        EditEmail = next;
        NotifyChanged();
    }

    public void SetEditAvatarUrl(string? value)
    {
        var next = value ?? "";
        if (string.Equals(EditAvatarUrl, next, StringComparison.Ordinal)) return;
        EditAvatarUrl = next;
        NotifyChanged();
    }

    public void SetEditDialogOpen(bool open)
    {
        // The dialog flags use the same rule: setting the value a flag already has does nothing.
        if (EditDialogOpen == open) return;
        EditDialogOpen = open;
        NotifyChanged();
    }

    public void SetEditRolesDialogOpen(bool open)
    {
        if (EditRolesDialogOpen == open) return;
        EditRolesDialogOpen = open;
        NotifyChanged();
    }

    public void SetResetPasswordDialogOpen(bool open)
    {
        if (ResetPasswordDialogOpen == open) return;
        ResetPasswordDialogOpen = open;
        NotifyChanged();
    }

    public void SetDisableDialogOpen(bool open)
    {
        if (DisableDialogOpen == open) return;
        DisableDialogOpen = open;
        NotifyChanged();
    }

    public void SetDeleteDialogOpen(bool open)
    {
        if (DeleteDialogOpen == open) return;
        DeleteDialogOpen = open;
        NotifyChanged();
    }

    /// <summary>
    /// The Open helpers only open a dialog. Closing goes through the setters or through the
    /// matching action.
    /// </summary>
    public void OpenEditDialog()
        => SetEditDialogOpen(true);

    public void OpenEditRolesDialog()
        => SetEditRolesDialogOpen(true);

    public void OpenResetPasswordDialog()
        => SetResetPasswordDialogOpen(true);

    public void OpenDisableDialog()
        => SetDisableDialogOpen(true);

    public void OpenDeleteDialog()
        => SetDeleteDialogOpen(true);

    [SxAgentAction("Save the current user's profile edits (display name / email / avatar)",
        Name = "save-profile", Domain = "admin", Risk = BrinoRexToolRiskLevel.None)]
    public void SaveProfile()
    {
        // The edits are copied only when a user is loaded, with no validation, so an empty avatar
        // is stored as "" rather than null. The dialog closes either way.
        if (User != null)
        {
            User.DisplayName = EditDisplayName;
            User.Email = EditEmail;
            User.AvatarUrl = EditAvatarUrl;
        }
        EditDialogOpen = false;
        NotifyChanged();
    }

    [SxAgentAction("Apply the selected roles to the current user (sensitive: can grant/revoke roles including admin, affecting permissions)",
        Name = "save-roles", Domain = "admin", Risk = BrinoRexToolRiskLevel.Sensitive)]
    public void SaveRoles()
    {
        if (User != null)
        {
            // The roles keep AvailableRoles order. With developer and admin selected, the result
            // is ["admin", "developer"].
            User.Roles = AvailableRoles.Where(r => r.IsSelected).Select(r => r.Name).ToList();
        }
        EditRolesDialogOpen = false;
        NotifyChanged();
    }

    [SxAgentAction("Reset the current user's password (destructive, forces credentials to expire)",
        Name = "reset-password", Domain = "admin", Risk = BrinoRexToolRiskLevel.Sensitive)]
    public void ResetPassword()
    {
        // Closing the dialog is the only change made here.
        ResetPasswordDialogOpen = false;
        NotifyChanged();
    }

    [SxAgentAction("Disable the current user (destructive, blocks them from logging in)",
        Name = "disable-user", Domain = "admin", Risk = BrinoRexToolRiskLevel.Sensitive)]
    public void DisableUser()
    {
        if (User != null)
        {
            // EnableUser reverses this without a dialog.
            User.IsActive = false;
        }
        DisableDialogOpen = false;
        NotifyChanged();
    }

    [SxAgentAction("Enable the current user (restore their ability to log in)",
        Name = "enable-user", Domain = "admin", Risk = BrinoRexToolRiskLevel.None)]
    public void EnableUser()
    {
        if (User != null)
        {
            User.IsActive = true;
        }
        NotifyChanged();
    }

    [SxAgentAction("Delete the current user (destructive, irreversible)",
        Name = "delete-user", Domain = "admin", Risk = BrinoRexToolRiskLevel.Sensitive)]
    public async Task DeleteUser()
    {
        // The dialog is closed and announced before navigating. The loaded User itself is left
        // unchanged.
        DeleteDialogOpen = false;
        NotifyChanged();
        if (ShellNavigateAway != null)
        {
            await ShellNavigateAway();
            return;
        }

        _navigation.NavigateTo("/admin/users");
    }

    public void TerminateSession(SessionInfo session)
    {
        // Removes by reference. A session not in the current list is ignored, but NotifyChanged
        // still runs.
        Sessions.Remove(session);
        NotifyChanged();
    }

    [SxAgentAction("Terminate a single active session of the current user by index (destructive)",
        Name = "terminate-session", Domain = "admin", Risk = BrinoRexToolRiskLevel.Sensitive)]
    public Task<bool> TerminateSessionAtAsync(int index)
    {
        // An out-of-range index returns false and changes nothing. With the two loaded sessions,
        // index 2 returns false and index 1 removes the mobile session.
        if (index < 0 || index >= Sessions.Count)
            return Task.FromResult(false);

        Sessions.RemoveAt(index);
        NotifyChanged();
        return Task.FromResult(true);
    }

    [SxAgentAction("Terminate all active sessions of the current user (destructive, forces them to log out everywhere)",
        Name = "terminate-all-sessions", Domain = "admin", Risk = BrinoRexToolRiskLevel.Sensitive)]
    public void TerminateAllSessions()
    {
        Sessions.Clear();
        NotifyChanged();
    }

    /// <summary>
    /// The match is exact, so null, "desktop" in lower case or any unknown type falls back to
    /// "computer".
    /// </summary>
    public static string GetDeviceIcon(string? deviceType) => deviceType switch
    {
        "Desktop" => "desktop",
        "Mobile" => "mobile-screen",
        "Tablet" => "tablet-screen-button",
        _ => "computer"
    };

    // Models
    public sealed class UserDetail
    {
        public string UserId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Email { get; set; } = "";
        public string? AvatarUrl { get; set; }
        public List<string> Roles { get; set; } = new();
        public List<string> Groups { get; set; } = new();
        /// <summary>
        /// Defaults to true, so a UserDetail built without setting this flag counts as active.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public bool EmailVerified { get; set; }
        public DateTime? LastLogin { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public sealed class SessionInfo
    {
        public string DeviceType { get; set; } = "";
        public string Browser { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public DateTime StartTime { get; set; }
    }

    public sealed class RoleSelection
    {
        public string Name { get; set; } = "";
        public bool IsSelected { get; set; }
    }
}
