namespace BrinoRex.Identity.Admin.Models;

public sealed class AdminUser
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public bool Enabled { get; set; } = true;
    public bool EmailVerified { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public List<string> Roles { get; set; } = [];
}

public sealed class AdminRole
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsComposite { get; set; }
    public bool IsSystem { get; set; }
}

public sealed class AdminGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public int SubGroupCount { get; set; }
    public List<AdminGroup> SubGroups { get; set; } = [];

    public bool HasChildren => SubGroupCount > 0 || SubGroups.Count > 0;
}

/// <summary>One page of a longer list, with the count of the whole list.</summary>
public sealed class PagedResult<T>
{
    public List<T> Items { get; init; } = [];
    public int TotalCount { get; init; }
}

/// <summary>The outcome of a connection test against a saved server.</summary>
public sealed class ConnectionTestResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public TimeSpan? Latency { get; init; }

    public static ConnectionTestResult Succeeded(string message, TimeSpan latency) => new() { Success = true, Message = message, Latency = latency };

    public static ConnectionTestResult Failed(string message) => new() { Success = false, Message = message };
}

/// <summary>A client registered on a server, with its secret when it has one (shown once).</summary>
public sealed record BrinoRexClientProvisioningResult(string ClientId, string? ClientSecret);
