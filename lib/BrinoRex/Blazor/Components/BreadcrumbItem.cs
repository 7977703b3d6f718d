namespace BrinoRex.Blazor.Components;

public sealed record BreadcrumbItem(string Text, string? Href = null);
