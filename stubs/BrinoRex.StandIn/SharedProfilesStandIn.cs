// Stand-in for the data server's shared-profile lookup (/dataserver/api/shared-profiles/lookup):
// the demo users' profiles, answered for the ids asked for. Signed-in callers only.
using BrinoRex.Identity.Admin.Models;
using BrinoRex.Identity.Builtin;

namespace BrinoRex.StandIn;

public static class SharedProfilesStandIn
{
    public sealed record LookupRequest(string[]? UserIds);

    public static void MapSharedProfilesStandIn(this WebApplication app)
        => app.MapPost("/dataserver/api/shared-profiles/lookup", (HttpRequest http, LookupRequest request) =>
            DevToken.ReadCaller(http) is null
                ? Results.Unauthorized()
                : Results.Ok(DemoUsers.GetAll()
                    .Where(user => request.UserIds?.Contains(user.UserId) == true)
                    .Select(user => new SharedProfileLookupResult(user.UserId, user.DisplayName, user.Email, user.UserId, user.AvatarUrl))));
}
