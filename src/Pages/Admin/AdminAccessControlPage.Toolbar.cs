/*
 * Builds the toolbar above the access-control views as a fragment returned to the page. Which
 * action buttons appear depends on the first model view flag that is true, checked in the order
 * people, groups, roles, invitations, features, then app access. If none is true, a fallback shows
 * all five creation and grant actions. Most buttons only set a model dialog flag, which makes the
 * matching dialog visible. A spacer and a Refresh button that reloads the model follow in every
 * view.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage
{
    /// <summary>
    /// The returned lambda captures model and reads its flags and counts only when the fragment
    /// renders, not when AccessToolbar is called.
    /// </summary>
    private RenderFragment AccessToolbar(AdminAccessControlPageModel model)
    {
        return builder =>
        {
            builder.OpenElement(909, "div");
            builder.AddAttribute(910, "class", "admin-access-control__toolbar");
            // Adds the attribute named by CssScope as a value-less flag attribute on the toolbar
            // div.
            builder.AddAttribute(911, CssScope);
            // The branches are exclusive, so if several view flags were true only the first one in
            // this chain is used.
            if (model.IsPeopleView)
            {
                builder.OpenComponent<SxButton>(912);
                builder.AddComponentParameter(913, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(914, "IconStart", "user-plus");
                builder.AddComponentParameter(915, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                // The callback is bound to this page, so after the flag changes the page
                // re-renders and the dialog built by DialogFrame becomes visible.
                builder.AddComponentParameter(916, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreatePersonDialogOpen(true)));
                builder.AddAttribute(917, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(918, L["Admin.AccessControl.CreatePerson"])));
                builder.CloseComponent();
                // Adds whitespace text between buttons.
                builder.AddMarkupContent(919, "\n                ");
                builder.OpenComponent<SxButton>(920);
                builder.AddComponentParameter(921, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(922, "IconStart", "envelope-open-text");
                builder.AddComponentParameter(923, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(924, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetInviteDialogOpen(true)));
                builder.AddAttribute(925, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(926, L["Admin.AccessControl.InvitePerson"])));
                builder.CloseComponent();
                builder.AddMarkupContent(927, "\n                ");
                builder.OpenComponent<SxButton>(928);
                builder.AddComponentParameter(929, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(930, "IconStart", "key");
                // In the people view, granting a role also needs at least one person.
                builder.AddComponentParameter(931, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count == 0);
                builder.AddComponentParameter(932, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetGrantRoleDialogOpen(true)));
                builder.AddAttribute(933, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(934, L["Admin.AccessControl.AddRoleBinding"])));
                builder.CloseComponent();
                builder.AddMarkupContent(935, "\n                ");
                builder.OpenComponent<SxButton>(936);
                builder.AddComponentParameter(937, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(938, "IconStart", "users-rectangle");
                // Adding to a group needs at least one person and at least one group. For example,
                // 3 people and 0 groups keeps the button disabled.
                builder.AddComponentParameter(939, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count == 0 || model.Groups.Count == 0);
                builder.AddComponentParameter(940, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetAddGroupMemberDialogOpen(true)));
                builder.AddAttribute(941, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(942, L["Admin.AccessControl.AddToGroup"])));
                builder.CloseComponent();
            }
            else if (model.IsGroupsView)
            {
                builder.OpenComponent<SxButton>(943);
                builder.AddComponentParameter(944, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(945, "IconStart", "users-rectangle");
                builder.AddComponentParameter(946, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(947, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreateGroupDialogOpen(true)));
                builder.AddAttribute(948, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(949, L["Admin.AccessControl.CreateGroup"])));
                builder.CloseComponent();
                builder.AddMarkupContent(950, "\n                ");
                builder.OpenComponent<SxButton>(951);
                builder.AddComponentParameter(952, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(953, "IconStart", "user-plus");
                // Same rule as the people view's add-to-group, with the two count checks in the
                // other order.
                builder.AddComponentParameter(954, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.Groups.Count == 0 || model.People.Count == 0);
                builder.AddComponentParameter(955, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetAddGroupMemberDialogOpen(true)));
                builder.AddAttribute(956, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(957, L["Admin.AccessControl.AddMember"])));
                builder.CloseComponent();
                builder.AddMarkupContent(958, "\n                ");
                builder.OpenComponent<SxButton>(959);
                builder.AddComponentParameter(960, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(961, "IconStart", "key");
                // In the groups view, granting a role checks only that a group exists and does not
                // check people.
                builder.AddComponentParameter(962, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.Groups.Count == 0);
                builder.AddComponentParameter(963, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetGrantRoleDialogOpen(true)));
                builder.AddAttribute(964, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(965, L["Admin.AccessControl.AddRoleBinding"])));
                builder.CloseComponent();
            }
            else if (model.IsRolesView)
            {
                builder.OpenComponent<SxButton>(966);
                builder.AddComponentParameter(967, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(968, "IconStart", "user-shield");
                builder.AddComponentParameter(969, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(970, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreateRoleDialogOpen(true)));
                builder.AddAttribute(971, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(972, L["Admin.AccessControl.CreateRole"])));
                builder.CloseComponent();
                builder.AddMarkupContent(973, "\n                ");
                builder.OpenComponent<SxButton>(974);
                builder.AddComponentParameter(975, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(976, "IconStart", "key");
                // Enabled when people and groups together number at least one. For example, 0
                // people and 2 groups gives 2, so the button is enabled.
                builder.AddComponentParameter(977, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count + model.Groups.Count == 0);
                builder.AddComponentParameter(978, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetGrantRoleDialogOpen(true)));
                builder.AddAttribute(979, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(980, L["Admin.AccessControl.AddRoleBinding"])));
                builder.CloseComponent();
            }
            else if (model.IsInvitationsView)
            {
                // The invitations view offers only the invite action.
                builder.OpenComponent<SxButton>(981);
                builder.AddComponentParameter(982, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(983, "IconStart", "envelope-open-text");
                builder.AddComponentParameter(984, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(985, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetInviteDialogOpen(true)));
                builder.AddAttribute(986, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(987, L["Admin.AccessControl.InvitePerson"])));
                builder.CloseComponent();
            }
            else if (model.IsFeaturesView)
            {
                // The features view repeats the roles view's two buttons with their own sequence
                // numbers, 988 to 1002. Sequence numbers stay unique across branches.
                builder.OpenComponent<SxButton>(988);
                builder.AddComponentParameter(989, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(990, "IconStart", "user-shield");
                builder.AddComponentParameter(991, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(992, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreateRoleDialogOpen(true)));
                builder.AddAttribute(993, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(994, L["Admin.AccessControl.CreateRole"])));
                builder.CloseComponent();
                builder.AddMarkupContent(995, "\n                ");
                builder.OpenComponent<SxButton>(996);
                builder.AddComponentParameter(997, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(998, "IconStart", "key");
                builder.AddComponentParameter(999, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count + model.Groups.Count == 0);
                builder.AddComponentParameter(1000, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetGrantRoleDialogOpen(true)));
                builder.AddAttribute(1001, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1002, L["Admin.AccessControl.AddRoleBinding"])));
                builder.CloseComponent();
            }
            else if (model.IsAppAccessView)
            {
                // App access offers role granting, with the same people-or-groups precondition
                // as the roles view, and the app access rules.
                builder.OpenComponent<SxButton>(1058);
                builder.AddComponentParameter(1059, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(1060, "IconStart", "briefcase");
                builder.AddComponentParameter(1061, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                // Passes the model's OpenAppAccessDialog method itself instead of setting an open
                // flag inline.
                builder.AddComponentParameter(1062, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.OpenAppAccessDialog));
                builder.AddAttribute(1063, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1064, L["Admin.AccessControl.ConfigureAppAccess"])));
                builder.CloseComponent();
                // Grant-role button for app access, with sequence numbers 1003 to 1009 even though
                // it is rendered after the configure button's 1058 to 1064.
                builder.OpenComponent<SxButton>(1003);
                builder.AddComponentParameter(1004, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(1005, "IconStart", "key");
                builder.AddComponentParameter(1006, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count + model.Groups.Count == 0);
                builder.AddComponentParameter(1007, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetGrantRoleDialogOpen(true)));
                builder.AddAttribute(1008, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1009, L["Admin.AccessControl.AddRoleBinding"])));
                builder.CloseComponent();
            }
            else
            {
                // Fallback for any view with no matching flag: create person, create group, create
                // role, grant role and invite.
                builder.OpenComponent<SxButton>(1010);
                builder.AddComponentParameter(1011, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(1012, "IconStart", "user-plus");
                builder.AddComponentParameter(1013, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(1014, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreatePersonDialogOpen(true)));
                builder.AddAttribute(1015, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1016, L["Admin.AccessControl.CreatePerson"])));
                builder.CloseComponent();
                builder.AddMarkupContent(1017, "\n                ");
                builder.OpenComponent<SxButton>(1018);
                builder.AddComponentParameter(1019, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(1020, "IconStart", "users-rectangle");
                builder.AddComponentParameter(1021, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(1022, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreateGroupDialogOpen(true)));
                builder.AddAttribute(1023, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1024, L["Admin.AccessControl.CreateGroup"])));
                builder.CloseComponent();
                builder.AddMarkupContent(1025, "\n                ");
                builder.OpenComponent<SxButton>(1026);
                builder.AddComponentParameter(1027, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(1028, "IconStart", "user-shield");
                builder.AddComponentParameter(1029, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(1030, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreateRoleDialogOpen(true)));
                builder.AddAttribute(1031, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1032, L["Admin.AccessControl.CreateRole"])));
                builder.CloseComponent();
                builder.AddMarkupContent(1033, "\n                ");
                builder.OpenComponent<SxButton>(1034);
                builder.AddComponentParameter(1035, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(1036, "IconStart", "key");
                // The grant rule is the same as in the roles view: at least one person or group.
                builder.AddComponentParameter(1037, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count + model.Groups.Count == 0);
                builder.AddComponentParameter(1038, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetGrantRoleDialogOpen(true)));
                builder.AddAttribute(1039, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1040, L["Admin.AccessControl.AddRoleBinding"])));
                builder.CloseComponent();
                builder.AddMarkupContent(1041, "\n                ");
                builder.OpenComponent<SxButton>(1042);
                builder.AddComponentParameter(1043, "Appearance", ButtonAppearance.Tertiary);
                builder.AddComponentParameter(1044, "IconStart", "envelope-open-text");
                builder.AddComponentParameter(1045, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                builder.AddComponentParameter(1046, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetInviteDialogOpen(true)));
                builder.AddAttribute(1047, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1048, L["Admin.AccessControl.InvitePerson"])));
                builder.CloseComponent();
            }
            // The spacer and the Refresh button are outside the branch chain, so they render in
            // every view.
            builder.OpenComponent<SxSpacer>(1049);
            builder.CloseComponent();
            builder.AddMarkupContent(1050, "\n            ");
            builder.OpenComponent<SxButton>(1051);
            builder.AddComponentParameter(1052, "Appearance", ButtonAppearance.Subtle);
            builder.AddComponentParameter(1053, "IconStart", "arrows-rotate");
            // Refresh is disabled only while a mutation runs. It does not check manage rights, so
            // users who cannot make changes can still reload.
            builder.AddComponentParameter(1054, "Disabled", model.IsMutating);
            // Wrapping ReloadAsync in Func<Task> selects the asynchronous callback overload, so
            // the page re-renders after the reload task completes.
            builder.AddComponentParameter(1055, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(model.ReloadAsync)));
            builder.AddAttribute(1056, "ChildContent", (RenderFragment)(builder2 => builder2.AddContent(1057, L["Common.Refresh"])));
            builder.CloseComponent();
            // Closes the toolbar div opened at 909.
            builder.CloseElement();
        };
    }
}
