/*
 * This version's release notes, read once from whats-new.md beside the executable, and the route
 * that serves them. Reachable before activation.
 */
namespace Belvonia.Tools.Server;

public sealed class WhatsNewStore
{
    public string Version { get; } = typeof(WhatsNewStore).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Empty when the file is missing.</summary>
    public string Notes { get; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "whats-new.md"))
        ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "whats-new.md")) : "";
}

public static class WhatsNewEndpoints
{
    public static void MapWhatsNew(this WebApplication app)
    {
        app.MapGet("/api/whats-new", (WhatsNewStore store) => Results.Ok(new { version = store.Version, notes = store.Notes }));
    }
}
