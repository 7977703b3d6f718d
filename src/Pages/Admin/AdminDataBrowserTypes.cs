using BrinoRex.Identity.Admin.Models;

namespace BrinoRex.Admin.Pages.Admin;

/// <summary>A page of rows the data grid asks for.</summary>
public sealed record AdminDataGridRequest(int StartIndex, int? Count, string? SortField, bool? SortDescending);

/// <summary>The rows of one grid page and the count of all matching rows.</summary>
public sealed record AdminDataGridPage(List<DataRow> Items, int TotalCount);

/// <summary>A user the filter box can offer, named by their shared profile when one is known.</summary>
public sealed record UserFilterSuggestion(string UserId, string? DisplayName, string? Email, string? Username, string? AvatarUrl);
