/*
 * Builds the local web server without starting it. It sizes Kestrel and form limits for uploads up
 * to a gibibyte and registers every tool's store as a singleton. The middleware then runs in
 * registration order: API header rewriting, the local gate and activation check, script-preview
 * asset lookup, and finally static files. Each texture-dictionary endpoint finds a session by id,
 * runs a YtdEngine operation on the session's loaded file, passes the result to the store's Apply,
 * and answers with a fresh Snapshot. The other tools add their own routes, and a fallback serves
 * index.html for everything else.
 */
using Belvonia.Tools.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace Belvonia.Tools.Server;

internal static partial class AppHost
{
    /// <summary>
    /// Returns the built application but never runs it. The url string goes to UseUrls unchanged,
    /// so its host and port alone decide where Kestrel listens.
    /// </summary>
    public static WebApplication Create(string url)
    {
        // Anchoring the content root to the executable's folder, not the working directory, lets
        // the manifest and static files be found however the process is launched.
        var contentRoot = AppContext.BaseDirectory;
        // EnvironmentName is fixed to Production here, so an environment variable cannot switch
        // the host into Development behaviour.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = contentRoot,
            EnvironmentName = Environments.Production,
        });

        // Static web assets are enabled only when this runtime manifest sits beside the
        // executable. Without it the call is skipped and files come from the web root alone.
        var manifest = Path.Combine(contentRoot, "Belvonia.Tools.staticwebassets.runtime.json");
        if (File.Exists(manifest))
        {
            builder.WebHost.UseStaticWebAssets();
        }

        builder.WebHost.UseUrls(url);
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.AddServerHeader = false;
            // 1024L * 1024 * 1024 is 1,073,741,824 bytes. The multipart limit below repeats the
            // same ceiling, and both must be raised together before a larger upload can pass.
            options.Limits.MaxRequestBodySize = 1024L * 1024 * 1024;
            // The server is local and uploads can be large, so Kestrel's minimum-data-rate
            // checks are turned off and do not abort slow but legitimate transfers.
            options.Limits.MinRequestBodyDataRate = null;
            // The response side gets the same treatment, so a slow reader of a large download is
            // not cut off.
            options.Limits.MinResponseDataRate = null;
            // Idle keep-alive connections stay open for ten minutes. Requests must finish sending
            // their headers within two minutes.
            options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(10);
            options.Limits.RequestHeadersTimeout = TimeSpan.FromMinutes(2);
        });
        builder.Services.Configure<FormOptions>(options =>
        {
            // Same 1 GiB ceiling as MaxRequestBodySize, applied to the multipart body that
            // ReadFormAsync parses.
            options.MultipartBodyLengthLimit = 1024L * 1024 * 1024;
            // Raises how many form values one request may carry to 100,000, so large forms posted
            // by other tools are not rejected.
            options.ValueCountLimit = 100000;
            // Form sections larger than 1,048,576 bytes are buffered to a temporary file rather
            // than held in memory while the form is read.
            options.MemoryBufferThreshold = 1024 * 1024;
        });
        // Each store is a singleton, so the sessions it holds live as long as the process and are
        // shared by every request. Endpoints receive them as handler parameters.
        builder.Services.AddSingleton<YtdSessionStore>();
        builder.Services.AddSingleton<LiverySessionStore>();
        builder.Services.AddSingleton<StripSessionStore>();
        builder.Services.AddSingleton<SirenSessionStore>();
        builder.Services.AddSingleton<SeatPedStore>();
        builder.Services.AddSingleton<SharedTextureStore>();
        builder.Services.AddSingleton<PartLibraryStore>();
        builder.Services.AddSingleton<DlcSessionStore>();
        builder.Services.AddSingleton<LicenseStore>();
        builder.Services.AddSingleton<WhatsNewStore>();
        builder.Services.AddSingleton<ScriptsPreviewStore>();
        // LocalGate is resolved per request by the gate middleware below. As a singleton, all
        // requests share one instance.
        builder.Services.AddSingleton<LocalGate>();

        var app = builder.Build();
        // Resolving SharedTextureStore here builds it at startup, so its texture count and root
        // folder are written to stderr before the first request arrives.
        var shared = app.Services.GetRequiredService<SharedTextureStore>().Status();
        Console.Error.WriteLine(shared.count > 0
            ? $"vehshare: {shared.count} textures from {shared.root}"
            : "vehshare: MISSING under " + shared.root + " — glass/plates/dirt will show plain");

        // Registered first, so it wraps everything after it, including 403 answers from the gate.
        // The work sits in OnStarting because endpoints set Content-Disposition only when they
        // write the response, just before headers are sent.
        app.Use(async (context, next) =>
        {
            // API responses are never cached. A download's file name moves from
            // Content-Disposition to the X-Belvonia-File header.
            context.Response.OnStarting(() =>
            {
                // Only API responses are touched. Static files keep their own caching headers.
                if (context.Request.Path.StartsWithSegments("/api"))
                {
                    context.Response.Headers.CacheControl = "no-store";
                    if (context.Response.Headers.TryGetValue("Content-Disposition", out var disposition) &&
                        disposition.Count > 0 && disposition[0] is { Length: > 0 } raw)
                    {
                        // The RFC 5987 filename* form wins when present and is percent-decoded.
                        // For example, filename*=UTF-8''my%20tex.png gives "my tex.png".
                        var star = System.Text.RegularExpressions.Regex.Match(raw, "filename\\*=UTF-8''([^;]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // Fallback for the plain form, with optional quotes. It stops at a quote
                        // or semicolon, so filename="a.dds"; gives "a.dds".
                        var plain = System.Text.RegularExpressions.Regex.Match(raw, "filename=\"?([^\";]+)\"?", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // An empty name means neither form matched. In that case no
                        // X-Belvonia-File header is added, but Content-Disposition is still
                        // removed.
                        var name = star.Success ? Uri.UnescapeDataString(star.Groups[1].Value) : plain.Success ? plain.Groups[1].Value : "";
                        if (name.Length > 0)
                        {
                            // The name is escaped again so non-ASCII names travel as an ASCII
                            // header value. "my tex.png" goes out as "my%20tex.png", and the
                            // client has to unescape it.
                            context.Response.Headers["X-Belvonia-File"] = Uri.EscapeDataString(name);
                        }
                        context.Response.Headers.Remove("Content-Disposition");
                    }
                }
                return Task.CompletedTask;
            });

            await next();
        });

        // Everything under /api is refused unless the local gate accepts the request,
        // so a stray page or extension cannot create, change or read working files.
        app.Use(async (context, next) =>
        {
            // Pages and static files skip both the gate and the activation check.
            if (!context.Request.Path.StartsWithSegments("/api"))
            {
                await next();
                return;
            }

            // A rejected request gets a JSON 403 and never reaches an endpoint or the activation
            // check.
            if (!context.RequestServices.GetRequiredService<LocalGate>().Accepts(context.Request))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { error = "Open Belvonia Tools to use this." });
                return;
            }

            // The license endpoints, the local health check, updates and what's-new stay
            // reachable before activation; everything else needs an activated device.
            if (!context.Request.Path.StartsWithSegments("/api/license")
                && !context.Request.Path.StartsWithSegments("/api/health")
                && !context.Request.Path.StartsWithSegments("/api/updates")
                && !context.Request.Path.StartsWithSegments("/api/whats-new"))
            {
                // Every other API path is refused with a JSON 403 until LicenseStore.Allows
                // returns true.
                if (!context.RequestServices.GetRequiredService<LicenseStore>().Allows())
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    await context.Response.WriteAsJsonAsync(new { error = "Activate this device first." });
                    return;
                }
            }

            await next();
        });

        // A previewed script's page requests /assets/... from the site root; such requests
        // are answered from the preview named in the referer, trying its usual folders.
        app.Use(async (context, next) =>
        {
            // Runs before static files, so when the referer names a known preview, its copy of an
            // /assets file wins over the app's own. On any miss the request falls through
            // unchanged.
            if (context.Request.Path.StartsWithSegments("/assets"))
            {
                var referer = context.Request.Headers.Referer.ToString();
                // Matches 36 hex digits and dashes between /script-preview/ and the next slash.
                // Guid.TryParse then rejects strings of the right length that are not a valid id.
                var m = System.Text.RegularExpressions.Regex.Match(referer, "/script-preview/([0-9a-fA-F-]{36})/", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success && Guid.TryParse(m.Groups[1].Value, out var id))
                {
                    var previews = context.RequestServices.GetRequiredService<ScriptsPreviewStore>();
                    // "/assets/app.js" becomes "assets/app.js" and is tried in order as
                    // web/build/assets/app.js, html/assets/app.js, ui/assets/app.js,
                    // nui/assets/app.js, then assets/app.js. The first stored entry is served.
                    var path = context.Request.Path.Value?.TrimStart('/') ?? "";
                    foreach (var prefix in new[] { "web/build/", "html/", "ui/", "nui/", "" })
                    {
                        var key = prefix.Length == 0 ? path : prefix + path;
                        if (previews.TryGet(id, key, out var bytes))
                        {
                            context.Response.Headers.CacheControl = "no-store";
                            // The content type comes from the matched key, not the requested path.
                            // Either way the extension is the same.
                            context.Response.ContentType = ScriptsPreviewEndpoints.MimeOf(key);
                            await context.Response.Body.WriteAsync(bytes);
                            return;
                        }
                    }
                }
            }

            await next();
        });

        // HTML pages are revalidated on every load.
        app.UseDefaultFiles();
        // These options are reused by the fallback at the end, so an index.html served for an
        // unknown route also gets no-cache.
        var staticOptions = new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                if (context.File.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    context.Context.Response.Headers.CacheControl = "no-cache";
                }
            },
        };
        app.UseStaticFiles(staticOptions);

        var version = typeof(AppHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        // One of the paths the activation check lets through, so the client can probe the server
        // before the device is activated.
        app.MapGet("/api/health", () => Results.Ok(new { ok = true, name = "Belvonia Tools", version }));

        LicenseEndpoints.MapLicense(app);
        GraphicsEndpoints.MapGraphics(app);
        UpdateEndpoints.MapUpdates(app);
        WhatsNewEndpoints.MapWhatsNew(app);

        // Several files can be opened in one upload. Each one is opened on its own, so one bad
        // file does not stop the rest.
        app.MapPost("/api/sessions", async (HttpRequest request, YtdSessionStore store, ILogger<YtdSessionStore> logger) =>
        {
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "ما وصل الملف." });
            }

            var form = await request.ReadFormAsync();
            if (form.Files.Count == 0)
            {
                return Results.BadRequest(new { error = "اختَر ملف أول." });
            }

            var files = new List<object>();
            var errors = new List<object>();
            string? firstError = null;

            foreach (var file in form.Files)
            {
                try
                {
                    // The whole upload is copied into memory because store.Open takes a byte array
                    // along with the original file name.
                    await using var stream = new MemoryStream();
                    await file.CopyToAsync(stream);
                    var session = store.Open(stream.ToArray(), file.FileName);
                    files.Add(store.Snapshot(session));
                }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
                {
                    // Only the first failure's message is kept for the top-level error. The errors
                    // list keeps one entry per file.
                    firstError ??= ex.Message;
                    errors.Add(new { name = file.FileName, error = ex.Message });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to open {File}", file.FileName);
                    firstError ??= "ما انفتح الملف.";
                    errors.Add(new { name = file.FileName, error = "ما انفتح الملف." });
                }
            }

            // Partial success still answers 200. With two uploads of which one fails, files has
            // one snapshot and errors has one entry; only when nothing opens is the answer a 400.
            if (files.Count == 0)
            {
                return Results.BadRequest(new { error = firstError ?? "ما انفتح الملف.", errors });
            }

            return Results.Ok(new { files, errors });
        }).DisableAntiforgery();

        // Always answers 204 once Remove returns, whether or not the id was still open.
        app.MapDelete("/api/sessions/{id:guid}", (Guid id, YtdSessionStore store) =>
        {
            store.Remove(id);
            return Results.NoContent();
        });

        // Any failure while building the thumbnail is logged and turned into a 404, so the page
        // shows no image rather than an error. The call passes 192, where the full texture export
        // below passes 0.
        app.MapGet("/api/sessions/{id:guid}/preview/{index:int}", (Guid id, int index, YtdSessionStore store, ILogger<YtdSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound();
            }

            try
            {
                var png = store.Preview(session, index, 192);
                return Results.File(png, "image/png");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Preview failed for {Index}", index);
                return Results.NotFound();
            }
        });

        app.MapGet("/api/sessions/{id:guid}/progress", (Guid id, YtdSessionStore store) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound();
            }

            // The three fields are read under session.Gate, so they are read together with respect
            // to any code that changes them under the same lock.
            lock (session.Gate)
            {
                return Results.Ok(new { current = session.Progress.Current, total = session.Progress.Total, name = session.Progress.Name });
            }
        });

        app.MapPost("/api/sessions/{id:guid}/export", ExportSession).DisableAntiforgery();

        // The guid route constraints keep "new" from being taken as a session id, so this POST
        // never collides with the {id:guid} routes. The blank session is named textures.ytd.
        app.MapPost("/api/sessions/new", (YtdSessionStore store) =>
        {
            var session = store.Create("textures.ytd");
            return Results.Ok(store.Snapshot(session));
        }).DisableAntiforgery();

        app.MapGet("/api/sessions/{id:guid}", (Guid id, YtdSessionStore store) =>
        {
            var session = store.Find(id);
            return session is null ? Results.NotFound() : Results.Ok(store.Snapshot(session));
        });

        // The format query value is trimmed and lower-cased, so " DDS " selects DDS. Anything
        // other than dds, or no value, produces a full-size PNG.
        app.MapGet("/api/sessions/{id:guid}/texture/{index:int}", (Guid id, int index, string? format, YtdSessionStore store, ILogger<YtdSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound();
            }

            try
            {
                var requestedFormat = (format ?? "png").Trim().ToLowerInvariant();
                if (requestedFormat == "dds")
                {
                    // DDS bytes come straight from the session's loaded file through YtdEngine,
                    // without going through the store's preview path.
                    var dds = YtdEngine.ExportDds(session.File.File, index);
                    // If no texture has this Index, the download name falls back to tex_{index},
                    // for example tex_3.dds.
                    var baseName = session.Textures.FirstOrDefault(t => t.Index == index)?.Name ?? $"tex_{index}";
                    return Results.File(dds, "application/octet-stream", baseName + ".dds");
                }

                var png = store.Preview(session, index, 0);
                var pngBase = session.Textures.FirstOrDefault(t => t.Index == index)?.Name ?? $"tex_{index}";
                return Results.File(png, "image/png", pngBase + ".png");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Texture export failed for {Index}", index);
                // Known parse and state errors pass their message through. Anything else gets a
                // fixed message.
                return Results.BadRequest(new { error = ex is InvalidDataException or InvalidOperationException ? ex.Message : "ما قدرنا نصدّر الصورة." });
            }
        });

        // Each edit answers with the refreshed dictionary; the client re-renders from
        // it, so the on-screen order can never drift away from the file's.
        app.MapPost("/api/sessions/{id:guid}/rename", (Guid id, YtdRenameRequest body, YtdSessionStore store) =>
        {
            // A missing session answers 404 with a message telling the user to open the file
            // again. The other edit endpoints use the same reply.
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound(new { error = "الجلسة انتهت. افتح الملف مرة ثانية." });
            }

            try
            {
                // YtdEngine works on the session's current file, and Apply takes its result before
                // the snapshot is built, so the reply reflects the rename.
                var updated = YtdEngine.Rename(session.File.File, body.Index, body.Name);
                store.Apply(session, updated);
                return Results.Ok(store.Snapshot(session));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).DisableAntiforgery();

        app.MapPost("/api/sessions/{id:guid}/usage", (Guid id, YtdUsageRequest body, YtdSessionStore store) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound(new { error = "الجلسة انتهت. افتح الملف مرة ثانية." });
            }

            try
            {
                var updated = YtdEngine.SetUsage(session.File.File, body.Index, body.Usage);
                store.Apply(session, updated);
                return Results.Ok(store.Snapshot(session));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).DisableAntiforgery();

        app.MapPost("/api/sessions/{id:guid}/delete", (Guid id, YtdDeleteRequest body, YtdSessionStore store) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound(new { error = "الجلسة انتهت. افتح الملف مرة ثانية." });
            }

            try
            {
                // Indices lets one request delete several textures at once.
                var updated = YtdEngine.Delete(session.File.File, body.Indices);
                store.Apply(session, updated);
                return Results.Ok(store.Snapshot(session));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).DisableAntiforgery();

        app.MapPost("/api/sessions/{id:guid}/add", async (Guid id, HttpRequest request, YtdSessionStore store, ILogger<YtdSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound(new { error = "الجلسة انتهت. افتح الملف مرة ثانية." });
            }

            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "ما وصل الملف." });
            }

            var form = await request.ReadFormAsync();
            // Only the first uploaded file is used. Any further files in the form are ignored.
            var file = form.Files.FirstOrDefault();
            if (file is null)
            {
                return Results.BadRequest(new { error = "اختَر صورة أول." });
            }

            try
            {
                await using var stream = new MemoryStream();
                await file.CopyToAsync(stream);
                // name, format and usage are read as plain strings, and a missing field arrives as
                // an empty string. YtdEngine.Add decides what empty means.
                var updated = YtdEngine.Add(
                    session.File.File,
                    stream.ToArray(),
                    file.FileName,
                    form["name"].ToString(),
                    form["format"].ToString(),
                    form["usage"].ToString(),
                    mipmaps: !string.Equals(form["mipmaps"].ToString(), "false", StringComparison.OrdinalIgnoreCase),
                    highQuality: !string.Equals(form["highQuality"].ToString(), "false", StringComparison.OrdinalIgnoreCase));
                store.Apply(session, updated);
                return Results.Ok(store.Snapshot(session));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or NotSupportedException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Add texture failed for {File}", session.Name);
                return Results.BadRequest(new { error = "ما قدرنا نضيف الصورة." });
            }
        }).DisableAntiforgery();

        app.MapPost("/api/sessions/{id:guid}/replace", async (Guid id, HttpRequest request, YtdSessionStore store, ILogger<YtdSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound(new { error = "الجلسة انتهت. افتح الملف مرة ثانية." });
            }

            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "ما وصل الملف." });
            }

            var form = await request.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            if (file is null)
            {
                return Results.BadRequest(new { error = "اختَر صورة أول." });
            }

            // A missing or non-numeric index is refused before the upload is copied or decoded.
            if (!int.TryParse(form["index"].ToString(), out var index))
            {
                return Results.BadRequest(new { error = "حدد الصورة." });
            }

            try
            {
                await using var stream = new MemoryStream();
                await file.CopyToAsync(stream);
                var updated = YtdEngine.Replace(
                    session.File.File,
                    index,
                    stream.ToArray(),
                    file.FileName,
                    form["format"].ToString(),
                    form["usage"].ToString(),
                    mipmaps: !string.Equals(form["mipmaps"].ToString(), "false", StringComparison.OrdinalIgnoreCase),
                    highQuality: !string.Equals(form["highQuality"].ToString(), "false", StringComparison.OrdinalIgnoreCase));
                store.Apply(session, updated);
                return Results.Ok(store.Snapshot(session));
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or NotSupportedException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Replace texture failed for {File}", session.Name);
                return Results.BadRequest(new { error = "ما قدرنا نستبدل الصورة." });
            }
        }).DisableAntiforgery();

        app.MapPost("/api/sessions/{id:guid}/save", (Guid id, YtdSessionStore store) =>
        {
            var session = store.Find(id);
            if (session is null)
            {
                return Results.NotFound(new { error = "الجلسة انتهت. افتح الملف مرة ثانية." });
            }

            byte[] bytes;
            string name;
            // The working bytes and the name are taken under session.Gate together with resetting
            // Original and Dirty. The save therefore returns exactly the bytes it marks as the new
            // baseline.
            lock (session.Gate)
            {
                bytes = session.Working;
                name = session.Name;
                // What was just saved becomes the baseline — an export after a save must not
                // be held hostage by an edit that is already on disk.
                session.Original = bytes;
                session.Dirty = false;
            }

            // Results.File sets Content-Disposition from the session name, and the first
            // middleware moves it into X-Belvonia-File.
            return Results.File(bytes, "application/octet-stream", name);
        }).DisableAntiforgery();

        // Each remaining tool maps its own routes. They all sit under the same gate and activation
        // middleware registered above.
        LiveryEndpoints.MapLivery(app);
        StripEndpoints.MapStrip(app);
        ReduceEndpoints.MapReduce(app);
        MetaEndpoints.MapMeta(app);
        SirenEndpoints.MapSiren(app);
        ModelEndpoints.MapModel(app);
        SeatEndpoints.MapSeat(app);
        PartsEndpoints.MapParts(app);
        WidebodyEndpoints.MapWidebody(app);
        WheelEndpoints.MapWheels(app);
        CallsignEndpoints.MapCallsign(app);
        UnitEndpoints.MapUnit(app);
        SafetyEndpoints.MapSafety(app);
        WindowsEndpoints.MapWindows(app);
        LightsEndpoints.MapLights(app);
        ExhaustEndpoints.MapExhaust(app);
        DoorEndpoints.MapDoors(app);
        DlcEndpoints.MapDlc(app);
        RenameEndpoints.MapRename(app);
        ConvertEndpoints.MapConvert(app);
        ClothesMeshEndpoints.MapClothesMesh(app);
        FitEndpoints.MapFit(app);
        WorkspaceEndpoints.MapWorkspace(app);
        ScriptsPreviewEndpoints.MapScriptsPreview(app);

        // Any path that matches no endpoint and does not look like a file gets index.html, so
        // client-side routes load the app.
        app.MapFallbackToFile("index.html", staticOptions);

        // The application is returned unstarted. Running it, and choosing when, is left to the
        // caller.
        return app;
    }

}
