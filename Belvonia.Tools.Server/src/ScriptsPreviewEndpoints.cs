/*
 * Previews a script's web files: an upload is stored in ScriptsPreviewStore under a new id and its
 * page is served under /script-preview/{id}/…; a later upload updates files in place, and a
 * delete drops the preview. The page's own /assets requests are answered by AppHost's middleware
 * from the preview named in the referer.
 */
using Microsoft.AspNetCore.StaticFiles;

namespace Belvonia.Tools.Server;

public static class ScriptsPreviewEndpoints
{
    private static readonly FileExtensionContentTypeProvider Types = new();

    /// <summary>The content type for a stored path, by its extension; unknown ones are octet-stream.</summary>
    public static string MimeOf(string key) =>
        Types.TryGetContentType(key, out var type) ? type : "application/octet-stream";

    public static void MapScriptsPreview(this WebApplication app)
    {
        // Each form file's name is its path inside the script, e.g. "html/index.html".
        app.MapPost("/api/scripts/preview", async (HttpRequest request, ScriptsPreviewStore store) =>
        {
            var files = await ReadFiles(request);
            if (files.Count == 0) return Results.BadRequest(new { error = "Add the script's web files." });
            var id = store.Put(files);
            // The page is the shortest index.html path, else the first html file.
            var page = files.Select(f => f.path.Replace('\\', '/').TrimStart('/'))
                .Where(p => p.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => !p.EndsWith("index.html", StringComparison.OrdinalIgnoreCase)).ThenBy(p => p.Length)
                .FirstOrDefault();
            return Results.Ok(new { id, url = page is null ? null : $"/script-preview/{id}/{page}" });
        }).DisableAntiforgery();

        app.MapPut("/api/scripts/preview/{id:guid}", async (Guid id, HttpRequest request, ScriptsPreviewStore store) =>
        {
            try
            {
                store.Update(id, await ReadFiles(request));
                return Results.Ok(new { id });
            }
            catch (KeyNotFoundException e)
            {
                return Results.NotFound(new { error = e.Message });
            }
        }).DisableAntiforgery();

        app.MapDelete("/api/scripts/preview/{id:guid}", (Guid id, ScriptsPreviewStore store) =>
        {
            store.Drop(id);
            return Results.NoContent();
        });

        app.MapGet("/script-preview/{id:guid}/{**path}", (Guid id, string path, ScriptsPreviewStore store, HttpResponse response) =>
        {
            if (!store.TryGet(id, path, out var bytes)) return Results.NotFound();
            response.Headers.CacheControl = "no-store";
            return Results.Bytes(bytes, MimeOf(path));
        });
    }

    private static async Task<List<(string path, byte[] bytes)>> ReadFiles(HttpRequest request)
    {
        var files = new List<(string path, byte[] bytes)>();
        if (!request.HasFormContentType) return files;
        foreach (var file in (await request.ReadFormAsync()).Files)
        {
            await using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            files.Add((file.FileName, stream.ToArray()));
        }
        return files;
    }
}
