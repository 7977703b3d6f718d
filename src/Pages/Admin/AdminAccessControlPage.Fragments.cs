/*
 * Builds parts of the admin access-control page by hand with RenderTreeBuilder, each returned as a
 * RenderFragment that the caller places in its own markup. The caller passes in an
 * AdminAccessControlPageModel, and the fragments read from it. Inputs and buttons write back
 * through its properties and async methods inside event callbacks, so that model is the state the
 * fragments share. Nested fragments and helpers each get their own region, so every one can number
 * its frames from zero. A group of small switch methods maps status, effect, audit and risk enums
 * to badge appearances.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AccessControl;
using BrinoRex.Blazor;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace BrinoRex.Admin.Pages.Admin;

public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// Draws the access chain as four count nodes joined by arrow icons: people, then group
    /// memberships, then role bindings, then role permissions. A warning badge with the deny-wins
    /// text ends the chain. If, for example, there are 12 people and 3 role bindings, the first
    /// node shows 12 and the third shows 3.
    /// </summary>
    private RenderFragment AccessModelMap(AdminAccessControlPageModel model)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "admin-access-control__access-map");
            // The single-argument AddAttribute adds an attribute named by CssScope with no value.
            // It goes only on the raw elements, not on the Sx components, so the component markup
            // does not carry it.
            builder.AddAttribute(2, CssScope);
            // AddContent with a RenderFragment opens a region, so AccessModelNode's own sequence
            // numbers 0 to 10 cannot clash with the 0 to 15 used here.
            builder.AddContent(3, AccessModelNode("users", L["Admin.AccessControl.People"], model.People.Count.ToString()));
            builder.OpenComponent<SxIcon>(4);
            builder.AddComponentParameter(5, "Name", "arrow-right");
            builder.CloseComponent();
            builder.AddContent(6, AccessModelNode("users-rectangle", L["Admin.AccessControl.Groups"], model.GroupMemberships.Count.ToString()));
            builder.OpenComponent<SxIcon>(7);
            builder.AddComponentParameter(8, "Name", "arrow-right");
            builder.CloseComponent();
            builder.AddContent(9, AccessModelNode("key", L["Admin.AccessControl.RoleGrants"], model.RoleBindings.Count.ToString()));
            builder.OpenComponent<SxIcon>(10);
            builder.AddComponentParameter(11, "Name", "arrow-right");
            builder.CloseComponent();
            builder.AddContent(12, AccessModelNode("sitemap", L["Admin.AccessControl.FeaturePermissions"], model.RolePermissionCount.ToString()));
            builder.OpenComponent<SxBadge>(13);
            builder.AddComponentParameter(14, "Appearance", BadgeAppearance.Warning);
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Admin.AccessControl.DenyWinsModel"])));
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Shows one node of the access map as an icon, a text label and an outline badge holding the
    /// value. The value is already a string, so callers format counts before passing them.
    /// </summary>
    private RenderFragment AccessModelNode(string icon, string label, string value)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "admin-access-control__access-map-node");
            builder.AddAttribute(2, CssScope);
            builder.OpenComponent<SxIcon>(3);
            builder.AddComponentParameter(4, "Name", icon);
            builder.CloseComponent();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, CssScope);
            builder.AddContent(7, label);
            builder.CloseElement();
            builder.OpenComponent<SxBadge>(8);
            builder.AddComponentParameter(9, "Appearance", BadgeAppearance.Outline);
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Renders one role binding as a chip. Deny bindings get the extra deny modifier class, a ban
    /// icon and a Danger badge. Every other effect gets the user-shield icon and a Success badge,
    /// which matches EffectBadge. The principal line appears only when includePrincipal is true,
    /// and the revoke button only when allowRevoke is true.
    /// </summary>
    private RenderFragment RoleBindingChip(AdminAccessControlPageModel model, RoleBinding binding, bool allowRevoke, bool includePrincipal = false)
    {
        return builder =>
        {
            var cssClass = binding.Effect == AccessBindingEffect.Deny
                ? "admin-access-control__chip admin-access-control__chip--role admin-access-control__chip--deny"
                : "admin-access-control__chip admin-access-control__chip--role";

            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", cssClass);
            builder.AddAttribute(2, CssScope);
            builder.OpenComponent<SxIcon>(3);
            builder.AddComponentParameter(4, "Name", binding.Effect == AccessBindingEffect.Deny ? "ban" : "user-shield");
            builder.CloseComponent();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, CssScope);
            builder.AddContent(7, model.GetRoleLabel(binding.RoleKey));
            builder.CloseElement();
            builder.OpenComponent<SxBadge>(8);
            builder.AddComponentParameter(9, "Appearance", binding.Effect == AccessBindingEffect.Deny ? BadgeAppearance.Danger : BadgeAppearance.Success);
            // The localization key is built from the model's effect label. If
            // GetRoleBindingEffectLabel returns "X", the key looked up is "Admin.AccessControl.X",
            // so each label it can return needs a matching resource entry.
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Admin.AccessControl." + model.GetRoleBindingEffectLabel(binding.Effect)])));
            builder.CloseComponent();
            // The optional blocks keep fixed sequence numbers (11–16 here, 21–27 for revoke). The
            // diff then matches the remaining frames whether a block is present or not, and the
            // scope span at 17 does not move.
            if (includePrincipal)
            {
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "admin-access-control__chip-meta");
                builder.AddAttribute(13, CssScope);
                // The principal-type label is passed as an argument to the localized PrincipalKind
                // string. The principal's own label follows after a separate space.
                builder.AddContent(14, L["Admin.AccessControl.PrincipalKind", model.GetRoleBindingPrincipalTypeLabel(binding)]);
                builder.AddContent(15, " ");
                builder.AddContent(16, model.GetPrincipalLabel(binding));
                builder.CloseElement();
            }
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "admin-access-control__chip-meta");
            builder.AddAttribute(19, CssScope);
            builder.AddContent(20, model.GetBindingScopeLabel(binding));
            builder.CloseElement();
            if (allowRevoke)
            {
                builder.OpenComponent<SxButton>(21);
                builder.AddComponentParameter(22, "Appearance", ButtonAppearance.Outlined);
                builder.AddComponentParameter(23, "Size", ControlSize.Small);
                builder.AddComponentParameter(24, "IconStart", "xmark");
                builder.AddComponentParameter(25, "Title", L["Admin.AccessControl.Revoke"]);
                // The button is disabled while any model mutation is running, as well as when the
                // user cannot manage access control, so a second revoke cannot start during one in
                // flight.
                builder.AddComponentParameter(26, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                // The lambda captures this binding's Id, and the callback is created with the page
                // as its receiver, so the page handles the event after RevokeRoleBindingAsync
                // completes.
                builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.RevokeRoleBindingAsync(binding.Id)));
                builder.CloseComponent();
            }
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Builds every dialog of the page. Each dialog's visibility is a bool on the model, which
    /// SxDialog sets through OpenChanged and the Cancel button clears. The helper local functions
    /// below are declared after the return, and C# still lets the returned lambda call them.
    /// </summary>
    private RenderFragment CreateDialogs(AdminAccessControlPageModel model)
    {
        return builder =>
        {
            // The eight model dialogs come from the dialog frame; the app-access dialog follows it.
            builder.AddContent(0, new DialogFrame { model = model, page = this }.BuildDialogs);

            // The app-access dialog edits two required resource fields, an optional target name, a
            // free-text list of required features and an allow flag. Save stays disabled until
            // CanConfigureAppAccess is true and then runs ConfigureAppAccessAsync.
            Dialog(builder, 6, model.AppAccessDialogOpen,
                EventCallback.Factory.Create<bool>(this, open => model.AppAccessDialogOpen = open),
                L["Admin.AccessControl.ConfigureAppAccess"],
                fields =>
                {
                    TextField(fields, 0, model.AppAccessResourceType, value => model.AppAccessResourceType = value, L["Admin.AccessControl.Resource"], required: true);
                    TextField(fields, 1, model.AppAccessResourceId, value => model.AppAccessResourceId = value, L["Admin.AccessControl.ResourceId"], required: true);
                    TextField(fields, 2, model.AppAccessTargetName, value => model.AppAccessTargetName = value, L["Admin.AccessControl.TargetName"]);
                    // The required features are edited as one text value in
                    // AppAccessRequiredPermissionsText. Any splitting into separate features
                    // happens outside this fragment.
                    TextField(fields, 3, model.AppAccessRequiredPermissionsText, value => model.AppAccessRequiredPermissionsText = value, L["Admin.AccessControl.RequiredFeatures"], helperText: L["Admin.AccessControl.RequiredFeaturesHelp"]);

                    fields.OpenComponent<SxCheckbox>(4);
                    fields.AddComponentParameter(5, "Value", model.AppAccessIsAllowed);
                    fields.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => model.AppAccessIsAllowed = value));
                    fields.AddComponentParameter(7, "Label", L["Admin.AccessControl.AllowAccess"]);
                    fields.AddComponentParameter(8, "Alignment", Alignment.Start);
                    fields.AddComponentParameter(9, "Dense", true);
                    fields.AddComponentParameter(10, "LabelPosition", LabelPosition.End);
                    fields.AddComponentParameter(11, "FormField", false);
                    fields.CloseComponent();
                },
                DialogActions(() => model.AppAccessDialogOpen = false, model.CanConfigureAppAccess, ConfigureAppAccessAsync, L["Admin.AccessControl.SaveAppAccess"]));
        };

        // Wraps one SxDialog in its own region at the given sequence, so each call can reuse inner
        // numbers 0–7. The title feeds both the H5 heading and AriaLabel. The fields go into a
        // medium-spaced column stack, and the action row goes after that stack, not inside it.
        void Dialog(RenderTreeBuilder builder, int sequence, bool open, EventCallback<bool> openChanged, string title, RenderFragment fields, RenderFragment actions)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<SxDialog>(0);
            builder.AddComponentParameter(1, "Open", open);
            builder.AddComponentParameter(2, "OpenChanged", openChanged);
            // MinWidth comes from the model's shared DialogWidth and MaxWidth is fixed at Md, so
            // all dialogs built here share the same width bounds.
            builder.AddComponentParameter(3, "MinWidth", AdminAccessControlPageModel.DialogWidth);
            builder.AddComponentParameter(4, "MaxWidth", WidthType.Md);
            builder.AddComponentParameter(5, "AriaLabel", title);
            builder.AddComponentParameter(6, "TitleContent", (RenderFragment)(titleContent =>
            {
                titleContent.OpenComponent<SxTypography>(0);
                titleContent.AddComponentParameter(1, "Variant", TypographyVariant.H5);
                titleContent.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
                titleContent.CloseComponent();
            }));
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SxStack>(0);
                content.AddComponentParameter(1, "Direction", Direction.Column);
                content.AddComponentParameter(2, "Spacing", SpacingSize.Medium);
                content.AddComponentParameter(3, "ChildContent", fields);
                content.CloseComponent();
                content.AddContent(4, actions);
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        // Returns the footer for a dialog: a text Cancel button that runs cancel, and a solid
        // primary submit button. The submit button is disabled whenever canSubmit is false.
        // canSubmit is read when the fragment is built, so the disabled state updates only on a
        // re-render.
        RenderFragment DialogActions(Action cancel, bool canSubmit, Func<Task> submit, string submitLabel) => actions =>
        {
            actions.OpenComponent<SxDialogActions>(0);
            actions.AddComponentParameter(1, "Alignment", Alignment.End);
            actions.AddComponentParameter(2, "Direction", Direction.Row);
            actions.AddComponentParameter(3, "Spacing", SpacingSize.Small);
            actions.AddComponentParameter(4, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<SxButton>(0);
                buttons.AddComponentParameter(1, "Appearance", ButtonAppearance.Text);
                buttons.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, cancel));
                buttons.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, L["Admin.AccessControl.Cancel"])));
                buttons.CloseComponent();
                buttons.OpenComponent<SxButton>(4);
                buttons.AddComponentParameter(5, "Appearance", ButtonAppearance.Solid);
                buttons.AddComponentParameter(6, "Color", SxColor.Primary);
                buttons.AddComponentParameter(7, "Disabled", !canSubmit);
                buttons.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, submit));
                buttons.AddComponentParameter(9, "ChildContent", (RenderFragment)(text => text.AddContent(0, submitLabel)));
                buttons.CloseComponent();
            }));
            actions.CloseComponent();
        };

        // Emits one outlined, full-width text field in its own region. ValueChanged wraps the
        // setter action, so typing writes straight to the model property.
        void TextField(RenderTreeBuilder builder, int sequence, string? value, Action<string> valueChanged, string label, bool required = false, InputType? inputType = null, bool multiLine = false, string? helperText = null)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<SxTextField>(0);
            builder.AddComponentParameter(1, "Variant", TextFieldVariant.Outlined);
            builder.AddComponentParameter(2, "Value", value);
            builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
            builder.AddComponentParameter(4, "Label", label);
            builder.AddComponentParameter(5, "FullWidth", true);
            // Each optional parameter is added only when it was requested, and each keeps its own
            // fixed sequence number. Leaving out Required, for example, does not shift InputType
            // off sequence 7.
            if (required)
            {
                builder.AddComponentParameter(6, "Required", true);
            }
            // The property pattern unwraps the nullable InputType. When inputType is null, no
            // InputType parameter is passed and the component's default applies.
            if (inputType is { } type)
            {
                builder.AddComponentParameter(7, "InputType", type);
            }
            if (multiLine)
            {
                // A multi-line field always asks for six lines. No caller here can choose a
                // different height.
                builder.AddComponentParameter(8, "MultiLine", true);
                builder.AddComponentParameter(9, "Lines", 6);
            }
            if (helperText is not null)
            {
                builder.AddComponentParameter(10, "HelperText", helperText);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        void SelectOption<TValue>(RenderTreeBuilder builder, int sequence, TValue value)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<SxSelectOption<TValue>>(0);
            builder.AddComponentParameter(1, "Value", value);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, value)));
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }

    /// <summary>
    /// Draws a summary card with the value as the large H4 line above the title. The caption comes
    /// last in muted caption text, which puts the figure before its label visually.
    /// </summary>
    private RenderFragment SummaryCard(string icon, string title, string value, string caption)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "admin-access-control__summary-card");
            builder.AddAttribute(2, CssScope);
            builder.OpenComponent<SxIcon>(3);
            builder.AddComponentParameter(4, "Name", icon);
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(5);
            builder.AddComponentParameter(6, "Variant", TypographyVariant.H4);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(8);
            builder.AddComponentParameter(9, "Variant", TypographyVariant.Subtitle2);
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, title)));
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(11);
            builder.AddComponentParameter(12, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(13, "Class", "sx-text-muted");
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content => content.AddContent(0, caption)));
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Renders the placeholder for an empty list: a large icon, a title and a muted caption. It is
    /// static and internal, so CssScope must itself be static or const, and code elsewhere in the
    /// assembly can use this without a page instance.
    /// </summary>
    internal static RenderFragment EmptyState(string icon, string title, string caption)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "admin-access-control__empty");
            builder.AddAttribute(2, CssScope);
            builder.OpenComponent<SxIcon>(3);
            builder.AddComponentParameter(4, "Name", icon);
            builder.AddComponentParameter(5, "Size", IconSize.Large);
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(6);
            builder.AddComponentParameter(7, "Variant", TypographyVariant.Subtitle2);
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => content.AddContent(0, title)));
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(9);
            builder.AddComponentParameter(10, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(11, "Class", "sx-text-muted");
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content => content.AddContent(0, caption)));
            builder.CloseComponent();
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Maps a user status to a badge colour: Active to Success, Suspended to Warning, and Deleted
    /// to Danger. Any other value falls back to Outline.
    /// </summary>
    private static BadgeAppearance StatusBadge(AccessControlUserStatus status) => status switch
    {
        AccessControlUserStatus.Active => BadgeAppearance.Success,
        AccessControlUserStatus.Suspended => BadgeAppearance.Warning,
        AccessControlUserStatus.Deleted => BadgeAppearance.Danger,
        _ => BadgeAppearance.Outline
    };

    /// <summary>
    /// Maps an invitation status the same way: Pending to Warning, Accepted to Success, and Revoked
    /// to Danger. Every other status gets Outline.
    /// </summary>
    private static BadgeAppearance InvitationBadge(AccessInvitationStatus status) => status switch
    {
        AccessInvitationStatus.Pending => BadgeAppearance.Warning,
        AccessInvitationStatus.Accepted => BadgeAppearance.Success,
        AccessInvitationStatus.Revoked => BadgeAppearance.Danger,
        _ => BadgeAppearance.Outline
    };

    /// <summary>
    /// Only Deny counts as negative. Every other effect shows as Success, the same split
    /// RoleBindingChip uses for its badge.
    /// </summary>
    private static BadgeAppearance EffectBadge(AccessBindingEffect effect) =>
        effect == AccessBindingEffect.Deny ? BadgeAppearance.Danger : BadgeAppearance.Success;

    /// <summary>
    /// Denied, Revoked and KillSwitched audit events all share Warning. Every other event kind is
    /// shown neutrally with Outline.
    /// </summary>
    private static BadgeAppearance AuditBadge(AccessAuditEventKind kind) => kind switch
    {
        AccessAuditEventKind.Denied => BadgeAppearance.Warning,
        AccessAuditEventKind.Revoked => BadgeAppearance.Warning,
        AccessAuditEventKind.KillSwitched => BadgeAppearance.Warning,
        _ => BadgeAppearance.Outline
    };

    /// <summary>
    /// Critical maps to Danger, High to Warning and Medium to Info. Any lower or unlisted risk
    /// level gets Outline.
    /// </summary>
    internal static BadgeAppearance RiskBadge(AccessRiskLevel risk) => risk switch
    {
        AccessRiskLevel.Critical => BadgeAppearance.Danger,
        AccessRiskLevel.High => BadgeAppearance.Warning,
        AccessRiskLevel.Medium => BadgeAppearance.Info,
        _ => BadgeAppearance.Outline
    };
}
