// Stand-in for the data server's data admin API (/dataserver/admin/data/*): namespaces of tables
// whose rows belong to users (or to the app), with versions, history and soft deletes, and the
// managed-table contracts, all held in memory. Paging, sorting, search and filters are computed over
// that state. Callers must be signed-in admins whose console person is active.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.StandIn;

public sealed class DataState
{
    private sealed class StoredRow
    {
        public required string RowId { get; init; }
        public string? UserId { get; init; }
        public JsonObject Data { get; set; } = [];
        public int Version { get; set; } = 1;
        public bool IsDeleted { get; set; }
        public DateTime CreatedAt { get; init; }
        public DateTime UpdatedAt { get; set; }
        public List<DataHistoryRow> History { get; } = [];
    }

    private sealed class StoredTable
    {
        public required string Namespace { get; init; }
        public required string TableName { get; init; }
        public ManagedTableDefinitionInfo? Definition { get; set; }
        public List<StoredRow> Rows { get; } = [];
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly List<StoredTable> _tables = [];
    private readonly AccessControlState _accessControl;

    public DataState(AccessControlState accessControl)
    {
        _accessControl = accessControl;
        var notes = Table("_default", "notes", Definition("_default", "notes", "Notes", "snapshot", [new("title", "string"), new("pinned", "bool")]));
        var settings = Table("_default", "settings", null);
        var contacts = Table("crm", "contacts", Definition("crm", "contacts", "Contacts", "off", [new("name", "string"), new("company", "string"), new("score", "number")]));
        var start = DateTime.UtcNow.AddDays(-30);
        var users = DemoUsers.GetAll().Select(user => user.UserId).ToArray();
        for (var i = 0; i < 12; i++)
        {
            var row = Row(notes, users[i % 3], start.AddDays(i), new JsonObject { ["title"] = $"Note {i + 1}", ["pinned"] = i % 4 == 0 });
            if (i % 5 == 4) Change(row, new JsonObject { ["title"] = $"Note {i + 1} (edited)", ["pinned"] = true }, start.AddDays(i + 1));
            if (i == 11) Delete(row, start.AddDays(i + 2));
        }

        Row(settings, users[0], start, new JsonObject { ["theme"] = "dark" });
        Row(settings, users[1], start, new JsonObject { ["theme"] = "light" });
        Row(settings, null, start, new JsonObject { ["maintenance"] = false });
        // More app rows than one page of the grid holds.
        var activity = Table("crm", "activity", null);
        for (var i = 0; i < 60; i++)
        {
            Row(activity, null, start.AddHours(i), new JsonObject { ["event"] = $"Sync {i + 1}" });
        }

        foreach (var (name, company, score, owner) in new[] { ("Ann", "Acme", 70, 0), ("Ben", "Globex", 40, 1), ("Cid", "Acme", 90, 1), ("Dee", "Initech", 55, 2) })
        {
            Row(contacts, users[owner], start.AddDays(score / 10), new JsonObject { ["name"] = name, ["company"] = company, ["score"] = score });
        }
    }

    private StoredTable Table(string ns, string name, ManagedTableDefinitionInfo? definition)
    {
        var table = new StoredTable { Namespace = ns, TableName = name, Definition = definition };
        _tables.Add(table);
        return table;
    }

    private static ManagedTableDefinitionInfo Definition(string ns, string table, string displayName, string history, List<ColumnDefinitionInfo> columns)
    {
        var now = DateTime.UtcNow.AddDays(-40);
        return new ManagedTableDefinitionInfo(ns, table, "user", "private", 1, ns, table, displayName, null, "last_write_wins", true, true, columns[0].Name,
            [columns[0].Name], [], "updatedAt", true, null, null, history, columns, [], now, now);
    }

    private static StoredRow Row(StoredTable table, string? userId, DateTime at, JsonObject data)
    {
        var row = new StoredRow { RowId = $"{table.TableName}-{table.Rows.Count + 1}", UserId = userId, Data = data, CreatedAt = at, UpdatedAt = at };
        row.History.Add(new DataHistoryRow(row.RowId, 1, "insert", JsonSerializer.SerializeToElement(data), at));
        table.Rows.Add(row);
        return row;
    }

    private static void Change(StoredRow row, JsonObject data, DateTime at)
    {
        row.Data = data;
        row.Version++;
        row.UpdatedAt = at;
        row.History.Add(new DataHistoryRow(row.RowId, row.Version, "update", JsonSerializer.SerializeToElement(data), at));
    }

    private static void Delete(StoredRow row, DateTime at)
    {
        row.IsDeleted = true;
        row.Version++;
        row.UpdatedAt = at;
        row.History.Add(new DataHistoryRow(row.RowId, row.Version, "delete", JsonSerializer.SerializeToElement(row.Data), at));
    }

    private static DataRow ToDataRow(StoredRow row) => new(row.RowId, row.UserId, row.UserId is null ? "app" : "user",
        JsonSerializer.SerializeToElement(row.Data), row.Version, row.IsDeleted, row.CreatedAt, row.UpdatedAt);

    private static List<QueryableFieldInfo> QueryableFields(StoredTable table)
    {
        var fields = (table.Definition?.ColumnDefinitions ?? InferColumns(table))
            .Select(column => new QueryableFieldInfo(column.Name, column.Type, true, true,
                column.Type switch { "number" => ["eq", "gt", "lt"], "bool" => ["eq"], _ => ["eq", "contains", "startsWith"] }))
            .ToList();
        fields.Add(new QueryableFieldInfo("updatedAt", "date", false, true, null));
        return fields;
    }

    private static List<ColumnDefinitionInfo> InferColumns(StoredTable table) => [.. table.Rows
        .SelectMany(row => row.Data.Select(property => (property.Key, Type: property.Value?.GetValueKind() switch
        {
            JsonValueKind.Number => "number", JsonValueKind.True or JsonValueKind.False => "bool", _ => "string"
        })))
        .DistinctBy(column => column.Key)
        .Select(column => new ColumnDefinitionInfo(column.Key, column.Type))];

    private static TableInfo ToTableInfo(StoredTable table)
    {
        var d = table.Definition;
        var live = table.Rows.Where(row => !row.IsDeleted).ToList();
        return new TableInfo(table.TableName, d?.DisplayName, d?.Description, d?.Scope, d?.PhysicalSchema, d?.PhysicalTable, d?.MergeStrategy, d?.SoftDelete,
            d?.ClockProtection, d?.PrimaryDisplayField, d?.SearchableFields, d?.AdditiveFields, d?.DefaultSortField, d?.DefaultSortDescending, d?.SchemaHint,
            d?.ColumnDefinitions, QueryableFields(table), live.Count(row => row.UserId is not null), live.Count(row => row.UserId is null), d is not null);
    }

    private static IComparable? SortKey(StoredRow row, string field) => field switch
    {
        "updatedAt" => row.UpdatedAt,
        "rowId" => row.RowId,
        _ => row.Data[field] is JsonValue value
            ? value.GetValueKind() == JsonValueKind.Number ? double.Parse(value.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : value.ToString()
            : null
    };

    private static bool Matches(StoredRow row, string filter)
    {
        var parts = filter.Split(':', 3);
        if (parts.Length != 3 || row.Data[parts[0]] is not JsonValue value) return false;
        var text = value.ToString();
        return parts[1] switch
        {
            "eq" => string.Equals(text, parts[2], StringComparison.OrdinalIgnoreCase),
            "contains" => text.Contains(parts[2], StringComparison.OrdinalIgnoreCase),
            "startsWith" => text.StartsWith(parts[2], StringComparison.OrdinalIgnoreCase),
            "gt" => double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var a) && double.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, out var b) && a > b,
            "lt" => double.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var c) && double.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, out var d) && c < d,
            _ => false
        };
    }

    private static List<StoredRow> Query(StoredTable table, HttpRequest request)
    {
        var q = request.Query;
        IEnumerable<StoredRow> rows = table.Rows;
        if (q["includeDeleted"] != "true") rows = rows.Where(row => !row.IsDeleted);
        if (!string.IsNullOrWhiteSpace(q["userId"])) rows = rows.Where(row => row.UserId == q["userId"]);
        if (!string.IsNullOrWhiteSpace(q["rowId"])) rows = rows.Where(row => row.RowId == q["rowId"]);
        if (q["source"] == "user") rows = rows.Where(row => row.UserId is not null);
        if (q["source"] == "app") rows = rows.Where(row => row.UserId is null);
        if (!string.IsNullOrWhiteSpace(q["search"])) rows = rows.Where(row => row.Data.ToJsonString().Contains(q["search"]!, StringComparison.OrdinalIgnoreCase));
        foreach (var filter in q["filter"])
        {
            rows = rows.Where(row => Matches(row, filter!));
        }

        var sortField = string.IsNullOrWhiteSpace(q["sortField"]) ? "updatedAt" : q["sortField"].ToString();
        var sorted = q["sortDescending"] == "true" ? rows.OrderByDescending(row => SortKey(row, sortField)) : rows.OrderBy(row => SortKey(row, sortField));
        return sorted.ThenBy(row => row.RowId, StringComparer.Ordinal).ToList();
    }

    private static int Int(string? value, int fallback) => int.TryParse(value, out var number) ? number : fallback;

    private StoredTable? Find(string ns, string table) => _tables.FirstOrDefault(t => t.Namespace == ns && t.TableName == table);

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/dataserver/admin/data");
        api.AddEndpointFilter(async (context, next) =>
        {
            if (DevToken.ReadCaller(context.HttpContext.Request) is not { } caller) return Results.Unauthorized();
            if (!caller.Roles.Contains("admin") || !_accessControl.IsActivePerson(caller.UserId)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            return await next(context);
        });

        api.MapGet("/overview", () => Locked(() =>
        {
            var live = _tables.SelectMany(t => t.Rows).Where(row => !row.IsDeleted).ToList();
            return Results.Ok(new DataServerOverview(_tables.Select(t => t.Namespace).Distinct().Count(), _tables.Count, _tables.Count(t => t.Definition is not null),
                live.Select(row => row.UserId).OfType<string>().Distinct().Count(), live.Count(row => row.UserId is not null), live.Count(row => row.UserId is null),
                app.Configuration.GetSection("DataServer:LoadedModules").Get<string[]>() ?? []));
        }));
        api.MapGet("/namespaces", () => Locked(() => Results.Ok(_tables.GroupBy(t => t.Namespace).Select(group =>
        {
            var live = group.SelectMany(t => t.Rows).Where(row => !row.IsDeleted).ToList();
            return new NamespaceInfo(group.Key, group.Count(), live.Count(row => row.UserId is not null), live.Count(row => row.UserId is null));
        }).ToList())));
        api.MapGet("/namespaces/{ns}/tables", (string ns) => Locked(() => Results.Ok(_tables.Where(t => t.Namespace == ns).Select(ToTableInfo).ToList())));
        api.MapGet("/namespaces/{ns}/tables/{table}/users", (string ns, string table) => Locked(() => Find(ns, table) is { } t
            ? Results.Ok(t.Rows.Where(row => !row.IsDeleted && row.UserId is not null).GroupBy(row => row.UserId!)
                .Select(group => new TableUserInfo(group.Key, group.Count())).OrderByDescending(user => user.RowCount).ToList())
            : Results.NotFound()));
        api.MapGet("/namespaces/{ns}/tables/{table}/rows", (string ns, string table, HttpRequest request) => Locked(() =>
        {
            if (Find(ns, table) is not { } t) return Results.NotFound();
            var rows = Query(t, request);
            return Results.Ok(new DataPage([.. rows.Skip(Int(request.Query["skip"], 0)).Take(Int(request.Query["take"], 50)).Select(ToDataRow)], rows.Count));
        }));
        api.MapGet("/namespaces/{ns}/tables/{table}/rows/{rowId}/history", (string ns, string table, string rowId, string? userId) => Locked(() =>
            Find(ns, table)?.Rows.FirstOrDefault(row => row.RowId == rowId && (userId == null || row.UserId == userId)) is { } row
                ? Results.Ok(row.History.OrderByDescending(h => h.Version).ToList())
                : Results.NotFound()));
        api.MapGet("/namespaces/{ns}/tables/{table}/export", (string ns, string table, HttpRequest request) => Locked(() =>
        {
            if (Find(ns, table) is not { } t) return Results.NotFound();
            var rows = Query(t, request).Skip(Int(request.Query["skip"], 0)).Take(Int(request.Query["take"], 50)).Select(ToDataRow);
            return Results.File(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rows, Web)), "application/json", $"{ns}_{table}_export.json");
        }));
        api.MapGet("/managed-tables/{ns}/{table}", (string ns, string table) => Locked(() =>
            Find(ns, table)?.Definition is { } definition ? Results.Ok(definition) : Results.NotFound()));
        api.MapPut("/managed-tables/{ns}/{table}", (string ns, string table, ManagedTableUpsertRequest request) => Locked(() =>
        {
            if (request.Namespace != ns || request.TableName != table) return Results.BadRequest(new { error = "The table named in the body differs from the path." });
            if (request.ColumnDefinitions.Count == 0) return Results.BadRequest(new { error = "A managed table needs at least one column." });
            var stored = Find(ns, table) ?? Table(ns, table, null);
            var now = DateTime.UtcNow;
            var old = stored.Definition;
            stored.Definition = new ManagedTableDefinitionInfo(ns, table, request.Scope, old?.Visibility ?? "private", (old?.Version ?? 0) + 1, old?.PhysicalSchema ?? ns,
                old?.PhysicalTable ?? table, request.DisplayName, request.Description, request.MergeStrategy, request.SoftDelete, request.ClockProtection,
                request.PrimaryDisplayField ?? request.ColumnDefinitions[0].Name, request.SearchableFields, old?.AdditiveFields ?? [], request.DefaultSortField,
                request.DefaultSortDescending, old?.SchemaHint, request.MaxRowsPerUser, request.HistoryMode, request.ColumnDefinitions, old?.Indexes ?? [], old?.CreatedAt ?? now, now);
            return Results.Ok(stored.Definition);
        }));
        api.MapDelete("/managed-tables/{ns}/{table}", (string ns, string table) => Locked(() =>
            Find(ns, table) is { Definition: not null } t && _tables.Remove(t) ? Results.NoContent() : Results.NotFound()));
        api.MapGet("/users/{userId}/summary", (string userId) => Locked(() =>
        {
            var packages = _tables.GroupBy(t => t.Namespace).Select(group => new UserDataPackageSummary(group.Key, [.. group
                    .Select(t => (t.TableName, Rows: t.Rows.Where(row => row.UserId == userId && !row.IsDeleted).ToList()))
                    .Where(t => t.Rows.Count > 0)
                    .Select(t => new UserDataTableSummary(t.TableName, t.Rows.Count, t.Rows.Max(row => row.UpdatedAt)))]))
                .Where(package => package.Tables.Count > 0)
                .ToList();
            return Results.Ok(new UserDataSummary(userId, packages.Sum(p => p.Tables.Sum(t => t.RowCount)), packages));
        }));
    }

    private IResult Locked(Func<IResult> action)
    {
        lock (_gate) return action();
    }
}
