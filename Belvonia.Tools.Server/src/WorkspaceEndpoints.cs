/*
 * Two POST endpoints for work-file backups: one writes uploaded files under a backup root, the
 * other opens that root in Explorer. The root comes from Workspace:BackupFolder or defaults to a
 * folder under local application data. Each upload goes either into an existing folder inside the
 * root that the client names, or into a new timestamped subfolder. Every relative path is cleaned
 * segment by segment and checked with SafePath.Inside before anything is written.
 */
using Microsoft.Extensions.Configuration;

using Belvonia.Tools.Core;

namespace Belvonia.Tools.Server;

public static class WorkspaceEndpoints
{
    static readonly char[] Bad = Path.GetInvalidFileNameChars();

    public static string BackupRoot(IConfiguration config) =>
        config["Workspace:BackupFolder"] ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Belvonia.Tools", "backups");

    public static void MapWorkspace(this WebApplication app)
    {
        app.MapPost("/api/workspace/backup", async (
            HttpRequest request,
            IConfiguration config,
            ILogger<WebApplication> logger) =>
        {
            if (!request.HasFormContentType) return Results.BadRequest(new { error = "No files." });

            var form = await request.ReadFormAsync();
            var paths = form["paths"].ToArray();
            // Paths are paired with files by index, so the two lists must have the same length.
            if (paths.Length != form.Files.Count)
                return Results.BadRequest(new { error = "Paths and files don't match." });

            var root = BackupRoot(config);
            // Clean turns invalid file-name characters, including Windows path separators, into
            // '_', so the folder value stays a single name. Blank or dot names fall back to "car".
            var folder = Clean(form["folder"].ToString());
            if (folder is "" or "." or "..") folder = "car";

            string into;
            var chosen = form["into"].ToString();
            if (!string.IsNullOrWhiteSpace(chosen)
                && SafePath.Inside(root, chosen)
                && Directory.Exists(chosen))
                into = Path.GetFullPath(chosen);
            else
            {
                // The new folder is named by local time to the second, so two uploads in the same
                // second share it.
                into = Path.Combine(root, folder, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                if (!SafePath.Inside(root, into))
                    return Results.BadRequest(new { error = "That folder is not allowed." });
            }

            for (var i = 0; i < paths.Length; i++)
            {
                // Example: "a\..\b/c.png" splits into a, .., b and c.png. The ".." is dropped,
                // which gives into/a/b/c.png.
                var parts = (paths[i] ?? "").Replace('\\', '/')
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Select(Clean)
                    .Where(p => p is not "" and not "." and not "..")
                    .ToArray();
                if (parts.Length == 0) continue;

                var dest = Path.Combine([into, .. parts]);
                // Entries that resolve outside the target are skipped silently. File.Create
                // replaces an existing file of the same name.
                if (!SafePath.Inside(into, dest)) continue;

                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                await using var stream = File.Create(dest);
                await form.Files[i].CopyToAsync(stream);
            }

            logger.LogInformation("Backed up {Count} files to {Folder}", paths.Length, into);
            return Results.Ok(new { folder = into });
        }).DisableAntiforgery();

        app.MapPost("/api/workspace/backups/open", (IConfiguration config) =>
        {
            var root = BackupRoot(config);
            Directory.CreateDirectory(root);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", $"\"{root}\"") { UseShellExecute = true });
            return Results.NoContent();
        });
    }

    static string Clean(string name) =>
        new(name.Select(c => Bad.Contains(c) ? '_' : c).ToArray());
}
