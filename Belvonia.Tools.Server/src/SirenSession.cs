/*
 * Holds the car sessions the exhaust, doors, lights, windows, wheels, widebody, seat and parts
 * tabs work on. Open reads the car's model through SirenEngine with the uploaded texture
 * dictionaries and the shared banks, then takes the store lock to drop expired or surplus
 * sessions and register the new one. The files are kept as uploaded, so each tab edits the
 * originals.
 */
using Belvonia.Tools.Core.Siren;

namespace Belvonia.Tools.Server;

// A car the user has open, held across requests.
public sealed class SirenSession
{
    public required Guid Id { get; init; }
    public required SirenScene Scene { get; init; }
    public required IReadOnlyList<(string Name, byte[] Data)> Yfts { get; init; }
    public required IReadOnlyList<(string Name, byte[] Data)> Ytds { get; init; }
    public required DateTimeOffset OpenedAt { get; init; }

    public object Files() =>
        Yfts.Concat(Ytds).Select(f => new { name = f.Name, bytes = (long)f.Data.Length }).ToArray();
}

public sealed class SirenSessionStore() : SessionStore<SirenSession>(s => s.Id, s => s.OpenedAt)
{
    // The scene is built from the yft without the _hi suffix when there is one, so its model name is the car's.
    public SirenSession Open(IReadOnlyList<(string Name, byte[] Data)> yfts, IReadOnlyList<(string Name, byte[] Data)> ytds, SharedTextures shared)
    {
        var main = yfts.FirstOrDefault(y => !y.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase));
        if (main.Data is null) main = yfts[0];
        // Parsing happens before any lock is taken; if it throws, nothing is stored.
        SirenScene scene = SirenEngine.Open(main.Data, main.Name, ytds, shared);
        var s = new SirenSession { Id = Guid.NewGuid(), Scene = scene, Yfts = yfts, Ytds = ytds, OpenedAt = DateTimeOffset.UtcNow };
        return Keep(s);
    }
}
