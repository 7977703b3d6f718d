using Microsoft.AspNetCore.Components;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;
using PageRoute = Microsoft.AspNetCore.Components.RouteAttribute;
namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Administration page for access-control granted roles and user/group role bindings.
/// </summary>
[PageRoute("/admin/access-control")]
[PageRoute("/admin/access-control/people")]
[PageRoute("/admin/access-control/groups")]
[PageRoute("/admin/access-control/roles")]
[PageRoute("/admin/access-control/invitations")]
[PageRoute("/admin/access-control/app-access")]
[PageRoute("/admin/access-control/features")]
public partial class AdminAccessControlPage : LocalizedComponentBase
{
    private bool hasLoaded;

    /// <summary>
    /// Runs the page logic when the component is rendered after parameters are set.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // OnParametersSetAsync runs again whenever route parameters change, for example when
        // moving between the access-control routes. The flag keeps Model.InitializeAsync to a
        // single call per component instance.
        if (!hasLoaded)
        {
            // Set before the await so that a second parameter pass arriving while initialization
            // is still pending does not start a second load.
            hasLoaded = true;
            await Model.InitializeAsync();
        }
    }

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
