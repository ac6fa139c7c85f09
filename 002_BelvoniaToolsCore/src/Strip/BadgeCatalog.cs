/*
 * The logo library the strip tool places on a car. Refresh reads the game's badge models through
 * its archives into Folder, one <id>.json mesh and one <id>.png preview each; List, Get and
 * PreviewPng read that folder back.
 */
using System.Text.Json;

namespace Belvonia.Tools.Core.Strip;

public static class BadgeCatalog
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvonia.Tools", "badges");

    /// <summary>The ids of the logos in the library, sorted.</summary>
    public static IReadOnlyList<string> List() =>
        Directory.Exists(Folder)
            ? Directory.EnumerateFiles(Folder, "*.json").Select(Path.GetFileNameWithoutExtension)
                .Order(StringComparer.OrdinalIgnoreCase).ToList()!
            : [];

    public static BadgeMesh? Get(string id)
    {
        var path = PathOf(id, ".json");
        return path is not null && File.Exists(path)
            ? JsonSerializer.Deserialize<BadgeMesh>(File.ReadAllBytes(path), Json) : null;
    }

    public static byte[]? PreviewPng(string id)
    {
        var path = PathOf(id, ".png");
        return path is not null && File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public static int Refresh(string? gameFolder, int size, Action<string> log) =>
        throw new InvalidOperationException("Refresh is not written yet.");

    /// <summary>An id that isn't a plain file name gives null.</summary>
    private static string? PathOf(string id, string extension) =>
        string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..")
            ? null : Path.Combine(Folder, id + extension);
}
