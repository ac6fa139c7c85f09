/*
 * Reports a fixed siren limit and saves safety lights for a stored session. The save reads a JSON
 * part from a multipart form and maps its light entries to SafetyLight values, filling in
 * defaults. It also filters the metadata texts, then runs SafetyEngine.Apply on the session's files
 * on a worker thread. The response carries the warnings and each changed file as base64.
 */
namespace Belvonia.Tools.Server;

using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Belvonia.Tools.Core.Meta;
using Belvonia.Tools.Core.Safety;
using Belvonia.Tools.Core.Siren;
using Microsoft.Extensions.Logging;

/// <summary>
/// Wire shape of one light; every nullable member is given a default during the mapping below.
/// </summary>
public sealed record SafetyLightRequest(
    int Siren, string? Colour, uint Sequencer, int? Multiples, string? Direction,
    float? Size, float? Inset, string? Bone,
    float[]? Positions, float[]? Normals, int[]? Indices, bool? Join);

public sealed record SafetySaveRequest(SafetyLightRequest[]? Lights, CallsignMetaRequest[]? Metas);

public static class SafetyEndpoints
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapSafety(this WebApplication app)
    {
        // The same limit the save holds to: SafetyEngine.Apply refuses sirens outside 1..MaxSirens.
        app.MapGet("/api/safety/limits", () => Results.Ok(new { sirens = SafetyEngine.MaxSirens }));

        // ── Save safety lights ──────────────────────────────────────
        app.MapPost("/api/safety/{id:guid}/save", async (Guid id, HttpRequest request, HttpResponse response, StripSessionStore store, ILogger<StripSessionStore> logger) =>
        {
            var session = store.Find(id);
            if (session is null) return Results.NotFound(new { error = "Strip session not found." });

            var form = await request.ReadFormAsync();

            SafetyLightRequest[]? requestedLights = null;
            CallsignMetaRequest[]? metas = null;
            try
            {
                // A file part named "json" is preferred, with "model" as the fallback; with
                // neither, the payload is empty and the request fails the no-lights check.
                var jsonPart = form.Files.FirstOrDefault(f => f.Name == "json") ?? form.Files["model"];
                var savePayload = jsonPart is null
                    ? new SafetySaveRequest(null, null)
                    : await JsonSerializer.DeserializeAsync<SafetySaveRequest>(jsonPart.OpenReadStream(), Json);
                requestedLights = savePayload?.Lights;
                metas = savePayload?.Metas;
            }
            catch (JsonException ex) { return Results.BadRequest(new { error = $"Invalid save payload: {ex.Message}" }); }

            if (requestedLights is null || requestedLights.Length == 0)
                return Results.BadRequest(new { error = "No safety lights to save." });

            // Defaults: colour "", multiples 1, direction "front", size 0.94, inset 0.002, empty
            // geometry arrays and join false; direction is lowercased, so "Rear" becomes "rear".
            var lights = requestedLights.Select(l => new SafetyLight(
                l.Siren, l.Colour ?? "", l.Sequencer, l.Multiples ?? 1,
                (l.Direction ?? "front").ToLowerInvariant(),
                l.Size ?? 0.94f, l.Inset ?? 0.002f, l.Bone,
                l.Positions ?? Array.Empty<float>(), l.Normals ?? Array.Empty<float>(), l.Indices ?? Array.Empty<int>(),
                l.Join ?? false, 1f)).ToArray();
            // Entries with a blank path, null text or 4,000,000 or more characters are dropped.
            var metaSources = (metas ?? new CallsignMetaRequest[0])
                .Where(m => !string.IsNullOrWhiteSpace(m.Path) && m.Text != null && m.Text.Length < 4_000_000)
                .Select(m => new MetaFileText(m.Path, m.Text!))
                .ToArray();

            SafetyResult result;
            // Any exception from the save is logged and returned as a 400 with its message.
            // The model file, its high-detail model when there is one, and the car's ytd when one was opened with it.
            var yfts = new[] { session.Yft, session.Hi }.OfType<LiveryUpload>().Select(y => (y.Name, y.Data)).ToList();
            var ytd = session.Ytds.FirstOrDefault(t => string.Equals(Path.GetFileNameWithoutExtension(t.Name), session.Scene.Model, StringComparison.OrdinalIgnoreCase));
            try { result = await Task.Run(() => SafetyEngine.Apply(new SafetyInput(session.Scene.Model, yfts, ytd.Name, ytd.Data, metaSources, lights))); }
            catch (Exception ex) { logger.LogError(ex, "Safety save failed"); return Results.BadRequest(new { error = ex.Message }); }

            return Results.Ok(new
            {
                lights = lights.Length,
                warnings = result.Notes,
                changed = result.Files.Select(c => new { path = c.Name, data = Convert.ToBase64String(c.Data) })
            });
        }).DisableAntiforgery();
    }
}
