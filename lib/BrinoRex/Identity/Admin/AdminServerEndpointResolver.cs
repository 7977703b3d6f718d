namespace BrinoRex.Identity.Admin;

/// <summary>
/// Works out a data server's base URL and a shared-profile API URL; the shared-profile API of a
/// data server lives at <c>{base}/api/shared-profiles</c>.
/// </summary>
public static class AdminServerEndpointResolver
{
    private const string SharedProfilePath = "/api/shared-profiles";

    /// <summary>
    /// The data server URL as given, or else the one the main or shared-profile API stands on.
    /// </summary>
    public static string? ResolveDataServerUrl(string? dataServerApi, string? mainOrSharedProfileApi)
    {
        if (!string.IsNullOrWhiteSpace(dataServerApi))
        {
            return dataServerApi.Trim().TrimEnd('/');
        }

        if (string.IsNullOrWhiteSpace(mainOrSharedProfileApi))
        {
            return null;
        }

        var url = mainOrSharedProfileApi.Trim().TrimEnd('/');
        return url.EndsWith(SharedProfilePath, StringComparison.OrdinalIgnoreCase)
            ? url[..^SharedProfilePath.Length]
            : url;
    }

    public static string? NormalizeSharedProfileUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var trimmed = url.Trim().TrimEnd('/');
        return trimmed.EndsWith(SharedProfilePath, StringComparison.OrdinalIgnoreCase) ? trimmed : trimmed + SharedProfilePath;
    }
}
