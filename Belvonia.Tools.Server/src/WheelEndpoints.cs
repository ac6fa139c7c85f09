/*
 * Maps two routes over an open session: a GET that inspects the model's wheels, body and shell,
 * and a POST that edits wheels and returns the file or files. Both look up the session first and
 * answer 404 when it is gone. Both then select the session's YFTs whose model name matches the
 * scene model, and hand the raw bytes to WheelEngine. Known data errors come back as 400 with
 * their own message, while anything else is logged and replaced by a fixed message.
 */
using System.IO.Compression;
using System.Text.Json.Serialization;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Wheels;

namespace Belvonia.Tools.Server;

/// <summary>Request bodies for the wheel save — the same "form" the UI sends (camelCase JSON).</summary>
public sealed record WheelSaveRequest(Dictionary<string, WheelEditRequest>? Wheels, bool MatchRadius, bool ClearCollision, float Clearance);

/// <summary>
/// Each value maps field for field onto a WheelEdit; the dictionary key in WheelSaveRequest names
/// the wheel.
/// </summary>
public sealed record WheelEditRequest(float Offset, float Camber, float Toe);

// Wheels — the same engine the WinForms app drives, over the web transport.
// Every number here is computed server-side by WheelEngine; the page never
// does wheel math on its own.
public static class WheelEndpoints
{
    public static void MapWheels(this WebApplication app)
    {
        // Read the ORIGINAL wheels only: edits are applied to the original every time (Core's
        // docs — re-applying to an already-edited file stacks), and a conversion leaves both an
        // hi and an lo YFT in the session.
        app.MapGet("/api/wheels/{id:guid}", (Guid id, SirenSessionStore sessions, ILogger<SirenSessionStore> logger) =>
        {
            var session = sessions.Find(id);
            if (session == null) return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });
            // Source picks one file even when several match, so the report describes a single YFT.
            var source = Source(session);
            // Null bytes mean no session file matched the scene model.
            if (source.Bytes == null) return Results.BadRequest(new { error = "ملف YFT الأصلي مو موجود في الجلسة." });
            try
            {
                var report = WheelEngine.Inspect(source.Bytes, source.Name);
                // The anonymous object serializes to the keys wheels, body and shell, which the
                // page reads.
                return Results.Ok(new { wheels = report.Wheels, body = report.Body, shell = report.Shell });
            }
            catch (InvalidDataException e)
            {
                return Results.BadRequest(new { error = e.Message });
            }
            catch (Exception e)
            {
                logger.LogError(e, "Wheel inspect failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "ما انقرأ كفرات السيارة." });
            }
        });

        app.MapPost("/api/wheels/{id:guid}/save", (Guid id, WheelSaveRequest body, SirenSessionStore sessions, HttpResponse response, ILogger<SirenSessionStore> logger) =>
        {
            var session = sessions.Find(id);
            if (session == null) return Results.NotFound(new { error = "الجلسة انتهت. افتح السيارة مرة ثانية." });
            // A null Wheels map counts as empty, and wheel names are matched case-insensitively.
            var edits = (body.Wheels ?? new()).ToDictionary(p => p.Key, p => new WheelEdit(p.Value.Offset, p.Value.Camber, p.Value.Toe), StringComparer.OrdinalIgnoreCase);
            // With no edits and neither flag set, there is no work to do, so the request is
            // refused before any file is touched.
            if (edits.Count == 0 && !body.MatchRadius && !body.ClearCollision)
                return Results.BadRequest(new { error = "ما في تعديل على الكفرات." });
            // Every matching file is kept, not just the one Source picks, so an hi and an lo copy
            // both receive the same edit.
            var originals = session.Yfts.Where(y => string.Equals(LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase)).ToList();
            if (originals.Count == 0) return Results.BadRequest(new { error = "ملف YFT الأصلي مو موجود في الجلسة." });

            try
            {
                var wheels = new WheelSave(edits, body.MatchRadius, body.ClearCollision, body.Clearance);
                // Each file is edited from its own session bytes with the same WheelSave settings.
                var saved = originals.Select(y => (Name: y.Name, Bytes: WheelEngine.Save(y.Data, y.Name, wheels))).ToList();
                // A single result is sent as-is under its own file name, with no archive.
                if (saved.Count == 1) return Results.File(saved[0].Bytes, "application/octet-stream", saved[0].Name);
                // Conversion kept an lo YFT alongside — both get the result, packed together.
                using var archive = new MemoryStream();
                // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
                // writes the zip's central directory, so ToArray must run only after this block
                // ends.
                using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
                    foreach (var (name, bytes) in saved)
                    {
                        // In Create mode only one entry stream may be open at a time, so each one
                        // is disposed before the next CreateEntry.
                        using var entry = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
                        entry.Write(bytes);
                    }
                return Results.File(archive.ToArray(), "application/zip", session.Scene.Model + "_wheels.zip");
            }
            catch (Exception e) when (e is InvalidDataException or InvalidOperationException)
            {
                // These two exception types carry messages meant for the user, so the text is
                // passed through.
                return Results.BadRequest(new { error = e.Message });
            }
            catch (Exception e)
            {
                logger.LogError(e, "Wheel save failed for {Model}", session.Scene.Model);
                return Results.BadRequest(new { error = "ما انحفظت الكفرات." });
            }
        }).DisableAntiforgery(); // a download POST, not a form submission — no forms on this page use the guard

        // The model's ORIGINAL YFT(s). Null if this page server
        // never held a real YFT (sample-only sessions).
        static (string Name, byte[]? Bytes) Source(SirenSession session)
        {
            // Same filter as the save route, so both routes see the same set of files.
            var yfts = session.Yfts.Where(y => string.Equals(LiveryEngine.ModelName(y.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase)).ToList();
            // The file without the _hi suffix first; any other matching file only as a fallback.
            var first = yfts.FirstOrDefault(t => !t.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase));
            // A non-null Bytes value shows a match was found. For example, if both x.yft and
            // x_hi.yft match, x.yft is returned.
            if (first.Data != null) return first;
            // Only _hi files matched, or none did. In the second case the result is the default
            // tuple with null Bytes.
            return yfts.FirstOrDefault();
        }
    }
}

/// <summary>One widebody flare inside
/// <see cref="WidebodySaveRequest"/>. Points arrive as [x,y,z] triples.</summary>
public sealed record WidebodyFlareRequest(float[][] Points, float Outer, float Width, float Spread, float Wheels, string?[]? WheelBones);

/// <summary>Request body of the widebody save — the form the page sends (camelCase JSON).</summary>
public sealed record WidebodySaveRequest(WidebodyFlareRequest[]? Flares, string Shape, float Depth, Dictionary<string, string>? Paths);
