/*
 * Serves a session car's doors: the GET reads door data from one of the yft files matching the
 * scene's model, and the POST applies angle edits to every matching yft and returns the changed
 * files in a zip. Both handlers look the session up first and answer 404 once it is gone, then
 * build the same target list with Targets. The save also sends notes and per-door angle checks in
 * URI-escaped response headers alongside the zip.
 */
using System.IO.Compression;
using System.Text.Json;
using Belvonia.Tools.Core.Doors;
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Server;

public static class DoorEndpoints
{
    /// <summary>
    /// Keeps only the session's yfts whose model name, as LiveryEngine.ModelName derives it, equals
    /// the scene's model ignoring case, so the list may be empty.
    /// </summary>
    private static List<(string Name, byte[] Data)> Targets(SirenSession session) =>
        session.Yfts.Where(y => string.Equals(LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase))
            .Select(y => (y.Name, y.Data)).ToList();

    public static void MapDoors(this WebApplication app)
    {
        // GET /api/doors/{sessionId}. The doors read from the car's yft.
        app.MapGet("/api/doors/{sessionId:guid}", (Guid sessionId, SirenSessionStore sessions, ILogger<SirenSessionStore> logger) =>
        {
            SirenSession? session = sessions.Find(sessionId);
            if (session is null) return Results.NotFound(new { error = "The session ended. Open the car again." });

            List<(string Name, byte[] Data)> targets = Targets(session);
            (string Name, byte[] Data) source = targets.FirstOrDefault(y => !y.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase));
            if (source.Data is null) source = targets.FirstOrDefault();
            if (source.Data is null) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            // InvalidDataException messages reach the client as they are; any other failure is
            // logged and replaced by a generic message.
            try { return Results.Ok(DoorEngine.Inspect(source.Data, source.Name)); }
            catch (InvalidDataException e) { return Results.BadRequest(new { error = e.Message }); }
            catch (Exception e)
            {
                logger.LogError(e, "Door check failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The doors couldn't be read on this car." });
            }
        });

        // POST /api/doors/{sessionId}/save. The edited angles, returned as a zip.
        app.MapPost("/api/doors/{sessionId:guid}/save",
            (Guid sessionId, DoorSaveRequest body, SirenSessionStore sessions, HttpResponse response, ILogger<SirenSessionStore> logger) =>
            {
                SirenSession? session = sessions.Find(sessionId);
                if (session is null) return Results.NotFound(new { error = "The session ended. Open the car again." });

                List<(string Name, byte[] Data)> targets = Targets(session);
                if (targets.Count == 0) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

                try
                {
                    DoorResult result = DoorEngine.Apply(targets, body.Edits ?? []);
                    // Maps result file names to the zip entry paths the client asked for, ignoring
                    // case, and a file without a mapping keeps its own name. Keys in Paths that
                    // differ only by case make this constructor throw, which ends in the generic
                    // save error.
                    Dictionary<string, string> names = new(body.Paths ?? new(), StringComparer.OrdinalIgnoreCase);
                    using MemoryStream mem = new();
                    // leaveOpen is true and the zip is disposed before ToArray, so the finished
                    // archive is still readable in mem when it is copied out.
                    using (ZipArchive zip = new(mem, ZipArchiveMode.Create, true))
                    {
                        foreach (LiveryFile file in result.Files)
                        {
                            using Stream stream = zip.CreateEntry(names.GetValueOrDefault(file.Name) ?? file.Name, CompressionLevel.Fastest).Open();
                            stream.Write(file.Data);
                        }
                    }
                    var checks = result.Checks.Select(c => new { file = c.File, name = c.Name, degrees = c.Degrees });
                    // Escaped because header values can't carry the raw newlines that join the
                    // notes.
                    response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
                    response.Headers["X-Belvonia-Checks"] = Uri.EscapeDataString(JsonSerializer.Serialize(checks));
                    return Results.File(mem.ToArray(), "application/zip", session.Scene.Model + "_doors.zip");
                }
                catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
                {
                    return Results.BadRequest(new { error = e.Message });
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Door save failed for {Model}", session.Scene.Model);
                    return Results.BadRequest(new { error = "The door angles didn't save." });
                }
            }).DisableAntiforgery();
    }
}
