/*
 * Keeps the state of the access-control page's grant dialog and app-access dialog and turns it
 * into backend calls. Grant targets are drafts in a private list. The UI edits them only through
 * the setter methods, and each setter calls NotifyChanged so the page re-renders. ApplyGrantAsync
 * sends one GrantRoleRequest per valid draft inside RunMutationAsync, then clears the list and
 * closes the dialog. The app-access fields are packed into one ConfigureAppAccessRequest in the
 * same way. Roles, RoleBindings, GrantRoleKey and the principal fields come from other members of
 * the partial class.
 */
using BrinoRex.AccessControl;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// One resource a role is granted or denied on from the grant dialog's target list.
/// </summary>
public sealed class AccessGrantTargetDraft
{
    public AccessBindingEffect Effect { get; set; } = AccessBindingEffect.Allow;
    public string ResourceType { get; set; } = "";
    public string ResourceId { get; set; } = "";
    public string Condition { get; set; } = "";

    /// <summary>
    /// A draft with a blank type or id is skipped by ApplyGrantAsync rather than rejected, and
    /// Effect and Condition play no part in validity.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(ResourceType) && !string.IsNullOrWhiteSpace(ResourceId);
}

public sealed partial class AdminAccessControlPageModel
{
    /// <summary>Width of the dialogs built by the page's dialog helper.</summary>
    public const string DialogWidth = "560px";

    /// <summary>
    /// The list is exposed read-only through GrantTargets, so only the methods below change it, and
    /// each of them calls NotifyChanged afterwards.
    /// </summary>
    private readonly List<AccessGrantTargetDraft> _grantTargets = [];

    /// <summary>The scope types a grant target can name; Global needs no resource.</summary>
    public IReadOnlyList<string> ResourceTypeOptions { get; } =
        [.. ScopeTypeValues.Where(x => x != AccessControlScopeType.Global).Select(x => x.ToString())];

    public IReadOnlyList<AccessGrantTargetDraft> GrantTargets => _grantTargets;

    /// <summary>
    /// Null when no role key matches GrantRoleKey ignoring case, and then ApplyGrantAsync sends
    /// nothing.
    /// </summary>
    public AccessRoleDefinition? SelectedRole =>
        Roles.FirstOrDefault(x => string.Equals(x.RoleKey, GrantRoleKey, StringComparison.OrdinalIgnoreCase));

    public bool AppAccessDialogOpen { get; set; }
    public string AppAccessResourceType { get; set; } = "App";
    public string AppAccessResourceId { get; set; } = "";
    public string AppAccessTargetName { get; set; } = "";
    public string AppAccessRequiredPermissionsText { get; set; } = "";
    public bool AppAccessIsAllowed { get; set; } = true;

    /// <summary>
    /// The other app-access fields may be empty; only the type and id must be non-blank.
    /// </summary>
    public bool CanConfigureAppAccess =>
        CanManageAccessControl && !IsMutating &&
        !string.IsNullOrWhiteSpace(AppAccessResourceType) && !string.IsNullOrWhiteSpace(AppAccessResourceId);

    public void ClearStatus()
    {
        ClearMessages();
        NotifyChanged();
    }

    /// <summary>
    /// The fields are reset before the dialog opens so values from an earlier, cancelled entry do
    /// not carry over; a new role defaults to Global scope.
    /// </summary>
    public void PrepareCreateRoleDialog()
    {
        NewRoleKey = "";
        NewRoleDisplayName = "";
        NewRoleScope = "Global";
        NewRoleDescription = "";
        SetCreateRoleDialogOpen(true);
    }

    public Task RemoveRolePermissionAsync(AccessPermissionGrant permission)
    {
        // The permission is located by position in a snapshot of EditingRolePermissions, using
        // IndexOf and so the element's Equals; a permission that is not found gives -1, which is
        // passed on unchanged.
        RemoveRolePermissionDraft(EditingRolePermissions.ToList().IndexOf(permission));
        return Task.CompletedTask;
    }

    public void AddGrantTargetDraft()
    {
        // A new draft takes the dialog's current GrantEffect and the first non-Global scope type.
        _grantTargets.Add(new AccessGrantTargetDraft { Effect = GrantEffect, ResourceType = ResourceTypeOptions[0] });
        NotifyChanged();
    }

    public void RemoveGrantTargetDraft(AccessGrantTargetDraft target)
    {
        _grantTargets.Remove(target);
        NotifyChanged();
    }

    public void SetGrantTargetEffect(AccessGrantTargetDraft target, AccessBindingEffect value)
    {
        target.Effect = value;
        NotifyChanged();
    }

    public void SetGrantTargetResourceType(AccessGrantTargetDraft target, string value)
    {
        target.ResourceType = value;
        // The id is cleared because GetResourceIdOptions offers a different id list for each scope
        // type.
        target.ResourceId = "";
        NotifyChanged();
    }

    public void SetGrantTargetResourceId(AccessGrantTargetDraft target, string value)
    {
        target.ResourceId = value;
        NotifyChanged();
    }

    public string GetResourceTypeLabel(string resourceType) => resourceType;

    /// <summary>
    /// The keys already bound at that scope; apps also offer the feature domains.
    /// </summary>
    public IReadOnlyList<string> GetResourceIdOptions(string resourceType)
    {
        // Only bindings that have a scope key and whose scope type name matches resourceType
        // ignoring case add keys. Example: bindings at App workdesk and App Workdesk, plus feature
        // domains admin and workdesk, are reduced by the case-insensitive Distinct to workdesk and
        // admin (the first spelling is kept), then sorted to admin, workdesk.
        var keys = RoleBindings
            .Where(x => string.Equals(x.ScopeType.ToString(), resourceType, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(x.ScopeKey))
            .Select(x => x.ScopeKey!);
        if (string.Equals(resourceType, nameof(AccessControlScopeType.App), StringComparison.OrdinalIgnoreCase))
        {
            keys = keys.Concat(FeatureDomains);
        }

        return [.. keys.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];
    }

    public string GetResourceIdLabel(string resourceType, string resourceId) => $"{resourceType}: {resourceId}";

    /// <summary>
    /// Binds the selected role to the chosen principal once per valid target, at the target's
    /// scope and with its effect and condition.
    /// </summary>
    public async Task ApplyGrantAsync()
    {
        // The filtered copy also keeps the loop unaffected by later edits to the draft list.
        var targets = _grantTargets.Where(x => x.IsValid).ToList();
        // When a piece is missing, the method returns with no message and no request.
        if (SelectedRole is null || targets.Count == 0 || string.IsNullOrWhiteSpace(GrantPrincipalId))
        {
            return;
        }

        await RunMutationAsync(async ct =>
        {
            foreach (var target in targets)
            {
                // Requests are sent one at a time. If one throws, the bindings already sent stay
                // saved, and the drafts are not cleared because the clearing comes after the loop.
                // ResourceType values parse because the options are built from the scope-type
                // enum's names.
                await _accessControl.GrantRoleAsync(new GrantRoleRequest(
                    ParsePrincipalType(GrantPrincipalType),
                    GrantPrincipalId,
                    GrantRoleKey,
                    Enum.Parse<AccessControlScopeType>(target.ResourceType, ignoreCase: true),
                    target.ResourceId.Trim(),
                    Optional(target.Condition),
                    target.Effect), ct);
            }

            // Reached only after every request has completed.
            _grantTargets.Clear();
            GrantRoleDialogOpen = false;
        }, "Role bindings saved.");
    }

    public void OpenAppAccessDialog()
    {
        AppAccessDialogOpen = true;
        // Messages are cleared so a status from an earlier action does not show beside the dialog.
        ClearMessages();
        NotifyChanged();
    }

    /// <summary>
    /// Saves the rule for the app resource: whether it may be used at all, and which features
    /// (comma-, semicolon- or space-separated) a person must also hold for it.
    /// </summary>
    public async Task ConfigureAppAccessAsync()
    {
        await RunMutationAsync(async ct =>
        {
            await _accessControl.ConfigureAppAccessAsync(new ConfigureAppAccessRequest(
                AppAccessResourceType.Trim(),
                AppAccessResourceId.Trim(),
                Optional(AppAccessTargetName),
                [.. AppAccessRequiredPermissionsText.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
                AppAccessIsAllowed), ct);
            // The dialog closes only after the save call has returned without throwing.
            AppAccessDialogOpen = false;
        }, "App access saved.");
    }
}
