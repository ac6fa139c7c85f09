/*
 * Maps the livery editor's HTTP routes. They open a car from a multipart upload into a session,
 * add and remove extra files, close the session, and serve the mesh, original sheet, layout, paint
 * and build results. Every route except the open call finds the session by the GUID in the path
 * and answers 404 once the store no longer has it. All uploads pass through ReadUploads, which
 * buffers and classifies each form file and splits accepted files from skipped names. Sessions are
 * shared across requests, so extras are read under session.Gate and layout work is serialized on
 * session.Layout.
 */
using System.Text.Json;
using Belvonia.Tools.Core.Livery;
using Microsoft.AspNetCore.StaticFiles;

namespace Belvonia.Tools.Server;

/// <summary>
/// الـ API الخاصة بالليفري وتغيير الألوان. كل عملية تشتغل على الجلسة اللي تحدد ملفات
/// الـ YFT والـ YTD المفتوحة فيها.
/// </summary>
public static partial class LiveryEndpoints
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Either property may be null in the request body, and the layout route treats a null as
    /// empty.
    /// </summary>
    public sealed record LayoutRequest(int[] Materials, Dictionary<string, int> Overrides);

    public static void MapLivery(this WebApplication app)
    {
        // فتح السيارة الرئيسية: ملف YFT واحد، والباقي ملفات إضافية.
        app.MapPost("/api/livery", async (HttpRequest request, LiverySessionStore store, ILogger<LiverySessionStore> logger) =>
        {
            var (uploads, skipped) = await ReadUploads(request);
            // A plain YFT is preferred, and a HiYft becomes the main model only when no plain YFT
            // was uploaded.
            var yft = uploads.FirstOrDefault(u => u.Kind == LiveryFileKind.Yft)
                      ?? uploads.FirstOrDefault(u => u.Kind == LiveryFileKind.HiYft);
            if (yft is null)
                return Results.BadRequest(new { error = "أضف ملف YFT للسيارة." });
            try
            {
                // Extras are compared by reference, so a second upload with the same name or
                // contents still counts as an extra. Unknown kinds are dropped.
                var extras = uploads.Where(u => !ReferenceEquals(u, yft) && u.Kind != LiveryFileKind.Unknown).ToList();
                // The chosen file is re-tagged as Yft, so a HiYft picked as main reaches the store
                // as the main model.
                return Results.Ok(Describe(store.Open(yft with { Kind = LiveryFileKind.Yft }, extras), skipped));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // Data and state errors are returned with their own message, while any other
                // exception is logged and replaced by a generic one.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Livery open failed for {File}", yft.Name);
                return Results.BadRequest(new { error = "ما انفتح ملف YFT." });
            }
        }).DisableAntiforgery();

        // إضافة ملفات على جلسة مفتوحة، بدون ما نمس الموديل.
        app.MapPost("/api/livery/{id:guid}/files", async (Guid id, HttpRequest request, LiverySessionStore store) =>
        {
            if (store.Find(id) is not { } session)
                return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });

            var (uploads, skipped) = await ReadUploads(request);
            // Only a plain YFT adds this notice, and HiYft uploads pass without one.
            if (uploads.Any(u => u.Kind == LiveryFileKind.Yft))
                skipped.Add("Main YFT is already open. Clear it to start a new car.");
            foreach (var upload in uploads.Where(u => u.Kind != LiveryFileKind.Unknown && u.Kind != LiveryFileKind.Yft))
                LiverySessionStore.Add(session, upload);

            // Returns the session's whole file list after the additions, not just the new files.
            return Results.Ok(new { files = session.Files(), skipped });
        }).DisableAntiforgery();

        // name is not in the route template, so it binds from the query string. A request without
        // it is rejected with 400 before the handler runs.
        app.MapDelete("/api/livery/{id:guid}/files", (Guid id, string name, LiverySessionStore store) =>
        {
            if (store.Find(id) is not { } session)
                return Results.NotFound();
            LiverySessionStore.Remove(session, name);
            return Results.Ok(new { files = session.Files() });
        });

        // إغلاق الجلسة وتحرير الموديل من الرام.
        app.MapDelete("/api/livery/{id:guid}", (Guid id, LiverySessionStore store) =>
        {
            // Answers 204 whether or not the id was open.
            store.Close(id);
            return Results.NoContent();
        });

        // بيانات المجسم الجاهزة للعرض.
        app.MapGet("/api/livery/{id:guid}/mesh", (Guid id, LiverySessionStore store) =>
            store.Find(id) is { } session
                ? Results.Bytes(session.Scene.Mesh, "application/octet-stream")
                : Results.NotFound());

        // الليفري الأصلية اللي جاية مع السيارة كصورة PNG، من ملف الـ YTD المرفوع أو من الموديل.
        app.MapGet("/api/livery/{id:guid}/base-sheet", (Guid id, int? size, LiverySessionStore store) =>
        {
            if (store.Find(id) is not { } session)
                return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });

            LiveryUpload? ytd;
            // Extras are read under the session gate because a concurrent files request may be
            // changing them. Only the first YTD is used.
            lock (session.Gate)
                ytd = session.Extras.FirstOrDefault(e => e.Kind == LiveryFileKind.Ytd);
            var textures = session.Scene.Materials
                .Select(m =>
                {
                    // The texture name follows a '·' in the label, so "Paint · tex01" gives
                    // "tex01". Labels without the separator or with nothing after it are skipped.
                    var sep = m.Label.IndexOf('·');
                    return sep < 0 ? "" : m.Label[(sep + 1)..].Trim();
                })
                .Where(s => s.Length > 0);
            // With no YTD uploaded, null data and name are passed and only the model is left to
            // draw from. The size defaults to 2048 when the query omits it.
            var png = LiveryEngine.ExistingSheetPng(ytd?.Data, ytd?.Name, session.Scene.Model,
                textures, size ?? 2048);
            return png is null
                ? Results.NotFound(new { error = "ما فيه تكستشر ليفري في الـ YTD." })
                : Results.Bytes(png, "image/png");
        });

        // التخطيط (الخريطة) لمجموعة أقسام: نفس الاختيار يعطي نفس القطع والشكل في الموديل.
        app.MapPost("/api/livery/{id:guid}/layout",
            (Guid id, LayoutRequest body, LiverySessionStore store, ILogger<LiverySessionStore> logger) =>
            {
                if (store.Find(id) is not { } session)
                    return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });
                try
                {
                    // Keys that differ only in case, such as "Body" and "body", collide under the
                    // case-insensitive comparer and throw. The catch below turns that into a 400.
                    var overrides = new Dictionary<string, int>(
                        body.Overrides ?? [], StringComparer.OrdinalIgnoreCase);
                    LiveryLayout layout;
                    // Locking session.Layout lets only one layout per session use the shared scene
                    // cache at a time.
                    lock (session.Layout)
                        layout = LiveryEngine.Layout(session.Scene.Cache, body.Materials ?? [], overrides);
                    return Results.Bytes(layout.Encode(), "application/octet-stream");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Livery layout failed for {File}", session.Yft.Name);
                    return Results.BadRequest(new { error = "ما قدرنا نجهز التخطيط." });
                }
            });

        app.MapPost("/api/livery/{id:guid}/paint", Paint).DisableAntiforgery();

        app.MapPost("/api/livery/{id:guid}/build", Build).DisableAntiforgery();
    }

    /// <summary>
    /// Builds the open response from the scene's metadata plus the current file list and skipped
    /// names.
    /// </summary>
    static object Describe(LiverySession session, List<string> skipped) => new
    {
        id = session.Id,
        model = session.Scene.Model,
        materials = session.Scene.Materials,
        panels = session.Scene.Panels,
        geometries = session.Scene.Geometries,
        bounds = session.Scene.Bounds,
        files = session.Files(),
        skipped
    };

    static async Task<(List<LiveryUpload> uploads, List<string> skipped)> ReadUploads(HttpRequest request)
    {
        var uploads = new List<LiveryUpload>();
        var skipped = new List<string>();
        // A non-form request yields two empty lists, so the open route answers with its
        // missing-YFT error.
        if (!request.HasFormContentType)
            return (uploads, skipped);

        var form = await request.ReadFormAsync();
        foreach (var file in form.Files)
        {
            // Each file is fully buffered because Classify receives its contents as well as its
            // name.
            await using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            var data = stream.ToArray();
            // Strips any directory part the client put in the file name.
            var name = Path.GetFileName(file.FileName);
            var kind = LiverySessionStore.Classify(name, data);
            if (kind is null)
                skipped.Add(name);
            else
                uploads.Add(new LiveryUpload(name, kind.Value, data));
        }

        return (uploads, skipped);
    }
}
