/*
 * Builds the page's render tree in code, with no markup template. Everything sits inside one
 * SxAuthGuard, which receives two fragments: ChildContent holds a header and an
 * SxGatewayDownloadsPanel, and UnauthorizedContent holds a header and a warning SxMessageBar. Both
 * fragments nest the same SxSection and SxPageBox layout, so only the inner content differs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;
using BrinoRex.App.Components;
using BrinoRex.Blazor.Components.Identity;
using SxComponent = BrinoRex.Blazor.Presentation.SxComponent;

namespace BrinoRex.Admin.Pages.Admin;

#pragma warning disable SXAGENT010
/// <summary>
/// Gateway Downloads page component.
/// </summary>
[Route("/admin/gateway-downloads")]
public class AdminGatewayDownloadsPage : LocalizedComponentBase
{
    /// <summary>
    /// The sequence numbers 0 to 33 are fixed literals, each used once across this method and its
    /// nested lambdas. Blazor's diff matches frames between renders by them, so they must never be
    /// computed at run time, and any added frame needs its own new number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Parameters and fragments for the guard must all be added between this open and the
        // CloseComponent at the end of the method.
        builder.OpenComponent<SxAuthGuard>(0);
        builder.AddComponentParameter(1, "RedirectToLogin", false);
        // Each nested lambda gets its own builder for its fragment, but the sequence numbers keep
        // counting on from the outer ones.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(authorized =>
        {
            authorized.OpenComponent<SxPageHeader>(3);
            authorized.AddComponentParameter(4, "Title", "BrinoRex Gateway Downloads");
            authorized.AddComponentParameter(5, "Description", "Installable Gateway packages for managed desktop deployments.");
            authorized.AddComponentParameter(6, "Icon", "download");
            authorized.CloseComponent();
            // Only whitespace between the header and the section, in the same form that compiled
            // Razor markup would emit.
            authorized.AddMarkupContent(7, "\n\n        ");
            authorized.OpenComponent<SxSection>(8);
            authorized.AddComponentParameter(9, "GutterSize", ControlSize.Large);
            authorized.AddComponentParameter(10, "Fill", true);
            authorized.AddAttribute(11, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<SxPageBox>(12);
                section.AddComponentParameter(13, "Fill", true);
                section.AddAttribute(14, "ChildContent", (RenderFragment)(box =>
                {
                    box.OpenComponent<SxGatewayDownloadsPanel>(15);
                    // The panel gets only this fixed literal key from the page.
                    box.AddComponentParameter(16, "ModelKey", "admin-gateway-downloads");
                    box.CloseComponent();
                }));
                section.CloseComponent();
            }));
            authorized.CloseComponent();
        }));
        // Uses the same header title and icon and the same section and box layout as the
        // authorized branch, so only the description and the boxed content change.
        builder.AddAttribute(17, "UnauthorizedContent", (RenderFragment)(unauthorized =>
        {
            unauthorized.OpenComponent<SxPageHeader>(18);
            unauthorized.AddComponentParameter(19, "Title", "BrinoRex Gateway Downloads");
            unauthorized.AddComponentParameter(20, "Description", "Administrator access is required to view internal Gateway release channels.");
            unauthorized.AddComponentParameter(21, "Icon", "download");
            unauthorized.CloseComponent();
            unauthorized.AddMarkupContent(22, "\n        ");
            unauthorized.OpenComponent<SxSection>(23);
            unauthorized.AddComponentParameter(24, "GutterSize", ControlSize.Large);
            unauthorized.AddComponentParameter(25, "Fill", true);
            unauthorized.AddAttribute(26, "ChildContent", (RenderFragment)(section =>
            {
                section.OpenComponent<SxPageBox>(27);
                section.AddComponentParameter(28, "Fill", true);
                section.AddAttribute(29, "ChildContent", (RenderFragment)(box =>
                {
                    box.OpenComponent<SxMessageBar>(30);
                    box.AddComponentParameter(31, "Intent", MessageIntent.Warning);
                    box.AddAttribute(32, "ChildContent", (RenderFragment)(message =>
                    {
                        message.AddMarkupContent(33, "\n                    You need administrator privileges to view Gateway release downloads.\n                ");
                    }));
                    box.CloseComponent();
                }));
                section.CloseComponent();
            }));
            unauthorized.CloseComponent();
        }));
        // Closes the guard opened first; each nested fragment closes its own components inside its
        // own lambda.
        builder.CloseComponent();
    }
}
