/*
 * Turns one uploaded garment drawable into a binary glTF for the 3D preview by running an external
 * Node script on a temporary copy. The endpoint checks the file's first four bytes and rejects it
 * early if they don't match. It then locates the tools folder and the node executable, writes the
 * upload into a per-request temp folder, runs the script with a two-minute limit and returns the
 * file the script wrote. The script's last stdout line is read as a JSON status. Every failure
 * becomes a JSON error, and the temp folder is removed in every case.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Belvonia.Tools.Server;

/// <summary>
/// Convert a garment <c>.ydd</c> into a single <c>.glb</c> for the 3D preview,
/// through the Node converter script.
/// </summary>
public static class ClothesMeshEndpoints
{
    /// <summary>
    /// Case-insensitive, so lower-case status keys such as "ok" and "error" bind to the Pascal-case
    /// properties of CliResult.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Shape of the JSON status line the script prints. Ok, Error and Encrypted decide the response
    /// below.
    /// </summary>
    private sealed class CliResult
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public bool Encrypted { get; set; }
        public int Bytes { get; set; }
    }

    public static void MapClothesMesh(this WebApplication app)
    {
        app.MapPost("/api/clothes/ydd-to-glb", async (HttpRequest request, ILoggerFactory logFactory) =>
        {
            var log = logFactory.CreateLogger("ClothesMesh");
            if (!request.HasFormContentType)
                return Results.BadRequest(new { error = "Send the .ydd as multipart form field \"file\"." });

            var form = await request.ReadFormAsync();
            // The field named "file" is preferred, but the first upload under any name is also
            // accepted.
            var file = form.Files.GetFile("file") ?? form.Files.FirstOrDefault();
            if (file == null || file.Length == 0)
                return Results.BadRequest(new { error = "No .ydd file in the request." });

            await using var input = file.OpenReadStream();
            // At most 16 bytes are read for the sniff. A 3-byte file gets a 3-byte buffer and
            // fails the n < 4 check.
            var header = new byte[Math.Min(16, (int)file.Length)];
            var n = await input.ReadAsync(header);
            if (n < 4)
                return Results.BadRequest(new { error = "File too small to be a GTA resource.", encrypted = false });
            // The first four bytes are decoded as ASCII. Only the two exact tags below are told
            // apart; any other value is echoed back as magic.
            var magic = Encoding.ASCII.GetString(header, 0, 4);
            if (magic == "FXAP")
                return Results.BadRequest(new
                {
                    error = "escrow-encrypted (FXAP) — cannot build a 3D preview.",
                    encrypted = true,
                    magic
                });
            if (magic != "RSC7")
                return Results.BadRequest(new
                {
                    error = $"Not an RSC7 drawable (magic={magic}).",
                    encrypted = false,
                    magic
                });

            var toolsDir = ResolveClothesToolsDir();
            if (toolsDir == null)
            {
                log.LogError("clothes tools not found (ydd-to-glb-cli.mjs / rage.js)");
                return Results.Json(new { error = "Clothes mesh tools are missing next to the app (tools/clothes)." },
                    statusCode: 500);
            }

            // A fresh GUID folder per request keeps concurrent conversions from sharing files. The
            // finally block deletes it.
            var work = Path.Combine(Path.GetTempPath(), "belvonia-clothes-mesh", Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(work);
            // The file keeps a sanitized form of the uploaded name and always ends in .ydd.
            var yddPath = Path.Combine(work, SanitizeName(file.FileName, "drawable.ydd"));
            var glbPath = Path.Combine(work, "out.glb");

            try
            {
                await using (var fs = File.Create(yddPath))
                {
                    // The header bytes were already consumed from the upload stream, so they are
                    // written first and the rest is copied after. Without this the saved file
                    // would lack its magic.
                    await fs.WriteAsync(header.AsMemory(0, n));
                    await input.CopyToAsync(fs);
                }

                // This check sits inside the try, so a missing Node still gets the temp folder
                // cleaned up.
                var node = FindNode();
                if (node == null)
                    return Results.Json(new { error = "Node.js was not found on PATH. Install Node to convert YDD → GLB." },
                        statusCode: 500);

                var scriptPath = Path.Combine(toolsDir, "ydd-to-glb-cli.mjs");
                // ArgumentList passes each path as its own argument, so spaces in the temp or
                // tools path need no quoting.
                var psi = new ProcessStartInfo
                {
                    FileName = node,
                    ArgumentList = { scriptPath, yddPath, glbPath },
                    WorkingDirectory = toolsDir,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);
                if (proc == null)
                    return Results.Json(new { error = "Could not start Node for YDD conversion." }, statusCode: 500);

                // Both pipes start draining before the wait. Waiting first could stall the script
                // once a pipe buffer fills.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                try
                {
                    await proc.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Kill(true) also ends the script's child processes. A kill failure, such as
                    // the process having already exited, is ignored and the 504 stands.
                    try { proc.Kill(true); }
                    catch { /* ignore */ }
                    return Results.Json(new { error = "YDD→GLB timed out." }, statusCode: 504);
                }

                var stdout = (await stdoutTask).Trim();
                var stderr = (await stderrTask).Trim();

                CliResult? detail = null;
                if (stdout.Length > 0)
                {
                    // Only the last stdout line is parsed, so the script may print other lines
                    // first. Output that can't be parsed leaves detail null.
                    try { detail = System.Text.Json.JsonSerializer.Deserialize<CliResult>(stdout.Split('\n').Last(), JsonOpts); }
                    catch { /* fall through to exit code */ }
                }

                // Success needs all three: exit code 0, a parsed status and Ok true. The message
                // comes from the script's Error first, then stderr, then stdout.
                if (proc.ExitCode != 0 || detail == null || !detail.Ok)
                {
                    var msg = detail?.Error ?? (stderr.Length > 0 ? stderr : stdout);
                    if (string.IsNullOrWhiteSpace(msg))
                        msg = "YDD→GLB failed.";
                    log.LogWarning("ydd-to-glb failed: {Error}", msg);
                    // encrypted is also set when the message mentions FXAP in any letter case.
                    return Results.BadRequest(new
                    {
                        error = msg,
                        encrypted = detail?.Encrypted == true || msg.Contains("FXAP", StringComparison.OrdinalIgnoreCase),
                        magic
                    });
                }

                // A successful status with no out.glb on disk is still reported as a server error.
                if (!File.Exists(glbPath))
                    return Results.Json(new { error = "Converter finished but wrote no GLB." }, statusCode: 500);

                var glb = await File.ReadAllBytesAsync(glbPath);
                return Results.File(glb, "model/gltf-binary", "garment.glb");
            }
            catch (Exception ex)
            {
                log.LogError(ex, "YDD→GLB failed for {Name}", file.FileName);
                return Results.Json(new { error = ex.Message }, statusCode: 500);
            }
            finally
            {
                // Runs on every return path above, including the early 500s and the timeout.
                try { Directory.Delete(work, true); }
                catch { /* ignore */ }
            }
        });
    }

    private static string SanitizeName(string name, string fallback)
    {
        // "uploads/jacket" becomes "jacket.ydd", while "shirt.YDD" is kept as it is. Invalid
        // file-name characters become '_', and an empty name falls back to the default.
        var fileName = Path.GetFileName(name ?? "");
        if (string.IsNullOrWhiteSpace(fileName))
            return fallback;
        foreach (var c in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(c, '_');
        return fileName.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase) ? fileName : fileName + ".ydd";
    }

    private static string? FindNode()
    {
        // Every PATH directory is searched for node.exe before any is searched for plain node.
        var direct = FindOnPath("node.exe") ?? FindOnPath("node");
        if (direct != null) return direct;

        // As a fallback, the two usual per-machine and per-user install folders are checked.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var cand in new[]
                 {
                     Path.Combine(programFiles, "nodejs", "node.exe"),
                     Path.Combine(localAppData, "Programs", "nodejs", "node.exe"),
                 })
            if (File.Exists(cand)) return cand;
        return null;
    }

    private static string? FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Quotes around a PATH entry are stripped; an entry that makes Combine or Exists
                // throw is skipped.
                var candidate = Path.Combine(dir.Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* bad PATH entry */ }
        }
        return null;
    }

    /// <summary>
    /// Resolve <c>clothes-tools</c> (published) or <c>tools/clothes</c> (repo / dev).
    /// </summary>
    public static string? ResolveClothesToolsDir()
    {
        // A folder counts only if both scripts are present in it.
        string[] names = ["ydd-to-glb-cli.mjs", "rage.js"];
        bool HasTools(string dir) => names.All(p => File.Exists(Path.Combine(dir, p)));

        // The app's base directory is tried first, then the working directory; in each, the
        // published layout is checked before the dev layout.
        foreach (var appDir in new[]
                 {
                     AppContext.BaseDirectory,
                     Directory.GetCurrentDirectory(),
                 })
        {
            var pub = Path.Combine(appDir, "clothes-tools");
            if (HasTools(pub)) return pub;
            var dev = Path.Combine(appDir, "tools", "clothes");
            if (HasTools(dev)) return dev;
        }

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // The search then walks up to eight levels from the base directory, such as from a build
        // output folder up to the repository. At each level it checks tools/clothes before
        // clothes-tools.
        for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            var dev = Path.Combine(dir.FullName, "tools", "clothes");
            if (HasTools(dev)) return dev;
            var pub = Path.Combine(dir.FullName, "clothes-tools");
            if (HasTools(pub)) return pub;
        }

        return null;
    }
}
