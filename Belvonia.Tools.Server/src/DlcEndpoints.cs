/*
 * Maps the pack workflow. A multipart POST stores the dropped files through DlcSessionStore and
 * returns the session id with a first report. Inspect and build then apply the sidebar's JSON
 * choices to that id, and DELETE discards the session. The store comes from dependency injection
 * and is shared across these requests. Every engine call receives Game:Folder from configuration.
 */
using Belvonia.Tools.Core.Dlc;
using Microsoft.AspNetCore.Http;

namespace Belvonia.Tools.Server;

/// <summary>The DLC packer, which speaks over the same app's port.</summary>
public static class DlcEndpoints
{
    public static void MapDlc(this WebApplication app)
    {
        app.MapPost("/api/dlc", async (
            HttpRequest request,
            DlcSessionStore store,
            IConfiguration config,
            ILogger<DlcSessionStore> logger) =>
        {
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "No files." });
            var form = await request.ReadFormAsync();
            if (form.Files.Count == 0)
                return Results.BadRequest(new { error = "Add a dlc.rpf." });

            // The "paths" field lists one original path per file, in upload order; null entries
            // become "", which Open replaces with the file name.
            var session = await store.Open(form.Files, [.. form["paths"].Select(p => p ?? "")]);
            try
            {
                // The first inspection has no name or texts yet, and only the exact form value
                // "true" turns merge on.
                var report = DlcEngine.Inspect(
                    session.Sources,
                    new DlcOptions(null, form["merge"] == "true", null),
                    config["Game:Folder"]);
                return Results.Ok(new { id = session.Id, report });
            }
            catch (InvalidDataException ex)
            {
                // A pack that can't be read is deleted at once, so the client never gets an id for
                // files left on disk.
                store.Remove(session.Id);
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                store.Remove(session.Id);
                logger.LogError(ex, "Couldn't read the dlc.rpf");
                return Results.BadRequest(new { error = "The archive couldn't be read." });
            }
        }).DisableAntiforgery();

        app.MapPost("/api/dlc/{id:guid}/inspect", (
            Guid id,
            DlcBuildRequest body,
            DlcSessionStore store,
            IConfiguration config) =>
        {
            var session = store.Find(id);
            if (session is null)
                return Results.NotFound(new { error = "The pack was closed. Drop it again." });
            try
            {
                return Results.Ok(DlcEngine.Inspect(
                    session.Sources,
                    new DlcOptions(body.Name, body.Merge, body.Texts),
                    config["Game:Folder"]));
            }
            catch (InvalidDataException ex)
            {
                // Only InvalidDataException becomes a 400 here; other exceptions are not caught by
                // this handler.
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        app.MapPost("/api/dlc/{id:guid}/build", (
            Guid id,
            DlcBuildRequest body,
            DlcSessionStore store,
            IConfiguration config,
            HttpResponse response,
            ILogger<DlcSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null)
                return Results.NotFound(new { error = "The pack was closed. Drop it again." });
            try
            {
                var (bytes, report) = DlcEngine.Build(
                    session.Sources,
                    new DlcOptions(body.Name, body.Merge, body.Texts),
                    config["Game:Folder"]);
                // The name comes from the archives; escaping it keeps anything a
                // header can't carry out of the header's value.
                response.Headers["X-Belvonia-Resource"] = Uri.EscapeDataString(report.Name);
                // report.Name may join several names with ", "; the zip takes the first, so "a, b"
                // gives "a.zip", while the header carries the full string.
                return Results.File(
                    bytes, "application/zip", report.Name.Split(", ")[0] + ".zip");
            }
            catch (InvalidDataException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Couldn't build the resource");
                return Results.BadRequest(new { error = "The resource couldn't be built." });
            }
        });

        // The window calls this on close and on "open another file" alike, so the
        // packs that were dropped and then replaced don't outlive the sidebar.
        app.MapDelete("/api/dlc/{id:guid}", (Guid id, DlcSessionStore store) =>
        {
            // Remove ignores unknown ids, so a session that was already swept or removed still
            // gets 204.
            store.Remove(id);
            return Results.NoContent();
        });
    }
}
