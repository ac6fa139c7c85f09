/*
 * maps one route path with two verbs, both reading and writing the preference through the static
 * GraphicsChoice rather than an injected service, so every request shares the same stored value.
 * The POST is the only path that can raise GraphicsChoice.Changed.
 */
using Microsoft.AspNetCore.Builder;

namespace Belvonia.Tools.Server;

/// <summary>
/// the embedded browser's render mode (gpu or cpu, kept by GraphicsChoice), read and set by the
/// page over the web API.
/// </summary>
public static class GraphicsEndpoints
{
    /// <summary>map the render-mode routes onto the web app.</summary>
    public static void MapGraphics(this WebApplication app)
    {
        // current preference.
        app.MapGet("/api/graphics", () => Results.Ok(new
        {
            mode = GraphicsChoice.Read()
        }));

        // set it: the posted mode goes through GraphicsChoice.Normalize before it's saved. when the
        // saved choice changed, GraphicsChoice.Changed is raised shortly after, and the reply says
        // whether a restart follows.
        app.MapPost("/api/graphics", (GraphicsBody? body) =>
        {
            var mode = GraphicsChoice.Normalize(body?.Mode);
            var saved = GraphicsChoice.Save(mode);
            if (saved)
            {
                // the raise runs on a discarded task so this request returns without waiting, and
                // an exception thrown inside it is never seen here.
                _ = Task.Run(async () =>
                {
                    // with the 400 ms wait, the reply has normally left before handlers of Changed
                    // run.
                    await Task.Delay(400);
                    GraphicsChoice.RaiseChanged();
                });
            }
            // restart mirrors saved, so posting the value already stored gives restart false and
            // raises nothing; mode here is the normalized value, not the raw posted one.
            return Results.Ok(new { mode, restart = saved });
        }).DisableAntiforgery();
    }
}
