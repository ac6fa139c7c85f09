/*
 * Adds parts to the library from an upload: each .z3d by itself, each .obj with the .mtl files and
 * pictures sent beside it, and each .zip through the library's archive import. One bad file is
 * reported without stopping the rest.
 */
using Belvonia.Tools.Core.Parts;

namespace Belvonia.Tools.Server;

public static partial class PartsEndpoints
{
    private static async Task<IResult> AddParts(HttpRequest request, PartLibraryStore store, ILogger<PartLibraryStore> logger)
    {
        if (!request.HasFormContentType)
            return Results.BadRequest(new { error = "Add a .z3d, .obj or .zip part." });

        // Files are keyed by bare file name, ignoring case, so a later file with the same name
        // replaces an earlier one. The whole dictionary is handed to ImportObj, so it can reach
        // the files sent beside the .obj.
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in (await request.ReadFormAsync()).Files)
        {
            await using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            // Path.GetFileName drops any folder part of the client's name, so "a/b.obj" and
            // "b.obj" land on the same key.
            files[Path.GetFileName(file.FileName)] = stream.ToArray();
        }

        var imported = new List<PartInfo>();
        var errors = new List<string>();
        foreach (var (name, data) in files)
        {
            try
            {
                // Other extensions, such as .mtl or pictures, import nothing by themselves; they
                // are only read through ImportObj.
                switch (Path.GetExtension(name).ToLowerInvariant())
                {
                    case ".z3d": imported.Add(store.Library.Import(name, data)); break;
                    case ".obj": imported.Add(store.Library.ImportObj(name, data, files)); break;
                    case ".zip":
                        // An archive returns its own per-entry failures. These are merged into
                        // errors instead of being thrown.
                        var (parts, failed) = store.Library.ImportArchive(name, data);
                        imported.AddRange(parts);
                        errors.AddRange(failed);
                        break;
                }
            }
            catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
            {
                // The catch sits inside the loop, so one bad file adds an error line and the
                // remaining files are still imported.
                errors.Add(name + ": " + e.Message);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Part import failed for {File}", name);
                errors.Add(name + ": the part couldn't be read.");
            }
        }

        // The request is refused only when nothing was imported and nothing failed, for example an
        // upload of only .mtl and .png files. Partial success still answers 200 with both lists.
        if (imported.Count == 0 && errors.Count == 0)
            return Results.BadRequest(new { error = "Add a .z3d, .obj or .zip part." });
        return Results.Ok(new { parts = imported, errors });
    }
}
