/*
 * Keeps each imported part as a model file, a JSON sidecar describing it and optional preview
 * pictures in one folder, all named after a generated id. Import paths parse the model into a
 * Z3dScene, measure it and pass everything to Add, which writes the files and seeds the scene
 * cache. Readers such as Scene, Png, Model and Mesh take that id back, reload the geometry from
 * disk when it is not cached and apply the part's stored scale. One lock, _gate, guards both
 * in-memory caches and the file writes, so imports, deletes and rescales do not interleave.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belvonia.Tools.Core.Livery;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core.Parts;

// Car parts on disk: one `<id>.z3d` + `<id>.json` (or `<id>.zip` holding a CarModeller
// `.obj` with its `.mtl` and textures) + `<id>.jpg` (thumbnail) per part.
public sealed class PartLibrary
{
    /// <summary>
    /// Guards _scenes, _png and writes into Folder; Scene holds it while reading from disk, so a
    /// slow parse blocks other callers.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Parsed scenes by part id, already scaled; Scene and Add keep at most six, dropping one
    /// entry before inserting when the cap is reached.
    /// </summary>
    private readonly Dictionary<string, Z3dScene> _scenes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Encoded PNG textures keyed "id/textureName", so Delete can drop all of a part's entries by
    /// prefix.
    /// </summary>
    private readonly Dictionary<string, byte[]> _png = new(StringComparer.OrdinalIgnoreCase);

    public PartLibrary(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the same options
    /// are used for every sidecar read and write.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public IReadOnlyList<PartInfo> List()
    {
        if (!Directory.Exists(Folder)) return Array.Empty<PartInfo>();
        var parts = new List<PartInfo>();
        // A sidecar only counts when Source still finds its .z3d or .zip, so orphaned JSON files
        // are left out of the list.
        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            try
            {
                var info = JsonSerializer.Deserialize<PartInfo>(File.ReadAllText(file), Json);
                if (info is not null && Source(info.Id) is not null) parts.Add(info);
            }
            catch (JsonException) { /* damaged sidecar – skip */ }
        }
        // Newest imports come first.
        return parts.OrderByDescending(p => p.Added).ToList();
    }

    public PartInfo Import(string fileName, byte[] data) => Add(fileName, data, ".z3d", Z3dReader.Read(data));

    // A CarModeller export: the `.obj` with its `.mtl` and textures. The whole folder travels
    // with it (`.zip`) so the viewer can put the textures back on.
    public PartInfo ImportObj(string fileName, byte[] obj, IReadOnlyDictionary<string, byte[]> files)
    {
        // The scene is parsed before anything is bundled, because only the textures it actually
        // references get packed.
        var scene = ObjReader.Read(fileName, System.Text.Encoding.UTF8.GetString(obj), files);

        using var bundle = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; the archive only
        // writes its central directory on dispose, so ToArray must run after this block ends.
        using (var zip = new ZipArchive(bundle, ZipArchiveMode.Create, leaveOpen: true))
        {
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Put(string name, byte[] bytes)
            {
                // The first file with a given name wins; later ones with the same name, even from
                // other folders, are dropped because entries are flattened to bare file names.
                if (!written.Add(name)) return;
                using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                stream.Write(bytes);
            }

            Put(Path.GetFileName(fileName), obj);

            var needed = scene.Textures.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Every .mtl is kept, but an image is kept only when its texture name, as
            // ObjReader.TextureName resolves it against the .obj, is one the scene uses.
            foreach (var (path, bytes) in files)
                if (path.EndsWith(".mtl", StringComparison.OrdinalIgnoreCase) ||
                    (ObjReader.IsImage(path) && needed.Contains(ObjReader.TextureName(fileName, path))))
                    Put(Path.GetFileName(path), bytes);
        }

        return Add(fileName, bundle.ToArray(), ".zip", scene);
    }

    // One `.z3d` or `.obj` per part, but several can come as an archive. Each model in it is
    // imported by itself; whatever went wrong comes back in a list instead of taking the rest with it.
    public (List<PartInfo> Imported, List<string> Errors) ImportArchive(string fileName, byte[] data)
    {
        var imported = new List<PartInfo>();
        var errors = new List<string>();

        using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
        // Zero-length entries, such as folder markers, are ignored throughout.
        var entries = zip.Entries.Where(e => e.Length > 0).ToList();

        var models = entries.Where(e => e.Name.EndsWith(".z3d", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var entry in models)
        {
            // Only InvalidDataException is collected per model; any other exception ends the whole
            // import.
            try { imported.Add(Import(entry.Name, Bytes(entry))); }
            catch (InvalidDataException e) { errors.Add(entry.Name + ": " + e.Message); }
        }

        // An `.obj` with the archive's `.mtl`s and images; one that has a `.z3d` of the same
        // name is skipped.
        foreach (var entry in entries.Where(e => e.Name.EndsWith(".obj", StringComparison.OrdinalIgnoreCase)))
        {
            var stem = Path.GetFileNameWithoutExtension(entry.Name);
            // A .z3d with the same stem takes priority, so a model exported in both formats is
            // imported once.
            if (models.Any(m => string.Equals(Path.GetFileNameWithoutExtension(m.Name), stem, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Every .mtl and image anywhere in the archive is offered to each .obj, keyed by bare
            // name; if two folders hold the same name, the first entry is used. ImportObj then
            // keeps only what that model references.
            var files = entries.Where(x => x.Name.EndsWith(".mtl", StringComparison.OrdinalIgnoreCase) || ObjReader.IsImage(x.Name))
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => Bytes(g.First()), StringComparer.OrdinalIgnoreCase);

            try { imported.Add(ImportObj(entry.Name, Bytes(entry), files)); }
            catch (Exception e) when (e is InvalidDataException or UnknownImageFormatException)
            { errors.Add(entry.Name + ": " + e.Message); }
        }

        // Reached only when the archive held no non-empty .z3d or .obj at all, since any attempt
        // either imports or records an error.
        if (imported.Count == 0 && errors.Count == 0)
            errors.Add(Path.GetFileName(fileName) + " has no .z3d or .obj in it.");

        return (imported, errors);
    }

    private PartInfo Add(string fileName, byte[] data, string ext, Z3dScene scene)
    {
        if (scene.Meshes.Count == 0)
            throw new InvalidDataException(Path.GetFileName(fileName) + " has no mesh objects in it.");

        var name = Path.GetFileNameWithoutExtension(fileName);
        // First eight hex digits of the SHA-1, lowercased, so re-importing the same bytes under
        // the same name gives the same id and overwrites the earlier files.
        var sha = Convert.ToHexString(SHA1.HashData(data))[..8].ToLowerInvariant();
        // Example: "My Part!" becomes "my part!", then "my-part-", then "my-part"; the id is that
        // stem plus a hyphen and the eight hash digits.
        var stem = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        // At most 40 + 1 + 8 = 49 characters of a-z, 0-9 and hyphens, which SafeId accepts. A name
        // with no letters or digits leaves an empty stem, and TrimStart leaves just the hash.
        var id = ((stem.Length > 40 ? stem[..40] : stem) + "-" + sha).TrimStart('-');

        // Geometry bounds over every mesh.
        var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        var max = new[] { float.MinValue, float.MinValue, float.MinValue };
        // Positions are flat xyz triples, so j walks the three axes of each vertex.
        foreach (var m in scene.Meshes)
            for (var i = 0; i < m.Positions.Length; i += 3)
                for (var j = 0; j < 3; j++)
                {
                    min[j] = Math.Min(min[j], m.Positions[i + j]);
                    max[j] = Math.Max(max[j], m.Positions[i + j]);
                }

        // One entry per scene node, with its triangle count: index count divided by three, summed
        // over that node's meshes.
        var objects = scene.Meshes.GroupBy(m => m.Node)
            .Select(g => new PartObject(g.Key, g.Sum(m => m.Indices.Length / 3))).ToList();

        // Scale starts at 1 because the scene is recorded exactly as read; Scene multiplies
        // positions by any later scale.
        var info = new PartInfo(id, name, Path.GetFileName(fileName), data.LongLength, DateTimeOffset.UtcNow, objects,
            scene.Materials.Count, scene.Textures.Count,
            Size: [max[0] - min[0], max[1] - min[1], max[2] - min[2]],
            Center: [(max[0] + min[0]) / 2, (max[1] + min[1]) / 2, (max[2] + min[2]) / 2],
            Scale: 1f);

        lock (_gate)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, id + ext), data);
            // A missing or blank embedded thumbnail is not written, so Thumbnail falls back to
            // nothing rather than to a black picture.
            if (scene.Thumbnail is not null && !Blank(scene.Thumbnail))
                File.WriteAllBytes(Path.Combine(Folder, id + ".jpg"), scene.Thumbnail);
            // The sidecar is written last; List only shows a part once its model file and sidecar
            // both exist.
            File.WriteAllText(Path.Combine(Folder, id + ".json"), JsonSerializer.Serialize(info, Json));
            if (_scenes.Count >= 6) _scenes.Remove(_scenes.Keys.First());
            _scenes[id] = scene;
        }

        return info;
    }

    public bool Delete(string id)
    {
        // Returns true when at least one of the part's files existed and was deleted; cached
        // entries are dropped either way.
        if (!SafeId(id)) return false;
        lock (_gate)
        {
            _scenes.Remove(id);
            foreach (var key in _png.Keys.Where(k => k.StartsWith(id + "/", StringComparison.OrdinalIgnoreCase)).ToList())
                _png.Remove(key);

            var any = false;
            foreach (var ext in new[] { ".z3d", ".zip", ".json", ".jpg", ".png" })
            {
                var path = Path.Combine(Folder, id + ext);
                if (!File.Exists(path)) continue;
                File.Delete(path);
                any = true;
            }
            return any;
        }
    }

    // The picture to show: the hand-made one if there is one, else `.jpg`, which CarModeller
    // makes by itself – a blank one of those means "no preview was saved" rather than a
    // preview that happens to be black, so it's thrown away.
    public (byte[] Data, string Type)? Thumbnail(string id)
    {
        if (!SafeId(id)) return null;

        var png = Path.Combine(Folder, id + ".png");
        // A hand-made PNG overrides the JPEG; if it is blank or unreadable it is deleted and the
        // JPEG is tried next.
        if (File.Exists(png))
        {
            var data = File.ReadAllBytes(png);
            if (!Blank(data)) return (data, "image/png");
            try { File.Delete(png); } catch (IOException) { }
        }

        var jpg = Path.Combine(Folder, id + ".jpg");
        if (!File.Exists(jpg)) return null;
        var picture = File.ReadAllBytes(jpg);
        if (!Blank(picture)) return (picture, "image/jpeg");
        try { File.Delete(jpg); } catch (IOException) { }
        return null;
    }

    // A picture the editor composed.
    public bool SaveThumbnail(string id, byte[] png)
    {
        // False for an unknown part; the sidecar is what marks a part as existing.
        if (!SafeId(id) || !File.Exists(Path.Combine(Folder, id + ".json"))) return false;
        // Checks only the length and the first two signature bytes, 0x89 followed by 'P'.
        if (png.Length < 8 || png[0] != 0x89 || png[1] != (byte)'P') throw new InvalidDataException("The thumbnail has to be a PNG.");
        lock (_gate) File.WriteAllBytes(Path.Combine(Folder, id + ".png"), png);
        return true;
    }

    private static bool Blank(byte[] jpg)
    {
        try
        {
            // A picture whose mean brightness is next to black counts as blank.
            using var image = Image.Load<Rgba32>(jpg);
            long total = 0;
            image.ProcessPixelRows(rows =>
            {
                for (var y = 0; y < rows.Height; y++)
                    foreach (var p in rows.GetRowSpan(y)) total += p.R + p.G + p.B;
            });
            // Mean per-channel value on the 0–255 scale. Example: a 100×100 image of (5,5,5) sums
            // to 150000, and 150000 / 30000 = 5, below 8, so it counts as blank.
            return total / (3d * image.Width * image.Height) < 8;
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return true; }  // not an image we can read – say so
    }

    public PartInfo? Info(string id)
    {
        if (!SafeId(id)) return null;
        var sidecar = Path.Combine(Folder, id + ".json");
        // A damaged sidecar throws JsonException here; only List skips such files.
        return File.Exists(sidecar) ? JsonSerializer.Deserialize<PartInfo>(File.ReadAllText(sidecar), Json) : null;
    }

    // The geometry with the part's own scale applied. Parsed once per part; a few are kept.
    public Z3dScene? Scene(string id)
    {
        if (!SafeId(id)) return null;
        lock (_gate)
        {
            // The cached scene already has the scale applied, so it is returned as is.
            if (_scenes.TryGetValue(id, out var cached)) return cached;
            var path = Source(id);
            if (path is null) return null;

            var scene = path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? ReadPackage(path)
                : Z3dReader.Read(File.ReadAllBytes(path));

            var info = Info(id);
            if (info is not null)
            {
                var scale = info.Scale;
                // Scene files on disk are never scaled, so the factor is applied once on every
                // fresh read. Example: scale 2 turns x = 1.5 into 3.
                if (scale > 0 && scale != 1f)
                    foreach (var m in scene.Meshes)
                        for (var i = 0; i < m.Positions.Length; i++) m.Positions[i] *= info.Scale;
            }

            // Once six scenes are held, one entry is dropped before the new one is added.
            if (_scenes.Count >= 6) _scenes.Remove(_scenes.Keys.First());
            _scenes[id] = scene;
            return scene;
        }
    }

    // Rescale a part: the recorded size and centre follow the ratio to the old scale, and the
    // geometry is read again at the new one.
    public PartInfo? SetScale(string id, float scale)
    {
        // Ids are checked by Info, which returns null for an unsafe id, so no SafeId call is
        // needed here.
        if (!float.IsFinite(scale) || scale < 0.0001f || scale > 1000)
            throw new InvalidDataException("The scale has to be between 0.0001 and 1000.");

        lock (_gate)
        {
            var info = Info(id);
            if (info is null) return null;

            // A missing or non-positive stored scale is treated as 1.
            var baked = info.Scale > 0 ? info.Scale : 1f;
            // Example: stored scale 2, size [4, 2, 1], new scale 3 gives a ratio of 1.5 and a size
            // of [6, 3, 1.5]; the centre is multiplied by the same ratio.
            var ratio = scale / baked;
            var updated = info with
            {
                Scale = scale,
                Size = info.Size.Select(v => v * ratio).ToArray(),
                Center = info.Center.Select(v => v * ratio).ToArray(),
            };
            File.WriteAllText(Path.Combine(Folder, id + ".json"), JsonSerializer.Serialize(updated, Json));
            // Dropping the cached scene makes the next Scene call re-read the unscaled file and
            // apply the new scale.
            _scenes.Remove(id);
            return updated;
        }
    }

    private string? Source(string id)
    {
        // Any directory part in the id makes it differ from its file name, so it is rejected.
        if (id != Path.GetFileName(id)) return null;   // no path tricks
        // A .z3d wins over a .zip with the same id; the combined path must also pass
        // SafePath.Inside for Folder.
        foreach (var ext in new[] { ".z3d", ".zip" })
        {
            var path = Path.Combine(Folder, id + ext);
            if (!SafePath.Inside(Folder, path)) return null;
            if (File.Exists(path)) return path;
        }
        return null;
    }

    private static Z3dScene ReadPackage(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            using var s = entry.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            // Entries are keyed by bare name, so the layout ImportObj wrote, flat and with no
            // duplicates, is what ObjReader sees again.
            entries[entry.Name] = ms.ToArray();
        }
        // The first .obj found is used; ImportObj writes exactly one.
        var obj = entries.Keys.FirstOrDefault(k => k.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The part's package has no .obj in it.");
        return ObjReader.Read(obj, System.Text.Encoding.UTF8.GetString(entries[obj]), entries);
    }

    // What the editor needs to list a part's meshes, materials and textures – counts and
    // names only, no vertex data, so it's small.
    public static PartModel Model(string id, Z3dScene scene) => new(id,
        scene.Meshes.Select(m => new PartMeshInfo(m.Node, m.Material, m.Positions.Length / 3, m.Indices.Length)).ToList(),
        scene.Materials.Select(m => new PartMaterialInfo(m.Name, m.Shader, m.Textures)).ToList(),
        scene.Textures.Select(t => new PartTextureInfo(t.Name, t.Format, t.Width, t.Height)).ToList());

    // Packed vertex data for the editor: per mesh, positions (f32 xyz), normals (f32 xyz),
    // uvs (f32 uv), indices (u32).
    public static byte[] Mesh(Z3dScene scene)
    {
        using var ms = new MemoryStream();
        using var b = new BinaryWriter(ms);
        foreach (var m in scene.Meshes)
        {
            // Example: a mesh with 3 vertices, 6 uv floats and 3 indices takes 36 + 36 + 24 + 12 =
            // 108 bytes.
            foreach (var v in m.Positions) b.Write(v);
            foreach (var v in m.Normals) b.Write(v);
            foreach (var v in m.Uvs) b.Write(v);
            foreach (var i in m.Indices) b.Write((uint)i);
        }
        b.Flush();
        return ms.ToArray();
    }

    // Decode a texture by name and return the PNG (cached). Bounded to 1024 px so the
    // editor doesn't pull megabytes of PNG per texture.
    public byte[]? Png(string id, string name)
    {
        var key = id + "/" + name;
        // Only the lookups hold the lock; decoding runs outside it, so two callers may both decode
        // a texture and the last one stores it.
        lock (_gate) { if (_png.TryGetValue(key, out var hit)) return hit; }

        // Going through Scene reloads the part from disk if its scene was evicted.
        var scene = Scene(id);
        var texture = scene?.Textures.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (texture is null) return null;

        using var image = Decode(texture);
        if (Math.Max(image.Width, image.Height) > 1024)
        {
            // Example: 2048×1024 scales by 0.5 to 1024×512; Math.Max keeps a very thin image at
            // least 1 pixel wide or tall.
            var scale = 1024d / Math.Max(image.Width, image.Height);
            image.Mutate(ctx => ctx.Resize(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))));
        }

        using var ms = new MemoryStream();
        image.SaveAsPng(ms);
        var bytes = ms.ToArray();
        lock (_gate) _png[key] = bytes;
        return bytes;
    }

    // Raw formats are unpacked here, block-compressed ones go to the codec; anything else
    // is reported rather than decoded wrongly.
    public static Image<Rgba32> Decode(Z3dTexture texture)
    {
        if (texture.Format is "ARGB" or "XRGB" or "RGBA" or "A8")
        {
            var pixels = new Rgba32[texture.Width * texture.Height];
            // A8 has one byte per pixel and the other raw formats four. Rows start at y × Pitch,
            // so any padding at the end of a row is skipped.
            int bpp = texture.Format == "A8" ? 1 : 4;
            for (var y = 0; y < texture.Height; y++)
            {
                var row = y * texture.Pitch;
                for (var x = 0; x < texture.Width; x++)
                {
                    var o = row + x * bpp;
                    // A short buffer stops the row early; pixels never filled stay at Rgba32's
                    // default, transparent black.
                    if (o + bpp > texture.Pixels.Length) break;
                    var d = texture.Pixels;
                    // ARGB and XRGB bytes are stored blue, green, red, then alpha or an unused
                    // byte. A8 becomes white carrying only the alpha value.
                    pixels[y * texture.Width + x] = texture.Format switch
                    {
                        "A8" => new Rgba32(255, 255, 255, d[o]),
                        "RGBA" => new Rgba32(d[o], d[o + 1], d[o + 2], d[o + 3]),
                        "XRGB" => new Rgba32(d[o + 2], d[o + 1], d[o], 255),
                        _ => new Rgba32(d[o + 2], d[o + 1], d[o], d[o + 3]),
                    };
                }
            }
            return Image.LoadPixelData(pixels, texture.Width, texture.Height);
        }

        var format = texture.Format switch
        {
            "DXT1" => CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT1,
            "DXT3" => CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT3,
            "DXT5" => CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT5,
            "ATI1" => CodeWalker.GameFiles.TextureFormat.D3DFMT_ATI1,
            "ATI2" => CodeWalker.GameFiles.TextureFormat.D3DFMT_ATI2,
            "BC7" => CodeWalker.GameFiles.TextureFormat.D3DFMT_BC7,
            _ => throw new InvalidDataException(texture.Name + " is " + texture.Format + ", which isn't supported yet."),
        };

        // TextureCodec.Decode runs under LiveryEngine.Gate, a lock held by other code outside this
        // class.
        lock (LiveryEngine.Gate)
            return TextureCodec.Decode(new CodeWalker.GameFiles.Texture
            {
                Name = texture.Name,
                Width = (ushort)texture.Width, Height = (ushort)texture.Height,
                Depth = 1, Levels = 1, Format = format,
                Stride = (ushort)texture.Pitch,
                Data = new CodeWalker.GameFiles.TextureData { FullData = texture.Pixels },
            });
    }

    /// <summary>
    /// Only lowercase ids of 1 to 64 characters pass, even though the caches compare ids without
    /// regard to case.
    /// </summary>
    private static bool SafeId(string id) => Regex.IsMatch(id, @"^[a-z0-9-]{1,64}$");

    /// <summary>
    /// Reads the whole entry into memory; ImportArchive calls it for each model and for each side
    /// file offered to every .obj.
    /// </summary>
    internal static byte[] Bytes(ZipArchiveEntry entry)
    {
        using var s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
