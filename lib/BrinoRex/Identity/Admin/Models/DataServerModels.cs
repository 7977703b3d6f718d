/*
 * Declares the records and the options class that the data server's admin API exchanges as
 * camelCase JSON. They cover namespaces, tables with their columns and indexes, stored rows and
 * their history, pages of rows, per-user summaries and shared-profile lookups. Row payloads are
 * kept as JsonElement, so table data of any shape passes through without a typed model. Apart from
 * a few parameter defaults, the types carry no behaviour. ManagedTableUpsertRequest holds a subset
 * of ManagedTableDefinitionInfo's fields and leaves out the version, the physical names, the
 * indexes and the timestamps.
 */
using System.Text.Json;

namespace BrinoRex.Identity.Admin.Models;

// The data server's admin API shapes (camelCase JSON).

public sealed record NamespaceInfo(string Namespace, int TableCount, long UserDataRows, long AppDataRows);

/// <summary>
/// Required defaults to false, so a column given only a name and a type is optional.
/// </summary>
public sealed record ColumnDefinitionInfo(string Name, string Type, bool Required = false);

public sealed record QueryableFieldInfo(string FieldKey, string Type, bool Filterable, bool Sortable, List<string>? Operators);

public sealed record TableIndexInfo(string Name, List<string> Fields, bool Unique);

/// <summary>
/// Most settings here are nullable, unlike in ManagedTableDefinitionInfo, while the row counts and
/// IsManaged are always present.
/// </summary>
public sealed record TableInfo(
    string TableName,
    string? DisplayName,
    string? Description,
    string? Scope,
    string? PhysicalSchema,
    string? PhysicalTable,
    string? MergeStrategy,
    bool? SoftDelete,
    bool? ClockProtection,
    string? PrimaryDisplayField,
    List<string>? SearchableFields,
    List<string>? AdditiveFields,
    string? DefaultSortField,
    bool? DefaultSortDescending,
    string? SchemaHint,
    List<ColumnDefinitionInfo>? ColumnDefinitions,
    List<QueryableFieldInfo>? QueryableFields,
    long UserDataRows,
    long AppDataRows,
    bool IsManaged);

public sealed record TableUserInfo(string UserId, int RowCount);

/// <summary>One stored row: its owner (none for app data), payload and bookkeeping.</summary>
public sealed record DataRow(
    string RowId,
    string? UserId,
    string Source,
    JsonElement Data,
    int Version,
    bool IsDeleted,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>
/// Data is the row's payload at this Version, kept as a raw JsonElement.
/// </summary>
public sealed record DataHistoryRow(string RowId, int Version, string Operation, JsonElement Data, DateTime ChangedAt);

public sealed record DataPage(List<DataRow> Items, int TotalCount);

public sealed record DataFieldFilter(string Field, string Operator, string Value);

/// <summary>Which rows to read: owner, row, source (all, user or app), text, filters, sort and page.</summary>
public sealed class DataQueryOptions(
    string? userId = null,
    string? rowId = null,
    string? source = null,
    string? search = null,
    bool includeDeleted = false,
    int skip = 0,
    int take = 50,
    List<DataFieldFilter>? filters = null,
    string? sortField = null,
    bool sortDescending = false)
{
    /// <summary>
    /// The primary-constructor parameters are copied into get-only properties, so the options
    /// cannot change after they are built. By default the query reads the first 50 rows (Skip 0,
    /// Take 50).
    /// </summary>
    public string? UserId { get; } = userId;
    public string? RowId { get; } = rowId;
    public string? Source { get; } = source;
    public string? Search { get; } = search;
    public bool IncludeDeleted { get; } = includeDeleted;
    public int Skip { get; } = skip;
    public int Take { get; } = take;
    /// <summary>
    /// Filters holds the list reference that was passed in, not a copy, so changing that list later
    /// changes what these options describe.
    /// </summary>
    public List<DataFieldFilter>? Filters { get; } = filters;
    public string? SortField { get; } = sortField;
    public bool SortDescending { get; } = sortDescending;
}

/// <summary>A managed table's contract; HistoryMode "snapshot" keeps every version of a row.</summary>
public sealed record ManagedTableDefinitionInfo(
    string Namespace,
    string TableName,
    string Scope,
    string Visibility,
    int Version,
    string PhysicalSchema,
    string PhysicalTable,
    string? DisplayName,
    string? Description,
    string MergeStrategy,
    bool SoftDelete,
    bool ClockProtection,
    string? PrimaryDisplayField,
    List<string>? SearchableFields,
    List<string>? AdditiveFields,
    string? DefaultSortField,
    bool DefaultSortDescending,
    string? SchemaHint,
    int? MaxRowsPerUser,
    string HistoryMode,
    List<ColumnDefinitionInfo>? ColumnDefinitions,
    List<TableIndexInfo> Indexes,
    DateTime CreatedAt,
    DateTime UpdatedAt);

/// <summary>What the managed-table editor saves.</summary>
public sealed record ManagedTableUpsertRequest(
    string Namespace,
    string TableName,
    string Scope,
    string? DisplayName,
    string? Description,
    string MergeStrategy,
    bool SoftDelete,
    bool ClockProtection,
    string? PrimaryDisplayField,
    List<string> SearchableFields,
    string? DefaultSortField,
    bool DefaultSortDescending,
    int? MaxRowsPerUser,
    string HistoryMode,
    List<ColumnDefinitionInfo> ColumnDefinitions);

/// <summary>
/// These are counts for the whole data server; LoadedModules is exposed read-only, unlike the List
/// fields in the other records.
/// </summary>
public sealed record DataServerOverview(
    int NamespaceCount,
    int TableCount,
    int ManagedTableCount,
    int UserCount,
    long UserDataRows,
    long AppDataRows,
    IReadOnlyList<string> LoadedModules);

public sealed record UserDataTableSummary(string TableName, int RowCount, DateTime? LastUpdatedAt);

public sealed record UserDataPackageSummary(string PackageName, List<UserDataTableSummary> Tables);

/// <summary>
/// Rows are grouped by package and then by table, and TotalRows is supplied as is rather than
/// summed from the tables.
/// </summary>
public sealed record UserDataSummary(string UserId, int TotalRows, List<UserDataPackageSummary> Packages);

/// <summary>
/// Only UserId is non-nullable; any other profile field may be null.
/// </summary>
public sealed record SharedProfileLookupResult(string UserId, string? DisplayName, string? Email, string? Username, string? AvatarUrl);
