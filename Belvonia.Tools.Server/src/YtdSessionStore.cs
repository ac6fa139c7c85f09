/*
 * Keeps open texture dictionaries in memory, each under a new Guid. Open parses uploaded bytes,
 * and Create builds and serializes an empty file. Both go through Register, which prunes old
 * sessions before adding the new one. The store lock guards only the dictionary. Each session's
 * own Gate guards its fields, previews and working bytes, so edits on one session don't block the
 * others.
 */
using Belvonia.Tools.Core;
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Server;

public sealed class YtdSessionStore
{
    readonly Dictionary<Guid, YtdSession> _sessions = new();
    readonly object _gate = new();

    public YtdSession Open(byte[] data, string fileName)
    {
        var ytd = YtdEngine.Open(data, fileName);
        return Register(fileName, data, ytd);
    }

    public YtdSession Create(string fileName)
    {
        // Keeps only the file-name part and adds the extension: blank becomes textures.ytd and
        // "skin" becomes skin.ytd.
        var safe = string.IsNullOrWhiteSpace(fileName) ? "textures.ytd" : Path.GetFileName(fileName);
        if (!safe.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)) safe += ".ytd";
        var ytd = YtdEngine.Create(safe);
        // Committing the new file gives real bytes for Original and Working from the start.
        var bytes = YtdEngine.Commit(ytd);
        return Register(safe, bytes, ytd);
    }

    public YtdSession? Find(Guid id)
    {
        lock (_gate) return _sessions.TryGetValue(id, out var s) ? s : null;
    }

    public void Remove(Guid id)
    {
        lock (_gate) _sessions.Remove(id);
    }

    public byte[] Preview(YtdSession session, int index, int maxEdge = 192)
    {
        byte[]? working = null;
        if (maxEdge > 0)
        {
            // Sizes of zero or below are never cached. Rendering runs outside the lock, so
            // concurrent requests for one index may both render, and the last one stored wins.
            lock (session.Gate)
            {
                if (session.Previews.TryGetValue(index, out var cached)) return cached;
                working = session.Working;
            }
        }
        var png = YtdEngine.PreviewPng(session.File.File, index, maxEdge);
        // Only thumbnails are kept.
        if (maxEdge > 0)
            lock (session.Gate)
                if (ReferenceEquals(working, session.Working)) session.Previews[index] = png;
        return png;
    }

    public object Snapshot(YtdSession session)
    {
        lock (session.Gate)
            return new
            {
                id = session.Id,
                name = session.Name,
                bytes = session.Working.LongLength,
                dirty = session.Dirty,
                textures = session.Textures
            };
    }

    public void Apply(YtdSession session, IReadOnlyList<TextureInfo> textures)
    {
        lock (session.Gate)
        {
            session.Textures = textures;
            session.Dirty = true;
            session.Previews.Clear();
            // Working is re-serialized from the current file object, so it reflects any edits
            // already made to that object, while Original keeps the bytes as opened. Old
            // thumbnails are dropped because they may show earlier pixels.
            session.Working = YtdEngine.Commit(session.File.File);
        }
    }

    YtdSession Register(string fileName, byte[] data, YtdFile ytd)
    {
        var session = new YtdSession
        {
            Id = Guid.NewGuid(),
            Name = Path.GetFileName(string.IsNullOrWhiteSpace(fileName) ? "textures.ytd" : fileName),
            Original = data,
            Working = data,
            File = new YtdFileHandle { File = ytd },
            Textures = YtdEngine.Inspect(ytd),
            OpenedAt = DateTimeOffset.UtcNow
        };
        lock (_gate)
        {
            // Sessions opened more than 12 hours ago are dropped first. Then the oldest are
            // removed until fewer than 16 remain, so with 16 live sessions, adding one evicts the
            // oldest and the count stays at 16.
            foreach (var expired in _sessions
                         .Where(pair => DateTimeOffset.UtcNow - pair.Value.OpenedAt > TimeSpan.FromHours(12))
                         .Select(pair => pair.Key).ToArray())
                _sessions.Remove(expired);
            while (_sessions.Count >= 16)
                _sessions.Remove(_sessions.OrderBy(pair => pair.Value.OpenedAt).First().Key);
            _sessions[session.Id] = session;
        }
        return session;
    }
}

public sealed class ExportRequest
{
    public int[] Indices { get; set; } = Array.Empty<int>();
    public int Target { get; set; }
    public bool HighQuality { get; set; } = true;
    public bool Mipmaps { get; set; } = true;
}

public sealed class YtdRenameRequest
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
}

public sealed class YtdUsageRequest
{
    public int Index { get; set; }
    public string Usage { get; set; } = "DIFFUSE";
}

public sealed class YtdDeleteRequest
{
    public int[] Indices { get; set; } = Array.Empty<int>();
}
