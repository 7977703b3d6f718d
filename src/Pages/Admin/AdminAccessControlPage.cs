/*
 * Builds the admin access-control screen by hand with RenderTreeBuilder calls and serves it at
 * eight routes. Every route maps to this same component, and the model's view flags decide which
 * parts appear. BuildRenderTree wraps everything in an SxAuthGuard. The authorised branch holds an
 * SxModelHost, which hands an AdminAccessControlPageModel to RenderPage, and RenderPage passes it
 * on to RenderBody. RenderBody picks the loading state or the full view, then calls one
 * Render*Section method for each section flag the model sets. All state is read from that one
 * model, and every button forwards to a model method. Most buttons are disabled unless
 * CanManageAccessControl holds and no mutation is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.AccessControl;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;

namespace BrinoRex.Admin.Pages.Admin;

[Route("/admin/access-control")]
[Route("/admin/access-control/people")]
[Route("/admin/access-control/groups")]
[Route("/admin/access-control/roles")]
[Route("/admin/access-control/invitations")]
[Route("/admin/access-control/app-access")]
[Route("/admin/access-control/features")]
[Route("/admin/access-control/administration")]
public partial class AdminAccessControlPage : LocalizedComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to each plain element below so that scoped stylesheet rules
    /// keyed on this attribute match. Renaming it or leaving it off an element drops that element's
    /// scoped styling.
    /// </summary>
    private const string CssScope = "b-sknk793d5r";

    /// <summary>
    /// Each builder call site uses a fixed sequence number, which Blazor's diff uses to match
    /// frames between renders. Keep a number tied to its call when code moves. Numbers inside loops
    /// repeat for every item, and that is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The guard is the outermost frame. Its ChildContent holds the model host and page, and
        // its UnauthorizedContent is supplied further down.
        builder.OpenComponent<SxAuthGuard>(0);
        // False means the guard is not asked to redirect. The warning built by
        // RenderUnauthorizedContent is what an unauthorised visitor is given instead.
        builder.AddComponentParameter(1, "RedirectToLogin", false);
        builder.AddAttribute(2, "ChildContent", new RenderFragment(guard =>
        {
            // The host is typed to the page model. Its templated ChildContent receives a model
            // instance, and RenderPage renders that instance.
            guard.OpenComponent<SxModelHost<AdminAccessControlPageModel>>(3);
            // The fixed key "admin-access-control" is what the host is given to identify this
            // page's model. Changing it changes which model entry the host works with.
            guard.AddComponentParameter(4, "ModelKey", "admin-access-control");
            // CreateModel is passed as a Func of IServiceProvider, so the model is built from
            // whatever services the host provides it.
            guard.AddComponentParameter(5, "ModelFactory", new Func<IServiceProvider, AdminAccessControlPageModel>(CreateModel));
            // The curried lambda turns each model the host supplies into a plain RenderFragment
            // that calls RenderPage with that model.
            guard.AddAttribute(6, "ChildContent", new RenderFragment<AdminAccessControlPageModel>(model => page => RenderPage(page, model)));
            guard.CloseComponent();
        }));
        // Set on the guard itself, outside the model host, so the unauthorised view is built
        // without any page model.
        builder.AddAttribute(868, "UnauthorizedContent", new RenderFragment(RenderUnauthorizedContent));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the page chrome: a header, then a filled section holding a filled page box whose
    /// contents come from RenderBody. Runs on every render the host triggers.
    /// </summary>
    private void RenderPage(RenderTreeBuilder page, AdminAccessControlPageModel model)
    {
        // Keeps the instance field pointing at the model used for this render, so it is updated
        // again whenever the host renders the page with a model.
        this.model = model;
        page.OpenComponent<SxPageHeader>(7);
        // Title and description use the same L keys as RenderUnauthorizedContent, so both views
        // show the same header.
        page.AddComponentParameter(8, "Title", L["Admin.AccessControl.Title"]);
        page.AddComponentParameter(9, "Description", L["Admin.AccessControl.Subtitle"]);
        page.AddComponentParameter(10, "Icon", "user-shield");
        page.CloseComponent();
        // Whitespace text between the header and the section. It only adds inline spacing in the
        // markup.
        page.AddMarkupContent(11, "\n\n                ");
        page.OpenComponent<SxSection>(12);
        page.AddComponentParameter(13, "GutterSize", ControlSize.Large);
        page.AddComponentParameter(14, "Fill", true);
        // The section's child fragment closes over the model passed in, not over the instance
        // field.
        page.AddAttribute(15, "ChildContent", new RenderFragment(section =>
        {
            section.OpenComponent<SxPageBox>(16);
            section.AddComponentParameter(17, "Fill", true);
            // RenderBody runs inside the page box fragment, so it is re-executed whenever the box
            // renders its child content.
            section.AddAttribute(18, "ChildContent", new RenderFragment(body => RenderBody(body, model)));
            section.CloseComponent();
        }));
        page.CloseComponent();
    }

    /// <summary>
    /// Emits the root div. While IsLoading is set, only a spinner with a caption is shown.
    /// Otherwise the order is: role dialog header part, error and success bars, view nav, overview
    /// summary and map, toolbar, the section grid, the administration component, and last the
    /// dialogs.
    /// </summary>
    private void RenderBody(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(19, "div");
        body.AddAttribute(20, "class", "admin-access-control");
        // The root div and every nested plain element carry CssScope; components receive it only
        // if they forward attributes.
        body.AddAttribute(21, CssScope);
        // While loading, nothing else is rendered: no messages, no navigation, no sections and no
        // dialogs.
        if (model.IsLoading)
        {
            body.OpenElement(22, "div");
            body.AddAttribute(23, "class", "admin-access-control__loading");
            body.AddAttribute(24, CssScope);
            body.OpenComponent<SxProgressRing>(25);
            body.AddComponentParameter(26, "Size", ControlSize.Small);
            body.CloseComponent();
            body.AddMarkupContent(27, "\n                                    ");
            body.OpenComponent<SxTypography>(28);
            body.AddComponentParameter(29, "Variant", TypographyVariant.Caption);
            body.AddAttribute(30, "ChildContent", new RenderFragment(child => child.AddContent(31, L["Common.Loading"])));
            body.CloseComponent();
            body.CloseElement();
        }
        else
        {
            // The role dialogs component is given the whole model and asked only for its
            // HeaderPart, so it appears at the top of the loaded view, above the message bars.
            body.OpenComponent<AdminAccessControlRoleDialogs>(869);
            body.AddComponentParameter(870, "Model", model);
            body.AddComponentParameter(871, "Part", AdminAccessControlRoleDialogs.HeaderPart);
            body.CloseComponent();
            // A null, empty or whitespace-only message renders nothing. The error and success bars
            // are independent, so both show if both messages are set, error first.
            if (!string.IsNullOrWhiteSpace(model.ErrorMessage))
            {
                body.OpenComponent<SxMessageBar>(32);
                body.AddComponentParameter(33, "Intent", MessageIntent.Error);
                body.AddAttribute(34, "ChildContent", new RenderFragment(child => child.AddContent(35, model.ErrorMessage)));
                body.CloseComponent();
            }
            if (!string.IsNullOrWhiteSpace(model.SuccessMessage))
            {
                body.OpenComponent<SxMessageBar>(36);
                body.AddComponentParameter(37, "Intent", MessageIntent.Success);
                body.AddAttribute(38, "ChildContent", new RenderFragment(child => child.AddContent(39, model.SuccessMessage)));
                body.CloseComponent();
            }
            // AccessControlViewNav returns a fragment built from the model. It appears in every
            // loaded view, above the overview cards.
            body.AddContent(40, AccessControlViewNav(model));
            // Summary cards and the model map exist only in the overview view. Other views start
            // straight at the toolbar.
            if (model.IsOverviewView)
            {
                body.OpenElement(41, "div");
                body.AddAttribute(42, "class", "admin-access-control__summary");
                body.AddAttribute(43, CssScope);
                // The big number is the total People count, and the subtitle is given
                // ActivePeopleCount. For example, 12 people with 9 active shows 12, with 9 passed
                // into the ActivePeople text.
                body.AddContent(44, SummaryCard("users", L["Admin.AccessControl.People"], model.People.Count.ToString(), L["Admin.AccessControl.ActivePeople", model.ActivePeopleCount]));
                body.AddMarkupContent(45, "\n                                        ");
                // Group total, with the number of group memberships as the second figure.
                body.AddContent(46, SummaryCard("users-rectangle", L["Admin.AccessControl.Groups"], model.Groups.Count.ToString(), L["Admin.AccessControl.GroupMemberships", model.GroupMemberships.Count]));
                body.AddMarkupContent(47, "\n                                        ");
                // Role total, with the number of role bindings as the second figure.
                body.AddContent(48, SummaryCard("user-shield", L["Admin.AccessControl.Roles"], model.Roles.Count.ToString(), L["Admin.AccessControl.RoleBindings", model.RoleBindings.Count]));
                body.AddMarkupContent(49, "\n                                        ");
                // FeatureCount and HighRiskFeatureCount come from separate model properties, not
                // from FeatureDomains here.
                body.AddContent(50, SummaryCard("sitemap", L["Admin.AccessControl.Features"], model.FeatureCount.ToString(), L["Admin.AccessControl.HighRiskFeatures", model.HighRiskFeatureCount]));
                body.AddMarkupContent(51, "\n                                        ");
                // This card's number is PendingInvitationCount, while the Invitations panel badge
                // shows Invitations.Count. The two can differ when some invitations are not
                // pending.
                body.AddContent(52, SummaryCard("envelope-open-text", L["Admin.AccessControl.Invitations"], model.PendingInvitationCount.ToString(), L["Admin.AccessControl.PendingInvitations"]));
                body.AddMarkupContent(53, "\n                                        ");
                // The workdesk access number and the app role binding count are both read from the
                // model. The same AppRoleBindingCount also drives the App Access panel badge and
                // its empty state.
                body.AddContent(54, SummaryCard("briefcase", L["Admin.AccessControl.WorkdeskAccess"], model.WorkdeskAccessCount.ToString(), L["Admin.AccessControl.AppRoleBindings", model.AppRoleBindingCount]));
                body.CloseElement();
                // The access model map follows the card strip, still inside the overview-only
                // branch.
                body.AddContent(55, AccessModelMap(model));
            }
            // The toolbar appears in every loaded view, above the section grid.
            body.AddContent(56, AccessToolbar(model));
            body.OpenElement(57, "div");
            // The focused modifier is added when IsFocusedView is true. Otherwise the string ends
            // in a trailing space, which browsers ignore in class lists.
            body.AddAttribute(58, "class", "admin-access-control__grid " + (model.IsFocusedView ? "admin-access-control__grid--focused" : ""));
            body.AddAttribute(59, CssScope);
            // Each ShouldShow flag is checked on its own, so any mix of sections can appear. They
            // always appear in this fixed order: people, groups, roles, invitations, features, app
            // access, then audit.
            if (model.ShouldShowPeopleSection)
            {
                RenderPeopleSection(body, model);
            }
            if (model.ShouldShowGroupsSection)
            {
                RenderGroupsSection(body, model);
            }
            if (model.ShouldShowRolesSection)
            {
                RenderRolesSection(body, model);
            }
            if (model.ShouldShowInvitationsSection)
            {
                RenderInvitationsSection(body, model);
            }
            if (model.ShouldShowFeaturesSection)
            {
                RenderFeaturesSection(body, model);
            }
            if (model.ShouldShowAppAccessSection)
            {
                RenderAppAccessSection(body, model);
            }
            // The audit panel is tied to the overview flag rather than a section flag, so it is
            // the grid's last panel only on the overview.
            if (model.IsOverviewView)
            {
                RenderAuditSection(body, model);
            }
            // The grid closes here, so the administration component sits below the grid rather
            // than inside it.
            body.CloseElement();
            // Only the administration view renders this component.
            if (model.IsAdministrationView)
            {
                body.OpenComponent<AdminAccessControlAdministration>(886);
                // The parameter name comes from nameof on the component's model member, so
                // renaming that member keeps this binding in step.
                body.AddComponentParameter(887, nameof(AdminAccessControlAdministration.model), model);
                body.CloseComponent();
            }
            // Dialogs are added last, inside the root div, in every loaded view, whichever
            // sections are visible.
            body.AddContent(867, CreateDialogs(model));
        }
        // Closes the root div opened at the top, for both the loading and the loaded branch.
        body.CloseElement();
    }

    /// <summary>
    /// Renders one wide panel: a header with the People count, then either an empty state or one
    /// row per person. Each row holds the identity, a status badge, action buttons, and a
    /// three-block relationship grid of groups, direct roles and inherited roles.
    /// </summary>
    private void RenderPeopleSection(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(60, "section");
        body.AddAttribute(61, "class", "admin-access-control__panel admin-access-control__panel--wide");
        body.AddAttribute(62, CssScope);
        body.OpenElement(63, "div");
        body.AddAttribute(64, "class", "admin-access-control__panel-header");
        body.AddAttribute(65, CssScope);
        body.OpenComponent<SxTypography>(66);
        body.AddComponentParameter(67, "Variant", TypographyVariant.Title3);
        body.AddAttribute(68, "ChildContent", new RenderFragment(child => child.AddContent(69, L["Admin.AccessControl.People"])));
        body.CloseComponent();
        body.AddMarkupContent(70, "\n                                            ");
        body.OpenComponent<SxBadge>(71);
        body.AddComponentParameter(72, "Appearance", BadgeAppearance.Neutral);
        body.AddAttribute(73, "ChildContent", new RenderFragment(child => child.AddContent(74, model.People.Count)));
        body.CloseComponent();
        body.CloseElement();
        // With no people, only the EmptyState fragment follows the header, and no list div is
        // emitted.
        if (model.People.Count == 0)
        {
            body.AddContent(75, EmptyState("users", L["Admin.AccessControl.NoPeople"], L["Admin.AccessControl.NoPeopleHint"]));
        }
        else
        {
            body.OpenElement(76, "div");
            body.AddAttribute(77, "class", "admin-access-control__list");
            body.AddAttribute(78, CssScope);
            // Rows are matched on re-render by position, because the same sequence numbers repeat
            // and no key is set. If the People order changes, existing rows are updated in place.
            foreach (var user in model.People)
            {
                // The three lookups run once per person per render and are reused below, so each
                // model query is not repeated inside the markup.
                var groupMemberships = model.GetUserGroupMemberships(user.Id);
                var directRoles = model.GetDirectUserRoleBindings(user.Id);
                // Inherited bindings are kept in a separate list from direct ones, and each list
                // gets its own block and empty placeholder.
                var inheritedRoles = model.GetInheritedUserRoleBindings(user.Id);
                body.OpenElement(79, "div");
                body.AddAttribute(80, "class", "admin-access-control__principal-row");
                body.AddAttribute(81, CssScope);
                body.OpenElement(82, "div");
                body.AddAttribute(83, "class", "admin-access-control__row-main");
                body.AddAttribute(84, CssScope);
                body.OpenElement(85, "div");
                body.AddAttribute(86, "class", "admin-access-control__identity");
                body.AddAttribute(87, CssScope);
                body.OpenComponent<SxTypography>(88);
                body.AddComponentParameter(89, "Variant", TypographyVariant.BodyStrong);
                body.AddAttribute(90, "ChildContent", new RenderFragment(child => child.AddContent(91, user.DisplayName)));
                body.CloseComponent();
                body.AddMarkupContent(92, "\n                                                                ");
                body.OpenComponent<SxTypography>(93);
                body.AddComponentParameter(94, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(95, "Class", "sx-text-muted");
                body.AddAttribute(96, "ChildContent", new RenderFragment(child => child.AddContent(97, user.Email)));
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(98, "\n                                                            ");
                body.OpenElement(99, "div");
                body.AddAttribute(100, "class", "admin-access-control__row-actions");
                body.AddAttribute(101, CssScope);
                body.OpenComponent<SxBadge>(102);
                // StatusBadge picks the badge appearance from the status, while the text is the
                // status value itself.
                body.AddComponentParameter(103, "Appearance", StatusBadge(user.Status));
                body.AddAttribute(104, "ChildContent", new RenderFragment(child => child.AddContent(105, user.Status)));
                body.CloseComponent();
                body.AddMarkupContent(106, "\n                                                                ");
                body.OpenComponent<SxButton>(107);
                body.AddComponentParameter(108, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(109, "Size", ControlSize.Small);
                body.AddComponentParameter(110, "IconStart", "key");
                // This Disabled rule is shared by almost every mutating button. The button is off
                // when the user lacks CanManageAccessControl or when a mutation is in flight,
                // which stops a second click during a pending change.
                body.AddComponentParameter(111, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                // Since C# 5 the foreach variable is a fresh copy each iteration, so every row's
                // lambda captures its own user. EventCallback with this as receiver re-renders the
                // page after the handler returns, and after any returned Task completes.
                body.AddComponentParameter(112, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenGrantRoleForUser(user.Id)));
                body.AddAttribute(113, "ChildContent", new RenderFragment(child => child.AddContent(114, L["Admin.AccessControl.AssignRole"])));
                body.CloseComponent();
                body.AddMarkupContent(115, "\n                                                                ");
                body.OpenComponent<SxButton>(116);
                body.AddComponentParameter(117, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(118, "Size", ControlSize.Small);
                body.AddComponentParameter(119, "IconStart", "ban");
                body.AddComponentParameter(120, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                body.AddComponentParameter(121, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenDenyRoleForUser(user.Id)));
                body.AddAttribute(122, "ChildContent", new RenderFragment(child => child.AddContent(123, L["Admin.AccessControl.DenyRole"])));
                body.CloseComponent();
                body.AddMarkupContent(124, "\n                                                                ");
                body.OpenComponent<SxButton>(125);
                body.AddComponentParameter(126, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(127, "Size", ControlSize.Small);
                body.AddComponentParameter(128, "IconStart", "users-rectangle");
                // Add to group is also disabled when no groups exist, since there would be nothing
                // to join.
                body.AddComponentParameter(129, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.Groups.Count == 0);
                body.AddComponentParameter(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenAddGroupMemberForUser(user.Id)));
                body.AddAttribute(131, "ChildContent", new RenderFragment(child => child.AddContent(132, L["Admin.AccessControl.AddToGroup"])));
                body.CloseComponent();
                body.AddMarkupContent(133, "\n                                                                ");
                body.OpenComponent<SxButton>(134);
                body.AddComponentParameter(135, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(136, "Size", ControlSize.Small);
                body.AddComponentParameter(137, "IconStart", "pen");
                body.AddComponentParameter(138, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                // Edit passes the whole user record, while the other actions pass only user.Id.
                body.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenEditPerson(user)));
                body.AddAttribute(140, "ChildContent", new RenderFragment(child => child.AddContent(141, L["Common.Edit"])));
                body.CloseComponent();
                // Status decides the lifecycle button. Active gets Suspend, Deleted gets nothing,
                // and any other status gets Activate. For example, a suspended user shows Activate
                // and Delete, while a deleted user shows neither button and no Delete.
                if (user.Status == AccessControlUserStatus.Active)
                {
                    body.OpenComponent<SxButton>(142);
                    body.AddComponentParameter(143, "Appearance", ButtonAppearance.Subtle);
                    body.AddComponentParameter(144, "Size", ControlSize.Small);
                    body.AddComponentParameter(145, "IconStart", "pause");
                    body.AddComponentParameter(146, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                    // The handler returns whatever SuspendPersonAsync returns, so an async result
                    // is awaited by the event callback before the re-render.
                    body.AddComponentParameter(147, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SuspendPersonAsync(user.Id)));
                    body.AddAttribute(148, "ChildContent", new RenderFragment(child => child.AddContent(149, L["Admin.AccessControl.Suspend"])));
                    body.CloseComponent();
                }
                else if (user.Status != AccessControlUserStatus.Deleted)
                {
                    body.OpenComponent<SxButton>(150);
                    body.AddComponentParameter(151, "Appearance", ButtonAppearance.Subtle);
                    body.AddComponentParameter(152, "Size", ControlSize.Small);
                    body.AddComponentParameter(153, "IconStart", "play");
                    body.AddComponentParameter(154, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                    body.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ActivatePersonAsync(user.Id)));
                    body.AddAttribute(156, "ChildContent", new RenderFragment(child => child.AddContent(157, L["Admin.AccessControl.Activate"])));
                    body.CloseComponent();
                }
                // Delete is offered for every status except Deleted, so it also shows for
                // suspended or pending people.
                if (user.Status != AccessControlUserStatus.Deleted)
                {
                    body.OpenComponent<SxButton>(158);
                    body.AddComponentParameter(159, "Appearance", ButtonAppearance.Subtle);
                    body.AddComponentParameter(160, "Size", ControlSize.Small);
                    body.AddComponentParameter(161, "IconStart", "trash");
                    body.AddComponentParameter(162, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                    body.AddComponentParameter(163, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.DeletePersonAsync(user.Id)));
                    body.AddAttribute(164, "ChildContent", new RenderFragment(child => child.AddContent(165, L["Common.Delete"])));
                    body.CloseComponent();
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(166, "\n                                                        ");
                body.OpenElement(167, "div");
                body.AddAttribute(168, "class", "admin-access-control__relationship-grid");
                body.AddAttribute(169, CssScope);
                body.OpenElement(170, "div");
                body.AddAttribute(171, "class", "admin-access-control__relationship-block");
                body.AddAttribute(172, CssScope);
                body.OpenComponent<SxTypography>(173);
                body.AddComponentParameter(174, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(175, "Class", "sx-text-muted");
                body.AddAttribute(176, "ChildContent", new RenderFragment(child => child.AddContent(177, L["Admin.AccessControl.Groups"])));
                body.CloseComponent();
                body.AddMarkupContent(178, "\n                                                                ");
                body.OpenElement(179, "div");
                body.AddAttribute(180, "class", "admin-access-control__chips");
                body.AddAttribute(181, CssScope);
                // The placeholder is emitted only for an empty list. The loop below then adds
                // nothing, so the two never appear together.
                if (groupMemberships.Count == 0)
                {
                    body.OpenElement(182, "span");
                    body.AddAttribute(183, "class", "admin-access-control__empty-chip");
                    body.AddAttribute(184, CssScope);
                    body.AddContent(185, L["Admin.AccessControl.NoGroupsAssigned"]);
                    body.CloseElement();
                }
                // One chip per membership, labelled through GetGroupLabel so the group id is shown
                // by its label.
                foreach (var membership in groupMemberships)
                {
                    body.OpenElement(186, "span");
                    body.AddAttribute(187, "class", "admin-access-control__chip");
                    body.AddAttribute(188, CssScope);
                    body.OpenElement(189, "span");
                    body.AddAttribute(190, CssScope);
                    body.AddContent(191, model.GetGroupLabel(membership.GroupId));
                    body.CloseElement();
                    body.AddMarkupContent(192, "\n                                                                            ");
                    body.OpenComponent<SxButton>(193);
                    body.AddComponentParameter(194, "Appearance", ButtonAppearance.Subtle);
                    body.AddComponentParameter(195, "Size", ControlSize.Small);
                    body.AddComponentParameter(196, "IconStart", "xmark");
                    body.AddComponentParameter(197, "Title", L["Common.Remove"]);
                    body.AddComponentParameter(198, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                    // Removal uses the membership's own GroupId and UserId. The groups panel
                    // instead pairs group.Id with the member's UserId.
                    body.AddComponentParameter(199, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.RemoveGroupMemberAsync(membership.GroupId, membership.UserId)));
                    body.CloseComponent();
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(200, "\n                                                            ");
                body.OpenElement(201, "div");
                body.AddAttribute(202, "class", "admin-access-control__relationship-block");
                body.AddAttribute(203, CssScope);
                body.OpenComponent<SxTypography>(204);
                body.AddComponentParameter(205, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(206, "Class", "sx-text-muted");
                body.AddAttribute(207, "ChildContent", new RenderFragment(child => child.AddContent(208, L["Admin.AccessControl.DirectRoles"])));
                body.CloseComponent();
                body.AddMarkupContent(209, "\n                                                                ");
                body.OpenElement(210, "div");
                body.AddAttribute(211, "class", "admin-access-control__chips");
                body.AddAttribute(212, CssScope);
                // Same placeholder-or-chips pattern as the groups block, for direct role bindings.
                if (directRoles.Count == 0)
                {
                    body.OpenElement(213, "span");
                    body.AddAttribute(214, "class", "admin-access-control__empty-chip");
                    body.AddAttribute(215, CssScope);
                    body.AddContent(216, L["Admin.AccessControl.NoDirectRoles"]);
                    body.CloseElement();
                }
                foreach (var binding in directRoles)
                {
                    // Direct bindings pass the flag pair true, false to RoleBindingChip. Inherited
                    // ones pass false, true, and the roles panel passes true, true, so keep each
                    // pair matched to its block.
                    body.AddContent(217, RoleBindingChip(model, binding, true, false));
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(218, "\n                                                            ");
                body.OpenElement(219, "div");
                body.AddAttribute(220, "class", "admin-access-control__relationship-block");
                body.AddAttribute(221, CssScope);
                body.OpenComponent<SxTypography>(222);
                body.AddComponentParameter(223, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(224, "Class", "sx-text-muted");
                body.AddAttribute(225, "ChildContent", new RenderFragment(child => child.AddContent(226, L["Admin.AccessControl.InheritedRoles"])));
                body.CloseComponent();
                body.AddMarkupContent(227, "\n                                                                ");
                body.OpenElement(228, "div");
                body.AddAttribute(229, "class", "admin-access-control__chips");
                body.AddAttribute(230, CssScope);
                // Inherited roles use their own empty text, so an empty block reads differently
                // from an empty direct-roles block.
                if (inheritedRoles.Count == 0)
                {
                    body.OpenElement(231, "span");
                    body.AddAttribute(232, "class", "admin-access-control__empty-chip");
                    body.AddAttribute(233, CssScope);
                    body.AddContent(234, L["Admin.AccessControl.NoInheritedRoles"]);
                    body.CloseElement();
                }
                foreach (var binding in inheritedRoles)
                {
                    // Chips for inherited bindings come from the list computed for this user
                    // before the row opened.
                    body.AddContent(235, RoleBindingChip(model, binding, false, true));
                }
                body.CloseElement();
                body.CloseElement();
                // These four closes end, in order: the inherited-roles block, the relationship
                // grid, the principal row, and one more level. Keep the counts balanced against
                // the opens above if markup is added.
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
        }
        body.CloseElement();
    }

    /// <summary>
    /// Renders the groups panel. The header carries a count badge and an Add member action,
    /// followed by an empty state or one row per group. Each row shows the name, a kind and
    /// member-count caption, actions, a role-grants block and a members block.
    /// </summary>
    private void RenderGroupsSection(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(236, "section");
        body.AddAttribute(237, "class", "admin-access-control__panel");
        body.AddAttribute(238, CssScope);
        body.OpenElement(239, "div");
        body.AddAttribute(240, "class", "admin-access-control__panel-header");
        body.AddAttribute(241, CssScope);
        body.OpenComponent<SxTypography>(242);
        body.AddComponentParameter(243, "Variant", TypographyVariant.Title3);
        body.AddAttribute(244, "ChildContent", new RenderFragment(child => child.AddContent(245, L["Admin.AccessControl.Groups"])));
        body.CloseComponent();
        body.AddMarkupContent(246, "\n                                            ");
        body.OpenComponent<SxBadge>(247);
        body.AddComponentParameter(248, "Appearance", BadgeAppearance.Neutral);
        body.AddAttribute(249, "ChildContent", new RenderFragment(child => child.AddContent(250, model.Groups.Count)));
        body.CloseComponent();
        body.CloseElement();
        body.AddMarkupContent(251, "\n                                        ");
        body.OpenElement(252, "div");
        body.AddAttribute(253, "class", "admin-access-control__panel-actions");
        body.AddAttribute(254, CssScope);
        body.OpenComponent<SxButton>(255);
        body.AddComponentParameter(256, "Appearance", ButtonAppearance.Secondary);
        body.AddComponentParameter(257, "Size", ControlSize.Small);
        body.AddComponentParameter(258, "IconStart", "user-plus");
        // The panel-level Add member needs at least one group and one person. With 3 groups and 0
        // people it stays disabled.
        body.AddComponentParameter(259, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.Groups.Count == 0 || model.People.Count == 0);
        // Opens the add-member dialog with no group or person preselected, unlike the per-row
        // buttons that pass an id.
        body.AddComponentParameter(260, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetAddGroupMemberDialogOpen(true)));
        body.AddAttribute(261, "ChildContent", new RenderFragment(child => child.AddContent(262, L["Admin.AccessControl.AddMember"])));
        body.CloseComponent();
        body.CloseElement();
        // With no groups, only the empty state follows, though the Add member button above still
        // renders, disabled.
        if (model.Groups.Count == 0)
        {
            body.AddContent(263, EmptyState("users-rectangle", L["Admin.AccessControl.NoGroups"], L["Admin.AccessControl.NoGroupsHint"]));
        }
        else
        {
            body.OpenElement(264, "div");
            body.AddAttribute(265, "class", "admin-access-control__list");
            body.AddAttribute(266, CssScope);
            foreach (var group in model.Groups)
            {
                // Both lists are fetched once per group per render and reused in the two
                // relationship blocks.
                var groupRoleBindings = model.GetGroupRoleBindings(group.Id);
                var groupMembers = model.GetGroupMembers(group.Id);
                body.OpenElement(267, "div");
                body.AddAttribute(268, "class", "admin-access-control__block-row");
                body.AddAttribute(269, CssScope);
                body.OpenElement(270, "div");
                body.AddAttribute(271, "class", "admin-access-control__row-main");
                body.AddAttribute(272, CssScope);
                body.OpenElement(273, "div");
                body.AddAttribute(274, CssScope);
                body.OpenComponent<SxTypography>(275);
                body.AddComponentParameter(276, "Variant", TypographyVariant.BodyStrong);
                body.AddAttribute(277, "ChildContent", new RenderFragment(child => child.AddContent(278, group.Name)));
                body.CloseComponent();
                body.AddMarkupContent(279, "\n                                                                ");
                body.OpenComponent<SxTypography>(280);
                body.AddComponentParameter(281, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(282, "Class", "sx-text-muted");
                body.AddAttribute(283, "ChildContent", new RenderFragment(child =>
                {
                    // The caption is kind, a middle dot, the member count, a space and the L entry
                    // for Members. For example, a group of kind Team with 4 members produces "Team
                    // · 4 " followed by that entry.
                    child.AddContent(284, group.Kind);
                    child.AddMarkupContent(285, " · ");
                    // The count comes from GroupMemberCount, a separate call from the
                    // GetGroupMembers list used for the chips further down.
                    child.AddContent(286, model.GroupMemberCount(group.Id));
                    child.AddContent(287, " ");
                    child.AddContent(288, L["Admin.AccessControl.Members"]);
                }));
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(289, "\n                                                            ");
                body.OpenElement(290, "div");
                body.AddAttribute(291, "class", "admin-access-control__row-actions");
                body.AddAttribute(292, CssScope);
                body.OpenComponent<SxButton>(293);
                body.AddComponentParameter(294, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(295, "Size", ControlSize.Small);
                body.AddComponentParameter(296, "IconStart", "key");
                body.AddComponentParameter(297, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                body.AddComponentParameter(298, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenGrantRoleForGroup(group.Id)));
                body.AddAttribute(299, "ChildContent", new RenderFragment(child => child.AddContent(300, L["Admin.AccessControl.AssignRole"])));
                body.CloseComponent();
                body.AddMarkupContent(301, "\n                                                                ");
                body.OpenComponent<SxButton>(302);
                body.AddComponentParameter(303, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(304, "Size", ControlSize.Small);
                body.AddComponentParameter(305, "IconStart", "ban");
                body.AddComponentParameter(306, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                body.AddComponentParameter(307, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenDenyRoleForGroup(group.Id)));
                body.AddAttribute(308, "ChildContent", new RenderFragment(child => child.AddContent(309, L["Admin.AccessControl.DenyRole"])));
                body.CloseComponent();
                body.AddMarkupContent(310, "\n                                                                ");
                body.OpenComponent<SxButton>(311);
                body.AddComponentParameter(312, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(313, "Size", ControlSize.Small);
                body.AddComponentParameter(314, "IconStart", "user-plus");
                // Adding a member to a specific group only needs some person to exist.
                body.AddComponentParameter(315, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count == 0);
                body.AddComponentParameter(316, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenAddGroupMemberForGroup(group.Id)));
                body.AddAttribute(317, "ChildContent", new RenderFragment(child => child.AddContent(318, L["Admin.AccessControl.AddMember"])));
                body.CloseComponent();
                body.AddMarkupContent(319, "\n                                                                ");
                body.OpenComponent<SxButton>(320);
                body.AddComponentParameter(321, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(322, "Size", ControlSize.Small);
                body.AddComponentParameter(323, "IconStart", "trash");
                body.AddComponentParameter(324, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                // Group deletion has no status or system check here. Only the shared Disabled rule
                // limits it.
                body.AddComponentParameter(325, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.DeleteGroupAsync(group.Id)));
                body.AddAttribute(326, "ChildContent", new RenderFragment(child => child.AddContent(327, L["Common.Delete"])));
                body.CloseComponent();
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(328, "\n                                                        ");
                body.OpenElement(329, "div");
                body.AddAttribute(330, "class", "admin-access-control__relationship-grid admin-access-control__relationship-grid--two");
                body.AddAttribute(331, CssScope);
                body.OpenElement(332, "div");
                body.AddAttribute(333, "class", "admin-access-control__relationship-block");
                body.AddAttribute(334, CssScope);
                body.OpenComponent<SxTypography>(335);
                body.AddComponentParameter(336, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(337, "Class", "sx-text-muted");
                body.AddAttribute(338, "ChildContent", new RenderFragment(child => child.AddContent(339, L["Admin.AccessControl.RoleGrants"])));
                body.CloseComponent();
                body.AddMarkupContent(340, "\n                                                                ");
                body.OpenElement(341, "div");
                body.AddAttribute(342, "class", "admin-access-control__chips");
                body.AddAttribute(343, CssScope);
                // Role grants held by the group, or a placeholder when there are none.
                if (groupRoleBindings.Count == 0)
                {
                    body.OpenElement(344, "span");
                    body.AddAttribute(345, "class", "admin-access-control__empty-chip");
                    body.AddAttribute(346, CssScope);
                    body.AddContent(347, L["Admin.AccessControl.NoRoleGrants"]);
                    body.CloseElement();
                }
                foreach (var binding in groupRoleBindings)
                {
                    // Grant chips here use the same flag pair as a person's direct roles.
                    body.AddContent(348, RoleBindingChip(model, binding, true, false));
                }
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(349, "\n                                                            ");
                body.OpenElement(350, "div");
                body.AddAttribute(351, "class", "admin-access-control__relationship-block");
                body.AddAttribute(352, CssScope);
                body.OpenComponent<SxTypography>(353);
                body.AddComponentParameter(354, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(355, "Class", "sx-text-muted");
                body.AddAttribute(356, "ChildContent", new RenderFragment(child => child.AddContent(357, L["Admin.AccessControl.Members"])));
                body.CloseComponent();
                body.AddMarkupContent(358, "\n                                                                ");
                body.OpenElement(359, "div");
                body.AddAttribute(360, "class", "admin-access-control__chips");
                body.AddAttribute(361, CssScope);
                if (groupMembers.Count == 0)
                {
                    body.OpenElement(362, "span");
                    body.AddAttribute(363, "class", "admin-access-control__empty-chip");
                    body.AddAttribute(364, CssScope);
                    body.AddContent(365, L["Admin.AccessControl.NoMembers"]);
                    body.CloseElement();
                }
                foreach (var membership in groupMembers)
                {
                    body.OpenElement(366, "span");
                    body.AddAttribute(367, "class", "admin-access-control__chip");
                    body.AddAttribute(368, CssScope);
                    body.OpenElement(369, "span");
                    body.AddAttribute(370, CssScope);
                    // Members are labelled through GetUserLabel from their UserId.
                    body.AddContent(371, model.GetUserLabel(membership.UserId));
                    body.CloseElement();
                    body.AddMarkupContent(372, "\n                                                                            ");
                    body.OpenComponent<SxButton>(373);
                    body.AddComponentParameter(374, "Appearance", ButtonAppearance.Subtle);
                    body.AddComponentParameter(375, "Size", ControlSize.Small);
                    body.AddComponentParameter(376, "IconStart", "xmark");
                    body.AddComponentParameter(377, "Title", L["Common.Remove"]);
                    body.AddComponentParameter(378, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                    // Removal pairs this row's group.Id with the member's UserId.
                    body.AddComponentParameter(379, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.RemoveGroupMemberAsync(group.Id, membership.UserId)));
                    body.CloseComponent();
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
        }
        body.CloseElement();
    }

    /// <summary>
    /// Renders the roles panel: a count badge, then one row per role with labels, badges, grant,
    /// deny and permission actions, an optional delete, and the role's assignments. There is no
    /// empty state, so zero roles leaves an empty list div.
    /// </summary>
    private void RenderRolesSection(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(380, "section");
        body.AddAttribute(381, "class", "admin-access-control__panel");
        body.AddAttribute(382, CssScope);
        body.OpenElement(383, "div");
        body.AddAttribute(384, "class", "admin-access-control__panel-header");
        body.AddAttribute(385, CssScope);
        body.OpenComponent<SxTypography>(386);
        body.AddComponentParameter(387, "Variant", TypographyVariant.Title3);
        body.AddAttribute(388, "ChildContent", new RenderFragment(child => child.AddContent(389, L["Admin.AccessControl.Roles"])));
        body.CloseComponent();
        body.AddMarkupContent(390, "\n                                            ");
        body.OpenComponent<SxBadge>(391);
        body.AddComponentParameter(392, "Appearance", BadgeAppearance.Neutral);
        body.AddAttribute(393, "ChildContent", new RenderFragment(child => child.AddContent(394, model.Roles.Count)));
        body.CloseComponent();
        body.CloseElement();
        body.AddMarkupContent(395, "\n                                        ");
        body.OpenElement(396, "div");
        body.AddAttribute(397, "class", "admin-access-control__list");
        body.AddAttribute(398, CssScope);
        foreach (var role in model.Roles)
        {
            // Bindings are looked up by RoleKey, the same key shown as the caption under the
            // display name.
            var roleBindings = model.GetRoleBindings(role.RoleKey);
            body.OpenElement(399, "div");
            body.AddAttribute(400, "class", "admin-access-control__block-row");
            body.AddAttribute(401, CssScope);
            body.OpenElement(402, "div");
            body.AddAttribute(403, "class", "admin-access-control__row-main");
            body.AddAttribute(404, CssScope);
            body.OpenElement(405, "div");
            body.AddAttribute(406, CssScope);
            body.OpenComponent<SxTypography>(407);
            body.AddComponentParameter(408, "Variant", TypographyVariant.BodyStrong);
            body.AddAttribute(409, "ChildContent", new RenderFragment(child => child.AddContent(410, role.DisplayName)));
            body.CloseComponent();
            body.AddMarkupContent(411, "\n                                                            ");
            body.OpenComponent<SxTypography>(412);
            body.AddComponentParameter(413, "Variant", TypographyVariant.Caption);
            body.AddComponentParameter(414, "Class", "sx-text-muted");
            body.AddAttribute(415, "ChildContent", new RenderFragment(child => child.AddContent(416, role.RoleKey)));
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(417, "\n                                                        ");
            body.OpenElement(418, "div");
            body.AddAttribute(419, "class", "admin-access-control__row-actions");
            body.AddAttribute(420, CssScope);
            body.OpenComponent<SxBadge>(421);
            // System roles get the Brand badge and the SystemRole text. Other roles get a Neutral
            // badge showing role.Scope.
            body.AddComponentParameter(422, "Appearance", role.IsSystem ? BadgeAppearance.Brand : BadgeAppearance.Neutral);
            body.AddAttribute(423, "ChildContent", new RenderFragment(child => child.AddContent(424, role.IsSystem ? L["Admin.AccessControl.SystemRole"] : role.Scope)));
            body.CloseComponent();
            body.AddMarkupContent(425, "\n                                                            ");
            body.OpenComponent<SxBadge>(426);
            body.AddComponentParameter(427, "Appearance", BadgeAppearance.Neutral);
            // The permission count is passed into the PermissionsCount text for this role.
            body.AddAttribute(428, "ChildContent", new RenderFragment(child => child.AddContent(429, L["Admin.AccessControl.PermissionsCount", model.GetRolePermissionCount(role.RoleKey)])));
            body.CloseComponent();
            body.AddMarkupContent(430, "\n                                                            ");
            body.OpenComponent<SxButton>(431);
            body.AddComponentParameter(432, "Appearance", ButtonAppearance.Subtle);
            body.AddComponentParameter(433, "Size", ControlSize.Small);
            body.AddComponentParameter(434, "IconStart", "key");
            // Grant and deny need at least one principal of either kind. For example, 0 people and
            // 2 groups gives a sum of 2, so the button is enabled.
            body.AddComponentParameter(435, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count + model.Groups.Count == 0);
            body.AddComponentParameter(436, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenGrantRoleForRole(role.RoleKey)));
            body.AddAttribute(437, "ChildContent", new RenderFragment(child => child.AddContent(438, L["Admin.AccessControl.GrantThisRole"])));
            body.CloseComponent();
            body.AddMarkupContent(439, "\n                                                            ");
            body.OpenComponent<SxButton>(440);
            body.AddComponentParameter(441, "Appearance", ButtonAppearance.Subtle);
            body.AddComponentParameter(442, "Size", ControlSize.Small);
            body.AddComponentParameter(443, "IconStart", "ban");
            body.AddComponentParameter(444, "Disabled", !model.CanManageAccessControl || model.IsMutating || model.People.Count + model.Groups.Count == 0);
            body.AddComponentParameter(445, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenDenyRoleForRole(role.RoleKey)));
            body.AddAttribute(446, "ChildContent", new RenderFragment(child => child.AddContent(447, L["Admin.AccessControl.DenyThisRole"])));
            body.CloseComponent();
            body.AddMarkupContent(448, "\n                                                            ");
            body.OpenComponent<SxButton>(449);
            body.AddComponentParameter(450, "Appearance", ButtonAppearance.Subtle);
            body.AddComponentParameter(451, "Size", ControlSize.Small);
            body.AddComponentParameter(452, "IconStart", "list-check");
            // Opening the permissions view only waits for mutations. It does not require
            // CanManageAccessControl, so users without manage rights can still open it.
            body.AddComponentParameter(453, "Disabled", model.IsMutating);
            body.AddComponentParameter(454, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenRolePermissions(role)));
            body.AddAttribute(455, "ChildContent", new RenderFragment(child => child.AddContent(456, L["Admin.AccessControl.Permissions"])));
            body.CloseComponent();
            // CanDeleteRole decides whether the button exists at all. If it does, it is still
            // disabled by the shared manage-and-mutating rule.
            if (model.CanDeleteRole(role))
            {
                body.OpenComponent<SxButton>(457);
                body.AddComponentParameter(458, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(459, "Size", ControlSize.Small);
                body.AddComponentParameter(460, "IconStart", "trash");
                body.AddComponentParameter(461, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                body.AddComponentParameter(462, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.DeleteRoleAsync(role.RoleKey)));
                body.AddAttribute(463, "ChildContent", new RenderFragment(child => child.AddContent(464, L["Common.Delete"])));
                body.CloseComponent();
            }
            body.CloseElement();
            body.CloseElement();
            body.AddMarkupContent(465, "\n                                                    ");
            body.OpenElement(466, "div");
            body.AddAttribute(467, "class", "admin-access-control__relationship-block");
            body.AddAttribute(468, CssScope);
            body.OpenComponent<SxTypography>(469);
            body.AddComponentParameter(470, "Variant", TypographyVariant.Caption);
            body.AddComponentParameter(471, "Class", "sx-text-muted");
            body.AddAttribute(472, "ChildContent", new RenderFragment(child => child.AddContent(473, L["Admin.AccessControl.RoleAssignments"])));
            body.CloseComponent();
            body.AddMarkupContent(474, "\n                                                        ");
            body.OpenElement(475, "div");
            body.AddAttribute(476, "class", "admin-access-control__chips");
            body.AddAttribute(477, CssScope);
            if (roleBindings.Count == 0)
            {
                body.OpenElement(478, "span");
                body.AddAttribute(479, "class", "admin-access-control__empty-chip");
                body.AddAttribute(480, CssScope);
                body.AddContent(481, L["Admin.AccessControl.NoRoleAssignments"]);
                body.CloseElement();
            }
            foreach (var binding in roleBindings)
            {
                // Assignment chips use the flag pair true, true, unlike the person and group
                // blocks.
                body.AddContent(482, RoleBindingChip(model, binding, true, true));
            }
            body.CloseElement();
            body.CloseElement();
            // Closes the block row. The two closes after the loop end the list and the panel.
            body.CloseElement();
        }
        body.CloseElement();
        body.CloseElement();
    }

    /// <summary>
    /// Renders the invitations panel. The badge counts every invitation, then comes an empty state
    /// or a list of at most ten rows, each showing email, expiry, status and, for pending
    /// invitations, a revoke action.
    /// </summary>
    private void RenderInvitationsSection(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(483, "section");
        body.AddAttribute(484, "class", "admin-access-control__panel");
        body.AddAttribute(485, CssScope);
        body.OpenElement(486, "div");
        body.AddAttribute(487, "class", "admin-access-control__panel-header");
        body.AddAttribute(488, CssScope);
        body.OpenComponent<SxTypography>(489);
        body.AddComponentParameter(490, "Variant", TypographyVariant.Title3);
        body.AddAttribute(491, "ChildContent", new RenderFragment(child => child.AddContent(492, L["Admin.AccessControl.Invitations"])));
        body.CloseComponent();
        body.AddMarkupContent(493, "\n                                            ");
        body.OpenComponent<SxBadge>(494);
        body.AddComponentParameter(495, "Appearance", BadgeAppearance.Neutral);
        body.AddAttribute(496, "ChildContent", new RenderFragment(child => child.AddContent(497, model.Invitations.Count)));
        body.CloseComponent();
        body.CloseElement();
        if (model.Invitations.Count == 0)
        {
            body.AddContent(498, EmptyState("envelope", L["Admin.AccessControl.NoInvitations"], L["Admin.AccessControl.NoInvitationsHint"]));
        }
        else
        {
            body.OpenElement(499, "div");
            body.AddAttribute(500, "class", "admin-access-control__list");
            body.AddAttribute(501, CssScope);
            // Only the first ten invitations, in the model's order, are shown. For example, 14
            // invitations give a badge of 14 and 10 rows.
            foreach (var invite in model.Invitations.Take(10))
            {
                body.OpenElement(502, "div");
                body.AddAttribute(503, "class", "admin-access-control__row");
                body.AddAttribute(504, CssScope);
                body.OpenElement(505, "div");
                body.AddAttribute(506, CssScope);
                body.OpenComponent<SxTypography>(507);
                body.AddComponentParameter(508, "Variant", TypographyVariant.BodyStrong);
                body.AddAttribute(509, "ChildContent", new RenderFragment(child => child.AddContent(510, invite.Email)));
                body.CloseComponent();
                body.AddMarkupContent(511, "\n                                                            ");
                body.OpenComponent<SxTypography>(512);
                body.AddComponentParameter(513, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(514, "Class", "sx-text-muted");
                // Expiry is converted to the local time of the process doing the render, then
                // formatted with the current culture's short date and time pattern.
                body.AddAttribute(515, "ChildContent", new RenderFragment(child => child.AddContent(516, invite.ExpiresAt.LocalDateTime.ToString("g"))));
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(517, "\n                                                        ");
                body.OpenComponent<SxBadge>(518);
                // InvitationBadge picks the appearance from the status, and the badge text is the
                // status value.
                body.AddComponentParameter(519, "Appearance", InvitationBadge(invite.Status));
                body.AddAttribute(520, "ChildContent", new RenderFragment(child => child.AddContent(521, invite.Status)));
                body.CloseComponent();
                // Only pending invitations can be revoked. Other statuses show just the badge.
                if (invite.Status == AccessInvitationStatus.Pending)
                {
                    body.OpenComponent<SxButton>(522);
                    body.AddComponentParameter(523, "Appearance", ButtonAppearance.Subtle);
                    body.AddComponentParameter(524, "Size", ControlSize.Small);
                    body.AddComponentParameter(525, "IconStart", "ban");
                    body.AddComponentParameter(526, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                    body.AddComponentParameter(527, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.RevokeInvitationAsync(invite.Id)));
                    body.AddAttribute(528, "ChildContent", new RenderFragment(child => child.AddContent(529, L["Admin.AccessControl.Revoke"])));
                    body.CloseComponent();
                }
                body.CloseElement();
            }
            body.CloseElement();
        }
        body.CloseElement();
    }

    /// <summary>
    /// Renders the features panel. The header badge shows RolePermissionCount, followed by an empty
    /// state, or a two-part layout: a catalog grouped by domain, and an access simulator whose
    /// fields and decision are drawn from model state.
    /// </summary>
    private void RenderFeaturesSection(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(530, "section");
        body.AddAttribute(531, "class", "admin-access-control__panel admin-access-control__panel--wide");
        body.AddAttribute(532, CssScope);
        body.OpenElement(533, "div");
        body.AddAttribute(534, "class", "admin-access-control__panel-header");
        body.AddAttribute(535, CssScope);
        body.OpenElement(536, "div");
        body.AddAttribute(537, CssScope);
        body.OpenComponent<SxTypography>(538);
        body.AddComponentParameter(539, "Variant", TypographyVariant.Title3);
        body.AddAttribute(540, "ChildContent", new RenderFragment(child => child.AddContent(541, L["Admin.AccessControl.FeatureAccess"])));
        body.CloseComponent();
        body.AddMarkupContent(542, "\n                                                ");
        body.OpenComponent<SxTypography>(543);
        body.AddComponentParameter(544, "Variant", TypographyVariant.Caption);
        body.AddComponentParameter(545, "Class", "sx-text-muted");
        body.AddAttribute(546, "ChildContent", new RenderFragment(child => child.AddContent(547, L["Admin.AccessControl.FeatureAccessHint"])));
        body.CloseComponent();
        body.CloseElement();
        body.AddMarkupContent(548, "\n                                            ");
        body.OpenComponent<SxBadge>(549);
        body.AddComponentParameter(550, "Appearance", BadgeAppearance.Neutral);
        // The header badge is the total role-permission count, not the feature count.
        body.AddAttribute(551, "ChildContent", new RenderFragment(child => child.AddContent(552, model.RolePermissionCount)));
        body.CloseComponent();
        body.CloseElement();
        // FeatureCount, not FeatureDomains, decides emptiness. A positive count with no domains
        // would give an empty catalog beside the simulator.
        if (model.FeatureCount == 0)
        {
            body.AddContent(553, EmptyState("sitemap", L["Admin.AccessControl.NoFeatures"], L["Admin.AccessControl.NoFeaturesHint"]));
        }
        else
        {
            body.OpenElement(554, "div");
            body.AddAttribute(555, "class", "admin-access-control__feature-layout");
            body.AddAttribute(556, CssScope);
            body.OpenElement(557, "div");
            body.AddAttribute(558, "class", "admin-access-control__feature-catalog");
            body.AddAttribute(559, CssScope);
            // Domains are iterated in the model's order, and each becomes a captioned group of its
            // features.
            foreach (var domain in model.FeatureDomains)
            {
                body.OpenElement(560, "div");
                body.AddAttribute(561, "class", "admin-access-control__feature-domain");
                body.AddAttribute(562, CssScope);
                body.OpenComponent<SxTypography>(563);
                body.AddComponentParameter(564, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(565, "Class", "sx-text-muted");
                body.AddAttribute(566, "ChildContent", new RenderFragment(child => child.AddContent(567, domain)));
                body.CloseComponent();
                foreach (var feature in model.GetFeaturesByDomain(domain))
                {
                    // Grants are fetched once per feature and used for the count badge, the
                    // three-line preview and the overflow line.
                    var grants = model.GetFeatureRoleGrants(feature.Key);
                    body.OpenElement(568, "div");
                    body.AddAttribute(569, "class", "admin-access-control__feature-row");
                    body.AddAttribute(570, CssScope);
                    body.OpenElement(571, "div");
                    body.AddAttribute(572, "class", "admin-access-control__feature-main");
                    body.AddAttribute(573, CssScope);
                    body.OpenElement(574, "div");
                    body.AddAttribute(575, CssScope);
                    body.OpenComponent<SxTypography>(576);
                    body.AddComponentParameter(577, "Variant", TypographyVariant.BodyStrong);
                    body.AddAttribute(578, "ChildContent", new RenderFragment(child => child.AddContent(579, feature.DisplayName)));
                    body.CloseComponent();
                    body.AddMarkupContent(580, "\n                                                                            ");
                    body.OpenComponent<SxTypography>(581);
                    body.AddComponentParameter(582, "Variant", TypographyVariant.Caption);
                    body.AddComponentParameter(583, "Class", "sx-text-muted");
                    body.AddAttribute(584, "ChildContent", new RenderFragment(child => child.AddContent(585, feature.Key)));
                    body.CloseComponent();
                    body.CloseElement();
                    body.AddMarkupContent(586, "\n                                                                        ");
                    body.OpenElement(587, "div");
                    body.AddAttribute(588, "class", "admin-access-control__feature-tags");
                    body.AddAttribute(589, CssScope);
                    body.OpenComponent<SxBadge>(590);
                    // RiskBadge maps the feature's risk to an appearance, and the badge text is
                    // the risk value.
                    body.AddComponentParameter(591, "Appearance", RiskBadge(feature.Risk));
                    body.AddAttribute(592, "ChildContent", new RenderFragment(child => child.AddContent(593, feature.Risk)));
                    body.CloseComponent();
                    body.AddMarkupContent(594, "\n                                                                            ");
                    body.OpenComponent<SxBadge>(595);
                    body.AddComponentParameter(596, "Appearance", BadgeAppearance.Neutral);
                    body.AddAttribute(597, "ChildContent", new RenderFragment(child => child.AddContent(598, L["Admin.AccessControl.PermissionsCount", grants.Count])));
                    body.CloseComponent();
                    body.CloseElement();
                    body.CloseElement();
                    body.AddMarkupContent(599, "\n                                                                    ");
                    body.OpenElement(600, "div");
                    body.AddAttribute(601, "class", "admin-access-control__feature-actions");
                    body.AddAttribute(602, CssScope);
                    // Each action gets its own badge, coloured by that action's risk, so one
                    // feature can show mixed risk colours.
                    foreach (var action in feature.Actions)
                    {
                        body.OpenComponent<SxBadge>(603);
                        body.AddComponentParameter(604, "Appearance", RiskBadge(action.Risk));
                        body.AddAttribute(605, "ChildContent", new RenderFragment(child => child.AddContent(606, action.Action)));
                        body.CloseComponent();
                    }
                    body.CloseElement();
                    // The grant preview block exists only when the feature has at least one grant.
                    if (grants.Count > 0)
                    {
                        body.OpenElement(607, "div");
                        body.AddAttribute(608, "class", "admin-access-control__permission-grants");
                        body.AddAttribute(609, CssScope);
                        // At most three grant summaries are shown.
                        foreach (var grant in grants.Take(3))
                        {
                            body.OpenComponent<SxTypography>(610);
                            body.AddComponentParameter(611, "Variant", TypographyVariant.Caption);
                            body.AddComponentParameter(612, "Class", "sx-text-muted");
                            body.AddAttribute(613, "ChildContent", new RenderFragment(child => child.AddContent(614, model.GetPermissionGrantSummary(grant))));
                            body.CloseComponent();
                        }
                        // The remainder is counted when there are more than three. For example, 5
                        // grants show three summaries plus MorePermissions with 2, while exactly 3
                        // grants show no extra line.
                        if (grants.Count > 3)
                        {
                            body.OpenComponent<SxTypography>(615);
                            body.AddComponentParameter(616, "Variant", TypographyVariant.Caption);
                            body.AddComponentParameter(617, "Class", "sx-text-muted");
                            body.AddAttribute(618, "ChildContent", new RenderFragment(child => child.AddContent(619, L["Admin.AccessControl.MorePermissions", grants.Count - 3])));
                            body.CloseComponent();
                        }
                        body.CloseElement();
                    }
                    body.CloseElement();
                }
                body.CloseElement();
            }
            body.CloseElement();
            // The simulator sits beside the catalog inside the same layout div, after the catalog
            // closes.
            body.AddMarkupContent(620, "\n\n                                                ");
            body.OpenElement(621, "div");
            body.AddAttribute(622, "class", "admin-access-control__simulator");
            body.AddAttribute(623, CssScope);
            body.OpenElement(624, "div");
            body.AddAttribute(625, CssScope);
            body.OpenComponent<SxTypography>(626);
            body.AddComponentParameter(627, "Variant", TypographyVariant.Subtitle1);
            body.AddAttribute(628, "ChildContent", new RenderFragment(child => child.AddContent(629, L["Admin.AccessControl.Simulator"])));
            body.CloseComponent();
            body.AddMarkupContent(630, "\n                                                        ");
            body.OpenComponent<SxTypography>(631);
            body.AddComponentParameter(632, "Variant", TypographyVariant.Caption);
            body.AddComponentParameter(633, "Class", "sx-text-muted");
            body.AddAttribute(634, "ChildContent", new RenderFragment(child => child.AddContent(635, L["Admin.AccessControl.SimulatorHint"])));
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(636, "\n                                                    ");
            body.OpenComponent<SxStack>(637);
            body.AddComponentParameter(638, "Orientation", StackOrientation.Vertical);
            body.AddComponentParameter(639, "Gap", ControlSize.Medium);
            // The input controls are built by RenderSimulatorFields inside a vertical stack.
            body.AddAttribute(640, "ChildContent", new RenderFragment(stack => RenderSimulatorFields(stack, model)));
            body.CloseComponent();
            // The decision area appears only once SimulatorDecision is non-null, so it stays
            // hidden until a simulation has produced a result.
            if (model.SimulatorDecision is not null)
            {
                body.OpenElement(705, "div");
                body.AddAttribute(706, "class", "admin-access-control__decision");
                body.AddAttribute(707, CssScope);
                // Allowed shows a success bar. Denied shows a warning bar carrying the denial
                // reason.
                if (model.SimulatorDecision.Allowed)
                {
                    body.OpenComponent<SxMessageBar>(708);
                    body.AddComponentParameter(709, "Intent", MessageIntent.Success);
                    body.AddAttribute(710, "ChildContent", new RenderFragment(child => child.AddContent(711, L["Admin.AccessControl.DecisionAllowed"])));
                    body.CloseComponent();
                }
                else
                {
                    body.OpenComponent<SxMessageBar>(712);
                    body.AddComponentParameter(713, "Intent", MessageIntent.Warning);
                    // A null denial reason is replaced by an empty string before being passed into
                    // the DecisionDenied text.
                    body.AddAttribute(714, "ChildContent", new RenderFragment(child => child.AddContent(715, L["Admin.AccessControl.DecisionDenied", model.SimulatorDecision.DenialReason ?? ""])));
                    body.CloseComponent();
                }
                body.OpenElement(716, "div");
                body.AddAttribute(717, "class", "admin-access-control__decision-evidence");
                body.AddAttribute(718, CssScope);
                body.OpenComponent<SxTypography>(719);
                body.AddComponentParameter(720, "Variant", TypographyVariant.BodyStrong);
                body.AddAttribute(721, "ChildContent", new RenderFragment(child => child.AddContent(722, L["Admin.AccessControl.DecisionEvidence"])));
                body.CloseComponent();
                // An empty evidence list shows a single muted line instead of rows.
                if (model.SimulatorDecision.Evidence.Count == 0)
                {
                    body.OpenComponent<SxTypography>(723);
                    body.AddComponentParameter(724, "Variant", TypographyVariant.Caption);
                    body.AddComponentParameter(725, "Class", "sx-text-muted");
                    body.AddAttribute(726, "ChildContent", new RenderFragment(child => child.AddContent(727, L["Admin.AccessControl.DecisionNoEvidence"])));
                    body.CloseComponent();
                }
                else
                {
                    foreach (var evidence in model.SimulatorDecision.Evidence)
                    {
                        // The effect is computed once and used both for the row's deny modifier
                        // class and for the effect badge.
                        var evidenceEffect = model.GetDecisionEvidenceEffect(evidence);
                        body.OpenElement(728, "div");
                        // Deny evidence gets an extra modifier class. Every other effect uses the
                        // plain row class.
                        body.AddAttribute(729, "class", evidenceEffect == AccessBindingEffect.Deny ? "admin-access-control__evidence-row admin-access-control__evidence-row--deny" : "admin-access-control__evidence-row");
                        body.AddAttribute(730, CssScope);
                        body.OpenElement(731, "div");
                        body.AddAttribute(732, "class", "admin-access-control__evidence-header");
                        body.AddAttribute(733, CssScope);
                        body.OpenComponent<SxBadge>(734);
                        body.AddComponentParameter(735, "Appearance", EffectBadge(evidenceEffect));
                        // The badge text is looked up through the localization key the model
                        // returns for this effect.
                        body.AddAttribute(736, "ChildContent", new RenderFragment(child => child.AddContent(737, L[model.GetAccessBindingEffectLocalizationKey(evidenceEffect)])));
                        body.CloseComponent();
                        body.AddMarkupContent(738, "\n                                                                                ");
                        body.OpenComponent<SxTypography>(739);
                        body.AddComponentParameter(740, "Variant", TypographyVariant.BodyStrong);
                        body.AddAttribute(741, "ChildContent", new RenderFragment(child => child.AddContent(742, L[model.GetDecisionEvidenceKindLocalizationKey(evidence)])));
                        body.CloseComponent();
                        body.CloseElement();
                        body.AddMarkupContent(743, "\n                                                                            ");
                        body.OpenComponent<SxTypography>(744);
                        body.AddComponentParameter(745, "Variant", TypographyVariant.Caption);
                        body.AddComponentParameter(746, "Class", "sx-text-muted");
                        body.AddAttribute(747, "ChildContent", new RenderFragment(child => child.AddContent(748, evidence.Summary)));
                        body.CloseComponent();
                        body.AddMarkupContent(749, "\n                                                                            ");
                        body.OpenElement(750, "div");
                        body.AddAttribute(751, "class", "admin-access-control__evidence-meta");
                        body.AddAttribute(752, CssScope);
                        body.OpenComponent<SxBadge>(753);
                        body.AddComponentParameter(754, "Appearance", BadgeAppearance.Neutral);
                        // The role label is resolved from the evidence's RoleKey, like the app
                        // access rows do.
                        body.AddAttribute(755, "ChildContent", new RenderFragment(child => child.AddContent(756, model.GetRoleLabel(evidence.RoleKey))));
                        body.CloseComponent();
                        body.AddMarkupContent(757, "\n                                                                                ");
                        body.OpenComponent<SxBadge>(758);
                        body.AddComponentParameter(759, "Appearance", BadgeAppearance.Neutral);
                        // Principal and scope labels come from model helpers that take the whole
                        // evidence item.
                        body.AddAttribute(760, "ChildContent", new RenderFragment(child => child.AddContent(761, model.GetDecisionEvidencePrincipalLabel(evidence))));
                        body.CloseComponent();
                        body.AddMarkupContent(762, "\n                                                                                ");
                        body.OpenComponent<SxBadge>(763);
                        body.AddComponentParameter(764, "Appearance", BadgeAppearance.Neutral);
                        body.AddAttribute(765, "ChildContent", new RenderFragment(child => child.AddContent(766, model.GetDecisionEvidenceScopeLabel(evidence))));
                        body.CloseComponent();
                        body.CloseElement();
                        body.CloseElement();
                    }
                }
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
            body.CloseElement();
        }
        body.CloseElement();
    }

    /// <summary>
    /// Draws the simulator inputs. Each control pairs Value with a ValueChanged callback that calls
    /// a model setter, so the model holds all simulator state and the next render reads it back.
    /// The Simulate button then runs SimulateAccessAsync on that state.
    /// </summary>
    private void RenderSimulatorFields(RenderTreeBuilder stack, AdminAccessControlPageModel model)
    {
        stack.OpenComponent<SxSelect<string>>(641);
        stack.AddComponentParameter(642, "Value", model.SimulatorUserId);
        // The setter is passed as a method group. Each selection calls it, and the page re-renders
        // afterwards because the callback's receiver is this.
        stack.AddComponentParameter(643, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSimulatorUserId));
        stack.AddComponentParameter(644, "Label", L["Admin.AccessControl.SimulatorUser"]);
        stack.AddComponentParameter(645, "Options", model.UserIdOptions);
        // Options are user ids, displayed through GetUserLabel.
        stack.AddComponentParameter(646, "LabelSelector", new Func<string, string>(model.GetUserLabel));
        stack.CloseComponent();
        stack.AddMarkupContent(647, "\n                                                        ");
        stack.OpenComponent<SxSelect<string>>(648);
        stack.AddComponentParameter(649, "Value", model.SimulatorFeatureKey);
        stack.AddComponentParameter(650, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSimulatorFeatureKey));
        stack.AddComponentParameter(651, "Label", L["Admin.AccessControl.SimulatorFeature"]);
        // Feature keys are the option values, displayed through GetFeatureLabel.
        stack.AddComponentParameter(652, "Options", model.FeatureKeyOptions);
        stack.AddComponentParameter(653, "LabelSelector", new Func<string, string>(model.GetFeatureLabel));
        stack.CloseComponent();
        stack.AddMarkupContent(654, "\n                                                        ");
        stack.OpenComponent<SxSelect<AccessAction>>(655);
        stack.AddComponentParameter(656, "Value", model.SimulatorAction);
        stack.AddComponentParameter(657, "ValueChanged", EventCallback.Factory.Create<AccessAction>(this, model.SetSimulatorAction));
        stack.AddComponentParameter(658, "Label", L["Admin.AccessControl.SimulatorAction"]);
        // Action options are fetched from the model on every render.
        stack.AddComponentParameter(659, "Options", model.GetSimulatorActionOptions());
        // Actions are labelled with the enum name directly, not through L.
        stack.AddComponentParameter(660, "LabelSelector", new Func<AccessAction, string>(value => value.ToString()));
        stack.CloseComponent();
        stack.AddMarkupContent(661, "\n                                                        ");
        stack.OpenComponent<SxGrid>(662);
        // Columns is passed as the string "2", and both two-column grids use the same value.
        stack.AddComponentParameter(663, "Columns", "2");
        stack.AddComponentParameter(664, "Gap", ControlSize.Medium);
        stack.AddAttribute(665, "ChildContent", new RenderFragment(field =>
        {
            field.OpenComponent<SxInput>(666);
            field.AddComponentParameter(667, "Value", model.SimulatorAppKey);
            field.AddComponentParameter(668, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSimulatorAppKey));
            field.AddComponentParameter(669, "Immediate", true);
            field.AddComponentParameter(670, "Label", L["Admin.AccessControl.SimulatorAppKey"]);
            // Placeholder texts are fixed literals rather than L entries.
            field.AddComponentParameter(671, "Placeholder", "workdesk");
            field.CloseComponent();
            field.AddMarkupContent(672, "\n                                                            ");
            field.OpenComponent<SxInput>(673);
            field.AddComponentParameter(674, "Value", model.SimulatorTenantKey);
            field.AddComponentParameter(675, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSimulatorTenantKey));
            field.AddComponentParameter(676, "Immediate", true);
            field.AddComponentParameter(677, "Label", L["Admin.AccessControl.SimulatorTenantKey"]);
            field.AddComponentParameter(678, "Placeholder", "tenant-a");
            field.CloseComponent();
        }));
        stack.CloseComponent();
        stack.AddMarkupContent(679, "\n                                                        ");
        stack.OpenComponent<SxGrid>(680);
        stack.AddComponentParameter(681, "Columns", "2");
        stack.AddComponentParameter(682, "Gap", ControlSize.Medium);
        stack.AddAttribute(683, "ChildContent", new RenderFragment(field =>
        {
            field.OpenComponent<SxInput>(684);
            field.AddComponentParameter(685, "Value", model.SimulatorResourceType);
            field.AddComponentParameter(686, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSimulatorResourceType));
            field.AddComponentParameter(687, "Immediate", true);
            field.AddComponentParameter(688, "Label", L["Admin.AccessControl.SimulatorResourceType"]);
            field.AddComponentParameter(689, "Placeholder", "site");
            field.CloseComponent();
            field.AddMarkupContent(690, "\n                                                            ");
            field.OpenComponent<SxInput>(691);
            field.AddComponentParameter(692, "Value", model.SimulatorResourceId);
            field.AddComponentParameter(693, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSimulatorResourceId));
            field.AddComponentParameter(694, "Immediate", true);
            field.AddComponentParameter(695, "Label", L["Admin.AccessControl.SimulatorResourceId"]);
            field.AddComponentParameter(696, "Placeholder", "site-123");
            field.CloseComponent();
        }));
        stack.CloseComponent();
        stack.AddMarkupContent(697, "\n                                                        ");
        stack.OpenComponent<SxButton>(698);
        stack.AddComponentParameter(699, "Appearance", ButtonAppearance.Primary);
        stack.AddComponentParameter(700, "IconStart", "play");
        // Simulate needs manage rights, no mutation in progress, and non-blank user and feature
        // values. App, tenant and resource fields may stay blank. For example, a chosen user with
        // no feature keeps the button disabled.
        stack.AddComponentParameter(701, "Disabled", !model.CanManageAccessControl || model.IsMutating || string.IsNullOrWhiteSpace(model.SimulatorUserId) || string.IsNullOrWhiteSpace(model.SimulatorFeatureKey));
        // The handler is passed as a method group, unlike the lambdas used by the row buttons.
        stack.AddComponentParameter(702, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.SimulateAccessAsync));
        stack.AddAttribute(703, "ChildContent", new RenderFragment(label => label.AddContent(704, L["Admin.AccessControl.Simulate"])));
        stack.CloseComponent();
    }

    /// <summary>
    /// Renders the app access panel. The badge and the empty check use AppRoleBindingCount, while
    /// the rows come from AppRoleBindings. Each row shows the role label, the principal label, a
    /// scope badge and a revoke action.
    /// </summary>
    private void RenderAppAccessSection(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(767, "section");
        body.AddAttribute(768, "class", "admin-access-control__panel admin-access-control__panel--wide");
        body.AddAttribute(769, CssScope);
        body.OpenElement(770, "div");
        body.AddAttribute(771, "class", "admin-access-control__panel-header");
        body.AddAttribute(772, CssScope);
        body.OpenComponent<SxTypography>(773);
        body.AddComponentParameter(774, "Variant", TypographyVariant.Title3);
        body.AddAttribute(775, "ChildContent", new RenderFragment(child => child.AddContent(776, L["Admin.AccessControl.AppAccess"])));
        body.CloseComponent();
        body.AddMarkupContent(777, "\n                                            ");
        body.OpenComponent<SxBadge>(778);
        body.AddComponentParameter(779, "Appearance", BadgeAppearance.Neutral);
        body.AddAttribute(780, "ChildContent", new RenderFragment(child => child.AddContent(781, model.AppRoleBindingCount)));
        body.CloseComponent();
        body.CloseElement();
        // Emptiness is decided by the count property, not by AppRoleBindings itself.
        if (model.AppRoleBindingCount == 0)
        {
            body.AddContent(782, EmptyState("briefcase", L["Admin.AccessControl.NoAppAccess"], L["Admin.AccessControl.NoAppAccessHint"]));
        }
        else
        {
            body.OpenElement(783, "div");
            body.AddAttribute(784, "class", "admin-access-control__table");
            body.AddAttribute(785, CssScope);
            foreach (var binding in model.AppRoleBindings)
            {
                body.OpenElement(786, "div");
                body.AddAttribute(787, "class", "admin-access-control__table-row");
                body.AddAttribute(788, CssScope);
                body.OpenElement(789, "div");
                body.AddAttribute(790, CssScope);
                body.OpenComponent<SxTypography>(791);
                body.AddComponentParameter(792, "Variant", TypographyVariant.BodyStrong);
                body.AddAttribute(793, "ChildContent", new RenderFragment(child => child.AddContent(794, model.GetRoleLabel(binding.RoleKey))));
                body.CloseComponent();
                body.AddMarkupContent(795, "\n                                                            ");
                body.OpenComponent<SxTypography>(796);
                body.AddComponentParameter(797, "Variant", TypographyVariant.Caption);
                body.AddComponentParameter(798, "Class", "sx-text-muted");
                // GetPrincipalLabel takes the whole binding, so it can label either a person or a
                // group principal.
                body.AddAttribute(799, "ChildContent", new RenderFragment(child => child.AddContent(800, model.GetPrincipalLabel(binding))));
                body.CloseComponent();
                body.CloseElement();
                body.AddMarkupContent(801, "\n                                                        ");
                body.OpenComponent<SxBadge>(802);
                body.AddComponentParameter(803, "Appearance", BadgeAppearance.Brand);
                // The scope key is shown raw, without lookup.
                body.AddAttribute(804, "ChildContent", new RenderFragment(child => child.AddContent(805, binding.ScopeKey)));
                body.CloseComponent();
                body.AddMarkupContent(806, "\n                                                        ");
                body.OpenComponent<SxButton>(807);
                body.AddComponentParameter(808, "Appearance", ButtonAppearance.Subtle);
                body.AddComponentParameter(809, "Size", ControlSize.Small);
                body.AddComponentParameter(810, "IconStart", "xmark");
                body.AddComponentParameter(811, "Disabled", !model.CanManageAccessControl || model.IsMutating);
                // Revocation targets the binding id, so one click removes exactly this row's
                // binding.
                body.AddComponentParameter(812, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.RevokeRoleBindingAsync(binding.Id)));
                body.AddAttribute(813, "ChildContent", new RenderFragment(child => child.AddContent(814, L["Admin.AccessControl.Revoke"])));
                body.CloseComponent();
                body.CloseElement();
            }
            body.CloseElement();
        }
        body.CloseElement();
    }

    /// <summary>
    /// Renders the audit panel shown on the overview. The badge counts all events, and the list
    /// shows the eight newest, each with a kind title, an effect or kind badge, a summary and a
    /// timestamp.
    /// </summary>
    private void RenderAuditSection(RenderTreeBuilder body, AdminAccessControlPageModel model)
    {
        body.OpenElement(815, "section");
        body.AddAttribute(816, "class", "admin-access-control__panel");
        body.AddAttribute(817, CssScope);
        body.OpenElement(818, "div");
        body.AddAttribute(819, "class", "admin-access-control__panel-header");
        body.AddAttribute(820, CssScope);
        body.OpenComponent<SxTypography>(821);
        body.AddComponentParameter(822, "Variant", TypographyVariant.Title3);
        body.AddAttribute(823, "ChildContent", new RenderFragment(child => child.AddContent(824, L["Admin.AccessControl.Audit"])));
        body.CloseComponent();
        body.AddMarkupContent(825, "\n                                            ");
        body.OpenComponent<SxBadge>(826);
        body.AddComponentParameter(827, "Appearance", BadgeAppearance.Neutral);
        body.AddAttribute(828, "ChildContent", new RenderFragment(child => child.AddContent(829, model.AuditEvents.Count)));
        body.CloseComponent();
        body.CloseElement();
        body.AddMarkupContent(830, "\n                                        ");
        body.OpenElement(831, "div");
        body.AddAttribute(832, "class", "admin-access-control__list");
        body.AddAttribute(833, CssScope);
        // Newest first by CreatedAt, capped at eight. For example, 20 events show a badge of 20
        // and 8 rows. OrderByDescending is stable, so events with equal timestamps keep their
        // source order.
        foreach (var audit in model.AuditEvents.OrderByDescending(x => x.CreatedAt).Take(8))
        {
            // Both values are computed once per event. The effect may be absent and the kind key
            // may be null, and each case has its own fallback below.
            var auditEffect = model.GetAuditEventEffect(audit);
            var auditKindKey = model.GetAuditEventKindLocalizationKey(audit.Kind);
            body.OpenElement(834, "div");
            body.AddAttribute(835, "class", "admin-access-control__row admin-access-control__audit-row");
            body.AddAttribute(836, CssScope);
            body.OpenElement(837, "div");
            body.AddAttribute(838, "class", "admin-access-control__audit-main");
            body.AddAttribute(839, CssScope);
            body.OpenElement(840, "div");
            body.AddAttribute(841, "class", "admin-access-control__audit-header");
            body.AddAttribute(842, CssScope);
            body.OpenComponent<SxTypography>(843);
            body.AddComponentParameter(844, "Variant", TypographyVariant.BodyStrong);
            // When the model has no localization key for the kind, the raw enum name is shown
            // instead.
            body.AddAttribute(845, "ChildContent", new RenderFragment(child => child.AddContent(846, auditKindKey == null ? audit.Kind.ToString() : L[auditKindKey])));
            body.CloseComponent();
            // Events with a known binding effect show the effect badge. The others fall back to a
            // badge coloured by kind and showing the kind.
            if (auditEffect.HasValue)
            {
                body.OpenComponent<SxBadge>(847);
                body.AddComponentParameter(848, "Appearance", EffectBadge(auditEffect.Value));
                body.AddAttribute(849, "ChildContent", new RenderFragment(child => child.AddContent(850, L[model.GetAccessBindingEffectLocalizationKey(auditEffect.Value)])));
                body.CloseComponent();
            }
            else
            {
                body.OpenComponent<SxBadge>(851);
                body.AddComponentParameter(852, "Appearance", AuditBadge(audit.Kind));
                body.AddAttribute(853, "ChildContent", new RenderFragment(child => child.AddContent(854, audit.Kind)));
                body.CloseComponent();
            }
            body.CloseElement();
            body.AddMarkupContent(855, "\n                                                        ");
            body.OpenComponent<SxTypography>(856);
            body.AddComponentParameter(857, "Variant", TypographyVariant.Caption);
            body.AddComponentParameter(858, "Class", "sx-text-muted");
            body.AddAttribute(859, "ChildContent", new RenderFragment(child => child.AddContent(860, audit.Summary)));
            body.CloseComponent();
            body.CloseElement();
            body.AddMarkupContent(861, "\n                                                    ");
            body.OpenComponent<SxTypography>(862);
            body.AddComponentParameter(863, "Variant", TypographyVariant.Caption);
            body.AddComponentParameter(864, "Class", "sx-text-muted admin-access-control__audit-time");
            // The timestamp is shown in local time with the culture's short date and time pattern,
            // the same format as invitation expiry.
            body.AddAttribute(865, "ChildContent", new RenderFragment(child => child.AddContent(866, audit.CreatedAt.LocalDateTime.ToString("g"))));
            body.CloseComponent();
            body.CloseElement();
        }
        body.CloseElement();
        body.CloseElement();
    }

    /// <summary>
    /// Builds the view for visitors who fail the guard: the same header as the main page, then a
    /// warning asking for admin rights inside a padded section. It uses no model, so it renders
    /// without the model host.
    /// </summary>
    private void RenderUnauthorizedContent(RenderTreeBuilder unauthorized)
    {
        unauthorized.OpenComponent<SxPageHeader>(869);
        unauthorized.AddComponentParameter(870, "Title", L["Admin.AccessControl.Title"]);
        unauthorized.AddComponentParameter(871, "Description", L["Admin.AccessControl.Subtitle"]);
        unauthorized.AddComponentParameter(872, "Icon", "user-shield");
        unauthorized.CloseComponent();
        unauthorized.AddMarkupContent(873, "\n        ");
        unauthorized.OpenComponent<SxSection>(874);
        unauthorized.AddComponentParameter(875, "GutterSize", ControlSize.Large);
        unauthorized.AddComponentParameter(876, "Fill", true);
        unauthorized.AddAttribute(877, "ChildContent", new RenderFragment(section =>
        {
            section.OpenComponent<SxPageBox>(878);
            section.AddComponentParameter(879, "Fill", true);
            // Unlike the main page box, this one sets PaddingSize to Large around the lone
            // message.
            section.AddComponentParameter(880, "PaddingSize", ControlSize.Large);
            section.AddAttribute(881, "ChildContent", new RenderFragment(box =>
            {
                box.OpenComponent<SxMessageBar>(882);
                box.AddComponentParameter(883, "Intent", MessageIntent.Warning);
                // The only body content is the AdminRequired warning. No navigation or sections
                // are offered.
                box.AddAttribute(884, "ChildContent", new RenderFragment(message => message.AddContent(885, L["Admin.AccessControl.AdminRequired"])));
                box.CloseComponent();
            }));
            section.CloseComponent();
        }));
        unauthorized.CloseComponent();
    }
}
