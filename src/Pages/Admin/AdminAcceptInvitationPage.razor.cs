/*
 * Renders a page where a signed-in user accepts an access-control invitation named by the "token"
 * query value. BuildRenderTree lays out the header and a boxed section, and BuildPanel picks one
 * of three states: a missing-token error, a login prompt for anonymous or guest users, or the
 * accept controls. AcceptAsync sends the token and the user's display name to the access-control
 * client and records the outcome in _accepted or _errorMessage, which BuildPanel reads on the next
 * render. OnParametersSet clears those flags whenever the token changes, so each invitation starts
 * from a fresh state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Admin.AccessControl;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.Identity;
using BrinoRex.Identity;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>
/// Public invitation landing page.
/// Route: /admin/access-control/accept-invitation?token=...
/// </summary>
[Route("/admin/access-control/accept-invitation")]
public class AdminAcceptInvitationPage : LocalizedComponentBase
{
    /// <summary>
    /// A user whose id equals this value, in any letter case, is treated as not signed in even when
    /// IsAuthenticated is true.
    /// </summary>
    private const string GuestUserId = "guest";

    /// <summary>
    /// Token seen at the previous parameter update, kept so OnParametersSet can tell when a
    /// different invitation arrives.
    /// </summary>
    private string? _lastToken;
    private string? _errorMessage;
    /// <summary>
    /// True only while the accept request is running; it drives the button's Disabled and Loading
    /// parameters, so a second click cannot start another request.
    /// </summary>
    private bool _accepting;
    private bool _accepted;

    [SupplyParameterFromQuery(Name = "token")]
    public string? Token { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IIdentityService IdentityService { get; set; } = default!;

    [Inject]
    private AdminAccessControlApiClient AccessControl { get; set; } = default!;

    /// <summary>
    /// Example: an authenticated user whose UserId is "Guest" gets false here and is shown the
    /// login prompt instead of the accept button.
    /// </summary>
    private bool IsInvitationUserAuthenticated =>
        IdentityService.CurrentUser.IsAuthenticated &&
        !string.Equals(
            IdentityService.CurrentUser.UserId,
            GuestUserId,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders; each
    /// nested RenderFragment builder numbers its own content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-accept-invitation");

        builder.OpenComponent<SxPageHeader>(2);
        builder.AddComponentParameter(3, "Title", L["Admin.AccessControl.AcceptInvitation"]);
        builder.AddComponentParameter(4, "Description", L["Admin.AccessControl.AcceptInvitationSubtitle"]);
        builder.AddComponentParameter(5, "Icon", "envelope-open-text");
        builder.CloseComponent();

        builder.OpenComponent<SxSection>(6);
        builder.AddComponentParameter(7, "GutterSize", ControlSize.Large);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxPageBox>(9);
            section.AddComponentParameter(10, "PaddingSize", ControlSize.Large);
            // The method group becomes a RenderFragment, so the panel is rebuilt from the current
            // flags on every render of the page box.
            section.AddAttribute(11, "ChildContent", (RenderFragment)BuildPanel);
            section.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildPanel(RenderTreeBuilder panel)
    {
        panel.OpenElement(0, "div");
        panel.AddAttribute(1, "class", "admin-accept-invitation__panel");

        // Null, empty and whitespace tokens all land here, and this check runs before the sign-in
        // check, so even guests see the missing-token error.
        if (string.IsNullOrWhiteSpace(Token))
        {
            panel.OpenComponent<SxMessageBar>(2);
            panel.AddComponentParameter(3, "Intent", MessageIntent.Error);
            panel.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
                content.AddContent(5, L["Admin.AccessControl.InvitationTokenMissing"])));
            panel.CloseComponent();
        }
        else if (!IsInvitationUserAuthenticated)
        {
            panel.OpenComponent<SxStack>(6);
            panel.AddComponentParameter(7, "Orientation", StackOrientation.Vertical);
            panel.AddComponentParameter(8, "Gap", ControlSize.Medium);
            panel.AddAttribute(9, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxMessageBar>(10);
                stack.AddComponentParameter(11, "Intent", MessageIntent.Info);
                stack.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(13, L["Admin.AccessControl.LoginToAcceptInvitation"])));
                stack.CloseComponent();

                stack.OpenComponent<SxLoginButton>(14);
                stack.AddComponentParameter(15, "Text", L["Identity.Login"]);
                // Navigation.Uri includes the query string, so the relative return URL keeps the
                // token through the login round trip.
                stack.AddComponentParameter(16, "ReturnUrl", Navigation.ToBaseRelativePath(Navigation.Uri));
                stack.AddComponentParameter(17, "Appearance", ButtonAppearance.Primary);
                stack.CloseComponent();
            }));
            panel.CloseComponent();
        }
        else
        {
            // This is checked apart from _accepted, so a failed attempt shows the error above the
            // still-available accept button.
            if (!string.IsNullOrWhiteSpace(_errorMessage))
            {
                panel.OpenComponent<SxMessageBar>(18);
                panel.AddComponentParameter(19, "Intent", MessageIntent.Error);
                panel.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(21, _errorMessage)));
                panel.CloseComponent();
            }

            // Once accepted, the accept button is replaced by a link to the admin console, so the
            // same token cannot be submitted again from this view.
            if (_accepted)
            {
                panel.OpenComponent<SxMessageBar>(22);
                panel.AddComponentParameter(23, "Intent", MessageIntent.Success);
                panel.AddAttribute(24, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(25, L["Admin.AccessControl.InvitationAccepted"])));
                panel.CloseComponent();

                panel.OpenComponent<SxButton>(26);
                panel.AddComponentParameter(27, "Appearance", ButtonAppearance.Primary);
                panel.AddComponentParameter(28, "IconStart", "arrow-right");
                panel.AddComponentParameter(29, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, GoToAdmin));
                panel.AddAttribute(30, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(31, L["Admin.AccessControl.OpenAdminConsole"])));
                panel.CloseComponent();
            }
            else
            {
                panel.OpenComponent<SxStack>(32);
                panel.AddComponentParameter(33, "Orientation", StackOrientation.Vertical);
                panel.AddComponentParameter(34, "Gap", ControlSize.Medium);
                panel.AddAttribute(35, "ChildContent", (RenderFragment)(stack =>
                {
                    stack.OpenComponent<SxTypography>(36);
                    stack.AddComponentParameter(37, "Variant", TypographyVariant.Body);
                    stack.AddAttribute(38, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(39, L["Admin.AccessControl.AcceptInvitationPrompt"])));
                    stack.CloseComponent();

                    stack.OpenComponent<SxTypography>(40);
                    stack.AddComponentParameter(41, "Variant", TypographyVariant.Caption);
                    stack.AddComponentParameter(42, "Class", "sx-text-muted");
                    stack.AddAttribute(43, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(44, IdentityService.CurrentUser.Email)));
                    stack.CloseComponent();

                    stack.OpenComponent<SxButton>(45);
                    stack.AddComponentParameter(46, "Appearance", ButtonAppearance.Primary);
                    stack.AddComponentParameter(47, "IconStart", "check");
                    // Disabled and Loading read the same flag, so the spinner shows exactly while
                    // the button is blocked.
                    stack.AddComponentParameter(48, "Disabled", _accepting);
                    stack.AddComponentParameter(49, "Loading", _accepting);
                    stack.AddComponentParameter(50, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, AcceptAsync));
                    stack.AddAttribute(51, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(52, L["Admin.AccessControl.AcceptInvitation"])));
                    stack.CloseComponent();
                }));
                panel.CloseComponent();
            }
        }

        panel.CloseElement();
    }

    /// <summary>
    /// Ordinal comparison: going from ?token=a to ?token=b in the same component instance clears
    /// the error and accepted flags; a repeated "a" keeps them; a null token followed by another
    /// null causes no reset.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!string.Equals(_lastToken, Token, StringComparison.Ordinal))
        {
            _lastToken = Token;
            _errorMessage = null;
            _accepting = false;
            _accepted = false;
        }
    }

    private async Task AcceptAsync()
    {
        // The button is only rendered for a non-blank token, yet this guard keeps the client call
        // from ever receiving one.
        if (string.IsNullOrWhiteSpace(Token))
        {
            _errorMessage = L["Admin.AccessControl.InvitationTokenMissing"];
            return;
        }

        // Set before the await so the render that happens while the request is pending shows the
        // button as loading and disabled.
        _accepting = true;
        _errorMessage = null;
        try
        {
            // The display name travels with the token; CancellationToken.None means leaving the
            // page does not cancel the request.
            await AccessControl.AcceptInvitationAsync(
                Token,
                IdentityService.CurrentUser.DisplayName,
                CancellationToken.None);
            _accepted = true;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or InvalidOperationException or ArgumentException)
        {
            // Only HttpRequestException, InvalidOperationException and ArgumentException are
            // turned into a visible message, shown as the exception's raw text; any other
            // exception propagates out of the handler.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success, on a handled failure and when an exception propagates, so the
            // button is never left stuck in the loading state.
            _accepting = false;
        }
    }

    /// <summary>
    /// Navigates within the app to the admin root; only reachable from the button rendered after a
    /// successful acceptance.
    /// </summary>
    private void GoToAdmin() => Navigation.NavigateTo("/admin");
}
