/*
 * Turns the names in one embedded image into tuning-part models and reads such models back. The
 * image is decoded once, on first use, and split into one ink box per name, in the order of Mods.
 * Apply cleans the prefix and merges the chosen parts per name and bone. It builds fragment XML
 * for each piece and converts it to a yft, then writes the tinted names texture into a texture
 * dictionary and enters the pieces in the carcols kit through Insert. Read, Apply and AddTextures
 * each hold LiveryEngine.Gate and set RpfManager.IsGen9 to false before using CodeWalker types, so
 * these calls never run at the same time.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Meta;
using CodeWalker.GameFiles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core.Unit;

/// <summary>Unit names for a vehicle's doors or fenders, drawn from one atlas and written as tuning parts.</summary>
public static class UnitEngine
{
    /// <summary>The names in the atlas, in order: <c>Mod</c> names the part, <c>Label</c> is what the tuning menu shows and <c>Type</c> is the mod type it is listed under.</summary>
    public static readonly IReadOnlyList<(string Atlas, string Mod, string Label, string Type)> Mods =
    [
        ("u", "command",    "Command",        "VMT_CHASSIS4"),
        ("u", "k9",         "K-9",            "VMT_CHASSIS4"),
        ("u", "swat",       "S.W.A.T",        "VMT_CHASSIS4"),
        ("u", "gang",       "Gang Unit",      "VMT_CHASSIS4"),
        ("u", "pursuit",    "Pursuit Unit",   "VMT_CHASSIS4"),
        ("u", "patrol",     "Patrol Unit",    "VMT_CHASSIS4"),
        ("u", "highway",    "Highway Patrol", "VMT_CHASSIS4"),
        ("u", "traffic",    "Traffic Unit",   "VMT_CHASSIS4"),
        ("u", "supervisor", "Supervisor",     "VMT_CHASSIS4"),
        ("u", "detective",  "Detective",      "VMT_CHASSIS4"),
        ("u", "interceptor","Interceptor",    "VMT_CHASSIS4"),
    ];

    /// <summary>
    /// Decoded once, on the first read of Atlases, AtlasPng or Apply. A Lazy built from a factory
    /// keeps an exception thrown by that factory, so a missing or miscounted atlas fails every
    /// later access in the same way.
    /// </summary>
    private static readonly Lazy<(UnitAtlas Atlas, byte[] Bytes)> Loaded = new(LoadAtlas);

    /// <summary>
    /// The greedy first group takes everything up to the last "_unit_", and the second group allows
    /// only letters and digits. "police_unit_K9" gives the glyph "K9", while an extra piece such as
    /// "police_unit_k9_pf" does not match at all.
    /// </summary>
    public static readonly Regex PartName = new("^(.+)_unit_([a-z0-9]+)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Hash of the sampler name that Read passes to LiveryEngine.TextureName to find the diffuse
    /// texture of each slot.
    /// </summary>
    private static readonly uint DiffuseSampler = JenkHash.GenHash("diffusesampler");

    /// <summary>
    /// A paint value in this set makes PartXml write matDiffuseColor as (2, paint, paint, 0) and
    /// makes Apply leave the atlas untinted. Any other value writes (1, 1, 1, 0) and lets the
    /// chosen colour tint the texture.
    /// </summary>
    public static readonly IReadOnlySet<int> PaintLayers = new HashSet<int> { 1, 2, 3, 4, 6, 7 };

    /// <summary>
    /// Always exactly one atlas, the one that LoadAtlas names "names".
    /// </summary>
    public static IReadOnlyList<UnitAtlas> Atlases => [Loaded.Value.Atlas];
    /// <summary>
    /// Returns the embedded PNG bytes unchanged when the name matches the atlas name in any case,
    /// and null for every other name.
    /// </summary>
    public static byte[]? AtlasPng(string name) =>
        string.Equals(name, Loaded.Value.Atlas.Name, StringComparison.OrdinalIgnoreCase) ? Loaded.Value.Bytes : null;

    /// <summary>What the name inside the file must be, in lower case.</summary>
    public static string ModelName(string prefix, string glyph) => $"{prefix}_unit_{glyph}".ToLowerInvariant();

    /// <summary>Reads the parts out as the files have them, one mesh with its texture. No transforms are applied.</summary>
    public static IReadOnlyList<UnitPart> Read(IEnumerable<(string Name, byte[] Data)> files)
    {
        var parts = new List<UnitPart>();
        // The same lock that Apply and AddTextures take, held for the whole loop, so none of them
        // changes the static setting below while files are loading.
        lock (LiveryEngine.Gate)
        {
            // A static CodeWalker setting; every entry point here sets it to false before it loads
            // or saves anything.
            RpfManager.IsGen9 = false;
            foreach (var data in files)
            {
                string name = Path.GetFileNameWithoutExtension(data.Name);
                // Files whose base name lacks the prefix_unit_glyph shape are skipped without
                // being loaded, so the extra pieces with a bone suffix are never read back.
                if (!PartName.Match(name).Success) continue;
                // A file that throws an invalid-data, invalid-operation, out-of-range or
                // null-reference exception is dropped silently and the loop goes on. Any other
                // exception leaves Read.
                try
                {
                    var analysis = LiveryEngine.Analyze(LiveryEngine.Load(data.Data, data.Name));
                    var positions = new List<float>();
                    var normals = new List<float>();
                    var uvs = new List<float>();
                    var indices = new List<int>();
                    string? texture = null;
                    foreach (var slot in analysis.Slots)
                    {
                        // Only the slots in the band that the analysis marks for display are
                        // gathered; slots in other bands add nothing.
                        if (slot.Band != analysis.DisplayBand) continue;
                        var geom = LiveryEngine.Read(slot);
                        if (geom == null) continue;
                        var vd = LiveryEngine.VertexDataOf(slot.Geometry);
                        // Each vertex takes three floats, so this is the count of vertices
                        // gathered so far, and the slot's indices are shifted by it. If the first
                        // slot had 4 vertices, index 0 of the second slot becomes 4.
                        int start = positions.Count / 3;
                        for (int v = 0; v < geom.Positions.Length; v++)
                        {
                            var p = geom.Positions[v];
                            var n = geom.Normals[v];
                            positions.AddRange([p.X, p.Y, p.Z]);
                            normals.AddRange([n.X, n.Y, n.Z]);
                            // UVs are read from the slot's own vertex data at the same index v, so
                            // they stay aligned with the position and normal just added.
                            var (u, vv) = Uv(vd, v);
                            uvs.AddRange([u, vv]);
                        }
                        indices.AddRange(geom.Indices.Select(i => start + i));
                        // ??= keeps the texture of the first slot that has a shader. If no slot
                        // has one, the part is stored with an empty texture name, and its atlas
                        // and bone are always "u" and "chassis".
                        texture ??= slot.Geometry.Shader is null ? null : LiveryEngine.TextureName(slot.Geometry.Shader, DiffuseSampler);
                    }
                    // A part needs at least one triangle; a file whose display band gives fewer
                    // than three indices adds nothing.
                    if (indices.Count < 3) continue;
                    // The glyph is the part of the file name after _unit_.
                    parts.Add(new("u", PartName.Match(name).Groups[2].Value.ToLowerInvariant(), texture ?? "", positions.ToArray(), normals.ToArray(), uvs.ToArray(), indices.ToArray(), "chassis"));
                }
                catch (Exception e) when (e is InvalidDataException or InvalidOperationException or IndexOutOfRangeException or NullReferenceException) { }
            }
        }
        // Parts come back in the order of the input files, one for each file that matched and
        // loaded.
        return parts;
    }

    private static (float, float) Uv(VertexData vd, int v)
    {
        // Without a TexCoord0 channel, every vertex gets (0, 0).
        if (!LiveryEngine.Has(vd.Info, VertexSemantics.TexCoord0)) return (0, 0);
        const int c = (int)VertexSemantics.TexCoord0;
        // Only the first two components are used, whatever the stored width; any component type
        // not listed is read as a Vector2.
        return vd.Info.GetComponentType(c) switch
        {
            VertexComponentType.Half2 => (vd.GetHalf2(v, c).X, vd.GetHalf2(v, c).Y),
            VertexComponentType.Half4 => (vd.GetHalf4(v, c).X, vd.GetHalf4(v, c).Y),
            VertexComponentType.Float4 => (vd.GetVector4(v, c).X, vd.GetVector4(v, c).Y),
            _ => (vd.GetVector2(v, c).X, vd.GetVector2(v, c).Y),
        };
    }

    /// <summary>Loads the atlas from the build and finds one box per name, each cropped to its own ink, in the order of <see cref="Mods"/>.</summary>
    private static (UnitAtlas Atlas, byte[] Bytes) LoadAtlas()
    {
        // The resource name is fixed. A build without it throws here, inside the Lazy factory.
        using var stream = typeof(UnitEngine).Assembly.GetManifestResourceStream("Belvonia.Tools.Core.Unit.names.png")
            ?? throw new InvalidOperationException("The unit atlas is missing from the build.");
        using var copy = new MemoryStream();
        // Copied to an array so that the same bytes serve both the decode below and AtlasPng.
        stream.CopyTo(copy);
        var bytes = copy.ToArray();
        using var image = Image.Load<Rgba32>(bytes);
        var bands = Bands(image);
        // Names are matched to Mods by position, top band first, so the image must hold exactly as
        // many bands as Mods has entries (eleven here). Any other count throws instead of pairing
        // names with the wrong boxes.
        if (bands.Count != Mods.Count)
            throw new InvalidDataException($"The unit atlas has {bands.Count} names, expected {Mods.Count}.");
        var boxes = bands.Select((b, i) => new UnitGlyphBox(Mods[i].Mod, b)).ToList();
        // The atlas name "names" becomes both the texture's name in the dictionary and the
        // DiffuseSampler name in every part.
        return (new("names", image.Width, image.Height, boxes), bytes);
    }

    /// <summary>Each run of inked rows is one name, and its box is cropped to the ink inside it, left, top, right and bottom.</summary>
    private static List<int[]> Bands(Image<Rgba32> image)
    {
        int w = image.Width, h = image.Height;
        // One flag per pixel, stored row by row at y * w + x. A pixel counts as ink when its alpha
        // is above 40 out of 255, so faint edge pixels are left out.
        bool[] ink = new bool[w * h];
        image.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = rows.GetRowSpan(y);
                for (int x = 0; x < w; x++) ink[y * w + x] = row[x].A > 40;
            }
        });
        bool RowInk(int y) => Enumerable.Range(0, w).Any(x => ink[y * w + x]);
        var result = new List<int[]>();
        // Runs joins rows across gaps of fewer than 12 blank rows, so each band is one name even
        // where its letters leave thin blank lines.
        foreach (var (top, bottom) in Runs(h, RowInk))
        {
            // Columns are tested only within this band's rows, so each name's left and right edges
            // come from its own ink and not from wider names above or below it.
            bool ColumnInk(int x) => Enumerable.Range(top, bottom - top).Any(y => ink[y * w + x]);
            int left = Enumerable.Range(0, w).First(ColumnInk);
            // Right and bottom are one past the last inked column or row, so the width is right -
            // left. Ink in columns 30 to 129 gives left 30 and right 130.
            int right = Enumerable.Range(0, w).Last(ColumnInk) + 1;
            int inkTop = Enumerable.Range(top, bottom - top).First(RowInk);
            int inkBottom = Enumerable.Range(top, bottom - top).Last(RowInk) + 1;
            // Each box is stored as left, top, right, bottom, in the same order as the bands were
            // found from the top of the image.
            result.Add([left, inkTop, right, inkBottom]);
        }
        return result;
    }

    /// <summary>
    /// Finds runs of indices where has is true. A run ends only after 12 false indices in a row, or
    /// at the end. Each pair is the start (inclusive) and the end (exclusive).
    /// </summary>
    private static List<(int Top, int Bottom)> Runs(int length, Func<int, bool> has)
    {
        var runs = new List<(int, int)>();
        int start = -1, gap = 0;
        // The loop goes one step past the last index so that a run still open at the end gets
        // closed.
        for (int i = 0; i <= length; i++)
        {
            if (i < length && has(i)) { if (start < 0) start = i; gap = 0; continue; }
            if (start < 0) continue;
            // With ink in rows 10 to 19 of 100, rows 20 to 30 only raise gap. At row 31 gap
            // reaches 12 and (10, 31 - 12 + 1) = (10, 20) is stored. Ink at row 30 instead would
            // have reset gap and joined the two stretches.
            if (++gap < 12 && i != length) continue;
            // Subtracting gap puts the end just after the last true index, and this holds at the
            // end as well. Ink in rows 90 to 94 of 100 closes at i = 100 with gap 6, giving (90,
            // 95).
            runs.Add((start, i - gap + 1));
            start = -1;
            gap = 0;
        }
        return runs;
    }

    /// <summary>Writes one model per unit and bone, the texture dictionary with the names texture, and the tuning entries in the vehicle's kit.</summary>
    public static UnitResult Apply(UnitInput input)
    {
        // The prefix is lowercased, and everything but letters, digits and underscores is removed:
        // "  Police-1 " becomes "police1".
        var prefix = Regex.Replace(input.Prefix.Trim().ToLowerInvariant(), "[^a-z0-9_]", "");
        if (prefix.Length == 0) throw new InvalidOperationException("Type a name for the parts.");
        var known = Mods.Select(m => m.Mod).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Parts whose glyph is not a known Mod are dropped silently; Apply throws only when none
        // are left.
        var chosen = input.Parts.Where(p => known.Contains(p.Glyph)).ToList();
        if (chosen.Count == 0) throw new InvalidOperationException("Place the name on the door or the fender first.");
        var notes = new List<string>();
        var files = new List<LiveryFile>();
        var written = new List<Written>();
        // The same name is given to the dictionary texture and to the DiffuseSampler of every
        // part, and that shared name is how the parts find their texture.
        string texture = Loaded.Value.Atlas.Name;
        // Null for a missing, malformed or white colour, in which case the atlas is left untinted.
        Rgba32? ink = Ink(input.Colour);
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            // One unit per glyph, in any case. Groups keep the order in which each glyph first
            // appears in the input.
            foreach (var group in chosen.GroupBy(p => p.Glyph, StringComparer.OrdinalIgnoreCase))
            {
                // First always succeeds, because chosen holds only known glyphs.
                var meta = Mods.First(m => m.Mod.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
                // Parts of one glyph on the same cleaned bone merge into one piece, kept in the
                // order in which each bone first appears.
                var parts = group.GroupBy(p => SafeBone(p.Bone)).Select(Merge).ToList();
                var links = new List<(string Model, string Bone)>();
                string frame = "", bone = "chassis";
                for (int i = 0; i < parts.Count; i++)
                {
                    string b = SafeBone(parts[i].Bone);
                    // With prefix "police", glyph "k9" and pieces on door_dside_f and then
                    // door_pside_f, the models are "police_unit_k9" and "police_unit_k9_pf".
                    string model = i == 0 ? ModelName(prefix, meta.Mod) : $"{ModelName(prefix, meta.Mod)}_{BoneSuffix(b, i)}";
                    // PartXml throws for broken geometry, which stops Apply before any texture or
                    // meta is written.
                    var yft = XmlYft.GetYft(PartXml(model, parts[i], input.Paint, texture), "");
                    files.Add(new($"{model}.yft", yft.Save()));
                    // The first piece is the unit's own mod on its own bone; every further piece is linked to it under its own bone.
                    if (i == 0)
                    {
                        frame = model;
                        bone = b;
                    }
                    else links.Add((model, b));
                }
                // Frame and bone are always set, since every group has at least one piece.
                written.Add(new(meta.Mod, meta.Label, meta.Type, frame, bone, links));
            }
        }
        // With a paint layer, the parts take their colour from matDiffuseColor, so the ink is
        // dropped and the texture stays as it is.
        var ours = PaintLayers.Contains(input.Paint) ? null : ink;
        // Without an open dictionary, a new one named after the model is built.
        string ytdName = input.Ytd?.Name ?? input.Model + ".ytd";
        var ytdOut = AddTextures(ytdName, input.Ytd?.Data, ours, texture);
        notes.Add(input.Ytd.HasValue
            ? $"The letters texture is in {input.Ytd.Value.Name}, named {texture}, the same name the parts use."
            : $"No {input.Model}.ytd was open, so the zip has a new one. The letters texture inside it is named {texture}, the same name the parts use.");
        // Insert appends to the same notes list, so its messages follow the texture note.
        var plan = Insert(input.Model, prefix, written, input.Metas, notes);
        // The standalone visibleMods and linkMods text is always built from written, whether or
        // not Insert found a kit. plan.Mod is null when it did not.
        return new(files, ytdOut, plan.Files, "<visibleMods>\n" + string.Concat(written.Select(m => ModXml(m.Model, m.Label, m.Type, m.Bone, m.Links.Select(l => l.Model)))) + "</visibleMods>\n<linkMods>\n" +
            string.Concat(written.SelectMany(m => m.Links).Select(l => LinkXml(l.Model, l.Bone))) + "</linkMods>\n", plan.Mod, notes);
    }

    private static string SafeBone(string? bone)
    {
        // "  Door_DSide_F" becomes "door_dside_f". A null or blank bone, or one that is empty
        // after cleaning, becomes chassis, and cleaning an already cleaned bone changes nothing.
        string safe = Regex.Replace((bone ?? "").Trim().ToLowerInvariant(), "[^a-z0-9_]", "");
        return safe.Length == 0 ? "chassis" : safe;
    }

    /// <summary>A short tag for the model name of an extra piece, taken from its bone.</summary>
    private static string BoneSuffix(string bone, int index) => bone switch
    {
        "door_dside_f" => "df",
        "door_pside_f" => "pf",
        "door_dside_r" => "dr",
        "door_pside_r" => "pr",
        "door_dside_m" => "dm",
        "door_pside_m" => "pm",
        "chassis" => "s" + index,
        _ => bone.Length > 12 ? bone[..12] : bone,
    };

    /// <summary>Several parts on one bone become one piece with all their geometry. The other values are the first part's.</summary>
    private static UnitPart Merge(IEnumerable<UnitPart> parts)
    {
        var all = parts.ToList();
        // A single part keeps its own arrays and only gets a cleaned bone.
        if (all.Count == 1) return all[0] with { Bone = SafeBone(all[0].Bone) };
        var positions = new List<float>();
        var normals = new List<float>();
        var uvs = new List<float>();
        var indices = new List<int>();
        foreach (var p in all)
        {
            // Indices of each later part are shifted by the vertices before it. After a 4-vertex
            // part, index 2 of the next part becomes 6.
            int start = positions.Count / 3;
            positions.AddRange(p.Positions);
            normals.AddRange(p.Normals);
            uvs.AddRange(p.Uvs);
            indices.AddRange(p.Indices.Select(i => start + i));
        }
        // Glyph, atlas and texture come from the first part.
        return all[0] with { Bone = SafeBone(all[0].Bone), Positions = positions.ToArray(), Normals = normals.ToArray(), Uvs = uvs.ToArray(), Indices = indices.ToArray() };
    }

    /// <summary>
    /// Invariant culture with at most seven decimals and no trailing zeros: 2f writes "2" and 0.25f
    /// writes "0.25", always with a point as the decimal sign.
    /// </summary>
    private static string F(float v) => v.ToString("0.#######", CultureInfo.InvariantCulture);

    /// <summary>One drawable the same way a livery door piece is built, with the unit's texture and bone in it.</summary>
    private static string PartXml(string name, UnitPart part, int paint, string texture)
    {
        string paintXml = PaintLayers.Contains(paint)
            ? $"<Item name=\"matDiffuseColor\" type=\"Vector\" x=\"2\" y=\"{paint}\" z=\"{paint}\" w=\"0\" />"
            : "<Item name=\"matDiffuseColor\" type=\"Vector\" x=\"1\" y=\"1\" z=\"1\" w=\"0\" />";
        // Positions hold three floats per vertex.
        int count = part.Positions.Length / 3;
        // Any mismatch throws. Normals need three floats and UVs two per vertex, and every index
        // must name an existing vertex.
        if (count < 3 || part.Normals.Length != count * 3 || part.Uvs.Length != count * 2 || part.Indices.Length < 3 || part.Indices.Any(i => i < 0 || i >= count))
            throw new InvalidDataException($"{name} has broken geometry.");
        var min = new float[] { float.MaxValue, float.MaxValue, float.MaxValue };
        var max = new float[] { float.MinValue, float.MinValue, float.MinValue };
        for (int v = 0; v < count; v++)
            for (int k = 0; k < 3; k++)
            {
                min[k] = MathF.Min(min[k], part.Positions[v * 3 + k]);
                max[k] = MathF.Max(max[k], part.Positions[v * 3 + k]);
            }
        // The sphere is centred on the box, and its radius is half the box diagonal. A min of
        // (0,0,0) and a max of (2,2,1) give centre (1,1,0.5) and radius sqrt(4+4+1)/2 = 1.5.
        var centre = Enumerable.Range(0, 3).Select(k => (min[k] + max[k]) / 2).ToArray();
        float radius = MathF.Sqrt(Enumerable.Range(0, 3).Sum(k => (max[k] - min[k]) * (max[k] - min[k]))) / 2;
        string Vec(string tag, float[] c) => $"<{tag} x=\"{F(c[0])}\" y=\"{F(c[1])}\" z=\"{F(c[2])}\" />";
        string Vec4(string tag, float[] o) => $"<{tag} x=\"{F(o[0])}\" y=\"{F(o[1])}\" z=\"{F(o[2])}\" w=\"{F(o[0])}\" />";
        // The part's UV span, used below to fill TexCoord1.
        float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
        for (int v = 0; v < count; v++)
        {
            minU = MathF.Min(minU, part.Uvs[v * 2]);
            maxU = MathF.Max(maxU, part.Uvs[v * 2]);
            minV = MathF.Min(minV, part.Uvs[v * 2 + 1]);
            maxV = MathF.Max(maxV, part.Uvs[v * 2 + 1]);
        }
        var verts = new StringBuilder();
        for (int v = 0; v < count; v++)
        {
            float x = part.Positions[v * 3], y = part.Positions[v * 3 + 1], z = part.Positions[v * 3 + 2];
            float nx = part.Normals[v * 3], ny = part.Normals[v * 3 + 1], nz = part.Normals[v * 3 + 2];
            float len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // A normal of zero length becomes (0, 0, 1) before every normal is scaled to length 1.
            if (len < 1e-6f) { nx = 0; ny = 0; nz = 1; len = 1; }
            nx /= len; ny /= len; nz /= len;
            // The tangent is the x axis with its share along the normal removed, (1,0,0) - nx·n. A
            // normal of (0,1,0) gives (1,0,0); a normal of (1,0,0) leaves zero length, and the
            // tangent falls back to (0,1,0).
            float tx = 1 - nx * nx, ty = -nx * ny, tz = -nx * nz;
            float tl = MathF.Sqrt(tx * tx + ty * ty + tz * tz);
            if (tl < 1e-6f) { tx = 0; ty = 1; tz = 0; tl = 1; }
            float u = part.Uvs[v * 2], uv = part.Uvs[v * 2 + 1];
            // TexCoord1 rescales the part's own UV span to 0..1. With U from 0.2 to 0.6, u = 0.4
            // maps to 0.5, and a span of zero gives 0.
            float gu = maxU > minU ? (u - minU) / (maxU - minU) : 0;
            float gv = maxV > minV ? (uv - minV) / (maxV - minV) : 0;
            // The fields follow the Layout in the template: position, blend weights, blend
            // indices, normal, colour, TexCoord0, TexCoord1, and tangent with w = 1.
            verts.Append($"        {F(x)} {F(y)} {F(z)}   0 0 255 0   0 0 0 0   {F(nx)} {F(ny)} {F(nz)}   255 100 250 255   ")
                .Append($"{F(u)} {F(uv)}   {F(gu)} {F(gv)}   {F(tx / tl)} {F(ty / tl)} {F(tz / tl)} 1\n");
        }
        var indexText = new StringBuilder();
        // 24 indices per line, each line starting with a line break and an indent.
        for (int n = 0; n < part.Indices.Length; n++) indexText.Append(n % 24 == 0 ? "\n        " : " ").Append(part.Indices[n]);
        // In this $$ raw string, holes use double braces and single braces are literal. The
        // skeleton has one bone, named after the model, and the single model is skinned to bone 0.
        return $$"""
            <?xml version="1.0" encoding="UTF-8"?>
            <Fragment>
             <Name>pack:/{{name}}</Name>
             {{Vec("BoundingSphereCenter", centre)}}
             <BoundingSphereRadius value="{{F(radius)}}" />
             <UnknownB0 value="0" />
             <UnknownB8 value="0" />
             <UnknownBC value="0" />
             <UnknownC0 value="65280" />
             <UnknownC4 value="67" />
             <UnknownCC value="0" />
             <GravityFactor value="1" />
             <BuoyancyFactor value="1" />
             <Drawable>
              <Name>skel</Name>
              <Matrix>
               1 0 0
               0 1 0
               0 0 1
               0 0 0
              </Matrix>
              {{Vec("BoundingSphereCenter", centre)}}
              <BoundingSphereRadius value="{{F(radius)}}" />
              {{Vec("BoundingBoxMin", min)}}
              {{Vec("BoundingBoxMax", max)}}
              <LodDistHigh value="9998" />
              <LodDistMed value="9998" />
              <LodDistLow value="9998" />
              <LodDistVlow value="9998" />
              <FlagsHigh value="3" />
              <FlagsMed value="0" />
              <FlagsLow value="0" />
              <FlagsVlow value="0" />
              <ShaderGroup>
               <Shaders>
                <Item>
                 <Name>vehicle_badges</Name>
                 <FileName>vehicle_badges.sps</FileName>
                 <RenderBucket value="1" />
                 <Parameters>
                  <Item name="DiffuseSampler" type="Texture">
                   <Name>{{texture}}</Name>
                  </Item>
                  <Item name="DamageSampler" type="Texture" />
                  <Item name="BumpSampler" type="Texture">
                   <Name>blank_normal</Name>
                  </Item>
                  <Item name="SpecSampler" type="Texture" />
                  <Item name="envEffTexTileUV" type="Vector" x="8" y="0" z="0" w="0" />
                  <Item name="envEffScale" type="Vector" x="1" y="0.001" z="0" w="0" />
                  <Item name="envEffThickness" type="Vector" x="25" y="0" z="0" w="0" />
                  <Item name="reflectivePower" type="Vector" x="0.45" y="0" z="0" w="0" />
                  <Item name="bumpiness" type="Vector" x="5" y="0" z="0" w="0" />
                  <Item name="specMapIntMask" type="Vector" x="1" y="0" z="0" w="0" />
                  <Item name="specularIntensityMult" type="Vector" x="1" y="0" z="0" w="0" />
                  <Item name="specularFalloffMult" type="Vector" x="50" y="0" z="0" w="0" />
                  <Item name="specularFresnel" type="Vector" x="0.75" y="0" z="0" w="0" />
                  {{paintXml}}
                  <Item name="DamagedWheelOffsets" type="Array">
                   <Value x="0" y="0" z="0" w="0" />
                   <Value x="0" y="0" z="0" w="0" />
                  </Item>
                  <Item name="DamageTextureOffset" type="Vector" x="0" y="0" z="0" w="0" />
                  <Item name="DamageMultiplier" type="Vector" x="0" y="0" z="0" w="0" />
                  <Item name="BoundRadius" type="Vector" x="0" y="0" z="0" w="0" />
                 </Parameters>
                </Item>
               </Shaders>
              </ShaderGroup>
              <Skeleton>
               <Unknown1C value="16777216" />
               <Unknown50 value="1633166198" />
               <Unknown54 value="2017485144" />
               <Unknown58 value="421020206" />
               <Bones>
                <Item>
                 <Name>{{name}}</Name>
                 <Tag value="0" />
                 <Index value="0" />
                 <ParentIndex value="-1" />
                 <SiblingIndex value="-1" />
                 <Flags>RotX, RotY, RotZ</Flags>
                 <Translation x="0" y="0" z="0" />
                 <Rotation x="0" y="0" z="0" w="1" />
                 <Scale x="1" y="1" z="1" />
                 <TransformUnk x="0" y="4" z="-3" w="0" />
                </Item>
               </Bones>
              </Skeleton>
              <DrawableModelsHigh>
               <Item>
                <RenderMask value="255" />
                <Flags value="1" />
                <HasSkin value="1" />
                <BoneIndex value="0" />
                <Unknown1 value="1" />
                <Geometries>
                 <Item>
                  <ShaderIndex value="0" />
                  {{Vec4("BoundingBoxMin", min)}}
                  {{Vec4("BoundingBoxMax", max)}}
                  <BoneIDs>0</BoneIDs>
                  <VertexBuffer>
                   <Flags value="0" />
                   <Layout type="GTAV1">
                    <Position />
                    <BlendWeights />
                    <BlendIndices />
                    <Normal />
                    <Colour0 />
                    <TexCoord0 />
                    <TexCoord1 />
                    <Tangent />
                   </Layout>
                   <Data>
            {{verts}}       </Data>
                  </VertexBuffer>
                  <IndexBuffer>
                   <Data>{{indexText}}
                   </Data>
                  </IndexBuffer>
                 </Item>
                </Geometries>
               </Item>
              </DrawableModelsHigh>
             </Drawable>
             <BoneTransforms unk="1">
              <Item>
               1 0 0 0
               0 1 0 0
               0 0 1 0
               0 0 0
              </Item>
             </BoneTransforms>
             <Lights />
            </Fragment>
            """;
    }

    /// <summary>No colour, or white, leaves the atlas as it is.</summary>
    private static Rgba32? Ink(string? colour)
    {
        // "#FF8000" and "ff8000" are accepted; a short form such as "#FFF" or a colour name
        // returns null.
        if (colour == null || !Regex.IsMatch(colour, "^#?[0-9a-fA-F]{6}$")) return null;
        int value = Convert.ToInt32(colour.TrimStart('#'), 16);
        // "#FF8000" gives R 255, G 128, B 0, with alpha always 255.
        var c = new Rgba32((byte)(value >> 16), (byte)(value >> 8), (byte)value, 255);
        return c.R == 255 && c.G == 255 && c.B == 255 ? null : c;
    }

    private static LiveryFile AddTextures(string name, byte[]? data, Rgba32? ink, string textureName)
    {
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            // With no data, a fresh empty dictionary is made, named with the file-name part of
            // name.
            var ytd = data == null
                ? new YtdFile { Name = Path.GetFileName(name), TextureDict = new TextureDictionary() }
                : YtdEngine.Open(data, name);
            // Textures already in the dictionary are kept, with null entries dropped.
            var keep = ytd.TextureDict?.Textures?.data_items?.Where(t => t != null).ToList() ?? [];
            // Put removes any texture of the same name, in any case, before adding, so saving
            // again replaces the names texture instead of adding a second one.
            void Put(Texture texture) { keep.RemoveAll(t => string.Equals(t.Name, texture.Name, StringComparison.OrdinalIgnoreCase)); keep.Add(texture); }
            var png = AtlasPng(textureName) ?? throw new InvalidOperationException("No names texture.");
            using var source = Image.Load<Rgba32>(png);
            if (ink.HasValue)
            {
                var dye = ink.Value;
                source.ProcessPixelRows(rows =>
                {
                    for (int y = 0; y < rows.Height; y++)
                    {
                        var row = rows.GetRowSpan(y);
                        for (int x = 0; x < row.Length; x++)
                        {
                            ref var p = ref row[x];
                            // The tint multiplies each channel. A channel of 200 with a dye of 128
                            // gives 200 * 128 / 255 = 100 in integer division. Alpha is unchanged,
                            // so white ink takes the dye colour and transparent areas stay
                            // transparent.
                            p = new((byte)(p.R * dye.R / 255), (byte)(p.G * dye.G / 255), (byte)(p.B * dye.B / 255), p.A);
                        }
                    }
                });
            }
            // Each side is rounded up to a multiple of 4, since + binds before &. For example,
            // 1001 gives 1004 and 1024 stays 1024, matching the 4×4 blocks of DXT5.
            int w = source.Width + 3 & ~3;
            int h = source.Height + 3 & ~3;
            // A new ImageSharp image starts fully transparent, so the padding adds no ink.
            using var canvas = new Image<Rgba32>(w, h);
            canvas.Mutate(ctx => ctx.DrawImage(source, new Point(0, 0), 1));
            // Mip levels are built only when both padded sides are powers of two.
            bool mippable = BitOperations.IsPow2(canvas.Width) && BitOperations.IsPow2(canvas.Height);
            Put(Named(TextureCodec.Encode(canvas, TextureFormat.D3DFMT_DXT5, true, mippable), textureName, TextureUsage.DIFFUSE));
            // An existing blank_normal is kept as it is.
            if (!keep.Any(t => string.Equals(t.Name, "blank_normal", StringComparison.OrdinalIgnoreCase)))
            {
                // A flat normal map for the BumpSampler the parts name.
                using var flat = new Image<Rgba32>(4, 4, new Rgba32(128, 128, 255, 255));
                Put(Named(TextureCodec.Encode(flat, TextureFormat.D3DFMT_DXT5, true, false), "blank_normal", TextureUsage.NORMAL));
            }
            // The dictionary is rebuilt from keep, which holds the original textures plus the ones
            // replaced or added above.
            ytd.TextureDict.BuildFromTextureList(keep);
            return new(name, ytd.Save());
        }
    }

    private static Texture Named(Texture texture, string name, TextureUsage usage)
    {
        // The name is registered with JenkIndex, and the hash is made from the same string, so the
        // texture can be found by either one.
        JenkIndex.Ensure(name);
        texture.Name = name;
        texture.NameHash = JenkHash.GenHash(name);
        texture.Usage = usage;
        return texture;
    }

    private static string ModXml(string model, string label, string type, string bone, IEnumerable<string> links)
    {
        var list = links.ToList();
        // With no links, an empty linkedModels element is written; otherwise there is one Item per
        // linked model.
        string linked = list.Count == 0 ? "<linkedModels />" :
            "<linkedModels>\n" + string.Concat(list.Select(n => "            <Item>" + n + "</Item>\n")) + "          </linkedModels>";
        return $"""
                    <Item>
                      <modelName>{model}</modelName>
                      <modShopLabel>{label}</modShopLabel>
                      {linked}
                      <turnOffBones />
                      <type>{type}</type>
                      <bone>{bone}</bone>
                      <collisionBone>{bone}</collisionBone>
                      <cameraPos>VMCP_DEFAULT</cameraPos>
                      <audioApply value="1.000000" />
                      <weight value="20" />
                      <turnOffExtra value="false" />
                      <disableBonnetCamera value="false" />
                      <allowBonnetSlide value="true" />
                    </Item>

            """;
    }

    private static string LinkXml(string model, string bone) => $"""
                    <Item>
                      <modelName>{model}</modelName>
                      <bone>{bone}</bone>
                      <turnOffExtra value="false" />
                    </Item>
            """;

    /// <summary>Finds the carcols kit for this model and puts the units in its visibleMods. Units from an earlier save of the same prefix are taken out first, so saving
    /// again does not stack them.</summary>
    private static (IReadOnlyList<LiveryFile> Files, string? Mod) Insert(string model, string prefix, IReadOnlyList<Written> mods, IReadOnlyList<MetaFileText>? metas, List<string> notes)
    {
        // Original text of each document before editing, so that only created or changed documents
        // are returned at the end.
        var set = new MetaSet(metas);
        var original = set.Docs.ToDictionary(d => d.Path, d => d.Text, StringComparer.OrdinalIgnoreCase);
        // Matches every model of this prefix, plain or suffixed, such as "police_unit_k9_pf";
        // "police2_unit_k9" does not match.
        var ours = new Regex($"^{Regex.Escape(prefix)}_unit_", RegexOptions.IgnoreCase);
        // Kit names listed in this model's variation entry, or none when the model has no
        // variation.
        List<string> KitNames()
        {
            var v = set.Variation(model);
            if (v == null) return [];
            return v.Value.Item.Element("kits")?.Elements("Item").Select(i => i.Value.Trim()).ToList() ?? [];
        }
        (MetaDoc Doc, XElement Kit) Find() => set.KitItems().FirstOrDefault(k => KitNames().Any(n => MetaSet.Same(n, Xml.Text(k.Item, "kitName"))));
        var kit = Find();
        if (kit.Kit == null)
        {
            // Fallback when no listed kit is found: a kit is taken only if it is the only one and
            // no variation names it.
            var all = set.KitItems().ToList();
            var referenced = set.VariationItems().SelectMany(v => v.Item.Element("kits")?.Elements("Item").Select(i => i.Value.Trim()) ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A single kit that no variation uses is taken as this model's.
            if (all.Count == 1 && !referenced.Contains(Xml.Text(all[0].Item, "kitName"))) kit = all[0];
        }
        if (kit.Kit == null)
        {
            // A new kit is made only when the model appears in the variations or the vehicles
            // meta, using the id that MetaDoctor.SuggestKitId suggests.
            if (set.Variation(model) is not null || set.Vehicle(model) is not null)
            {
                // Checked before the edit, so the note can tell whether a carcols file already
                // existed.
                bool carcols = set.Of(MetaKind.Carcols).Any();
                MetaEditor.Apply(set, [new MetaOp { Op = "kit", Model = model, Id = MetaDoctor.SuggestKitId(set, model) }]);
                kit = Find();
                if (kit.Kit != null)
                    notes.Add(carcols
                        ? $"Made kit {Xml.Text(kit.Kit, "kitName")} for {model} and linked it in carvariations.meta."
                        : $"Made carcols.meta with kit {Xml.Text(kit.Kit, "kitName")}, linked it in carvariations.meta and loaded it from fxmanifest.lua.");
            }
        }
        // Without a kit, no meta is changed and mod is null; Apply then still returns the
        // standalone tuning-list text.
        if (kit.Kit == null)
        {
            notes.Add("Open the whole resource folder (with vehicles.meta or carvariations.meta) so the parts go into the kit. For now the tuning list is saved as unit_visibleMods.xml.");
            return ([], null);
        }
        var (doc, element) = kit;
        var visible = element.Element("visibleMods");
        // When missing, visibleMods is created and placed using kitType, id or kitName, whichever
        // is found first, as the anchor.
        if (visible == null) { visible = new XElement("visibleMods"); Xml.Insert(element, visible, (element.Element("kitType") ?? element.Element("id") ?? element.Element("kitName"))); }
        // Collected into a list before removal, so removing does not disturb the sequence being
        // walked, and the count feeds the note below.
        var old = visible.Elements("Item").Where(i => ours.IsMatch(Xml.Text(i, "modelName"))).ToList();
        foreach (var v in old) Xml.Remove(v);
        // Trim and the two replaces shift the template's indentation left before parsing.
        foreach (var m in mods) Xml.Insert(visible, Xml.Parse(ModXml(m.Model, m.Label, m.Type, m.Bone, m.Links.Select(l => l.Model)).Trim().Replace("\n          ", "\n  ").Replace("\n        </Item>", "\n</Item>")));
        var link = element.Element("linkMods");
        if (link == null) { link = new XElement("linkMods"); Xml.Insert(element, link, visible); }
        // Earlier links of this prefix are removed from linkMods in the same way before the new
        // links are added.
        foreach (var v in link.Elements("Item").Where(i => ours.IsMatch(Xml.Text(i, "modelName"))).ToList()) Xml.Remove(v);
        foreach (var (n, b) in mods.SelectMany(m => m.Links))
            Xml.Insert(link, Xml.Parse(LinkXml(n, b).Trim().Replace("\n          ", "\n  ").Replace("\n        </Item>", "\n</Item>")));
        // Called once, after all edits to the kit element and before the texts are compared with
        // the originals.
        doc.Commit();
        if (old.Count > 0) notes.Add($"Replaced {old.Count} earlier {prefix} unit parts in the kit.");
        string? mod = Xml.Text(element, "kitName");
        // Returns only documents that are new or whose text changed, along with the kit's name.
        return (set.Docs.Where(d => !original.TryGetValue(d.Path, out var t) || t != d.Text).Select(d => new LiveryFile(d.Path, Encoding.UTF8.GetBytes(d.Text))).ToList(), mod);
    }

    /// <summary>One unit as written: its first model and bone, and the pieces linked to it with their bones.</summary>
    private sealed record Written(string Glyph, string Label, string Type, string Model, string Bone, IReadOnlyList<(string Model, string Bone)> Links);
}
