/*
 * Connects DialogFrame's named fragment methods to what actually renders them. Person, group,
 * member and invitation content comes from the page's own render methods or fragment factories.
 * Role-dialog content comes from an AdminAccessControlRoleDialogs component, and the Part string
 * chooses which piece it draws. RoleDialogPart is the shared helper that emits that component,
 * using three consecutive sequence numbers per call.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// The create-role fields, which AdminAccessControlRoleDialogs supplies.
    /// </summary>
    private void RenderCreateRoleFields(RenderTreeBuilder builder) =>
        RoleDialogPart(builder, 1330, model, AdminAccessControlRoleDialogs.CreateRoleFieldsPart);

    /// <summary>
    /// Uses sequence, sequence + 1 and sequence + 2, so callers must keep those three numbers free.
    /// For example, 1330 produces 1330, 1331 and 1332. Because the method is static, the model is
    /// passed in explicitly; DialogFrame passes its own field.
    /// </summary>
    private static void RoleDialogPart(RenderTreeBuilder builder, int sequence, AdminAccessControlPageModel model, string part)
    {
        builder.OpenComponent<AdminAccessControlRoleDialogs>(sequence);
        builder.AddComponentParameter(sequence + 1, "Model", model);
        builder.AddComponentParameter(sequence + 2, "Part", part);
        builder.CloseComponent();
    }

    /// <summary>
    /// The dialog frame's fragments: the page's builders for the person, group, member and
    /// invitation dialogs, and AdminAccessControlRoleDialogs for the role dialogs.
    /// </summary>
    private sealed partial class DialogFrame
    {
        /// <summary>
        /// Both fields start as null! and must be set before any fragment method runs. Otherwise
        /// the first member access through them throws NullReferenceException.
        /// </summary>
        internal AdminAccessControlPageModel model = null!;
        internal AdminAccessControlPage page = null!;

        private void EditPersonBody(RenderTreeBuilder builder) => page.RenderEditPersonFields(builder);
        private void EditPersonFooter(RenderTreeBuilder builder) => page.RenderEditPersonActions(builder);
        private void CreateGroupBody(RenderTreeBuilder builder) => page.RenderCreateGroupBody(builder);
        private void CreateGroupFooter(RenderTreeBuilder builder) => page.RenderCreateGroupActions(builder);
        private void AddGroupMemberBody(RenderTreeBuilder builder) => page.RenderAddGroupMemberBody(builder);
        private void AddGroupMemberFooter(RenderTreeBuilder builder) => page.RenderAddGroupMemberActions(builder);
        private void CreateRoleBody(RenderTreeBuilder builder) => page.RenderCreateRoleBody(builder);
        private void CreateRoleFooter(RenderTreeBuilder builder) => RoleDialogPart(builder, 1370, model, AdminAccessControlRoleDialogs.CreateRoleActionsPart);
        private void EditPermissionsBody(RenderTreeBuilder builder) => RoleDialogPart(builder, 1387, model, AdminAccessControlRoleDialogs.PermissionsBodyPart);
        private void EditPermissionsFooter(RenderTreeBuilder builder) => RoleDialogPart(builder, 1583, model, AdminAccessControlRoleDialogs.PermissionsActionsPart);

        /// <summary>
        /// Renders the role-dialog grant part first and then appends the page's scope fragment at
        /// 1634, which leaves room after the part's three numbers.
        /// </summary>
        private void GrantRoleBody(RenderTreeBuilder builder)
        {
            RoleDialogPart(builder, 1600, model, AdminAccessControlRoleDialogs.GrantPart);
            builder.AddContent(1634, page.GrantRoleScopeFragment());
        }

        /// <summary>
        /// Asks page for a fresh fragment on every render and invokes it at once on the same
        /// builder, so its frames appear inline in the dialog footer.
        /// </summary>
        private void GrantRoleFooter(RenderTreeBuilder builder) => page.GrantRoleActionsFragment()(builder);
        private void InviteBody(RenderTreeBuilder builder) => page.InviteBodyFragment()(builder);
        private void InviteFooter(RenderTreeBuilder builder) => page.InviteActionsFragment()(builder);
    }

    /// <summary>
    /// Saves the configure-app-access dialog through the model.
    /// </summary>
    private Task ConfigureAppAccessAsync() => model.ConfigureAppAccessAsync();
}
