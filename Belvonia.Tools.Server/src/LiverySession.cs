/*
 * Holds livery sessions in memory between requests and sorts uploads into file kinds. Open parses
 * the model through LiveryEngine, attaches the extra files with Add, then takes the store lock to
 * drop expired or surplus sessions and register the new one. The store lock guards only the
 * dictionary. Each session's Gate guards its Extras, and Files, Add and Remove all take it.
 */
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Server;

// A livery the user has open, held across requests.
public sealed class LiverySession
{
    public required Guid            Id       { get; init; }
    public required LiveryUpload    Yft      { get; init; }
    public required LiveryScene     Scene    { get; init; }
    public required DateTimeOffset  OpenedAt { get; init; }
    /// <summary>
    /// Builds the listing under Gate so a concurrent Add or Remove cannot change Extras
    /// mid-enumeration. The body comes first, then the extras in the order they were added.
    /// </summary>
    public object Files()
    {
        lock (Gate)
            return new[] { Yft }.Concat(Extras).Select(f => new { name = f.Name, kind = Kind(f.Kind), bytes = (long)f.Data.Length }).ToArray();
    }
    /// <summary>
    /// Kinds not listed here, Image among them, map to "image".
    /// </summary>
    public static string Kind(LiveryFileKind kind) => kind switch
    {
        LiveryFileKind.Yft         => "yft",
        LiveryFileKind.HiYft       => "hi",
        LiveryFileKind.Ytd         => "ytd",
        LiveryFileKind.CarVariations => "carvariations",
        LiveryFileKind.Vehicles      => "vehicles",
        _                          => "image",
    };

    public List<LiveryUpload> Extras { get; } = new();
    public object             Gate   { get; } = new();
    public object             Layout { get; } = new();
}

// In memory, gone when the process exits. Sessions older than twelve hours are dropped, and at most six are held at once.
public sealed class LiverySessionStore
{
    private readonly Dictionary<Guid, LiverySession> _sessions = new();
    private readonly object                          _gate     = new();


    // What kind of file is this. Names like *_hi.yft are the high LOD body, everything else is the low.
    public static LiveryFileKind? Classify(string name, byte[] data)
    {
        // Lower-cased so the extension tests and the _hi suffix ignore case: "Car_HI.YFT" becomes
        // HiYft.
        string low = name.ToLowerInvariant();
        string ext = Path.GetExtension(low);
        if (ext == ".yft") return low.EndsWith("_hi.yft") ? LiveryFileKind.HiYft : LiveryFileKind.Yft;
        if (ext == ".ytd") return LiveryFileKind.Ytd;
        if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".bmp" || ext == ".tga") return LiveryFileKind.Image;
        // a dropped meta could be either kind, so look at the start of the content as well as the name.
        if (ext == ".meta" || ext == ".xml")
        {
            string head = System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 4096));
            // Either the content or the name can decide. CarVariations is tried first, so a
            // vehicles.meta whose content holds CVehicleModelInfoVariation is classed as
            // CarVariations.
            if (head.Contains("CVehicleModelInfoVariation") || low.Contains("carvariations")) return LiveryFileKind.CarVariations;
            if (head.Contains("CVehicleModelInfo__InitDataList") || low.Contains("vehicles")) return LiveryFileKind.Vehicles;
        }
        // Null for unsupported extensions, and for a meta or xml that matched neither kind.
        return null;
    }

    // Parses the livery and stores it. The model is named after the yft, so its textures are the ones called <model>.ytd.
    public LiverySession Open(LiveryUpload yft, IEnumerable<LiveryUpload> extras)
    {
        // Parsing happens before any lock is taken; if it throws, nothing is stored.
        LiveryScene scene = LiveryEngine.Open(yft.Data, yft.Name);
        var s = new LiverySession { Id = Guid.NewGuid(), Yft = yft, Scene = scene, OpenedAt = DateTimeOffset.UtcNow };
        string model = Path.GetFileNameWithoutExtension(yft.Name);
        // "car_hi.yft" and "car.yft" both give the model name "car".
        if (model.EndsWith("_hi", StringComparison.OrdinalIgnoreCase)) model = model[..^3];
        // Non-ytd files sort first, then <model>+hi.ytd, then <model>.ytd. OrderBy is stable and
        // Add keeps one ytd, so the last one added wins. With model car and the ytds other, car+hi
        // and car, only car.ytd is left.
        foreach (LiveryUpload u in extras.OrderBy(u => u.Kind != LiveryFileKind.Ytd ? 0 : string.Equals(Path.GetFileNameWithoutExtension(u.Name), model, StringComparison.OrdinalIgnoreCase) ? 2 : string.Equals(Path.GetFileNameWithoutExtension(u.Name), model + "+hi", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
            Add(s, u);
        lock (_gate)
        {
            // Expired keys are copied out with ToArray, because removing from a Dictionary while
            // enumerating it throws.
            foreach (Guid g in _sessions.Where(p => DateTimeOffset.UtcNow - p.Value.OpenedAt > TimeSpan.FromHours(12)).Select(p => p.Key).ToArray()) _sessions.Remove(g);
            while (_sessions.Count >= 6) _sessions.Remove(_sessions.OrderBy(p => p.Value.OpenedAt).First().Key);
            _sessions[s.Id] = s;
        }
        return s;
    }

    // Textures, extra ytds and handling replace rather than stack, a second upload is the same thing again. Body files are already kept per kind.
    public static void Add(LiverySession session, LiveryUpload upload)
    {
        lock (session.Gate)
        {
            // Each non-image kind keeps at most one file. Images are replaced only by an image of
            // the same name, ignoring case.
            if (upload.Kind != LiveryFileKind.Image) session.Extras.RemoveAll(f => f.Kind == upload.Kind);
            else session.Extras.RemoveAll(f => f.Kind == LiveryFileKind.Image && string.Equals(f.Name, upload.Name, StringComparison.OrdinalIgnoreCase));
            session.Extras.Add(upload);
        }
    }

    // False when there is nothing to remove.
    public static bool Remove(LiverySession session, string name)
    {
        // Matches the name ignoring case and may drop several entries. The body lives in Yft, not
        // Extras, so it is never removed here.
        lock (session.Gate) return session.Extras.RemoveAll(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    public LiverySession? Find(Guid id)
    {
        lock (_gate) return _sessions.TryGetValue(id, out var s) ? s : null;
    }

    public void Close(Guid id)
    {
        lock (_gate) _sessions.Remove(id);
    }
}

// An uploaded file: its name, what kind it is and its bytes.
public sealed record LiveryUpload(string Name, LiveryFileKind Kind, byte[] Data);
