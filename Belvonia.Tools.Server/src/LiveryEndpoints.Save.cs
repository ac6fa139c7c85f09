/*
 * The livery routes that write files: Paint saves a painted sheet onto the car's livery texture
 * in its .ytd, and Build rewrites the model, its texture dictionary and its metas from a plan and
 * the sign pictures. Both read a multipart form and answer with the files, the notes going back
 * in a response header.
 */
using System.IO.Compression;
using System.Text.Json;
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Server;

public static partial class LiveryEndpoints
{
    /// <summary>Form: the painted PNG as a file named "sheet", with "size" and "mipmaps" fields.</summary>
    static async Task<IResult> Paint(Guid id, HttpRequest request, HttpResponse response, LiverySessionStore store, ILogger<LiverySessionStore> logger)
    {
        if (store.Find(id) is not { } session)
            return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });
        if (!request.HasFormContentType)
            return Results.BadRequest(new { error = "ما وصلت الصورة." });
        var form = await request.ReadFormAsync();
        var sheet = form.Files["sheet"] ?? form.Files.FirstOrDefault();
        if (sheet is null)
            return Results.BadRequest(new { error = "ما وصلت الصورة." });

        LiveryUpload? ytd;
        lock (session.Gate)
            ytd = session.Extras.FirstOrDefault(e => e.Kind == LiveryFileKind.Ytd);
        try
        {
            var result = LiveryEngine.SavePaint(ytd?.Data!, ytd?.Name, session.Scene.Model, await Bytes(sheet),
                int.TryParse(form["size"], out var size) ? size : 2048, form["mipmaps"] != "false", TextureHints(session));
            return Pack(response, result, session.Scene.Model + "_paint.zip");
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Livery paint failed for {File}", session.Yft.Name);
            return Results.BadRequest(new { error = "ما انحفظ الملف." });
        }
    }

    /// <summary>
    /// Form: the LiveryPlan as JSON in "plan", the sign pictures as files named "sign" in order,
    /// an optional hand-made sheet as "manual", with "size" and "mipmaps" fields.
    /// </summary>
    static async Task<IResult> Build(Guid id, HttpRequest request, HttpResponse response, LiverySessionStore store, ILogger<LiverySessionStore> logger)
    {
        if (store.Find(id) is not { } session)
            return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });
        if (!request.HasFormContentType)
            return Results.BadRequest(new { error = "ما وصلت الخطة." });
        var form = await request.ReadFormAsync();

        LiveryPlan? plan;
        try { plan = JsonSerializer.Deserialize<LiveryPlan>(form["plan"].ToString(), Json); }
        catch (JsonException) { plan = null; }
        if (plan is null)
            return Results.BadRequest(new { error = "ما وصلت الخطة." });

        var signs = new List<byte[]>();
        foreach (var file in form.Files.GetFiles("sign"))
            signs.Add(await Bytes(file));
        var manual = form.Files["manual"] is { } m ? await Bytes(m) : null;

        List<LiveryUpload> extras;
        lock (session.Gate)
            extras = session.Extras.ToList();
        var hi = extras.FirstOrDefault(e => e.Kind == LiveryFileKind.HiYft);
        var ytd = extras.FirstOrDefault(e => e.Kind == LiveryFileKind.Ytd);
        string Text(LiveryFileKind kind) =>
            extras.FirstOrDefault(e => e.Kind == kind) is { } f ? System.Text.Encoding.UTF8.GetString(f.Data) : "";
        try
        {
            var result = LiveryEngine.Build(new LiveryBuildInput(
                session.Yft.Name, session.Yft.Data, hi?.Data, hi?.Name, ytd?.Name, ytd?.Data,
                Text(LiveryFileKind.CarVariations), Text(LiveryFileKind.Vehicles), plan, signs,
                int.TryParse(form["size"], out var size) ? size : 2048, form["mipmaps"] != "false", manual));
            return Pack(response, result, session.Scene.Model + "_livery.zip");
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Livery build failed for {File}", session.Yft.Name);
            return Results.BadRequest(new { error = "ما انحفظت الليفري." });
        }
    }

    /// <summary>The texture names after the '·' in the material labels, as base-sheet reads them.</summary>
    static IEnumerable<string> TextureHints(LiverySession session) =>
        session.Scene.Materials
            .Select(m => m.Label.IndexOf('·') is var sep && sep < 0 ? "" : m.Label[(sep + 1)..].Trim())
            .Where(s => s.Length > 0);

    static async Task<byte[]> Bytes(IFormFile file)
    {
        await using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        return stream.ToArray();
    }

    static IResult Pack(HttpResponse response, LiveryBuildResult result, string zipName)
    {
        using var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var file in result.Files)
            {
                using var entry = zip.CreateEntry(file.Name, CompressionLevel.Fastest).Open();
                entry.Write(file.Data);
            }
        response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", result.Notes));
        response.Headers["X-Belvonia-Liveries"] = result.Liveries.ToString();
        return Results.File(archive.ToArray(), "application/zip", zipName);
    }
}
