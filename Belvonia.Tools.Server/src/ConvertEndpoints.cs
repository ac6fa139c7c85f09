/*
 * Turns uploaded model files into a zipped game resource. A multipart POST reads every file into
 * memory, parses them into a draft with ConvertEngine.Read, and stores the draft under a new Guid
 * in the static Sessions dictionary. The mesh and texture GETs serve that draft for preview, and
 * the export POST builds the zip. These calls only work after an import, and they return 404 once
 * a later import has replaced the draft.
 */
using System.Collections.Concurrent;
using Belvonia.Tools.Core.Importing;

namespace Belvonia.Tools.Server;

/// A car model in → the resource GTA needs.
public static class ConvertEndpoints
{
    // One model at a time: a new import drops the sessions before it.
    static readonly ConcurrentDictionary<Guid, ConvertDraft> Sessions = new();

    public static void MapConvert(this WebApplication app)
    {
        app.MapPost("/api/convert", async (
            HttpRequest request, ILogger<ConvertDraft> logger) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "Drop a .z3d or a .obj." });
            var form = await request.ReadFormAsync();
            // Keys ignore case, so two files whose names differ only in case collapse into one
            // entry, and the later file wins.
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in form.Files)
            {
                await using var stream = file.OpenReadStream();
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms);
                // GetFileName strips any directory part sent by the client, and a blank result is
                // skipped on the next line.
                var name = Path.GetFileName(file.FileName);
                if (name.Length > 0) files[name] = ms.ToArray();
            }
            try
            {
                // Read runs before the old sessions are cleared, so a model that fails to parse
                // leaves the previous draft usable.
                var draft = ConvertEngine.Read(files);
                var id = Guid.NewGuid();
                foreach (var old in Sessions.Keys)
                    Sessions.TryRemove(old, out _);
                Sessions[id] = draft;
                return Results.Ok(ConvertEngine.Describe(id, draft));
            }
            catch (InvalidDataException ex)
            {
                // Only InvalidDataException messages reach the client verbatim; anything else is
                // logged and answered with a generic message.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Convert import failed");
                return Results.BadRequest(new { error = "The model couldn't be read." });
            }
        });

        app.MapGet("/api/convert/{id:guid}/mesh", (Guid id) =>
        {
            if (!Sessions.TryGetValue(id, out var draft))
                return Results.NotFound(new { error = "The session ended. Drop the model again." });
            return Results.File(
                ConvertEngine.MeshBytes(draft),
                "application/octet-stream");
        });

        app.MapGet("/api/convert/{id:guid}/texture/{name}", (Guid id, string name) =>
        {
            if (!Sessions.TryGetValue(id, out var draft))
                return Results.NotFound(new { error = "The session ended. Drop the model again." });
            // A null result means the draft has no texture by that name, which is answered with
            // 404.
            var png = ConvertEngine.TexturePng(draft, name);
            return png is null
                ? Results.NotFound(new { error = "That texture isn't in the car." })
                : Results.File(png, "image/png");
        });

        app.MapPost("/api/convert/{id:guid}/export", async (
            Guid id, HttpRequest request, ILogger<ConvertDraft> logger) =>
        {
            if (!Sessions.TryGetValue(id, out var draft))
                return Results.NotFound(new { error = "The session ended. Drop the model again." });
            ConvertJob? job;
            try
            {
                // A malformed body throws and becomes 400 here; a literal JSON null yields null
                // and is caught just below.
                job = await request.ReadFromJsonAsync<ConvertJob>();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Convert export body was unreadable");
                return Results.BadRequest(new { error = "The export didn't include the dummies." });
            }
            if (job is null)
                return Results.BadRequest(new { error = "The export didn't include the dummies." });
            try
            {
                // A blank or whitespace Model in the job falls back to the draft's own model, and
                // the slug becomes the download's file name.
                var slug = ConvertEngine.Slug(
                    string.IsNullOrWhiteSpace(job.Model) ? draft.Model : job.Model);
                var zip = ConvertEngine.Export(draft, job);
                return Results.File(zip, "application/zip", slug + ".zip");
            }
            catch (InvalidDataException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Convert export failed for {Model}", draft.Model);
                return Results.BadRequest(new { error = "The resource couldn't be built." });
            }
        });
    }
}
