/*
 * Backs the admin overview page: initialization detects the identity mode through the setup
 * service, makes sure the admin context has loaded its servers, and then loads server and user
 * statistics only for a signed-in user holding the "admin" role. Sign-in changes and
 * current-server changes rerun that role check and either reload the statistics or zero them. The
 * public actions switch the identity mode, sign in the built-in demo admin or start local identity
 * infrastructure. Those that change the identity setup end in a forced full page reload. State
 * changes are followed by NotifyChanged so the view re-renders.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components.Identity.Setup;
using BrinoRex.Blazor.Components.Identity.Setup.Models;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;
using BrinoRex.Identity.Builtin;
using System.Net.Http;

namespace BrinoRex.Admin.Pages.Admin
{
    [SxAgentObject("Admin Overview", Name = "adminOverview", Description = "Live admin overview page object.")]
    [SxAgentRoute("/admin/overview", DisplayName = "Overview")]
    public sealed class AdminOverviewPageModel : SxPageModel
    {
        /// <summary>
        /// A signed-in user with this id is compared ignoring case in IsGuestUser, so the setup and
        /// demo-login prompts treat that session like a signed-out one.
        /// </summary>
        private const string GuestUserId = "guest";
        private readonly ICurrentUser _currentUser;
        private readonly IIdentityService _identityService;
        private readonly IIdentitySetupService _setupService;
        private readonly AdminContextService _context;
        private readonly IAdminProviderFactory _providerFactory;
        private readonly IServerRegistry _serverRegistry;
        private readonly NavigationManager _navigation;
        private readonly HttpClient _http;

        /// <summary>
        /// Starts true, so the view shows loading until InitializeAndLoadAsync either loads the
        /// statistics or skips them for a non-admin.
        /// </summary>
        public bool StatsLoading { get; private set; } = true;
        /// <summary>
        /// Starts true before detection runs. DetectIdentityModeAsync overwrites it from the
        /// resolved mode, and it becomes false when detection throws.
        /// </summary>
        public bool UseDemoMode { get; private set; } = true;

        public AdminOverviewPageModel(
            ICurrentUser currentUser,
            IIdentityService identityService,
            IIdentitySetupService setupService,
            AdminContextService context,
            IAdminProviderFactory providerFactory,
            IServerRegistry serverRegistry,
            NavigationManager navigation,
            HttpClient http)
        {
            _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
            _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
            _setupService = setupService ?? throw new ArgumentNullException(nameof(setupService));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
            _serverRegistry = serverRegistry ?? throw new ArgumentNullException(nameof(serverRegistry));
            _navigation = navigation ?? throw new ArgumentNullException(nameof(navigation));
            _http = http ?? throw new ArgumentNullException(nameof(http));
        }

        [SxAgentState("Number of registered Identity Servers", Name = "server-count", Domain = "admin")]
        public int ServerCount { get; private set; }

        [SxAgentState("Total number of users on the current server", Name = "total-users", Domain = "admin")]
        public int TotalUsers { get; private set; }

        [SxAgentState("Number of enabled (active) users on the current server", Name = "active-users", Domain = "admin")]
        public int ActiveUsers { get; private set; }

        [SxAgentState("The admin console's current identity mode (not configured / Demo / OIDC)", Name = "identity-mode", Domain = "admin")]
        public IdentityMode IdentityMode { get; private set; }

        /// <summary>
        /// Null until detection succeeds, and set back to null after a failed detection.
        /// HasOidcConfigured and HandleDemoModeToggle read the current authority and client id from
        /// it.
        /// </summary>
        public DetectionResult? DetectionResult { get; private set; }

        public bool IsSwitchingMode { get; private set; }

        public bool WizardOpen { get; private set; }

        public bool StartingIdentity { get; private set; }

        /// <summary>
        /// Null unless a start attempt failed. StartLocalIdentityAsync fills it from the HTTP
        /// status and body, or from the exception message.
        /// </summary>
        public string IdentityStartError { get; private set; }

        /// <summary>
        /// True only when detection reported both an authority and a client id, which the OIDC
        /// branch of HandleDemoModeToggle needs to switch without opening the wizard.
        /// </summary>
        public bool HasOidcConfigured =>
            DetectionResult != null &&
            !string.IsNullOrEmpty(DetectionResult.CurrentAuthority) &&
            !string.IsNullOrEmpty(DetectionResult.CurrentClientId);

        public bool IsGuestUser =>
            _currentUser.IsAuthenticated &&
            string.Equals(_currentUser.UserId, GuestUserId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Example: in NotConfigured mode a signed-out user or the guest sees the setup prompt,
        /// while an authenticated non-guest user sees neither prompt.
        /// </summary>
        public bool ShouldShowIdentitySetupPrompt =>
            IdentityMode == IdentityMode.NotConfigured && (!_currentUser.IsAuthenticated || IsGuestUser);

        public bool ShouldShowDemoAdminLoginPrompt =>
            IdentityMode == IdentityMode.Demo && (!_currentUser.IsAuthenticated || IsGuestUser);

        /// <summary>
        /// The handlers are detached through OnDispose, so a disposed page model stops receiving
        /// events. Loading starts without being awaited, so initialization returns at once and the
        /// view follows progress through NotifyChanged.
        /// </summary>
        protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
        {
            _currentUser.Changed += OnUserChanged;
            _context.ContextChanged += OnContextChanged;
            OnDispose(() => _currentUser.Changed -= OnUserChanged);
            OnDispose(() => _context.ContextChanged -= OnContextChanged);

            _ = InitializeAndLoadAsync();
            return ValueTask.CompletedTask;
        }

        private async Task InitializeAndLoadAsync()
        {
            // Detection runs first because the wizard decision further down depends on
            // IdentityMode.
            await DetectIdentityModeAsync();

            try
            {
                if (!_context.IsInitialized)
                {
                    await _context.InitializeAsync();
                }
            }
            catch (Exception ex)
            {
                // Without the saved servers there is no current server; the stats still load.
                Console.WriteLine($"Failed to initialize the admin context: {ex.Message}");
            }

            if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
            {
                await LoadStatsAsync();
            }
            else
            {
                StatsLoading = false;
                // The wizard opens automatically only for a signed-out user with no identity
                // configured. A signed-in guest sees the prompt, but the wizard is not opened.
                if (!_currentUser.IsAuthenticated && IdentityMode == IdentityMode.NotConfigured)
                {
                    WizardOpen = true;
                }
                NotifyChanged();
            }
        }

        private async Task DetectIdentityModeAsync()
        {
            try
            {
                // Any exception from detection falls back to NotConfigured, with no detection
                // result and demo mode off.
                var detection = await _setupService.DetectEnvironmentAsync();
                DetectionResult = detection;
                IdentityMode = ResolveIdentityMode(detection.CurrentMode);
                UseDemoMode = IdentityMode == IdentityMode.Demo;
            }
            catch
            {
                IdentityMode = IdentityMode.NotConfigured;
                DetectionResult = null;
                UseDemoMode = false;
            }
        }

        /// <summary>
        /// With the built-in identity service, an unconfigured environment is treated as Demo.
        /// Every other case returns the detected mode unchanged.
        /// </summary>
        private IdentityMode ResolveIdentityMode(IdentityMode detectedMode)
        {
            if (_identityService is BuiltinIdentityService && detectedMode == IdentityMode.NotConfigured)
            {
                return IdentityMode.Demo;
            }
            return detectedMode;
        }

        private void OnUserChanged()
        {
            // The event handler is synchronous, so the async work is started without being
            // awaited. LoadStatsAsync catches its own load failures.
            _ = HandleUserChangedAsync();
        }

        private async Task HandleUserChangedAsync()
        {
            if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
            {
                await LoadStatsAsync();
            }
            else
            {
                // Non-admins see zeroed counts instead of figures left over from an earlier admin
                // session.
                ServerCount = 0;
                TotalUsers = 0;
                ActiveUsers = 0;
                StatsLoading = false;
                NotifyChanged();
            }
        }

        private void OnContextChanged()
        {
            // Switching the current server invalidates the user counts, so stats are reloaded for
            // the new server, for an admin only, as on a sign-in change.
            _ = HandleUserChangedAsync();
        }

        [SxAgentAction(
            "Refresh the admin overview statistics (server count / user count / active count)",
            Name = "refresh-stats",
            Domain = "admin",
            ReadOnly = true)]
        public async Task LoadStatsAsync()
        {
            // The server count and the user counts load in separate try blocks, so a failure in
            // one zeroes only its own figures. Example: if the registry throws, ServerCount
            // becomes 0 while the user counts still load from the current server.
            StatsLoading = true;
            NotifyChanged();

            try
            {
                var servers = await _serverRegistry.GetAllServersAsync();
                ServerCount = servers.Count;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load server count: {ex.Message}");
                ServerCount = 0;
            }

            try
            {
                // With no current server, for instance after the admin context failed to
                // initialize, both user counts are zero.
                if (_context.CurrentServer != null)
                {
                    var provider = _providerFactory.CreateProvider(_context.CurrentServer);
                    // TotalUsers comes from the provider's TotalCount; ActiveUsers counts every
                    // user, read page by page as the users page reads them.
                    var (users, totalCount) = await AdminUsersPageModel.ReadAllUsersAsync(provider);
                    TotalUsers = totalCount;
                    ActiveUsers = users.Count(u => u.Enabled);
                }
                else
                {
                    TotalUsers = 0;
                    ActiveUsers = 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load user stats: {ex.Message}");
                TotalUsers = 0;
                ActiveUsers = 0;
            }

            StatsLoading = false;
            NotifyChanged();
        }

        public void OpenWizard()
        {
            SetWizardOpen(true);
        }

        public void CloseWizard()
        {
            SetWizardOpen(false);
        }

        public void SetWizardOpen(bool open)
        {
            // Returns without notifying when the state is already as requested, so repeated open
            // or close calls cause no re-render.
            if (WizardOpen == open)
            {
                return;
            }

            WizardOpen = open;
            NotifyChanged();
        }

        public void NavigateToProfile()
        {
            _navigation.NavigateTo("/identity/shared-profile", replace: false, forceLoad: false);
        }

        public void NavigateToSettings()
        {
            _navigation.NavigateTo("/settings", replace: false, forceLoad: false);
        }

        public async Task HandleLogout()
        {
            await _identityService.LogoutAsync(null);
        }

        public void HandleSetupComplete(IdentityConfiguration config)
        {
            // The config argument is not used. Reloading the current URI with forceLoad starts the
            // app again under the newly applied configuration.
            _navigation.NavigateTo(_navigation.Uri, forceLoad: true);
        }

        [SxAgentAction(
            "Switch identity mode: true = Demo/Mock mode, false = OIDC (switches directly if already configured, otherwise opens the setup wizard). The page fully reloads afterward to rebuild the identity provider.",
            Name = "set-demo-mode",
            Domain = "admin",
            Risk = BrinoRexToolRiskLevel.Low)]
        public async Task HandleDemoModeToggle(bool useDemoMode)
        {
            // A second call made while a switch is in progress is ignored. The flag stays set on
            // success because the page then reloads.
            if (IsSwitchingMode)
            {
                return;
            }

            IsSwitchingMode = true;
            // The toggle shows the requested mode immediately, before the configuration is
            // applied.
            UseDemoMode = useDemoMode;
            NotifyChanged();

            try
            {
                if (useDemoMode)
                {
                    // Demo mode applies a mock configuration with no OIDC settings. OIDC mode
                    // reuses the detected authority and client id.
                    await _setupService.ApplyConfigurationAsync(null, new MockConfig());
                }
                else if (HasOidcConfigured)
                {
                    var config = new OidcConfig
                    {
                        Authority = DetectionResult!.CurrentAuthority!,
                        ClientId = DetectionResult.CurrentClientId!
                    };
                    await _setupService.ApplyConfigurationAsync(config, null);
                }
                else
                {
                    // Without detected OIDC settings nothing is applied: the wizard opens, the
                    // toggle returns to demo and switching is allowed again.
                    WizardOpen = true;
                    IsSwitchingMode = false;
                    UseDemoMode = true;
                    NotifyChanged();
                    return;
                }

                _navigation.NavigateTo(_navigation.Uri, forceLoad: true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to switch mode: {ex.Message}");
                // On failure the toggle shows the opposite of the requested mode again, and the
                // guard is cleared so another switch can be attempted.
                UseDemoMode = !useDemoMode;
                IsSwitchingMode = false;
                NotifyChanged();
            }
        }

        public async Task LoginAsDemoAdminAsync()
        {
            // Does nothing unless the identity service is the built-in one. The mode flags are set
            // and the wizard is closed before the sign-in call is awaited.
            if (_identityService is BuiltinIdentityService builtinService)
            {
                IdentityMode = IdentityMode.Demo;
                UseDemoMode = true;
                WizardOpen = false;
                await builtinService.LoginAsAsync(DemoUsers.Admin);
                NotifyChanged();
            }
        }

        [SxAgentAction(
            "Start local identity infrastructure (dev only: spins up a local Keycloak); on success the page fully reloads so the auth guard re-evaluates.",
            Name = "start-local-identity",
            Domain = "admin",
            Risk = BrinoRexToolRiskLevel.Low)]
        public async Task StartLocalIdentityAsync()
        {
            StartingIdentity = true;
            // Clears the error from any previous attempt before this one starts.
            IdentityStartError = null;
            NotifyChanged();

            try
            {
                // Posts with no body to a relative path, so the request depends on the HttpClient
                // base address. On success the page reloads and the method returns; the finally
                // block still runs.
                using var response = await _http.PostAsync("/api/dev/start-identity", null);
                if (response.IsSuccessStatusCode)
                {
                    _navigation.NavigateTo(_navigation.Uri, forceLoad: true);
                    return;
                }

                var error = await response.Content.ReadAsStringAsync();
                // A non-success response is not thrown; its status code and body text become the
                // visible error.
                IdentityStartError = $"Failed to start infrastructure: {response.StatusCode} {error}";
            }
            catch (Exception ex)
            {
                IdentityStartError = $"Error: {ex.Message}";
            }
            finally
            {
                StartingIdentity = false;
                NotifyChanged();
            }
        }
    }
}
