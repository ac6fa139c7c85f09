/*
 * Serves the unit-sign editor's HTTP API, the twin of the callsign editor: the atlas and its mods,
 * single atlas images, the parts already placed in uploaded files, and a save that applies each
 * car's parts through UnitEngine.Apply and returns one zip. Each car gets the meta texts as the
 * cars before it left them, and a file touched by several cars is written once, the last write
 * winning. Notes, kits and counts go back in response headers.
 */
using System.Text.Json;
using Belvonia.Tools.Core.Meta;
using Belvonia.Tools.Core.Unit;

namespace Belvonia.Tools.Server;

public static class UnitEndpoints
{
    /// <summary>
    /// The Web defaults match property names case-insensitively and write camelCase, which is the
    /// shape the editor's JSON in the "body" field is read with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapUnit(this WebApplication app)
    {
        // Each mod is projected to four camelCase fields.
        app.MapGet("/api/unit/atlases", () => Results.Ok(new
        {
            atlases = UnitEngine.Atlases,
            mods = UnitEngine.Mods.Select(m => new { atlas = m.Atlas, mod = m.Mod, label = m.Label, type = m.Type }),
        }));

        app.MapGet("/api/unit/atlas/{name}", (string name) =>
        {
            // Only the base name is used, so "foo.png", "dir/foo" and "foo" all ask for the same
            // atlas. A null from AtlasPng becomes a 404.
            var png = UnitEngine.AtlasPng(Path.GetFileNameWithoutExtension(name));
            return png == null ? Results.NotFound() : Results.File(png, "image/png");
        });

        // The unit parts already placed in the uploaded files, for the editor to show again.
        app.MapPost("/api/unit/read", async (HttpRequest request) =>
        {
            // Without a form there is nothing to read, so the answer is an empty list rather than
            // an error.
            if (!request.HasFormContentType)
                return Results.Ok(new { parts = Array.Empty<object>() });
            var files = new List<(string Name, byte[] Data)>();
            foreach (var file in (await request.ReadFormAsync()).Files)
            {
                // Files declaring more than 2,000,000 bytes are skipped without a note, before any
                // copying.
                if (file.Length > 2_000_000) continue;
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                files.Add((Path.GetFileName(file.FileName), ms.ToArray()));
            }
            return Results.Ok(new { parts = UnitEngine.Read(files) });
        }).DisableAntiforgery();

        app.MapPost("/api/unit/save", async (HttpRequest request, HttpResponse response,
            ILogger<SirenSessionStore> logger) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "Nothing to save." });
            var form = await request.ReadFormAsync();

            UnitSaveRequest? body;
            // Text that isn't valid JSON, including a missing or empty "body" field, is treated as
            // no body.
            try { body = JsonSerializer.Deserialize<UnitSaveRequest>(form["body"].ToString(), Json); }
            catch (JsonException) { body = null; }

            // Cars with a blank model are dropped first. If none remain, the save is refused.
            var cars = (body?.Cars ?? []).Where(c => !string.IsNullOrWhiteSpace(c.Model)).ToList();
            if (body == null || cars.Count == 0)
                return Results.BadRequest(new { error = "Place a sign on a car first." });

            // Every uploaded file goes in by bare name, ignoring case. A car finds its source
            // dictionary here as "<model>.ytd".
            var ytds = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in form.Files)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                ytds[Path.GetFileName(file.FileName)] = ms.ToArray();
            }

            // Metas with a blank path, no text, or 4,000,000 or more characters are dropped. For a
            // path sent twice, the last text wins.
            var metas = (body.Metas ?? [])
                .Where(m => !string.IsNullOrWhiteSpace(m.Path) && m.Text != null && m.Text.Length < 4_000_000)
                .GroupBy(m => m.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Text!, StringComparer.OrdinalIgnoreCase);
            // The client's paths are copied into a case-insensitive dictionary; null becomes
            // empty.
            var paths = new Dictionary<string, string>(body.Paths ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var notes = new List<string>();
            var kit = new List<string>();
            int parts = 0;
            // model is kept outside the loop so the catch blocks can name the car that failed.
            string model = "";

            try
            {
                foreach (var car in cars)
                {
                    // The trimmed model is used both for the ytd lookup and for every output name.
                    model = car.Model.Trim();
                    // A part missing any of these values is dropped without a note. A blank bone
                    // becomes "chassis".
                    var picked = (car.Parts ?? [])
                        .Where(p => p.Slot != null && p.Glyph != null && p.Atlas != null
                            && p.Positions != null && p.Normals != null && p.Uvs != null && p.Indices != null)
                        .Select(p => new UnitPart(p.Slot, p.Glyph, p.Atlas, p.Positions, p.Normals, p.Uvs, p.Indices,
                            string.IsNullOrWhiteSpace(p.Bone) ? "chassis" : p.Bone))
                        .ToList();
                    // The cast gives the conditional a nullable tuple type, so a car without a
                    // "<model>.ytd" upload passes null as its source.
                    var source = ytds.TryGetValue(model + ".ytd", out var sourceYtd)
                        ? (model + ".ytd", sourceYtd)
                        : ((string, byte[])?)null;

                    // A blank Prefix falls back to the model, and a missing Paint becomes 0. The
                    // metas go in as a fresh list built from their current state.
                    var result = UnitEngine.Apply(new UnitInput(
                        model,
                        string.IsNullOrWhiteSpace(car.Prefix) ? model : car.Prefix,
                        picked,
                        source,
                        metas.Select(m => new MetaFileText(m.Key, m.Value)).ToList(),
                        car.Colour,
                        car.Paint ?? 0));

                    // Next to the car's yft, in a unit folder, so the cars don't collide.
                    var folder = Path.GetDirectoryName(
                                     paths.GetValueOrDefault(model + ".yft") ?? model + "/" + model + ".yft")
                                     ?.Replace('\\', '/') ?? "";
                    // Example: if paths maps "police.yft" to "cars/police/police.yft", folder is
                    // "cars/police" and prefix is "cars/police/unit/". With no entry, the default
                    // "police/police.yft" gives "police/unit/". A path with no folder gives just
                    // "unit/".
                    var prefix = (folder.Length > 0 ? folder + "/" : "") + "unit/";
                    foreach (var y in result.Yfts)
                        files[prefix + y.Name] = y.Data;
                    // The ytd goes back at the path the client gave for that name, or else at the
                    // bare name.
                    if (result.Ytd != null)
                        files[paths.GetValueOrDefault(result.Ytd.Name) ?? result.Ytd.Name] = result.Ytd.Data;
                    foreach (var m in result.Metas)
                    {
                        // Both the metas dictionary and the output are updated. The next car's
                        // UnitInput then starts from this car's text, and a later car's write to
                        // the same name replaces this one.
                        metas[m.Name] = System.Text.Encoding.UTF8.GetString(m.Data);
                        files[m.Name] = m.Data;
                    }
                    // A kit name is collected for the header. Without one, the mods XML is written
                    // instead: one shared file for a single car, one file per model otherwise.
                    if (!string.IsNullOrEmpty(result.Kit))
                        kit.Add(result.Kit);
                    else
                        files[cars.Count == 1 ? "unit_visibleMods.xml" : model + "_unit_visibleMods.xml"]
                            = System.Text.Encoding.UTF8.GetBytes(result.Mods);
                    // With more than one car, each note is prefixed with its model so the notes
                    // can be told apart.
                    notes.AddRange(cars.Count == 1 ? result.Notes : result.Notes.Select(n => model + ": " + n));
                    // parts counts the yft files each car produced, not the UnitParts sent in.
                    parts += result.Yfts.Count;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // A failure on any car refuses the whole save, and the files built for earlier
                // cars are dropped. With several cars, the message names the failing model.
                return Results.BadRequest(new { error = cars.Count == 1 ? ex.Message : model + ": " + ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unit save failed for {Model}", model);
                return Results.BadRequest(new { error = "The unit signs of " + model + " didn't save." });
            }

            using var zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
                foreach (var (path, data) in files)
                {
                    // Leading slashes are trimmed so that no entry path starts at the archive
                    // root.
                    using var stream = archive.CreateEntry(path.TrimStart('/'), System.IO.Compression.CompressionLevel.Fastest).Open();
                    await stream.WriteAsync(data);
                }

            response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", notes));
            // Kit names are deduplicated ignoring case and joined with ", ".
            response.Headers["X-Belvonia-Kit"] = Uri.EscapeDataString(string.Join(", ", kit.Distinct(StringComparer.OrdinalIgnoreCase)));
            response.Headers["X-Belvonia-Parts"] = parts.ToString();
            response.Headers["X-Belvonia-Cars"] = cars.Count.ToString();
            // A single car names the zip after its model; several cars share "unit.zip".
            return Results.File(zip.ToArray(), "application/zip", cars.Count == 1 ? model + "_unit.zip" : "unit.zip");
        }).DisableAntiforgery();
    }
}
