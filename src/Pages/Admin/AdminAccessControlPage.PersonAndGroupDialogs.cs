/*
 * Builds, by hand in Blazor render trees, the field bodies and button rows for the person-edit,
 * create-group and add-member dialogs of the access-control admin page. Each field reads its Value
 * from the shared page model and sends edits back through a model setter in ValueChanged, so the
 * model is the only store of dialog input and every render reads the current values back from it.
 * Body methods wrap field methods as the ChildContent of layout containers. Action rows pair a
 * Cancel button that closes the dialog through the model with a primary button that runs an async
 * model operation.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Identity;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// The host's model: the same instance the sections and the dialog frame use.
    /// </summary>
    private AdminAccessControlPageModel Model => model;

    /// <summary>
    /// Clears the status before awaiting the reload, so anything the reload reports is set after
    /// the clear and is not wiped by it.
    /// </summary>
    protected async Task RetryLoadAsync()
    {
        Model.ClearStatus();
        await Model.ReloadAsync();
    }

    /// <summary>
    /// Renders the display-name input, the status select and a two-column grid that holds the
    /// locale fields. The sequence numbers are fixed literals because Blazor matches frames across
    /// renders by sequence number, so each one must stay constant and unique within the method.
    /// </summary>
    private void RenderEditPersonFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxInput>(1196);
        builder.AddComponentParameter(1197, "Value", Model.EditPersonDisplayName);
        builder.AddComponentParameter(1198, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetEditPersonDisplayName));
        builder.AddComponentParameter(1199, "Immediate", true);
        builder.AddComponentParameter(1200, "Label", L["Admin.AccessControl.DisplayName"]);
        builder.CloseComponent();
        // Whitespace text between components, matching the spacing of written markup; it adds a
        // text node and affects no values.
        builder.AddMarkupContent(1201, "\n                    ");

        builder.OpenComponent<SxSelect<AccessControlUserStatus>>(1202);
        builder.AddComponentParameter(1203, "Value", Model.EditPersonStatus);
        builder.AddComponentParameter(1204, "ValueChanged", EventCallback.Factory.Create<AccessControlUserStatus>(this, Model.SetEditPersonStatus));
        builder.AddComponentParameter(1205, "Label", L["Admin.AccessControl.Status"]);
        builder.AddComponentParameter(1206, "Options", AdminAccessControlPageModel.UserStatusValues);
        // Status options are labelled with the enum member name from ToString, so these labels are
        // not localized the way the field label is.
        builder.AddComponentParameter(1207, "LabelSelector", new Func<AccessControlUserStatus, string>(value => value.ToString()));
        builder.CloseComponent();
        builder.AddMarkupContent(1208, "\n                    ");

        builder.OpenComponent<SxGrid>(1209);
        builder.AddComponentParameter(1210, "Columns", "2");
        builder.AddComponentParameter(1211, "Gap", ControlSize.Medium);
        // The method group becomes the grid's child content, so the culture and time-zone inputs
        // fill its two columns when the grid renders that fragment.
        builder.AddAttribute(1212, "ChildContent", (RenderFragment)RenderEditPersonLocaleFields);
        builder.CloseComponent();
    }

    private void RenderEditPersonLocaleFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxInput>(1213);
        builder.AddComponentParameter(1214, "Value", Model.EditPersonPreferredCulture);
        builder.AddComponentParameter(1215, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetEditPersonPreferredCulture));
        builder.AddComponentParameter(1216, "Immediate", true);
        builder.AddComponentParameter(1217, "Label", L["Admin.AccessControl.Culture"]);
        // The placeholder is only a hint; if nothing is typed, the model keeps whatever value
        // EditPersonPreferredCulture already holds.
        builder.AddComponentParameter(1218, "Placeholder", "en-US");
        builder.CloseComponent();
        builder.AddMarkupContent(1219, "\n                        ");

        builder.OpenComponent<SxInput>(1220);
        builder.AddComponentParameter(1221, "Value", Model.EditPersonTimeZoneId);
        builder.AddComponentParameter(1222, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetEditPersonTimeZoneId));
        builder.AddComponentParameter(1223, "Immediate", true);
        builder.AddComponentParameter(1224, "Label", L["Admin.AccessControl.TimeZone"]);
        builder.AddComponentParameter(1225, "Placeholder", "UTC");
        builder.CloseComponent();
    }

    private void RenderEditPersonActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxButton>(1227);
        builder.AddComponentParameter(1228, "Appearance", ButtonAppearance.Secondary);
        // Cancel only asks the model to close the dialog and calls no save; the model decides what
        // becomes of the edited values.
        builder.AddComponentParameter(1229, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.SetEditPersonDialogOpen(false)));
        builder.AddAttribute(1230, "ChildContent", (RenderFragment)(content => content.AddContent(1231, L["Common.Cancel"])));
        builder.CloseComponent();
        builder.AddMarkupContent(1232, "\n                ");

        builder.OpenComponent<SxButton>(1233);
        builder.AddComponentParameter(1234, "Appearance", ButtonAppearance.Primary);
        // Save is disabled without manage permission or while the model reports a mutation in
        // progress, which keeps a second save from starting during SavePersonAsync. With
        // CanManageAccessControl true and IsMutating false the button is enabled, because this
        // dialog has no required-field check.
        builder.AddComponentParameter(1235, "Disabled", !Model.CanManageAccessControl || Model.IsMutating);
        // Wrapping the method in Func<Task> picks the async overload, so the EventCallback awaits
        // SavePersonAsync and rerenders the component once it finishes.
        builder.AddComponentParameter(1236, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Model.SavePersonAsync)));
        builder.AddAttribute(1237, "ChildContent", (RenderFragment)(content => content.AddContent(1238, L["Common.Save"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Puts the create-group fields in a vertical stack with a medium gap; the fields render when
    /// the stack renders its child content.
    /// </summary>
    private void RenderCreateGroupBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(1244);
        builder.AddComponentParameter(1245, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(1246, "Gap", ControlSize.Medium);
        builder.AddAttribute(1247, "ChildContent", (RenderFragment)RenderCreateGroupFields);
        builder.CloseComponent();
    }

    private void RenderCreateGroupFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxInput>(1248);
        builder.AddComponentParameter(1249, "Value", Model.NewGroupName);
        builder.AddComponentParameter(1250, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetNewGroupName));
        builder.AddComponentParameter(1251, "Immediate", true);
        builder.AddComponentParameter(1252, "Label", L["Admin.AccessControl.GroupName"]);
        // The placeholder text is not a value. If the name is left empty, NewGroupName stays blank
        // and Create remains disabled.
        builder.AddComponentParameter(1253, "Placeholder", "Operations");
        builder.CloseComponent();
        builder.AddMarkupContent(1254, "\n                    ");

        builder.OpenComponent<SxInput>(1255);
        builder.AddComponentParameter(1256, "Value", Model.NewGroupKind);
        builder.AddComponentParameter(1257, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetNewGroupKind));
        builder.AddComponentParameter(1258, "Immediate", true);
        builder.AddComponentParameter(1259, "Label", L["Admin.AccessControl.GroupKind"]);
        builder.AddComponentParameter(1260, "Placeholder", "Local");
        builder.CloseComponent();
        builder.AddMarkupContent(1261, "\n                    ");

        // The external source and external key fields only feed the model and play no part in
        // enabling Create.
        builder.OpenComponent<SxInput>(1262);
        builder.AddComponentParameter(1263, "Value", Model.NewGroupExternalSourceId);
        builder.AddComponentParameter(1264, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetNewGroupExternalSourceId));
        builder.AddComponentParameter(1265, "Immediate", true);
        builder.AddComponentParameter(1266, "Label", L["Admin.AccessControl.ExternalSource"]);
        builder.CloseComponent();
        builder.AddMarkupContent(1267, "\n                    ");

        builder.OpenComponent<SxInput>(1268);
        builder.AddComponentParameter(1269, "Value", Model.NewGroupExternalGroupKey);
        builder.AddComponentParameter(1270, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetNewGroupExternalGroupKey));
        builder.AddComponentParameter(1271, "Immediate", true);
        builder.AddComponentParameter(1272, "Label", L["Admin.AccessControl.ExternalGroupKey"]);
        builder.CloseComponent();
    }

    private void RenderCreateGroupActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxButton>(1274);
        builder.AddComponentParameter(1275, "Appearance", ButtonAppearance.Secondary);
        // Closing goes through the model setter, so the dialog frame that reads the model hides
        // the dialog on the next render.
        builder.AddComponentParameter(1276, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.SetCreateGroupDialogOpen(false)));
        builder.AddAttribute(1277, "ChildContent", (RenderFragment)(content => content.AddContent(1278, L["Common.Cancel"])));
        builder.CloseComponent();
        builder.AddMarkupContent(1279, "\n                ");

        builder.OpenComponent<SxButton>(1280);
        builder.AddComponentParameter(1281, "Appearance", ButtonAppearance.Primary);
        // Create also requires a group name that is not null, empty or only whitespace. For
        // example, a name of three spaces keeps the button disabled, while kind and the external
        // fields may stay empty.
        builder.AddComponentParameter(1282, "Disabled", !Model.CanManageAccessControl || Model.IsMutating || string.IsNullOrWhiteSpace(Model.NewGroupName));
        builder.AddComponentParameter(1283, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Model.CreateGroupAsync)));
        builder.AddAttribute(1284, "ChildContent", (RenderFragment)(content => content.AddContent(1285, L["Common.Create"])));
        builder.CloseComponent();
    }

    private void RenderAddGroupMemberBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(1291);
        builder.AddComponentParameter(1292, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(1293, "Gap", ControlSize.Medium);
        builder.AddAttribute(1294, "ChildContent", (RenderFragment)RenderAddGroupMemberFields);
        builder.CloseComponent();
    }

    private void RenderAddGroupMemberFields(RenderTreeBuilder builder)
    {
        // Both selects use string ids as their options and values, so the model receives only ids.
        builder.OpenComponent<SxSelect<string>>(1295);
        builder.AddComponentParameter(1296, "Value", Model.AddMemberGroupId);
        builder.AddComponentParameter(1297, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetAddMemberGroupId));
        builder.AddComponentParameter(1298, "Label", L["Admin.AccessControl.Group"]);
        builder.AddComponentParameter(1299, "Options", Model.GroupIdOptions);
        // LabelSelector maps each group id to display text through the model, so the list shows
        // labels while AddMemberGroupId stores the id.
        builder.AddComponentParameter(1300, "LabelSelector", new Func<string, string>(Model.GetGroupLabel));
        builder.CloseComponent();
        builder.AddMarkupContent(1301, "\n                    ");

        builder.OpenComponent<SxSelect<string>>(1302);
        builder.AddComponentParameter(1303, "Value", Model.AddMemberUserId);
        builder.AddComponentParameter(1304, "ValueChanged", EventCallback.Factory.Create<string>(this, Model.SetAddMemberUserId));
        builder.AddComponentParameter(1305, "Label", L["Admin.AccessControl.Person"]);
        builder.AddComponentParameter(1306, "Options", Model.UserIdOptions);
        // Person options follow the same pattern: UserIdOptions supplies ids and GetUserLabel
        // supplies the text shown for each one.
        builder.AddComponentParameter(1307, "LabelSelector", new Func<string, string>(Model.GetUserLabel));
        builder.CloseComponent();
    }

    private void RenderAddGroupMemberActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxButton>(1309);
        builder.AddComponentParameter(1310, "Appearance", ButtonAppearance.Secondary);
        // Cancel closes the add-member dialog through the model and does not touch the chosen
        // group or person.
        builder.AddComponentParameter(1311, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Model.SetAddGroupMemberDialogOpen(false)));
        builder.AddAttribute(1312, "ChildContent", (RenderFragment)(content => content.AddContent(1313, L["Common.Cancel"])));
        builder.CloseComponent();
        builder.AddMarkupContent(1314, "\n                ");

        builder.OpenComponent<SxButton>(1315);
        builder.AddComponentParameter(1316, "Appearance", ButtonAppearance.Primary);
        // All four conditions must pass before the button enables. With manage permission, no
        // mutation running and a group chosen but no person, AddMemberUserId is blank and the
        // button stays disabled.
        builder.AddComponentParameter(1317, "Disabled",
            !Model.CanManageAccessControl
            || Model.IsMutating
            || string.IsNullOrWhiteSpace(Model.AddMemberGroupId)
            || string.IsNullOrWhiteSpace(Model.AddMemberUserId));
        // The async callback is awaited, so the component rerenders after AddGroupMemberAsync
        // completes and can show any state the model changed.
        builder.AddComponentParameter(1318, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Model.AddGroupMemberAsync)));
        builder.AddAttribute(1319, "ChildContent", (RenderFragment)(content => content.AddContent(1320, L["Admin.AccessControl.AddMember"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the create-role fields the same way as the other dialog bodies: a vertical stack
    /// with a medium gap whose child content is the fields fragment.
    /// </summary>
    private void RenderCreateRoleBody(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(1326);
        builder.AddComponentParameter(1327, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(1328, "Gap", ControlSize.Medium);
        builder.AddAttribute(1329, "ChildContent", (RenderFragment)RenderCreateRoleFields);
        builder.CloseComponent();
    }
}
