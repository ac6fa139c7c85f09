/*
 * Serves a session car's exhaust points: the GET reads them from one yft matching the scene's
 * model, and the POST applies exhaust edits to every matching yft and returns the changed files in
 * a zip. Both handlers find the session first, answering 404 once it has ended, and build their
 * file list through Targets. The save reports notes, per-point checks and the counts of moved and
 * added points in response headers next to the zip.
 */
using System.IO.Compression;
using Belvonia.Tools.Core.Exhaust;
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Server
{
    /// <summary>
    /// Body of the exhaust save. Either member may be null, since the handler substitutes an empty
    /// array and an empty map; Paths maps a result file name to its entry path in the zip.
    /// </summary>
    public sealed record ExhaustSaveRequest(ExhaustEdit[] Edits, Dictionary<string, string> Paths);

    public static class ExhaustEndpoints
    {
        /// <summary>
        /// Keeps only the session's yfts whose model name from LiveryEngine.ModelName equals the
        /// scene's model ignoring case; an empty list means the car's files aren't loaded.
        /// </summary>
        private static List<(string Name, byte[] Data)> Targets(SirenSession session) =>
            session.Yfts
                .Where(y => string.Equals(LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase))
                .Select(y => (y.Name, y.Data)).ToList();

        public static void MapExhaust(this WebApplication app)
        {
            // GET /api/exhaust/{sessionId}. The exhaust read from the car's yft.
            app.MapGet("/api/exhaust/{sessionId:guid}", (Guid sessionId, SirenSessionStore sessions, ILogger<SirenSessionStore> logger) =>
            {
                SirenSession? session = sessions.Find(sessionId);
                if (session is null) return Results.NotFound(new { error = "The session ended. Open the car again." });

                List<(string Name, byte[] Data)> targets = Targets(session);
                (string Name, byte[] Data) source = targets.FirstOrDefault(y => !y.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase));
                if (source.Data is null) source = targets.FirstOrDefault();
                if (source.Data is null) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

                try { return Results.Ok(ExhaustEngine.Inspect(source.Data, source.Name)); }
                catch (InvalidDataException e) { return Results.BadRequest(new { error = e.Message }); }
                catch (Exception e)
                {
                    logger.LogError(e, "Exhaust check failed for {Model}", session.Scene.Model);
                    return Results.BadRequest(new { error = "The exhaust bones couldn't be read on this car." });
                }
            });

            // POST /api/exhaust/{sessionId}/save. The edited exhaust, returned as a zip.
            app.MapPost("/api/exhaust/{sessionId:guid}/save",
                (Guid sessionId, ExhaustSaveRequest body, SirenSessionStore sessions, HttpResponse response, ILogger<SirenSessionStore> logger) =>
                {
                    SirenSession? session = sessions.Find(sessionId);
                    if (session is null) return Results.NotFound(new { error = "The session ended. Open the car again." });

                    List<(string Name, byte[] Data)> targets = Targets(session);
                    if (targets.Count == 0) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

                    try
                    {
                        // All matching yfts go to the engine together, so the zip can hold several
                        // edited files.
                        ExhaustResult result = ExhaustEngine.Apply(targets, body.Edits ?? []);
                        // Lookups ignore case; a file with no mapping is stored under its own
                        // name, and Paths keys differing only by case make this throw into the
                        // generic error.
                        Dictionary<string, string> names = new(body.Paths ?? new(), StringComparer.OrdinalIgnoreCase);
                        using MemoryStream mem = new();
                        // The zip leaves mem open and is disposed before ToArray, so the finished
                        // archive is complete when it is copied.
                        using (ZipArchive zip = new(mem, ZipArchiveMode.Create, true))
                        {
                            foreach (LiveryFile file in result.Files)
                            {
                                using Stream stream = zip.CreateEntry(names.GetValueOrDefault(file.Name) ?? file.Name, CompressionLevel.Fastest).Open();
                                stream.Write(file.Data);
                            }
                        }
                        // System.Text.Json rejects NaN and infinities by default, so an offset
                        // that isn't finite goes out as -1: an Off of NaN appears as off -1 in the
                        // header.
                        var checks = result.Checks.Select(c => new { file = c.File, name = c.Name, off = float.IsFinite(c.Off) ? c.Off : -1f, turn = c.Turn, tag = c.Tag });
                        // URI-escaped because the newline-joined notes and the JSON can't go into
                        // a header value raw.
                        response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
                        response.Headers["X-Belvonia-Checks"] = Uri.EscapeDataString(System.Text.Json.JsonSerializer.Serialize(checks));
                        // Plain integer strings, so these two headers need no escaping.
                        response.Headers["X-Belvonia-Moved"] = result.Moved.ToString();
                        response.Headers["X-Belvonia-Added"] = result.Added.ToString();
                        return Results.File(mem.ToArray(), "application/zip", session.Scene.Model + "_exhaust.zip");
                    }
                    catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
                    {
                        // Only these two exception types pass their message on to the user.
                        return Results.BadRequest(new { error = e.Message });
                    }
                    catch (Exception e)
                    {
                        // Other failures are logged with the model name and the user gets a
                        // generic message.
                        logger.LogError(e, "Exhaust save failed for {Model}", session.Scene.Model);
                        return Results.BadRequest(new { error = "The exhaust bones didn't save." });
                    }
                }).DisableAntiforgery();
        }
    }
}
