/*
 * The strip export: cuts the picked parts out of the session's model (and its high-detail model)
 * through StripEngine.Apply, then puts the placed logos on the cut files and into the car's ytd
 * through EmblemEngine.Apply. The files come back in one zip, the notes in a response header.
 */
using System.IO.Compression;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Strip;

namespace Belvonia.Tools.Server;

public static partial class StripEndpoints
{
    private static IResult Export(Guid id, EmblemExportRequest body, StripSessionStore store, HttpResponse response,
        ILogger<StripSessionStore> logger)
    {
        var session = store.Find(id);
        if (session is null) return Results.NotFound(new { error = Expired });

        LiveryUpload yft;
        LiveryUpload? hi;
        lock (session.Gate) (yft, hi) = (session.Yft, session.Hi);
        try
        {
            // Logos alone leave the model uncut, so the session's files go to the logos as they are.
            var cut = (body.Cuts ?? []).Length > 0 || (body.Emblems ?? []).Length == 0;
            var result = cut
                ? StripEngine.Apply(new StripInput(yft.Name, yft.Data, hi?.Name, hi?.Data, body.Cuts ?? [], body.Fill, body.Bridges))
                : new StripResult(new[] { yft, hi }.OfType<LiveryUpload>().Select(f => new LiveryFile(f.Name, f.Data)).ToList(), 0, 0, []);
            var files = result.Files.ToList();
            var notes = result.Notes.ToList();

            // A place without a size or bone takes the picker's defaults.
            var places = (body.Emblems ?? [])
                .Select(e => new EmblemPlace(e.Badge, e.Position, e.Facing, e.Axis, e.Slot ?? 0.3f, e.Bone ?? "chassis"))
                .ToList();
            if (places.Count > 0)
            {
                // The car's own ytd is the one named after the model; any other is the fallback.
                var ytd = session.Ytds.FirstOrDefault(t => string.Equals(Path.GetFileNameWithoutExtension(t.Name),
                    session.Scene.Model, StringComparison.OrdinalIgnoreCase));
                if (ytd.Data is null) ytd = session.Ytds.FirstOrDefault();
                var emblems = EmblemEngine.Apply(new EmblemInput(places,
                    files.Where(f => f.Name.EndsWith(".yft", StringComparison.OrdinalIgnoreCase))
                        .Select(f => (f.Name, f.Data)).ToList(), ytd.Data, ytd.Name));
                // The logo files replace the cut files of the same name.
                files.RemoveAll(f => emblems.Files.Any(e => string.Equals(e.Name, f.Name, StringComparison.OrdinalIgnoreCase)));
                files.AddRange(emblems.Files);
                notes.AddRange(emblems.Notes);
            }

            using var archive = new MemoryStream();
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var file in files)
                {
                    using var entry = zip.CreateEntry(file.Name, CompressionLevel.Fastest).Open();
                    entry.Write(file.Data);
                }
            response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", notes));
            response.Headers["X-Belvonia-Removed"] = result.Removed.ToString();
            return Results.File(archive.ToArray(), "application/zip", session.Scene.Model + "_strip.zip");
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            return Results.BadRequest(new { error = error.Message });
        }
        catch (Exception error)
        {
            logger.LogError(error, "Strip export failed for {File}", yft.Name);
            return Results.BadRequest(new { error = "ما انحفظ الملف." });
        }
    }
}
