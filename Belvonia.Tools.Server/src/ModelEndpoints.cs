/*
 * Registers three multipart POST endpoints that edit uploaded car files and send the results back
 * as zip archives. Each handler reads the form first and parses the JSON in its "edits" field into
 * a private record. It then filters and loads the uploaded files and passes them to
 * ModelEdit.Apply, ModelEdit.Remove or TuneEdit.Apply. The output is built in an in-memory zip
 * that is rewound before it is returned. Per-file problems are joined with newlines,
 * percent-encoded and sent in the X-Belvonia-Notes header, so they do not fail the request.
 * InvalidDataException and InvalidOperationException from the editors become 400 replies that
 * carry their message.
 */
using System.IO.Compression;
using System.Text.Json;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Meta;
using Belvonia.Tools.Core.Model;
using Belvonia.Tools.Core.Strip;

namespace Belvonia.Tools.Server;

/// <summary>The model api: pose, remove and tune endpoints. Each takes a multipart
/// form upload and answers with a zip of the edited files.</summary>
public static class ModelEndpoints
{
    /// <summary>
    /// Shared by all three handlers so the edits JSON binds regardless of property casing, e.g.
    /// "bones" and "Bones" both fill Bones.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Called on the app at startup; each route opts out of antiforgery validation, so plain
    /// multipart uploads are accepted without a token.
    /// </summary>
    public static void MapModel(this WebApplication app)
    {
        app.MapPost("/api/model/pose", async (HttpRequest request, ILogger<WebApplication> logger) =>
        {
            // Checked before ReadFormAsync, which throws on a body that is not a form, so such
            // requests get a 400 instead.
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { message = "ما وصل ملف السيارة." });
            }

            IFormCollection form = await request.ReadFormAsync();
            PoseBody? body;
            try
            {
                // A missing "edits" field yields an empty string, which makes Deserialize throw
                // JsonException, so it takes the same null path as malformed JSON.
                body = JsonSerializer.Deserialize<PoseBody>(form["edits"].ToString(), Json);
            }
            catch (JsonException)
            {
                body = null;
            }
            // At least one bone pose is required even when Elements is populated.
            if (body?.Bones == null || body.Bones.Count == 0)
            {
                return Results.BadRequest(new { message = "ما فيه قطعة تحركت." });
            }

            // Every uploaded model is posed, not just the shown one. The shown model
            // is matched by its basename and is the only one that gets element poses.
            string shown = Path.GetFileName(body.Shown ?? "");
            // Set only when the shown model itself is written; companions that succeed do not
            // count.
            bool found = false;
            List<string> notes = new();
            MemoryStream output = new();
            // leaveOpen keeps output usable after the archive is disposed, and disposing is what
            // completes the zip, so output is only rewound and returned after this block closes.
            using (ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (IFormFile up in form.Files)
                {
                    string name = Path.GetFileName(up.FileName);
                    // Uploads that are not .yft are dropped without a note.
                    if (!name.EndsWith(".yft", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    using MemoryStream stream = new();
                    await up.CopyToAsync(stream);
                    byte[] data = stream.ToArray();
                    // Files shorter than four bytes, or whose first four bytes read in machine
                    // byte order do not match the expected header value, are noted as encrypted
                    // and left out of the zip.
                    if (data.Length < 4 || BitConverter.ToUInt32(data, 0) != 0x37435352)
                    {
                        notes.Add($"{name}: encrypted");
                        continue;
                    }
                    // Case-insensitive basename match, so an upload "Car.YFT" matches a shown path
                    // of "mods/car.yft".
                    bool scoped = name.Equals(shown, StringComparison.OrdinalIgnoreCase);
                    try
                    {
                        // Companions receive null for elements, so only bone poses are applied to
                        // them.
                        byte[] posed = ModelEdit.Apply(data, name, body.Bones, scoped ? body.Elements : null);
                        ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Fastest);
                        using Stream entryStream = entry.Open();
                        await entryStream.WriteAsync(posed);
                        if (scoped)
                        {
                            found = true;
                        }
                    }
                    catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
                    {
                        // A companion is best-effort: one that will not parse is
                        // noted rather than failing the whole pose. A primary that
                        // will not parse fails it.
                        if (scoped)
                        {
                            // Returning here discards the partly written zip, including companions
                            // already added.
                            return Results.BadRequest(new { message = ex.Message });
                        }
                        notes.Add($"{name}: {ex.Message}");
                        logger.LogWarning(ex, "Pose skipped {File}", name);
                    }
                }
            }

            // Also reached when no upload matches, e.g. when Shown is null and shown is therefore
            // an empty string.
            if (!found)
            {
                return Results.BadRequest(new { message = "ما لقيت ملف السيارة المفتوح." });
            }

            // Rewind so Results.File streams the zip from its start.
            output.Position = 0;
            if (notes.Count > 0)
            {
                // Header values cannot carry raw newlines, so the newline-joined notes are
                // percent-encoded, and the client has to decode them.
                request.HttpContext.Response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", notes));
            }
            return Results.File(output, "application/zip", "pose.zip");
        }).DisableAntiforgery();

        // Unlike pose, which edits every upload, remove edits one primary model plus its _hi
        // sibling when that was uploaded.
        app.MapPost("/api/model/remove", async (HttpRequest request, ILogger<WebApplication> logger) =>
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { message = "ما وصل ملف السيارة." });
            }

            IFormCollection form = await request.ReadFormAsync();
            RemoveBody? body;
            try
            {
                body = JsonSerializer.Deserialize<RemoveBody>(form["edits"].ToString(), Json);
            }
            catch (JsonException)
            {
                body = null;
            }
            if (body == null)
            {
                return Results.BadRequest(new { message = "Pick a piece to delete first." });
            }
            // Either list may be absent; the request is valid if it names at least one bone or one
            // geometry.
            List<int> bones = body.Bones ?? new List<int>();
            List<int> geometries = body.Geometries ?? new List<int>();
            if (bones.Count == 0 && geometries.Count == 0)
            {
                return Results.BadRequest(new { message = "Pick a piece to delete first." });
            }

            string shown = Path.GetFileName(body.Shown ?? "");
            // Keyed case-insensitively by basename, so a later upload with the same name replaces
            // an earlier one; files failing the header check are dropped without a note.
            Dictionary<string, byte[]> uploads = new(StringComparer.OrdinalIgnoreCase);
            foreach (IFormFile up in form.Files)
            {
                string name = Path.GetFileName(up.FileName);
                if (!name.EndsWith(".yft", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                using MemoryStream stream = new();
                await up.CopyToAsync(stream);
                byte[] raw = stream.ToArray();
                if (raw.Length >= 4 && BitConverter.ToUInt32(raw, 0) == 0x37435352)
                {
                    uploads[name] = raw;
                }
            }
            // Fails when the shown file was not uploaded or failed the header check.
            if (!uploads.TryGetValue(shown, out byte[]? bytes))
            {
                return Results.BadRequest(new { message = "ما لقيت ملف السيارة المفتوح." });
            }
            string primaryName = shown;
            byte[]? hiData = null;
            string? hiName = null;
            // Derives the high-detail sibling name, e.g. "car.yft" gives "car_hi.yft"; when the
            // shown file already ends in _hi.yft, no sibling is looked for.
            if (!primaryName.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase))
            {
                hiName = Path.GetFileNameWithoutExtension(primaryName) + "_hi.yft";
                if (!uploads.TryGetValue(hiName, out hiData))
                {
                    // Reset so Remove receives null for both name and data when the sibling is
                    // absent.
                    hiName = null;
                }
            }

            try
            {
                // The result supplies the output files, the notes and the Removed value that is
                // sent in its own header.
                StripResult result = ModelEdit.Remove(bytes, primaryName, hiData, hiName, bones, geometries);
                MemoryStream output = new();
                using (ZipArchive archive = new(output, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (LiveryFile file in result.Files)
                    {
                        ZipArchiveEntry entry = archive.CreateEntry(file.Name, CompressionLevel.Fastest);
                        using Stream entryStream = entry.Open();
                        await entryStream.WriteAsync(file.Data);
                    }
                }
                output.Position = 0;
                if (result.Notes.Count > 0)
                {
                    request.HttpContext.Response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
                }
                // Sent as plain ToString text, not percent-encoded like the notes.
                request.HttpContext.Response.Headers["X-Belvonia-Removed"] = result.Removed.ToString();
                return Results.File(output, "application/zip", "remove.zip");
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the primary name and answered with a fixed
                // message instead of the exception text.
                logger.LogError(ex, "Remove pieces failed for {File}", primaryName);
                return Results.BadRequest(new { message = "ما قدرنا نحذف القطعة." });
            }
        }).DisableAntiforgery();

        // Tune takes a folder of text files with their relative paths; it has no logger and no
        // catch-all, so other exceptions propagate to the host.
        app.MapPost("/api/model/tune", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { message = "The car folder was not sent." });
            }

            IFormCollection form = await request.ReadFormAsync();
            TuneBody? body;
            try
            {
                body = JsonSerializer.Deserialize<TuneBody>(form["edits"].ToString(), Json);
            }
            catch (JsonException)
            {
                body = null;
            }
            // Model and Part are required; further down, Label falls back to Part, Type to an
            // empty string and Bone to "chassis".
            if (body == null || string.IsNullOrWhiteSpace(body.Model) || string.IsNullOrWhiteSpace(body.Part))
            {
                return Results.BadRequest(new { message = "Pick a piece first." });
            }

            // The "paths" values pair with form.Files by position, so the counts must match
            // exactly, and any mismatch rejects the whole upload.
            string[] paths = form["paths"].ToArray();
            List<IFormFile> uploads = form.Files.ToList();
            if (paths.Length != uploads.Count)
            {
                return Results.BadRequest(new { message = "The car folder was not sent." });
            }
            List<MetaFileText> metas = new();
            for (int i = 0; i < uploads.Count; i++)
            {
                // Normalises to forward slashes with no leading slash, e.g. "\data\vehicles.meta"
                // becomes "data/vehicles.meta", the path TuneEdit receives.
                string path = (paths[i] ?? "").Replace('\\', '/').Trim().TrimStart('/');
                string fileName = Path.GetFileName(path);
                // Only .meta, .xml and .lua files are passed on; anything else, including a path
                // ending in a slash, is skipped without a note.
                if (fileName.Length == 0
                    || !(fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)
                        || fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                        || fileName.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                using MemoryStream stream = new();
                await uploads[i].CopyToAsync(stream);
                // Files over 5,000,000 bytes are skipped silently, after being copied in full.
                if (stream.Length > 5_000_000)
                {
                    continue;
                }
                string text = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                // UTF-8 decoding keeps a leading byte order mark as U+FEFF, so it is removed here
                // and the text starts at its first real character.
                if (text.Length > 0 && text[0] == '\uFEFF')
                {
                    text = text[1..];
                }
                metas.Add(new MetaFileText(path, text));
            }

            try
            {
                (IReadOnlyList<TuneEdit.FileOut> files, IReadOnlyList<string> tuneNotes) = TuneEdit.Apply(
                    body.Model, body.Part, body.Label ?? body.Part, body.Type ?? "", body.Bone ?? "chassis", body.Hide, body.With, metas);

                MemoryStream zip = new();
                using (ZipArchive archive = new(zip, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (TuneEdit.FileOut file in files)
                    {
                        // Forward-slash entry names keep the folder layout that TuneEdit returns
                        // inside the zip.
                        ZipArchiveEntry entry = archive.CreateEntry(file.Path.Replace('\\', '/'), CompressionLevel.Fastest);
                        using Stream entryStream = entry.Open();
                        await entryStream.WriteAsync(file.Data);
                    }
                }
                zip.Position = 0;
                if (tuneNotes.Count > 0)
                {
                    request.HttpContext.Response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", tuneNotes));
                }
                return Results.File(zip, "application/zip", "tune.zip");
            }
            catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
            {
                return Results.BadRequest(new { message = ex.Message });
            }
        }).DisableAntiforgery();
    }

    /// <summary>
    /// Shown is declared non-nullable but can still bind as null, which the handlers cover with ??
    /// "".
    /// </summary>
    private sealed record PoseBody(string Shown, List<BonePose>? Bones, List<ElementPose>? Elements);
    private sealed record RemoveBody(string Shown, List<int>? Bones, List<int>? Geometries);
    /// <summary>
    /// Hide and With are passed to TuneEdit unchanged, null included.
    /// </summary>
    private sealed record TuneBody(string Model, string Part, string? Label, string? Type, string? Bone, string? Hide, List<string>? With);
}
