/*
 * Reads a .z3d scene from a byte array into a Z3dScene of meshes, materials, textures and an
 * optional thumbnail. Read finds the scene block, either zlib-unpacked by Unpack or taken as the
 * raw DECL/DATA span. Parse then indexes DECL/DATA records by id and class name and decodes them
 * in a fixed order: textures, then materials that point at textures, then mesh nodes whose
 * geometry points at materials. Most decoders find fields by scanning bytes for length-prefixed
 * strings and reference-shaped ints, bounded by each chunk's end. Meshes come out split per
 * material, with Y and Z swapped, LOD duplicates dropped and large models scaled by 0.01.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BCnEncoder.Decoder;
using SixLabors.ImageSharp.PixelFormats;

namespace Belvonia.Tools.Core.Parts;

public static class Z3dReader
{
    /// <summary>
    /// Body is the offset of a DATA record's payload inside the scene buffer and Size its length;
    /// Class comes from a DECL with the same Id read earlier, or is empty.
    /// </summary>
    private readonly record struct Chunk(int Id, string Class, int Body, int Size);

    /// <summary>
    /// Parse decodes only DATA chunks whose Class equals one of these exactly, compared ordinally
    /// and case-sensitively.
    /// </summary>
    private const string PolyMesh = "scene::CPolyMesh";
    private const string MeshNode = "scene::CMeshNode";
    private const string ShaderMaterial = "rend::CShaderMaterial";
    private const string TexturesService = "services::CTexturesService";

    public static Z3dScene Read(byte[] file)
    {
        // The 12-byte header starts with a four-byte ASCII signature, and top-level records begin
        // right after it.
        if (file.Length < 12 || Encoding.ASCII.GetString(file, 0, 4) != "ZM3S")
        {
            throw new InvalidDataException("This isn't a ZModeler3 .z3d file.");
        }
        
        byte[] thumbnail = null, scene = null;
        var first = -1;
        var end = -1;
        // Each top-level record has a 16-byte header with the tag at offset 0 and the body size at
        // offset 12. Walking stops at the first negative or overrunning size and keeps what was
        // found so far.
        var at = 12;
        while (at + 16 <= file.Length)
        {
            var tag = Encoding.ASCII.GetString(file, at, 4);
            var size = BitConverter.ToInt32(file, at + 12);
            var body = at + 16;
            if (size < 0 || body + size > file.Length) break;
            // A later THMB or SBST replaces an earlier one.
            if (tag == "THMB") thumbnail = file[body..(body + size)];
            else if (tag == "SBST") scene = Unpack(file, body, size);
            else if (tag is "DECL" or "DATA")
            {
                // Records the start of the first DECL/DATA and the end of the last, so a file with
                // no SBST still yields one span. For example, records at 12..60 and 60..140 give
                // file[12..140].
                if (first < 0) first = at;
                end = body + size;
            }
            at = body + size;
        }
        
        if (scene == null && first >= 0)
        {
            scene = file[first..end];
        }

        if (scene == null)
        {
            throw new InvalidDataException("The .z3d has no scene in it.");
        }

        return Parse(scene, thumbnail);
    }

    /// <summary>
    /// The body holds an int32 name length that counts a trailing NUL, then the name. If the name
    /// contains ZIP in any case, an int32 uncompressed length and zlib data to the record's end
    /// follow; otherwise raw scene bytes do. For example, at=1000, size=100 and name length 4 put
    /// the length at 1008 and 88 compressed bytes at 1012.
    /// </summary>
    private static byte[] Unpack(byte[] file, int at, int size)
    {
        var length = BitConverter.ToInt32(file, at);
        var name = Encoding.ASCII.GetString(file, at + 4, Math.Max(0, length - 1));
        var body = at + 4 + length; 
        
        if (!name.Contains("ZIP", StringComparison.OrdinalIgnoreCase))
        { 
            return file[body..(at + size)];
        }

        var unpacked = BitConverter.ToInt32(file, body);
        if (unpacked < 0) throw new InvalidDataException("The .z3d scene has an invalid size.");
        using (var zip = new ZLibStream(new MemoryStream(file, body + 4, at + size - body - 4), CompressionMode.Decompress))
        {
            using var output = new MemoryStream();
            var buffer = new byte[81920];
            var done = 0;
            // Reads exactly the declared length and ignores any extra output. An early end of
            // stream leaves done short, which throws below.
            while (done < unpacked)
            {
                var got = zip.Read(buffer, 0, Math.Min(buffer.Length, unpacked - done));
                if (got == 0) break;
                output.Write(buffer, 0, got);
                done += got;
            }
            
            if (done != unpacked) throw new InvalidDataException("The .z3d scene is cut short.");
            return output.ToArray();
        }
    }

    /// <summary>
    /// The first pass fails with the offset on any tag other than DECL or DATA, or on a size
    /// running past the buffer. A DECL maps its id to a class name read at body offset 4, and a
    /// DATA keeps its id, class and bounds. A DATA whose DECL comes later or never gets an empty
    /// class and is not decoded.
    /// </summary>
    private static Z3dScene Parse(byte[] u, byte[] thumbnail)
    {
        var type = new Dictionary<int, string>();
        var chunks = new List<Chunk>();
        
        var at = 0;
        while (at + 16 <= u.Length)
        {
            var tag = Encoding.ASCII.GetString(u, at, 4);
            if (tag != "DECL" && tag != "DATA") throw new InvalidDataException($"The .z3d scene breaks at byte {at}.");
            var id = Ref(u, at + 4);
            var size = BitConverter.ToInt32(u, at + 12);
            if (size < 0 || at + 16 + size > u.Length) throw new InvalidDataException($"The .z3d scene breaks at byte {at}.");
            if (tag == "DECL")
            {
                var name = BitConverter.ToInt32(u, at + 20);
                // name counts the trailing NUL, so name - 1 characters are read; a length of 0 or
                // 1, or one that overruns, gives an empty class.
                type[id] = name > 1 && at + 24 + name <= u.Length ? Encoding.ASCII.GetString(u, at + 24, name - 1) : "";
            }
            else 
            {
                chunks.Add(new Chunk(id, type.GetValueOrDefault(id, ""), at + 16, size));
            }
            at += 16 + size;
        }

        // Order matters: ReadMaterial resolves texture references through this map, and ReadMesh
        // resolves material references through materialIndex.
        var textures = new Dictionary<int, Z3dTexture>();        
        foreach (var chunk in chunks.Where(c => c.Class == TexturesService))
        {
            ReadTextures(u, chunk, textures);
        }

        var materialIndex = new Dictionary<int, int>();
        var materials = new List<Z3dMaterial>();        
        foreach (var chunk in chunks.Where(c => c.Class == ShaderMaterial))
        {
            // Maps a material chunk's id to its position in materials, which is the number
            // Z3dMesh.Material carries.
            materialIndex[chunk.Id] = materials.Count;
            materials.Add(ReadMaterial(u, chunk, textures));
        }

        // ToDictionary throws if two PolyMesh chunks share an id.
        var polys = chunks.Where(c => c.Class == PolyMesh).ToDictionary(c => c.Id); 
        var nodes = new List<(string Path, float[] Matrix, Chunk Geometry)>();        
        foreach (var chunk in chunks.Where(c => c.Class == MeshNode))
        {
            var (path, matrix) = ReadNode(u, chunk);
            // Scans the node body byte by byte for the first reference-shaped int naming a known
            // PolyMesh. A node without one is dropped.
            for (var q = chunk.Body; q + 4 <= chunk.Body + chunk.Size; q++)
            {
                if (IsRef(u, q) && polys.TryGetValue(Ref(u, q), out var geometry))
                {
                    nodes.Add((path, matrix, geometry));
                    break;
                } 
            }
        }

        // Collects, case-insensitively, the LOD bases that have an L0 variant; wheel_L0 plus
        // wheel_L1 adds wheel.
        var levelBases = new HashSet<string>(
            nodes.Select(n => Lod.Match(n.Path))
                .Where(m => m.Success)
                .Where(m => m.Groups[2].Value == "0")
                .Select(m => m.Groups[1].Value),
            StringComparer.OrdinalIgnoreCase);
        
        var meshes = new List<Z3dMesh>();
        var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var emitted = new HashSet<string>();
        
        foreach (var (path, matrix, geometry) in nodes)
        {
            var node = path;
            var m = Lod.Match(path);
            // A name counts as an LOD only when its base has an L0 sibling: higher levels are
            // skipped and L0 takes the base name. So wheel_L1 is dropped and wheel_L0 becomes
            // wheel, while a lone door_L2 keeps its name.
            if (m.Success && levelBases.Contains(m.Groups[1].Value))
            {
                if (m.Groups[2].Value != "0") continue;
                if (m.Groups[1].Value.Length > 0) node = m.Groups[1].Value;
            }
            
            // ToList forces the lazy ReadMesh so the parts can be counted, keyed and renamed.
            var others = ReadMesh(u, geometry, node, matrix, materialIndex).ToList();
            if (others.Count == 0) continue;
            // Describes each part by material, position count and first vertex rounded to three
            // decimals. Two same-named nodes placing the same geometry at the same spot therefore
            // emit once.
            var key = string.Join("|", others.Select(p => $"{p.Material}:{p.Positions.Length}:{p.Positions[0]:0.###}:{p.Positions[1]:0.###}:{p.Positions[2]:0.###}"));
            if (!emitted.Add(node + "|" + key)) continue;
            // Counts distinct meshes per node name case-insensitively and suffixes the later ones:
            // wheel, wheel (2), wheel (3).
            var seen = names[node] = names.GetValueOrDefault(node) + 1;
            if (seen > 1) foreach (var tag in others) tag.Node = $"{node} ({seen})";
            meshes.AddRange(others);
        }
        
        // Runs after all meshes are collected because the threshold uses the whole scene's extent.
        ToMetres(meshes);
        // Returns only textures named by some material layer, one per name case-insensitively,
        // keeping the first.
        var used = new HashSet<string>(materials.SelectMany(m => m.Textures.Values), StringComparer.OrdinalIgnoreCase);
        return new Z3dScene
        {
            Thumbnail = thumbnail,
            Materials = materials,
            Textures = textures.Values
                .Where(t => used.Contains(t.Name))
                .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList(),
            Meshes = meshes
        };
    }

    /// <summary>
    /// Four bytes count as a reference when the top two bytes are both 1 and the second is
    /// non-zero. Ref reads the same bytes as the int32 key used for ids and the textures map.
    /// </summary>
    private static bool IsRef(byte[] u, int i) => u[i + 1] != 0 && u[i + 2] == 1 && u[i + 3] == 1;
    private static int Ref(byte[] u, int i) => BitConverter.ToInt32(u, i);

    /// <summary>
    /// Pools every coordinate of every axis into one minimum and maximum. If the span exceeds 25,
    /// all positions are multiplied by 0.01 in place, so -200..250 becomes -2..2.5. Normals,
    /// tangents and UVs are left as they are.
    /// </summary>
    internal static void ToMetres(List<Z3dMesh> meshes)
    {
        var low = float.MaxValue;
        var high = float.MinValue;
        foreach (var p in meshes)
        {
            foreach (var value in p.Positions)
            {
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }
        }
        
        if (meshes.Count == 0 || high - low <= 25) return;
        foreach (var p in meshes)
            for (var i = 0; i < p.Positions.Length; i++)
                p.Positions[i] *= 0.01f;
    }

    /// <summary>
    /// Turns backslashes into slashes, takes the last segment, drops the extension unless the dot
    /// is first, and lowercases; C:\Tex\Body_D.DDS gives body_d, and .cache stays .cache.
    /// </summary>
    private static string Stem(string file)
    {
        var name = Path.GetFileName(file.Replace('\\', '/'));
        var dot = name.LastIndexOf('.');
        return (dot > 0 ? name[..dot] : name).ToLowerInvariant();
    }

    /// <summary>
    /// Scans byte by byte for an entry: a reference, a printable NUL-terminated name containing a
    /// dot, two length-prefixed blocks that are skipped, then a 24-byte header of levels, format,
    /// width, height, pitch and data size. Any failed bound moves on one byte. Only the first
    /// level's bytes are kept, stored under the reference, and a repeated reference overwrites.
    /// </summary>
    private static void ReadTextures(byte[] u, Chunk c, Dictionary<int, Z3dTexture> textures)
    {
        var end = c.Body + c.Size;
        for (var at = c.Body; at + 48 < end; at++) 
        {
            if (!IsRef(u, at)) continue;
            var len = BitConverter.ToInt32(u, at + 4);
            if (len is < 3 or > 260 || at + 8 + len > end || u[at + 8 + len - 1] != 0) continue;
            var name = Encoding.ASCII.GetString(u, at + 8, len - 1);
            if (!name.Contains('.') || name.Any(ch => ch < ' ' || ch > '~')) continue;
            
            var p = at + 8 + len;
            var info = BitConverter.ToInt32(u, p);
            if (info is < 0 or > 1024 || p + 4 + info > end) continue;
            p += 4 + info;
            if (p + 4 > end) continue;
            var tag = BitConverter.ToInt32(u, p);
            if (tag is < 0 or > 260 || p + 4 + tag > end) continue;
            p += 4 + tag;
            if (p + 24 > end) continue;
            
            // A level count of zero or less reads as one.
            var levels = Math.Max(1, BitConverter.ToInt32(u, p));
            var fmt = BitConverter.ToUInt32(u, p + 4);
            var w = BitConverter.ToInt32(u, p + 8);
            var h = BitConverter.ToInt32(u, p + 12);
            var pitch = BitConverter.ToInt32(u, p + 16);
            var size = BitConverter.ToInt32(u, p + 20);
            if (levels > 16 || w < 1 || h < 1 || w > 16384 || h > 16384 || size <= 0 || p + 24 + size > end) continue;
            p += 24;
            textures[Ref(u, at)] = new Z3dTexture(Stem(name), Format(fmt), w, h, pitch, u[p..(p + size)]);
            
            // Each further level has a 20-byte header with the format at 0 and the size at 16.
            // Skipping stops at the count or at a mismatch, and at = q - 1 resumes the scan right
            // after the last level consumed.
            var q = p + size;
            for (var level = 1; level < levels && q + 20 <= end; level++)
            {
                var s = BitConverter.ToInt32(u, q + 16);
                if (BitConverter.ToUInt32(u, q) != fmt || s < 0 || q + 20 + s > end) break; 
                q += 20 + s;
            }
            at = q - 1;
        }
    }

    /// <summary>
    /// Unknown values above 0xFFFF are read as four little-endian ASCII bytes and trimmed, so the
    /// bytes A, B, C and a space give ABC. Smaller unknown values become FMT plus the number.
    /// </summary>
    private static string Format(uint fmt)
    {
        return fmt switch
        {
            21 or 87 => "ARGB",
            22 or 88 => "XRGB",
            28 => "RGBA",
            65 => "A8", 
            71 => "DXT1",
            74 => "DXT3",
            77 => "DXT5",
            80 => "ATI1",
            83 => "ATI2",
            98 => "BC7",
            _ => fmt > 0xFFFF ? Encoding.ASCII.GetString(BitConverter.GetBytes(fmt)).Trim() : $"FMT{fmt}"
        };
    }

    /// <summary>
    /// Keys are the uint32 just before a texture reference in a material body; other tags are
    /// ignored.
    /// </summary>
    private static readonly Dictionary<uint, string> Layers = new()
    {
        [0x20] = "DiffuseSampler", [0x100] = "BumpSampler", [0x1000] = "SpecSampler"
    };

    /// <summary>
    /// Starts with two length-prefixed strings, name and shader, each defaulting when absent. The
    /// shader is lowercased and loses a trailing .sps, so Paint.SPS becomes paint. Layers and
    /// numeric parameters are then found by scanning the rest.
    /// </summary>
    private static Z3dMaterial ReadMaterial(byte[] u, Chunk c, Dictionary<int, Z3dTexture> textures)
    {
        var end = c.Body + c.Size;
        var at = c.Body;
        var name = ReadString(u, ref at, end) ?? $"material_{c.Id}";
        var shader = (ReadString(u, ref at, end) ?? "vehicle_mesh").ToLowerInvariant();
        if (shader.EndsWith(".sps")) shader = shader[..^4];
        
        var layers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Starting at at + 4 keeps the tag read at q - 4 after the strings. TryAdd keeps the first
        // texture seen per layer.
        for (var q = at + 4; q + 4 <= end; q++)
        {
            if (IsRef(u, q) && textures.TryGetValue(Ref(u, q), out var texture))
            {
                var tag = BitConverter.ToUInt32(u, q - 4);
                if (Layers.TryGetValue(tag, out var layer)) layers.TryAdd(layer, texture.Name);
            }
        }
        
        var vectors = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        // Tries a string pair at every offset: an identifier of three or more characters, then a
        // value made only of digits, signs, dots, exponent marks, spaces and commas. Every
        // comma-separated piece must parse under invariant culture, so '1, 0.5,0' gives [1, 0.5,
        // 0] and '1 2' fails. On success the scan resumes after the value, and a repeated field
        // overwrites.
        for (var p = at; p + 8 < end; p++)
        {
            var q = p;
            var field = ReadString(u, ref q, end);
            if (field == null || field.Length < 3 || !char.IsLetter(field[0]) || !field.All(ch => char.IsLetterOrDigit(ch) || ch == '_')) continue;
            var value = ReadString(u, ref q, end);
            if (value == null || value.Length == 0 || !value.All(ch => char.IsDigit(ch) || " ,.-+Ee".Contains(ch))) continue;
            var numbers = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => float.TryParse(s, System.Globalization.NumberStyles.Float, 
                    System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
            if (numbers.Length == 0 || numbers.Any(float.IsNaN)) continue;
            vectors[field] = numbers;
            p = q - 1;
        }
        
        return new Z3dMaterial(name, shader, layers, vectors);
    }

    /// <summary>
    /// The length counts the trailing NUL and must be 1 to 256, fit before end and hold only
    /// printable ASCII. p advances only on success, so callers can probe an offset; a length of 1
    /// yields "".
    /// </summary>
    private static string ReadString(byte[] u, ref int p, int end)
    {
        if (p + 4 > end) return null;
        var length = BitConverter.ToInt32(u, p);
        if (length is < 1 or > 256 || p + 4 + length > end || u[p + 4 + length - 1] != 0) return null;
        for (var i = 0; i < length - 1; i++) if (u[p + 4 + i] is < 32 or > 126) return null;
        var value = Encoding.ASCII.GetString(u, p + 4, length - 1);
        p += 4 + length;
        return value;
    }

    /// <summary>
    /// Searches the first 64 bytes of the body for a non-empty name, skips 8 bytes after it and
    /// reads 16 floats. The matrix is kept only if all are finite, element 15 is 1, and 3, 7 and 11
    /// are 0 within 1e-4, so translation sits in 12 to 14. Otherwise, or when under 64 bytes
    /// follow, identity is used.
    /// </summary>
    private static (string, float[]) ReadNode(byte[] u, Chunk c)
    {
        float[] identity = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
        var end = c.Body + c.Size;
        for (var at = c.Body; at + 8 < end && at < c.Body + 64; at++)
        {
            var p = at;
            var name = ReadString(u, ref p, end);
            if (name == null || name.Length == 0) continue;
            p += 8;
            if (p + 64 > end) return (name, identity);
            
            var matrix = new float[16]; 
            for (var i = 0; i < 16; i++) matrix[i] = BitConverter.ToSingle(u, p + i * 4);
            var affine = Math.Abs(matrix[15] - 1f) < 1e-4 && matrix.All(float.IsFinite) &&
                         Math.Abs(matrix[3]) < 1e-4 && Math.Abs(matrix[7]) < 1e-4 && Math.Abs(matrix[11]) < 1e-4;
            return (name, affine ? matrix : identity);
        }
        
        return ($"object_{c.Id}", identity);
    }

    /// <summary>
    /// The header holds the vertex format at 0, the vertex count at 4 and the polygon count at 12.
    /// Each vertex record starts with the format value and holds the position at +4, the normal at
    /// +16, and the tangent and sign at +28 and +40 when bit 0x10000 is set. The UV follows, giving
    /// a stride of 36 or 52. Polygons follow the vertices, and each material's triangles become one
    /// Z3dMesh, produced lazily.
    /// </summary>
    private static IEnumerable<Z3dMesh> ReadMesh(byte[] u, Chunk c, string node, float[] m, Dictionary<int, int> materialIndex)
    {
        var end = c.Body + c.Size;
        var fmt = BitConverter.ToUInt32(u, c.Body);
        var nv = BitConverter.ToInt32(u, c.Body + 4);
        var count = BitConverter.ToInt32(u, c.Body + 12);
        if (nv <= 0 || count <= 0) yield break;
        
        var tangents = (fmt & 0x10000) != 0;
        var uvOffset = tangents ? 44 : 28;
        var stride   = uvOffset + 8;
        // The vertices must fit even with no gaps, so 1000 vertices of 36 bytes need at least
        // 36016 body bytes.
        if (nv > Math.Max(0, end - c.Body - 16) / stride) throw new InvalidDataException($"{node}: {nv} vertices don't fit in the mesh.");
        var pos = new float[nv * 3];
        var nrm = new float[nv * 3];
        var tan = new float[nv * 4];
        var uv = new float[nv * 2];
        
        var v = NextTag(u, c.Body + 16, end, fmt);
        for (int idx = 0; idx < nv; idx++)
        {
            if (v < 0 || v + stride > end) throw new InvalidDataException($"{node}: vertex {idx} of {nv} isn't where expected.");
            var px = F(u, v + 4); var py = F(u, v + 8); var pz = F(u, v + 12);
            // Transforms as a row vector with translation in m[12..14], then swaps the Y and Z
            // outputs. This mirror is matched by the reversed fan winding and the inverted tangent
            // sign.
            pos[idx * 3]     = px * m[0] + py * m[4] + pz * m[8]  + m[12];
            pos[idx * 3 + 2] = px * m[1] + py * m[5] + pz * m[9]  + m[13];
            pos[idx * 3 + 1] = px * m[2] + py * m[6] + pz * m[10] + m[14];
            var nx = F(u, v + 16); var ny = F(u, v + 20); var nz = F(u, v + 24); 
            nrm[idx * 3]     = nx * m[0] + ny * m[4] + nz * m[8]; 
            nrm[idx * 3 + 2] = nx * m[1] + ny * m[5] + nz * m[9];
            nrm[idx * 3 + 1] = nx * m[2] + ny * m[6] + nz * m[10];
            if (tangents)
            {
                var tx = F(u, v + 28); var ty = F(u, v + 32); var tz = F(u, v + 36); 
                tan[idx * 4] = tx * m[0] + ty * m[4] + tz * m[8]; 
                tan[idx * 4 + 2] = tx * m[1] + ty * m[5] + tz * m[9]; 
                tan[idx * 4 + 1] = tx * m[2] + ty * m[6] + tz * m[10]; 
                // A negative stored sign becomes 1; anything else becomes -1.
                tan[idx * 4 + 3] = F(u, v + 40) < 0 ? 1 : -1; 
            }
            uv[idx * 2] = F(u, v + uvOffset); uv[idx * 2 + 1] = F(u, v + uvOffset + 4);
            // After the last vertex, v points just past its record, where the polygon search
            // starts.
            v = idx + 1 < nv ? NextTag(u, v + stride, end, fmt) : v + stride;
        }

        // Indices are 16-bit unless there are more than 65535 vertices.
        var bigIndex = nv > 65535;
        var byMaterial = new Dictionary<int, List<int>>();        
        var polyTag = NextPoly(u, v, end, materialIndex);
        // Stops after count polygons, or when NextPoly finds none within its window.
        for (
            var j = 0; 
            j < count && polyTag >= 0; 
            j++)
        {
            // NextPoly returns only offsets whose reference is in materialIndex, so this lookup
            // cannot miss.
            var material = materialIndex[Ref(u, polyTag)];
            var n = BitConverter.ToInt32(u, polyTag + 4);
            var k = polyTag + 8;
            var indices = new int[n];
            for (var i = 0; i < n; i++)
            {
                indices[i] = bigIndex ? BitConverter.ToInt32(u, k) : BitConverter.ToUInt16(u, k);
                k += bigIndex ? 4 : 2;
            }
            
            // A polygon with an index at or above nv is dropped, but k still moves past it.
            if (indices.All(x => x < nv))
            {
                if (!byMaterial.TryGetValue(material, out var list)) byMaterial[material] = list = [];
                // The fan order is first, i+1, i: a quad a,b,c,d gives (a,c,b) and (a,d,c).
                for (var i = 1; i + 1 < n; i++) list.AddRange([indices[0], indices[i + 1], indices[i]]);
            }
            
            polyTag = NextPoly(u, k, end, materialIndex);
        }
        
        foreach (var (material, channel) in byMaterial)
        {
            // Renumbers the vertices one material uses in first-use order, so 5,9,7,5 becomes
            // 0,1,2,0. Their attributes are then copied into arrays sized to that set.
            var part = new Dictionary<int, int>();
            var indices = new int[channel.Count]; 
            for (var i = 0; i < channel.Count; i++)
            { 
                if (!part.TryGetValue(channel[i], out var alias)) part[channel[i]] = alias = part.Count;
                indices[i] = alias;
            }
            
            var vertexCount = part.Count;
            var positions = new float[vertexCount * 3];
            var normals = new float[vertexCount * 3];
            var tangents3 = new float[vertexCount * 4];
            var uvs = new float[vertexCount * 2];
            foreach (var (src, alias) in part)
            {
                Array.Copy(pos, src * 3, positions, alias * 3, 3);
                Array.Copy(nrm, src * 3, normals, alias * 3, 3);
                Array.Copy(tan, src * 4, tangents3, alias * 4, 4);
                Array.Copy(uv, src * 2, uvs, alias * 2, 2);
            }
            
            if (!tangents) Tangents(positions, normals, uvs, indices, tangents3);
            yield return new Z3dMesh { Node = node, Material = material, Positions = positions, Normals = normals, Tangents = tangents3, Uvs = uvs, Indices = indices };
        }
    }

    /// <summary>
    /// Clears nrm, adds each triangle's unnormalised cross product to its three vertices so larger
    /// triangles weigh more, then normalises. A near-zero sum, such as an unused vertex, gets Z set
    /// to 1. nrm must match pos in length.
    /// </summary>
    internal static void SmoothNormals(float[] pos, int[] indices, float[] nrm)
    {
        Array.Clear(nrm);
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            var a = indices[i] * 3;
            var b = indices[i + 1] * 3; 
            var c = indices[i + 2] * 3;
            var e1 = pos[b] - pos[a];
            var e2 = pos[b + 1] - pos[a + 1]; 
            var e3 = pos[b + 2] - pos[a + 2];
            var d1 = pos[c] - pos[a];
            var d2 = pos[c + 1] - pos[a + 1];
            var d3 = pos[c + 2] - pos[a + 2];
            var nx = e2 * d3 - e3 * d2;
            var ny = e3 * d1 - e1 * d3;
            var nz = e1 * d2 - e2 * d1; 
            foreach (var v in new[] { a, b, c }) { nrm[v] += nx; nrm[v + 1] += ny; nrm[v + 2] += nz; }
        }
        
        for (var i = 0; i < nrm.Length; i += 3)
        {
            var len = MathF.Sqrt(nrm[i] * nrm[i] + nrm[i + 1] * nrm[i + 1] + nrm[i + 2] * nrm[i + 2]);
            if (len > 1e-12f) { nrm[i] /= len; nrm[i + 1] /= len; nrm[i + 2] /= len; }
            else nrm[i + 2] = 1;
        }
    }

    /// <summary>
    /// Builds per-triangle tangents and bitangents from edges and UV deltas and sums them per
    /// vertex in double. Triangles with a near-zero UV determinant add nothing. Each tangent is
    /// then made perpendicular to a normal assumed unit length, normalised, and given a fourth
    /// handedness component.
    /// </summary>
    internal static void Tangents(float[] pos, float[] nrm, float[] uv, int[] indices, float[] tan)
    {
        var n = pos.Length / 3;
        var sum = new double[n * 3];
        var bitan = new double[n * 3];
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            int a = indices[i], b = indices[i + 1], c = indices[i + 2];
            double e1x = pos[b * 3] - pos[a * 3], e1y = pos[b * 3 + 1] - pos[a * 3 + 1], e1z = pos[b * 3 + 2] - pos[a * 3 + 2];
            double e2x = pos[c * 3] - pos[a * 3], e2y = pos[c * 3 + 1] - pos[a * 3 + 1], e2z = pos[c * 3 + 2] - pos[a * 3 + 2];
            double du1 = uv[b * 2] - uv[a * 2],   dv1 = uv[b * 2 + 1] - uv[a * 2 + 1];
            double du2 = uv[c * 2] - uv[a * 2],   dv2 = uv[c * 2 + 1] - uv[a * 2 + 1];
            var det = du1 * dv2 - du2 * dv1;
            if (Math.Abs(det) < 1e-12) continue; 
            var f = 1 / det;
            var tx = (e1x * dv2 - e2x * dv1) * f; 
            var ty = (e1y * dv2 - e2y * dv1) * f;
            var tz = (e1z * dv2 - e2z * dv1) * f;
            var bx = (e2x * du1 - e1x * du2) * f; 
            var by = (e2y * du1 - e1y * du2) * f; 
            var bz = (e2z * du1 - e1z * du2) * f;
            foreach (var v in new[] { a, b, c })
            {
                sum[v * 3] += tx; sum[v * 3 + 1] += ty; sum[v * 3 + 2] += tz; 
                bitan[v * 3] += bx; bitan[v * 3 + 1] += by; bitan[v * 3 + 2] += bz;
            }
        }

        for (var i = 0; i < n; i++)
        {
            double nx = nrm[i * 3], ny = nrm[i * 3 + 1], nz = nrm[i * 3 + 2]; 
            double px = sum[i * 3], py = sum[i * 3 + 1], pz = sum[i * 3 + 2];
            var d = nx * px + ny * py + nz * pz;
            px -= nx * d;
            py -= ny * d;
            pz -= nz * d; 
            var length = Math.Sqrt(px * px + py * py + pz * pz);
            // The fallback is X cross N, or Y cross N when the normal lies near X, and finally the
            // X axis.
            if (length < 1e-9)
            {
                if (Math.Abs(nx) < 0.9) { px = 0; py = -nz; pz = ny; } else { px = nz; py = 0; pz = -nx; }
                length = Math.Sqrt(px * px + py * py + pz * pz);
                if (length < 1e-9) { px = 1; length = 1; py = 0; pz = 0; }
            }
            tan[i * 4] = (float)(px / length); 
            tan[i * 4 + 1] = (float)(py / length);
            tan[i * 4 + 2] = (float)(pz / length);
            var cx = ny * pz - nz * py; 
            var cy = nz * px - nx * pz;
            var cz = nx * py - ny * px; 
            // The sign is -1 when N cross T opposes the summed bitangent, otherwise 1.
            tan[i * 4 + 3] = cx * bitan[i * 3] + cy * bitan[i * 3 + 1] + cz * bitan[i * 3 + 2] < 0 ? -1 : 1; 
        }
    }

    /// <summary>
    /// A non-finite float reads as 0, so NaN or infinity never reaches the arrays.
    /// </summary>
    private static float F(byte[] u, int at) { var f = BitConverter.ToSingle(u, at); return float.IsFinite(f) ? f : 0; }
    /// <summary>
    /// Returns the first offset within 96 bytes of from whose uint32 equals fmt, or -1, so vertex
    /// records may sit after small gaps.
    /// </summary>
    private static int NextTag(byte[] u, int from, int end, uint fmt)
    {
        for (var at = from; at + 4 <= end && at < from + 96; at++) if (BitConverter.ToUInt32(u, at) == fmt) return at;
        return -1;
    }
    /// <summary>
    /// A polygon header is a known material reference followed by a count of 3 to 64, found within
    /// 96 bytes of from.
    /// </summary>
    private static int NextPoly(byte[] u, int from, int end, Dictionary<int, int> materials)
    {
        for (var at = from; at + 8 <= end && at < from + 96; at++)
            if (IsRef(u, at) && materials.ContainsKey(Ref(u, at)))
            { var n = BitConverter.ToInt32(u, at + 4); if (n is >= 3 and <= 64) return at; }
        return -1;
    }

    /// <summary>
    /// Group 1 is the shortest base before an optional underscore, space or hyphen, and group 2 is
    /// the level digit at the end, case-insensitive; Body-l2 gives Body and 2.
    /// </summary>
    private static readonly Regex Lod = new(@"^(.*?)[_\s-]?L([0-3])$", RegexOptions.IgnoreCase);
}
