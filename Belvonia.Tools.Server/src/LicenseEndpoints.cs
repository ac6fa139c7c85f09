/*
 * maps GET, POST and DELETE on one path onto the injected LicenseStore, and every successful reply
 * is the store's LicenseView, so the page reads each outcome from one shape. POST checks the key's
 * length before the store sees it; a refused key still sends the view along with the error text.
 */
using Microsoft.AspNetCore.Builder;

namespace Belvonia.Tools.Server;

/// <summary>
/// JSON endpoints the site's license prompt calls: read the licence status, accept a pasted key,
/// and remove the stored one.
/// </summary>
public static class LicenseEndpoints
{
    /// <summary>map the license routes onto the web app.</summary>
    public static void MapLicense(this WebApplication app)
    {
        // re-checks the stored key on every call
        app.MapGet("/api/license", (LicenseStore store) => Results.Ok(store.Refresh()));

        // paste-a-key screen, posting { key, holder } (holder is the optional device name); a
        // key that doesn't check out is answered with the reason in the reply.
        app.MapPost("/api/license", (LicenseBody? body, LicenseStore store) =>
        {
            // a null body, a null key or a whitespace-only key all become empty here and take the
            // "Paste" reply.
            var key = body?.Key?.Trim() ?? "";
            if (key.Length == 0) return Results.BadRequest(new { error = "Paste the license key." });
            // the 4096-character bound applies to the trimmed key, and a longer key is refused
            // without reaching the store.
            if (key.Length > 4096) return Results.BadRequest(new { error = "That key isn't valid." });
            // Holder is passed exactly as posted, untrimmed and possibly null.
            var view = store.Activate(key, body?.Holder);
            // success depends only on view.Licensed; when Error is null the generic message is
            // used, and the view is still sent so the page can show the state after the failed
            // attempt.
            return view.Licensed
                ? Results.Ok(view)
                : Results.BadRequest(new { error = view.Error ?? "That key isn't valid.", license = view });
        }).DisableAntiforgery();

        // remove the stored key; the reply is the licence state afterwards.
        app.MapDelete("/api/license", (LicenseStore store) => Results.Ok(store.Clear()));
    }
}

/// <summary>posted licence body for <c>POST /api/license</c>: the key plus an optional holder name.</summary>
public sealed record LicenseBody(string? Key, string? Holder);

/// <summary>
/// the license state the prompt reads - the page's own id, whether a key is holding, who it's for,
/// when it was made and when it runs out, the days left, the build's version, why a posted key was
/// refused (if one was), the device name and when the key was activated.
/// </summary>
public sealed record LicenseView(string PlatformId, bool Licensed, string? Holder, string? Issued, string? Expires, int? DaysLeft, string? Version, string? Error, string? DeviceName = null, string? Activated = null);
