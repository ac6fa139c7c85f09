/*
 * Keeps uploaded preview files in memory under a random Guid per session, so they can be read back
 * one path at a time until the session is dropped or goes idle. Put opens a session, Update
 * replaces files in it, and TryGet serves them. Update and TryGet refresh the session's Touched
 * time, while Sweep runs only from Put and removes sessions untouched for more than two hours.
 */
namespace Belvonia.Tools.Server;

using System.Collections.Concurrent;

/// <summary>
/// Holds preview files server-side, one session per id, keyed by their
/// relative path. Sessions left untouched for two hours are swept.
/// </summary>
public sealed class ScriptsPreviewStore
{
    private readonly ConcurrentDictionary<Guid, Session> sessions = new();

    public sealed class Session
    {
        /// <summary>
        /// Set at creation and reset by Update and TryGet; Sweep compares it against now minus two
        /// hours.
        /// </summary>
        public DateTimeOffset Touched { get; set; } = DateTimeOffset.UtcNow;
        /// <summary>Relative path → bytes, replaced per edit.</summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    public Guid Put(IEnumerable<(string path, byte[] bytes)> files)
    {
        Sweep();
        var id = Guid.NewGuid();
        var s = new Session();
        foreach (var (rel, b) in files)
        {
            // Backslashes become forward slashes and leading slashes are dropped, so
            // "\scripts\a.lua" and "/scripts/a.lua" both store as "scripts/a.lua"; a path that
            // reduces to nothing, such as "/", is skipped.
            var key = rel.Replace('\\', '/').TrimStart('/');
            if (key.Length > 0) s.Files[key] = b;
        }
        sessions[id] = s;
        return id;
    }

    public void Update(Guid id, IEnumerable<(string path, byte[] bytes)> files)
    {
        if (!sessions.TryGetValue(id, out var s))
            throw new KeyNotFoundException("Preview session expired.");
        s.Touched = DateTimeOffset.UtcNow;
        foreach (var (rel, b) in files)
        {
            var key = rel.Replace('\\', '/').TrimStart('/');
            if (key.Length > 0) s.Files[key] = b;
        }
    }

    public bool TryGet(Guid id, string path, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (!sessions.TryGetValue(id, out var s)) return false;
        s.Touched = DateTimeOffset.UtcNow;
        // The requested path is unescaped before normalising, so "my%20file.lua" finds the key "my
        // file.lua", and the lookup ignores case.
        var key = Uri.UnescapeDataString(path).Replace('\\', '/').TrimStart('/');
        return s.Files.TryGetValue(key, out bytes!);
    }

    public void Drop(Guid id) => sessions.TryRemove(id, out _);

    private void Sweep()
    {
        var cutoff = DateTimeOffset.UtcNow.AddHours(-2);
        foreach (var kv in sessions)
            if (kv.Value.Touched < cutoff)
                sessions.TryRemove(kv.Key, out _);
    }
}
