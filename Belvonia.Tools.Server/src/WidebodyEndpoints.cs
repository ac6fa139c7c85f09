/*
 * Serves the widebody editor for one open session. A GET finds the wheel arches on the car's main
 * model and returns them with its collision body and shell. A POST checks the chosen flares,
 * widens every matching model file through WidebodyEngine and returns the rewritten files as a
 * zip. Both endpoints look the session up first and answer 404 once it has ended.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Widebody;
using Belvonia.Tools.Core.Wheels;

namespace Belvonia.Tools.Server;

public static class WidebodyEndpoints
{
    // The searched arches, by session.
    private static readonly ConcurrentDictionary<Guid, IReadOnlyList<WidebodyArch>> Found = new();

    /// <summary>
    /// Keeps only the session's yft files whose model name matches the scene's model, ignoring
    /// case.
    /// </summary>
    private static List<(string Name, byte[] Data)> Targets(SirenSession session) =>
        session.Yfts.Where(y => string.Equals(
            LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase))
                .Select(y => (y.Name, y.Data)).ToList();

    public static void MapWidebody(this WebApplication app)
    {
        app.MapGet("/api/widebody/{sessionId:guid}/arches",
            (Guid sessionId, SirenSessionStore sessions, ILogger<SirenSessionStore> logger) =>
        {
            // Drop the arches of sessions that have ended.
            foreach (var id in Found.Keys)
                if (sessions.Find(id) == null) Found.TryRemove(id, out _);

            var session = sessions.Find(sessionId);
            if (session == null) return Results.NotFound(new { error = "The session ended. Open the car again." });

            // Search the main model if there is one.
            var targets = Targets(session);
            // Prefers a file not ending in _hi.yft and falls back to a _hi file only when nothing
            // else matches. FirstOrDefault on a tuple list yields a default tuple, so a null Data
            // means no file was found.
            var main = targets.FirstOrDefault(t => !t.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase));
            if (main.Data == null) main = targets.FirstOrDefault();
            if (main.Data == null) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            try
            {
                var found = Found.GetOrAdd(sessionId, _ => WidebodyEngine.Arches(main.Data, main.Name));
                var (body, shell) = WheelEngine.Collision(main.Data, main.Name);
                return Results.Ok(new { arches = found, body, shell });
            }
            catch (InvalidDataException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (Exception ex)
            {
                logger.LogError(ex, "Arch search failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The wheel arches couldn't be found on this car." });
            }
        });

        app.MapPost("/api/widebody/{sessionId:guid}/save",
            (Guid sessionId, WidebodySaveRequest body, SirenSessionStore sessions, HttpResponse response, ILogger<SirenSessionStore> logger) =>
        {
            var session = sessions.Find(sessionId);
            if (session == null) return Results.NotFound(new { error = "The session ended. Open the car again." });

            // An arch without at least two points, or with a width, spread or wheel
            // shift out of range, is dropped.
            var flares = (body.Flares ?? [])
                .Where(f => f.Points is { Length: >= 2 }
                    && f.Points.All(p => p != null && p.Length == 3)
                    && f.Width > -0.5f && f.Width < 0.5f
                    && f.Spread > 0f && f.Spread < 1.5f
                    && f.Wheels > -0.5f && f.Wheels < 0.5f)
                .Select(f => new WidebodyFlare(f.Points, f.Outer, f.Width, f.Spread, f.Wheels, f.WheelBones))
                .ToList();
            // The bounds above are exclusive, so a width of exactly 0.5 or a spread of 0 drops
            // that arch, while a width of 0.49 with a spread of 1.2 passes.
            if (flares.Count == 0) return Results.BadRequest(new { error = "Pick an arch and give it some width first." });

            var targets = Targets(session);
            if (targets.Count == 0) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            try
            {
                // A missing shape becomes smooth, and a depth of zero or below becomes 0.30, so an
                // omitted depth still gives a usable value.
                var result = WidebodyEngine.Apply(new WidebodyInput(
                    targets, flares, body.Shape ?? "smooth", body.Depth > 0 ? body.Depth : 0.30f));

                // Maps each output file name to its path inside the zip, ignoring case. A file
                // with no entry keeps its own name.
                var paths = new Dictionary<string, string>(body.Paths ?? [], StringComparer.OrdinalIgnoreCase);
                using var zipStream = new MemoryStream();
                // leaveOpen keeps the memory stream usable after the archive is disposed. The
                // archive must be disposed before ToArray so the finished zip is in the stream.
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var f in result.Files)
                    {
                        using var entry = zip.CreateEntry(paths.GetValueOrDefault(f.Name) ?? f.Name,
                            CompressionLevel.Fastest).Open();
                        entry.Write(f.Data);
                    }
                }

                // The notes are joined with newlines and percent-escaped so they fit in a single
                // header value; the client has to unescape them.
                response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
                response.Headers["X-Belvonia-Moved"] = result.Moved.ToString();
                return Results.File(zipStream.ToArray(), "application/zip", $"{session.Scene.Model}_widebody.zip");
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // Data and operation errors pass their message to the user; any other failure is
                // logged and answered with a general message.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Widebody save failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The widebody didn't save." });
            }
        }).DisableAntiforgery();
    }
}
