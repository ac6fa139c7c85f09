/*
 * Exposes the seat editor's HTTP endpoints. A ped folder is loaded once through /api/seat/ped and
 * cached in SeatPedStore, and the mesh, texture and clip endpoints then read from that cached
 * pack, returning 404 until it exists. The save endpoint filters the viewer's seat edits and runs
 * them through SeatEngine.Save on each of the session's .yft files that belong to the current
 * model. It returns one file directly or several in a zip, with per-file notes in a response
 * header. The layout endpoint checks a layout name and turns the request into .meta text.
 */
namespace Belvonia.Tools.Server;

using System.IO.Compression;
using System.Text.RegularExpressions;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Seat;
using Microsoft.AspNetCore.Builder;

/// <summary>
/// Seat edits sent by the viewer: per-seat offsets, rotations and added seats,
/// applied to the loaded car's .yft files on save.
/// </summary>
public sealed record SeatSaveRequest(
    Dictionary<string, float[]>? Offsets,
    Dictionary<string, float[]>? Rotations,
    Dictionary<string, SeatEngine.AddedSeat>? Additions);

/// <summary>Holds the bundled ped so its mesh/textures can be fetched by the viewer.</summary>
public sealed class SeatPedStore(Microsoft.Extensions.Configuration.IConfiguration config)
{
    private readonly object _gate = new();
    private PedLibrary? _ped;

    /// <summary>Where the sit pack lives: config/env Seat:PedFolder first, else a
    /// <c>sit-ped</c> folder laid next to the built app, else the Desktop one.</summary>
    public string DefaultFolder
    {
        get
        {
            // Surrounding whitespace and quotes are stripped, and the value is used only if that
            // directory exists.
            string? configured = config["Seat:PedFolder"]?.Trim().Trim('"');
            if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured))
                return Path.GetFullPath(configured);

            string beside = Path.Combine(AppContext.BaseDirectory, "sit-ped");
            if (Directory.Exists(beside)) return Path.GetFullPath(beside);

            string desktop = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "sit ped");
            // If neither the "sit-ped" folder beside the app nor the Desktop "sit ped" folder
            // exists, the beside path is still returned, so loading then fails on a missing
            // directory.
            return Directory.Exists(desktop) ? Path.GetFullPath(desktop) : Path.GetFullPath(beside);
        }
    }

    public PedLibrary Get(string? folder)
    {
        // A blank or null folder falls back to DefaultFolder, and explicit folders have quotes
        // trimmed the same way.
        string target = string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder.Trim().Trim('"');
        // The lock covers the whole load, so concurrent callers wait for one SeatPed.Load rather
        // than parsing the pack twice. A different folder replaces the cached pack.
        lock (_gate)
        {
            // Keep the parsed pack while it stays the same folder.
            if (_ped is not null && string.Equals(
                    Path.GetFullPath(_ped.Folder), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                return _ped;
            _ped = SeatPed.Load(target);
            return _ped;
        }
    }

    /// <summary>
    /// This is the last pack Get loaded, or null before any load; it is never reloaded here.
    /// </summary>
    public PedLibrary? Current { get { lock (_gate) return _ped; } }
}

public static class SeatEndpoints
{
    public static void MapSeat(this WebApplication app)
    {
        // InvalidDataException and DirectoryNotFoundException messages go back to the client as
        // they are. Any other failure is logged and answered with a fixed message.
        app.MapGet("/api/seat/ped", (string? folder, SeatPedStore store, ILogger<SeatPedStore> logger) =>
        {
            try
            {
                var ped = store.Get(folder);
                return Results.Ok(new { folder = ped.Folder, model = ped.Model, bones = ped.Bones,
                    parts = ped.Parts, dicts = ped.Dicts, notes = ped.Notes });
            }
            catch (Exception ex) when (ex is InvalidDataException or DirectoryNotFoundException)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Ped load failed for {Folder}", folder);
                return Results.BadRequest(new { error = "ما انقرأ مجلد البد." });
            }
        });

        // The loaded ped's mesh bytes.
        app.MapGet("/api/seat/ped/mesh", (SeatPedStore store) =>
        {
            var ped = store.Current;
            return ped is null ? Results.NotFound() : Results.Bytes(ped.Mesh, "application/octet-stream");
        });

        app.MapGet("/api/seat/ped/texture", (string name, SeatPedStore store, ILogger<SeatPedStore> logger) =>
        {
            var ped = store.Current;
            if (ped is null) return Results.NotFound();
            try
            {
                // A missing texture and any exception both end as 404, with the exception logged
                // as a warning.
                byte[]? png = SeatPed.Texture(ped, name);
                return png is null ? Results.NotFound() : Results.File(png, "image/png");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Ped texture {Name} failed", name);
                return Results.NotFound();
            }
        });

        app.MapGet("/api/seat/clip", (string dict, string clip, SeatPedStore store, ILogger<SeatPedStore> logger) =>
        {
            var ped = store.Current;
            if (ped is null) return Results.NotFound();
            try
            {
                PedClip? c = SeatPed.Clip(ped, dict, clip);
                return c is null ? Results.NotFound(new { error = $"{dict}/{clip} مو موجود." }) : Results.Ok(c);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Clip {Dict}/{Clip} failed", dict, clip);
                return Results.BadRequest(new { error = "ما انقرأت الحركة." });
            }
        });

        app.MapPost("/api/seat/{id:guid}/save", (Guid id, SeatSaveRequest body,
            SirenSessionStore sessions, HttpResponse response, ILogger<SeatPedStore> logger) =>
        {
            var session = sessions.Find(id);
            if (session is null) return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });

            // Only offsets with exactly three components, at least one above 1e-5 in size, are
            // kept. [0, 0.002, 0] passes, while [0, 0, 0] and two-element arrays are dropped.
            // Rotations and additions pass through unfiltered.
            var offsets = (body.Offsets ?? []).Where(p => p.Value is { Length: 3 } v && v.Any(c => Math.Abs(c) > 1e-5f))
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
            var rotations = body.Rotations ?? new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
            var additions = body.Additions ?? new Dictionary<string, SeatEngine.AddedSeat>(StringComparer.OrdinalIgnoreCase);
            // The request is rejected only when all three sets are empty after filtering.
            if (offsets.Count == 0 && rotations.Count == 0 && additions.Count == 0)
                return Results.BadRequest(new { error = "ما في تعديل على أي مقعد." });

            // Only the files of the car being edited.
            var selected = session.Yfts.Where(y => string.Equals(
                LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase)).ToList();
            // A .yft is selected when LiveryEngine.ModelName of its name equals the scene's model,
            // ignoring case.
            if (selected.Count == 0)
                return Results.BadRequest(new { error = "ملف YFT الأصلي مو موجود في الجلسة." });

            try
            {
                var saved = new List<(string name, byte[] bytes)>();
                // Notes are prefixed with their file name and collected in a case-insensitive set,
                // so identical notes from one file appear once.
                var notes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, bytes) in selected)
                {
                    saved.Add((name, SeatEngine.Save(bytes, name, offsets, rotations, additions, out var n)));
                    foreach (var note in n) notes.Add($"{name}: {note}");
                }
                // The notes are joined with newlines and percent-escaped, because raw newlines and
                // non-ASCII text cannot go in a header value. The header is set before the result
                // is returned so it reaches the client.
                response.Headers["X-Belvonia-Notes"] = Uri.EscapeDataString(string.Join("\n", notes));

                if (saved.Count == 1)
                    return Results.File(saved[0].bytes, "application/octet-stream", saved[0].name);

                // Several files: all come back in one zip.
                using var ms = new MemoryStream();
                // leaveOpen is true so the MemoryStream stays usable after the archive is
                // disposed. Disposing the archive at the end of this block writes the zip's
                // directory before ms.ToArray runs.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var (name, bytes) in saved)
                    {
                        using var entry = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
                        entry.Write(bytes);
                    }
                return Results.File(ms.ToArray(), "application/zip", $"{session.Scene.Model}_seats.zip");
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException)
            {
                // These two exception types carry messages meant for the client, so they are
                // returned as they are.
                return Results.BadRequest(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                // Other failures are logged with the model name and answered with a fixed message.
                logger.LogError(ex, "Seat save failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "ما انحفظ الملف." });
            }
        }).DisableAntiforgery();

        // A custom seat layout exported as .meta text.
        app.MapPost("/api/seat/layout", (SeatLayoutRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Layout) || string.IsNullOrWhiteSpace(body.Name) || body.Wheel is null)
                return Results.BadRequest(new { error = "ناقص اسم اللياوت أو مكان الدركسون." });
            // Only ASCII letters, digits and underscores are allowed, so "my_layout2" passes and
            // "my-layout" is rejected. Bones is passed on even when null.
            if (!Regex.IsMatch(body.Name, "^[A-Za-z0-9_]+$"))
                return Results.BadRequest(new { error = "اسم اللياوت لازم يكون حروف إنجليزي وأرقام و _ بس." });
            try
            {
                return Results.Ok(new { meta = SeatEngine.CustomLayout(
                    body.Layout, body.Name, body.Wheel, body.Bones) });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).DisableAntiforgery();
    }
}
