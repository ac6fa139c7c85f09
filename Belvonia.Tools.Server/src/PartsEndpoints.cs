/*
 * Maps the local HTTP API for the parts library: listing, uploading, rescaling, thumbnails, model
 * and mesh data, textures and deletion, all through the one PartLibraryStore's Library. The save
 * route draws on three stores. It takes the session's car yft and its chosen texture dictionary,
 * and it looks up each placement's part scene in the library. It hands these to PartsEngine.Build
 * and zips the built files together with the request's meta files. Every zip entry name passes
 * through EntryName.
 */
using System.IO.Compression;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Parts;
using Belvonia.Tools.Core.Siren;

namespace Belvonia.Tools.Server;

/// <summary>
/// Where the parts library lives, and turning a session's base model into
/// the kit a modder ships.
/// </summary>
public static partial class PartsEndpoints
{
    public static void MapParts(this WebApplication app)
    {
        // Answers with the library folder as well as the list of parts.
        app.MapGet("/api/parts", (PartLibraryStore store) =>
            Results.Ok(new { folder = store.Library.Folder, parts = store.Library.List() }));

        // Antiforgery is turned off so a form or file upload binds without an antiforgery token.
        app.MapPost("/api/parts", AddParts).DisableAntiforgery();

        app.MapPut("/api/parts/{id}/scale", (string id, PartScaleRequest body, PartLibraryStore store) =>
        {
            try
            {
                // SetScale gives null for an unknown id, which becomes a 404. It throws
                // InvalidDataException for a scale it won't take, which becomes a 400 carrying the
                // library's message.
                PartInfo? part = store.Library.SetScale(id, body.Scale);
                return part is null
                    ? Results.NotFound(new { error = "That part isn't in the library." })
                    : Results.Ok(part);
            }
            catch (InvalidDataException e)
            {
                return Results.BadRequest(new { error = e.Message });
            }
        }).DisableAntiforgery();

        app.MapGet("/api/parts/{id}/thumb", (string id, PartLibraryStore store) =>
        {
            // Thumbnail gives a pair of file content and content type, or null, which becomes a
            // 404.
            if (store.Library.Thumbnail(id) is not { } thumb) return Results.NotFound();
            return Results.File(thumb.Data, thumb.Type);
        });

        app.MapPut("/api/parts/{id}/thumb", async (string id, HttpRequest request, PartLibraryStore store) =>
        {
            await using MemoryStream body = new();
            await request.Body.CopyToAsync(body);
            // The limit is 4 × 1024 × 1024 = 4,194,304 bytes, and a body of exactly that size is
            // still accepted.
            if (body.Length > 4 * 1024 * 1024)
                return Results.BadRequest(new { error = "The thumbnail is too big." });
            try
            {
                // SaveThumbnail's false means an unknown part (404), and its InvalidDataException
                // means image data it rejects (400).
                return store.Library.SaveThumbnail(id, body.ToArray())
                    ? Results.NoContent()
                    : Results.NotFound();
            }
            catch (InvalidDataException e)
            {
                return Results.BadRequest(new { error = e.Message });
            }
        });

        app.MapGet("/api/parts/{id}/model", (string id, PartLibraryStore store) =>
        {
            if (store.Library.Scene(id) is not { } scene)
                return Results.NotFound();
            // The model and mesh routes both load the part's scene first and 404 on an unknown id;
            // this one answers with JSON.
            return Results.Ok(PartLibrary.Model(id, scene));
        });

        app.MapGet("/api/parts/{id}/mesh", (string id, PartLibraryStore store) =>
        {
            if (store.Library.Scene(id) is not { } scene)
                return Results.NotFound();
            // Sends the bytes PartLibrary.Mesh builds from the scene, untyped.
            return Results.Bytes(PartLibrary.Mesh(scene), "application/octet-stream");
        });

        app.MapGet("/api/parts/{id}/texture", (string id, string name, PartLibraryStore store, ILogger<PartLibraryStore> logger) =>
        {
            try
            {
                // name isn't in the route template, so it binds from the query string; a null from
                // Png means no such texture.
                byte[]? png = store.Library.Png(id, name);
                return png is null
                    ? Results.NotFound()
                    : Results.File(png, "image/png");
            }
            catch (Exception e)
            {
                // Any failure producing the PNG is logged and answered with the same 404 as a
                // missing texture.
                logger.LogWarning(e, "Part texture {Id}/{Name} failed", id, name);
                return Results.NotFound();
            }
        });

        // A false from Delete becomes a 404.
        app.MapDelete("/api/parts/{id}", (string id, PartLibraryStore store) =>
            store.Library.Delete(id) ? Results.NoContent() : Results.NotFound());

        // Builds the parts placed on a session's car into the files a modder
        // ships, together with the .meta files the request carries. They come
        // back as one zip; the build's notes and texture names travel back
        // through the response headers.
        app.MapPost("/api/parts/{sessionId:guid}/save", (Guid sessionId, PartsSaveRequest body,
            SirenSessionStore sessions, PartLibraryStore store, SharedTextureStore shared,
            HttpResponse response, ILogger<PartLibraryStore> logger) =>
        {
            // An ended or unknown session gives a 404 before any body checks.
            SirenSession? session = sessions.Find(sessionId);
            if (session is null)
                return Results.NotFound(new { error = "The session ended. Open the car again." });

            // Placements lacking a three-value position, a four-value rotation or a positive scale
            // are dropped silently; the request fails only when none remain.
            List<PartPlacement> placeable = (body.Placements ?? [])
                .Where(p => p.Position is { Length: 3 } && p.Rotation is { Length: 4 } && p.Scale > 0)
                .ToList();
            if (placeable.Count == 0)
                return Results.BadRequest(new { error = "Place a part on the car first." });
            // Only the bare name is kept: " props/parts.ytd " trims and becomes "parts". An empty
            // name, or one with characters invalid in a file name, is refused.
            string ytdName = Path.GetFileNameWithoutExtension((body.Ytd ?? "").Trim());
            if (ytdName.Length == 0 || ytdName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return Results.BadRequest(new { error = "Pick the texture dictionary (ytd) for the part textures." });

            List<(PartPlacement, Z3dScene)> placed = [];
            foreach (PartPlacement p in placeable)
            {
                // The first placement whose part has left the library fails the whole save before
                // anything is built.
                if (store.Library.Scene(p.Part) is not { } scene)
                    return Results.BadRequest(new { error = $"{p.Part} isn't in the parts library any more." });
                placed.Add((p, scene));
            }

            // Every session yft whose model name equals the session's model, ignoring case, goes
            // into the build, so there can be more than one.
            List<(string Name, byte[] Data)> yfts = session.Yfts
                .Where(y => string.Equals(LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (yfts.Count == 0)
                return Results.BadRequest(new { error = "The car's yft isn't in the session." });

            (string Name, byte[] Data) ytd = session.Ytds.FirstOrDefault(t =>
                string.Equals(Path.GetFileNameWithoutExtension(t.Name), ytdName, StringComparison.OrdinalIgnoreCase));

            try
            {
                // When no session ytd has that name, ytd is the default (null, null) pair and
                // Build receives null data; shared.Textures.Contains is passed as a check Build can
                // call.
                PartsBuildResult result = PartsEngine.Build(new PartsBuildInput(
                    yfts,
                    placed,
                    ytdName,
                    ytd.Data,
                    body.FullQuality,
                    shared.Textures.Contains));

                // A file without a path of its own goes next to the car's yft.
                Dictionary<string, string> paths = new(body.Paths ?? new(), StringComparer.OrdinalIgnoreCase);
                // The prefix is the path given for the first of the car's yfts that appears in
                // Paths.
                string prefix = yfts.Select(y => paths.GetValueOrDefault(y.Name))
                    .FirstOrDefault(p => p is not null) ?? "";
                // With the prefix "stream/car/car.yft", dir is "stream/car/". It is empty when the
                // prefix has no slash or when no yft has a path.
                string dir = prefix.Contains('/') ? prefix[..(prefix.LastIndexOf('/') + 1)] : "";

                using MemoryStream archive = new();
                // leaveOpen keeps archive readable after the zip is disposed, and that disposal
                // writes the central directory, so ToArray below sees a complete zip.
                using (ZipArchive zip = new(archive, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (PartsFile file in result.Files)
                    {
                        // A built file uses its own path from Paths when there is one, otherwise
                        // dir plus its name.
                        Stream entry = zip.CreateEntry(
                            EntryName(paths.GetValueOrDefault(file.Name) ?? dir + file.Name),
                            CompressionLevel.Fastest).Open();
                        // In create mode only one entry stream may be open at a time, so each is
                        // closed before the next entry.
                        using (entry)
                            entry.Write(file.Data);
                    }
                    // Meta paths come straight from the request. An unsafe one makes EntryName
                    // throw InvalidDataException, which the catch below turns into a 400.
                    foreach (PartsMetaFile m in body.Metas ?? [])
                    {
                        var entry = zip.CreateEntry(
                            EntryName(m.Path),
                            CompressionLevel.Fastest).Open();
                        // Disposing the writer flushes the text and closes the entry stream.
                        using (StreamWriter text = new(entry))
                            text.Write(m.Text);
                    }
                }

                // Header values can't carry newlines or non-ASCII text, so each newline-joined
                // list is percent-encoded.
                response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
                response.Headers["X-Belvonia-Textures"] = Uri.EscapeDataString(string.Join("\n", result.Textures));

                // The download is named after the car model: a model "car" gives car_parts.zip.
                return Results.File(archive.ToArray(), "application/zip", session.Scene.Model + "_parts.zip");
            }
            catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
            {
                // These two exception types pass their own message back; any other failure is
                // logged and answered with a general message.
                return Results.BadRequest(new { error = e.Message });
            }
            catch (Exception e)
            {
                logger.LogError(e, "Parts save failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "The parts didn't save." });
            }
        }).DisableAntiforgery();
    }

    // A relative, forward-slashed name that stays inside the zip's root.
    private static string EntryName(string path)
    {
        // Backslashes become slashes and empty segments vanish, so \stream//car\a.ytd becomes
        // stream/car/a.ytd.
        string[] parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // A ".." segment or any colon, as in a drive letter, is refused rather than stripped; "."
        // segments are simply dropped below.
        if (parts.Any(s => s == ".." || s.Contains(':')))
            throw new InvalidDataException($"{path} isn't a path inside the kit.");
        return string.Join('/', parts.Where(s => s != "."));
    }
}
