/*
 * Exposes the fit HTTP API. The two bake routes read raw JSON, decode an optional base64 PNG (or
 * fall back to a placeholder) and return base64 game files. The pack route fills defaults into a
 * request and returns the generated pack text and binary. The ped routes build or inspect a
 * per-gender cache folder of the base model. The blend route runs Blender headless in a throwaway
 * temp folder to export GLB. The bake, pack and ped-ensure routes turn any thrown exception into a
 * 400 carrying its message.
 */
using System.Diagnostics;
using System.Text;
using Belvonia.Tools.Core.Clothes;

namespace Belvonia.Tools.Server;

/// <summary>
/// Mode is free text; GraphicsChoice.Normalize treats null or anything other than a
/// case-insensitive cpu as gpu.
/// </summary>
public sealed record GraphicsBody(string? Mode);

/// <summary>
/// Only the string fields are nullable; omitted int fields bind as 0.
/// </summary>
public sealed record FitPackBuildRequest(string? Collection, string? Gender, string? Kind, int SlotIndex, int DrawableIndex, int TextureCount, string? RaceSuffix, string? ShopLabelEn);

public static class FitEndpoints
{
    /// <summary>
    /// Registers every fit route on the app; each route is independent and shares no state with the
    /// others.
    /// </summary>
    public static void MapFit(this WebApplication app)
    {
        // Parses the body as a raw JsonDocument instead of a bound record, so optional fields can
        // be probed with TryGetProperty.
        app.MapPost("/api/fit/bake-ytd", async (HttpRequest request) =>
        {
            try
            {
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(request.Body);
                var root = doc.RootElement;
                // A textureStem that is not a JSON string makes GetString throw, and the catch
                // reports that as a 400.
                var stem = root.TryGetProperty("textureStem", out var s) ? s.GetString() : null;
                if (string.IsNullOrWhiteSpace(stem))
                    return Results.BadRequest(new { error = "textureStem required (e.g. p_head_diff_000_a)." });

                byte[] png;
                string pngName = "diff.png";
                var placeholder = false;
                // A missing or empty pngBase64 selects the placeholder image. Invalid base64
                // throws FormatException and becomes a 400. pngName is read only when real image
                // data is present.
                if (root.TryGetProperty("pngBase64", out var b64) && b64.GetString() is { Length: > 0 } b)
                {
                    png = Convert.FromBase64String(b);
                    if (root.TryGetProperty("pngName", out var pn) && pn.GetString() is { Length: > 0 } n)
                        pngName = n;
                }
                else
                {
                    png = FitYtdBake.PlaceholderPng();
                    placeholder = true;
                }

                var ytd = FitYtdBake.BakeDiffuse(stem, png, pngName);
                // The placeholder flag lets the client tell a generated texture from one baked
                // from its own image.
                return Results.Ok(new
                {
                    textureStem = stem,
                    ytdName = stem + ".ytd",
                    ytdBase64 = Convert.ToBase64String(ytd),
                    placeholder
                });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Bakes a rigid drawable from flat mesh arrays and, in the same call, a matching diffuse
        // texture. Both files come back base64-encoded.
        app.MapPost("/api/fit/bake-ydd", async (HttpRequest request) =>
        {
            try
            {
                using var doc = await System.Text.Json.JsonDocument.ParseAsync(request.Body);
                var root = doc.RootElement;
                // A missing or null name falls back to p_head_000.
                var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "p_head_000" : "p_head_000";
                var diffuseName = root.TryGetProperty("diffuseName", out var d) ? d.GetString() : null;
                // Derives the texture name when none is given. For example, p_head_000 contains
                // p_, drops _000 to give p_head, and becomes p_head_diff_000_a. A name ending in
                // an underscore would produce a doubled underscore, which the second Replace
                // collapses. A name without p_ anywhere, such as hat, becomes hat_diff.
                if (string.IsNullOrWhiteSpace(diffuseName))
                    diffuseName = name.Contains("p_", StringComparison.Ordinal)
                        ? (name.Replace("_000", "", StringComparison.Ordinal) + "_diff_000_a")
                            .Replace("__", "_", StringComparison.Ordinal)
                        : name + "_diff";
                // A non-empty textureStem wins over both an explicit diffuseName and the derived
                // one.
                if (root.TryGetProperty("textureStem", out var ts) && ts.GetString() is { Length: > 0 } stemOverride)
                    diffuseName = stemOverride;

                // A missing boneTag uses the fixed default. A value that is not a 32-bit integer
                // throws and becomes a 400.
                var boneTag = root.TryGetProperty("boneTag", out var bt) ? bt.GetInt32() : 0x796E;

                byte[]? png = null;
                var pngName = "diff.png";
                var placeholderYtd = false;
                if (root.TryGetProperty("pngBase64", out var pb) && pb.GetString() is { Length: > 0 } pbs)
                {
                    png = Convert.FromBase64String(pbs);
                    if (root.TryGetProperty("pngName", out var pnm) && pnm.GetString() is { Length: > 0 } pns)
                        pngName = pns;
                }
                // Any request without usable image data gets the placeholder, so a texture is
                // always baked.
                if (png is null)
                {
                    png = FitYtdBake.PlaceholderPng();
                    placeholderYtd = true;
                }

                // GetFloats and GetInts run here, while doc is still alive. A missing or non-array
                // key yields an empty array, and an element of the wrong number type throws.
                var mesh = new FitYddBake.MeshData(
                    name,
                    GetFloats("positions"),
                    GetFloats("normals"),
                    GetFloats("uvs"),
                    GetInts("indices"),
                    boneTag,
                    diffuseName);

                // The same diffuseName goes to the drawable baker and the texture baker, and it
                // also names the .ytd. This keeps the drawable's texture reference and the texture
                // file in step.
                var ydd = FitYddBake.BakeRigid(mesh);
                var ytd = FitYtdBake.BakeDiffuse(diffuseName, png, pngName);
                return Results.Ok(new
                {
                    drawableName = name,
                    textureStem = diffuseName,
                    yddName = name + ".ydd",
                    ytdName = diffuseName + ".ytd",
                    yddBase64 = Convert.ToBase64String(ydd),
                    ytdBase64 = Convert.ToBase64String(ytd),
                    notes = new[]
                    {
                        "YDD DiffuseSampler ↔ YTD internal name ↔ stream stem (same as Mw7d LSPD pack).",
                        placeholderYtd ? "Placeholder diffuse — assign a PNG in Textures then re-export." : "Diffuse baked from provided PNG."
                    }
                });

                // These local functions capture root and can be called above their declaration.
                // They must run inside the try, before the using disposes doc.
                float[] GetFloats(string key)
                {
                    if (!root.TryGetProperty(key, out var el) || el.ValueKind != System.Text.Json.JsonValueKind.Array)
                        return [];
                    // Capacity is preset from the array length, so the list never regrows.
                    var list = new List<float>(el.GetArrayLength());
                    foreach (var item in el.EnumerateArray()) list.Add(item.GetSingle());
                    return list.ToArray();
                }

                int[] GetInts(string key)
                {
                    if (!root.TryGetProperty(key, out var el) || el.ValueKind != System.Text.Json.JsonValueKind.Array)
                        return [];
                    var list = new List<int>(el.GetArrayLength());
                    foreach (var item in el.EnumerateArray()) list.Add(item.GetInt32());
                    return list.ToArray();
                }
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // The body binds to FitPackBuildRequest, and the result turns into one flat JSON object.
        app.MapPost("/api/fit/pack/build", (FitPackBuildRequest body) =>
        {
            try
            {
                // Each ?? default applies only when a value is null. Strings fall back
                // individually, but the int fields are null only when body itself is null. So if
                // body is present and SlotIndex is omitted, SlotIndex arrives as 0, not 11.
                var request = new FitApparelPack.PackRequest(
                    body?.Collection ?? "belvonia",
                    body?.Gender ?? "male",
                    body?.Kind ?? "component",
                    body?.SlotIndex ?? 11,
                    body?.DrawableIndex ?? 0,
                    body?.TextureCount ?? 1,
                    body?.RaceSuffix ?? "u",
                    body?.ShopLabelEn);
                // YmtBinary is sent as base64 because JSON cannot carry raw bytes; the XML and
                // manifest texts pass through unchanged.
                var pack = FitApparelPack.Build(request);
                return Results.Ok(new
                {
                    collection = pack.Collection,
                    pedModel = pack.PedModel,
                    fullDlcName = pack.FullDlcName,
                    streamPrefix = pack.StreamPrefix,
                    shopMetaName = pack.ShopMetaName,
                    shopMetaXml = pack.ShopMetaXml,
                    ymtName = pack.YmtName,
                    ymtXml = pack.YmtXml,
                    ymtBase64 = Convert.ToBase64String(pack.YmtBinary),
                    drawableStem = pack.DrawableStem,
                    textureStem = pack.TextureStem,
                    yddStreamName = pack.YddStreamName,
                    ytdStreamName = pack.YtdStreamName,
                    fxManifest = pack.FxManifest,
                    notes = pack.Notes
                });
            }
            catch (Exception ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        // Builds or reuses the cached base model for one gender and returns counts of the cached
        // files.
        app.MapPost("/api/fit/ped/ensure", (FitPedEnsureRequest? body, IConfiguration config, ILoggerFactory logs) =>
        {
            var log = logs.CreateLogger("FitPed");
            // A blank gender becomes male; any other value is trimmed.
            var gender = string.IsNullOrWhiteSpace(body?.Gender) ? "male" : body!.Gender!.Trim();
            // Game folder precedence is the body, then Fit:GameFolder, then Seat:GameFolder. All
            // three may be absent, in which case null reaches Ensure.
            var gameFolder = !string.IsNullOrWhiteSpace(body?.GameFolder)
                ? body!.GameFolder
                : config["Fit:GameFolder"] ?? config["Seat:GameFolder"];
            // Progress messages are collected through the callback, so the log is returned on
            // success and on failure alike.
            var messages = new List<string>();
            try
            {
                // Force is on only when the body explicitly sends true; a null body or missing
                // field means false.
                var result = FitGamePed.Ensure(gameFolder, gender, body?.Force == true,
                    msg =>
                    {
                        messages.Add(msg);
                        log.LogInformation("{Msg}", msg);
                    });
                return Results.Ok(new
                {
                    folder = result.Folder, model = result.Model, gender = result.Gender, cached = result.Cached,
                    drawables = result.Drawables, textures = result.Textures, anims = result.Anims, notes = result.Notes,
                    gameFolder = result.GameFolder, log = messages
                });
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Fit ped ensure failed");
                return Results.BadRequest(new { error = ex.Message, log = messages });
            }
        });

        // Inspects only the local cache folder and never touches the game folder.
        app.MapGet("/api/fit/ped/status", (string? gender) =>
        {
            var g = string.IsNullOrWhiteSpace(gender) ? "male" : gender.Trim();
            var dir = FitGamePed.ModelFolder(g);
            // The cache is ready only if the folder holds at least one .ydd. With no .ydd, the
            // drawable and texture counts report 0, but anims are still counted.
            var ok = Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*.ydd").Any();
            return Results.Ok(new
            {
                folder = dir,
                gender = g,
                ready = ok,
                drawables = ok ? Directory.EnumerateFiles(dir, "*.ydd").Count() : 0,
                textures = ok ? Directory.EnumerateFiles(dir, "*.ytd").Count() : 0,
                anims = Directory.Exists(Path.Combine(dir, "anims")) ? Directory.EnumerateFiles(Path.Combine(dir, "anims"), "*.ycd").Count() : 0,
                cacheRoot = FitGamePed.CacheRoot
            });
        });

        // Converts an uploaded .blend into GLB by running Blender as a child process.
        app.MapPost("/api/fit/blend-to-glb", async (HttpRequest request, ILoggerFactory logs) =>
        {
            var log = logs.CreateLogger("FitBlend");
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "Send .blend as multipart field \"file\"." });
            var form = await request.ReadFormAsync();
            // Prefers the multipart field named file and otherwise takes the first uploaded file.
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file is null || file.Length == 0)
                return Results.BadRequest(new { error = "No .blend file." });
            var blender = FindBlender();
            if (blender is null)
                return Results.BadRequest(new
                {
                    error = "Blender not found on PATH or in Program Files. Install Blender, or export GLB/FBX from it."
                });

            // Each request gets its own GUID-named work folder, so concurrent conversions never
            // share files. The finally below deletes it on every exit path.
            var work = Path.Combine(Path.GetTempPath(), "belvonia-fit-blend", Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(work);
            var blendPath = Path.Combine(work, "in.blend");
            var glbPath = Path.Combine(work, "out.glb");
            var pyPath = Path.Combine(work, "export.py");
            try
            {
                await using (var fs = File.Create(blendPath))
                    await file.CopyToAsync(fs);
                // The script takes the arguments after -- as its own, uses the first one as the
                // output path and exports the whole scene (use_selection=False) as a single GLB.
                await File.WriteAllTextAsync(pyPath,
                    "import bpy\r\nimport sys\r\nargv = sys.argv\r\nargv = argv[argv.index(\"--\") + 1:] if \"--\" in argv else []\r\n" +
                    "out = argv[0] if argv else \"out.glb\"\r\nbpy.ops.export_scene.gltf(filepath=out, export_format='GLB', use_selection=False)");

                // ArgumentList quotes each argument separately, so paths with spaces survive.
                // --background runs Blender with no UI.
                var psi = new ProcessStartInfo
                {
                    FileName = blender,
                    ArgumentList = { "--background", blendPath, "--python", pyPath, "--", glbPath },
                    WorkingDirectory = work,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = Process.Start(psi);
                if (proc is null) return Results.Json(new { error = "Could not start Blender." }, statusCode: 500);
                // Both pipes are drained before waiting, so a full output buffer cannot stall
                // Blender. Only stderr is used later.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();
                // After three minutes the wait is cancelled, and Kill(true) ends Blender together
                // with any child processes.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
                try { await proc.WaitForExitAsync(cts.Token); }
                catch (OperationCanceledException)
                {
                    try { proc.Kill(true); } catch { /* ignore */ }
                    return Results.Json(new { error = "Blender export timed out." }, statusCode: 504);
                }
                var err = (await stderrTask).Trim();
                // Success needs both a zero exit code and an existing output file. On failure the
                // client sees only the last line of the trimmed stderr.
                if (proc.ExitCode != 0 || !File.Exists(glbPath))
                {
                    log.LogWarning("blend-to-glb failed: {Err}", err);
                    return Results.BadRequest(new { error = string.IsNullOrWhiteSpace(err) ? "Blender export failed." : err.Split('\n').Last() });
                }
                // The GLB is read fully into memory because the finally deletes the work folder
                // before the response is sent.
                var glb = await File.ReadAllBytesAsync(glbPath);
                return Results.File(glb, "model/gltf-binary", "fit.glb");
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the real response.
                try { Directory.Delete(work, true); } catch { /* ignore */ }
            }
        });
    }

    /// <summary>
    /// Searches PATH entries in order and returns the first Blender executable found. On Windows
    /// only, it then searches Program Files folders whose names start with Blender, recursively.
    /// Returns null when nothing matches.
    /// </summary>
    private static string? FindBlender()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (path is not null)
            foreach (var dir in path.Split(Path.PathSeparator))
            {
                var exe = Path.Combine(dir, OperatingSystem.IsWindows() ? "blender.exe" : "blender");
                if (File.Exists(exe)) return exe;
            }
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            // A folder that fails to enumerate is skipped, and the search moves on to the next
            // root.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            try
            {
                var hit = Directory.EnumerateDirectories(root, "Blender*")
                    .SelectMany(d => Directory.EnumerateFiles(d, "blender.exe", SearchOption.AllDirectories))
                    .FirstOrDefault();
                if (hit is not null) return hit;
            }
            catch { /* ignore */ }
        }
        return null;
    }
}
