// Stand-in for the host backend's console access-control API (api/access-control/*): people,
// groups, memberships, roles with permissions, role bindings, invitations, app access rules and
// audit events held in memory. Effective permissions of a person are the permissions of the roles
// bound to them directly or through their groups; a Deny binding wins over an Allow. Writes need
// Approve on admin.access-control and each adds an audit event.
using System.Security.Cryptography;
using BrinoRex.AccessControl;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.StandIn;

public sealed class AccessControlState
{
    private const string ManageFeature = "admin.access-control";
    private readonly object _gate = new();
    private readonly List<ConsoleUser> _users = [];
    private readonly List<AccessGroup> _groups = [];
    private readonly List<GroupMembership> _memberships = [];
    private readonly List<AccessRoleDefinition> _roles = [];
    private readonly List<AccessPermissionGrant> _permissions = [];
    private readonly List<RoleBinding> _bindings = [];
    private readonly List<(AccessInvitation Invitation, string Token)> _invitations = [];
    private readonly List<AccessAuditEvent> _audit = [];
    private readonly List<AccessFeatureDescriptor> _features = [];
    private readonly List<ConfigureAppAccessRequest> _appAccess = [];
    private readonly HashSet<string> _lockedOut = ["p-erin"];
    private readonly HashSet<string> _setupAdministrators = [DemoUsers.Admin.UserId];
    private readonly HashSet<string> _systemAdministrators = [DemoUsers.Admin.UserId];
    private readonly List<AccessOrgGroup> _orgGroups = [];
    private readonly Dictionary<string, List<string>> _dataScopes = [];
    private AccessClientApplication _clientApplication = new("brinorex-admin", "BrinoRex Admin",
    [
        new("web", "Web", null, true, "http://127.0.0.1:5080", "http://127.0.0.1:5080/authentication/login-callback", true, false),
        new("desktop", "Desktop", null, false, "", "http://127.0.0.1:8400/callback", true, false),
        new("api", "Api", null, true, "", "", false, true)
    ]);

    public AccessControlState()
    {
        foreach (var user in DemoUsers.GetAll())
        {
            _users.Add(new ConsoleUser(user.UserId, user.Email, user.DisplayName, AccessControlUserStatus.Active, "en-US", "UTC"));
        }

        _users.Add(new ConsoleUser("p-erin", "erin@example.com", "Erin Park", AccessControlUserStatus.Active, "en-US", "UTC"));
        Feature("admin.access-control", "Access control", "admin", AccessRiskLevel.High, AccessAction.Read, AccessAction.Approve, AccessAction.Manage);
        Feature("admin.servers", "Servers", "admin", AccessRiskLevel.Medium, AccessAction.Read, AccessAction.Write);
        Feature("admin.plugins", "Plugins", "admin", AccessRiskLevel.High, AccessAction.Read, AccessAction.Manage);
        Feature("workdesk", "Workdesk", "workdesk", AccessRiskLevel.Low, AccessAction.Read, AccessAction.Write);
        Feature("workdesk.tickets", "Tickets", "workdesk", AccessRiskLevel.Medium, AccessAction.Read, AccessAction.Write, AccessAction.Approve);
        _roles.Add(new AccessRoleDefinition("console.admin", "Console administrator", "Global", true, "Manages the console and its access."));
        _roles.Add(new AccessRoleDefinition("console.viewer", "Console viewer", "Global", true, "Reads the console."));
        _roles.Add(new AccessRoleDefinition("workdesk.agent", "Workdesk agent", "App", false, "Works tickets in Workdesk."));
        Grant("console.admin", "admin", AccessAction.Manage, true);
        Grant("console.viewer", "admin.access-control", AccessAction.Read, true);
        Grant("console.viewer", "admin.servers", AccessAction.Read, true);
        Grant("workdesk.agent", "workdesk", AccessAction.Write, false);
        _groups.Add(new AccessGroup("g-support", "Support", "Local"));
        _memberships.Add(new GroupMembership("g-support", DemoUsers.Alice.UserId));
        Bind(AccessControlPrincipalType.User, DemoUsers.Admin.UserId, "console.admin", AccessControlScopeType.Global, null, AccessBindingEffect.Allow);
        Bind(AccessControlPrincipalType.User, DemoUsers.Bob.UserId, "console.viewer", AccessControlScopeType.Global, null, AccessBindingEffect.Allow);
        Bind(AccessControlPrincipalType.Group, "g-support", "workdesk.agent", AccessControlScopeType.App, "workdesk", AccessBindingEffect.Allow);
        _orgGroups.Add(new AccessOrgGroup("og-org", "organisation", null, "Organisation", "ORG", null, []));
        _orgGroups.Add(new AccessOrgGroup("og-sales", "organisation", "og-org", "Sales", "SAL", "Sells the products.", [DemoUsers.Bob.UserId]));
        _orgGroups.Add(new AccessOrgGroup("og-support", "organisation", "og-org", "Support", "SUP", "Answers the customers.", [DemoUsers.Alice.UserId]));
        _orgGroups.Add(new AccessOrgGroup("og-regions", "regions", null, "Regions", "REG", null, []));
        _orgGroups.Add(new AccessOrgGroup("og-europe", "regions", "og-regions", "Europe", "EU", null, []));
        var now = DateTimeOffset.UtcNow;
        _invitations.Add((new AccessInvitation("inv-dana", "dana@example.com", AccessInvitationStatus.Pending, now.AddDays(5),
            [new InvitationRoleGrant("console.viewer", AccessControlScopeType.Global, null)], now.AddDays(-2)), "seed-dana"));
        _invitations.Add((new AccessInvitation("inv-finn", "finn@example.com", AccessInvitationStatus.Expired, now.AddDays(-1),
            [new InvitationRoleGrant("workdesk.agent", AccessControlScopeType.App, "workdesk")], now.AddDays(-8)), "seed-finn"));
    }

    private void Feature(string key, string name, string domain, AccessRiskLevel risk, params AccessAction[] actions)
        => _features.Add(new AccessFeatureDescriptor(key, name, domain, key.Contains('.') ? key[..key.LastIndexOf('.')] : null, risk,
            [.. actions.Select(action => new AccessFeatureAction(action, action >= AccessAction.Approve ? AccessRiskLevel.High : risk))], "key"));

    private void Grant(string role, string feature, AccessAction action, bool system)
        => _permissions.Add(new AccessPermissionGrant(role, feature, action, AccessControlScopeType.Global, null, system));

    private RoleBinding Bind(AccessControlPrincipalType type, string principal, string role, AccessControlScopeType scope, string? key, AccessBindingEffect effect)
    {
        var binding = new RoleBinding(NewId("rb"), type, principal, role, scope, key, effect);
        _bindings.Add(binding);
        return binding;
    }

    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}"[..(prefix.Length + 13)];

    private static bool FeatureCovers(string granted, string required)
    {
        var g = AccessFeatureCatalog.NormalizeFeatureKey(granted);
        var r = AccessFeatureCatalog.NormalizeFeatureKey(required);
        return g == r || r.StartsWith(g + ".", StringComparison.Ordinal);
    }

    private static bool ActionCovers(AccessAction granted, AccessAction required) => granted switch
    {
        AccessAction.Manage => true,
        AccessAction.Approve => required is AccessAction.Approve or AccessAction.Run or AccessAction.Write or AccessAction.Read or AccessAction.Evaluate,
        AccessAction.Write => required is AccessAction.Write or AccessAction.Read or AccessAction.Evaluate,
        AccessAction.Read => required is AccessAction.Read or AccessAction.Evaluate,
        AccessAction.Evaluate => required is AccessAction.Evaluate,
        AccessAction.Run => required is AccessAction.Run,
        _ => false
    };

    /// <summary>The bindings that reach a person: their own and those of their groups.</summary>
    private IEnumerable<RoleBinding> BindingsOf(string userId)
    {
        var groups = _memberships.Where(m => m.UserId == userId).Select(m => m.GroupId).ToHashSet();
        return _bindings.Where(b => b.PrincipalType == AccessControlPrincipalType.User ? b.PrincipalId == userId : groups.Contains(b.PrincipalId));
    }

    public IReadOnlyList<EffectivePermission> EffectivePermissionsOf(string userId)
        => [.. BindingsOf(userId)
            .SelectMany(binding => _permissions.Where(p => p.RoleKey == binding.RoleKey).Select(p => new EffectivePermission(p.FeatureKey, p.Action, binding.Effect)))
            .Distinct()];

    /// <summary>True for a console person whose status is Active.</summary>
    public bool IsActivePerson(string userId)
    {
        lock (_gate) return _users.Any(u => u.Id == userId && u.Status == AccessControlUserStatus.Active);
    }

    private bool CanManage(string userId)
    {
        var permissions = EffectivePermissionsOf(userId);
        bool Covers(EffectivePermission p) => FeatureCovers(p.FeatureKey, ManageFeature) && ActionCovers(p.Action, AccessAction.Approve);
        return permissions.Any(p => p.Effect == AccessBindingEffect.Allow && Covers(p)) && !permissions.Any(p => p.Effect == AccessBindingEffect.Deny && Covers(p));
    }

    private static bool ScopeApplies(RoleBinding binding, AccessPermissionRequest request) => binding.ScopeType switch
    {
        AccessControlScopeType.Global => true,
        AccessControlScopeType.App => string.Equals(binding.ScopeKey, request.AppKey, StringComparison.OrdinalIgnoreCase),
        AccessControlScopeType.Tenant => string.Equals(binding.ScopeKey, request.TenantKey, StringComparison.OrdinalIgnoreCase),
        _ => string.Equals(binding.ScopeKey, request.Resource?.ResourceId, StringComparison.OrdinalIgnoreCase)
    };

    /// <summary>Deny over Allow, with the bindings that decided it as evidence; app access rules bridge in last.</summary>
    public AccessDecision Simulate(AccessPermissionRequest request)
    {
        var groups = _memberships.Where(m => m.UserId == request.UserId).Select(m => m.GroupId).ToHashSet();
        var evidence = BindingsOf(request.UserId)
            .Where(binding => ScopeApplies(binding, request))
            .Where(binding => _permissions.Any(p => p.RoleKey == binding.RoleKey && FeatureCovers(p.FeatureKey, request.FeatureKey) && ActionCovers(p.Action, request.Action)))
            .Select(binding => new AccessDecisionEvidence(
                (binding.PrincipalType, binding.Effect) switch
                {
                    (AccessControlPrincipalType.User, AccessBindingEffect.Allow) => AccessDecisionEvidenceKind.DirectRoleBinding,
                    (AccessControlPrincipalType.User, _) => AccessDecisionEvidenceKind.DirectDenyRoleBinding,
                    (_, AccessBindingEffect.Allow) => AccessDecisionEvidenceKind.GroupRoleBinding,
                    _ => AccessDecisionEvidenceKind.GroupDenyRoleBinding
                },
                $"{binding.Effect} {binding.RoleKey} for {binding.PrincipalType} {binding.PrincipalId} at {binding.ScopeType}{(binding.ScopeKey is null ? "" : ":" + binding.ScopeKey)}",
                binding.RoleKey, binding.PrincipalType, binding.PrincipalId, binding.ScopeType, binding.ScopeKey))
            .ToList();
        var denied = evidence.FirstOrDefault(e => e.Kind is AccessDecisionEvidenceKind.DirectDenyRoleBinding or AccessDecisionEvidenceKind.GroupDenyRoleBinding);
        if (denied is not null)
        {
            return new AccessDecision(false, $"Denied by role {denied.RoleKey}.", evidence);
        }

        if (evidence.Count == 0)
        {
            return new AccessDecision(false, $"No role grants {request.Action} on {request.FeatureKey}.", evidence);
        }

        var appKey = request.AppKey ?? (request.Resource?.ResourceType == "App" ? request.Resource.ResourceId : null);
        var rule = _appAccess.FirstOrDefault(r => string.Equals(r.ResourceType, "App", StringComparison.OrdinalIgnoreCase) && string.Equals(r.ResourceId, appKey, StringComparison.OrdinalIgnoreCase));
        if (rule is not null)
        {
            var allowed = EffectivePermissionsOf(request.UserId).Where(p => p.Effect == AccessBindingEffect.Allow).ToList();
            var missing = rule.RequiredFeatureKeys.Where(key => !allowed.Any(p => FeatureCovers(p.FeatureKey, key))).ToList();
            var reason = !rule.IsAllowed ? $"App {rule.ResourceId} is closed." : missing.Count > 0 ? $"App {rule.ResourceId} also requires {string.Join(", ", missing)}." : null;
            evidence.Add(new AccessDecisionEvidence(AccessDecisionEvidenceKind.ResourceBridge, $"App access rule for {rule.ResourceId}", "", AccessControlPrincipalType.User, request.UserId, AccessControlScopeType.App, rule.ResourceId));
            if (reason is not null)
            {
                return new AccessDecision(false, reason, evidence);
            }
        }

        return new AccessDecision(true, null, evidence);
    }

    private void Audit(AccessAuditEventKind kind, string summary)
        => _audit.Insert(0, new AccessAuditEvent(NewId("ae"), kind, summary, DateTimeOffset.UtcNow));

    private static IResult Invalid(string message) => Results.BadRequest(new { error = message });

    public void Map(RouteGroupBuilder api)
    {
        // Reads: any signed-in caller. Writes: a caller who may manage access control.
        api.AddEndpointFilter(async (context, next) =>
        {
            var caller = DevToken.ReadCaller(context.HttpContext.Request);
            if (caller is null) return Results.Unauthorized();
            var isRead = HttpMethods.IsGet(context.HttpContext.Request.Method) || context.HttpContext.Request.Path.Value!.EndsWith("/invitations/accept", StringComparison.Ordinal)
                || context.HttpContext.Request.Path.Value.EndsWith("/decisions/simulate", StringComparison.Ordinal);
            lock (_gate)
            {
                if (!isRead && !CanManage(caller.UserId)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            context.HttpContext.Items["caller"] = caller;
            return await next(context);
        });

        api.MapGet("/users", () => Read(() => _users.ToList()));
        api.MapGet("/groups", () => Read(() => _groups.ToList()));
        api.MapGet("/group-memberships", () => Read(() => _memberships.ToList()));
        api.MapGet("/roles", () => Read(() => _roles.ToList()));
        api.MapGet("/role-bindings", () => Read(() => _bindings.ToList()));
        api.MapGet("/invitations", () => Read(() => _invitations.Select(i => Present(i.Invitation)).ToList()));
        api.MapGet("/audit-events", () => Read(() => _audit.ToList()));
        api.MapGet("/features", () => Read(() => _features.ToList()));
        api.MapGet("/role-permissions", () => Read(() => _permissions.ToList()));
        api.MapGet("/me/effective-permissions", (HttpContext http) => Read(() => EffectivePermissionsOf(Caller(http).UserId)));

        api.MapPost("/users", (RegisterLocalUserRequest request) => Write(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Email) || !request.Email.Contains('@')) return Invalid("An email is required.");
            if (_users.Any(u => string.Equals(u.Email, request.Email.Trim(), StringComparison.OrdinalIgnoreCase))) return Invalid($"{request.Email} is already registered.");
            var user = new ConsoleUser(NewId("p"), request.Email.Trim(), string.IsNullOrWhiteSpace(request.DisplayName) ? request.Email.Trim() : request.DisplayName.Trim(),
                request.Status, request.PreferredCulture, request.TimeZoneId);
            _users.Add(user);
            foreach (var role in request.Roles)
            {
                Bind(AccessControlPrincipalType.User, user.Id, role.RoleKey, role.ScopeType, role.ScopeKey, AccessBindingEffect.Allow);
            }

            Audit(AccessAuditEventKind.UserChanged, $"Registered {user.Email}.");
            return Results.Ok(user);
        }));
        api.MapPatch("/users/{id}", (string id, UpdateUserRequest request) => Write(() =>
        {
            var index = _users.FindIndex(u => u.Id == id);
            if (index < 0) return Results.NotFound();
            _users[index] = _users[index] with { DisplayName = request.DisplayName, Status = request.Status, PreferredCulture = request.PreferredCulture, TimeZoneId = request.TimeZoneId };
            Audit(AccessAuditEventKind.UserChanged, $"Updated {_users[index].Email} ({request.Status}).");
            return Results.Ok(_users[index]);
        }));
        api.MapDelete("/users/{id}", (string id) => Write(() =>
        {
            if (_users.RemoveAll(u => u.Id == id) == 0) return Results.NotFound();
            _memberships.RemoveAll(m => m.UserId == id);
            _bindings.RemoveAll(b => b.PrincipalType == AccessControlPrincipalType.User && b.PrincipalId == id);
            Audit(AccessAuditEventKind.UserChanged, $"Deleted person {id}.");
            return Results.NoContent();
        }));

        api.MapPost("/groups", (CreateGroupRequest request) => Write(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Name)) return Invalid("A group name is required.");
            var group = new AccessGroup(NewId("g"), request.Name.Trim(), request.Kind, request.ExternalSourceId, request.ExternalGroupKey);
            _groups.Add(group);
            Audit(AccessAuditEventKind.GroupChanged, $"Created group {group.Name}.");
            return Results.Ok(group);
        }));
        api.MapPut("/groups/{id}", (string id, UpdateGroupRequest request) => Write(() =>
        {
            var index = _groups.FindIndex(g => g.Id == id);
            if (index < 0) return Results.NotFound();
            _groups[index] = new AccessGroup(id, request.Name, request.Kind, request.ExternalSourceId, request.ExternalGroupKey);
            Audit(AccessAuditEventKind.GroupChanged, $"Updated group {request.Name}.");
            return Results.Ok(_groups[index]);
        }));
        api.MapDelete("/groups/{id}", (string id) => Write(() =>
        {
            if (_groups.RemoveAll(g => g.Id == id) == 0) return Results.NotFound();
            _memberships.RemoveAll(m => m.GroupId == id);
            _bindings.RemoveAll(b => b.PrincipalType == AccessControlPrincipalType.Group && b.PrincipalId == id);
            Audit(AccessAuditEventKind.GroupChanged, $"Deleted group {id}.");
            return Results.NoContent();
        }));
        api.MapPost("/groups/{groupId}/members/{userId}", (string groupId, string userId) => Write(() =>
        {
            if (_groups.All(g => g.Id != groupId) || _users.All(u => u.Id != userId)) return Results.NotFound();
            if (!_memberships.Contains(new GroupMembership(groupId, userId))) _memberships.Add(new GroupMembership(groupId, userId));
            Audit(AccessAuditEventKind.GroupChanged, $"Added {userId} to {groupId}.");
            return Results.NoContent();
        }));
        api.MapDelete("/groups/{groupId}/members/{userId}", (string groupId, string userId) => Write(() =>
        {
            if (!_memberships.Remove(new GroupMembership(groupId, userId))) return Results.NotFound();
            Audit(AccessAuditEventKind.GroupChanged, $"Removed {userId} from {groupId}.");
            return Results.NoContent();
        }));

        api.MapPost("/roles", (UpsertRoleDefinitionRequest request) => Write(() =>
        {
            if (string.IsNullOrWhiteSpace(request.RoleKey)) return Invalid("A role key is required.");
            var existing = _roles.FindIndex(r => r.RoleKey == request.RoleKey.Trim());
            if (existing >= 0 && _roles[existing].IsSystem) return Invalid("System roles cannot be changed.");
            var role = new AccessRoleDefinition(request.RoleKey.Trim(), string.IsNullOrWhiteSpace(request.DisplayName) ? request.RoleKey.Trim() : request.DisplayName, request.Scope, false, request.Description);
            if (existing >= 0) _roles[existing] = role; else _roles.Add(role);
            Audit(AccessAuditEventKind.RoleChanged, $"Saved role {role.RoleKey}.");
            return Results.Ok(role);
        }));
        api.MapPut("/roles/{roleKey}/permissions", (string roleKey, ReplaceRolePermissionsRequest request) => Write(() =>
        {
            var role = _roles.FirstOrDefault(r => r.RoleKey == roleKey);
            if (role is null) return Results.NotFound();
            if (role.IsSystem) return Invalid("System role permissions cannot be changed.");
            if (request.RoleKey != roleKey) return Invalid("The role key does not match the path.");
            _permissions.RemoveAll(p => p.RoleKey == roleKey);
            _permissions.AddRange(request.Permissions.Select(p => p with { RoleKey = roleKey, IsSystem = false }));
            Audit(AccessAuditEventKind.RoleChanged, $"Replaced the permissions of {roleKey} ({request.Permissions.Count}).");
            return Results.Ok(_permissions.Where(p => p.RoleKey == roleKey).ToList());
        }));
        api.MapDelete("/roles/{roleKey}", (string roleKey) => Write(() =>
        {
            var role = _roles.FirstOrDefault(r => r.RoleKey == roleKey);
            if (role is null) return Results.NotFound();
            if (role.IsSystem) return Invalid("System roles cannot be deleted.");
            _roles.Remove(role);
            _permissions.RemoveAll(p => p.RoleKey == roleKey);
            _bindings.RemoveAll(b => b.RoleKey == roleKey);
            Audit(AccessAuditEventKind.RoleChanged, $"Deleted role {roleKey}.");
            return Results.NoContent();
        }));

        api.MapPost("/role-bindings", (GrantRoleRequest request) => Write(() =>
        {
            if (_roles.All(r => r.RoleKey != request.RoleKey)) return Invalid($"Unknown role {request.RoleKey}.");
            var known = request.PrincipalType == AccessControlPrincipalType.User ? _users.Any(u => u.Id == request.PrincipalId) : _groups.Any(g => g.Id == request.PrincipalId);
            if (!known) return Invalid($"Unknown {request.PrincipalType} {request.PrincipalId}.");
            if (request.ScopeType != AccessControlScopeType.Global && string.IsNullOrWhiteSpace(request.ScopeKey)) return Invalid("A scope key is required for a scoped binding.");
            var binding = Bind(request.PrincipalType, request.PrincipalId, request.RoleKey, request.ScopeType, request.ScopeKey, request.Effect);
            Audit(request.Effect == AccessBindingEffect.Deny ? AccessAuditEventKind.RoleDenied : AccessAuditEventKind.RoleGranted,
                $"{request.Effect} {request.RoleKey} for {request.PrincipalType} {request.PrincipalId}.");
            return Results.Ok(binding);
        }));
        api.MapDelete("/role-bindings/{id}", (string id) => Write(() =>
        {
            if (_bindings.RemoveAll(b => b.Id == id) == 0) return Results.NotFound();
            Audit(AccessAuditEventKind.Revoked, $"Revoked binding {id}.");
            return Results.NoContent();
        }));

        api.MapPost("/invitations", (CreateInvitationRequest request) => Write(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Email) || !request.Email.Contains('@')) return Invalid("An email is required.");
            var invitation = new AccessInvitation(NewId("inv"), request.Email.Trim(), AccessInvitationStatus.Pending, request.ExpiresAt ?? DateTimeOffset.UtcNow.AddDays(7), request.Roles, DateTimeOffset.UtcNow);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _invitations.Add((invitation, token));
            Audit(AccessAuditEventKind.InvitationChanged, $"Invited {invitation.Email}.");
            return Results.Ok(new CreateInvitationResult(invitation, token));
        }));
        api.MapPost("/invitations/{id}/revoke", (string id) => Write(() =>
        {
            var index = _invitations.FindIndex(i => i.Invitation.Id == id);
            if (index < 0) return Results.NotFound();
            if (_invitations[index].Invitation.Status != AccessInvitationStatus.Pending) return Invalid("Only a pending invitation can be revoked.");
            _invitations[index] = (_invitations[index].Invitation with { Status = AccessInvitationStatus.Revoked }, _invitations[index].Token);
            Audit(AccessAuditEventKind.InvitationChanged, $"Revoked the invitation of {_invitations[index].Invitation.Email}.");
            return Results.Ok(_invitations[index].Invitation);
        }));
        api.MapPost("/invitations/accept", (HttpContext http, AcceptTokenRequest request) => Write(() =>
        {
            var index = _invitations.FindIndex(i => i.Token == request.Token);
            if (index < 0) return Invalid("The invitation link is not valid.");
            var (invitation, token) = _invitations[index];
            if (invitation.Status != AccessInvitationStatus.Pending || invitation.ExpiresAt < DateTimeOffset.UtcNow) return Invalid($"The invitation is {invitation.Status.ToString().ToLowerInvariant()}.");
            var caller = Caller(http);
            var user = _users.FirstOrDefault(u => u.Id == caller.UserId);
            if (user is null)
            {
                user = new ConsoleUser(caller.UserId, invitation.Email, request.DisplayName ?? caller.DisplayName, AccessControlUserStatus.Active, "en-US", "UTC");
                _users.Add(user);
            }

            foreach (var role in invitation.Roles.Where(role => !_bindings.Any(b => b.PrincipalType == AccessControlPrincipalType.User && b.PrincipalId == user.Id
                && b.RoleKey == role.RoleKey && b.ScopeType == role.ScopeType && b.ScopeKey == role.ScopeKey && b.Effect == AccessBindingEffect.Allow)))
            {
                Bind(AccessControlPrincipalType.User, user.Id, role.RoleKey, role.ScopeType, role.ScopeKey, AccessBindingEffect.Allow);
            }

            _invitations[index] = (invitation with { Status = AccessInvitationStatus.Accepted, UseCount = invitation.UseCount + 1 }, token);
            Audit(AccessAuditEventKind.InvitationChanged, $"{user.DisplayName} accepted the invitation of {invitation.Email}.");
            return Results.Ok(new AcceptInvitationResult(user, _invitations[index].Invitation));
        }));
        api.MapPost("/app-access", (ConfigureAppAccessRequest request) => Write(() =>
        {
            if (string.IsNullOrWhiteSpace(request.ResourceType) || string.IsNullOrWhiteSpace(request.ResourceId)) return Invalid("A resource type and id are required.");
            _appAccess.RemoveAll(r => r.ResourceType == request.ResourceType && r.ResourceId == request.ResourceId);
            _appAccess.Add(request);
            Audit(AccessAuditEventKind.RoleChanged, $"App access for {request.ResourceType} {request.ResourceId}: {(request.IsAllowed ? "open" : "closed")}.");
            return Results.Ok(request);
        }));
        api.MapPost("/decisions/simulate", (AccessPermissionRequest request) => Read(() => Simulate(request)));
        MapAdministration(api);
    }

    /// <summary>An invitation as the lists show it: past its date it is Expired, and what may still be done with it.</summary>
    private static AccessInvitation Present(AccessInvitation invitation)
    {
        var status = invitation.Status == AccessInvitationStatus.Pending && invitation.ExpiresAt < DateTimeOffset.UtcNow ? AccessInvitationStatus.Expired : invitation.Status;
        return invitation with
        {
            Status = status,
            RemainingUses = Math.Max(0, invitation.MaxUses - invitation.UseCount),
            IsResendable = status is AccessInvitationStatus.Pending or AccessInvitationStatus.Expired,
            HasActionLink = status == AccessInvitationStatus.Pending
        };
    }

    private static AccessControlPage<T> Page<T>(IEnumerable<T> matches, int page, int pageSize)
    {
        var all = matches.ToList();
        return new AccessControlPage<T>([.. all.Skip(Math.Max(0, page) * Math.Max(1, pageSize)).Take(Math.Max(1, pageSize))], all.Count);
    }

    private static bool Contains(string? text, string search) => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;

    private IReadOnlyList<string> DirectRoles(string userId, AccessBindingEffect effect)
        => [.. _bindings.Where(b => b.PrincipalType == AccessControlPrincipalType.User && b.PrincipalId == userId && b.ScopeType == AccessControlScopeType.Global && b.Effect == effect)
            .Select(b => b.RoleKey).Distinct()];

    private AccessControlUserSummary Summary(ConsoleUser user, string callerId)
        => new(user.Id, user.Email, user.DisplayName,
            [.. DirectRoles(user.Id, AccessBindingEffect.Allow), .. _systemAdministrators.Contains(user.Id) ? ["SystemAdmin"] : Array.Empty<string>()],
            DirectRoles(user.Id, AccessBindingEffect.Deny), user.Id == callerId, CanManage(user.Id), _lockedOut.Contains(user.Id));

    private UserRoleAssignment AssignmentOf(string userId)
        => new(userId, DirectRoles(userId, AccessBindingEffect.Allow), _setupAdministrators.Contains(userId), _systemAdministrators.Contains(userId));

    private bool IsUnder(string groupId, string ancestorId)
    {
        for (var group = _orgGroups.FirstOrDefault(g => g.Id == groupId); group is not null; group = _orgGroups.FirstOrDefault(g => g.Id == group.ParentId))
        {
            if (group.Id == ancestorId) return true;
        }

        return false;
    }

    private static AccessFeatureDescriptor FeatureFrom(UpsertFeatureRequest request, IReadOnlyList<AccessFeatureAction> actions)
        => new(request.Key.Trim(), string.IsNullOrWhiteSpace(request.DisplayName) ? request.Key.Trim() : request.DisplayName.Trim(), request.Domain.Trim(),
            request.Key.Contains('.') ? request.Key[..request.Key.LastIndexOf('.')] : null, request.Risk, actions, request.Icon, request.Description,
            request.IsStandard ? "Standard" : "Custom", request.Group, request.IsStandard, request.IsCustom, request.IsEnabled, request.IconDescription, [.. request.ReplacesProductFeatureKeys]);

    /// <summary>The administration view's endpoints: paged lists, role assignment, lockout, the org group trees, the client application, the feature catalog and data scopes.</summary>
    private void MapAdministration(RouteGroupBuilder api)
    {
        api.MapGet("/settings", () => Results.Ok(new AccessControlSettings(AccessManagementMode.Legacy)));
        api.MapGet("/users/page", (HttpContext http, string? search, string? role, string? assignment, string? display, string? roleAdmin, string? lockout, int page, int pageSize) => Read(() =>
        {
            var callerId = Caller(http).UserId;
            var users = _users.Select(user => (User: user, Summary: Summary(user, callerId)))
                .Where(u => string.IsNullOrWhiteSpace(search) || Contains(u.User.Email, search) || Contains(u.User.DisplayName, search) || Contains(u.User.Id, search))
                .Where(u => string.IsNullOrEmpty(role) || u.Summary.Roles.Contains(role))
                .Where(u => assignment switch { "assigned" => u.Summary.Roles.Count > 0, "unassigned" => u.Summary.Roles.Count == 0, _ => true })
                .Where(u => display switch { "active" => u.User.Status == AccessControlUserStatus.Active, "inactive" => u.User.Status != AccessControlUserStatus.Active, _ => true })
                .Where(u => roleAdmin switch { "admins" => u.Summary.IsRoleAdministrator, "others" => !u.Summary.IsRoleAdministrator, _ => true })
                .Where(u => lockout switch { "locked" => u.Summary.IsLockedOut, "unlocked" => !u.Summary.IsLockedOut, _ => true })
                .OrderBy(u => u.User.Email, StringComparer.OrdinalIgnoreCase)
                .Select(u => u.Summary);
            return Page(users, page, pageSize);
        }));
        api.MapGet("/users/{id}/assignment", (string id) => Read(() => AssignmentOf(id)));
        api.MapPut("/users/{id}/assignment", (string id, UserRoleAssignment request) => Write(() =>
        {
            if (_users.All(u => u.Id != id)) return Results.NotFound();
            if (request.Roles.FirstOrDefault(key => _roles.All(r => r.RoleKey != key)) is { } unknown) return Invalid($"Unknown role {unknown}.");
            var current = AssignmentOf(id);
            if (current is { IsSetupAdministrator: true, IsSystemAdministrator: true } && (current.Roles.Except(request.Roles).Any() || !request.IsSetupAdministrator || !request.IsSystemAdministrator))
            {
                return Invalid("The setup super administrator keeps its roles and flags.");
            }

            _bindings.RemoveAll(b => b.PrincipalType == AccessControlPrincipalType.User && b.PrincipalId == id && b.ScopeType == AccessControlScopeType.Global && b.Effect == AccessBindingEffect.Allow);
            foreach (var key in request.Roles.Distinct())
            {
                Bind(AccessControlPrincipalType.User, id, key, AccessControlScopeType.Global, null, AccessBindingEffect.Allow);
            }

            if (request.IsSetupAdministrator) _setupAdministrators.Add(id); else _setupAdministrators.Remove(id);
            if (request.IsSystemAdministrator) _systemAdministrators.Add(id); else _systemAdministrators.Remove(id);
            Audit(AccessAuditEventKind.UserChanged, $"Assigned {string.Join(", ", request.Roles)} to {id}.");
            return Results.Ok(AssignmentOf(id));
        }));
        api.MapPost("/users/{id}/unlock", (string id) => Write(() =>
        {
            if (!_lockedOut.Remove(id)) return Invalid("This user is not locked out.");
            Audit(AccessAuditEventKind.UserChanged, $"Unlocked {id}.");
            return Results.NoContent();
        }));

        api.MapGet("/org-groups", () => Read(() => _orgGroups.ToList()));
        api.MapPost("/org-groups", (UpsertOrgGroupRequest request) => Write(() => SaveOrgGroup(null, request)));
        api.MapPut("/org-groups/{id}", (string id, UpsertOrgGroupRequest request) => Write(() => SaveOrgGroup(id, request)));
        api.MapPut("/org-groups/{id}/parent", (string id, MoveOrgGroupRequest request) => Write(() =>
        {
            var group = _orgGroups.FirstOrDefault(g => g.Id == id);
            if (group is null) return Results.NotFound();
            return SaveOrgGroup(id, new UpsertOrgGroupRequest(group.TreeKey, request.ParentId, group.Name, group.Code, group.Description));
        }));
        api.MapDelete("/org-groups/{id}", (string id) => Write(() =>
        {
            var group = _orgGroups.FirstOrDefault(g => g.Id == id);
            if (group is null) return Results.NotFound();
            if (group.ParentId is null) return Invalid("The root of a tree cannot be deleted.");
            if (_orgGroups.Any(g => g.ParentId == id)) return Invalid("Move or delete its subgroups first.");
            _orgGroups.Remove(group);
            foreach (var scope in _dataScopes.Values) scope.Remove(id);
            Audit(AccessAuditEventKind.GroupChanged, $"Deleted org group {group.Name}.");
            return Results.NoContent();
        }));
        api.MapPost("/org-groups/{id}/members/{userId}", (string id, string userId) => Write(() => SetOrgGroupMember(id, userId, true)));
        api.MapDelete("/org-groups/{id}/members/{userId}", (string id, string userId) => Write(() => SetOrgGroupMember(id, userId, false)));

        api.MapGet("/invitations/page", (string? search, string? scope, string? status, int page, int pageSize) => Read(() => Page(_invitations
            .Select(i => Present(i.Invitation))
            .Where(i => string.IsNullOrWhiteSpace(search) || Contains(i.Email, search) || i.Roles.Any(r => Contains(r.RoleKey, search)))
            .Where(i => string.IsNullOrEmpty(scope) || i.Roles.Any(r => r.ScopeType.ToString() == scope))
            .Where(i => string.IsNullOrEmpty(status) || i.Status.ToString() == status)
            .OrderByDescending(i => i.CreatedAt), page, pageSize)));
        api.MapPost("/invitations/{id}/resend", (string id) => Write(() =>
        {
            var index = _invitations.FindIndex(i => i.Invitation.Id == id);
            if (index < 0) return Results.NotFound();
            if (!Present(_invitations[index].Invitation).IsResendable) return Invalid("Only a pending or expired invitation can be sent again.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _invitations[index] = (_invitations[index].Invitation with { Status = AccessInvitationStatus.Pending, ExpiresAt = DateTimeOffset.UtcNow.AddDays(7) }, token);
            Audit(AccessAuditEventKind.InvitationChanged, $"Sent the invitation of {_invitations[index].Invitation.Email} again.");
            return Results.Ok(new CreateInvitationResult(Present(_invitations[index].Invitation), token));
        }));
        api.MapGet("/invitations/{id}/link", (string id) => Write(() =>
        {
            var entry = _invitations.FirstOrDefault(i => i.Invitation.Id == id);
            if (entry.Invitation is null) return Results.NotFound();
            return Present(entry.Invitation).HasActionLink ? Results.Ok(new CreateInvitationResult(Present(entry.Invitation), entry.Token)) : Invalid("Only a pending invitation has a link.");
        }));
        api.MapDelete("/invitations/{id}", (string id) => Write(() =>
        {
            if (_invitations.RemoveAll(i => i.Invitation.Id == id) == 0) return Results.NotFound();
            Audit(AccessAuditEventKind.InvitationChanged, $"Deleted invitation {id}.");
            return Results.NoContent();
        }));

        api.MapGet("/client-application", () => Read(() => _clientApplication));
        api.MapPut("/client-application", (AccessClientApplication request) => Write(() =>
        {
            var rules = new List<AccessClientInterfaceRule>();
            foreach (var rule in _clientApplication.InterfaceRules)
            {
                var edited = request.InterfaceRules.FirstOrDefault(r => r.ClientInterfaceId == rule.ClientInterfaceId);
                if (rule.IsManaged || edited is null)
                {
                    rules.Add(rule);
                    continue;
                }

                var origins = edited.AllowedOriginsText.Split([',', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries);
                if (origins.FirstOrDefault(o => !Uri.TryCreate(o, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) is { } bad)
                {
                    return Invalid($"{bad} is not an http(s) origin.");
                }

                rules.Add(rule with { IsAllowed = edited.IsAllowed, AllowedOriginsText = edited.AllowedOriginsText.Trim(), RedirectUrisText = edited.RedirectUrisText.Trim(), ClientShouldCheckPkce = edited.ClientShouldCheckPkce });
            }

            _clientApplication = _clientApplication with { InterfaceRules = rules };
            Audit(AccessAuditEventKind.RoleChanged, $"Saved the interface rules of {_clientApplication.ClientId}.");
            return Results.Ok(_clientApplication);
        }));

        api.MapGet("/features/page", (string? search, string? source, string? status, string? risk, int page, int pageSize) => Read(() => Page(_features
            .Where(f => string.IsNullOrWhiteSpace(search) || Contains(f.Key, search) || Contains(f.DisplayName, search) || Contains(f.Group, search) || Contains(f.Domain, search))
            .Where(f => string.IsNullOrEmpty(source) || f.Source == source)
            .Where(f => status switch { "enabled" => f.IsEnabled, "disabled" => !f.IsEnabled, _ => true })
            .Where(f => string.IsNullOrEmpty(risk) || f.Risk.ToString() == risk)
            .OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase), page, pageSize)));
        api.MapPost("/features", (UpsertFeatureRequest request) => Write(() =>
        {
            if (string.IsNullOrWhiteSpace(request.Key)) return Invalid("A feature key is required.");
            if (string.IsNullOrWhiteSpace(request.Domain)) return Invalid("A feature domain is required.");
            if (_features.Any(f => string.Equals(f.Key, request.Key.Trim(), StringComparison.OrdinalIgnoreCase))) return Invalid($"Feature {request.Key.Trim()} already exists.");
            var feature = FeatureFrom(request, [new AccessFeatureAction(AccessAction.Read, request.Risk), new AccessFeatureAction(AccessAction.Write, request.Risk)]);
            _features.Add(feature);
            Audit(AccessAuditEventKind.RoleChanged, $"Created feature {feature.Key}.");
            return Results.Ok(feature);
        }));
        api.MapPut("/features/{key}", (string key, UpsertFeatureRequest request) => Write(() =>
        {
            var index = _features.FindIndex(f => f.Key == key);
            if (index < 0) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(request.Domain)) return Invalid("A feature domain is required.");
            _features[index] = FeatureFrom(request with { Key = key }, _features[index].Actions);
            Audit(AccessAuditEventKind.RoleChanged, $"Updated feature {key}.");
            return Results.Ok(_features[index]);
        }));
        api.MapPut("/features/{key}/enabled", (string key, FeatureEnabledRequest request) => Write(() =>
        {
            var index = _features.FindIndex(f => f.Key == key);
            if (index < 0) return Results.NotFound();
            _features[index] = _features[index] with { IsEnabled = request.Enabled };
            Audit(AccessAuditEventKind.RoleChanged, $"{(request.Enabled ? "Enabled" : "Disabled")} feature {key}.");
            return Results.Ok(_features[index]);
        }));
        api.MapDelete("/features/{key}", (string key) => Write(() =>
        {
            var feature = _features.FirstOrDefault(f => f.Key == key);
            if (feature is null) return Results.NotFound();
            if (feature.IsStandard) return Invalid("A standard feature cannot be deleted.");
            _features.Remove(feature);
            _permissions.RemoveAll(p => p.FeatureKey == key);
            Audit(AccessAuditEventKind.RoleChanged, $"Deleted feature {key}.");
            return Results.NoContent();
        }));

        api.MapGet("/data-scopes/{roleKey}", (string roleKey) => Read(() => new DataContentScope(roleKey, _dataScopes.GetValueOrDefault(roleKey) ?? [])));
        api.MapPut("/data-scopes/{roleKey}", (string roleKey, DataContentScope request) => Write(() =>
        {
            if (_roles.All(r => r.RoleKey != roleKey)) return Invalid($"Unknown role {roleKey}.");
            if (request.OrgGroupIds.FirstOrDefault(id => _orgGroups.All(g => g.Id != id)) is { } unknown) return Invalid($"Unknown org group {unknown}.");
            _dataScopes[roleKey] = [.. request.OrgGroupIds.Distinct()];
            Audit(AccessAuditEventKind.RoleChanged, $"Role {roleKey} sees the data of {_dataScopes[roleKey].Count} org groups.");
            return Results.Ok(new DataContentScope(roleKey, _dataScopes[roleKey]));
        }));
    }

    /// <summary>Creates a group (id null) or updates one; its parent must be a group of the same tree that is not the group or below it.</summary>
    private IResult SaveOrgGroup(string? id, UpsertOrgGroupRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return Invalid("A group name is required.");
        var existing = _orgGroups.FirstOrDefault(g => g.Id == id);
        if (id is not null && existing is null) return Results.NotFound();
        var parentId = existing is { ParentId: null } ? null : request.ParentId;
        var parent = _orgGroups.FirstOrDefault(g => g.Id == parentId);
        if (existing is not { ParentId: null } && (parent is null || parent.TreeKey != request.TreeKey)) return Invalid("Choose a parent group of this tree.");
        if (id is not null && parentId is not null && IsUnder(parentId, id)) return Invalid("A group cannot move under itself or its own subgroup.");
        if (!string.IsNullOrWhiteSpace(request.Code) && _orgGroups.Any(g => g.Id != id && g.TreeKey == request.TreeKey && string.Equals(g.Code, request.Code.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return Invalid($"The code {request.Code.Trim()} is already used in this tree.");
        }

        var group = new AccessOrgGroup(id ?? NewId("og"), request.TreeKey, parentId, request.Name.Trim(), request.Code?.Trim(), request.Description?.Trim(), existing?.MemberIds ?? []);
        if (existing is null) _orgGroups.Add(group); else _orgGroups[_orgGroups.IndexOf(existing)] = group;
        Audit(AccessAuditEventKind.GroupChanged, $"Saved org group {group.Name}.");
        return Results.Ok(group);
    }

    private IResult SetOrgGroupMember(string id, string userId, bool member)
    {
        var index = _orgGroups.FindIndex(g => g.Id == id);
        if (index < 0 || _users.All(u => u.Id != userId)) return Results.NotFound();
        _orgGroups[index] = _orgGroups[index] with { MemberIds = member ? [.. _orgGroups[index].MemberIds.Append(userId).Distinct()] : [.. _orgGroups[index].MemberIds.Where(m => m != userId)] };
        Audit(AccessAuditEventKind.GroupChanged, $"{(member ? "Added" : "Removed")} {userId} {(member ? "to" : "from")} org group {_orgGroups[index].Name}.");
        return Results.NoContent();
    }

    public sealed record MoveOrgGroupRequest(string ParentId);

    public sealed record FeatureEnabledRequest(bool Enabled);

    public sealed record AcceptTokenRequest(string Token, string? DisplayName);

    private static StandInCaller Caller(HttpContext http) => (StandInCaller)http.Items["caller"]!;

    private IResult Read<T>(Func<T> read)
    {
        lock (_gate) return Results.Ok(read());
    }

    private IResult Write(Func<IResult> write)
    {
        lock (_gate) return write();
    }
}

public static class AccessControlStandIn
{
    public static void MapAccessControlStandIn(this WebApplication app)
        => app.Services.GetRequiredService<AccessControlState>().Map(app.MapGroup("/api/access-control"));
}
