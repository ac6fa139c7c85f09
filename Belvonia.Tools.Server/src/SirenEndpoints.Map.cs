/*
 * Opens a car into the shared car session and serves what its viewer reads: the scene, the mesh
 * and its textures. Every route but the open call finds the session by the GUID in the path and
 * answers 404 once the store no longer has it.
 */
using Belvonia.Tools.Core.Siren;

namespace Belvonia.Tools.Server;

public static class SirenEndpoints
{
    /// <summary>
    /// The mesh and texture routes send this with a 404 once the store no longer holds the id, for
    /// example after the twelve-hour or six-session limit in SessionStore dropped it.
    /// </summary>
    private const string Expired = "The session ended. Open the car again.";

    public static void MapSiren(this WebApplication app)
    {
        // The car's .yft files (its _hi too) and its .ytd files in one upload.
        app.MapPost("/api/siren", async (HttpRequest request, SirenSessionStore store, SharedTextureStore shared, ILogger<SirenSessionStore> logger) =>
        {
            // Uploads are sorted by extension, ignoring case. Any other file is not rejected; its
            // name goes back to the client in skipped.
            var yfts = new List<(string Name, byte[] Data)>();
            var ytds = new List<(string Name, byte[] Data)>();
            var skipped = new List<string>();
            // A request without a form leaves yfts empty and gets the 400 below.
            if (request.HasFormContentType)
            {
                foreach (var file in (await request.ReadFormAsync()).Files)
                {
                    var name = Path.GetFileName(file.FileName);
                    await using var stream = new MemoryStream();
                    await file.CopyToAsync(stream);
                    if (name.EndsWith(".yft", StringComparison.OrdinalIgnoreCase)) yfts.Add((name, stream.ToArray()));
                    else if (name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)) ytds.Add((name, stream.ToArray()));
                    else skipped.Add(name);
                }
            }
            if (yfts.Count == 0) return Results.BadRequest(new { error = "Add the car's yft." });
            try
            {
                // A throw from Open leaves nothing in the store. shared.Textures is the bank that
                // SharedTextureStore loaded once.
                var session = store.Open(yfts, ytds, shared.Textures);
                var scene = session.Scene;
                // files lists each upload's name and byte size, the yfts before the ytds.
                return Results.Ok(new
                {
                    id = session.Id,
                    model = scene.Model,
                    materials = scene.Materials,
                    geometries = scene.Geometries,
                    bones = scene.Bones,
                    bounds = scene.Bounds,
                    textures = scene.Textures,
                    missing = scene.Missing,
                    collision = scene.Collision,
                    files = session.Files(),
                    skipped,
                });
            }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = error.Message });
            }
            catch (Exception error)
            {
                // yfts[0] is the first uploaded yft, which may be the _hi one rather than the
                // model Open chose.
                logger.LogError(error, "Car open failed for {File}", yfts[0].Name);
                return Results.BadRequest(new { error = "The car's yft couldn't be opened." });
            }
        }).DisableAntiforgery();

        // The mesh bytes go out as the scene holds them, with no content type given.
        app.MapGet("/api/siren/{id:guid}/mesh", (Guid id, SirenSessionStore store) =>
            store.Find(id) is { } session ? Results.Bytes(session.Scene.Mesh) : Results.NotFound(new { error = Expired }));

        // name comes from the query string. An unknown texture gives null and a bare 404, unlike
        // an expired session, which carries the Expired message.
        app.MapGet("/api/siren/{id:guid}/texture", (Guid id, string name, SirenSessionStore store, ILogger<SirenSessionStore> logger) =>
        {
            if (store.Find(id) is not { } session) return Results.NotFound(new { error = Expired });
            try
            {
                var png = SirenEngine.Texture(session.Scene, name);
                return png is null ? Results.NotFound() : Results.File(png, "image/png");
            }
            catch (Exception error)
            {
                // A failure while producing the PNG is logged only as a warning and answered with
                // the same bare 404 as a missing name.
                logger.LogWarning(error, "Car texture {Name} failed", name);
                return Results.NotFound();
            }
        });

        // Answers 204 whether or not the id was open.
        app.MapDelete("/api/siren/{id:guid}", (Guid id, SirenSessionStore store) =>
        {
            // Close only removes the entry from the table. A request already holding this session
            // object can still finish with it.
            store.Close(id);
            return Results.NoContent();
        });
    }
}
