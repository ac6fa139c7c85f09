/*
 * Serves the window editor for one open session. A GET reads the window details from the car's
 * main model. A POST applies the chosen tint, armour, glass and collision settings to every
 * matching model file and returns the results as a zip, with notes in a header. Session lookup,
 * file choice and zip building follow the same steps as the widebody endpoints.
 */
using System.IO.Compression;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Windows;

namespace Belvonia.Tools.Server;

/// <summary>
/// Body of the save POST. Tint and armour are keyed by name, and Paths maps output file names to
/// paths inside the zip. Each map may be null and is then treated as empty.
/// </summary>
public sealed record WindowsSaveRequest(
    Dictionary<string, float>? Tint,
    Dictionary<string, string>? Armor,
    bool ClearInner,
    bool GlassLast,
    bool RebuildCollision,
    bool FixNames,
    float? CollisionInflate,
    Dictionary<string, string>? Paths);

public static class WindowsEndpoints
{
    private static List<(string Name, byte[] Data)> Targets(SirenSession session) =>
        session.Yfts.Where(y => string.Equals(
            LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase))
                .Select(y => (y.Name, y.Data)).ToList();

    public static void MapWindows(this WebApplication app)
    {
        app.MapGet("/api/windows/{sessionId:guid}",
            (Guid sessionId, SirenSessionStore sessions, ILogger<SirenSessionStore> logger) =>
        {
            var session = sessions.Find(sessionId);
            if (session == null) return Results.NotFound(new { error = "The session ended. Open the car again." });

            var targets = Targets(session);
            // Falls back to a _hi.yft file only when no other matching file exists. A default
            // tuple's null Data means none was found.
            var main = targets.FirstOrDefault(y => !y.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase));
            if (main.Data == null) main = targets.FirstOrDefault();
            if (main.Data == null) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            try { return Results.Ok(WindowsEngine.Inspect(main.Data, main.Name)); }
            catch (InvalidDataException ex) { return Results.BadRequest(new { error = ex.Message }); }
            catch (Exception ex)
            {
                logger.LogError(ex, "Window check failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The windows couldn't be read on this car." });
            }
        });

        app.MapPost("/api/windows/{sessionId:guid}/save",
            (Guid sessionId, WindowsSaveRequest body, SirenSessionStore sessions, HttpResponse response, ILogger<SirenSessionStore> logger) =>
        {
            var session = sessions.Find(sessionId);
            if (session == null) return Results.NotFound(new { error = "The session ended. Open the car again." });

            // Only glass and bulletproof armor ride along.
            var armor = (body.Armor ?? [])
                .Where(a => a.Value is "glass" or "bulletproof")
                .ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase);
            // Armour keys match ignoring case, but values must be exactly glass or bulletproof, so
            // Glass is dropped. The tint copy also ignores key case.
            var tint = new Dictionary<string, float>(body.Tint ?? [], StringComparer.OrdinalIgnoreCase);

            var targets = Targets(session);
            if (targets.Count == 0) return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            try
            {
                // A missing CollisionInflate defaults to 0.012. The flags pass through as sent.
                var result = WindowsEngine.Apply(targets, new WindowsEdit(
                    tint, armor, body.ClearInner, body.GlassLast, body.RebuildCollision, body.FixNames,
                    body.CollisionInflate ?? 0.012f));

                var paths = new Dictionary<string, string>(body.Paths ?? [], StringComparer.OrdinalIgnoreCase);
                using var zipStream = new MemoryStream();
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var f in result.Files)
                    {
                        // Each entry goes to the client's path for that file when one is given,
                        // otherwise under the file's own name.
                        using var entry = zip.CreateEntry(paths.GetValueOrDefault(f.Name) ?? f.Name,
                            CompressionLevel.Fastest).Open();
                        entry.Write(f.Data);
                    }
                }

                // Notes are newline-joined and escaped to fit one header. No moved count is sent
                // here.
                response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
                return Results.File(zipStream.ToArray(), "application/zip", $"{session.Scene.Model}_windows.zip");
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // Data and operation errors keep their message for the user; other failures are
                // logged with the model name and answered with a general message.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Windows save failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The windows didn't save." });
            }
        }).DisableAntiforgery();
    }
}
