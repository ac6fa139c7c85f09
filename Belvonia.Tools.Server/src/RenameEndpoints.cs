/*
 * Takes a multipart upload of yft files with their target names and a JSON list of From/To tokens.
 * It runs RenameEngine.Yft on each file and returns all results in one uncompressed zip. The
 * per-file reports travel in a response header.
 */
using System.IO.Compression;
using System.Text.Json;
using Belvonia.Tools.Core.Rename;

namespace Belvonia.Tools.Server;

public static class RenameEndpoints
{
    /// <summary>
    /// Web defaults read token properties case-insensitively and write the reports in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapRename(this WebApplication app)
    {
        // Renames names inside the uploaded yfts and sends them back as a zip.
        app.MapPost("/api/rename/yft", async (HttpRequest request, HttpResponse response, ILogger<WebApplication> logger) =>
        {
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "No files." });
            var form = await request.ReadFormAsync();
            // names[i] pairs with Files[i] by position, so the two counts must match. A null name
            // becomes empty.
            var names = form["names"].Select(n => n ?? "").ToArray();
            if (names.Length != form.Files.Count) return Results.BadRequest(new { error = "Names and files don't match." });

            var raw = form["tokens"].ToString();
            // An empty tokens field is read as an empty array, which the next check rejects, as it
            // does any token with a blank From or To.
            var tokens = JsonSerializer.Deserialize<RenameToken[]>(raw is { Length: > 0 } ? raw : "[]", Json) ?? [];
            if (tokens.Length == 0 || tokens.Any(k => string.IsNullOrWhiteSpace(k.From) || string.IsNullOrWhiteSpace(k.To)))
                return Results.BadRequest(new { error = "No name to change." });

            var reports = new List<RenamedYft>();
            using var output = new MemoryStream();
            try
            {
                // Disposed when the try block ends, which writes the zip directory before output
                // is read. leaveOpen keeps output usable afterwards.
                using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
                for (var i = 0; i < form.Files.Count; i++)
                {
                    await using var stream = new MemoryStream();
                    await form.Files[i].CopyToAsync(stream);
                    // Only the final path segment of the given name is used as the entry name.
                    var entryName = Path.GetFileName(names[i]);
                    var (data, report) = RenameEngine.Yft(stream.ToArray(), form.Files[i].FileName, entryName, tokens);
                    reports.Add(report);
                    await using var entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression).Open();
                    await entry.WriteAsync(data);
                }
            }
            catch (InvalidDataException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Renaming inside a yft failed");
                return Results.BadRequest(new { error = "A yft couldn't be renamed inside." });
            }

            // Reports are serialized to JSON, then percent-encoded so they fit in a header value.
            response.Headers["X-Belvonia-Renamed"] = Uri.EscapeDataString(JsonSerializer.Serialize(reports, Json));
            return Results.File(output.ToArray(), "application/zip", "renamed.zip");
        }).DisableAntiforgery();
    }
}
