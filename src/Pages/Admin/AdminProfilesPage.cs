/*
 * Renders the admin page for listing, searching, creating, editing and deleting shared user
 * profiles, wrapped in an auth guard that swaps in a denied view when access is refused. Profile
 * data, search text, loading and dialog flags, and every form field are read from an
 * AdminProfilesPageModel that SxModelHost builds through CreateModel and passes into the child
 * content. Each button, input and dialog sends its change back through a model method, so the page
 * only displays model state and wires events. The authorized view shows a server status bar, four
 * summary cards computed from the full profile list, a grid of the filtered profiles, and create,
 * edit and delete dialogs whose visibility is held by the model. Two static option lists narrow
 * the language choices when creating and the timezone choices when editing.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Core.Identity;
using BrinoRex.Blazor.Components;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Routable at the fixed path /admin/profiles with no route parameters, so everything shown comes
/// from the model and the injected services rather than from the URL.
/// </summary>
[Route("/admin/profiles")]
public class AdminProfilesPage : LocalizedComponentBase
{
    /// <summary>
    /// Filled by property injection after construction, so default! only silences the nullable
    /// warning; the property is not set yet inside a constructor and must not be read there.
    /// </summary>
    [Inject] private ISharedProfileAdminService AdminService { get; set; } = default!;
    [Inject] private IIdentityService IdentityService { get; set; } = default!;
    /// <summary>
    /// Read inside the denied view to decide whether a login button is offered; it is consulted
    /// when that fragment renders, not when the page is created.
    /// </summary>
    [Inject] private ICurrentUser CurrentUser { get; set; } = default!;

    /// <summary>
    /// Language choices for the create dialog only: three culture names shared by every instance of
    /// the page. The edit dialog offers SxIdentityOptionSets.LanguageValues instead, so the two
    /// dialogs may present different sets. Both pass their values through GetLanguageLabel for
    /// display, so the stored value is the culture name and never the label text.
    /// </summary>
    private static IReadOnlyList<string> CreateLanguageValues { get; } = ["en-US", "zh-CN", "ja-JP"];
    /// <summary>
    /// Timezone choices for the edit dialog: the literal UTC plus IANA zone identifiers, each shown
    /// through GetTimezoneLabel. The create dialog has no timezone field, so this list is the only
    /// place where an admin picks a timezone on this page.
    /// </summary>
    private static IReadOnlyList<string> AdminTimezoneValues { get; } = ["UTC", "America/New_York", "America/Los_Angeles", "Europe/London", "Asia/Shanghai", "Asia/Tokyo"];

    /// <summary>
    /// Builds the whole page on every render. The outer level is the auth guard; inside it the
    /// model host supplies the model, and each nested fragment below reads model properties and
    /// routes events to model methods. Apart from the injected services and the two static lists
    /// the page holds no state of its own, so new behaviour usually belongs in the model while this
    /// method only changes what is displayed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Authorized content goes into the guard's ChildContent, and the denied view is attached
        // as UnauthorizedContent at the end of this method. RedirectToLogin is passed as false,
        // and the denied view offers its own login button to visitors who are not signed in.
        __builder.OpenComponent<SxAuthGuard>(0);
        __builder.AddComponentParameter(1, "RedirectToLogin", false);
        // Sequence numbers restart at 0 inside each nested fragment because each fragment body is
        // its own frame range; within a body they stay fixed per call site so the renderer can
        // match frames between renders, and the outer builder resumes its own numbering
        // afterwards.
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
        {
                // The host owns the model instance. The page never creates or stores the model
                // itself; it receives it as the argument of the ChildContent template below.
                __builder2.OpenComponent<SxModelHost<AdminProfilesPageModel>>(0);
                __builder2.AddComponentParameter(1, "ModelKey", "admin-profiles");
                // A method group wrapped in a Func, so the host calls CreateModel with a service
                // provider of its choosing whenever it needs to build the model.
                __builder2.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, AdminProfilesPageModel>(CreateModel));
                // Templated child content: the host invokes it with the model, and the model
                // parameter is captured by every nested lambda below, click handlers included, so
                // each handler acts on the same instance that produced the values on screen.
                __builder2.AddAttribute(3, "ChildContent", (RenderFragment<AdminProfilesPageModel>)(model => __builder3 =>
                {
                    // The same header, with the same localization keys and icon, is rebuilt in the
                    // denied view, so the page title does not change between the granted and the
                    // refused state.
                    __builder3.OpenComponent<SxPageHeader>(0);
                    __builder3.AddComponentParameter(1, "Title", L["Admin.Profiles.Title"]);
                    __builder3.AddComponentParameter(2, "Description", L["Admin.Profiles.Subtitle"]);
                    __builder3.AddComponentParameter(3, "Icon", "users-gear");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(4, "\n\n                ");
                    __builder3.OpenComponent<SxSection>(5);
                    // No gutter here and no page box padding just below, where the denied view
                    // uses Large for both; the vertical stack's Large gap supplies the spacing
                    // between the status bar, the stats grid and the list.
                    __builder3.AddComponentParameter(6, "GutterSize", ControlSize.None);
                    __builder3.AddComponentParameter(7, "Fill", true);
                    __builder3.AddAttribute(8, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        // The page box fills the section, and the stack inside it orders the three
                        // blocks: status card, stats grid, then the profile list with its
                        // dialogs-free body.
                        __builder4.OpenComponent<SxPageBox>(0);
                        __builder4.AddComponentParameter(1, "Fill", true);
                        __builder4.AddComponentParameter(2, "PaddingSize", ControlSize.None);
                        __builder4.AddAttribute(3, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent<SxStack>(0);
                            __builder5.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                            __builder5.AddComponentParameter(2, "Gap", ControlSize.Large);
                            __builder5.AddAttribute(3, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                // Status bar: a fixed label pair, a badge showing
                                // model.ServerStatus and a refresh button in one horizontal row,
                                // centered vertically so icon, text and badge line up.
                                __builder6.OpenComponent<SxCard>(0);
                                __builder6.AddComponentParameter(1, "Flat", true);
                                __builder6.AddAttribute(2, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.OpenComponent<SxStack>(0);
                                    __builder7.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
                                    __builder7.AddComponentParameter(2, "Gap", ControlSize.Medium);
                                    __builder7.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
                                    __builder7.AddAttribute(4, "ChildContent", (RenderFragment)(__builder8 =>
                                    {
                                        __builder8.OpenComponent<SxIcon>(0);
                                        __builder8.AddComponentParameter(1, "Name", "server");
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(2, "\n                                        ");
                                        __builder8.OpenComponent<SxTypography>(3);
                                        __builder8.AddComponentParameter(4, "Variant", TypographyVariant.Subtitle2);
                                        __builder8.AddAttribute(5, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(6, "Profile API Server:")));
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(7, "\n                                        ");
                                        __builder8.OpenComponent<SxTypography>(8);
                                        __builder8.AddComponentParameter(9, "Variant", TypographyVariant.Body1);
                                        // Fixed text, not tied to any model value; only the badge
                                        // beside it changes with the server state.
                                        __builder8.AddAttribute(10, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(11, "Mock SharedProfile Service")));
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(12, "\n                                        ");
                                        __builder8.OpenComponent<SxBadge>(13);
                                        // Badge colour and text both come from the same
                                        // ServerStatus string. "Connected" gives Success and
                                        // "Disconnected" gives Danger; any other string falls to
                                        // Filled but is still shown verbatim as the badge text.
                                        __builder8.AddComponentParameter(14, "Appearance", GetServerStatusAppearance(model.ServerStatus));
                                        __builder8.AddAttribute(15, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(16, model.ServerStatus)));
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(17, "\n                                        ");
                                        __builder8.OpenComponent<SxButton>(18);
                                        __builder8.AddComponentParameter(19, "Appearance", ButtonAppearance.Subtle);
                                        __builder8.AddComponentParameter(20, "Size", ControlSize.Small);
                                        // Refresh calls model.RefreshProfiles. Passing this page
                                        // as the receiver makes the page the component notified
                                        // when the handler completes, which is how a changed
                                        // Loading flag, new counts and a new grid reach the screen
                                        // after the reload.
                                        __builder8.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.RefreshProfiles));
                                        __builder8.AddAttribute(22, "ChildContent", (RenderFragment)(__builder9 =>
                                        {
                                            __builder9.OpenComponent<SxIcon>(0);
                                            __builder9.AddComponentParameter(1, "Name", "arrows-rotate");
                                            __builder9.CloseComponent();
                                            __builder9.AddMarkupContent(2, "\n                                            Refresh\n                                        ");
                                        }));
                                        __builder8.CloseComponent();
                                    }));
                                    __builder7.CloseComponent();
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(23, "\n\n                            ");
                                // Stats grid: a plain div holding the four summary cards. Its
                                // layout comes from the stats-grid class in the page's scoped
                                // stylesheet, and the extra attribute on the next line is the
                                // scope marker that lets those scoped rules match this element.
                                __builder6.OpenElement(24, "div");
                                __builder6.AddAttribute(25, "class", "stats-grid");
                                __builder6.AddAttribute(26, "b-8j127t1iku");
                                // Each card follows one pattern: an icon, then a progress ring
                                // while model.Loading is true or a number otherwise, then a
                                // caption. All four numbers are computed from model.Profiles, the
                                // unfiltered list, so typing in the search box never changes them.
                                __builder6.OpenComponent<SxCard>(27);
                                __builder6.AddComponentParameter(28, "Flat", true);
                                __builder6.AddAttribute(29, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    // Vertical stack with the smallest gap keeps icon, number and
                                    // caption tight together within the card.
                                    __builder7.OpenComponent<SxStack>(0);
                                    __builder7.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                                    __builder7.AddComponentParameter(2, "Gap", ControlSize.XSmall);
                                    __builder7.AddAttribute(3, "ChildContent", (RenderFragment)(__builder8 =>
                                    {
                                        __builder8.OpenComponent<SxIcon>(0);
                                        __builder8.AddComponentParameter(1, "Name", "address-card");
                                        __builder8.AddComponentParameter(2, "Size", IconSize.Large);
                                        __builder8.AddComponentParameter(3, "Style", "color: var(--sx-colorBrandForeground1);");
                                        __builder8.CloseComponent();
                                        // The ring and the number carry different sequence
                                        // numbers, 4 and 6, so when Loading flips the diff sees a
                                        // different frame and replaces the element rather than
                                        // trying to patch a ring into text or the reverse.
                                        if (model.Loading)
                                        {
                                            __builder8.OpenComponent<SxProgressRing>(4);
                                            __builder8.AddComponentParameter(5, "Size", ControlSize.Small);
                                            __builder8.CloseComponent();
                                        }
                                        else
                                        {
                                            __builder8.OpenComponent<SxTypography>(6);
                                            __builder8.AddComponentParameter(7, "Variant", TypographyVariant.Subtitle1);
                                            // Total of all loaded profiles read from the list's
                                            // Count property; with 12 profiles loaded and a search
                                            // showing 3, this card still shows 12.
                                            __builder8.AddAttribute(8, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(9, model.Profiles.Count)));
                                            __builder8.CloseComponent();
                                        }
                                        __builder8.OpenComponent<SxTypography>(10);
                                        __builder8.AddComponentParameter(11, "Variant", TypographyVariant.Caption);
                                        __builder8.AddAttribute(12, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(13, "Total Profiles")));
                                        __builder8.CloseComponent();
                                    }));
                                    __builder7.CloseComponent();
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(30, "\n                                ");
                                // Light theme card: same layout as the total card, but its number
                                // filters the profiles by theme.
                                __builder6.OpenComponent<SxCard>(31);
                                __builder6.AddComponentParameter(32, "Flat", true);
                                __builder6.AddAttribute(33, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.OpenComponent<SxStack>(0);
                                    __builder7.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                                    __builder7.AddComponentParameter(2, "Gap", ControlSize.XSmall);
                                    __builder7.AddAttribute(3, "ChildContent", (RenderFragment)(__builder8 =>
                                    {
                                        __builder8.OpenComponent<SxIcon>(0);
                                        __builder8.AddComponentParameter(1, "Name", "sun");
                                        __builder8.AddComponentParameter(2, "Size", IconSize.Large);
                                        __builder8.AddComponentParameter(3, "Style", "color: var(--sx-colorBrandForeground1);");
                                        __builder8.CloseComponent();
                                        if (model.Loading)
                                        {
                                            __builder8.OpenComponent<SxProgressRing>(4);
                                            __builder8.AddComponentParameter(5, "Size", ControlSize.Small);
                                            __builder8.CloseComponent();
                                        }
                                        else
                                        {
                                            __builder8.OpenComponent<SxTypography>(6);
                                            __builder8.AddComponentParameter(7, "Variant", TypographyVariant.Subtitle1);
                                            // Counts profiles whose ThemePreference is exactly
                                            // "light". The comparison is ordinal and
                                            // case-sensitive, so "Light" and null are not counted:
                                            // for themes light, dark, null and Light the card
                                            // shows 1. Profiles with other or missing themes
                                            // appear in neither this card nor the dark one, so the
                                            // two need not add up to the total.
                                            __builder8.AddAttribute(8, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(9, model.Profiles.Count(p => p.ThemePreference == "light"))));
                                            __builder8.CloseComponent();
                                        }
                                        __builder8.OpenComponent<SxTypography>(10);
                                        __builder8.AddComponentParameter(11, "Variant", TypographyVariant.Caption);
                                        __builder8.AddAttribute(12, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(13, "Light Theme")));
                                        __builder8.CloseComponent();
                                    }));
                                    __builder7.CloseComponent();
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(34, "\n                                ");
                                // Dark theme card, built the same way as the light one.
                                __builder6.OpenComponent<SxCard>(35);
                                __builder6.AddComponentParameter(36, "Flat", true);
                                __builder6.AddAttribute(37, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.OpenComponent<SxStack>(0);
                                    __builder7.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                                    __builder7.AddComponentParameter(2, "Gap", ControlSize.XSmall);
                                    __builder7.AddAttribute(3, "ChildContent", (RenderFragment)(__builder8 =>
                                    {
                                        __builder8.OpenComponent<SxIcon>(0);
                                        __builder8.AddComponentParameter(1, "Name", "moon");
                                        __builder8.AddComponentParameter(2, "Size", IconSize.Large);
                                        __builder8.AddComponentParameter(3, "Style", "color: var(--sx-colorBrandForeground1);");
                                        __builder8.CloseComponent();
                                        if (model.Loading)
                                        {
                                            __builder8.OpenComponent<SxProgressRing>(4);
                                            __builder8.AddComponentParameter(5, "Size", ControlSize.Small);
                                            __builder8.CloseComponent();
                                        }
                                        else
                                        {
                                            __builder8.OpenComponent<SxTypography>(6);
                                            __builder8.AddComponentParameter(7, "Variant", TypographyVariant.Subtitle1);
                                            // Same exact-match rule as the light card, applied to
                                            // "dark". With 3 light and 4 dark among 10 profiles, 3
                                            // profiles are counted in neither card.
                                            __builder8.AddAttribute(8, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(9, model.Profiles.Count(p => p.ThemePreference == "dark"))));
                                            __builder8.CloseComponent();
                                        }
                                        __builder8.OpenComponent<SxTypography>(10);
                                        __builder8.AddComponentParameter(11, "Variant", TypographyVariant.Caption);
                                        __builder8.AddAttribute(12, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(13, "Dark Theme")));
                                        __builder8.CloseComponent();
                                    }));
                                    __builder7.CloseComponent();
                                }));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(38, "\n                                ");
                                // Languages card: its number is a count of distinct values, not of
                                // profiles.
                                __builder6.OpenComponent<SxCard>(39);
                                __builder6.AddComponentParameter(40, "Flat", true);
                                __builder6.AddAttribute(41, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.OpenComponent<SxStack>(0);
                                    __builder7.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                                    __builder7.AddComponentParameter(2, "Gap", ControlSize.XSmall);
                                    __builder7.AddAttribute(3, "ChildContent", (RenderFragment)(__builder8 =>
                                    {
                                        __builder8.OpenComponent<SxIcon>(0);
                                        __builder8.AddComponentParameter(1, "Name", "globe");
                                        __builder8.AddComponentParameter(2, "Size", IconSize.Large);
                                        __builder8.AddComponentParameter(3, "Style", "color: var(--sx-colorBrandForeground1);");
                                        __builder8.CloseComponent();
                                        if (model.Loading)
                                        {
                                            __builder8.OpenComponent<SxProgressRing>(4);
                                            __builder8.AddComponentParameter(5, "Size", ControlSize.Small);
                                            __builder8.CloseComponent();
                                        }
                                        else
                                        {
                                            __builder8.OpenComponent<SxTypography>(6);
                                            __builder8.AddComponentParameter(7, "Variant", TypographyVariant.Subtitle1);
                                            // Number of distinct PreferredLanguage values under
                                            // default string equality. A null language counts as
                                            // one distinct value of its own and differently cased
                                            // names count separately: en-US, zh-CN, en-US and null
                                            // give 3.
                                            __builder8.AddAttribute(8, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(9, model.Profiles.Select(p => p.PreferredLanguage).Distinct().Count())));
                                            __builder8.CloseComponent();
                                        }
                                        __builder8.OpenComponent<SxTypography>(10);
                                        __builder8.AddComponentParameter(11, "Variant", TypographyVariant.Caption);
                                        __builder8.AddAttribute(12, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(13, "Languages")));
                                        __builder8.CloseComponent();
                                    }));
                                    __builder7.CloseComponent();
                                }));
                                __builder6.CloseComponent();
                                // Closes the stats-grid div opened above; the four cards are its
                                // only children.
                                __builder6.CloseElement();
                                __builder6.AddMarkupContent(42, "\n\n                            ");
                                // List container: a card whose Header holds the title, search box
                                // and create button, and whose body holds either a loading row or
                                // the grid with its summary line.
                                __builder6.OpenElement(43, "div");
                                __builder6.AddAttribute(44, "class", "profile-list-container");
                                __builder6.AddAttribute(45, "b-8j127t1iku");
                                // Header and ChildContent are separate fragments on the same card,
                                // so the search box and create button stay visible while the body
                                // shows the loading row.
                                __builder6.OpenComponent<SxCard>(46);
                                __builder6.AddComponentParameter(47, "Flat", true);
                                // The header row is stretched to full width, with a spacer between
                                // the title and the controls, so the search box and create button
                                // sit on the far side from the title.
                                __builder6.AddAttribute(48, "Header", (RenderFragment)(__builder7 =>
                                {
                                    __builder7.OpenComponent<SxStack>(0);
                                    __builder7.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
                                    __builder7.AddComponentParameter(2, "Gap", ControlSize.Medium);
                                    __builder7.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
                                    __builder7.AddComponentParameter(4, "Style", "width: 100%;");
                                    __builder7.AddAttribute(5, "ChildContent", (RenderFragment)(__builder8 =>
                                    {
                                        __builder8.OpenComponent<SxTypography>(0);
                                        __builder8.AddComponentParameter(1, "Variant", TypographyVariant.Title3);
                                        __builder8.AddAttribute(2, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(3, "All Profiles")));
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(4, "\n                                            ");
                                        __builder8.OpenComponent<SxSpacer>(5);
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(6, "\n                                            ");
                                        __builder8.OpenComponent<SxSearch>(7);
                                        // Value and ValueChanged form a manual two-way binding:
                                        // the box shows model.SearchText and each change is passed
                                        // to SetSearchText. The page does no filtering itself;
                                        // which rows match is decided by the model's
                                        // FilteredProfiles, which both the grid and the summary
                                        // line read, whatever the placeholder text says.
                                        __builder8.AddComponentParameter(8, "Value", model.SearchText);
                                        __builder8.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetSearchText));
                                        __builder8.AddComponentParameter(10, "Placeholder", "Search by user ID or display name...");
                                        __builder8.AddComponentParameter(11, "Style", "max-width: 300px;");
                                        __builder8.CloseComponent();
                                        __builder8.AddMarkupContent(12, "\n                                            ");
                                        // Create button opens the dialog rather than creating
                                        // anything; the profile is only created from the dialog's
                                        // own Create Profile button.
                                        __builder8.OpenComponent<SxButton>(13);
                                        __builder8.AddComponentParameter(14, "Appearance", ButtonAppearance.Primary);
                                        __builder8.AddComponentParameter(15, "Size", ControlSize.Small);
                                        // Opens the create dialog through the model; the dialog's
                                        // visibility is read from model.CreateDialogOpen further
                                        // down, so the page keeps no open flag of its own.
                                        __builder8.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.OpenCreateDialog));
                                        __builder8.AddAttribute(17, "ChildContent", (RenderFragment)(__builder9 =>
                                        {
                                            __builder9.OpenComponent<SxIcon>(0);
                                            __builder9.AddComponentParameter(1, "Name", "plus");
                                            __builder9.CloseComponent();
                                            __builder9.AddMarkupContent(2, "\n                                                Create Profile\n                                            ");
                                        }));
                                        __builder8.CloseComponent();
                                    }));
                                    __builder7.CloseComponent();
                                }));
                                __builder6.AddAttribute(49, "ChildContent", (RenderFragment)(__builder7 =>
                                {
                                    // While loading, the grid and its summary line are replaced by
                                    // a ring and a message; both come back once Loading turns
                                    // false.
                                    if (model.Loading)
                                    {
                                        __builder7.OpenComponent<SxStack>(0);
                                        __builder7.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
                                        __builder7.AddComponentParameter(2, "Gap", ControlSize.Small);
                                        __builder7.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
                                        __builder7.AddAttribute(4, "ChildContent", (RenderFragment)(__builder8 =>
                                        {
                                            __builder8.OpenComponent<SxProgressRing>(0);
                                            __builder8.AddComponentParameter(1, "Size", ControlSize.Small);
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(2, "\n                                                ");
                                            __builder8.OpenComponent<SxTypography>(3);
                                            __builder8.AddAttribute(4, "ChildContent", (RenderFragment)(__builder9 => __builder9.AddContent(5, "Loading profiles...")));
                                            __builder8.CloseComponent();
                                        }));
                                        __builder7.CloseComponent();
                                    }
                                    else
                                    {
                                        // Grid of the filtered profiles, one row per
                                        // SharedProfile, with hover highlighting and sizing that
                                        // fills the card.
                                        __builder7.OpenComponent<SxDataGrid<SharedProfile>>(0);
                                        // AsQueryable wraps the in-memory FilteredProfiles so it
                                        // can be handed to the grid's Items parameter as an
                                        // IQueryable; a fresh wrapper is made on every render, so
                                        // the grid reads the current filtered set each time.
                                        __builder7.AddComponentParameter(1, "Items", model.FilteredProfiles.AsQueryable());
                                        __builder7.AddComponentParameter(2, "ShowHover", true);
                                        __builder7.AddComponentParameter(3, "RowSize", DataGridRowSize.Medium);
                                        __builder7.AddComponentParameter(4, "Sizing", DataGridSizing.FillContainer);
                                        // Shown when the filtered set is empty, which covers both
                                        // no profiles loaded and a search with no matches; the
                                        // text does not tell the two apart.
                                        __builder7.AddAttribute(5, "EmptyContent", (RenderFragment)(__builder8 =>
                                        {
                                            __builder8.OpenComponent<SxStack>(0);
                                            __builder8.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                                            __builder8.AddComponentParameter(2, "Gap", ControlSize.Small);
                                            __builder8.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Center);
                                            __builder8.AddComponentParameter(4, "Style", "padding: var(--sx-spacing-xxl);");
                                            __builder8.AddAttribute(5, "ChildContent", (RenderFragment)(__builder9 =>
                                            {
                                                __builder9.OpenComponent<SxIcon>(0);
                                                __builder9.AddComponentParameter(1, "Name", "users");
                                                __builder9.AddComponentParameter(2, "Style", "font-size: 2rem; color: var(--sx-colorNeutralForeground3);");
                                                __builder9.CloseComponent();
                                                __builder9.AddMarkupContent(3, "\n                                                        ");
                                                __builder9.OpenComponent<SxTypography>(4);
                                                __builder9.AddComponentParameter(5, "Variant", TypographyVariant.Body1);
                                                __builder9.AddAttribute(6, "ChildContent", (RenderFragment)(__builder10 => __builder10.AddContent(7, "No profiles found.")));
                                                __builder9.CloseComponent();
                                            }));
                                            __builder8.CloseComponent();
                                        }));
                                        __builder7.AddAttribute(6, "ChildContent", (RenderFragment)(__builder8 =>
                                        {
                                            // Avatar column with an empty title and a fixed 60px
                                            // width; context is the row's SharedProfile, which
                                            // supplies both the image source and the name passed
                                            // to the avatar.
                                            __builder8.OpenComponent<SxTemplateColumn<SharedProfile>>(0);
                                            __builder8.AddComponentParameter(1, "Title", "");
                                            __builder8.AddComponentParameter(2, "Width", "60px");
                                            __builder8.AddAttribute(3, "ChildContent", (RenderFragment<SharedProfile>)(context => __builder9 =>
                                            {
                                                __builder9.OpenComponent<SxAvatar>(0);
                                                __builder9.AddComponentParameter(1, "Src", context.AvatarUrl);
                                                __builder9.AddComponentParameter(2, "Name", context.DisplayName);
                                                __builder9.AddComponentParameter(3, "Size", ControlSize.Medium);
                                                __builder9.CloseComponent();
                                            }));
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(4, "\n                                                ");
                                            __builder8.OpenComponent<SxPropertyColumn<SharedProfile, string>>(5);
                                            // The column takes an expression rather than a plain
                                            // delegate so the grid can both read the value and
                                            // build sorting on it; Sortable enables header sorting
                                            // on UserId.
                                            __builder8.AddComponentParameter(6, "Property", (Expression<Func<SharedProfile, string>>)(p => p.UserId));
                                            __builder8.AddComponentParameter(7, "Title", "User ID");
                                            __builder8.AddComponentParameter(8, "Sortable", true);
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(9, "\n                                                ");
                                            // Display name column, sortable in the same way as the
                                            // user ID column.
                                            __builder8.OpenComponent<SxPropertyColumn<SharedProfile, string>>(10);
                                            __builder8.AddComponentParameter(11, "Property", (Expression<Func<SharedProfile, string>>)(p => p.DisplayName));
                                            __builder8.AddComponentParameter(12, "Title", "Display Name");
                                            __builder8.AddComponentParameter(13, "Sortable", true);
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(14, "\n                                                ");
                                            // Language column: a badge holding the raw culture
                                            // name, not the label that the dialogs show through
                                            // GetLanguageLabel.
                                            __builder8.OpenComponent<SxTemplateColumn<SharedProfile>>(15);
                                            __builder8.AddComponentParameter(16, "Title", "Language");
                                            __builder8.AddComponentParameter(17, "Width", "120px");
                                            __builder8.AddAttribute(18, "ChildContent", (RenderFragment<SharedProfile>)(context => __builder9 =>
                                            {
                                                __builder9.OpenComponent<SxBadge>(0);
                                                __builder9.AddComponentParameter(1, "Appearance", BadgeAppearance.Filled);
                                                // A null PreferredLanguage shows as a dash instead
                                                // of an empty badge.
                                                __builder9.AddAttribute(2, "ChildContent", (RenderFragment)(__builder10 => __builder10.AddContent(11, context.PreferredLanguage ?? "-")));
                                                __builder9.CloseComponent();
                                            }));
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(19, "\n                                                ");
                                            // Theme column: badge look and badge text both come
                                            // from the row's ThemePreference.
                                            __builder8.OpenComponent<SxTemplateColumn<SharedProfile>>(20);
                                            __builder8.AddComponentParameter(21, "Title", "Theme");
                                            __builder8.AddComponentParameter(22, "Width", "100px");
                                            __builder8.AddAttribute(23, "ChildContent", (RenderFragment<SharedProfile>)(context => __builder9 =>
                                            {
                                                __builder9.OpenComponent<SxBadge>(0);
                                                // Appearance comes from GetThemeBadgeAppearance on
                                                // the raw value: dark gives Tint, light gives Ghost,
                                                // and anything else, null included, gives Filled;
                                                // the text falls back to a dash for null.
                                                __builder9.AddComponentParameter(1, "Appearance", GetThemeBadgeAppearance(context.ThemePreference));
                                                __builder9.AddAttribute(2, "ChildContent", (RenderFragment)(__builder10 => __builder10.AddContent(11, context.ThemePreference ?? "-")));
                                                __builder9.CloseComponent();
                                            }));
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(24, "\n                                                ");
                                            // Updated column, shown as caption text in a fixed
                                            // 180px width.
                                            __builder8.OpenComponent<SxTemplateColumn<SharedProfile>>(25);
                                            __builder8.AddComponentParameter(26, "Title", "Updated");
                                            __builder8.AddComponentParameter(27, "Width", "180px");
                                            __builder8.AddAttribute(28, "ChildContent", (RenderFragment<SharedProfile>)(context => __builder9 =>
                                            {
                                                __builder9.OpenComponent<SxTypography>(0);
                                                __builder9.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
                                                // UpdatedAt is formatted with the "g" pattern, the
                                                // general short date plus short time of the current
                                                // culture, so the text follows the culture and omits
                                                // seconds.
                                                __builder9.AddAttribute(2, "ChildContent", (RenderFragment)(__builder10 => __builder10.AddContent(11, context.UpdatedAt.ToString("g"))));
                                                __builder9.CloseComponent();
                                            }));
                                            __builder8.CloseComponent();
                                            __builder8.AddMarkupContent(29, "\n                                                ");
                                            // Action column with an empty title: an edit and a
                                            // delete button for each row, side by side.
                                            __builder8.OpenComponent<SxTemplateColumn<SharedProfile>>(30);
                                            __builder8.AddComponentParameter(31, "Title", "");
                                            __builder8.AddComponentParameter(32, "Width", "100px");
                                            __builder8.AddAttribute(33, "ChildContent", (RenderFragment<SharedProfile>)(context => __builder9 =>
                                            {
                                                __builder9.OpenComponent<SxStack>(0);
                                                __builder9.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
                                                __builder9.AddComponentParameter(2, "Gap", ControlSize.Small);
                                                __builder9.AddAttribute(3, "ChildContent", (RenderFragment)(__builder10 =>
                                                {
                                                    // Both action buttons are transparent and small,
                                                    // showing icons with no text.
                                                    __builder10.OpenComponent<SxButton>(0);
                                                    __builder10.AddComponentParameter(1, "Appearance", ButtonAppearance.Transparent);
                                                    __builder10.AddComponentParameter(2, "Size", ControlSize.Small);
                                                    // The lambda captures this row's context, so the
                                                    // click passes the exact profile shown in the row to
                                                    // EditProfile; the edit dialog below then reads
                                                    // EditingProfile and the Edit fields from the model.
                                                    __builder10.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.EditProfile(context)));
                                                    __builder10.AddAttribute(4, "ChildContent", (RenderFragment)(__builder11 =>
                                                    {
                                                        __builder11.OpenComponent<SxIcon>(0);
                                                        __builder11.AddComponentParameter(1, "Name", "pen");
                                                        __builder11.CloseComponent();
                                                    }));
                                                    __builder10.CloseComponent();
                                                    __builder10.AddMarkupContent(5, "\n                                                        ");
                                                    __builder10.OpenComponent<SxButton>(6);
                                                    __builder10.AddComponentParameter(7, "Appearance", ButtonAppearance.Transparent);
                                                    __builder10.AddComponentParameter(8, "Size", ControlSize.Small);
                                                    // The row's profile is passed to ConfirmDelete; the
                                                    // delete dialog below names DeletingProfile and
                                                    // calls DeleteProfile from its own button.
                                                    __builder10.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ConfirmDelete(context)));
                                                    __builder10.AddAttribute(10, "ChildContent", (RenderFragment)(__builder11 =>
                                                    {
                                                        __builder11.OpenComponent<SxIcon>(0);
                                                        __builder11.AddComponentParameter(1, "Name", "trash");
                                                        __builder11.CloseComponent();
                                                    }));
                                                    __builder10.CloseComponent();
                                                }));
                                                __builder9.CloseComponent();
                                            }));
                                            __builder8.CloseComponent();
                                        }));
                                        __builder7.CloseComponent();
                                        // Summary under the grid, inside the same branch as the
                                        // grid so it is hidden while loading. It sets
                                        // FilteredProfiles.Count against Profiles.Count: a search
                                        // narrowing 12 profiles to 3 shows "Showing 3 of 12
                                        // profiles".
                                        __builder7.OpenComponent<SxTypography>(1);
                                        __builder7.AddComponentParameter(2, "Variant", TypographyVariant.Caption);
                                        __builder7.AddComponentParameter(3, "Style", "margin-top: var(--sx-spacing-m);");
                                        __builder7.AddAttribute(4, "ChildContent", (RenderFragment)(__builder8 =>
                                        {
                                            __builder8.AddMarkupContent(5, "\n                                            Showing ");
                                            __builder8.AddContent(6, model.FilteredProfiles.Count);
                                            __builder8.AddContent(7, " of ");
                                            __builder8.AddContent(8, model.Profiles.Count);
                                            __builder8.AddMarkupContent(9, " profiles\n                                        ");
                                        }));
                                        __builder7.CloseComponent();
                                    }
                                }));
                                __builder6.CloseComponent();
                                __builder6.CloseElement();
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(46, "\n\n                ");
                    // Create dialog, visible while model.CreateDialogOpen is true. When the dialog
                    // reports a visibility change it goes back through SetCreateDialogOpen, and
                    // Cancel uses the same method, so the model's flag stays the one value
                    // deciding visibility.
                    __builder3.OpenComponent<SxDialog>(47);
                    __builder3.AddComponentParameter(48, "Visible", model.CreateDialogOpen);
                    __builder3.AddComponentParameter(49, "VisibleChanged", EventCallback.Factory.Create<bool>(this, model.SetCreateDialogOpen));
                    __builder3.AddComponentParameter(50, "Title", "Create Profile");
                    __builder3.AddAttribute(51, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        // The form is a vertical stack of three text inputs followed by a
                        // two-column grid with the language and theme selects.
                        __builder4.OpenComponent<SxStack>(0);
                        __builder4.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                        __builder4.AddComponentParameter(2, "Gap", ControlSize.Medium);
                        __builder4.AddAttribute(3, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            // Each field passes a value from the model plus a setter on the model;
                            // the page never writes model properties directly, so any checking or
                            // side effect for a field belongs in its Set method.
                            __builder5.OpenComponent<SxInput>(0);
                            __builder5.AddComponentParameter(1, "Value", model.NewUserId);
                            __builder5.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetNewUserId));
                            __builder5.AddComponentParameter(3, "Label", "User ID");
                            __builder5.AddComponentParameter(4, "Placeholder", "user-uuid-here");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(5, "\n                            ");
                            __builder5.OpenComponent<SxInput>(6);
                            // Display name for the new profile, bound the same way through
                            // SetNewDisplayName.
                            __builder5.AddComponentParameter(7, "Value", model.NewDisplayName);
                            __builder5.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetNewDisplayName));
                            __builder5.AddComponentParameter(9, "Label", "Display Name");
                            __builder5.AddComponentParameter(10, "Placeholder", "John Doe");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(11, "\n                            ");
                            __builder5.OpenComponent<SxInput>(12);
                            // Avatar URL for the new profile; the input takes free text, and
                            // nothing on the page checks its format.
                            __builder5.AddComponentParameter(13, "Value", model.NewAvatarUrl);
                            __builder5.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetNewAvatarUrl));
                            __builder5.AddComponentParameter(15, "Label", "Avatar URL");
                            __builder5.AddComponentParameter(16, "Placeholder", "https://...");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(17, "\n                            ");
                            // Two-column grid placing the language and theme selects side by side.
                            __builder5.OpenComponent<SxGrid>(18);
                            __builder5.AddComponentParameter(19, "Columns", "2");
                            __builder5.AddComponentParameter(20, "Gap", ControlSize.Medium);
                            __builder5.AddAttribute(21, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                // Options are the three CreateLanguageValues, with labels from
                                // GetLanguageLabel, so the value stored through
                                // SetNewPreferredLanguage is the culture name and never the label.
                                __builder6.OpenComponent<SxSelect<string>>(0);
                                __builder6.AddComponentParameter(1, "Value", model.NewPreferredLanguage);
                                __builder6.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetNewPreferredLanguage));
                                __builder6.AddComponentParameter(3, "Label", "Preferred Language");
                                __builder6.AddComponentParameter(4, "Options", CreateLanguageValues);
                                __builder6.AddComponentParameter(5, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetLanguageLabel);
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(6, "\n                                ");
                                // Theme choices come from the shared ThemeValues, the same list
                                // the edit dialog uses; the stats cards count a stored value only
                                // when it equals "light" or "dark" exactly.
                                __builder6.OpenComponent<SxSelect<string>>(7);
                                __builder6.AddComponentParameter(8, "Value", model.NewThemePreference);
                                __builder6.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetNewThemePreference));
                                __builder6.AddComponentParameter(10, "Label", "Theme Preference");
                                __builder6.AddComponentParameter(11, "Options", SxIdentityOptionSets.ThemeValues);
                                __builder6.AddComponentParameter(12, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetThemeLabel);
                                __builder6.CloseComponent();
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(52, "Footer", (RenderFragment)(__builder4 =>
                    {
                        // Footer buttons: Cancel on the left, the primary Create Profile action on
                        // the right.
                        __builder4.OpenComponent<SxButton>(0);
                        __builder4.AddComponentParameter(1, "Appearance", ButtonAppearance.Subtle);
                        // Cancel closes through SetCreateDialogOpen(false), the same path as the
                        // dialog's own visibility change, so whatever that method does on close
                        // runs either way.
                        __builder4.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetCreateDialogOpen(false)));
                        __builder4.AddAttribute(3, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(4, "Cancel")));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(5, "\n                        ");
                        __builder4.OpenComponent<SxButton>(6);
                        __builder4.AddComponentParameter(7, "Appearance", ButtonAppearance.Primary);
                        // CreateProfile is bound directly; the page itself neither closes the
                        // dialog nor refreshes the list after creating, so any of that must happen
                        // inside CreateProfile.
                        __builder4.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.CreateProfile));
                        __builder4.AddAttribute(9, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(10, "Create Profile")));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(53, "\n\n                ");
                    // Edit dialog, with its visibility held in model.EditDialogOpen and changed
                    // back through SetEditDialogOpen, just like the create dialog.
                    __builder3.OpenComponent<SxDialog>(54);
                    __builder3.AddComponentParameter(55, "Visible", model.EditDialogOpen);
                    __builder3.AddComponentParameter(56, "VisibleChanged", EventCallback.Factory.Create<bool>(this, model.SetEditDialogOpen));
                    __builder3.AddComponentParameter(57, "Title", "Edit Profile");
                    __builder3.AddAttribute(58, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        // The body renders only when EditingProfile is set; otherwise the dialog
                        // shows its title and footer over an empty body. The same check guards the
                        // EditingProfile.UserId read further down.
                        if (model.EditingProfile is not null)
                        {
                            __builder4.OpenComponent<SxStack>(0);
                            __builder4.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                            __builder4.AddComponentParameter(2, "Gap", ControlSize.Medium);
                            __builder4.AddAttribute(3, "ChildContent", (RenderFragment)(__builder5 =>
                            {
                                // Identity row: the avatar preview next to a caption and the user
                                // ID.
                                __builder5.OpenComponent<SxStack>(0);
                                __builder5.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
                                __builder5.AddComponentParameter(2, "Gap", ControlSize.Medium);
                                __builder5.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
                                __builder5.AddAttribute(4, "ChildContent", (RenderFragment)(__builder6 =>
                                {
                                    __builder6.OpenComponent<SxAvatar>(0);
                                    // The avatar preview reads the Edit fields rather than
                                    // EditingProfile, so it follows the URL and name as they are
                                    // typed, before anything is saved.
                                    __builder6.AddComponentParameter(1, "Src", model.EditAvatarUrl);
                                    __builder6.AddComponentParameter(2, "Name", model.EditDisplayName);
                                    __builder6.AddComponentParameter(3, "Size", ControlSize.Large);
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(4, "\n                                    ");
                                    __builder6.OpenComponent<SxStack>(5);
                                    __builder6.AddComponentParameter(6, "Orientation", StackOrientation.Vertical);
                                    __builder6.AddComponentParameter(7, "Gap", ControlSize.None);
                                    __builder6.AddAttribute(8, "ChildContent", (RenderFragment)(__builder7 =>
                                    {
                                        __builder7.OpenComponent<SxTypography>(0);
                                        __builder7.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
                                        __builder7.AddAttribute(2, "ChildContent", (RenderFragment)(__builder8 => __builder8.AddContent(3, "User ID")));
                                        __builder7.CloseComponent();
                                        __builder7.AddMarkupContent(4, "\n                                        ");
                                        __builder7.OpenComponent<SxTypography>(5);
                                        __builder7.AddComponentParameter(6, "Variant", TypographyVariant.Subtitle2);
                                        // The user ID is shown as text from EditingProfile, not as
                                        // an input, so it cannot be changed in this dialog.
                                        __builder7.AddAttribute(7, "ChildContent", (RenderFragment)(__builder8 => __builder8.AddContent(8, model.EditingProfile.UserId)));
                                        __builder7.CloseComponent();
                                    }));
                                    __builder6.CloseComponent();
                                }));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(6, "\n\n                                ");
                                // Two-column grid of the editable fields: display name, avatar
                                // URL, language, theme and timezone.
                                __builder5.OpenComponent<SxGrid>(7);
                                __builder5.AddComponentParameter(8, "Columns", "2");
                                __builder5.AddComponentParameter(9, "Gap", ControlSize.Medium);
                                __builder5.AddAttribute(10, "ChildContent", (RenderFragment)(__builder6 =>
                                {
                                    // Each edit field binds a model value to its Set method in the
                                    // same way as the create form.
                                    __builder6.OpenComponent<SxInput>(0);
                                    __builder6.AddComponentParameter(1, "Value", model.EditDisplayName);
                                    __builder6.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditDisplayName));
                                    __builder6.AddComponentParameter(3, "Label", "Display Name");
                                    __builder6.AddComponentParameter(4, "Placeholder", "Enter display name");
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(5, "\n\n                                    ");
                                    // Avatar URL edits also drive the preview above, since both
                                    // read EditAvatarUrl.
                                    __builder6.OpenComponent<SxInput>(6);
                                    __builder6.AddComponentParameter(7, "Value", model.EditAvatarUrl);
                                    __builder6.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditAvatarUrl));
                                    __builder6.AddComponentParameter(9, "Label", "Avatar URL");
                                    __builder6.AddComponentParameter(10, "Placeholder", "Enter avatar URL");
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(11, "\n\n                                    ");
                                    // Language select for editing; its option list differs from
                                    // the one the create dialog uses.
                                    __builder6.OpenComponent<SxSelect<string>>(12);
                                    __builder6.AddComponentParameter(13, "Value", model.EditPreferredLanguage);
                                    __builder6.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditPreferredLanguage));
                                    __builder6.AddComponentParameter(15, "Label", "Preferred Language");
                                    // Edit offers the full SxIdentityOptionSets.LanguageValues,
                                    // unlike the three CreateLanguageValues offered when creating.
                                    __builder6.AddComponentParameter(16, "Options", SxIdentityOptionSets.LanguageValues);
                                    __builder6.AddComponentParameter(17, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetLanguageLabel);
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(18, "\n\n                                    ");
                                    // Theme select with the same ThemeValues list and labels as
                                    // the create dialog.
                                    __builder6.OpenComponent<SxSelect<string>>(19);
                                    __builder6.AddComponentParameter(20, "Value", model.EditThemePreference);
                                    __builder6.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditThemePreference));
                                    __builder6.AddComponentParameter(22, "Label", "Theme Preference");
                                    __builder6.AddComponentParameter(23, "Options", SxIdentityOptionSets.ThemeValues);
                                    __builder6.AddComponentParameter(24, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetThemeLabel);
                                    __builder6.CloseComponent();
                                    __builder6.AddMarkupContent(25, "\n\n                                    ");
                                    __builder6.OpenComponent<SxSelect<string>>(26);
                                    // Timezone can be set only here, and only among
                                    // AdminTimezoneValues; labels come from GetTimezoneLabel.
                                    __builder6.AddComponentParameter(27, "Value", model.EditTimezone);
                                    __builder6.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditTimezone));
                                    __builder6.AddComponentParameter(29, "Label", "Timezone");
                                    __builder6.AddComponentParameter(30, "Options", AdminTimezoneValues);
                                    __builder6.AddComponentParameter(31, "LabelSelector", (Func<string, string>)SxIdentityOptionSets.GetTimezoneLabel);
                                    __builder6.CloseComponent();
                                }));
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                        }
                    }));
                    __builder3.AddAttribute(59, "Footer", (RenderFragment)(__builder4 =>
                    {
                        // Cancel closes through SetEditDialogOpen(false), the same path as the
                        // dialog's own visibility change.
                        __builder4.OpenComponent<SxButton>(0);
                        __builder4.AddComponentParameter(1, "Appearance", ButtonAppearance.Subtle);
                        __builder4.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetEditDialogOpen(false)));
                        __builder4.AddAttribute(3, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(4, "Cancel")));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(5, "\n                        ");
                        __builder4.OpenComponent<SxButton>(6);
                        __builder4.AddComponentParameter(7, "Appearance", ButtonAppearance.Primary);
                        // Save calls SaveEditingProfile; as with create, closing the dialog and
                        // refreshing the grid after a save are not done by the page.
                        __builder4.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.SaveEditingProfile));
                        __builder4.AddAttribute(9, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent<SxIcon>(0);
                            __builder5.AddComponentParameter(1, "Name", "floppy-disk");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(2, "\n                            Save Changes\n                        ");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(60, "\n\n                ");
                    // Delete confirmation dialog, visible while model.DeleteDialogOpen is true and
                    // closed back through SetDeleteDialogOpen.
                    __builder3.OpenComponent<SxDialog>(61);
                    __builder3.AddComponentParameter(62, "Visible", model.DeleteDialogOpen);
                    __builder3.AddComponentParameter(63, "VisibleChanged", EventCallback.Factory.Create<bool>(this, model.SetDeleteDialogOpen));
                    __builder3.AddComponentParameter(64, "Title", "Delete Profile");
                    __builder3.AddAttribute(65, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        // Body: a warning bar above a question naming the profile to be deleted.
                        __builder4.OpenComponent<SxStack>(0);
                        __builder4.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                        __builder4.AddComponentParameter(2, "Gap", ControlSize.Medium);
                        __builder4.AddAttribute(3, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent<SxMessageBar>(0);
                            __builder5.AddComponentParameter(1, "Intent", MessageIntent.Warning);
                            __builder5.AddAttribute(2, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<SxIcon>(0);
                                __builder6.AddComponentParameter(1, "Name", "triangle-exclamation");
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(2, "\n                                This action cannot be undone.\n                            ");
                            }));
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(3, "\n                            ");
                            // Question text mixing markup and content: the display name is wrapped
                            // in a bold element, with the user ID in parentheses after it.
                            __builder5.OpenComponent<SxTypography>(4);
                            __builder5.AddComponentParameter(5, "Variant", TypographyVariant.Body1);
                            __builder5.AddAttribute(6, "ChildContent", (RenderFragment)(__builder6 =>
                            {
                                __builder6.AddMarkupContent(7, "\n                                Are you sure you want to delete the profile for ");
                                __builder6.OpenElement(8, "strong");
                                __builder6.AddAttribute(9, "b-8j127t1iku");
                                // DeletingProfile can be null, for example while the dialog is
                                // closed; the null-conditional reads then yield null, AddContent
                                // renders no text, and only the empty bold element and the
                                // parentheses remain.
                                __builder6.AddContent(10, model.DeletingProfile?.DisplayName);
                                __builder6.CloseElement();
                                __builder6.AddContent(11, " (");
                                __builder6.AddContent(12, model.DeletingProfile?.UserId);
                                __builder6.AddMarkupContent(13, ")?\n                            ");
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.AddAttribute(66, "Footer", (RenderFragment)(__builder4 =>
                    {
                        // Cancel closes through SetDeleteDialogOpen(false) without touching the
                        // profile.
                        __builder4.OpenComponent<SxButton>(0);
                        __builder4.AddComponentParameter(1, "Appearance", ButtonAppearance.Subtle);
                        __builder4.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetDeleteDialogOpen(false)));
                        __builder4.AddAttribute(3, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(4, "Cancel")));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(5, "\n                        ");
                        // Delete is the primary button, but its colour is overridden below to mark
                        // it as destructive.
                        __builder4.OpenComponent<SxButton>(6);
                        __builder4.AddComponentParameter(7, "Appearance", ButtonAppearance.Primary);
                        // DeleteProfile performs the removal; the page does not close the dialog
                        // or clear DeletingProfile afterwards.
                        __builder4.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.DeleteProfile));
                        // Overrides the brand background variable for this button alone, so the
                        // primary button is drawn with the red palette without needing a separate
                        // appearance value.
                        __builder4.AddComponentParameter(9, "Style", "--sx-colorBrandBackground: var(--sx-colorPaletteRedBackground3);");
                        __builder4.AddAttribute(10, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.OpenComponent<SxIcon>(0);
                            __builder5.AddComponentParameter(1, "Name", "trash");
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(2, "\n                            Delete\n                        ");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
        }));
        // Denied view: RenderUnauthorized builds a new fragment each time this content renders and
        // AddContent inserts it; the CurrentUser check inside runs when that fragment renders, so
        // it reflects the sign-in state at that moment.
        __builder.AddAttribute(67, "UnauthorizedContent", (RenderFragment)(__builder2 => __builder2.AddContent(68, RenderUnauthorized())));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Factory for the model host: ActivatorUtilities builds AdminProfilesPageModel by resolving
    /// its constructor parameters from the given provider, so the model type itself need not be
    /// registered. A constructor parameter the provider cannot supply makes the call throw
    /// InvalidOperationException.
    /// </summary>
    private AdminProfilesPageModel CreateModel(IServiceProvider services)
    {
        return ActivatorUtilities.CreateInstance<AdminProfilesPageModel>(services);
    }

    /// <summary>
    /// Maps a theme string to a badge look by exact, case-sensitive match: "dark" gives Tint and
    /// "light" gives Ghost. Anything else, such as "Dark", an unlisted theme or a null passed in
    /// from a profile, falls to the discard arm and gets Filled, the same look as the language
    /// badge.
    /// </summary>
    private static BadgeAppearance GetThemeBadgeAppearance(string theme)
    {
        return theme switch
        {
            "dark" => BadgeAppearance.Tint,
            "light" => BadgeAppearance.Ghost,
            _ => BadgeAppearance.Filled
        };
    }

    /// <summary>
    /// Maps the server status text to a badge look: "Connected" gives Success and "Disconnected"
    /// gives Danger. The match is exact and case-sensitive, so "connected" or any other status
    /// falls back to Filled.
    /// </summary>
    private static BadgeAppearance GetServerStatusAppearance(string status)
    {
        return status switch
        {
            "Connected" => BadgeAppearance.Success,
            "Disconnected" => BadgeAppearance.Danger,
            _ => BadgeAppearance.Filled
        };
    }

    /// <summary>
    /// Builds the denied view: the same localized header as the granted page, then a centered icon,
    /// an access-denied title and an explanation. Each call returns a new fragment, and CurrentUser
    /// is read only when that fragment runs.
    /// </summary>
    private RenderFragment RenderUnauthorized()
    {
        return __builder =>
        {
            __builder.OpenComponent<SxPageHeader>(0);
            __builder.AddComponentParameter(1, "Title", L["Admin.Profiles.Title"]);
            __builder.AddComponentParameter(2, "Description", L["Admin.Profiles.Subtitle"]);
            __builder.AddComponentParameter(3, "Icon", "users-gear");
            __builder.CloseComponent();
            // Uses a Large gutter and Large padding, where the granted view uses None for both.
            __builder.OpenComponent<SxSection>(4);
            __builder.AddComponentParameter(5, "GutterSize", ControlSize.Large);
            __builder.AddComponentParameter(6, "Fill", true);
            __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SxPageBox>(0);
                __builder2.AddComponentParameter(1, "Fill", true);
                __builder2.AddComponentParameter(2, "PaddingSize", ControlSize.Large);
                __builder2.AddAttribute(3, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<SxStack>(0);
                    __builder3.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
                    __builder3.AddComponentParameter(2, "Gap", ControlSize.Large);
                    __builder3.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Center);
                    __builder3.AddComponentParameter(4, "Style", "padding: var(--sx-spacing-xxl) 0;");
                    __builder3.AddAttribute(5, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        // Large muted icon above the message, sized through inline style rather
                        // than the Size parameter used by the stats cards.
                        __builder4.OpenComponent<SxIcon>(0);
                        __builder4.AddComponentParameter(1, "Name", "address-card");
                        __builder4.AddComponentParameter(2, "Style", "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(3, "\n                    ");
                        __builder4.OpenComponent<SxTypography>(4);
                        __builder4.AddComponentParameter(5, "Variant", TypographyVariant.Title3);
                        __builder4.AddAttribute(6, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(7, "Access Denied")));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(8, "\n                    ");
                        __builder4.OpenComponent<SxTypography>(9);
                        __builder4.AddComponentParameter(10, "Variant", TypographyVariant.Body1);
                        __builder4.AddComponentParameter(11, "Style", "text-align: center; max-width: 400px;");
                        // The message goes in as text content, not markup, so its leading newline
                        // and indentation are kept as literal whitespace in the text node and only
                        // HTML whitespace collapsing hides them.
                        __builder4.AddAttribute(12, "ChildContent", (RenderFragment)(__builder5 => __builder5.AddContent(13, "\n                        You need administrator privileges to manage user profiles.\n                    ")));
                        __builder4.CloseComponent();
                        // A login button is offered only to visitors who are not authenticated, so
                        // a signed-in user who reaches this view sees the message alone.
                        if (!CurrentUser.IsAuthenticated)
                        {
                            // The button text is fixed; where the login leads is up to
                            // SxLoginButton.
                            __builder4.OpenComponent<SxLoginButton>(14);
                            __builder4.AddComponentParameter(15, "Text", "Login as Admin");
                            __builder4.CloseComponent();
                        }
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        };
    }
}
