using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// The create-role fields, which AdminAccessControlRoleDialogs supplies.
    /// </summary>
    private void RenderNextDialogFields(RenderTreeBuilder builder) =>
        RoleDialogPart(builder, 1330, model, AdminAccessControlRoleDialogs.CreateRoleFieldsPart);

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
    private sealed partial class lo
    {
        internal AdminAccessControlPageModel model = null!;
        internal AdminAccessControlPage djq = null!;

        private void dmm(RenderTreeBuilder builder) => djq.RenderEditPersonFields(builder);
        private void dmo(RenderTreeBuilder builder) => djq.RenderEditPersonActions(builder);
        private void dms(RenderTreeBuilder builder) => djq.RenderCreateGroupBody(builder);
        private void dmu(RenderTreeBuilder builder) => djq.RenderCreateGroupActions(builder);
        private void dmy(RenderTreeBuilder builder) => djq.RenderAddGroupMemberBody(builder);
        private void dna(RenderTreeBuilder builder) => djq.RenderAddGroupMemberActions(builder);
        private void dne(RenderTreeBuilder builder) => djq.RenderNextDialogBody(builder);
        private void dnh(RenderTreeBuilder builder) => RoleDialogPart(builder, 1370, model, AdminAccessControlRoleDialogs.CreateRoleActionsPart);
        private void dnl(RenderTreeBuilder builder) => RoleDialogPart(builder, 1387, model, AdminAccessControlRoleDialogs.PermissionsBodyPart);
        private void dnw(RenderTreeBuilder builder) => RoleDialogPart(builder, 1583, model, AdminAccessControlRoleDialogs.PermissionsActionsPart);

        private void doa(RenderTreeBuilder builder)
        {
            RoleDialogPart(builder, 1600, model, AdminAccessControlRoleDialogs.GrantPart);
            builder.AddContent(1634, djq.GrantRoleScopeFragment());
        }

        private void doe(RenderTreeBuilder builder) => djq.GrantRoleActionsFragment()(builder);
        private void doi(RenderTreeBuilder builder) => djq.InviteBodyFragment()(builder);
        private void dom(RenderTreeBuilder builder) => djq.InviteActionsFragment()(builder);
    }

    /// <summary>
    /// Saves the configure-app-access dialog through the model.
    /// </summary>
    private Task ConfigureAppAccessAsync() => model.ConfigureAppAccessAsync();
}
