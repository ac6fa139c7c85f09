/*
 * Serves the editing session over HTTP. Badge catalogue routes list, refresh and preview badge
 * images. A session opens from an uploaded main YFT, an optional high-detail YFT and YTD texture
 * files, and the reply is built by Describe. Later routes find the session by its id and then
 * serve its mesh, textures and cut-away patches, swap the high-detail model or close it; once the
 * session is gone they answer not found. The high-detail model is only changed while holding the
 * session's Gate lock.
 */
using System.Text.Json;
using Belvonia.Tools.Core.Siren;
using Belvonia.Tools.Core.Strip;

namespace Belvonia.Tools.Server;

public static partial class StripEndpoints
{
    private const string Expired = "الجلسة انتهت. افتح السيارة مرة ثانية.";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Fill is true when the request body leaves it out.
    /// </summary>
    public sealed record CutRequest(StripCut[] Cuts, bool Fill = true);

    public sealed record EmblemPlaceRequest(
        string Badge, float[] Position, float[] Facing, float[] Axis,
        float? Slot, string? Bone);

    /// <summary>
    /// Emblems and Bridges are null when they are left out of the body.
    /// </summary>
    public sealed record EmblemExportRequest(
        StripCut[] Cuts, bool Fill = true,
        EmblemPlaceRequest[]? Emblems = null, StripBridge[]? Bridges = null);

    public static void MapStrip(this WebApplication app)
    {
        app.MapGet("/api/strip/badges", () =>
        {
            // The list is read once, so count always matches the badges in the same response.
            var list = BadgeCatalog.List();
            return Results.Ok(new { badges = list, folder = BadgeCatalog.Folder, count = list.Count });
        });

        app.MapPost("/api/strip/badges/refresh", (ILogger<StripSessionStore> logger) =>
        {
            try
            {
                // Progress messages from the refresh go to the log at information level, and the
                // refresh returns the new badge count.
                var count = BadgeCatalog.Refresh(null, 60, message =>
                    logger.LogInformation("{Message}", message));
                return Results.Ok(new { count, badges = BadgeCatalog.List() });
            }
            catch (Exception error) when (error is InvalidOperationException or InvalidDataException)
            {
                // These two exception types carry a message meant for the user; any other failure
                // is logged and replaced by a fixed message.
                return Results.BadRequest(new { error = error.Message });
            }
            catch (Exception error)
            {
                logger.LogError(error, "Badge refresh failed");
                return Results.BadRequest(new { error = "ما قدرت أقرأ شعارات اللعبة." });
            }
        });

        app.MapGet("/api/strip/badges/{id}/preview", (string id) =>
        {
            var png = BadgeCatalog.PreviewPng(id);
            // PreviewPng returning null for an id becomes a 404.
            return png is null
                ? Results.NotFound() : Results.File(png, "image/png");
        });

        app.MapPost("/api/strip", async (HttpRequest request, StripSessionStore store,
            SharedTextureStore shared, ILogger<StripSessionStore> logger) =>
        {
            // A request that is not a form gives empty lists, so it falls through to the
            // missing-YFT error below.
            var (uploads, ytds, skipped) = await ReadYfts(request);
            // A file classified as Yft is preferred. If only HiYft files came, the first of them
            // becomes the main model; for example, a single upload classed HiYft gives yft set to
            // that file and hi null.
            var yft = uploads.FirstOrDefault(u => u.Kind == LiveryFileKind.Yft) ?? uploads.FirstOrDefault();
            if (yft is null) return Results.BadRequest(new { error = "أضف ملف YFT للسيارة." });
            // ReferenceEquals stops the fallback upload from also being used as the high-detail
            // model.
            var hi = uploads.FirstOrDefault(u => u.Kind == LiveryFileKind.HiYft && !ReferenceEquals(u, yft));
            try
            {
                // The `with` copy gives the chosen file the Yft kind, even when it was classified
                // as HiYft.
                var session = store.Open(yft with { Kind = LiveryFileKind.Yft }, hi, ytds, shared.Textures);
                return Results.Ok(Describe(session, skipped));
            }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = error.Message });
            }
            catch (Exception error)
            {
                logger.LogError(error, "Strip open failed for {File}", yft.Name);
                return Results.BadRequest(new { error = "ما انفتح ملف YFT." });
            }
        }).DisableAntiforgery();

        // Adding a second YFT to a session — the HD proxy that visual mods ship.
        app.MapPost("/api/strip/{id:guid}/files", async (Guid id, HttpRequest request, StripSessionStore store) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound(new { error = Expired });
            var (uploads, ytds, skipped) = await ReadYfts(request);
            foreach (var u in uploads)
            {
                // Each HiYft upload replaces the one before it, so the last one sent wins; any
                // other YFT is refused with a note.
                if (u.Kind == LiveryFileKind.HiYft) lock (session.Gate) session.Hi = u;
                else skipped.Add("Main YFT is already open. Clear it to start a new car.");
            }
            return Results.Ok(new { files = session.Files(), skipped });
        }).DisableAntiforgery();

        app.MapDelete("/api/strip/{id:guid}/files", (Guid id, string name, StripSessionStore store) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound();
            lock (session.Gate)
            {
                // Only the high-detail model can be removed, matched by name without regard to
                // case; an unknown name leaves the session as it was and still returns the file
                // list.
                if (session.Hi is not null && string.Equals(session.Hi.Name, name, StringComparison.OrdinalIgnoreCase))
                    session.Hi = null;
            }
            return Results.Ok(new { files = session.Files() });
        });

        app.MapDelete("/api/strip/{id:guid}", (Guid id, StripSessionStore store) =>
        {
            // The reply is 204 without checking that the session existed.
            store.Close(id);
            return Results.NoContent();
        });

        app.MapGet("/api/strip/{id:guid}/texture", (Guid id, string name, StripSessionStore store,
            ILogger<StripSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound();
            try
            {
                // Any failure while encoding is logged as a warning and turned into a 404.
                var png = SirenEngine.Encode(session.Scene.Lookup, session.Scene.Png, name);
                return png is null ? Results.NotFound() : Results.File(png, "image/png");
            }
            catch (Exception error)
            {
                logger.LogWarning(error, "Strip texture {Name} failed", name);
                return Results.NotFound();
            }
        });

        app.MapGet("/api/strip/{id:guid}/mesh", (Guid id, StripSessionStore store) =>
        {
            var session = store.Find(id);
            // The mesh bytes are sent as they are, as application/octet-stream.
            return session is null ? Results.NotFound() : Results.Bytes(session.Scene.Mesh);
        });

        app.MapPost("/api/strip/{id:guid}/patch", (Guid id, CutRequest body, StripSessionStore store) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound(new { error = Expired });
            // Groups, flattened: per group a u32 length + u32 indices.
            var groups = StripEngine.Patches(session.Scene.Cache, body.Cuts ?? []);
            using var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms))
            {
                foreach (var group in groups)
                {
                    writer.Write((uint)group.Length);
                    foreach (var index in group) writer.Write((uint)index);
                }
                // Flush, then ToArray inside the using block, so every byte is in the stream
                // before the writer disposes it.
                writer.Flush();
                return Results.Bytes(ms.ToArray());
            }
        });

        // Export has antiforgery turned off, like the upload routes.
        app.MapPost("/api/strip/{id:guid}/export", Export).DisableAntiforgery();
    }

    private static async Task<(List<LiveryUpload> Uploads, List<(string Name, byte[] Data)> Ytds, List<string> Skipped)> ReadYfts(HttpRequest request)
    {
        var uploads = new List<LiveryUpload>();
        var ytds = new List<(string Name, byte[] Data)>();
        var skipped = new List<string>();
        // A request that is not a form yields three empty lists and is not an error.
        if (!request.HasFormContentType) return (uploads, ytds, skipped);
        foreach (var file in (await request.ReadFormAsync()).Files)
        {
            // GetFileName drops any directory part the client sent with the file name.
            var name = Path.GetFileName(file.FileName);
            await using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            var data = stream.ToArray();
            // YTD files are picked by extension only. Other files are classified by name and
            // content, only Yft and HiYft are kept, and the rest, including unclassified files,
            // are listed as skipped.
            if (name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)) ytds.Add((name, data));
            else if (LiverySessionStore.Classify(name, data) is LiveryFileKind kind
                && kind is LiveryFileKind.Yft or LiveryFileKind.HiYft) uploads.Add(new LiveryUpload(name, kind, data));
            else skipped.Add(name);
        }
        return (uploads, ytds, skipped);
    }

    /// <summary>
    /// The reply lists the scene's found and missing textures, the session's files and the skipped
    /// upload names, so the client can report what was not loaded.
    /// </summary>
    private static object Describe(StripSession session, List<string> skipped) => new
    {
        id = session.Id,
        model = session.Scene.Model,
        materials = session.Scene.Materials,
        geometries = session.Scene.Geometries,
        bones = session.Scene.Bones,
        bounds = session.Scene.Bounds,
        textures = session.Scene.Found,
        missing = session.Scene.Missing,
        files = session.Files(),
        skipped,
    };
}
