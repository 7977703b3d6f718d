/*
 * Renders the admin detail view for one user, chosen by the UserId taken from the route, inside a
 * role guard. The guard gets two fragments: the detail page and an access-denied layout. The page
 * holds only its parameters and injected services. A model that CreateModel builds from UserId
 * supplies the loaded user, the session list, the dialog open flags, the edit fields and every
 * action handler. Rendering branches on the model's Loading flag and on whether User is null, then
 * shows cards for profile, roles and groups, sessions, and actions. Five edit or confirmation
 * dialogs sit outside those branches and are built on every render, each shown or hidden by a
 * model flag.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Admin.AccessControl;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Blazor.Models;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// The {UserId} path segment binds to the UserId parameter declared below, so /admin/users/42
/// renders with UserId "42". The value arrives as a raw string and is passed on to the model
/// unchanged, with no parsing or checks in this component.
/// </summary>
[Route("/admin/users/{UserId}")]
public class AdminUserDetailPage : LocalizedComponentBase
{
    /// <summary>
    /// Builds the whole tree in one pass: the guard wraps a model host, and the host's content
    /// fragment receives the model and lays out the header, the section with its cards, and then
    /// the dialogs. Each frame uses a fixed literal sequence number, which Blazor's diffing uses to
    /// match frames between renders. A new frame needs a number that is used nowhere else in this
    /// class and keeps source order. Reusing or shuffling numbers makes the differ pair the wrong
    /// frames, which can rebuild components or lose their state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Everything else on the page, including the model host and all dialogs, is nested in the
        // guard's ChildContent fragment. The access-denied layout is passed separately as
        // UnauthorizedContent near the end of this method.
        __builder.OpenComponent<SxAuthGuard>(0);
        // The roles the guard checks come from the shared
        // AdminPageAuthorizationRoles.ConsoleManagement value, not from a list written here.
        // Changing who may open this page means changing that value or passing a different one.
        __builder.AddComponentParameter(1, "Roles", AdminPageAuthorizationRoles.ConsoleManagement);
        // With RedirectToLogin set to false, the guard is not asked to send signed-out visitors to
        // a login page. Instead the unauthorized fragment offers its own login button when
        // CurrentUser is not authenticated.
        __builder.AddComponentParameter(2, "RedirectToLogin", false);
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
            // The host is typed to AdminUserDetailPageModel and passes that instance into its
            // content fragment. That is why every binding and handler below reads from model
            // rather than from fields of this component.
            __builder2.OpenComponent<SxModelHost<AdminUserDetailPageModel>>(4);
            // UserId is the host's key, and it is the same string that CreateModel passes into the
            // model's constructor, so the key and the model's user id start out equal.
            __builder2.AddComponentParameter(5, "ModelKey", UserId);
            // The factory is a method-group delegate bound to this instance. CreateModel therefore
            // reads UserId and ShellNavigation at the moment the host calls it, not when this line
            // runs.
            __builder2.AddComponentParameter(6, "ModelFactory", new Func<IServiceProvider, AdminUserDetailPageModel>(CreateModel));
            // The content is a RenderFragment<T>: the lambda takes the model and returns a
            // fragment. Every handler inside captures that model, so clicks act on the instance
            // the fragment was built with.
            __builder2.AddAttribute(7, "ChildContent", (RenderFragment<AdminUserDetailPageModel>)((AdminUserDetailPageModel model) => (__builder3) => {
            __builder3.OpenComponent<SxPageHeader>(8);
            // The header title and description are the only page strings looked up through the
            // localizer. All other labels in the tree are fixed English literals.
            __builder3.AddComponentParameter(9, "Title", L["Admin.UserDetail.Title"]);
            __builder3.AddComponentParameter(10, "Description", L["Admin.UserDetail.Subtitle"]);
            __builder3.AddComponentParameter(11, "Icon", "user");
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(12, "\n\n                ");
            __builder3.OpenComponent<SxSection>(13);
            __builder3.AddComponentParameter(14, "GutterSize", ControlSize.ExtraSmall);
            __builder3.AddComponentParameter(15, "Fill", true);
            __builder3.AddAttribute(16, "ChildContent", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxPageBox>(17);
                __builder4.AddComponentParameter(18, "Fill", true);
                __builder4.AddComponentParameter(19, "PaddingSize", ControlSize.ExtraSmall);
                // This box's fragment has three mutually exclusive states: loading, not found, and
                // the full detail view. The two early returns leave only this lambda, after
                // balancing every open with a close. The breadcrumb above is therefore always
                // emitted, and the dialogs, built later at the model-content level, are not
                // affected.
                __builder4.AddAttribute(20, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<SxBreadcrumb>(21);
                    // The crumbs are rebuilt from model.User on each render. The last crumb reads
                    // "User Details" while loading or when no user is present, and switches to the
                    // display name once User is set.
                    __builder5.AddComponentParameter(22, "Items", BuildBreadcrumb(model));
                    __builder5.CloseComponent();

                    // Checked before the null test on User, because User can still be null while
                    // Loading is true. This order makes a spinner appear rather than the not-found
                    // message during the load. The spinner stack is closed before returning, so
                    // the builder's open and close calls stay paired.
                    if (model.Loading)
                    {
                        __builder5.OpenComponent<SxStack>(23);
                        __builder5.AddComponentParameter(24, "Orientation", StackOrientation.Horizontal);
                        __builder5.AddComponentParameter(25, "Gap", ControlSize.Small);
                        __builder5.AddComponentParameter(26, "VerticalAlignment", VerticalAlignment.Center);
                        __builder5.AddAttribute(27, "ChildContent", (RenderFragment)((__builder6) => {
                            __builder6.OpenComponent<SxProgressRing>(28);
                            __builder6.AddComponentParameter(29, "Size", ControlSize.Small);
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(30, "\n                                ");
                            __builder6.OpenComponent<SxTypography>(31);
                            __builder6.AddAttribute(32, "ChildContent", (RenderFragment)((__builder7) => {
                                // The loading text is a literal string added as text content, so
                                // it is encoded and shown as written.
                                __builder7.AddContent(33, "Loading user details...");
                            }));
                            __builder6.CloseComponent();
                        }));
                        __builder5.CloseComponent();
                        return;
                    }

                    // Reached only after loading has finished, and a null User here is shown as
                    // not found. Because this block returns, every line after it can dereference
                    // model.User without a null check. Moving code above this check would
                    // reintroduce that null risk.
                    if (model.User == null)
                    {
                        __builder5.OpenComponent<SxStack>(34);
                        __builder5.AddComponentParameter(35, "Orientation", StackOrientation.Vertical);
                        __builder5.AddComponentParameter(36, "Gap", ControlSize.Medium);
                        __builder5.AddComponentParameter(37, "HorizontalAlignment", HorizontalAlignment.Center);
                        __builder5.AddComponentParameter(38, "Style", "padding: var(--sx-spacing-xxl) 0;");
                        __builder5.AddAttribute(39, "ChildContent", (RenderFragment)((__builder6) => {
                            __builder6.OpenComponent<SxIcon>(40);
                            __builder6.AddComponentParameter(41, "Name", "user-slash");
                            __builder6.AddComponentParameter(42, "Style", "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(43, "\n                                ");
                            __builder6.OpenComponent<SxTypography>(44);
                            __builder6.AddComponentParameter(45, "Variant", TypographyVariant.Title3);
                            __builder6.AddAttribute(46, "ChildContent", (RenderFragment)((__builder7) => {
                                __builder7.AddContent(47, "User Not Found");
                            }));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(48, "\n                                ");
                            __builder6.OpenComponent<SxTypography>(49);
                            __builder6.AddComponentParameter(50, "Variant", TypographyVariant.Body);
                            __builder6.AddAttribute(51, "ChildContent", (RenderFragment)((__builder7) => {
                                __builder7.AddContent(52, "The requested user could not be found.");
                            }));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(53, "\n                                ");
                            __builder6.OpenComponent<SxAnchor>(54);
                            // The back button is a plain link to the users list. It does not go
                            // through ShellNavigateAway or any model method.
                            __builder6.AddComponentParameter(55, "Href", "/admin/users");
                            __builder6.AddAttribute(56, "ChildContent", (RenderFragment)((__builder7) => {
                                __builder7.OpenComponent<SxButton>(57);
                                __builder7.AddComponentParameter(58, "Appearance", ButtonAppearance.Secondary);
                                __builder7.AddAttribute(59, "ChildContent", (RenderFragment)((__builder8) => {
                                    __builder8.OpenComponent<SxIcon>(60);
                                    __builder8.AddComponentParameter(61, "Name", "arrow-left");
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(62, "\n                                        Back to Users\n                                    ");
                                }));
                                __builder7.CloseComponent();
                            }));
                            __builder6.CloseComponent();
                        }));
                        __builder5.CloseComponent();
                        return;
                    }

                    // From here on User is non-null. Four flat cards are stacked vertically with a
                    // large gap, in this order: profile, roles and groups, sessions, and actions.
                    __builder5.OpenComponent<SxStack>(63);
                    __builder5.AddComponentParameter(64, "Orientation", StackOrientation.Vertical);
                    __builder5.AddComponentParameter(65, "Gap", ControlSize.Large);
                    __builder5.AddAttribute(66, "ChildContent", (RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<SxCard>(67);
                        __builder6.AddComponentParameter(68, "Flat", true);
                        __builder6.AddAttribute(69, "Header", (RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<SxStack>(70);
                            __builder7.AddComponentParameter(71, "Orientation", StackOrientation.Horizontal);
                            __builder7.AddComponentParameter(72, "Gap", ControlSize.Medium);
                            __builder7.AddComponentParameter(73, "VerticalAlignment", VerticalAlignment.Center);
                            __builder7.AddComponentParameter(74, "Style", "width: 100%;");
                            __builder7.AddAttribute(75, "ChildContent", (RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<SxTypography>(76);
                                __builder8.AddComponentParameter(77, "Variant", TypographyVariant.Title3);
                                __builder8.AddAttribute(78, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.AddContent(79, "Profile Information");
                                }));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(80, "\n                                            ");
                                __builder8.OpenComponent<SxSpacer>(81);
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(82, "\n                                            ");
                                __builder8.OpenComponent<SxBadge>(83);
                                // Both the badge colour and its text come from IsActive. An active
                                // user shows a Success badge reading Active, and an inactive one
                                // shows a Danger badge reading Disabled.
                                __builder8.AddComponentParameter(84, "Appearance", model.User.IsActive ? BadgeAppearance.Success : BadgeAppearance.Danger);
                                __builder8.AddComponentParameter(85, "Size", ControlSize.Medium);
                                __builder8.AddAttribute(86, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.AddContent(87, model.User.IsActive ? "Active" : "Disabled");
                                }));
                                __builder8.CloseComponent();
                            }));
                            __builder7.CloseComponent();
                        }));
                        __builder6.AddAttribute(88, "ChildContent", (RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<SxStack>(89);
                            __builder7.AddComponentParameter(90, "Orientation", StackOrientation.Horizontal);
                            __builder7.AddComponentParameter(91, "Gap", ControlSize.Large);
                            __builder7.AddComponentParameter(92, "VerticalAlignment", VerticalAlignment.Start);
                            __builder7.AddAttribute(93, "ChildContent", (RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<SxAvatar>(94);
                                // AvatarUrl goes to Src and DisplayName to Name. How a null or
                                // empty URL is shown is left to the avatar component.
                                __builder8.AddComponentParameter(95, "Src", model.User.AvatarUrl);
                                __builder8.AddComponentParameter(96, "Name", model.User.DisplayName);
                                __builder8.AddComponentParameter(97, "Size", ControlSize.ExtraLarge);
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(98, "\n                                            ");
                                __builder8.OpenComponent<SxGrid>(99);
                                // Columns is passed as the string "2", not as a number. The six
                                // label and value pairs below fill three rows, in source order
                                // from Display Name to Email Verified.
                                __builder8.AddComponentParameter(100, "Columns", "2");
                                __builder8.AddComponentParameter(101, "Gap", ControlSize.Large);
                                __builder8.AddComponentParameter(102, "Style", "flex: 1;");
                                __builder8.AddAttribute(103, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.OpenComponent<SxStack>(104);
                                    __builder9.AddComponentParameter(105, "Orientation", StackOrientation.Vertical);
                                    __builder9.AddComponentParameter(106, "Gap", ControlSize.Small);
                                    __builder9.AddAttribute(107, "ChildContent", (RenderFragment)((__builder10) => {
                                        __builder10.OpenComponent<SxTypography>(108);
                                        __builder10.AddComponentParameter(109, "Variant", TypographyVariant.Caption1);
                                        __builder10.AddAttribute(110, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(111, "Display Name");
                                        }));
                                        __builder10.CloseComponent();
                                        __builder10.AddMarkupContent(112, "\n                                                    ");
                                        __builder10.OpenComponent<SxTypography>(113);
                                        __builder10.AddComponentParameter(114, "Variant", TypographyVariant.Subtitle2);
                                        __builder10.AddAttribute(115, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(116, model.User.DisplayName);
                                        }));
                                        __builder10.CloseComponent();
                                    }));
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(117, "\n                                                ");
                                    __builder9.OpenComponent<SxStack>(118);
                                    __builder9.AddComponentParameter(119, "Orientation", StackOrientation.Vertical);
                                    __builder9.AddComponentParameter(120, "Gap", ControlSize.Small);
                                    __builder9.AddAttribute(121, "ChildContent", (RenderFragment)((__builder10) => {
                                        __builder10.OpenComponent<SxTypography>(122);
                                        __builder10.AddComponentParameter(123, "Variant", TypographyVariant.Caption1);
                                        __builder10.AddAttribute(124, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(125, "Email");
                                        }));
                                        __builder10.CloseComponent();
                                        __builder10.AddMarkupContent(126, "\n                                                    ");
                                        __builder10.OpenComponent<SxTypography>(127);
                                        __builder10.AddComponentParameter(128, "Variant", TypographyVariant.Body);
                                        __builder10.AddAttribute(129, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(130, model.User.Email);
                                        }));
                                        __builder10.CloseComponent();
                                    }));
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(131, "\n                                                ");
                                    __builder9.OpenComponent<SxStack>(132);
                                    __builder9.AddComponentParameter(133, "Orientation", StackOrientation.Vertical);
                                    __builder9.AddComponentParameter(134, "Gap", ControlSize.Small);
                                    __builder9.AddAttribute(135, "ChildContent", (RenderFragment)((__builder10) => {
                                        __builder10.OpenComponent<SxTypography>(136);
                                        __builder10.AddComponentParameter(137, "Variant", TypographyVariant.Caption1);
                                        __builder10.AddAttribute(138, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(139, "User ID");
                                        }));
                                        __builder10.CloseComponent();
                                        __builder10.AddMarkupContent(140, "\n                                                    ");
                                        __builder10.OpenComponent<SxTypography>(141);
                                        __builder10.AddComponentParameter(142, "Variant", TypographyVariant.Body);
                                        // The user id is the only value shown in a monospace font,
                                        // and it is written out exactly as the model holds it.
                                        __builder10.AddComponentParameter(143, "Style", "font-family: monospace;");
                                        __builder10.AddAttribute(144, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(145, model.User.UserId);
                                        }));
                                        __builder10.CloseComponent();
                                    }));
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(146, "\n                                                ");
                                    __builder9.OpenComponent<SxStack>(147);
                                    __builder9.AddComponentParameter(148, "Orientation", StackOrientation.Vertical);
                                    __builder9.AddComponentParameter(149, "Gap", ControlSize.Small);
                                    __builder9.AddAttribute(150, "ChildContent", (RenderFragment)((__builder10) => {
                                        __builder10.OpenComponent<SxTypography>(151);
                                        __builder10.AddComponentParameter(152, "Variant", TypographyVariant.Caption1);
                                        __builder10.AddAttribute(153, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(154, "Last Login");
                                        }));
                                        __builder10.CloseComponent();
                                        __builder10.AddMarkupContent(155, "\n                                                    ");
                                        __builder10.OpenComponent<SxTypography>(156);
                                        __builder10.AddComponentParameter(157, "Variant", TypographyVariant.Body);
                                        __builder10.AddAttribute(158, "ChildContent", (RenderFragment)((__builder11) => {
                                            // LastLogin is nullable. When it has a value, the "g"
                                            // format gives the current culture's short date
                                            // followed by the short time. When it is null, the
                                            // text falls back to "Never".
                                            __builder11.AddContent(159, model.User.LastLogin?.ToString("g") ?? "Never");
                                        }));
                                        __builder10.CloseComponent();
                                    }));
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(160, "\n                                                ");
                                    __builder9.OpenComponent<SxStack>(161);
                                    __builder9.AddComponentParameter(162, "Orientation", StackOrientation.Vertical);
                                    __builder9.AddComponentParameter(163, "Gap", ControlSize.Small);
                                    __builder9.AddAttribute(164, "ChildContent", (RenderFragment)((__builder10) => {
                                        __builder10.OpenComponent<SxTypography>(165);
                                        __builder10.AddComponentParameter(166, "Variant", TypographyVariant.Caption1);
                                        __builder10.AddAttribute(167, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(168, "Created");
                                        }));
                                        __builder10.CloseComponent();
                                        __builder10.AddMarkupContent(169, "\n                                                    ");
                                        __builder10.OpenComponent<SxTypography>(170);
                                        __builder10.AddComponentParameter(171, "Variant", TypographyVariant.Body);
                                        __builder10.AddAttribute(172, "ChildContent", (RenderFragment)((__builder11) => {
                                            // Unlike LastLogin, CreatedAt is formatted with no
                                            // null fallback. This compiles only because it is a
                                            // non-nullable date value on the model's user.
                                            __builder11.AddContent(173, model.User.CreatedAt.ToString("g"));
                                        }));
                                        __builder10.CloseComponent();
                                    }));
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(174, "\n                                                ");
                                    __builder9.OpenComponent<SxStack>(175);
                                    __builder9.AddComponentParameter(176, "Orientation", StackOrientation.Vertical);
                                    __builder9.AddComponentParameter(177, "Gap", ControlSize.Small);
                                    __builder9.AddAttribute(178, "ChildContent", (RenderFragment)((__builder10) => {
                                        __builder10.OpenComponent<SxTypography>(179);
                                        __builder10.AddComponentParameter(180, "Variant", TypographyVariant.Caption1);
                                        __builder10.AddAttribute(181, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(182, "Email Verified");
                                        }));
                                        __builder10.CloseComponent();
                                        __builder10.AddMarkupContent(183, "\n                                                    ");
                                        __builder10.OpenComponent<SxBadge>(184);
                                        // EmailVerified true gives a Success badge reading
                                        // Verified. False gives a Warning badge reading Pending.
                                        __builder10.AddComponentParameter(185, "Appearance", model.User.EmailVerified ? BadgeAppearance.Success : BadgeAppearance.Warning);
                                        __builder10.AddAttribute(186, "ChildContent", (RenderFragment)((__builder11) => {
                                            __builder11.AddContent(187, model.User.EmailVerified ? "Verified" : "Pending");
                                        }));
                                        __builder10.CloseComponent();
                                    }));
                                    __builder9.CloseComponent();
                                }));
                                __builder8.CloseComponent();
                            }));
                            __builder7.CloseComponent();
                        }));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(188, "\n\n                                ");
                        __builder6.OpenComponent<SxCard>(189);
                        __builder6.AddComponentParameter(190, "Flat", true);
                        __builder6.AddAttribute(191, "Header", (RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<SxStack>(192);
                            __builder7.AddComponentParameter(193, "Orientation", StackOrientation.Horizontal);
                            __builder7.AddComponentParameter(194, "Gap", ControlSize.Medium);
                            __builder7.AddComponentParameter(195, "VerticalAlignment", VerticalAlignment.Center);
                            __builder7.AddComponentParameter(196, "Style", "width: 100%;");
                            __builder7.AddAttribute(197, "ChildContent", (RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<SxTypography>(198);
                                __builder8.AddComponentParameter(199, "Variant", TypographyVariant.Title3);
                                __builder8.AddAttribute(200, "ChildContent", (RenderFragment)((__builder9) => {
                                    // This heading is added as raw markup rather than as text, so
                                    // its ampersand passes to the browser unencoded. The other
                                    // headings use AddContent, which encodes its text, so text
                                    // with angle brackets here would be parsed as HTML.
                                    __builder9.AddMarkupContent(201, "Roles & Permissions");
                                }));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(202, "\n                                            ");
                                __builder8.OpenComponent<SxSpacer>(203);
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(204, "\n                                            ");
                                __builder8.OpenComponent<SxButton>(205);
                                __builder8.AddComponentParameter(206, "Appearance", ButtonAppearance.Secondary);
                                __builder8.AddComponentParameter(207, "Size", ControlSize.Small);
                                // Edit Roles only opens the roles dialog through the model.
                                // Nothing is saved until that dialog's Save Roles button calls
                                // SaveRoles.
                                __builder8.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.OpenEditRolesDialog));
                                __builder8.AddAttribute(209, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.OpenComponent<SxIcon>(210);
                                    __builder9.AddComponentParameter(211, "Name", "pen");
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(212, "\n                                                Edit Roles\n                                            ");
                                }));
                                __builder8.CloseComponent();
                            }));
                            __builder7.CloseComponent();
                        }));
                        __builder6.AddAttribute(213, "ChildContent", (RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<SxStack>(214);
                            __builder7.AddComponentParameter(215, "Orientation", StackOrientation.Vertical);
                            __builder7.AddComponentParameter(216, "Gap", ControlSize.Medium);
                            __builder7.AddAttribute(217, "ChildContent", (RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<SxStack>(218);
                                __builder8.AddComponentParameter(219, "Orientation", StackOrientation.Vertical);
                                __builder8.AddComponentParameter(220, "Gap", ControlSize.Small);
                                __builder8.AddAttribute(221, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.OpenComponent<SxTypography>(222);
                                    __builder9.AddComponentParameter(223, "Variant", TypographyVariant.Subtitle2);
                                    __builder9.AddAttribute(224, "ChildContent", (RenderFragment)((__builder10) => {
                                        __builder10.AddContent(225, "Realm Roles");
                                    }));
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(226, "\n                                                ");
                                    __builder9.OpenComponent<SxStack>(227);
                                    __builder9.AddComponentParameter(228, "Orientation", StackOrientation.Horizontal);
                                    __builder9.AddComponentParameter(229, "Gap", ControlSize.Small);
                                    __builder9.AddComponentParameter(230, "Wrap", true);
                                    __builder9.AddAttribute(231, "ChildContent", (RenderFragment)((__builder10) => {
                                        // Each role becomes one badge. The comparison with "admin"
                                        // uses C# string equality, which is ordinal and
                                        // case-sensitive: "admin" gets the Brand appearance, while
                                        // "Admin" or any other role gets Informative. An empty
                                        // Roles list leaves the Realm Roles heading above an empty
                                        // stack. Every badge reuses the same sequence number and
                                        // no key is set, so the differ matches badges by their
                                        // position in the list.
                                        foreach (var role in model.User.Roles)
                                        {
                                            __builder10.OpenComponent<SxBadge>(232);
                                            __builder10.AddComponentParameter(233, "Appearance", role == "admin" ? BadgeAppearance.Brand : BadgeAppearance.Informative);
                                            __builder10.AddComponentParameter(234, "Size", ControlSize.Medium);
                                            __builder10.AddAttribute(235, "ChildContent", (RenderFragment)((__builder11) => {
                                                __builder11.AddContent(236, role);
                                            }));
                                            __builder10.CloseComponent();
                                        }
                                    }));
                                    __builder9.CloseComponent();
                                }));
                                __builder8.CloseComponent();

                                // The divider and the Groups block appear only when the user has
                                // at least one group. With zero groups, the card ends after the
                                // roles.
                                if (model.User.Groups.Count > 0)
                                {
                                    __builder8.OpenComponent<SxDivider>(237);
                                    __builder8.CloseComponent();
                                    __builder8.AddMarkupContent(238, "\n                                                ");
                                    __builder8.OpenComponent<SxStack>(239);
                                    __builder8.AddComponentParameter(240, "Orientation", StackOrientation.Vertical);
                                    __builder8.AddComponentParameter(241, "Gap", ControlSize.Small);
                                    __builder8.AddAttribute(242, "ChildContent", (RenderFragment)((__builder9) => {
                                        __builder9.OpenComponent<SxTypography>(243);
                                        __builder9.AddComponentParameter(244, "Variant", TypographyVariant.Subtitle2);
                                        __builder9.AddAttribute(245, "ChildContent", (RenderFragment)((__builder10) => {
                                            __builder10.AddContent(246, "Groups");
                                        }));
                                        __builder9.CloseComponent();
                                        __builder9.AddMarkupContent(247, "\n                                                    ");
                                        __builder9.OpenComponent<SxStack>(248);
                                        __builder9.AddComponentParameter(249, "Orientation", StackOrientation.Horizontal);
                                        __builder9.AddComponentParameter(250, "Gap", ControlSize.Small);
                                        __builder9.AddComponentParameter(251, "Wrap", true);
                                        __builder9.AddAttribute(252, "ChildContent", (RenderFragment)((__builder10) => {
                                            // Every group gets the same Filled badge, with a users
                                            // icon placed before the group's text.
                                            foreach (var group in model.User.Groups)
                                            {
                                                __builder10.OpenComponent<SxBadge>(253);
                                                __builder10.AddComponentParameter(254, "Appearance", BadgeAppearance.Filled);
                                                __builder10.AddComponentParameter(255, "Size", ControlSize.Medium);
                                                __builder10.AddAttribute(256, "ChildContent", (RenderFragment)((__builder11) => {
                                                    __builder11.OpenComponent<SxIcon>(257);
                                                    __builder11.AddComponentParameter(258, "Name", "users");
                                                    __builder11.AddComponentParameter(259, "Style", "margin-right: 4px;");
                                                    __builder11.CloseComponent();
                                                    __builder11.AddMarkupContent(260, "\n                                                                ");
                                                    __builder11.AddContent(261, group);
                                                }));
                                                __builder10.CloseComponent();
                                            }
                                        }));
                                        __builder9.CloseComponent();
                                    }));
                                    __builder8.CloseComponent();
                                }
                            }));
                            __builder7.CloseComponent();
                        }));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(262, "\n\n                                ");
                        // The sessions card reads model.Sessions, which is a collection separate
                        // from User. Its contents can therefore change, for example after a
                        // termination, without the profile data changing.
                        __builder6.OpenComponent<SxCard>(263);
                        __builder6.AddComponentParameter(264, "Flat", true);
                        __builder6.AddAttribute(265, "Header", (RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<SxStack>(266);
                            __builder7.AddComponentParameter(267, "Orientation", StackOrientation.Horizontal);
                            __builder7.AddComponentParameter(268, "Gap", ControlSize.Medium);
                            __builder7.AddComponentParameter(269, "VerticalAlignment", VerticalAlignment.Center);
                            __builder7.AddComponentParameter(270, "Style", "width: 100%;");
                            __builder7.AddAttribute(271, "ChildContent", (RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<SxTypography>(272);
                                __builder8.AddComponentParameter(273, "Variant", TypographyVariant.Title3);
                                __builder8.AddAttribute(274, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.AddContent(275, "Active Sessions");
                                }));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(276, "\n                                            ");
                                __builder8.OpenComponent<SxSpacer>(277);
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(278, "\n                                            ");
                                __builder8.OpenComponent<SxButton>(279);
                                __builder8.AddComponentParameter(280, "Appearance", ButtonAppearance.Primary);
                                __builder8.AddComponentParameter(281, "Size", ControlSize.Small);
                                // Bound directly to TerminateAllSessions with no confirmation
                                // dialog, so a single click acts on every session. Disable and
                                // delete, by contrast, first open a dialog.
                                __builder8.AddComponentParameter(282, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.TerminateAllSessions));
                                __builder8.AddAttribute(283, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.OpenComponent<SxIcon>(284);
                                    __builder9.AddComponentParameter(285, "Name", "right-from-bracket");
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(286, "\n                                                Terminate All\n                                            ");
                                }));
                                __builder8.CloseComponent();
                            }));
                            __builder7.CloseComponent();
                        }));
                        __builder6.AddAttribute(287, "ChildContent", (RenderFragment)((__builder7) => {
                            // A zero count shows a single muted message instead of an empty stack.
                            // Any other count renders one row per session.
                            if (model.Sessions.Count == 0)
                            {
                                __builder7.OpenComponent<SxTypography>(288);
                                __builder7.AddComponentParameter(289, "Variant", TypographyVariant.Body);
                                __builder7.AddComponentParameter(290, "Style", "color: var(--sx-colorNeutralForeground3);");
                                __builder7.AddAttribute(291, "ChildContent", (RenderFragment)((__builder8) => {
                                    __builder8.AddMarkupContent(292, "\n                                                No active sessions.\n                                            ");
                                }));
                                __builder7.CloseComponent();
                            }
                            else
                            {
                                __builder7.OpenComponent<SxStack>(293);
                                __builder7.AddComponentParameter(294, "Orientation", StackOrientation.Vertical);
                                __builder7.AddComponentParameter(295, "Gap", ControlSize.Medium);
                                __builder7.AddAttribute(296, "ChildContent", (RenderFragment)((__builder8) => {
                                    // Each row is built with the same sequence numbers and no key,
                                    // so rows are matched by position. If a session is removed
                                    // from the middle, the rows after it are updated in place
                                    // rather than moved.
                                    foreach (var session in model.Sessions)
                                    {
                                        __builder8.OpenComponent<SxStack>(297);
                                        __builder8.AddComponentParameter(298, "Orientation", StackOrientation.Horizontal);
                                        __builder8.AddComponentParameter(299, "Gap", ControlSize.Medium);
                                        __builder8.AddComponentParameter(300, "VerticalAlignment", VerticalAlignment.Center);
                                        __builder8.AddAttribute(301, "ChildContent", (RenderFragment)((__builder9) => {
                                            __builder9.OpenComponent<SxIcon>(302);
                                            // The icon name is whatever the model's static
                                            // GetDeviceIcon returns for this session's DeviceType.
                                            __builder9.AddComponentParameter(303, "Name", AdminUserDetailPageModel.GetDeviceIcon(session.DeviceType));
                                            __builder9.AddComponentParameter(304, "Style", "font-size: 1.25rem; color: var(--sx-colorNeutralForeground3);");
                                            __builder9.CloseComponent();
                                            __builder9.AddMarkupContent(305, "\n                                                        ");
                                            __builder9.OpenComponent<SxStack>(306);
                                            __builder9.AddComponentParameter(307, "Orientation", StackOrientation.Vertical);
                                            __builder9.AddComponentParameter(308, "Gap", ControlSize.ExtraSmall);
                                            __builder9.AddComponentParameter(309, "Style", "flex: 1;");
                                            __builder9.AddAttribute(310, "ChildContent", (RenderFragment)((__builder10) => {
                                                __builder10.OpenComponent<SxTypography>(311);
                                                __builder10.AddComponentParameter(312, "Variant", TypographyVariant.Subtitle2);
                                                __builder10.AddAttribute(313, "ChildContent", (RenderFragment)((__builder11) => {
                                                    // The title line joins DeviceType and Browser with a
                                                    // spaced hyphen, so a DeviceType of Desktop gives
                                                    // "Desktop - " followed by the Browser string.
                                                    __builder11.AddContent(314, session.DeviceType);
                                                    __builder11.AddContent(315, " - ");
                                                    __builder11.AddContent(316, session.Browser);
                                                }));
                                                __builder10.CloseComponent();
                                                __builder10.AddMarkupContent(317, "\n                                                            ");
                                                __builder10.OpenComponent<SxTypography>(318);
                                                __builder10.AddComponentParameter(319, "Variant", TypographyVariant.Caption1);
                                                __builder10.AddAttribute(320, "ChildContent", (RenderFragment)((__builder11) => {
                                                    // The caption reads the IP address, then " - Started
                                                    // ", then StartTime in the "g" short date and time
                                                    // format of the current culture.
                                                    __builder11.AddContent(321, session.IpAddress);
                                                    __builder11.AddContent(322, " - Started ");
                                                    __builder11.AddContent(323, session.StartTime.ToString("g"));
                                                }));
                                                __builder10.CloseComponent();
                                            }));
                                            __builder9.CloseComponent();
                                            __builder9.AddMarkupContent(324, "\n                                                        ");
                                            __builder9.OpenComponent<SxButton>(325);
                                            __builder9.AddComponentParameter(326, "Appearance", ButtonAppearance.Subtle);
                                            __builder9.AddComponentParameter(327, "Size", ControlSize.Small);
                                            // The lambda captures this iteration's session. Since
                                            // C# makes the foreach variable fresh on each
                                            // iteration, each row's button terminates its own
                                            // session rather than the last one in the list.
                                            __builder9.AddComponentParameter(328, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.TerminateSession(session)));
                                            __builder9.AddAttribute(329, "ChildContent", (RenderFragment)((__builder10) => {
                                                __builder10.OpenComponent<SxIcon>(330);
                                                __builder10.AddComponentParameter(331, "Name", "xmark");
                                                __builder10.CloseComponent();
                                            }));
                                            __builder9.CloseComponent();
                                        }));
                                        __builder8.CloseComponent();
                                    }
                                }));
                                __builder7.CloseComponent();
                            }
                        }));
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(332, "\n\n                                ");
                        // The actions card holds no fields. Each button either opens a model
                        // dialog, calls a model method directly, or links to another route.
                        __builder6.OpenComponent<SxCard>(333);
                        __builder6.AddComponentParameter(334, "Flat", true);
                        __builder6.AddAttribute(335, "Header", (RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<SxTypography>(336);
                            __builder7.AddComponentParameter(337, "Variant", TypographyVariant.Title3);
                            __builder7.AddAttribute(338, "ChildContent", (RenderFragment)((__builder8) => {
                                __builder8.AddContent(339, "Actions");
                            }));
                            __builder7.CloseComponent();
                        }));
                        __builder6.AddAttribute(340, "ChildContent", (RenderFragment)((__builder7) => {
                            __builder7.OpenComponent<SxStack>(341);
                            __builder7.AddComponentParameter(342, "Orientation", StackOrientation.Horizontal);
                            __builder7.AddComponentParameter(343, "Gap", ControlSize.Medium);
                            __builder7.AddComponentParameter(344, "Wrap", true);
                            __builder7.AddAttribute(345, "ChildContent", (RenderFragment)((__builder8) => {
                                __builder8.OpenComponent<SxButton>(346);
                                __builder8.AddComponentParameter(347, "Appearance", ButtonAppearance.Secondary);
                                // Edit Profile only opens the edit dialog. The fields shown there
                                // are the model's Edit* values, and they are saved by SaveProfile
                                // from that dialog.
                                __builder8.AddComponentParameter(348, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.OpenEditDialog));
                                __builder8.AddAttribute(349, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.OpenComponent<SxIcon>(350);
                                    __builder9.AddComponentParameter(351, "Name", "pen");
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(352, "\n                                                Edit Profile\n                                            ");
                                }));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(353, "\n                                            ");
                                __builder8.OpenComponent<SxButton>(354);
                                __builder8.AddComponentParameter(355, "Appearance", ButtonAppearance.Secondary);
                                // Reset Password only opens a confirmation dialog. The reset
                                // itself runs from that dialog's Send Reset Email button.
                                __builder8.AddComponentParameter(356, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.OpenResetPasswordDialog));
                                __builder8.AddAttribute(357, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.OpenComponent<SxIcon>(358);
                                    __builder9.AddComponentParameter(359, "Name", "key");
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(360, "\n                                                Reset Password\n                                            ");
                                }));
                                __builder8.CloseComponent();
                                __builder8.AddMarkupContent(361, "\n                                            ");
                                __builder8.OpenComponent<SxButton>(362);
                                __builder8.AddComponentParameter(363, "Appearance", ButtonAppearance.Secondary);
                                __builder8.AddComponentParameter(364, "IconStart", "clone");
                                // This button navigates through a plain Href built by
                                // MemonextCloneHref from the user's email, or from the user id
                                // when the email is blank. No model handler is involved.
                                __builder8.AddComponentParameter(365, "Href", MemonextCloneHref(model.User));
                                // AgentLabel is a separate descriptive text passed in addition to
                                // the visible button text.
                                __builder8.AddComponentParameter(366, "AgentLabel", "Clone this user's MemoNext account data");
                                __builder8.AddAttribute(367, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.AddMarkupContent(368, "\n                                                Clone MemoNext Data\n                                            ");
                                }));
                                __builder8.CloseComponent();

                                // The button swaps on IsActive. An active user gets Disable User,
                                // which opens a confirmation dialog. An inactive user gets Enable
                                // User, which calls EnableUser at once with no dialog. The two
                                // branches use distinct sequence numbers, so the differ replaces
                                // the button instead of patching it when the state flips.
                                if (model.User.IsActive)
                                {
                                    __builder8.OpenComponent<SxButton>(369);
                                    __builder8.AddComponentParameter(370, "Appearance", ButtonAppearance.Secondary);
                                    __builder8.AddComponentParameter(371, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.OpenDisableDialog));
                                    __builder8.AddAttribute(372, "ChildContent", (RenderFragment)((__builder9) => {
                                        __builder9.OpenComponent<SxIcon>(373);
                                        __builder9.AddComponentParameter(374, "Name", "user-slash");
                                        __builder9.CloseComponent();
                                        __builder9.AddMarkupContent(375, "\n                                                    Disable User\n                                                ");
                                    }));
                                    __builder8.CloseComponent();
                                }
                                else
                                {
                                    __builder8.OpenComponent<SxButton>(376);
                                    __builder8.AddComponentParameter(377, "Appearance", ButtonAppearance.Primary);
                                    __builder8.AddComponentParameter(378, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.EnableUser));
                                    __builder8.AddAttribute(379, "ChildContent", (RenderFragment)((__builder9) => {
                                        __builder9.OpenComponent<SxIcon>(380);
                                        __builder9.AddComponentParameter(381, "Name", "user-check");
                                        __builder9.CloseComponent();
                                        __builder9.AddMarkupContent(382, "\n                                                    Enable User\n                                                ");
                                    }));
                                    __builder8.CloseComponent();
                                }

                                // Delete User appears whatever the user's state is, and it only
                                // opens the delete dialog. The deletion runs from that dialog's
                                // own confirming button.
                                __builder8.OpenComponent<SxButton>(383);
                                __builder8.AddComponentParameter(384, "Appearance", ButtonAppearance.Primary);
                                __builder8.AddComponentParameter(385, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.OpenDeleteDialog));
                                __builder8.AddAttribute(386, "ChildContent", (RenderFragment)((__builder9) => {
                                    __builder9.OpenComponent<SxIcon>(387);
                                    __builder9.AddComponentParameter(388, "Name", "trash");
                                    __builder9.CloseComponent();
                                    __builder9.AddMarkupContent(389, "\n                                                Delete User\n                                            ");
                                }));
                                __builder8.CloseComponent();
                            }));
                            __builder7.CloseComponent();
                        }));
                        __builder6.CloseComponent();
                    }));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(390, "\n\n                ");
            // The dialogs are built at the model-content level, outside the box whose fragment
            // returns early. They are therefore emitted on every render, even while loading or
            // when User is null, which is why their bodies read model.User?.DisplayName with the
            // null-conditional operator. Each dialog's Open comes from a model flag, and
            // OpenChanged writes back through the matching setter, so the model alone decides
            // whether a dialog is shown.
            __builder3.OpenComponent<SxDialog>(391);
            __builder3.AddComponentParameter(392, "Open", model.EditDialogOpen);
            __builder3.AddComponentParameter(393, "OpenChanged", EventCallback.Factory.Create<bool>(this, model.SetEditDialogOpen));
            __builder3.AddComponentParameter(394, "Title", "Edit User Profile");
            __builder3.AddAttribute(395, "Body", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxStack>(396);
                __builder4.AddComponentParameter(397, "Orientation", StackOrientation.Vertical);
                __builder4.AddComponentParameter(398, "Gap", ControlSize.Medium);
                __builder4.AddAttribute(399, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<SxInput>(400);
                    // Each input shows a model Edit* value and sends every change back through its
                    // setter. This page keeps no copy, so SaveProfile works only with what the
                    // setters have stored.
                    __builder5.AddComponentParameter(401, "Value", model.EditDisplayName);
                    __builder5.AddComponentParameter(402, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditDisplayName));
                    __builder5.AddComponentParameter(403, "Label", "Display Name");
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(404, "\n                            ");
                    __builder5.OpenComponent<SxInput>(405);
                    __builder5.AddComponentParameter(406, "Value", model.EditEmail);
                    __builder5.AddComponentParameter(407, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditEmail));
                    __builder5.AddComponentParameter(408, "Label", "Email");
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(409, "\n                            ");
                    __builder5.OpenComponent<SxInput>(410);
                    __builder5.AddComponentParameter(411, "Value", model.EditAvatarUrl);
                    __builder5.AddComponentParameter(412, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetEditAvatarUrl));
                    __builder5.AddComponentParameter(413, "Label", "Avatar URL");
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder3.AddAttribute(414, "Actions", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxButton>(415);
                __builder4.AddComponentParameter(416, "Appearance", ButtonAppearance.Secondary);
                // Cancel closes the dialog through the same setter that OpenChanged uses. This
                // page does not reset the Edit* values, so whether they are restored is up to the
                // model.
                __builder4.AddComponentParameter(417, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetEditDialogOpen(false)));
                __builder4.AddAttribute(418, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(419, "Cancel");
                }));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(420, "\n                        ");
                __builder4.OpenComponent<SxButton>(421);
                __builder4.AddComponentParameter(422, "Appearance", ButtonAppearance.Primary);
                // Save Changes calls SaveProfile. Whether the dialog closes afterwards depends on
                // the model clearing EditDialogOpen, not on anything here.
                __builder4.AddComponentParameter(423, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.SaveProfile));
                __builder4.AddAttribute(424, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(425, "Save Changes");
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(426, "\n\n                ");
            // The roles dialog has no input fields of its own. Its only editable state is the
            // IsSelected flag on each AvailableRoles entry.
            __builder3.OpenComponent<SxDialog>(427);
            __builder3.AddComponentParameter(428, "Open", model.EditRolesDialogOpen);
            __builder3.AddComponentParameter(429, "OpenChanged", EventCallback.Factory.Create<bool>(this, model.SetEditRolesDialogOpen));
            __builder3.AddComponentParameter(430, "Title", "Edit User Roles");
            __builder3.AddAttribute(431, "Body", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxStack>(432);
                __builder4.AddComponentParameter(433, "Orientation", StackOrientation.Vertical);
                __builder4.AddComponentParameter(434, "Gap", ControlSize.Medium);
                __builder4.AddAttribute(435, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<SxTypography>(436);
                    __builder5.AddComponentParameter(437, "Variant", TypographyVariant.Body);
                    __builder5.AddAttribute(438, "ChildContent", (RenderFragment)((__builder6) => {
                        __builder6.AddContent(439, "Select roles for this user:");
                    }));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(440, "\n                            ");
                    __builder5.OpenComponent<SxStack>(441);
                    __builder5.AddComponentParameter(442, "Orientation", StackOrientation.Vertical);
                    __builder5.AddComponentParameter(443, "Gap", ControlSize.Small);
                    __builder5.AddAttribute(444, "ChildContent", (RenderFragment)((__builder6) => {
                        // One checkbox is built per AvailableRoles entry, in the order the model
                        // lists them. An empty collection leaves only the prompt text.
                        foreach (var role in model.AvailableRoles)
                        {
                            __builder6.OpenComponent<SxCheckbox>(445);
                            __builder6.AddComponentParameter(446, "Label", role.Name);
                            __builder6.AddComponentParameter(447, "Checked", role.IsSelected);
                            // The lambda captures this iteration's role and sets IsSelected
                            // directly on that role instance in AvailableRoles, without calling
                            // any model method. Each checkbox therefore toggles only its own
                            // entry.
                            __builder6.AddComponentParameter(448, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => role.IsSelected = value));
                            __builder6.CloseComponent();
                        }
                    }));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder3.AddAttribute(449, "Actions", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxButton>(450);
                __builder4.AddComponentParameter(451, "Appearance", ButtonAppearance.Secondary);
                // Cancel only closes the roles dialog. Flags already changed by the checkboxes
                // stay changed, because nothing here resets them.
                __builder4.AddComponentParameter(452, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetEditRolesDialogOpen(false)));
                __builder4.AddAttribute(453, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(454, "Cancel");
                }));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(455, "\n                        ");
                __builder4.OpenComponent<SxButton>(456);
                __builder4.AddComponentParameter(457, "Appearance", ButtonAppearance.Primary);
                // Save Roles calls SaveRoles. The checkboxes above are the only place in this page
                // that changes role selection.
                __builder4.AddComponentParameter(458, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.SaveRoles));
                __builder4.AddAttribute(459, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(460, "Save Roles");
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(461, "\n\n                ");
            __builder3.OpenComponent<SxDialog>(462);
            __builder3.AddComponentParameter(463, "Open", model.ResetPasswordDialogOpen);
            __builder3.AddComponentParameter(464, "OpenChanged", EventCallback.Factory.Create<bool>(this, model.SetResetPasswordDialogOpen));
            __builder3.AddComponentParameter(465, "Title", "Reset Password");
            __builder3.AddAttribute(466, "Body", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxStack>(467);
                __builder4.AddComponentParameter(468, "Orientation", StackOrientation.Vertical);
                __builder4.AddComponentParameter(469, "Gap", ControlSize.Medium);
                __builder4.AddAttribute(470, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<SxMessageBar>(471);
                    // The Warning bar says a reset email will be sent. The line below names the
                    // user by DisplayName, which renders empty while User is null.
                    __builder5.AddComponentParameter(472, "Intent", MessageIntent.Warning);
                    __builder5.AddAttribute(473, "ChildContent", (RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(474, "\n                                This will send a password reset email to the user.\n                            ");
                    }));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(475, "\n                            ");
                    __builder5.OpenComponent<SxTypography>(476);
                    __builder5.AddComponentParameter(477, "Variant", TypographyVariant.Body);
                    __builder5.AddAttribute(478, "ChildContent", (RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(479, "\n                                Reset password for ");
                        __builder6.OpenElement(480, "strong");
                        // User is read with the null-conditional operator because this dialog
                        // exists even when the detail branch returned early.
                        __builder6.AddContent(481, model.User?.DisplayName);
                        __builder6.CloseElement();
                        __builder6.AddMarkupContent(482, "?\n                            ");
                    }));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder3.AddAttribute(483, "Actions", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxButton>(484);
                __builder4.AddComponentParameter(485, "Appearance", ButtonAppearance.Secondary);
                __builder4.AddComponentParameter(486, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetResetPasswordDialogOpen(false)));
                __builder4.AddAttribute(487, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(488, "Cancel");
                }));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(489, "\n                        ");
                __builder4.OpenComponent<SxButton>(490);
                __builder4.AddComponentParameter(491, "Appearance", ButtonAppearance.Primary);
                // Send Reset Email calls ResetPassword. The dialog collects no input, so nothing
                // from this form is passed besides the click.
                __builder4.AddComponentParameter(492, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.ResetPassword));
                __builder4.AddAttribute(493, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(494, "Send Reset Email");
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(495, "\n\n                ");
            __builder3.OpenComponent<SxDialog>(496);
            __builder3.AddComponentParameter(497, "Open", model.DisableDialogOpen);
            __builder3.AddComponentParameter(498, "OpenChanged", EventCallback.Factory.Create<bool>(this, model.SetDisableDialogOpen));
            __builder3.AddComponentParameter(499, "Title", "Disable User");
            __builder3.AddAttribute(500, "Body", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxStack>(501);
                __builder4.AddComponentParameter(502, "Orientation", StackOrientation.Vertical);
                __builder4.AddComponentParameter(503, "Gap", ControlSize.Medium);
                __builder4.AddAttribute(504, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<SxMessageBar>(505);
                    __builder5.AddComponentParameter(506, "Intent", MessageIntent.Warning);
                    __builder5.AddAttribute(507, "ChildContent", (RenderFragment)((__builder6) => {
                        // The warning text states the consequence of disabling. The action itself
                        // happens only through the confirming button in this dialog's Actions.
                        __builder6.AddMarkupContent(508, "\n                                The user will be logged out and unable to sign in.\n                            ");
                    }));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(509, "\n                            ");
                    __builder5.OpenComponent<SxTypography>(510);
                    __builder5.AddComponentParameter(511, "Variant", TypographyVariant.Body);
                    __builder5.AddAttribute(512, "ChildContent", (RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(513, "\n                                Disable user ");
                        __builder6.OpenElement(514, "strong");
                        // The null-conditional read of User keeps this body buildable during
                        // loading or when no user is present.
                        __builder6.AddContent(515, model.User?.DisplayName);
                        __builder6.CloseElement();
                        __builder6.AddMarkupContent(516, "?\n                            ");
                    }));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder3.AddAttribute(517, "Actions", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxButton>(518);
                __builder4.AddComponentParameter(519, "Appearance", ButtonAppearance.Secondary);
                __builder4.AddComponentParameter(520, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetDisableDialogOpen(false)));
                __builder4.AddAttribute(521, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(522, "Cancel");
                }));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(523, "\n                        ");
                __builder4.OpenComponent<SxButton>(524);
                __builder4.AddComponentParameter(525, "Appearance", ButtonAppearance.Secondary);
                // The confirming button for disable uses the Secondary appearance, the same as its
                // Cancel. The delete dialog's confirming button uses Primary.
                __builder4.AddComponentParameter(526, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.DisableUser));
                __builder4.AddAttribute(527, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(528, "Disable User");
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(529, "\n\n                ");
            // This is the only dialog that uses the Error intent and a warning icon. The reset and
            // disable dialogs use Warning.
            __builder3.OpenComponent<SxDialog>(530);
            __builder3.AddComponentParameter(531, "Open", model.DeleteDialogOpen);
            __builder3.AddComponentParameter(532, "OpenChanged", EventCallback.Factory.Create<bool>(this, model.SetDeleteDialogOpen));
            __builder3.AddComponentParameter(533, "Title", "Delete User");
            __builder3.AddAttribute(534, "Body", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxStack>(535);
                __builder4.AddComponentParameter(536, "Orientation", StackOrientation.Vertical);
                __builder4.AddComponentParameter(537, "Gap", ControlSize.Medium);
                __builder4.AddAttribute(538, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.OpenComponent<SxMessageBar>(539);
                    __builder5.AddComponentParameter(540, "Intent", MessageIntent.Error);
                    __builder5.AddAttribute(541, "ChildContent", (RenderFragment)((__builder6) => {
                        __builder6.OpenComponent<SxIcon>(542);
                        __builder6.AddComponentParameter(543, "Name", "triangle-exclamation");
                        __builder6.CloseComponent();
                        __builder6.AddMarkupContent(544, "\n                                This action cannot be undone.\n                            ");
                    }));
                    __builder5.CloseComponent();
                    __builder5.AddMarkupContent(545, "\n                            ");
                    __builder5.OpenComponent<SxTypography>(546);
                    __builder5.AddComponentParameter(547, "Variant", TypographyVariant.Body);
                    __builder5.AddAttribute(548, "ChildContent", (RenderFragment)((__builder6) => {
                        __builder6.AddMarkupContent(549, "\n                                Permanently delete user ");
                        __builder6.OpenElement(550, "strong");
                        // As in the other confirmations, the name is read null-safely because this
                        // dialog is built whatever state User is in.
                        __builder6.AddContent(551, model.User?.DisplayName);
                        __builder6.CloseElement();
                        __builder6.AddMarkupContent(552, "?\n                            ");
                    }));
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }));
            __builder3.AddAttribute(553, "Actions", (RenderFragment)((__builder4) => {
                __builder4.OpenComponent<SxButton>(554);
                __builder4.AddComponentParameter(555, "Appearance", ButtonAppearance.Secondary);
                __builder4.AddComponentParameter(556, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetDeleteDialogOpen(false)));
                __builder4.AddAttribute(557, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(558, "Cancel");
                }));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(559, "\n                        ");
                __builder4.OpenComponent<SxButton>(560);
                __builder4.AddComponentParameter(561, "Appearance", ButtonAppearance.Primary);
                // Delete User calls DeleteUser. Any navigation after deletion is not triggered
                // from this page's markup.
                __builder4.AddComponentParameter(562, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.DeleteUser));
                __builder4.AddAttribute(563, "ChildContent", (RenderFragment)((__builder5) => {
                    __builder5.AddContent(564, "Delete User");
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();
        }));
        __builder2.CloseComponent();
        }));
        // The access-denied layout comes from RenderUnauthorized and is inserted with AddContent,
        // which emits a RenderFragment at that point in the tree.
        __builder.AddAttribute(565, "UnauthorizedContent", (RenderFragment)((__builder2) => {
            __builder2.AddContent(566, RenderUnauthorized());
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Cascaded from an enclosing app shell when one exists. It may be null, and in that case
    /// CreateModel leaves ShellNavigateAway unassigned.
    /// </summary>
    [CascadingParameter]
    private SxAppShellNavigationContext? ShellNavigation { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IIdentityService IdentityService { get; set; } = default!;

    /// <summary>
    /// Read only inside RenderUnauthorized, to decide whether the login button is offered.
    /// </summary>
    [Inject]
    private ICurrentUser CurrentUser { get; set; } = default!;

    /// <summary>
    /// Bound from the route segment. It starts as the empty string rather than null, so CreateModel
    /// passes a non-null string even before binding.
    /// </summary>
    [Parameter]
    public string UserId { get; set; } = "";

    /// <summary>
    /// ActivatorUtilities resolves the model's constructor dependencies from services and supplies
    /// UserId as an extra argument, matched by type to a string constructor parameter. If no
    /// constructor can take that argument along with resolvable services, creation throws.
    /// </summary>
    private AdminUserDetailPageModel CreateModel(IServiceProvider services)
    {
        var model = ActivatorUtilities.CreateInstance<AdminUserDetailPageModel>(services, UserId);
        // ShellNavigation is copied to a local so the closure keeps the shell instance present
        // now. Later changes to the cascading value do not affect the delegate.
        var shell = ShellNavigation;
        if (shell is not null)
        {
            // Assigned only when a shell exists. The delegate asks the shell to navigate to the
            // users list. Without a shell, the model keeps whatever value ShellNavigateAway
            // already has.
            model.ShellNavigateAway = () => shell.NavigateAsync(new SxAppShellNavigateRequest { Href = "/admin/users" });
        }

        return model;
    }

    /// <summary>
    /// Uses the email, or the user id when the email is null, empty or whitespace only, and escapes
    /// the result as a query value. For example, an email of "x y+z" becomes x%20y%2Bz. A blank
    /// email with UserId 42 yields source=42.
    /// </summary>
    private static string MemonextCloneHref(AdminUserDetailPageModel.UserDetail user)
    {
        var email = string.IsNullOrWhiteSpace(user.Email) ? user.UserId : user.Email;
        return "/admin/memonext/account-clones?source=" + Uri.EscapeDataString(email);
    }

    /// <summary>
    /// Returns three crumbs: Admin and Users with links, then the current user as a final crumb
    /// with no Href. Both a null User and a user with a null DisplayName fall back to the text
    /// "User Details".
    /// </summary>
    private static IReadOnlyList<BreadcrumbItem> BuildBreadcrumb(AdminUserDetailPageModel model)
    {
        return new[]
        {
            new BreadcrumbItem { Text = "Admin", Href = "/admin" },
            new BreadcrumbItem { Text = "Users", Href = "/admin/users" },
            new BreadcrumbItem { Text = model.User?.DisplayName ?? "User Details" }
        };
    }

    /// <summary>
    /// Builds the layout passed to the guard as UnauthorizedContent. It repeats the localized
    /// header, then shows a centred icon, an Access Denied title and a message. Only a visitor
    /// whose CurrentUser is not authenticated also gets a login button; a signed-in user lacking
    /// the roles sees the message with no button. Its sequence numbers continue after the main
    /// tree's, so the two trees share none.
    /// </summary>
    private RenderFragment RenderUnauthorized()
    {
        return (__builder) =>
        {
            __builder.OpenComponent<SxPageHeader>(567);
            __builder.AddComponentParameter(568, "Title", L["Admin.UserDetail.Title"]);
            __builder.AddComponentParameter(569, "Description", L["Admin.UserDetail.Subtitle"]);
            __builder.AddComponentParameter(570, "Icon", "user");
            __builder.CloseComponent();
            
            __builder.OpenComponent<SxSection>(571);
            // Large gutter and padding here, unlike the ExtraSmall sizes used by the main detail
            // layout.
            __builder.AddComponentParameter(572, "GutterSize", ControlSize.Large);
            __builder.AddComponentParameter(573, "Fill", true);
            __builder.AddAttribute(574, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<SxPageBox>(575);
                __builder2.AddComponentParameter(576, "Fill", true);
                __builder2.AddComponentParameter(577, "PaddingSize", ControlSize.Large);
                __builder2.AddAttribute(578, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<SxStack>(579);
                    __builder3.AddComponentParameter(580, "Orientation", StackOrientation.Vertical);
                    __builder3.AddComponentParameter(581, "Gap", ControlSize.Large);
                    __builder3.AddComponentParameter(582, "HorizontalAlignment", HorizontalAlignment.Center);
                    __builder3.AddComponentParameter(583, "Style", "padding: var(--sx-spacing-xxl) 0;");
                    __builder3.AddAttribute(584, "ChildContent", (RenderFragment)((__builder4) => {
                        __builder4.OpenComponent<SxIcon>(585);
                        __builder4.AddComponentParameter(586, "Name", "user");
                        __builder4.AddComponentParameter(587, "Style", "font-size: 4rem; color: var(--sx-colorNeutralForeground3);");
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(588, "\n                    ");
                        __builder4.OpenComponent<SxTypography>(589);
                        __builder4.AddComponentParameter(590, "Variant", TypographyVariant.Title3);
                        __builder4.AddAttribute(591, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddContent(592, "Access Denied");
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(593, "\n                    ");
                        __builder4.OpenComponent<SxTypography>(594);
                        __builder4.AddComponentParameter(595, "Variant", TypographyVariant.Body);
                        __builder4.AddComponentParameter(596, "Style", "text-align: center; max-width: 400px;");
                        __builder4.AddAttribute(597, "ChildContent", (RenderFragment)((__builder5) => {
                            __builder5.AddMarkupContent(598, "\n                        You need administrator privileges to view user details.\n                    ");
                        }));
                        __builder4.CloseComponent();
                        
                        // IsAuthenticated is read each time this fragment renders. The login
                        // button follows the sign-in state as it stands at that render.
                        if (!CurrentUser.IsAuthenticated)
                        {
                            __builder4.OpenComponent<SxLoginButton>(599);
                            __builder4.AddComponentParameter(600, "Text", "Login as Admin");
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
