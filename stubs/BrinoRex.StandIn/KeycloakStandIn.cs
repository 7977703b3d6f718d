// Stand-in for a Keycloak-style identity server's admin REST API, served under /keycloak: one realm
// (named by the configuration key Keycloak:Realm) held in memory with users, realm roles, groups,
// clients and sessions. Only the paths the admin console's provider calls are served; every answer
// is computed from this state and writes change it. Callers must be signed in with the admin role.
using BrinoRex.Identity.Admin.Keycloak.Models;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.StandIn;

/// <summary>
/// Unlike Keycloak, which keeps realm data in its database, this realm lives only in memory and is
/// rebuilt from fixed seed data each time it is constructed. Its sessions are a seeded list that no
/// sign-in ever adds to.
/// </summary>
public sealed class KeycloakRealm
{
    private sealed record User(string Id, string Username, string Email, string FirstName, string LastName, bool Enabled, long CreatedTimestamp);
    private sealed record Role(string Id, string Name, string Description, bool Composite);
    private sealed record Group(string Id, string Name, string? ParentId);
    private sealed record Session(string Id, string UserId, string IpAddress, long Start, long LastAccess, string[] ClientIds);

    private readonly object _gate = new();
    private readonly List<User> _users = [];
    private readonly List<Role> _roles = [];
    private readonly List<Group> _groups = [];
    private readonly List<ClientRepresentation> _clients = [];
    private readonly List<Session> _sessions = [];
    private readonly HashSet<(string UserId, string RoleId)> _userRoles = [];
    private readonly HashSet<(string GroupId, string UserId)> _members = [];
    private readonly HashSet<(string GroupId, string RoleId)> _groupRoles = [];

    public KeycloakRealm(string name)
    {
        Name = name;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var (username, first, last, enabled) in new[]
        {
            ("admin", "Ada", "Admin", true), ("alice", "Alice", "Chen", true), ("bob", "Bob", "Li", false),
            ("carol", "Carol", "Wu", true), ("dave", "Dave", "Zhang", true)
        })
        {
            // The demo accounts keep their demo user ids, so the console's user pages find them.
            var id = DemoUsers.GetAll().FirstOrDefault(user => user.UserId == $"demo-{username}")?.UserId ?? NewId();
            _users.Add(new User(id, username, $"{username}@example.com", first, last, enabled, now - 86_400_000L * (_users.Count + 1)));
        }

        foreach (var (role, description, composite) in new[]
        {
            ("admin", "Administrators", false), ("user", "Regular users", false), ("manager", "Team managers", false),
            ("offline_access", "Offline access", false), ("uma_authorization", "UMA authorization", false), ($"default-roles-{name}", "Default roles", true)
        })
        {
            _roles.Add(new Role(NewId(), role, description, composite));
        }

        foreach (var (username, role) in new[] { ("admin", "admin"), ("admin", "user"), ("alice", "user"), ("bob", "user"), ("carol", "manager"), ("dave", "user") })
        {
            _userRoles.Add((UserId(username), RoleId(role)));
        }

        var engineering = new Group(NewId(), "Engineering", null);
        _groups.AddRange([engineering, new Group(NewId(), "Platform", engineering.Id), new Group(NewId(), "Sales", null)]);
        _members.Add((engineering.Id, UserId("alice")));

        foreach (var (clientId, name2, isPublic) in new[] { ("admin-console", "Admin console", true), ("account", "Account", true), ("reporting-api", "Reporting API", false) })
        {
            _clients.Add(new ClientRepresentation { Id = NewId(), ClientId = clientId, Name = name2, PublicClient = isPublic, RedirectUris = [$"https://{clientId}.example/*"] });
        }

        _sessions.Add(new Session(NewId(), UserId("admin"), "127.0.0.1", now - 3_600_000, now - 60_000, ["admin-console", "account"]));
        _sessions.Add(new Session(NewId(), UserId("alice"), "127.0.0.2", now - 7_200_000, now - 600_000, ["account"]));
        _sessions.Add(new Session(NewId(), UserId("carol"), "127.0.0.3", now - 900_000, now - 30_000, ["admin-console"]));
    }

    public string Name { get; }

    private static string NewId() => Guid.NewGuid().ToString();

    private string UserId(string username) => _users.First(user => user.Username == username).Id;

    private string RoleId(string name) => _roles.First(role => role.Name == name).Id;

    private static bool Matches(User user, string? search)
        => string.IsNullOrWhiteSpace(search) || new[] { user.Username, user.Email, user.FirstName, user.LastName }.Any(value => value.Contains(search, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// EmailVerified is reported as true for every user here, whereas Keycloak reports each user's
    /// stored flag.
    /// </summary>
    private static UserRepresentation ToRepresentation(User user) => new()
    {
        Id = user.Id, Username = user.Username, Email = user.Email, FirstName = user.FirstName, LastName = user.LastName,
        Enabled = user.Enabled, EmailVerified = true, CreatedTimestamp = user.CreatedTimestamp
    };

    private RoleRepresentation ToRepresentation(Role role) => new() { Id = role.Id, Name = role.Name, Description = role.Description, Composite = role.Composite };

    private GroupRepresentation ToRepresentation(Group group) => new()
    {
        Id = group.Id, Name = group.Name, Path = PathOf(group), SubGroupCount = _groups.Count(child => child.ParentId == group.Id)
    };

    private string PathOf(Group group) => (group.ParentId is { } parent ? PathOf(_groups.First(g => g.Id == parent)) : "") + "/" + group.Name;

    private UserSessionRepresentation ToRepresentation(Session session) => new()
    {
        Id = session.Id, UserId = session.UserId, Username = _users.FirstOrDefault(user => user.Id == session.UserId)?.Username ?? "",
        IpAddress = session.IpAddress, Start = session.Start, LastAccess = session.LastAccess,
        Clients = _clients.Where(client => session.ClientIds.Contains(client.ClientId)).ToDictionary(client => client.Id, client => client.ClientId)
    };

    private IEnumerable<string> DescendantsAndSelf(string groupId)
        => _groups.Where(group => group.ParentId == groupId).SelectMany(child => DescendantsAndSelf(child.Id)).Prepend(groupId);

    public void Map(RouteGroupBuilder realm)
    {
        realm.MapGet("/users", (int? first, int? max, string? search) => Locked(() => Results.Ok(_users
            .Where(user => Matches(user, search)).Skip(first ?? 0).Take(max ?? 100).Select(ToRepresentation).ToList())));
        realm.MapGet("/users/count", (string? search) => Locked(() => Results.Ok(_users.Count(user => Matches(user, search)))));
        realm.MapGet("/users/{id}/role-mappings/realm", (string id) => Locked(() => Results.Ok(_roles
            .Where(role => _userRoles.Contains((id, role.Id))).Select(ToRepresentation).ToList())));
        realm.MapPut("/users/{userId}/groups/{groupId}", (string userId, string groupId) => Locked(() =>
        {
            if (_users.All(user => user.Id != userId) || _groups.All(group => group.Id != groupId)) return Results.NotFound();
            _members.Add((groupId, userId));
            return Results.NoContent();
        }));
        realm.MapDelete("/users/{userId}/groups/{groupId}", (string userId, string groupId) => Locked(() =>
            _members.Remove((groupId, userId)) ? Results.NoContent() : Results.NotFound()));

        realm.MapGet("/roles", () => Locked(() => Results.Ok(_roles.Select(ToRepresentation).ToList())));

        realm.MapGet("/groups", () => Locked(() => Results.Ok(_groups.Where(group => group.ParentId is null).Select(ToRepresentation).ToList())));
        realm.MapGet("/groups/{id}/children", (string id) => Locked(() => Results.Ok(_groups.Where(group => group.ParentId == id).Select(ToRepresentation).ToList())));
        realm.MapGet("/groups/{id}/members", (string id) => Locked(() => Results.Ok(_users
            .Where(user => _members.Contains((id, user.Id))).Select(ToRepresentation).ToList())));
        realm.MapGet("/groups/{id}/role-mappings/realm", (string id) => Locked(() => Results.Ok(_roles
            .Where(role => _groupRoles.Contains((id, role.Id))).Select(ToRepresentation).ToList())));
        realm.MapPost("/groups", (GroupRepresentation body) => Locked(() => CreateGroup(body.Name, null)));
        realm.MapPost("/groups/{id}/children", (string id, GroupRepresentation body) => Locked(() =>
            _groups.Any(group => group.Id == id) ? CreateGroup(body.Name, id) : Results.NotFound()));
        realm.MapPut("/groups/{id}", (string id, GroupRepresentation body) => Locked(() =>
        {
            var index = _groups.FindIndex(group => group.Id == id);
            if (index < 0) return Results.NotFound();
            if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { errorMessage = "A group name is required." });
            _groups[index] = _groups[index] with { Name = body.Name.Trim() };
            return Results.NoContent();
        }));
        realm.MapDelete("/groups/{id}", (string id) => Locked(() =>
        {
            if (_groups.All(group => group.Id != id)) return Results.NotFound();
            var removed = DescendantsAndSelf(id).ToHashSet();
            _groups.RemoveAll(group => removed.Contains(group.Id));
            _members.RemoveWhere(member => removed.Contains(member.GroupId));
            _groupRoles.RemoveWhere(mapping => removed.Contains(mapping.GroupId));
            return Results.NoContent();
        }));
        realm.MapPost("/groups/{id}/role-mappings/realm", (string id, List<RoleRepresentation> roles) => Locked(() =>
        {
            if (_groups.All(group => group.Id != id) || roles.Any(role => _roles.All(known => known.Id != role.Id))) return Results.NotFound();
            roles.ForEach(role => _groupRoles.Add((id, role.Id)));
            return Results.NoContent();
        }));
        // Keycloak answers 404 when the group or any listed role is unknown. This stub checks
        // neither and answers 204 every time, silently skipping roles the group does not hold.
        realm.MapDelete("/groups/{id}/role-mappings/realm", (string id, [Microsoft.AspNetCore.Mvc.FromBody] List<RoleRepresentation> roles) => Locked(() =>
        {
            roles.ForEach(role => _groupRoles.Remove((id, role.Id)));
            return Results.NoContent();
        }));

        realm.MapGet("/clients", () => Locked(() => Results.Ok(_clients.ToList())));
        realm.MapPost("/clients", (ClientRepresentation client) => Locked(() =>
        {
            if (string.IsNullOrWhiteSpace(client.ClientId)) return Results.BadRequest(new { errorMessage = "A client id is required." });
            if (_clients.Any(existing => existing.ClientId == client.ClientId)) return Results.Conflict(new { errorMessage = $"Client {client.ClientId} already exists." });
            client.Id = NewId();
            _clients.Add(client);
            return Results.Created($"clients/{client.Id}", null);
        }));
        realm.MapGet("/clients/{id}/user-sessions", (string id) => Locked(() =>
            _clients.FirstOrDefault(client => client.Id == id) is { } client
                ? Results.Ok(_sessions.Where(session => session.ClientIds.Contains(client.ClientId)).Select(ToRepresentation).ToList())
                : Results.NotFound()));
        // Keycloak also gives each entry an offline session count next to the active one. This
        // stub gives only active, though as a string like Keycloak's.
        realm.MapGet("/client-session-stats", () => Locked(() => Results.Ok(_clients
            .Select(client => new { id = client.Id, clientId = client.ClientId, active = _sessions.Count(session => session.ClientIds.Contains(client.ClientId)).ToString() })
            .Where(stat => stat.active != "0").ToList())));
        realm.MapDelete("/sessions/{id}", (string id) => Locked(() => _sessions.RemoveAll(session => session.Id == id) > 0 ? Results.NoContent() : Results.NotFound()));
        // Keycloak answers logout-all with a result counting successful and failed logout requests
        // to clients. This stub only clears its session list and answers an empty object.
        realm.MapPost("/logout-all", () => Locked(() =>
        {
            _sessions.Clear();
            return Results.Ok(new { });
        }));
    }

    private IResult CreateGroup(string? name, string? parentId)
    {
        if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { errorMessage = "A group name is required." });
        if (_groups.Any(group => group.ParentId == parentId && group.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Results.Conflict(new { errorMessage = $"Top level group named '{name}' already exists." });
        var group = new Group(NewId(), name.Trim(), parentId);
        _groups.Add(group);
        return Results.Created($"groups/{group.Id}", null);
    }

    private IResult Locked(Func<IResult> action)
    {
        lock (_gate) return action();
    }
}

public static class KeycloakStandIn
{
    public static void MapKeycloakStandIn(this WebApplication app)
    {
        var realm = new KeycloakRealm(app.Configuration["Keycloak:Realm"] ?? "master");
        // Keycloak's public realm endpoint also returns the realm's public key and service URLs.
        // This stub returns only the realm name.
        app.MapGet("/keycloak/realms/{name}", (string name) =>
            name == realm.Name ? Results.Ok(new { realm = realm.Name }) : Results.NotFound());
        var admin = app.MapGroup("/keycloak/admin/realms/{name}");
        // Keycloak validates the bearer token's signature and checks realm-management permissions
        // for each call. Here the dev token is parsed without any signature check, and the single
        // admin realm role allows every call.
        admin.AddEndpointFilter(async (context, next) =>
        {
            var caller = DevToken.ReadCaller(context.HttpContext.Request);
            if (caller is null) return Results.Unauthorized();
            if (!caller.Roles.Contains("admin")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            return (string?)context.HttpContext.Request.RouteValues["name"] == realm.Name ? await next(context) : Results.NotFound();
        });
        realm.Map(admin);
        app.MapFallback("/keycloak/{**path}", () => Results.NotFound());

        // The console's "start local identity" button: nothing is started here.
        app.MapPost("/api/dev/start-identity", () => Results.Text("The stand-in has no local identity infrastructure to start.", statusCode: StatusCodes.Status501NotImplemented));
    }
}
