/*
 * Builds the Blazor render fragments for two dialogs on the access-control admin page: granting a
 * role at a scope and inviting a person by email. Each fragment reads its current values from the
 * shared page model when it renders, and hands every edit back to a model setter through an
 * EventCallback. The Grant and Invite fields are separate model properties, so the two dialogs
 * never share input state. The primary buttons are enabled or disabled from the model's permission
 * flag, its IsMutating flag and the required fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// Every fragment dereferences this field when it renders, so it must be assigned before any of
    /// these fragments is rendered.
    /// </summary>
    private AdminAccessControlPageModel model = null!;

    /// <summary>
    /// Renders the scope type select and the scope key input for the grant dialog, bound to
    /// GrantScopeType and GrantScopeKey.
    /// </summary>
    private RenderFragment GrantRoleScopeFragment()
    {
        return builder =>
        {
            // The sequence numbers are fixed literals that stay unique within each builder, so
            // Blazor's diff can match the same frame across renders; each fragment here uses its
            // own block of numbers.
            builder.OpenComponent<SxSelect<AccessControlScopeType>>(1635);
            builder.AddComponentParameter(1636, nameof(SxSelect<AccessControlScopeType>.Value), model.GrantScopeType);
            // Creating the callback with this as receiver makes the component re-render after the
            // setter runs, so the select then shows the value the model now holds.
            builder.AddComponentParameter(1637, nameof(SxSelect<AccessControlScopeType>.ValueChanged), EventCallback.Factory.Create<AccessControlScopeType>(this, model.SetGrantScopeType));
            builder.AddComponentParameter(1638, nameof(SxSelect<AccessControlScopeType>.Label), L["Admin.AccessControl.ScopeType"]);
            builder.AddComponentParameter(1639, nameof(SxSelect<AccessControlScopeType>.Options), AdminAccessControlPageModel.ScopeTypeValues);
            // The options are labelled with the enum member names from ToString, not with
            // localized text.
            builder.AddComponentParameter(1640, nameof(SxSelect<AccessControlScopeType>.LabelSelector), (Func<AccessControlScopeType, string>)(value => value.ToString()));
            builder.CloseComponent();
            builder.AddMarkupContent(1641, "\n                        ");
            builder.OpenComponent<SxInput>(1642);
            builder.AddComponentParameter(1643, nameof(SxInput.Value), model.GrantScopeKey);
            builder.AddComponentParameter(1644, nameof(SxInput.ValueChanged), EventCallback.Factory.Create<string>(this, model.SetGrantScopeKey));
            builder.AddComponentParameter(1645, nameof(SxInput.Immediate), true);
            builder.AddComponentParameter(1646, nameof(SxInput.Label), L["Admin.AccessControl.ScopeKey"]);
            builder.AddComponentParameter(1647, nameof(SxInput.Placeholder), "workdesk");
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Renders the Cancel and Save buttons of the grant dialog.
    /// </summary>
    private RenderFragment GrantRoleActionsFragment()
    {
        return builder =>
        {
            builder.OpenComponent<SxButton>(1649);
            builder.AddComponentParameter(1650, nameof(SxButton.Appearance), ButtonAppearance.Subtle);
            // Cancel only closes the dialog through the model; nothing here clears the fields that
            // were entered.
            builder.AddComponentParameter(1651, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetGrantRoleDialogOpen(false)));
            builder.AddAttribute(1652, nameof(SxButton.ChildContent), (RenderFragment)(contentBuilder => contentBuilder.AddContent(1653, L["Common.Cancel"])));
            builder.CloseComponent();
            builder.AddMarkupContent(1654, "\n                ");
            builder.OpenComponent<SxButton>(1655);
            builder.AddComponentParameter(1656, nameof(SxButton.Appearance), ButtonAppearance.Primary);
            // Save stays disabled unless the user can manage access control, no mutation is
            // running, and both principal id and role key hold non-whitespace text. For example,
            // with permission granted, IsMutating false, principal "u1" and role key " ", the role
            // check is true and the button stays disabled. The scope key is not part of this
            // check.
            builder.AddComponentParameter(1657, nameof(SxButton.Disabled), !model.CanManageAccessControl || model.IsMutating || string.IsNullOrWhiteSpace(model.GrantPrincipalId) || string.IsNullOrWhiteSpace(model.GrantRoleKey));
            // The async model method is passed as a method group; EventCallback awaits the
            // returned task and re-renders the component when it finishes.
            builder.AddComponentParameter(1658, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, model.GrantRoleAsync));
            builder.AddAttribute(1659, nameof(SxButton.ChildContent), (RenderFragment)(contentBuilder => contentBuilder.AddContent(1660, L["Admin.AccessControl.SaveRoleBinding"])));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Lays out the invite form as a vertical stack: the email input, then the role select, then a
    /// two-column grid holding the scope type and scope key, and below that the generated
    /// invitation link when one exists.
    /// </summary>
    private RenderFragment InviteBodyFragment()
    {
        return builder =>
        {
            builder.OpenComponent<SxStack>(1666);
            builder.AddComponentParameter(1667, nameof(SxStack.Orientation), StackOrientation.Vertical);
            builder.AddComponentParameter(1668, nameof(SxStack.Gap), ControlSize.Medium);
            builder.AddAttribute(1669, nameof(SxStack.ChildContent), (RenderFragment)(contentBuilder =>
            {
                contentBuilder.OpenComponent<SxInput>(1670);
                contentBuilder.AddComponentParameter(1671, nameof(SxInput.Value), model.InviteEmail);
                contentBuilder.AddComponentParameter(1672, nameof(SxInput.ValueChanged), EventCallback.Factory.Create<string>(this, model.SetInviteEmail));
                contentBuilder.AddComponentParameter(1673, nameof(SxInput.Immediate), true);
                contentBuilder.AddComponentParameter(1674, nameof(SxInput.Label), L["Admin.AccessControl.Email"]);
                contentBuilder.AddComponentParameter(1675, nameof(SxInput.Placeholder), "person@example.com");
                contentBuilder.CloseComponent();
                contentBuilder.AddMarkupContent(1676, "\n                    ");
                contentBuilder.OpenComponent<SxSelect<string>>(1677);
                contentBuilder.AddComponentParameter(1678, nameof(SxSelect<string>.Value), model.InviteRoleKey);
                contentBuilder.AddComponentParameter(1679, nameof(SxSelect<string>.ValueChanged), EventCallback.Factory.Create<string>(this, model.SetInviteRoleKey));
                contentBuilder.AddComponentParameter(1680, nameof(SxSelect<string>.Label), L["Admin.AccessControl.Role"]);
                // Options and LabelSelector are read from the model on every render, so the list
                // follows whatever RoleKeyOptions holds at that moment.
                contentBuilder.AddComponentParameter(1681, nameof(SxSelect<string>.Options), model.RoleKeyOptions);
                contentBuilder.AddComponentParameter(1682, nameof(SxSelect<string>.LabelSelector), (Func<string, string>)model.GetRoleLabel);
                contentBuilder.CloseComponent();
                contentBuilder.AddMarkupContent(1683, "\n                    ");
                contentBuilder.OpenComponent<SxGrid>(1684);
                // Columns is passed as the string "2", not as a number.
                contentBuilder.AddComponentParameter(1685, nameof(SxGrid.Columns), "2");
                contentBuilder.AddComponentParameter(1686, nameof(SxGrid.Gap), ControlSize.Medium);
                contentBuilder.AddAttribute(1687, nameof(SxGrid.ChildContent), (RenderFragment)(scopeContentBuilder =>
                {
                    scopeContentBuilder.OpenComponent<SxSelect<AccessControlScopeType>>(1688);
                    scopeContentBuilder.AddComponentParameter(1689, nameof(SxSelect<AccessControlScopeType>.Value), model.InviteScopeType);
                    scopeContentBuilder.AddComponentParameter(1690, nameof(SxSelect<AccessControlScopeType>.ValueChanged), EventCallback.Factory.Create<AccessControlScopeType>(this, model.SetInviteScopeType));
                    scopeContentBuilder.AddComponentParameter(1691, nameof(SxSelect<AccessControlScopeType>.Label), L["Admin.AccessControl.ScopeType"]);
                    scopeContentBuilder.AddComponentParameter(1692, nameof(SxSelect<AccessControlScopeType>.Options), AdminAccessControlPageModel.ScopeTypeValues);
                    scopeContentBuilder.AddComponentParameter(1693, nameof(SxSelect<AccessControlScopeType>.LabelSelector), (Func<AccessControlScopeType, string>)(value => value.ToString()));
                    scopeContentBuilder.CloseComponent();
                    scopeContentBuilder.AddMarkupContent(1694, "\n                        ");
                    scopeContentBuilder.OpenComponent<SxInput>(1695);
                    scopeContentBuilder.AddComponentParameter(1696, nameof(SxInput.Value), model.InviteScopeKey);
                    scopeContentBuilder.AddComponentParameter(1697, nameof(SxInput.ValueChanged), EventCallback.Factory.Create<string>(this, model.SetInviteScopeKey));
                    scopeContentBuilder.AddComponentParameter(1698, nameof(SxInput.Immediate), true);
                    scopeContentBuilder.AddComponentParameter(1699, nameof(SxInput.Label), L["Admin.AccessControl.ScopeKey"]);
                    scopeContentBuilder.AddComponentParameter(1700, nameof(SxInput.Placeholder), "workdesk");
                    scopeContentBuilder.CloseComponent();
                }));
                contentBuilder.CloseComponent();
                // The link section appears only when LatestInvitationLink holds non-whitespace
                // text; null, empty and blank values all hide it. Because the block keeps its own
                // sequence numbers, the diff can add or remove it cleanly when that value changes.
                if (!string.IsNullOrWhiteSpace(model.LatestInvitationLink))
                {
                    contentBuilder.OpenComponent<SxMessageBar>(1701);
                    contentBuilder.AddComponentParameter(1702, nameof(SxMessageBar.Intent), MessageIntent.Success);
                    contentBuilder.AddAttribute(1703, nameof(SxMessageBar.ChildContent), (RenderFragment)(messageContentBuilder => messageContentBuilder.AddContent(1704, L["Admin.AccessControl.InvitationLinkReady"])));
                    contentBuilder.CloseComponent();
                    contentBuilder.AddMarkupContent(1705, "\n                        ");
                    // Shows the link in a read-only input with AI assist turned off. It gets no
                    // ValueChanged callback, so the link cannot be edited through this input.
                    contentBuilder.OpenComponent<SxInput>(1706);
                    contentBuilder.AddComponentParameter(1707, nameof(SxInput.Value), model.LatestInvitationLink);
                    contentBuilder.AddComponentParameter(1708, nameof(SxInput.ReadOnly), true);
                    contentBuilder.AddComponentParameter(1709, nameof(SxInput.AiAssistEnabled), false);
                    contentBuilder.AddComponentParameter(1710, nameof(SxInput.Label), L["Admin.AccessControl.InvitationLink"]);
                    contentBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Renders the Cancel and Invite buttons of the invite dialog, in the same pattern as the grant
    /// dialog buttons.
    /// </summary>
    private RenderFragment InviteActionsFragment()
    {
        return builder =>
        {
            builder.OpenComponent<SxButton>(1712);
            builder.AddComponentParameter(1713, nameof(SxButton.Appearance), ButtonAppearance.Subtle);
            // Cancel closes the dialog through the model without touching the entered email, role
            // or scope.
            builder.AddComponentParameter(1714, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetInviteDialogOpen(false)));
            builder.AddAttribute(1715, nameof(SxButton.ChildContent), (RenderFragment)(contentBuilder => contentBuilder.AddContent(1716, L["Common.Cancel"])));
            builder.CloseComponent();
            builder.AddMarkupContent(1717, "\n                ");
            builder.OpenComponent<SxButton>(1718);
            builder.AddComponentParameter(1719, nameof(SxButton.Appearance), ButtonAppearance.Primary);
            // Invite stays disabled unless the user can manage access control, no mutation is
            // running, and both email and role key hold non-whitespace text. For example, with
            // email "a@b" and a null role key, IsNullOrWhiteSpace returns true and the button
            // stays disabled. The scope fields are not checked here.
            builder.AddComponentParameter(1720, nameof(SxButton.Disabled), !model.CanManageAccessControl || model.IsMutating || string.IsNullOrWhiteSpace(model.InviteEmail) || string.IsNullOrWhiteSpace(model.InviteRoleKey));
            // Clicking runs CreateInvitationAsync on the model. When a non-blank
            // LatestInvitationLink is present at the next render, the body fragment shows it.
            builder.AddComponentParameter(1721, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, model.CreateInvitationAsync));
            builder.AddAttribute(1722, nameof(SxButton.ChildContent), (RenderFragment)(contentBuilder => contentBuilder.AddContent(1723, L["Admin.AccessControl.InvitePerson"])));
            builder.CloseComponent();
        };
    }
}
