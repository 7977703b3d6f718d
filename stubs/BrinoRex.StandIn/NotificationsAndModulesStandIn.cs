// Stand-in for the data server's notification inbox (/dataserver/m/notifications/inbox*, one
// inbox per caller read from the development token), its loaded-module list
// (/dataserver/admin/modules, from the configuration key DataServer:LoadedModules) and its health
// check. State is held in memory and seeded with a few messages per demo user.
using BrinoRex.Identity.Builtin;

namespace BrinoRex.StandIn;

public sealed class InboxState
{
    public sealed record InboxMessage(
        Guid MessageId, string Source, string Title, string Message, string Kind, string Severity, string Attention, string AudienceKind,
        string? Channel, string? ContentType, string? NavigateTo, DateTime StartsAtUtc, DateTime? ExpiresAtUtc, DateTime CreatedAtUtc,
        DateTime UpdatedAtUtc, bool IsRead, string State, long ServerRevision);

    public sealed record MutationRequest(bool? IsRead, string? State);

    private static readonly string[] States = ["active", "completed", "dismissed", "archived"];
    private readonly object _gate = new();
    private readonly Dictionary<string, List<InboxMessage>> _inboxes = [];

    public InboxState()
    {
        foreach (var user in DemoUsers.GetAll())
        {
            _inboxes[user.UserId] =
            [
                Message("Welcome", $"Welcome to the admin console, {user.DisplayName}.", "message", "information"),
                Message("Plugin approval pending", "Ticket Insights asks for a high-risk permission.", "alert", "warning"),
                Message("Weekly report ready", "The device report for this week is ready.", "reminder", "success"),
            ];
        }
    }

    private static InboxMessage Message(string title, string text, string kind, string severity)
    {
        var now = DateTime.UtcNow;
        return new InboxMessage(Guid.NewGuid(), "data-server", title, text, kind, severity, "normal", "host", null, "text/plain", null, now.AddHours(-1), null, now.AddHours(-1), now.AddHours(-1), false, "active", 1);
    }

    private List<InboxMessage> InboxOf(StandInCaller caller) => _inboxes.TryGetValue(caller.UserId, out var inbox) ? inbox : _inboxes[caller.UserId] = [];

    public void Map(WebApplication app)
    {
        var inbox = app.MapGroup("/dataserver/m/notifications/inbox");
        inbox.AddEndpointFilter(async (context, next) =>
        {
            if (DevToken.ReadCaller(context.HttpContext.Request) is not { } caller) return Results.Unauthorized();
            context.HttpContext.Items["caller"] = caller;
            return await next(context);
        });
        inbox.MapPost("/sync", (HttpContext http) => Locked(() => Results.Ok(new { items = InboxOf(Caller(http)).ToList() })));
        inbox.MapGet("", (HttpContext http) => Locked(() => Results.Ok(InboxOf(Caller(http)).ToList())));
        inbox.MapPut("/{messageId:guid}", (HttpContext http, Guid messageId, MutationRequest request) => Locked(() =>
        {
            var messages = InboxOf(Caller(http));
            var index = messages.FindIndex(m => m.MessageId == messageId);
            if (index < 0) return Results.NotFound();
            if (request.State is not null && !States.Contains(request.State)) return Results.BadRequest(new { error = $"Unknown state '{request.State}'." });
            var current = messages[index];
            messages[index] = current with
            {
                IsRead = request.IsRead ?? current.IsRead, State = request.State ?? current.State, UpdatedAtUtc = DateTime.UtcNow, ServerRevision = current.ServerRevision + 1
            };
            return Results.Ok(messages[index]);
        }));
        inbox.MapDelete("/{messageId:guid}", (HttpContext http, Guid messageId) => Locked(() =>
            InboxOf(Caller(http)).RemoveAll(m => m.MessageId == messageId) > 0 ? Results.NoContent() : Results.NotFound()));

        var modules = app.Configuration.GetSection("DataServer:LoadedModules").Get<string[]>() ?? [];
        app.MapGet("/dataserver/admin/modules", () => Results.Ok(modules.Select(moduleId => new { moduleId })));
        app.MapGet("/dataserver/health", () => Results.Ok(new { status = "Healthy" }));
    }

    private static StandInCaller Caller(HttpContext http) => (StandInCaller)http.Items["caller"]!;

    private IResult Locked(Func<IResult> action)
    {
        lock (_gate) return action();
    }
}
