/*
 * Lists and ends the Keycloak user sessions of the server and realm chosen in the admin context,
 * and exposes counts and actions to agents through the attributes. Startup subscribes to user and
 * context changes, initializes the context if needed, and loads only for an authenticated user
 * holding the "admin" role. LoadSessionsAsync is the one load path: it resets everything when no
 * Keycloak server is selected, otherwise it keeps the factory's Keycloak provider and fills the
 * list and counters. Every terminate action needs that stored provider, uses the current realm or
 * "master", and reloads afterwards.
 */
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Services;
using BrinoRex.Core.Identity;
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Admin.Providers;
using BrinoRex.Identity.Admin.Services;

namespace BrinoRex.Admin.Pages.Admin;

[SxAgentObject("Admin Sessions", Name = "adminSessions", Description = "Live admin session management page object.")]
[SxAgentRoute("/admin/sessions", DisplayName = "Sessions")]
public sealed class AdminSessionsPageModel : SxPageModel
{
	private readonly ICurrentUser _currentUser;
	private readonly AdminContextService _context;
	private readonly IAdminProviderFactory _providerFactory;
	private readonly ISxToastService _toastService;
	/// <summary>
	/// Set by LoadSessionsAsync and cleared when no Keycloak server is selected or the user loses
	/// the admin role; while null, the terminate methods do nothing or return false.
	/// </summary>
	private KeycloakAdminProvider? _keycloakProvider;

	/// <summary>
	/// Both flags start true so the page shows loading until the first load ends or is skipped.
	/// </summary>
	public bool Loading { get; private set; } = true;
	public bool StatsLoading { get; private set; } = true;
	public List<UserSessionRepresentation> Sessions { get; private set; } = new();
	public string SearchText { get; private set; } = "";

	public AdminSessionsPageModel(
		ICurrentUser currentUser,
		AdminContextService context,
		IAdminProviderFactory providerFactory,
		ISxToastService toastService)
	{
		_currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
		_context = context ?? throw new ArgumentNullException(nameof(context));
		_providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
		_toastService = toastService ?? throw new ArgumentNullException(nameof(toastService));
	}

	public string? Error { get; private set; }
	[SxAgentState("Total number of active sessions", Name = "total-sessions", Domain = "admin")]
	public int TotalSessions { get; private set; }

	[SxAgentState("Number of unique users with active sessions", Name = "unique-users", Domain = "admin")]
	public int UniqueUsers { get; private set; }

	[SxAgentState("Number of clients with active sessions", Name = "clients-with-sessions", Domain = "admin")]
	public int ClientsWithSessions { get; private set; }
	public bool TerminateDialogOpen { get; private set; }
	public UserSessionRepresentation? TerminatingSession { get; private set; }
	public bool TerminateAllDialogOpen { get; private set; }

	public List<UserSessionRepresentation> FilteredSessions => Sessions
		.AsEnumerable()
		.Where(s => string.IsNullOrWhiteSpace(SearchText) ||
			(s.Username?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false) ||
			(s.IpAddress?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false))
		.ToList();

	protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
	{
		_currentUser.Changed += OnUserChanged;
		_context.ContextChanged += OnContextChanged;
		// Unsubscribing on dispose stops the shared services from calling back into a disposed
		// model.
		OnDispose(() => _currentUser.Changed -= OnUserChanged);
		OnDispose(() => _context.ContextChanged -= OnContextChanged);

		// Initialize context if needed, then load data
		_ = InitializeAndLoadAsync();
		return ValueTask.CompletedTask;
	}

	private async Task InitializeAndLoadAsync()
	{
		// Ensure context is initialized before checking if user is admin
		try
		{
			if (!_context.IsInitialized)
				await _context.InitializeAsync();
		}
		catch (Exception ex)
		{
			// Without the saved servers nothing can load; the failure is shown and loading ends.
			Error = ex.Message;
			Loading = false;
			StatsLoading = false;
			NotifyChanged();
			return;
		}
		
		// The role test is an exact "admin" entry in Roles; anyone else only gets the loading
		// flags cleared.
		if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
			await LoadSessionsAsync();
		else
		{
			Loading = false;
			StatsLoading = false;
			NotifyChanged();
		}
	}

	private void OnUserChanged()
	{
		// The event handler returns void, so the async work is started and not awaited.
		_ = HandleUserChangedAsync();
	}

	private async Task HandleUserChangedAsync()
	{
		if (_currentUser.IsAuthenticated && _currentUser.Roles.Contains("admin"))
			await LoadSessionsAsync();
		else
		{
			// The counters and the terminate actions go with the list.
			Sessions = new();
			TotalSessions = 0;
			UniqueUsers = 0;
			ClientsWithSessions = 0;
			_keycloakProvider = null;
			Loading = false;
			StatsLoading = false;
			NotifyChanged();
		}
	}

	private void OnContextChanged()
	{
		// Reloads against whatever server and realm the context now holds.
		_ = LoadSessionsAsync();
	}

	public async Task LoadSessionsAsync()
	{
		// Missing or non-Keycloak servers end here with an empty page and no error.
		if (_context.CurrentServer is null || _context.CurrentServer.Type != ServerType.Keycloak)
		{
			// The earlier server's provider and error go too, so no action reaches its sessions.
			_keycloakProvider = null;
			Error = null;
			Sessions = new();
			TotalSessions = 0;
			UniqueUsers = 0;
			ClientsWithSessions = 0;
			Loading = false;
			StatsLoading = false;
			NotifyChanged();
			return;
		}

		Loading = true;
		StatsLoading = true;
		Error = null;
		// Notifying before the awaits lets the view show its loading state during the requests.
		NotifyChanged();

		try
		{
			var provider = _providerFactory.CreateProvider(_context.CurrentServer);
			
			// Sessions view only supports Keycloak
			if (provider is KeycloakAdminProvider keycloakProvider)
			{
				_keycloakProvider = keycloakProvider;
				// With no realm chosen, requests go to "master".
				var realm = _context.CurrentRealm ?? "master";
				
				// Load sessions
				Sessions = await keycloakProvider.GetAllSessionsAsync(realm);
				TotalSessions = Sessions.Count;
				// Counts distinct UserId values, so sessions for users A, A and B give
				// TotalSessions 3 and UniqueUsers 2.
				UniqueUsers = Sessions.Select(s => s.UserId).Distinct().Count();
				// This count comes from a separate request, not from the loaded list.
				ClientsWithSessions = await keycloakProvider.GetActiveClientSessionCountAsync(realm);
			}
		}
		catch (Exception ex)
		{
			// The provider stored earlier in the try stays set, so terminate actions can still be
			// tried after a failed load.
			Error = ex.Message;
			Sessions = new();
			TotalSessions = 0;
			UniqueUsers = 0;
			ClientsWithSessions = 0;
		}
		finally
		{
			// Runs on success and failure alike, so the loading flags never stay on.
			Loading = false;
			StatsLoading = false;
			NotifyChanged();
		}
	}

	[SxAgentAction("Refresh the active session list and statistics", Name = "refresh-sessions", Domain = "admin", ReadOnly = true)]
	public Task RefreshSessions() => LoadSessionsAsync();

	[SxAgentAction("List the current active sessions (id + username + IP)", Name = "list-sessions", Domain = "admin", ReadOnly = true)]
	public async Task<IReadOnlyList<SessionSummary>> ListSessionsAsync()
	{
		// Loads only while the first load looks unfinished with nothing listed; otherwise the
		// current list is returned as is.
		if (Loading && Sessions.Count == 0)
			await LoadSessionsAsync();

		// Null fields become empty strings in the summaries.
		return Sessions.Select(s => new SessionSummary(s.Id ?? "", s.Username ?? "", s.IpAddress ?? "", s.UserId ?? "")).ToList();
	}

	public void SetSearchText(string value)
	{
		var next = value ?? "";
		// A null value counts as "", and an unchanged value skips the change notification.
		if (string.Equals(SearchText, next, StringComparison.Ordinal))
			return;

		SearchText = next;
		NotifyChanged();
	}

	public void ConfirmTerminate(UserSessionRepresentation session)
	{
		// The dialog only records the target; TerminateSession acts on it once confirmed.
		TerminatingSession = session;
		TerminateDialogOpen = true;
		NotifyChanged();
	}

	public void SetTerminateDialogOpen(bool open)
	{
		// Setting the same state again triggers no notification.
		if (TerminateDialogOpen == open)
			return;

		TerminateDialogOpen = open;
		NotifyChanged();
	}

	public void SetTerminateAllDialogOpen(bool open)
	{
		if (TerminateAllDialogOpen == open)
			return;

		TerminateAllDialogOpen = open;
		NotifyChanged();
	}

	public async Task TerminateSession()
	{
		// With no provider or no chosen session, nothing happens and no toast is shown.
		if (_keycloakProvider is null || TerminatingSession is null) return;

		try
		{
			var realm = _context.CurrentRealm ?? "master";
			await _keycloakProvider.RemoveSessionAsync(TerminatingSession.Id, realm);
			_toastService.Notify($"Session for '{TerminatingSession.Username}' terminated.", "Success", ToastAppearance.Success, duration: 3000);
			// Cleared only after success; on failure the dialog and chosen session stay so the
			// user can retry.
			TerminateDialogOpen = false;
			TerminatingSession = null;
			await LoadSessionsAsync();
		}
		catch (Exception ex)
		{
			_toastService.Notify($"Failed to terminate session: {ex.Message}", "Error", ToastAppearance.Error, duration: 3000);
		}
	}

	[SxAgentAction("Terminate a single user session by session id (destructive)", Name = "terminate-session", Domain = "admin", Risk = BrinoRexToolRiskLevel.Destructive)]
	public async Task<bool> TerminateSessionByIdAsync(string sessionId)
	{
		if (string.IsNullOrWhiteSpace(sessionId)) return false;
		// Agents may call this before the page has loaded, so one load is tried to obtain the
		// provider.
		if (_keycloakProvider is null)
			await LoadSessionsAsync();
		if (_keycloakProvider is null) return false;

		try
		{
			var realm = _context.CurrentRealm ?? "master";
			await _keycloakProvider.RemoveSessionAsync(sessionId, realm);
			_toastService.Notify($"Session '{sessionId}' terminated.", "Success", ToastAppearance.Success, duration: 3000);
			// LoadSessionsAsync catches its own errors, so a failed refresh still returns true
			// after the removal.
			await LoadSessionsAsync();
			return true;
		}
		catch (Exception ex)
		{
			_toastService.Notify($"Failed to terminate session: {ex.Message}", "Error", ToastAppearance.Error, duration: 3000);
			return false;
		}
	}

	[SxAgentAction("Terminate all active sessions for all users (destructive, forces everyone to log out)", Name = "terminate-all-sessions", Domain = "admin", Risk = BrinoRexToolRiskLevel.Destructive)]
	public async Task TerminateAllSessions()
	{
		if (_keycloakProvider is null) return;

		try
		{
			var realm = _context.CurrentRealm ?? "master";
			// Ends every session in the realm, not just the listed or filtered ones.
			await _keycloakProvider.LogoutAllUsersAsync(realm);
			_toastService.Notify("All sessions terminated.", "Success", ToastAppearance.Success, duration: 3000);
			// On failure the confirmation dialog stays open.
			TerminateAllDialogOpen = false;
			await LoadSessionsAsync();
		}
		catch (Exception ex)
		{
			_toastService.Notify($"Failed to terminate all sessions: {ex.Message}", "Error", ToastAppearance.Error, duration: 3000);
		}
	}

	/// <summary>
	/// Flat result for the list-sessions action, with null fields already replaced by empty
	/// strings.
	/// </summary>
	public sealed record SessionSummary(string Id, string Username, string IpAddress, string UserId);
}
