/*
 * Serves a lighting report and a lights save for the model loaded in a siren session, both keyed
 * by the session id in the route. Both handlers look the session up and narrow its yfts through
 * Targets to those whose model name matches the scene's model. They answer 404 when the session is
 * gone and 400 when no matching yft exists. The report inspects one yft, preferring a non-_hi one,
 * while the save passes every matching yft and the edits to LightsEngine.Apply and zips what comes
 * back. Engine errors of the expected kinds return their own message, and anything else is logged
 * and replaced by a fixed one.
 */
using System.IO.Compression;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Lights;

namespace Belvonia.Tools.Server;

/// <summary>
/// Get the car in, step the lights up, hand it back.
///
/// The car the upload found is already loaded into siren's session, so there's no
/// need to send it again: inspect works off the same yft:*/liv:* every tab reads.
/// </summary>
public static class LightsEndpoints
{
    /// <summary>
    /// The cars this touches: the yfts in siren's session that belong to the
    /// session's own model (its main yft and its _hi twin).
    /// </summary>
    private static List<(string Name, byte[] Data)> Targets(SirenSession session) =>
        session.Yfts
            .Where(y => LiveryEngine.ModelName(y.Name)
                .Equals(session.Scene.Model, StringComparison.OrdinalIgnoreCase))
            .Select(y => (y.Name, y.Data))
            .ToList();

    public static void MapLights(this WebApplication app)
    {
        // The report the tab shows before anything's changed. No argument — it runs
        // against whatever siren already has loaded, preferring the non-_hi yft.
        app.MapGet("/api/lights/{sessionId:guid}", (
            Guid sessionId,
            SirenSessionStore sessions,
            ILogger<SirenSessionStore> logger) =>
        {
            var session = sessions.Find(sessionId);
            if (session == null)
                return Results.NotFound(new { error = "The session ended. Open the car again." });

            var targets = Targets(session);
            // FirstOrDefault on a list of tuples yields a default tuple rather than null, so a
            // miss shows up as Data being null; when only a _hi yft is present, the second lookup
            // falls back to it.
            var target = targets.FirstOrDefault(y => !y.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase));
            if (target.Data == null)
                target = targets.FirstOrDefault();
            if (target.Data == null)
                return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            try
            {
                return Results.Ok(LightsEngine.Inspect(target.Data, target.Name));
            }
            catch (InvalidDataException ex)
            {
                // Messages from an InvalidDataException go straight back to the user, while any
                // other failure is logged and answered with fixed text.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Light check failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The lights couldn't be read on this car." });
            }
        });

        // The applied car comes back as a zip — one upload can carry the car's own yft
        // and its _hi twin together, and a single file can't. The notes and the moved
        // count ride along in headers.
        app.MapPost("/api/lights/{sessionId:guid}/save", (
            Guid sessionId,
            LightsSaveRequest body,
            SirenSessionStore sessions,
            HttpResponse response,
            ILogger<SirenSessionStore> logger) =>
        {
            var session = sessions.Find(sessionId);
            if (session == null)
                return Results.NotFound(new { error = "The session ended. Open the car again." });

            var targets = Targets(session);
            if (targets.Count == 0)
                return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            try
            {
                // Null edits become an empty list, so Apply still runs and returns the files.
                var result = LightsEngine.Apply(targets, body.Edits ?? []);

                // Each file back out under the name the user asked for. The rename map is
                // what `body.Paths` carried.
                var asked = new Dictionary<string, string>(body.Paths ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                using var ms = new MemoryStream();
                // leaveOpen is true so ms survives disposing the archive, and the archive has to
                // be disposed before ms.ToArray because disposing writes the zip's central
                // directory.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var f in result.Files)
                    {
                        using var entry = zip.CreateEntry(
                            asked.GetValueOrDefault(f.Name) ?? f.Name, CompressionLevel.Fastest).Open();
                        entry.Write(f.Data);
                    }
                }

                // Header values can't hold line breaks, so the joined notes are percent-encoded,
                // for example "a\nb" becomes "a%0Ab", and the client has to decode them.
                response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
                response.Headers["X-Belvonia-Moved"] = result.Changed.ToString();
                return Results.File(ms.ToArray(), "application/zip", session.Scene.Model + "_lights.zip");
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // Both exception kinds here carry a message from the engine, and it is returned as
                // is.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Lights save failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The lights didn't save." });
            }
        }).DisableAntiforgery();
    }
}
