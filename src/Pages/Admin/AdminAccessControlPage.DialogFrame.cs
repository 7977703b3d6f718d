/*
 * Renders the page's eight modal dialogs onto the supplied builder, one SxDialog after another:
 * create person, edit person, create group, add group member, create role, edit role permissions,
 * grant role and invite. Each dialog's Visible reads an open flag on model, and VisibleChanged
 * writes back through that flag's setter, so opening and closing is driven by model state. The
 * create-person dialog is built inline here. The others take their body and footer from
 * DialogFrame's fragment methods, which hand off to page or to AdminAccessControlRoleDialogs. The
 * model and page fields must be assigned before BuildDialogs runs, since every parameter reads
 * through them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage : LocalizedComponentBase
{
    private sealed partial class DialogFrame
    {
        /// <summary>
        /// Emits the dialogs in a fixed order with literal sequence numbers; Blazor's diff matches
        /// frames by these numbers, so they must stay stable between renders. Reusing or reordering
        /// them can make the renderer rebuild or mismatch dialogs. Gaps between dialogs, such as
        /// 1243 to 1273, are left for numbers that the delegated fragments use.
        /// </summary>
        internal void BuildDialogs(RenderTreeBuilder __builder)
        {
            // The dialog is in the tree whether open or closed, so showing or hiding it is only a
            // change to its Visible parameter.
            __builder.OpenComponent<SxDialog>(1127);
            __builder.AddComponentParameter(1128, "Visible", model.CreatePersonDialogOpen);
            // The callback targets page, so after a close through the dialog's own controls the
            // owning component re-renders and the model's open flag stays in step with what is
            // shown.
            __builder.AddComponentParameter(1129, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetCreatePersonDialogOpen));
            // The title is looked up through page.L on every render, so it follows the page's
            // current localization.
            __builder.AddComponentParameter(1130, "Title", page.L["Admin.AccessControl.CreatePerson"]);
            // The body is a vertical stack holding the email and display-name inputs, the
            // initial-role select, and a two-column grid with the scope-type select and scope-key
            // input. Each field reads its value from model and writes back through a model setter,
            // with callbacks bound to page. Role options come from model.RoleKeyOptions, labelled
            // by model.GetRoleLabel. Scope types come from the static ScopeTypeValues and are
            // labelled with the enum's ToString name, not a localized string.
            __builder.AddAttribute(1131, "ChildContent", (RenderFragment)((__builder2) => { __builder2.OpenComponent<SxStack>(1132); __builder2.AddComponentParameter(1133, "Orientation", StackOrientation.Vertical); __builder2.AddComponentParameter(1134, "Gap", ControlSize.Small); __builder2.AddAttribute(1135, "ChildContent", (RenderFragment)((__builder3) => { __builder3.OpenComponent<SxInput>(1136); __builder3.AddComponentParameter(1137, "Value", model.NewPersonEmail); __builder3.AddComponentParameter(1138, "ValueChanged", EventCallback.Factory.Create<string>(page, model.SetNewPersonEmail)); __builder3.AddComponentParameter(1139, "Immediate", true); __builder3.AddComponentParameter(1140, "Label", page.L["Admin.AccessControl.Email"]); __builder3.AddComponentParameter(1141, "Placeholder", "person@example.com"); __builder3.CloseComponent(); __builder3.AddMarkupContent(1142, "\n                    "); __builder3.OpenComponent<SxInput>(1143); __builder3.AddComponentParameter(1144, "Value", model.NewPersonDisplayName); __builder3.AddComponentParameter(1145, "ValueChanged", EventCallback.Factory.Create<string>(page, model.SetNewPersonDisplayName)); __builder3.AddComponentParameter(1146, "Immediate", true); __builder3.AddComponentParameter(1147, "Label", page.L["Admin.AccessControl.DisplayName"]); __builder3.AddComponentParameter(1148, "Placeholder", "Person name"); __builder3.CloseComponent(); __builder3.AddMarkupContent(1149, "\n                    "); __builder3.OpenComponent<SxSelect<string>>(1150); __builder3.AddComponentParameter(1151, "Value", model.NewPersonRoleKey); __builder3.AddComponentParameter(1152, "ValueChanged", EventCallback.Factory.Create<string>(page, model.SetNewPersonRoleKey)); __builder3.AddComponentParameter(1153, "Label", page.L["Admin.AccessControl.InitialRole"]); __builder3.AddComponentParameter(1154, "Options", model.RoleKeyOptions); __builder3.AddComponentParameter(1155, "LabelSelector", (Func<string, string>)(model.GetRoleLabel)); __builder3.CloseComponent(); __builder3.AddMarkupContent(1156, "\n                    "); __builder3.OpenComponent<SxGrid>(1157); __builder3.AddComponentParameter(1158, "Columns", "2"); __builder3.AddComponentParameter(1159, "Gap", ControlSize.Small); __builder3.AddAttribute(1160, "ChildContent", (RenderFragment)((__builder4) => { __builder4.OpenComponent<SxSelect<AccessControlScopeType>>(1161); __builder4.AddComponentParameter(1162, "Value", model.NewPersonScopeType); __builder4.AddComponentParameter(1163, "ValueChanged", EventCallback.Factory.Create<AccessControlScopeType>(page, model.SetNewPersonScopeType)); __builder4.AddComponentParameter(1164, "Label", page.L["Admin.AccessControl.ScopeType"]); __builder4.AddComponentParameter(1165, "Options", AdminAccessControlPageModel.ScopeTypeValues); __builder4.AddComponentParameter(1166, "LabelSelector", (Func<AccessControlScopeType, string>)((AccessControlScopeType value) => value.ToString())); __builder4.CloseComponent(); __builder4.AddMarkupContent(1167, "\n                        "); __builder4.OpenComponent<SxInput>(1168); __builder4.AddComponentParameter(1169, "Value", model.NewPersonScopeKey); __builder4.AddComponentParameter(1170, "ValueChanged", EventCallback.Factory.Create<string>(page, model.SetNewPersonScopeKey)); __builder4.AddComponentParameter(1171, "Immediate", true); __builder4.AddComponentParameter(1172, "Label", page.L["Admin.AccessControl.ScopeKey"]); __builder4.AddComponentParameter(1173, "Placeholder", "workdesk"); __builder4.CloseComponent(); }));
            __builder3.CloseComponent(); }));
            __builder2.CloseComponent(); }));
            // Cancel closes the dialog by calling SetCreatePersonDialogOpen(false) directly.
            // Create is disabled without manage rights, while a mutation is in flight, or when the
            // email is null, empty or whitespace. For example, an email of "   " disables it.
            // Display name, role and scope are not checked here.
            __builder.AddAttribute(1174, "Footer", (RenderFragment)((__builder2) => { __builder2.OpenComponent<SxButton>(1175); __builder2.AddComponentParameter(1176, "Appearance", ButtonAppearance.SecondaryOutline); __builder2.AddComponentParameter(1177, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(page, () => model.SetCreatePersonDialogOpen(false))); __builder2.AddAttribute(1178, "ChildContent", (RenderFragment)((__builder3) => { __builder3.AddContent(1179, page.L["Common.Cancel"]); })); __builder2.CloseComponent(); __builder2.AddMarkupContent(1180, "\n                "); __builder2.OpenComponent<SxButton>(1181); __builder2.AddComponentParameter(1182, "Appearance", ButtonAppearance.Primary); __builder2.AddComponentParameter(1183, "Disabled", !model.CanManageAccessControl || model.IsMutating || string.IsNullOrWhiteSpace(model.NewPersonEmail)); __builder2.AddComponentParameter(1184, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(page, model.CreatePersonAsync)); __builder2.AddAttribute(1185, "ChildContent", (RenderFragment)((__builder3) => { __builder3.AddContent(1186, page.L["Common.Create"]); })); __builder2.CloseComponent(); }));
            __builder.CloseComponent();
            // The edit-person dialog has the same Visible and VisibleChanged pairing, using the
            // model's edit-person flag.
            __builder.OpenComponent<SxDialog>(1187);
            __builder.AddComponentParameter(1188, "Visible", model.EditPersonDialogOpen);
            __builder.AddComponentParameter(1189, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetEditPersonDialogOpen));
            __builder.AddComponentParameter(1190, "Title", page.L["Admin.AccessControl.EditPerson"]);
            // The edit-person body and footer are prebuilt fragments, EditPersonBody and EditPersonFooter,
            // so their inner sequence numbers lie outside this method, between 1195 and 1226 and just
            // after 1226.
            __builder.AddAttribute(1191, "ChildContent", (RenderFragment)((__builder2) => { __builder2.OpenComponent<SxStack>(1192); __builder2.AddComponentParameter(1193, "Orientation", StackOrientation.Vertical); __builder2.AddComponentParameter(1194, "Gap", ControlSize.Small); __builder2.AddAttribute(1195, "ChildContent", (RenderFragment)EditPersonBody); __builder2.CloseComponent(); }));
            __builder.AddAttribute(1226, "Footer", (RenderFragment)EditPersonFooter);
            __builder.CloseComponent();
            // Starts at 1239, past the numbers taken by the edit-person footer fragment.
            __builder.OpenComponent<SxDialog>(1239);
            __builder.AddComponentParameter(1240, "Visible", model.CreateGroupDialogOpen);
            __builder.AddComponentParameter(1241, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetCreateGroupDialogOpen));
            __builder.AddComponentParameter(1242, "Title", page.L["Admin.AccessControl.CreateGroup"]);
            // Like the rest of the dialogs below, create group passes prebuilt fragments straight
            // in as ChildContent and Footer without wrapping them in a stack here, so any layout
            // they have comes from inside CreateGroupBody and CreateGroupFooter.
            __builder.AddAttribute(1243, "ChildContent", (RenderFragment)CreateGroupBody);
            __builder.AddAttribute(1273, "Footer", (RenderFragment)CreateGroupFooter);
            __builder.CloseComponent();
            __builder.OpenComponent<SxDialog>(1286);
            __builder.AddComponentParameter(1287, "Visible", model.AddGroupMemberDialogOpen);
            __builder.AddComponentParameter(1288, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetAddGroupMemberDialogOpen));
            __builder.AddComponentParameter(1289, "Title", page.L["Admin.AccessControl.AddMember"]);
            // The add-member body and footer both come from page render methods, at 1290 and 1308.
            __builder.AddAttribute(1290, "ChildContent", (RenderFragment)AddGroupMemberBody);
            __builder.AddAttribute(1308, "Footer", (RenderFragment)AddGroupMemberFooter);
            __builder.CloseComponent();
            __builder.OpenComponent<SxDialog>(1321);
            __builder.AddComponentParameter(1322, "Visible", model.CreateRoleDialogOpen);
            __builder.AddComponentParameter(1323, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetCreateRoleDialogOpen));
            __builder.AddComponentParameter(1324, "Title", page.L["Admin.AccessControl.CreateRole"]);
            // The create-role body comes from page.RenderCreateRoleBody. The footer at 1369 is a
            // RoleDialogPart component that takes 1370 to 1372.
            __builder.AddAttribute(1325, "ChildContent", (RenderFragment)CreateRoleBody);
            __builder.AddAttribute(1369, "Footer", (RenderFragment)CreateRoleFooter);
            __builder.CloseComponent();
            __builder.OpenComponent<SxDialog>(1382);
            __builder.AddComponentParameter(1383, "Visible", model.EditRolePermissionsDialogOpen);
            __builder.AddComponentParameter(1384, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetEditRolePermissionsDialogOpen));
            __builder.AddComponentParameter(1385, "Title", page.L["Admin.AccessControl.EditPermissions"]);
            // The permissions body places a role-dialog component at 1387, with Model at 1388 and
            // Part at 1389. Numbers up to the footer at 1582 are left unused here.
            __builder.AddAttribute(1386, "ChildContent", (RenderFragment)EditPermissionsBody);
            __builder.AddAttribute(1582, "Footer", (RenderFragment)EditPermissionsFooter);
            __builder.CloseComponent();
            __builder.OpenComponent<SxDialog>(1595);
            __builder.AddComponentParameter(1596, "Visible", model.GrantRoleDialogOpen);
            __builder.AddComponentParameter(1597, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetGrantRoleDialogOpen));
            __builder.AddComponentParameter(1598, "Title", page.L["Admin.AccessControl.AddRoleBinding"]);
            // The grant-role body takes 1600 to 1602 for the role-dialog component and 1634 for
            // the page's scope fragment, all before the footer at 1648.
            __builder.AddAttribute(1599, "ChildContent", (RenderFragment)GrantRoleBody);
            __builder.AddAttribute(1648, "Footer", (RenderFragment)GrantRoleFooter);
            __builder.CloseComponent();
            __builder.OpenComponent<SxDialog>(1661);
            __builder.AddComponentParameter(1662, "Visible", model.InviteDialogOpen);
            __builder.AddComponentParameter(1663, "VisibleChanged", EventCallback.Factory.Create<bool>(page, model.SetInviteDialogOpen));
            __builder.AddComponentParameter(1664, "Title", page.L["Admin.AccessControl.InvitePerson"]);
            // The invite body and footer are fragments that page builds on each render and
            // DialogFrame invokes directly.
            __builder.AddAttribute(1665, "ChildContent", (RenderFragment)InviteBody);
            __builder.AddAttribute(1711, "Footer", (RenderFragment)InviteFooter);
            __builder.CloseComponent();
        }
    }
}
