using Microsoft.AspNetCore.Components;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;
namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Administration page for access-control granted roles and user/group role bindings.
/// </summary>
public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// Creates a new role through a modal dialog.
    /// </summary>
    protected Task CreateRoleAsync()
    {
        Model.PrepareCreateRoleDialog();
        // Opening the dialog is synchronous; Task.CompletedTask keeps the Task signature used by
        // the other dialog handlers.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the create-role modal dialog.
    /// </summary>
    protected Task CancelCreateRoleMessageAsync()
    {
        Model.SetCreateRoleDialogOpen(false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes the edit role permissions modal without applying unsaved draft changes.
    /// </summary>
    protected Task CancelEditRolePermissionsMessageAsync()
    {
        // Only the open flag is cleared here, so draft edits stay in the model until it resets
        // them.
        Model.SetEditRolePermissionsDialogOpen(false);
        return Task.CompletedTask;
    }

}
