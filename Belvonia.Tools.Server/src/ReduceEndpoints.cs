/*
 * Serves mesh reduction for one editing session: measuring file sizes, previewing repeatedly,
 * listing the bones still shown, and downloading reduced files. Each route finds its session by id
 * and answers 404 with Expired when the session is gone. Preview and export both go through Run,
 * which stores its latest ReduceResult on the session, and the shown endpoint reads that same
 * result. Stats keeps its own cache in session.Measured.
 */
using System.IO.Compression;
using System.Text.Json;
using Belvonia.Tools.Core.Reduce;
using Belvonia.Tools.Core.Strip;

namespace Belvonia.Tools.Server;

public static class ReduceEndpoints
{
    /// <summary>
    /// Omitted JSON fields fall back to Keep 0.5, Error 0.003 and Even false, and Run clamps Keep
    /// and Error before they reach the engine.
    /// </summary>
    public sealed record ReduceRequest(StripCut[] Picks, float Keep = 0.5f, float Error = 0.003f, bool Even = false);

    private const string Expired = "الجلسة انتهت. افتح السيارة مرة ثانية.";

    public static void MapReduce(this WebApplication app)
    {
        // What the files weigh now, so the page has something to say before
        // any model has been built.
        app.MapGet("/api/reduce/{id:guid}/stats", (Guid id, StripSessionStore store, ILogger<StripSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound(new { error = Expired });
            var (yft, yftHi) = Files(session);

            // The key holds the main file name plus the hi file's name and length, e.g.
            // "car.yft|car_hi.yft|40960", or "car.yft||" with no hi file. Any change in these
            // parts forces a fresh measurement.
            var key = $"{yft.Name}|{yftHi?.Name}|{yftHi?.Data.Length}";
            if (session.Measured is { Key: var cached } && cached == key)
                return Results.Ok(new { files = session.Measured.Value, oversized = ReduceEngine.Oversized });

            try
            {
                var files = new List<ReduceStats> { ReduceEngine.Measure(yft.Data, yft.Name) };
                if (yftHi is not null) files.Add(ReduceEngine.Measure(yftHi.Data, yftHi.Name));
                session.Measured = new ReduceCache(key, files);
                return Results.Ok(new { files, oversized = ReduceEngine.Oversized });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Reduce stats failed for {File}", yft.Name);
                return Results.BadRequest(new { error = "ما قدرنا نقرأ حجم الملف." });
            }
        });

        // Re-run the reduction with whatever is on screen, and report back what
        // it did. Slider moves may call this often; the expensive part is cached.
        app.MapPost("/api/reduce/{id:guid}/preview", (Guid id, ReduceRequest body, StripSessionStore store, ILogger<StripSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound(new { error = Expired });

            try
            {
                var result = Run(session, body);
                return Results.Ok(new { picked = result.Picked, kept = result.Kept, files = result.Stats, notes = result.Notes });
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // Only these two exception types pass their message to the client; anything else
                // is logged and answered with a fixed message.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Reduce preview failed for {File}", session.Yft.Name);
                return Results.BadRequest(new { error = "صار خطأ أثناء التخفيف." });
            }
        });

        // The bones still shown after the last reduction, taken from the
        // cached result rather than rebuilt.
        app.MapGet("/api/reduce/{id:guid}/shown", (Guid id, StripSessionStore store) =>
        {
            // Returns a bare 404 when the session is gone or nothing has been reduced yet, so a
            // preview or export must run first.
            if (store.Find(id)?.Reduced?.Value is not ReduceResult result) return Results.NotFound();
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            foreach (var bones in result.Shown)
            {
                // Each bone list becomes a uint32 count followed by its bones as uint32 values,
                // little-endian as BinaryWriter writes them. For example, the lists [3,7] and []
                // become 2,3,7,0.
                writer.Write((uint)bones.Length);
                foreach (var bone in bones) writer.Write((uint)bone);
            }
            writer.Flush();
            return Results.Bytes(stream.ToArray(), "application/octet-stream");
        });

        // One file goes back on its own, more than one as a zip.
        app.MapPost("/api/reduce/{id:guid}/export", async (Guid id, ReduceRequest body, StripSessionStore store, HttpResponse response, ILogger<StripSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound(new { error = Expired });

            try
            {
                var result = Run(session, body);
                response.Headers["X-Belvonia-Picked"] = result.Picked.ToString();
                response.Headers["X-Belvonia-Kept"] = result.Kept.ToString();
                // Notes are joined with newlines and then percent-encoded, because a header value
                // cannot carry raw line breaks or non-ASCII text.
                response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join('\n', result.Notes));
                if (result.Files.Count == 1)
                    return Results.File(result.Files[0].Data, "application/octet-stream", result.Files[0].Name);

                await using var zip = new MemoryStream();
                // leaveOpen keeps the MemoryStream alive after the archive. The archive must be
                // disposed at the end of this block, which writes the zip directory, before
                // ToArray reads the bytes.
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    foreach (var file in result.Files)
                    {
                        var entry = archive.CreateEntry(file.Name, CompressionLevel.Fastest);
                        await using var target = entry.Open();
                        await target.WriteAsync(file.Data);
                    }
                return Results.File(zip.ToArray(), "application/zip", session.Scene.Model + "_reduced.zip");
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Reduce export failed for {File}", session.Yft.Name);
                return Results.BadRequest(new { error = "صار خطأ أثناء حفظ الملف." });
            }
        });
    }

    private static (LiveryUpload Yft, LiveryUpload? Hi) Files(StripSession session)
    {
        // Reads both uploads under the session lock, so the main file and the hi file come from
        // the same state.
        lock (session.Gate) return (session.Yft, session.Hi);
    }

    private static ReduceResult Run(StripSession session, ReduceRequest body)
    {
        var (yft, yftHi) = Files(session);
        // The serialized request is part of the key, so changing any pick, Keep, Error or Even
        // misses the cache. The key uses the raw values, so Keep 0 and Keep 0.01 are cached apart
        // even though both clamp to 0.02.
        var key = $"{yft.Name}|{yftHi?.Name}|{yftHi?.Data.Length}|{JsonSerializer.Serialize(body)}";
        if (session.Reduced is { Key: var hit } && hit == key) return (ReduceResult)session.Reduced.Value;

        // Null Picks become an empty array. Keep is held to 0.02..1 and Error to 0.0001..0.05, so
        // a Keep of 1.5 is sent as 1.
        var result = ReduceEngine.Apply(new ReduceInput(
            yft.Name, yft.Data, yftHi?.Name, yftHi?.Data,
            body.Picks ?? Array.Empty<StripCut>(),
            Math.Clamp(body.Keep, 0.02f, 1f),
            Math.Clamp(body.Error, 0.0001f, 0.05f),
            body.Even));
        // Replaces the single cached result, which the shown endpoint serves next.
        session.Reduced = new ReduceCache(key, result);
        return result;
    }
}
