/*
 * The shrink export of an open texture dictionary: the session's saved bytes go through
 * YtdEngine.Export, which reports each texture into session.Progress for /progress to read.
 */
using Belvonia.Tools.Core;

namespace Belvonia.Tools.Server;

internal static partial class AppHost
{
    /// <summary>
    /// Original and Name are copied out under the session's Gate so the export gets a matching
    /// pair. The lock is released before the long export runs.
    /// </summary>
    private static IResult ExportSession(Guid id, ExportRequest body, YtdSessionStore store, HttpResponse response, ILogger<YtdSessionStore> logger)
    {
        var session = store.Find(id);
        if (session is null)
        {
            return Results.NotFound();
        }

        byte[] original;
        string name;
        lock (session.Gate)
        {
            original = session.Original;
            name = session.Name;
        }

        try
        {
            // A null Indices list becomes an empty one. Each progress report is stored under the
            // same Gate, so a reader holding that lock never sees a half-written value.
            var result = YtdEngine.Export(original, name, body.Indices ?? [], body.Target, body.HighQuality,
                progress => { lock (session.Gate) session.Progress = progress; }, body.Mipmaps);
            response.Headers["X-Belvonia-Before"] = result.Before.ToString();
            response.Headers["X-Belvonia-After"] = result.After.ToString();
            response.Headers["X-Belvonia-Resized"] = result.Resized.ToString();
            response.Headers["X-Belvonia-Kept"] = result.Kept.ToString();
            // The failed names are joined by newlines and then percent-escaped, because a raw
            // newline cannot appear in a header value.
            response.Headers["X-Belvonia-Failed"] = Uri.EscapeDataString(string.Join("\n", result.FailedNames));
            return Results.File(result.Data, "application/octet-stream", result.FileName);
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            // These three exception kinds carry a message that is returned as it is, inside a 400.
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the dictionary's name. The client gets a fixed
            // message, still as a 400 rather than a 500.
            logger.LogError(ex, "Export failed for {Name}", name);
            return Results.BadRequest(new { error = "ما انحفظ الملف." });
        }
    }
}
