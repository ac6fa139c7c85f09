/*
 * The logo library the strip tool places on a car. Refresh reads the game's badge models through
 * its archives into Folder, one <id>.json mesh and one <id>.png preview each; List, Get and
 * PreviewPng read that folder back.
 */
using System.Text.Json;
using Belvonia.Tools.Core.Dlc;
using Belvonia.Tools.Core.Livery;
using CodeWalker.GameFiles;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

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

    /// <summary>
    /// Reads every badge or logo drawable in the game's archives into Folder and answers how many
    /// were written. Which entries count is kept simple: a .ydd whose file name holds "badge" or
    /// "logo" (single .ydr models are not read). Each drawable in it gives one logo, from the first
    /// geometry of its first high model and the texture that geometry's diffuse sampler names.
    /// </summary>
    public static int Refresh(string? gameFolder, int size, Action<string> log)
    {
        if (!GameKeys.Ensure(string.IsNullOrWhiteSpace(gameFolder) ? null : gameFolder.Trim().Trim('"')))
            throw new InvalidOperationException("GTA V wasn't found on this PC. Install the game once, then refresh the logos.");

        log($"Reading the logos from {GameKeys.Folder}…");
        RpfManager.IsGen9 = false;
        var rpf = new RpfManager();
        rpf.Init(GameKeys.Folder!, false, s =>
        {
            if (s.Contains("complete", StringComparison.OrdinalIgnoreCase)) log(s);
        }, _ => { }, false, false);

        var entries = rpf.EntryDict.Values.OfType<RpfFileEntry>().Distinct()
            .Where(e => e.Name is not null && e.Name.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase)
                        && (e.Name.Contains("badge", StringComparison.OrdinalIgnoreCase) || e.Name.Contains("logo", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).ToList();
        // Textures a drawable doesn't carry itself are looked for in the .ytd of the same name.
        var ytds = rpf.EntryDict.Values.OfType<RpfFileEntry>()
            .Where(e => e.Name is not null && e.Name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
            .GroupBy(e => Path.GetFileNameWithoutExtension(e.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        log($"Found {entries.Count} logo files.");

        Directory.CreateDirectory(Folder);
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var stem = Path.GetFileNameWithoutExtension(entry.Name).ToLowerInvariant();
            try
            {
                var drawables = rpf.GetFile<YddFile>(entry)?.Drawables ?? [];
                for (var i = 0; i < drawables.Length; i++)
                {
                    // One drawable keeps the file's name; several are numbered.
                    var id = drawables.Length == 1 ? stem : $"{stem}_{i}";
                    // A name met again in a later archive is the same logo.
                    if (drawables[i] is null || written.Contains(id)) continue;
                    var mesh = Mesh(drawables[i], id, () => ytds.TryGetValue(stem, out var ytd) ? rpf.GetFile<YtdFile>(ytd) : null);
                    if (mesh is null)
                    {
                        log($"{entry.Name}: drawable {i} has no textured mesh, skipped.");
                        continue;
                    }
                    File.WriteAllBytes(Path.Combine(Folder, id + ".json"), JsonSerializer.SerializeToUtf8Bytes(mesh, Json));
                    File.WriteAllBytes(Path.Combine(Folder, id + ".png"), Preview(mesh, size));
                    written.Add(id);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IOException or ArgumentException
                                       or IndexOutOfRangeException or NullReferenceException or NotSupportedException or NotImplementedException)
            {
                // A file that won't read is skipped; the rest still go in.
                log($"{entry.Name} skipped ({ex.Message}).");
            }
        }
        log($"Wrote {written.Count} logos to {Folder}.");
        return written.Count;
    }

    private static readonly uint DiffuseSampler = JenkHash.GenHash("diffusesampler");

    /// <summary>
    /// The first geometry of the first high model, centred on its box, with the diffuse texture as
    /// PNG. Null when there is no triangle or no texture to show.
    /// </summary>
    private static BadgeMesh? Mesh(Drawable drawable, string id, Func<YtdFile?> ytd)
    {
        var geometry = drawable.DrawableModels?.High?.FirstOrDefault()?.Geometries?.FirstOrDefault();
        var vd = geometry is null ? null : LiveryEngine.VertexDataOf(geometry);
        var indices = geometry?.IndexBuffer?.Indices;
        if (vd?.Info is null || indices is null || indices.Length < 3 || geometry!.Shader is null) return null;

        var name = LiveryEngine.TextureName(geometry.Shader, DiffuseSampler);
        if (name.Length == 0) return null;
        var texture = Embedded(geometry.Shader, name)
                      ?? drawable.ShaderGroup?.TextureDictionary?.Textures?.data_items?.FirstOrDefault(t => Same(t, name))
                      ?? ytd()?.TextureDict?.Textures?.data_items?.FirstOrDefault(t => Same(t, name));
        if (texture?.Data?.FullData is null) return null;

        var count = vd.VertexCount;
        var positions = new Vector3[count];
        var normal = Vector3.Zero;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        var mesh = new BadgeMesh { Id = id, TextureName = name.ToLowerInvariant(), Uvs = new float[count * 2], Normals = new float[count * 3] };
        for (var v = 0; v < count; v++)
        {
            positions[v] = LiveryEngine.ReadVec3(vd, v, VertexSemantics.Position);
            min = Vector3.Min(min, positions[v]);
            max = Vector3.Max(max, positions[v]);
            var n = LiveryEngine.ReadVec3(vd, v, VertexSemantics.Normal);
            n = n.LengthSquared() > 1e-8f ? Vector3.Normalize(n) : Vector3.UnitZ;
            normal += n;
            (mesh.Normals[v * 3], mesh.Normals[v * 3 + 1], mesh.Normals[v * 3 + 2]) = (n.X, n.Y, n.Z);
            var uv = LiveryEngine.ReadUv(vd, v, VertexSemantics.TexCoord0);
            (mesh.Uvs[v * 2], mesh.Uvs[v * 2 + 1]) = (uv.X, uv.Y);
        }
        // Centred, so placing the logo puts its middle where it was picked.
        var centre = (min + max) / 2;
        mesh.Positions = positions.SelectMany(p => new[] { p.X - centre.X, p.Y - centre.Y, p.Z - centre.Z }).ToArray();
        // Indices past the last vertex would break the model the logo goes into, so they drop
        // out with their triangle.
        mesh.Indices = indices.Chunk(3).Where(t => t.Length == 3 && t.All(i => i < count)).SelectMany(t => t.Select(i => (int)i)).ToArray();
        if (mesh.Indices.Length < 3) return null;
        var size = max - min;
        mesh.Size = [size.X, size.Y, size.Z];
        // It faces where its normals point on average; the width runs along whichever of the
        // three axes, laid into its face, spans the most of it.
        var facing = normal.LengthSquared() > 1e-8f ? Vector3.Normalize(normal) : -Vector3.UnitY;
        mesh.Facing = [facing.X, facing.Y, facing.Z];
        var axis = new[] { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ }
            .Select(a => a - Vector3.Dot(a, facing) * facing)
            .Where(a => a.LengthSquared() > 1e-6f)
            .Select(Vector3.Normalize)
            .MaxBy(a => positions.Max(p => Vector3.Dot(p, a)) - positions.Min(p => Vector3.Dot(p, a)));
        mesh.Axis = [axis.X, axis.Y, axis.Z];

        using var image = TextureCodec.Decode(texture);
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        mesh.TexturePng = png.ToArray();
        return mesh;
    }

    /// <summary>A texture embedded straight in the sampler, when it carries pixels.</summary>
    private static Texture? Embedded(ShaderFX shader, string name) =>
        shader.ParametersList?.Parameters?.Select(p => p.Data).OfType<Texture>()
            .FirstOrDefault(t => Same(t, name) && t.Data?.FullData is not null);

    private static bool Same(Texture? texture, string name) =>
        texture is not null && (string.Equals(texture.Name, name, StringComparison.OrdinalIgnoreCase) || texture.NameHash == JenkHash.GenHash(name.ToLowerInvariant()));

    /// <summary>
    /// The part of the texture the logo's UVs cover, fitted into a transparent square of the given
    /// size.
    /// </summary>
    private static byte[] Preview(BadgeMesh mesh, int size)
    {
        using var image = Image.Load<Rgba32>(mesh.TexturePng);
        float Lo(int axis) => Math.Clamp(mesh.Uvs.Where((_, i) => i % 2 == axis).Min(), 0, 1);
        float Hi(int axis) => Math.Clamp(mesh.Uvs.Where((_, i) => i % 2 == axis).Max(), 0, 1);
        var left = (int)(Lo(0) * image.Width);
        var top = (int)(Lo(1) * image.Height);
        var width = Math.Max(1, (int)MathF.Ceiling(Hi(0) * image.Width) - left);
        var height = Math.Max(1, (int)MathF.Ceiling(Hi(1) * image.Height) - top);
        // UVs that wrap or stay on one texel show the whole texture instead.
        if (left + width > image.Width || top + height > image.Height || width < 2 || height < 2)
            (left, top, width, height) = (0, 0, image.Width, image.Height);
        image.Mutate(c => c.Crop(new SixLabors.ImageSharp.Rectangle(left, top, width, height))
            .Resize(new ResizeOptions { Size = new Size(size, size), Mode = ResizeMode.Pad, PadColor = SixLabors.ImageSharp.Color.Transparent }));
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        return png.ToArray();
    }

    /// <summary>An id that isn't a plain file name gives null.</summary>
    private static string? PathOf(string id, string extension) =>
        string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..")
            ? null : Path.Combine(Folder, id + extension);
}
