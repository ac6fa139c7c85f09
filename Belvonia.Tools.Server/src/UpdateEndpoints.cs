/*
 * Reports, checks and installs releases from the feed in the Updates:Feed setting, through
 * UpdateCheck. Reachable before activation. A feed that is neither https nor a local folder is
 * refused.
 */
using Belvonia.Tools.Server.Desktop;

namespace Belvonia.Tools.Server;

public static class UpdateEndpoints
{
    public static void MapUpdates(this WebApplication app)
    {
        app.MapGet("/api/updates", (IConfiguration config) =>
            Feed(config, out var refused) is var feed && refused ? Refused() : Results.Ok(UpdateCheck.Peek(feed)));

        app.MapPost("/api/updates/check", async (IConfiguration config) =>
            Feed(config, out var refused) is var feed && refused ? Refused() : Results.Ok(await UpdateCheck.CheckAsync(feed)));

        app.MapPost("/api/updates/install", async (IConfiguration config) =>
            Feed(config, out var refused) is var feed && refused ? Refused() : Results.Ok(await UpdateCheck.InstallAsync(feed)));
    }

    private static string? Feed(IConfiguration config, out bool refused)
    {
        var feed = UpdateCheck.FeedFromConfig(config);
        refused = feed is not null && !UpdateCheck.FeedAllowed(feed);
        return feed;
    }

    private static IResult Refused() =>
        Results.BadRequest(new { error = "The update feed must be an https address or a folder." });
}
