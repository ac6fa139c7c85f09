/*
 * Indexes textures from every .ytd dictionary in a folder by name, case-insensitively, so callers
 * can find a texture without knowing which file holds it. CandidateFolders yields the
 * application's vehshare folder, a per-user one, then a path read from a marker file. LoadBest
 * tries a preferred folder first and then each candidate, keeping the first that yields any
 * texture. Load parses files under LiveryEngine.Gate and skips any that fail.
 */
namespace Belvonia.Tools.Core.Siren;

using CodeWalker.GameFiles;
using Belvonia.Tools.Core.Livery;

public sealed class SharedTextures
{
    /// <summary>
    /// Maps a texture name to the parsed texture and its file name; a name keeps its first entry.
    /// </summary>
    internal Dictionary<string, (Texture Texture, string File)> Lookup { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int Count => Lookup.Count;
    public IReadOnlyList<string> Files { get; private init; } = [];
    public string Folder { get; private init; } = "";

    public bool Contains(string name) => Lookup.ContainsKey(name);

    public static IEnumerable<string> CandidateFolders()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "vehshare");

        var localRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Belvonia.Tools");

        yield return Path.Combine(localRoot, "vehshare");

        var marker = Path.Combine(localRoot, "vehshare.path");
        if (!File.Exists(marker)) yield break;
        string configured;
        // Whitespace and then surrounding quotes are trimmed, so a quoted path still works; any
        // read error ends the enumeration.
        try { configured = File.ReadAllText(marker).Trim().Trim('"'); } catch { yield break; }
        if (!string.IsNullOrWhiteSpace(configured)) yield return configured;
    }

    public static SharedTextures LoadBest(string? preferred = null)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            var found = Load(preferred);
            // A preferred folder with no textures falls through to the candidates.
            if (found.Count > 0) return found;
        }

        foreach (var folder in CandidateFolders())
        {
            var found = Load(folder);
            if (found.Count > 0) return found;
        }

        // When nothing loads, an empty result is still returned with Folder set; a blank non-null
        // preferred reaches Load unchanged and finds no directory.
        return Load(preferred ?? Path.Combine(AppContext.BaseDirectory, "vehshare"));
    }

    public static SharedTextures Load(string folder)
    {
        // Shorter base names sort first, ties alphabetical: vehshare.ytd (8 characters) is read
        // before vehshare_truck.ytd (14), so its textures win duplicates. A missing folder gives
        // no files.
        var files = Directory.Exists(folder)
            ? Directory.GetFiles(folder, "*.ytd")
                .OrderBy(p => Path.GetFileNameWithoutExtension(p).Length)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];

        var result = new SharedTextures
        {
            Files = files.Select(Path.GetFileName).ToList()!,
            Folder = folder
        };

        // The lock covers the whole loop, serializing parsing with other code holding
        // LiveryEngine.Gate.
        lock (LiveryEngine.Gate)
        foreach (var path in files)
        {
            try
            {
                var fileName = Path.GetFileName(path);
                var ytd = new YtdFile { Name = fileName };
                ytd.Load(File.ReadAllBytes(path));

                // A null dictionary or texture list yields nothing; nameless textures are skipped.
                foreach (var texture in ytd.TextureDict?.Textures?.data_items ?? [])
                {
                    if (texture?.Name is null) continue;

                    // First source wins; files are ordered by name length.
                    result.Lookup.TryAdd(
                        texture.Name,
                        (texture, fileName));
                }
            }
            catch
            {
                // Ignore corrupt or unrelated files.
            }
        }

        return result;
    }
}
