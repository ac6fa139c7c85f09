/*
 * Holds strip sessions in memory between requests. Open reads the model through StripEngine with
 * the uploaded texture dictionaries and the shared banks, then takes the store lock to drop
 * expired or surplus sessions and register the new one. The store lock guards only the
 * dictionary. Each session's Gate guards its high-detail model.
 */
using Belvonia.Tools.Core.Siren;
using Belvonia.Tools.Core.Strip;

namespace Belvonia.Tools.Server;

// A car opened in the strip tool, held across requests.
public sealed class StripSession
{
    public required Guid Id { get; init; }
    public required LiveryUpload Yft { get; init; }
    public LiveryUpload? Hi { get; set; }
    public required StripScene Scene { get; init; }
    public required IReadOnlyList<(string Name, byte[] Data)> Ytds { get; init; }
    public required DateTimeOffset OpenedAt { get; init; }
    public ReduceCache? Measured { get; set; }
    public ReduceCache? Reduced { get; set; }
    public object Gate { get; } = new();

    /// <summary>
    /// Builds the listing under Gate so a concurrent change of Hi cannot be seen half done.
    /// </summary>
    public object Files()
    {
        lock (Gate)
            return new[] { Yft, Hi }.OfType<LiveryUpload>()
                .Select(f => new { name = f.Name, kind = LiverySession.Kind(f.Kind), bytes = (long)f.Data.Length })
                .Concat(Ytds.Select(t => new { name = t.Name, kind = "ytd", bytes = (long)t.Data.Length })).ToArray();
    }
}

// In memory, gone when the process exits. Sessions older than twelve hours are dropped, and at most six are held at once.
public sealed class StripSessionStore
{
    private readonly Dictionary<Guid, StripSession> _sessions = new();
    private readonly object _gate = new();

    public StripSession Open(LiveryUpload yft, LiveryUpload? hi, List<(string Name, byte[] Data)> ytds, SharedTextures shared)
    {
        // Parsing happens before any lock is taken; if it throws, nothing is stored.
        StripScene scene = StripEngine.Open(yft.Data, yft.Name, ytds, shared);
        var s = new StripSession { Id = Guid.NewGuid(), Yft = yft, Hi = hi, Scene = scene, Ytds = ytds, OpenedAt = DateTimeOffset.UtcNow };
        lock (_gate)
        {
            foreach (Guid g in _sessions.Where(p => DateTimeOffset.UtcNow - p.Value.OpenedAt > TimeSpan.FromHours(12)).Select(p => p.Key).ToArray()) _sessions.Remove(g);
            while (_sessions.Count >= 6) _sessions.Remove(_sessions.OrderBy(p => p.Value.OpenedAt).First().Key);
            _sessions[s.Id] = s;
        }
        return s;
    }

    public StripSession? Find(Guid id)
    {
        lock (_gate) return _sessions.TryGetValue(id, out var s) ? s : null;
    }

    public void Close(Guid id)
    {
        lock (_gate) _sessions.Remove(id);
    }
}
