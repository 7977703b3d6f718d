/*
 * Renders an admin page that lists shared user profiles in a searchable grid and lets an admin
 * edit or delete one through modal dialogs. On initialization it subscribes to the current user's
 * Changed event and the admin service's ProfilesChanged event. It loads profiles only when the
 * user is authenticated and holds the "admin" role, and the same test clears the list when the
 * user changes. Every fetch goes through LoadProfiles, which sets _loading around
 * AdminService.GetAllProfilesAsync and re-renders; the render methods read _profiles, _searchText
 * and the dialog fields, and the button handlers write them. Editing copies a row into buffer
 * fields, saving or deleting calls the service and then refetches the whole list, and Dispose
 * removes both event subscriptions.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;

namespace BrinoRex.Admin.Pages.Identity;

/// <summary>
/// Both route templates open this same page.
/// </summary>
[Route("/identity/shared-profile-admin")]
[Route("/admin/shared-profiles")]
public class SharedProfileAdminPage : LocalizedComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the profile list and the patch and delete calls; its ProfilesChanged event triggers
    /// a reload through OnProfilesChanged.
    /// </summary>
    [Inject]
    private ISharedProfileAdminService AdminService { get; set; } = null!;

    [Inject]
    private IIdentityService IdentityService { get; set; } = null!;

    /// <summary>
    /// Read for IsAuthenticated and Roles by the admin test, by LoadProfiles after each fetch and
    /// by the unauthorized view; its Changed event re-runs the admin test.
    /// </summary>
    [Inject]
    private ICurrentUser CurrentUser { get; set; } = null!;

    /// <summary>
    /// Used only by ReloadFromEventAsync to report a failed event-driven fetch.
    /// </summary>
    [Inject]
    private ISxToastService Toasts { get; set; } = null!;

    /// <summary>
    /// Full, unfiltered list from the last fetch. It is replaced as a whole, never edited in place,
    /// and set to empty whenever the user is not an admin.
    /// </summary>
    private List<SharedProfile> _profiles = [];
    /// <summary>
    /// Starts true so the first render shows the spinner and not an empty grid before
    /// OnInitializedAsync finishes. It becomes false on the non-admin path, after each successful
    /// fetch and when an event-driven fetch fails.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Bound to the search box; an empty or whitespace-only value means no filtering.
    /// </summary>
    private string _searchText = "";
    
    // Edit dialog state
    private bool _editDialogOpen;
    /// <summary>
    /// Row the edit dialog was opened for; its UserId is the key sent to PatchProfileAsync. While
    /// it is null the dialog body renders nothing and Save does nothing.
    /// </summary>
    private SharedProfile? _editingProfile;
    /// <summary>
    /// Buffers for the edit form. EditProfile fills them from the row, so typing changes only these
    /// fields and not the SharedProfile shown in the grid.
    /// </summary>
    private string _editDisplayName = "";
    private string _editAvatarUrl = "";
    /// <summary>
    /// These initial values match the fallbacks EditProfile uses when a profile field is null.
    /// </summary>
    private string _editPreferredLanguage = "en-US";
    private string _editThemePreference = "system";
    private string _editTimezone = "UTC";
    
    // Delete dialog state
    private bool _deleteDialogOpen;
    /// <summary>
    /// Row targeted by the delete dialog; its UserId goes to DeleteProfileAsync, and it is cleared
    /// only after a delete call returns.
    /// </summary>
    private SharedProfile? _deletingProfile;

    /// <summary>
    /// Recomputed on every access, so it always reflects the current _searchText and _profiles.
    /// Matching is a case-insensitive substring test on UserId or DisplayName.
    /// </summary>
    private List<SharedProfile> FilteredProfiles
    {
        get
        {
            // Whitespace-only input counts as empty and returns _profiles itself rather than a
            // copy.
            if (string.IsNullOrWhiteSpace(_searchText))
                return _profiles;
                
            // A null UserId or DisplayName counts as no match through ?? false. Example: the
            // search "ann" keeps a row named "Joanna" and a row with UserId "ANN-7", because the
            // comparison ignores case.
            return _profiles.Where(p => 
                (p.UserId?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.DisplayName?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false)
            ).ToList();
        }
    }

    /// <summary>
    /// Builds the page by hand: a header, then a section holding the auth guard with the admin
    /// content, then both dialogs as top-level siblings. The sequence numbers are fixed literals so
    /// the renderer can match frames between renders. They must stay constant for each call site
    /// and must not be computed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageHeader>(0);
        builder.AddComponentParameter(1, "Title", L["Admin.SharedProfileAdmin.Title"]);
        builder.AddComponentParameter(2, "Description", L["Admin.SharedProfileAdmin.Subtitle"]);
        builder.CloseComponent();

        builder.OpenComponent<SxSection>(4);
        builder.AddComponentParameter(5, "GutterSize", ControlSize.None);
        builder.AddComponentParameter(6, "Fill", true);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxPageBox>(8);
            section.AddComponentParameter(9, "Fill", true);
            section.AddComponentParameter(10, "PaddingSize", ControlSize.Medium);
            section.AddComponentParameter(11, "EnableSafeArea", false);
            section.AddAttribute(12, "ChildContent", (RenderFragment)(box =>
            {
                box.OpenComponent<SxAuthGuard>(13);
                box.AddComponentParameter(14, "RedirectToLogin", false);
                box.AddAttribute(15, "ChildContent", (RenderFragment)BuildAdminContent);
                // The guard receives both fragments. BuildUnauthorizedContent itself chooses
                // between a sign-in view and an access-denied view.
                box.AddAttribute(163, "UnauthorizedContent", (RenderFragment)BuildUnauthorizedContent);
                box.CloseComponent();
            }));
            section.CloseComponent();
        }));
        builder.CloseComponent();

        // The dialogs sit outside the guard and are built on every pass. Their Open flags decide
        // whether they appear; EditProfile, ConfirmDelete, the dialog buttons and the OpenChanged
        // callbacks set those flags.
        BuildEditDialog(builder);
        BuildDeleteDialog(builder);
    }

    /// <summary>
    /// Wraps one card whose header and body are separate methods, so the body can switch between
    /// spinner and grid on _loading without touching the header.
    /// </summary>
    private void BuildAdminContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(16);
        builder.AddComponentParameter(17, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(18, "Gap", ControlSize.Large);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<SxCard>(20);
            stack.AddAttribute(21, "Header", (RenderFragment)BuildCardHeader);
            stack.AddAttribute(42, "ChildContent", (RenderFragment)BuildCardBody);
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The title takes flex: 1 in a full-width row, which pushes the Refresh button to the right
    /// edge.
    /// </summary>
    private void BuildCardHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(22);
        builder.AddComponentParameter(23, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(24, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(25, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(26, "Style", "width: 100%;");
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<SxTypography>(28);
            header.AddComponentParameter(29, "Variant", TypographyVariant.Title3);
            header.AddComponentParameter(30, "Style", "flex: 1;");
            header.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(32, "All Profiles")));
            header.CloseComponent();

            header.OpenComponent<SxButton>(34);
            header.AddComponentParameter(35, "Appearance", ButtonAppearance.Outline);
            header.AddComponentParameter(36, "Size", ControlSize.Small);
            // Refresh calls LoadProfiles directly, so here a fetch exception is not turned into a
            // toast the way it is on the event path.
            header.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadProfiles));
            header.AddAttribute(38, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(39);
                button.AddComponentParameter(40, "Name", "arrows-rotate");
                button.CloseComponent();
                button.AddMarkupContent(41, "\n Refresh\n");
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders either the spinner, while _loading is true, or the search box, grid and count
    /// caption. The early return keeps the two branches from both rendering.
    /// </summary>
    private void BuildCardBody(RenderTreeBuilder builder)
    {
        if (_loading)
        {
            builder.OpenComponent<SxStack>(43);
            builder.AddComponentParameter(44, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(45, "Gap", ControlSize.Small);
            builder.AddComponentParameter(46, "VerticalAlignment", VerticalAlignment.Center);
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxProgressRing>(48);
                stack.AddComponentParameter(49, "Size", ControlSize.Small);
                stack.CloseComponent();

                stack.OpenComponent<SxTypography>(51);
                stack.AddAttribute(52, "ChildContent", (RenderFragment)(text => text.AddContent(53, "Loading profiles...")));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<SxStack>(54);
        builder.AddComponentParameter(55, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(56, "Gap", ControlSize.Medium);
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<SxSearch>(58);
            stack.AddComponentParameter(59, "Placeholder", "Search by user ID or display name...");
            stack.AddComponentParameter(60, "Style", "max-width: 400px;");
            stack.AddComponentParameter(61, "Value", _searchText);
            // Setting the field is enough. The callback's receiver is this component, so it
            // re-renders after the handler runs and the grid picks up the new filter.
            stack.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _searchText = value; }));
            stack.CloseComponent();

            stack.OpenComponent<SxDataGrid<SharedProfile>>(64);
            // FilteredProfiles is evaluated here and again for the caption, and both times it
            // reads the same _searchText within one render. AsQueryable wraps the in-memory list
            // for the grid's Items parameter.
            stack.AddComponentParameter(65, "Items", FilteredProfiles.AsQueryable());
            stack.AddComponentParameter(66, "ShowHover", true);
            stack.AddComponentParameter(67, "RowSize", DataGridRowSize.Medium);
            stack.AddComponentParameter(68, "Style", "min-height: 200px;");
            // The same empty-state message serves an empty fetch and a search that matches
            // nothing.
            stack.AddAttribute(69, "EmptyContent", (RenderFragment)BuildEmptyContent);
            stack.AddAttribute(84, "ChildContent", (RenderFragment)BuildColumns);
            stack.CloseComponent();

            stack.OpenComponent<SxTypography>(155);
            stack.AddComponentParameter(156, "Variant", TypographyVariant.Caption1);
            stack.AddAttribute(157, "ChildContent", (RenderFragment)(text =>
            {
                // Example: with 10 loaded profiles and 3 matching the search, this renders
                // "Showing 3 of 10 profiles"; with no search the two numbers are equal.
                text.AddMarkupContent(158, "\nShowing ");
                text.AddContent(159, FilteredProfiles.Count);
                text.AddContent(160, " of ");
                text.AddContent(161, _profiles.Count);
                text.AddMarkupContent(162, " profiles\n");
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Centered icon and text that the grid receives as its EmptyContent.
    /// </summary>
    private void BuildEmptyContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(70);
        builder.AddComponentParameter(71, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(72, "Gap", ControlSize.Small);
        builder.AddComponentParameter(73, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(74, "Style", "padding: 2rem;");
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<SxIcon>(76);
            stack.AddComponentParameter(77, "Name", "users");
            stack.AddComponentParameter(78, "Style", "font-size: 2rem; color: var(--sx-colorNeutralForeground3);");
            stack.CloseComponent();

            stack.OpenComponent<SxTypography>(80);
            stack.AddComponentParameter(81, "Variant", TypographyVariant.Body1);
            stack.AddAttribute(82, "ChildContent", (RenderFragment)(text => text.AddContent(83, "No profiles found.")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Defines seven columns in display order: avatar, User ID, Display Name, Language, Theme,
    /// Updated and the edit and delete actions. Only the two property columns are marked sortable.
    /// The template columns render each row through a RenderFragment&lt;SharedProfile&gt; whose
    /// context is that row.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTemplateColumn<SharedProfile>>(85);
        builder.AddComponentParameter(86, "Title", "");
        builder.AddComponentParameter(87, "Width", "50px");
        builder.AddAttribute(88, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
        {
            cell.OpenComponent<SxAvatar>(89);
            cell.AddComponentParameter(90, "Src", context.AvatarUrl);
            cell.AddComponentParameter(91, "Name", context.DisplayName);
            cell.AddComponentParameter(92, "Size", ControlSize.Small);
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxPropertyColumn<SharedProfile, string>>(94);
        // The column gets an expression tree rather than a compiled delegate, which lets it see
        // which property it is bound to as well as read it.
        builder.AddComponentParameter(95, "Property", (Expression<Func<SharedProfile, string>>)(p => p.UserId));
        builder.AddComponentParameter(96, "Title", "User ID");
        builder.AddComponentParameter(97, "Sortable", (bool?)true);
        builder.CloseComponent();

        builder.OpenComponent<SxPropertyColumn<SharedProfile, string>>(99);
        builder.AddComponentParameter(100, "Property", (Expression<Func<SharedProfile, string>>)(p => p.DisplayName));
        builder.AddComponentParameter(101, "Title", "Display Name");
        builder.AddComponentParameter(102, "Sortable", (bool?)true);
        builder.CloseComponent();

        builder.OpenComponent<SxTemplateColumn<SharedProfile>>(104);
        builder.AddComponentParameter(105, "Title", "Language");
        builder.AddComponentParameter(106, "Width", "120px");
        builder.AddAttribute(107, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
        {
            cell.OpenComponent<SxBadge>(108);
            cell.AddComponentParameter(109, "Appearance", BadgeAppearance.Outlined);
            // A null PreferredLanguage shows as "-" rather than an empty badge.
            cell.AddAttribute(110, "ChildContent", (RenderFragment)(badge => badge.AddContent(111, context.PreferredLanguage ?? "-")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxTemplateColumn<SharedProfile>>(113);
        builder.AddComponentParameter(114, "Title", "Theme");
        builder.AddComponentParameter(115, "Width", "100px");
        builder.AddAttribute(116, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
        {
            cell.OpenComponent<SxBadge>(117);
            // The badge style comes from GetThemeBadgeAppearance. "dark" and "light" get brand
            // styles; any other value, null included, gets an outlined badge.
            cell.AddComponentParameter(118, "Appearance", GetThemeBadgeAppearance(context.ThemePreference));
            cell.AddAttribute(119, "ChildContent", (RenderFragment)(badge => badge.AddContent(120, context.ThemePreference ?? "-")));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxTemplateColumn<SharedProfile>>(122);
        builder.AddComponentParameter(123, "Title", "Updated");
        builder.AddComponentParameter(124, "Width", "180px");
        builder.AddAttribute(125, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
        {
            cell.OpenComponent<SxTypography>(126);
            cell.AddComponentParameter(127, "Variant", TypographyVariant.Caption1);
            // ToString("g") uses the current culture's general short date and time pattern, so the
            // text format varies with culture.
            cell.AddAttribute(128, "ChildContent", (RenderFragment)(text => text.AddContent(129, context.UpdatedAt.ToString("g"))));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxTemplateColumn<SharedProfile>>(131);
        builder.AddComponentParameter(132, "Title", "");
        builder.AddComponentParameter(133, "Width", "100px");
        builder.AddAttribute(134, "ChildContent", (RenderFragment<SharedProfile>)(context => cell =>
        {
            cell.OpenComponent<SxStack>(135);
            cell.AddComponentParameter(136, "Orientation", StackOrientation.Horizontal);
            cell.AddComponentParameter(137, "Gap", ControlSize.Small);
            cell.AddAttribute(138, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<SxButton>(139);
                actions.AddComponentParameter(140, "Appearance", ButtonAppearance.Transparent);
                actions.AddComponentParameter(141, "Size", ControlSize.Small);
                // The lambda captures this row's context, so each row's buttons act on that row's
                // own profile.
                actions.AddComponentParameter(142, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditProfile(context); }));
                actions.AddAttribute(143, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(144);
                    button.AddComponentParameter(145, "Name", "pen");
                    button.CloseComponent();
                }));
                actions.CloseComponent();

                actions.OpenComponent<SxButton>(147);
                actions.AddComponentParameter(148, "Appearance", ButtonAppearance.Transparent);
                actions.AddComponentParameter(149, "Size", ControlSize.Small);
                // Opening only sets state; nothing is deleted until the dialog's Delete button
                // runs DeleteProfile.
                actions.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ConfirmDelete(context); }));
                actions.AddAttribute(151, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(152);
                    button.AddComponentParameter(153, "Name", "trash");
                    button.CloseComponent();
                }));
                actions.CloseComponent();
            }));
            cell.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Picks a view by CurrentUser.IsAuthenticated. Anonymous users get a sign-in prompt; signed-in
    /// users without access get an access-denied message that lists their current roles. The return
    /// after the Login button keeps the second view from also rendering.
    /// </summary>
    private void BuildUnauthorizedContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(164);
        builder.AddComponentParameter(165, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(166, "Gap", ControlSize.Large);
        builder.AddComponentParameter(167, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(168, "Style", "padding: 4rem 2rem;");
        builder.AddAttribute(169, "ChildContent", (RenderFragment)(stack =>
        {
            if (!CurrentUser.IsAuthenticated)
            {
                stack.OpenComponent<SxIcon>(170);
                stack.AddComponentParameter(171, "Name", "lock");
                stack.AddComponentParameter(172, "Style", "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
                stack.CloseComponent();

                stack.OpenComponent<SxTypography>(174);
                stack.AddComponentParameter(175, "Variant", TypographyVariant.Title3);
                stack.AddAttribute(176, "ChildContent", (RenderFragment)(text => text.AddContent(177, "Authentication Required")));
                stack.CloseComponent();

                stack.OpenComponent<SxTypography>(179);
                stack.AddComponentParameter(180, "Variant", TypographyVariant.Body1);
                stack.AddComponentParameter(181, "Style", "color: var(--sx-colorNeutralForeground2);");
                stack.AddAttribute(182, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(183, "\nPlease login to access the admin panel.\n")));
                stack.CloseComponent();

                stack.OpenComponent<SxButton>(185);
                stack.AddComponentParameter(186, "Appearance", ButtonAppearance.Primary);
                // The Login button goes through HandleLogin.
                stack.AddComponentParameter(187, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogin));
                stack.AddAttribute(188, "ChildContent", (RenderFragment)(button =>
                {
                    button.OpenComponent<SxIcon>(189);
                    button.AddComponentParameter(190, "Name", "arrow-right-to-bracket");
                    button.CloseComponent();
                    button.AddMarkupContent(191, "\n Login\n");
                }));
                stack.CloseComponent();
                return;
            }

            stack.OpenComponent<SxIcon>(192);
            stack.AddComponentParameter(193, "Name", "shield-xmark");
            stack.AddComponentParameter(194, "Style", "font-size: 4rem; color: var(--sx-colorPaletteDarkOrangeForeground1);");
            stack.CloseComponent();

            stack.OpenComponent<SxTypography>(196);
            stack.AddComponentParameter(197, "Variant", TypographyVariant.Title3);
            stack.AddAttribute(198, "ChildContent", (RenderFragment)(text => text.AddContent(199, "Access Denied")));
            stack.CloseComponent();

            stack.OpenComponent<SxTypography>(201);
            stack.AddComponentParameter(202, "Variant", TypographyVariant.Body1);
            stack.AddComponentParameter(203, "Style", "color: var(--sx-colorNeutralForeground2);");
            stack.AddAttribute(204, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(205, "\nYou don't have permission to access this page. Admin role is required.\n")));
            stack.CloseComponent();

            stack.OpenComponent<SxStack>(207);
            stack.AddComponentParameter(208, "Orientation", StackOrientation.Horizontal);
            stack.AddComponentParameter(209, "Gap", ControlSize.Small);
            stack.AddComponentParameter(210, "VerticalAlignment", VerticalAlignment.Center);
            stack.AddAttribute(211, "ChildContent", (RenderFragment)(roles =>
            {
                roles.OpenComponent<SxTypography>(212);
                roles.AddComponentParameter(213, "Variant", TypographyVariant.Caption1);
                roles.AddAttribute(214, "ChildContent", (RenderFragment)(text => text.AddContent(215, "Your roles:")));
                roles.CloseComponent();

                // Each role becomes its own badge under the same sequence numbers 216 to 219,
                // which is allowed inside a loop. A user with no roles sees only the "Your roles:"
                // label.
                foreach (var role in CurrentUser.Roles)
                {
                    roles.OpenComponent<SxBadge>(216);
                    roles.AddComponentParameter(217, "Appearance", BadgeAppearance.Outlined);
                    // role is the foreach variable, so each badge lambda captures its own value
                    // and not the last one.
                    roles.AddAttribute(218, "ChildContent", (RenderFragment)(badge => badge.AddContent(219, role)));
                    roles.CloseComponent();
                }
            }));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Visibility is bound both ways: Open reads _editDialogOpen, and OpenChanged writes it back
    /// when the dialog closes itself. The inputs write only the buffer fields, which reach the
    /// service only through SaveEditingProfile. Closing without saving leaves _editingProfile and
    /// the buffers as they were until the next EditProfile overwrites them.
    /// </summary>
    private void BuildEditDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(221);
        builder.AddComponentParameter(222, "Title", "Edit Profile");
        builder.AddComponentParameter(223, "Open", (bool?)_editDialogOpen);
        builder.AddComponentParameter(224, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { _editDialogOpen = value; }));
        builder.AddAttribute(225, "Body", (RenderFragment)(body =>
        {
            // With no row chosen the body stays empty instead of showing a form over leftover
            // buffers.
            if (_editingProfile is null)
                return;

            body.OpenComponent<SxStack>(226);
            body.AddComponentParameter(227, "Orientation", StackOrientation.Vertical);
            body.AddComponentParameter(228, "Gap", ControlSize.Medium);
            body.AddAttribute(229, "ChildContent", (RenderFragment)(form =>
            {
                form.OpenComponent<SxStack>(230);
                form.AddComponentParameter(231, "Orientation", StackOrientation.Horizontal);
                form.AddComponentParameter(232, "Gap", ControlSize.Medium);
                form.AddComponentParameter(233, "VerticalAlignment", VerticalAlignment.Center);
                form.AddAttribute(234, "ChildContent", (RenderFragment)(identity =>
                {
                    identity.OpenComponent<SxAvatar>(235);
                    // The preview avatar reads the buffers, so it follows the user's edits to the
                    // URL and name.
                    identity.AddComponentParameter(236, "Src", _editAvatarUrl);
                    identity.AddComponentParameter(237, "Name", _editDisplayName);
                    identity.AddComponentParameter(238, "Size", ControlSize.Large);
                    identity.CloseComponent();

                    identity.OpenComponent<SxStack>(240);
                    identity.AddComponentParameter(241, "Orientation", StackOrientation.Vertical);
                    identity.AddComponentParameter(242, "Gap", ControlSize.None);
                    identity.AddAttribute(243, "ChildContent", (RenderFragment)(labels =>
                    {
                        labels.OpenComponent<SxTypography>(244);
                        labels.AddComponentParameter(245, "Variant", TypographyVariant.Caption1);
                        labels.AddAttribute(246, "ChildContent", (RenderFragment)(text => text.AddContent(247, "User ID")));
                        labels.CloseComponent();

                        labels.OpenComponent<SxTypography>(249);
                        labels.AddComponentParameter(250, "Variant", TypographyVariant.Body1Strong);
                        // User ID is read-only here; it is the patch key and not one of the
                        // editable fields.
                        labels.AddAttribute(251, "ChildContent", (RenderFragment)(text => text.AddContent(252, _editingProfile?.UserId)));
                        labels.CloseComponent();
                    }));
                    identity.CloseComponent();
                }));
                form.CloseComponent();

                form.OpenComponent<SxGrid>(254);
                // Five inputs in two columns: display name and avatar URL, then the language,
                // theme and timezone selects.
                form.AddComponentParameter(255, "Columns", "2");
                form.AddComponentParameter(256, "Gap", ControlSize.Medium);
                form.AddAttribute(257, "ChildContent", (RenderFragment)(grid =>
                {
                    grid.OpenComponent<SxInput>(258);
                    grid.AddComponentParameter(259, "Label", "Display Name");
                    grid.AddComponentParameter(260, "Placeholder", "Enter display name");
                    grid.AddComponentParameter(261, "Value", _editDisplayName);
                    grid.AddComponentParameter(262, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editDisplayName = value; }));
                    grid.CloseComponent();

                    grid.OpenComponent<SxInput>(264);
                    grid.AddComponentParameter(265, "Label", "Avatar URL");
                    grid.AddComponentParameter(266, "Placeholder", "Enter avatar URL");
                    grid.AddComponentParameter(267, "Value", _editAvatarUrl);
                    grid.AddComponentParameter(268, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editAvatarUrl = value; }));
                    grid.CloseComponent();

                    grid.OpenComponent<SxSelect<string>>(270);
                    grid.AddComponentParameter(271, "Label", "Preferred Language");
                    // Options and display labels come from SxIdentityOptionSets. If the stored
                    // value is not among them, the buffer still holds it and Save sends it back
                    // unchanged unless the user picks another.
                    grid.AddComponentParameter(272, "Options", SxIdentityOptionSets.LanguageValues);
                    grid.AddComponentParameter(273, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetLanguageLabel);
                    grid.AddComponentParameter(274, "Value", _editPreferredLanguage);
                    grid.AddComponentParameter(275, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editPreferredLanguage = value; }));
                    grid.CloseComponent();

                    grid.OpenComponent<SxSelect<string>>(277);
                    grid.AddComponentParameter(278, "Label", "Theme Preference");
                    grid.AddComponentParameter(279, "Options", SxIdentityOptionSets.ThemeValues);
                    grid.AddComponentParameter(280, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetThemeLabel);
                    grid.AddComponentParameter(281, "Value", _editThemePreference);
                    grid.AddComponentParameter(282, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editThemePreference = value; }));
                    grid.CloseComponent();

                    grid.OpenComponent<SxSelect<string>>(284);
                    grid.AddComponentParameter(285, "Label", "Timezone");
                    grid.AddComponentParameter(286, "Options", SxIdentityOptionSets.TimezoneValues);
                    grid.AddComponentParameter(287, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetTimezoneLabel);
                    grid.AddComponentParameter(288, "Value", _editTimezone);
                    grid.AddComponentParameter(289, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _editTimezone = value; }));
                    grid.CloseComponent();
                }));
                form.CloseComponent();
            }));
            body.CloseComponent();
        }));
        builder.AddAttribute(290, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<SxButton>(291);
            actions.AddComponentParameter(292, "Appearance", ButtonAppearance.Outline);
            // Cancel only closes the dialog, with no service call and no reload.
            actions.AddComponentParameter(293, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _editDialogOpen = false; }));
            actions.AddAttribute(294, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(295, "\nCancel\n")));
            actions.CloseComponent();

            actions.OpenComponent<SxButton>(297);
            actions.AddComponentParameter(298, "Appearance", ButtonAppearance.Primary);
            // Save goes through SaveEditingProfile, which closes the dialog only after the patch
            // call returns.
            actions.AddComponentParameter(299, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEditingProfile));
            actions.AddAttribute(300, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(301);
                button.AddComponentParameter(302, "Name", "floppy-disk");
                button.CloseComponent();
                button.AddMarkupContent(303, "\n Save Changes\n");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses the same open and close wiring as the edit dialog. The body reads _deletingProfile with
    /// ?., so with no target the name and ID parts render blank.
    /// </summary>
    private void BuildDeleteDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(305);
        builder.AddComponentParameter(306, "Title", "Delete Profile");
        builder.AddComponentParameter(307, "Open", (bool?)_deleteDialogOpen);
        builder.AddComponentParameter(308, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { _deleteDialogOpen = value; }));
        builder.AddAttribute(309, "Body", (RenderFragment)(body =>
        {
            body.OpenComponent<SxStack>(310);
            body.AddComponentParameter(311, "Orientation", StackOrientation.Vertical);
            body.AddComponentParameter(312, "Gap", ControlSize.Medium);
            body.AddAttribute(313, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxMessageBar>(314);
                stack.AddComponentParameter(315, "Intent", MessageIntent.Warning);
                stack.AddAttribute(316, "ChildContent", (RenderFragment)(message =>
                {
                    message.OpenComponent<SxIcon>(317);
                    message.AddComponentParameter(318, "Name", "triangle-exclamation");
                    message.CloseComponent();
                    message.AddMarkupContent(319, "\n This action cannot be undone.\n");
                }));
                stack.CloseComponent();

                stack.OpenComponent<SxTypography>(321);
                stack.AddComponentParameter(322, "Variant", TypographyVariant.Body1);
                stack.AddAttribute(323, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddMarkupContent(324, "\nAre you sure you want to delete the profile for ");
                    text.OpenElement(325, "strong");
                    // AddContent HTML-encodes the name and ID, while the AddMarkupContent calls
                    // around them carry fixed markup.
                    text.AddContent(326, _deletingProfile?.DisplayName);
                    text.CloseElement();
                    text.AddContent(327, " (");
                    text.AddContent(328, _deletingProfile?.UserId);
                    text.AddMarkupContent(329, ")?\n");
                }));
                stack.CloseComponent();
            }));
            body.CloseComponent();
        }));
        builder.AddAttribute(330, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<SxButton>(331);
            actions.AddComponentParameter(332, "Appearance", ButtonAppearance.Outline);
            // Cancel only closes the dialog and keeps _deletingProfile set until the next
            // ConfirmDelete replaces it.
            actions.AddComponentParameter(333, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _deleteDialogOpen = false; }));
            actions.AddAttribute(334, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(335, "\nCancel\n")));
            actions.CloseComponent();

            actions.OpenComponent<SxButton>(337);
            actions.AddComponentParameter(338, "Appearance", ButtonAppearance.Primary);
            actions.AddComponentParameter(339, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteProfile));
            actions.AddAttribute(340, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(341);
                button.AddComponentParameter(342, "Name", "trash");
                button.CloseComponent();
                button.AddMarkupContent(343, "\n Delete\n");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes before the first fetch so that change events arriving during it are not missed.
    /// Non-admins skip the fetch and only clear _loading, so their body never shows the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        CurrentUser.Changed += OnUserChanged;
        AdminService.ProfilesChanged += OnProfilesChanged;
        
        if (CurrentUser.IsAuthenticated && CurrentUser.Roles.Contains("admin"))
        {
            await LoadProfiles();
        }
        else
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Runs on every user change. An admin reloads through the toast-guarded path; anyone else gets
    /// an empty list at once. The final InvokeAsync render is what shows the non-admin branch,
    /// because that branch only sets fields.
    /// </summary>
    private async void OnUserChanged()
    {
        if (CurrentUser.IsAuthenticated && CurrentUser.Roles.Contains("admin"))
        {
            await ReloadFromEventAsync();
        }
        else
        {
            _profiles = [];
            _loading = false;
        }
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Reloads whatever the user's role is; LoadProfiles itself empties the list for a non-admin
    /// after the fetch returns.
    /// </summary>
    private async void OnProfilesChanged()
    {
        await ReloadFromEventAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A reload for an event handler: a failed fetch ends the spinner and shows as a toast, as it
    /// cannot escape an async void handler.
    /// </summary>
    private async Task ReloadFromEventAsync()
    {
        try
        {
            await LoadProfiles();
        }
        catch (Exception ex)
        {
            // LoadProfiles sets _loading false only after a successful fetch, so without this line
            // a failed fetch would leave the spinner showing.
            _loading = false;
            Toasts.Notify($"Failed to load shared profiles: {ex.Message}", "Error", ToastAppearance.Error);
        }
    }

    /// <summary>
    /// The first render shows the spinner before the await yields. The second shows the result.
    /// Both go through InvokeAsync, as a change event may call this off the renderer's context.
    /// If the fetch throws, _loading stays true. A sign-out during the fetch keeps the list empty.
    /// </summary>
    private async Task LoadProfiles()
    {
        _loading = true;
        await InvokeAsync(StateHasChanged);
        var profiles = await AdminService.GetAllProfilesAsync();
        // Also covers a role removed during the fetch, and a ProfilesChanged reload that runs
        // while the user is not an admin: in both cases the fetched list is dropped.
        _profiles = CurrentUser.IsAuthenticated && CurrentUser.Roles.Contains("admin") ? profiles : [];
        _loading = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Handles the Login button in the unauthorized view, passing null for both arguments of
    /// LoginAsync.
    /// </summary>
    private async Task HandleLogin()
    {
        await IdentityService.LoginAsync(null, null);
    }

    /// <summary>
    /// Null profile fields fall back to the same defaults as the field initializers, so each select
    /// receives a non-null value. Example: a profile with ThemePreference null opens with "system"
    /// in _editThemePreference. Opening the dialog comes last, after the buffers are filled.
    /// </summary>
    private void EditProfile(SharedProfile profile)
    {
        _editingProfile = profile;
        _editDisplayName = profile.DisplayName ?? "";
        _editAvatarUrl = profile.AvatarUrl ?? "";
        _editPreferredLanguage = profile.PreferredLanguage ?? "en-US";
        _editThemePreference = profile.ThemePreference ?? "system";
        _editTimezone = profile.Timezone ?? "UTC";
        _editDialogOpen = true;
    }

    /// <summary>
    /// Sends all five buffer values under fixed camel-case keys, changed or not, keyed by the row's
    /// UserId. Empty strings are sent as they are, so clearing the display name sends "" rather
    /// than leaving the key out. If PatchProfileAsync throws, the later steps do not run and the
    /// dialog stays open with the edits.
    /// </summary>
    private async Task SaveEditingProfile()
    {
        if (_editingProfile is null)
            return;

        var updates = new Dictionary<string, object>
        {
            ["displayName"] = _editDisplayName,
            ["preferredLanguage"] = _editPreferredLanguage,
            ["themePreference"] = _editThemePreference,
            ["timezone"] = _editTimezone,
            ["avatarUrl"] = _editAvatarUrl
        };

        await AdminService.PatchProfileAsync(_editingProfile.UserId, updates);
        _editDialogOpen = false;
        _editingProfile = null;
        // Refetches the whole list rather than updating the local row, so the grid shows what the
        // service returns after the patch.
        await LoadProfiles();
    }

    /// <summary>
    /// Only records the target and opens the confirmation; DeleteProfile does the deleting.
    /// </summary>
    private void ConfirmDelete(SharedProfile profile)
    {
        _deletingProfile = profile;
        _deleteDialogOpen = true;
    }

    /// <summary>
    /// Returns early when no target is set. After the delete call returns, the dialog closes and
    /// the list is refetched. If DeleteProfileAsync throws, the dialog stays open with the same
    /// target.
    /// </summary>
    private async Task DeleteProfile()
    {
        if (_deletingProfile is null)
            return;

        await AdminService.DeleteProfileAsync(_deletingProfile.UserId);
        _deleteDialogOpen = false;
        _deletingProfile = null;
        await LoadProfiles();
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Dark" and null both fall to the discard arm and get
    /// Outlined.
    /// </summary>
    private static BadgeAppearance GetThemeBadgeAppearance(string theme) => theme switch
    {
        "dark" => BadgeAppearance.DarkBrand,
        "light" => BadgeAppearance.LightBrand,
        _ => BadgeAppearance.Outlined
    };

    /// <summary>
    /// Removes both handlers using the same method groups added in OnInitializedAsync, so the user
    /// and service objects no longer hold or call into this page. base.Dispose() runs after that.
    /// </summary>
    public void Dispose()
    {
        CurrentUser.Changed -= OnUserChanged;
        AdminService.ProfilesChanged -= OnProfilesChanged;
        base.Dispose();
    }
}
