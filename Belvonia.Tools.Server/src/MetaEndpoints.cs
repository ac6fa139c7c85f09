/*
 * Serves the meta studio routes. Analyze and apply share Run, which checks the posted files,
 * builds a fresh MetaSet from them and turns failures into 400 responses. Apply edits the set with
 * MetaEditor before MetaDoctor reports on it. The zip route skips Run and packages whatever texts
 * it is given.
 */
using System.IO.Compression;
using Belvonia.Tools.Core.Meta;

namespace Belvonia.Tools.Server;

// What the client sends up: the files as opened locally, any asset names, and the edits to make.
public sealed record MetaRequest(MetaFileText[] Files, string[] Assets, MetaOp[] Ops);

/// <summary>
/// The texts to pack and the base name for the download.
/// </summary>
public sealed record MetaZipRequest(MetaFileText[] Files, string Name);

// The meta studio's server side. Nothing here holds state between requests, the files the client sends are loaded for that one request and dropped.
public static class MetaEndpoints
{
    // The limits exist so a bad drag of a whole game folder does not turn into one enormous request.
    private const int MaxFiles = 400;
    private const int MaxFileChars = 16 * 1024 * 1024;

    public static void MapMeta(this WebApplication app)
    {
        // The game knowledge for the client, built once and served as JSON.
        var knowledge = new Lazy<string>(() => GameKnowledge.Instance.ForClient().ToJsonString());
        // Lazy builds the JSON on the first request. In its default thread-safe mode it builds it
        // only once, even when requests overlap.
        app.MapGet("/api/meta/knowledge", () => Microsoft.AspNetCore.Http.Results.Text(knowledge.Value, "application/json"));

        app.MapPost("/api/meta/analyze", (MetaRequest body, Microsoft.Extensions.Logging.ILogger<MetaRequest> logger) =>
            Run(body, logger, set => new { report = MetaDoctor.Report(set) }));

        app.MapPost("/api/meta/apply", (MetaRequest body, Microsoft.Extensions.Logging.ILogger<MetaRequest> logger) =>
            Run(body, logger, set =>
            {
                // Null Ops means no edits, so apply then only reports.
                MetaEditor.Apply(set, body.Ops ?? Array.Empty<MetaOp>());
                // Only what changed or was created, not the whole document set.
                return new { report = MetaDoctor.Report(set), changed = set.Docs.Where(d => d.Changed || d.Created).Select(d => new MetaFileText(d.Path, d.Text)).ToArray() };
            }));

        // The edited files as a zip, each under its own path.
        app.MapPost("/api/meta/zip", (MetaZipRequest body) =>
        {
            if (body.Files == null || body.Files.Length <= 0) return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "Nothing to save." });
            // leaveOpen keeps the stream usable after the archive is disposed. The archive writes
            // its directory on dispose, so ToArray has to come after the inner using.
            using var zipStream = new MemoryStream();
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
                foreach (MetaFileText f in body.Files)
                {
                    // A path such as "\cars\a.meta" becomes "cars/a.meta"; a path left empty is
                    // skipped.
                    string path = f.Path.Replace('\\', '/').TrimStart('/');
                    if (path.Length == 0) continue;
                    // Never let a path walk back out of the folder.
                    if (path.Split('/').Any(p => p == "..")) continue;
                    // Writes UTF-8 without a byte order mark. Disposing the writer closes the
                    // entry, which has to happen before the next CreateEntry.
                    using var sw = new StreamWriter(zip.CreateEntry(path, CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false));
                    sw.Write(f.Text);
                }
            // Invalid file name characters are dropped, so "my:mod" downloads as mymod.zip.
            string name = string.IsNullOrWhiteSpace(body.Name) ? "meta" : string.Concat(body.Name.Split(Path.GetInvalidFileNameChars()));
            return Microsoft.AspNetCore.Http.Results.File(zipStream.ToArray(), "application/zip", name + ".zip");
        }).DisableAntiforgery();
    }

    private static Microsoft.AspNetCore.Http.IResult Run(MetaRequest body, Microsoft.Extensions.Logging.ILogger logger, Func<MetaSet, object> work)
    {
        // The checks run in order: no files, too many files, then any text over MaxFileChars. Size
        // is counted in UTF-16 characters, not bytes.
        if (body.Files == null || body.Files.Length <= 0) return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "Add meta files first." });
        if (body.Files.Length > MaxFiles) return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = $"Too many files. Up to {MaxFiles}." });
        if (body.Files.Any(f => f.Text.Length > MaxFileChars)) return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "One of the files is too large to be meta." });
        try { return Microsoft.AspNetCore.Http.Results.Ok(work(new MetaSet(body.Files, body.Assets))); }
        catch (InvalidOperationException ex) { return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = ex.Message }); }
        catch (Exception ex) { logger.LogError(ex, "Meta request failed"); return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "Something went wrong reading the meta." }); }
    }
}
