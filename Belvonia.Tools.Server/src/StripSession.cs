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

public sealed class StripSessionStore() : SessionStore<StripSession>(s => s.Id, s => s.OpenedAt)
{
    public StripSession Open(LiveryUpload yft, LiveryUpload? hi, List<(string Name, byte[] Data)> ytds, SharedTextures shared)
    {
        // Parsing happens before any lock is taken; if it throws, nothing is stored.
        StripScene scene = StripEngine.Open(yft.Data, yft.Name, ytds, shared);
        var s = new StripSession { Id = Guid.NewGuid(), Yft = yft, Hi = hi, Scene = scene, Ytds = ytds, OpenedAt = DateTimeOffset.UtcNow };
        return Keep(s);
    }
}
