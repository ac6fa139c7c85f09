/*
 * Serves the callsign editor's HTTP API. Two GETs return the font atlases, the mod list and single
 * atlas images. A read POST returns the parts already placed in the uploaded files. A save POST
 * applies each car's parts through CallsignEngine.Apply and returns one zip. Save takes a JSON
 * "body" form field plus the uploaded ytd files and walks the cars in order; each car gets the
 * meta texts as the cars before it left them. Output goes into a dictionary keyed by pack path, so
 * a file touched by several cars is written once, with the last write winning. Notes, kits and
 * counts go back in response headers.
 */
using System.Text.Json;
using Belvonia.Tools.Core.Callsign;
using Belvonia.Tools.Core.Meta;

namespace Belvonia.Tools.Server;

/// <summary>
/// The callsign editor: put a callsign on a car, end to end.
///
/// One roundtrip does all of it — the client sends the source ytds plus the parts it
/// wants on each car, and the server applies them, updates the vehicle metas, and
/// packs the set into a zip. There is no state between the steps.
/// </summary>
public static class CallsignEndpoints
{
    /// <summary>
    /// Web defaults bind camelCase keys case-insensitively, so the client's JSON maps onto
    /// CallsignSaveRequest without attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapCallsign(this WebApplication app)
    {
        // The fonts and the available mods, for the editor's picker.
        app.MapGet("/api/callsign/atlases", () => Results.Ok(new
        {
            atlases = CallsignEngine.Atlases,
            mods = CallsignEngine.Mods.Select(m => new { slot = m.Slot, glyph = m.Glyph, label = m.Label, type = m.Type }),
        }));

        app.MapGet("/api/callsign/atlas/{name}", (string name) =>
        {
            // Only the bare name without extension is passed on, so "font.png" asks for the atlas
            // "font". A null from AtlasPng becomes a 404.
            var png = CallsignEngine.AtlasPng(Path.GetFileNameWithoutExtension(name));
            return png == null ? Results.NotFound() : Results.File(png, "image/png");
        });

        // Read the callsign parts already placed in the uploaded files, for the
        // editor to show again.
        app.MapPost("/api/callsign/read", async (HttpRequest request) =>
        {
            // A request with no form body is not an error here; the editor just gets an empty
            // parts list.
            if (!request.HasFormContentType)
                return Results.Ok(new { parts = Array.Empty<object>() });

            var form = await request.ReadFormAsync();
            var files = new List<(string Name, byte[] Data)>();
            foreach (var file in form.Files)
            {
                // Files over 2,000,000 bytes are skipped without failing the whole read.
                if (file.Length > 2_000_000) continue;
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                // Only the bare file name is kept, so any client-side directories are dropped
                // before CallsignEngine.Read sees it.
                files.Add((Path.GetFileName(file.FileName), ms.ToArray()));
            }

            return Results.Ok(new { parts = CallsignEngine.Read(files) });
        }).DisableAntiforgery();

        // Apply the parts to as many cars as the batch holds and pack them all into
        // one zip. Each car's errors are reported under its own model name.
        app.MapPost("/api/callsign/save", async (HttpRequest request, HttpResponse response,
            ILogger<SirenSessionStore> logger) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "Nothing to save." });

            var form = await request.ReadFormAsync();

            CallsignSaveRequest? body;
            try
            {
                // A missing "body" field yields an empty string, which also throws. Malformed JSON
                // is treated like an absent body and ends in the same 400 below.
                body = JsonSerializer.Deserialize<CallsignSaveRequest>(form["body"].ToString(), Json);
            }
            catch (JsonException) { body = null; }

            // Cars with a blank model are dropped before counting, so a batch of only blank models
            // also gets the "place a plate" error.
            var cars = (body?.Cars ?? []).Where(c => !string.IsNullOrWhiteSpace(c.Model)).ToList();
            if (body == null || cars.Count == 0)
                return Results.BadRequest(new { error = "Place a plate on a car first." });

            // The uploaded source ytds, by file name.
            var ytds = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in form.Files)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                // Keyed case-insensitively by bare file name, so a later upload with the same name
                // replaces an earlier one.
                ytds[Path.GetFileName(file.FileName)] = ms.ToArray();
            }

            // The metas are shared by the whole batch; each car's changes carry over
            // to the next one.
            var metas = (body.Metas ?? [])
                .Where(m => !string.IsNullOrWhiteSpace(m.Path) && m.Text != null && m.Text.Length < 4_000_000)
                .GroupBy(m => m.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last().Text!, StringComparer.OrdinalIgnoreCase);

            // where each file sits in the pack
            var paths = new Dictionary<string, string>(body.Paths ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);

            // every file of the pack, by its path - a file shared between cars goes out once
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            // the notes of every car, prefixed with its model when there's more than one
            var notes = new List<string>();
            // the kits the cars' mods went into
            var kit = new List<string>();
            // Counts the yfts produced across all cars; it is sent back as X-Belvonia-Parts.
            int parts = 0;
            // While the loop runs, this holds the car being processed, so the error messages below
            // name the car that failed. Afterwards it holds the last car, which names a single-car
            // zip.
            string model = "";

            try
            {
                foreach (var car in cars)
                {
                    // Trimmed because the model is also the lookup key for "<model>.ytd",
                    // "<model>.yft" and the file name prefixes.
                    model = car.Model.Trim();

                    // Parts missing any field are dropped rather than rejecting the car; an empty
                    // list still goes through Apply.
                    var picked = (car.Parts ?? [])
                        .Where(p => p.Slot != null && p.Glyph != null && p.Atlas != null
                            && p.Positions != null && p.Normals != null && p.Uvs != null && p.Indices != null)
                        .Select(p => new CallsignPart(p.Slot!, p.Glyph!, p.Atlas!,
                            p.Positions!, p.Normals!, p.Uvs!, p.Indices!))
                        .ToList();

                    // The car's own source ytd, if one was uploaded.
                    var source = ytds.TryGetValue(model + ".ytd", out var sourceYtd)
                        ? (model + ".ytd", sourceYtd)
                        : ((string, byte[])?)null;

                    // Prefix falls back to the model and Paint to 0. Metas is rebuilt from the
                    // shared dictionary on every pass, so this car sees the edits of the cars
                    // before it.
                    var result = CallsignEngine.Apply(new CallsignInput(
                        Model: model,
                        Prefix: string.IsNullOrWhiteSpace(car.Prefix) ? model : car.Prefix!,
                        Parts: picked,
                        Ytd: source,
                        Metas: metas.Select(m => new MetaFileText(m.Key, m.Value)).ToList(),
                        Colour: car.Colour,
                        Paint: car.Paint ?? 0));

                    // Next to the car's yft, so the cars don't collide.
                    var folder = Path.GetDirectoryName(
                                     paths.GetValueOrDefault(model + ".yft") ?? model + "/" + model + ".yft")
                                     ?.Replace('\\', '/') ?? "";
                    // With paths mapping "police.yft" to "stream/cars/police.yft", the yfts land
                    // under "stream/cars/callsign/". With no mapping, the default
                    // "police/police.yft" gives "police/callsign/".
                    var prefix = (folder.Length > 0 ? folder + "/" : "") + "callsign/";

                    foreach (var y in result.Yfts)
                        files[prefix + y.Name] = y.Data;

                    // The ytd goes to its mapped pack path, or to the pack root under its own
                    // name.
                    if (result.Ytd != null)
                        files[paths.GetValueOrDefault(result.Ytd.Name) ?? result.Ytd.Name] = result.Ytd.Data;

                    foreach (var m in result.Metas)
                    {
                        // Storing the updated text is what carries this car's meta changes into
                        // the next car's Apply. The bytes also replace any earlier car's copy in
                        // the pack.
                        metas[m.Name] = System.Text.Encoding.UTF8.GetString(m.Data);
                        files[m.Name] = m.Data;
                    }

                    // A single-car pack gets a plain `callsign_visibleMods.xml`; in a
                    // batch each car gets its own, prefixed with its model. Mods that
                    // went into a kit are reported instead.
                    if (result.Kit != null)
                        kit.Add(result.Kit);
                    else
                        files[cars.Count == 1 ? "callsign_visibleMods.xml" : model + "_callsign_visibleMods.xml"]
                            = System.Text.Encoding.UTF8.GetBytes(result.Mods);

                    // With a single car, its notes go out unprefixed.
                    notes.AddRange(cars.Count == 1 ? result.Notes : result.Notes.Select(n => model + ": " + n));
                    parts += result.Yfts.Count;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // Messages of these two exception types are shown to the user as they are. One
                // failing car aborts the whole batch and no zip is produced.
                return Results.BadRequest(new { error = cars.Count == 1 ? ex.Message : model + ": " + ex.Message });
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full, while the user gets only a generic
                // message naming the car.
                logger.LogError(ex, "Callsign save failed for {Model}", model);
                return Results.BadRequest(new { error = "The callsign parts of " + model + " didn't save." });
            }

            using var zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive
            // must be disposed before ToArray so that the zip's central directory gets written.
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
                foreach (var (path, data) in files)
                {
                    // Leading slashes are trimmed so every entry is relative inside the archive.
                    using var stream = archive.CreateEntry(path.TrimStart('/'), System.IO.Compression.CompressionLevel.Fastest).Open();
                    await stream.WriteAsync(data);
                }

            // each kit reported once
            var kits = kit.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Header values cannot carry raw newlines or non-ASCII text, so notes and kits are
            // percent-escaped.
            response.Headers["X-Belvonia-Notes"]
                = Uri.EscapeDataString(string.Join("\n", notes));
            response.Headers["X-Belvonia-Kit"]
                = Uri.EscapeDataString(string.Join(", ", kits));
            response.Headers["X-Belvonia-Parts"] = parts.ToString();
            response.Headers["X-Belvonia-Cars"] = cars.Count.ToString();

            // A single car gets "<model>_callsign.zip"; a batch gets a plain "callsign.zip".
            return Results.File(zip.ToArray(), "application/zip",
                cars.Count == 1 ? model + "_callsign.zip" : "callsign.zip");
        }).DisableAntiforgery();
    }
}
