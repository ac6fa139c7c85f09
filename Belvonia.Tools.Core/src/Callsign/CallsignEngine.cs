/*
 * Turns callsign glyph parts into game files. Read pulls the merged display-band geometry and a
 * diffuse texture name out of existing part models. Apply takes such parts, one per slot and
 * glyph, and writes three things: a fragment model for each part, the glyph atlases into the car's
 * texture dictionary, and visibleMods entries into the car's kit. The two atlases are embedded
 * PNGs, loaded once on first use, with each glyph's box found by scanning pixel alpha. Every step
 * that touches CodeWalker file state runs under LiveryEngine.Gate with the static
 * RpfManager.IsGen9 cleared first. Insert edits the meta files in memory and hands back only those
 * whose text changed.
 */
using System.Globalization;
using System.Xml.Linq;
using CodeWalker.GameFiles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Meta;
using SharpDX;

namespace Belvonia.Tools.Core.Callsign;

/// <summary>Makes callsign parts for a vehicle: glyph models cut from two atlases, their textures and their kit entries.</summary>
public static class CallsignEngine
{
    /// <summary>Every part a callsign can use: slot (l, m, r), glyph, shop label and mod type.</summary>
    public static readonly IReadOnlyList<(string Slot, string Glyph, string Label, string Type)> Mods = Build();

    /// <summary>
    /// Builds 38 entries in a fixed order that Apply keeps when it writes kit items. First come
    /// seven letters and u in the m slot, then digits 9 down to 0 for r, m and l in turn. The m
    /// slot holds both letters and digits, which never collide because every glyph is one
    /// character. In the l slot, 9, 8 and 7 take TUNUM_R_1 and 6 down to 0 take TUNUM_M_1.
    /// </summary>
    private static List<(string, string, string, string)> Build()
    {
        var mods = new List<(string, string, string, string)>();
        // Together with u these are the eight letters of the units atlas labels, so every letter
        // mod has a glyph to cut.
        var letters = "acmfpst";
        for (var i = 0; i < letters.Length; i++)
        {
            mods.Add(("m", letters[i].ToString(), "TUNUM_R_1", "VMT_ICE"));
        }
        // u is the only letter with its own shop label.
        mods.Add(("m", "u", "TUNUM_R_7", "VMT_ICE"));
        for (var n = 9; n >= 0; n--)
        {
            mods.Add(("r", n.ToString(), "TUNUM_R_1", "VMT_PLAQUE"));
        }
        for (var n = 9; n >= 0; n--)
        {
            mods.Add(("m", n.ToString(), "TUNUM_M_1", "VMT_ICE"));
        }
        for (var n = 9; n >= 0; n--)
        {
            mods.Add(("l", n.ToString(), n >= 7 ? "TUNUM_R_1" : "TUNUM_M_1", "VMT_CHASSIS2"));
        }
        return mods;
    }

    /// <summary>
    /// Each name picks an embedded PNG, and the labels go to the measured boxes in scan order: top
    /// band first, left to right within a band. So numbers expects ten glyphs, with 0 last.
    /// </summary>
    private static readonly (string Name, string Labels)[] AtlasNames = [("numbers", "1234567890"), ("units", "pcutasmf")];
    /// <summary>
    /// Both atlases load on the first access to Atlases or AtlasPng, so a missing resource or a
    /// wrong glyph count shows up as an exception there.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<(CallsignAtlas, byte[])>> Loaded = new(LoadAtlases);

    /// <summary>The two atlases the glyphs are cut from.</summary>
    public static IReadOnlyList<CallsignAtlas> Atlases => Loaded.Value.Select(a => a.Item1).ToList();
    /// <summary>
    /// Matches the name case-insensitively and returns the embedded PNG bytes. An unknown name
    /// falls to the default tuple, whose byte array is null.
    /// </summary>
    public static byte[]? AtlasPng(string name) => Loaded.Value.FirstOrDefault(a => string.Equals(a.Item1.Name, name, StringComparison.OrdinalIgnoreCase)).Item2;

    /// <summary>prefix and slot and glyph; &quot;_rsign_1&quot;, &quot;_rsign_u&quot;.</summary>
    public static string ModelName(string prefix, string slot, string glyph) => $"{prefix}_{slot}sign_{glyph}".ToLowerInvariant();

    /// <summary>prefix_&lt;side&gt;sign_&lt;glyph&gt;: that is what a part is called inside, whatever the file.</summary>
    public static readonly System.Text.RegularExpressions.Regex PartName =
        new(@"^(.+)_([lmr])sign_([a-z0-9])$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Hash of the sampler parameter name, used by Read to pick which shader texture names a part's
    /// atlas.
    /// </summary>
    private static readonly uint DiffuseSampler = JenkHash.GenHash("diffusesampler");

    /// <summary>Callsign shaders multiply: white is the paint itself.</summary>
    public static readonly IReadOnlySet<int> PaintLayers = new HashSet<int> { 1, 2, 3, 4, 6, 7 };

    /// <summary>
    /// Reads existing callsign parts: the display-band geometry of each file, merged,
    /// with the atlas its diffuse sampler names. Files that are not parts are skipped.
    /// </summary>
    public static IReadOnlyList<CallsignPart> Read(IEnumerable<(string Name, byte[] Data)> files)
    {
        var parts = new List<CallsignPart>();
        // The gate is held for the whole read because IsGen9 is a shared static flag that Apply
        // and AddTextures also set before using CodeWalker.
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            foreach (var (name, data) in files)
            {
                // Only names that fit PartName are read; for example, pd_rsign_1.yft gives slot r
                // and glyph 1. Anything else is skipped silently.
                var match = PartName.Match(Path.GetFileNameWithoutExtension(name));
                if (!match.Success)
                {
                    continue;
                }
                try
                {
                    // Every display-band slot of a file is appended into these flat lists, so the
                    // file becomes one mesh.
                    var analysis = LiveryEngine.Analyze(LiveryEngine.Load(data, name));
                    var positions = new List<float>();
                    var normals = new List<float>();
                    var uvs = new List<float>();
                    var indices = new List<int>();
                    string? atlas = null;
                    foreach (var slot in analysis.Slots)
                    {
                        // Slots outside the band the analysis marks for display add nothing to the
                        // part.
                        if (slot.Band != analysis.DisplayBand)
                        {
                            continue;
                        }
                        var geom = LiveryEngine.Read(slot);
                        if (geom == null)
                        {
                            continue;
                        }
                        // UVs come from the slot's raw vertex data, read at the same vertex number
                        // v as the position and normal.
                        var vd = LiveryEngine.VertexDataOf(slot.Geometry);
                        // The slot's vertex offset is taken before its vertices are added. If the
                        // first slot had 4 vertices, index 0 of the second slot becomes 4.
                        var first = positions.Count / 3;
                        for (var v = 0; v < geom.Positions.Length; v++)
                        {
                            var p = geom.Positions[v];
                            var n = geom.Normals[v];
                            positions.AddRange([p.X, p.Y, p.Z]);
                            normals.AddRange([n.X, n.Y, n.Z]);
                            var (x, y) = Uv(vd, v);
                            uvs.AddRange([x, y]);
                        }
                        indices.AddRange(geom.Indices.Select(i => first + i));
                        if (slot.Geometry.Shader != null)
                        {
                            // ??= keeps the texture named by the first slot with a shader, so a
                            // part with several slots reports one atlas.
                            atlas ??= LiveryEngine.TextureName(slot.Geometry.Shader, DiffuseSampler);
                        }
                    }
                    // Fewer than three indices cannot form a triangle, so such a file yields no
                    // part.
                    if (indices.Count < 3)
                    {
                        continue;
                    }
                    // Slot and glyph come from the file name and are lowercased. When no slot
                    // named a diffuse texture, the atlas is stored as empty text.
                    parts.Add(new CallsignPart(match.Groups[2].Value.ToLowerInvariant(), match.Groups[3].Value.ToLowerInvariant(),
                        atlas ?? "", positions.ToArray(), normals.ToArray(), uvs.ToArray(), indices.ToArray()));
                }
                catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or IndexOutOfRangeException or NullReferenceException)
                {
                    // A part that will not read is skipped; let the rest through.
                }
            }
        }
        return parts;
    }

    /// <summary>
    /// Returns the first two components of TexCoord0 whatever type they are stored in. Half pairs
    /// and half quads are widened to float, float quads are cut to x and y, and any other type is
    /// read as a float pair. A layout without TexCoord0 gives (0, 0) for every vertex.
    /// </summary>
    private static (float, float) Uv(VertexData vd, int v) => !LiveryEngine.Has(vd.Info, VertexSemantics.TexCoord0) ? (0, 0) : vd.Info.GetComponentType((int)VertexSemantics.TexCoord0) switch
    {
        VertexComponentType.Half2 => (vd.GetHalf2(v, (int)VertexSemantics.TexCoord0) is var h ? ((float)h.X, (float)h.Y) : default),
        VertexComponentType.Half4 => (vd.GetHalf4(v, (int)VertexSemantics.TexCoord0) is var q ? ((float)q.X, (float)q.Y) : default),
        VertexComponentType.Float4 => (vd.GetVector4(v, (int)VertexSemantics.TexCoord0) is var f ? (f.X, f.Y) : default),
        _ => (vd.GetVector2(v, (int)VertexSemantics.TexCoord0) is var t ? (t.X, t.Y) : default),
    };

    /// <summary>
    /// Loads both embedded atlases and measures each glyph&apos;s box from the pixels
    /// instead of trusting fixed coordinates; the count must match the labels.
    /// </summary>
    private static IReadOnlyList<(CallsignAtlas, byte[])> LoadAtlases()
    {
        var atlases = new List<(CallsignAtlas, byte[])>();
        foreach (var (name, labels) in AtlasNames)
        {
            // The resource name is built from the namespace and the atlas name. A missing resource
            // fails the load with InvalidOperationException.
            using var stream = typeof(CallsignEngine).Assembly.GetManifestResourceStream($"Belvonia.Tools.Core.Callsign.{name}.png")
                ?? throw new InvalidOperationException($"The {name} atlas is missing from the build.");
            // The stream is copied into memory so the same bytes are both decoded here and kept as
            // the PNG that AtlasPng returns.
            using var raw = new MemoryStream();
            stream.CopyTo(raw);
            using var image = Image.Load<Rgba32>(raw.ToArray());
            // If the count differs from the labels, labels would land on the wrong glyphs, so the
            // load fails instead.
            var boxes = Blobs(image);
            if (boxes.Count != labels.Length)
            {
                throw new InvalidDataException($"The {name} atlas has {boxes.Count} glyphs, expected {labels.Length}.");
            }
            // The labels and the boxes are paired by index.
            atlases.Add((new CallsignAtlas(name, image.Width, image.Height,
                boxes.Select((b, i) => new CallsignGlyphBox(labels[i].ToString(), b)).ToList()), raw.ToArray()));
        }
        return atlases;
    }

    /// <summary>
    /// Finds glyph boxes in two passes over an alpha mask. Runs first splits the rows into bands
    /// that hold ink, then splits each band's columns into glyphs. Boxes are [left, top, right,
    /// bottom], with right and bottom exclusive.
    /// </summary>
    private static List<int[]> Blobs(Image<Rgba32> image)
    {
        var ink = new bool[image.Width * image.Height];
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (var x = 0; x < image.Width; x++)
                {
                    // Anything more than faintly opaque is ink.
                    ink[y * image.Width + x] = row[x].A > 40;
                }
            }
        });
        // Bands of rows first, then the glyphs across each band.
        var boxes = new List<int[]>();
        // A band is a span of rows with any ink; gaps of fewer than four blank rows stay inside
        // one band.
        foreach (var (top, bottom) in Runs(image.Height, y => Enumerable.Range(0, image.Width).Any(x => ink[y * image.Width + x])))
        {
            // A column counts when it has ink anywhere in the band's rows, so two glyphs with
            // fewer than four blank columns between them merge into one box.
            foreach (var (left, right) in Runs(image.Width, x => Enumerable.Range(top, bottom - top).Any(y => ink[y * image.Width + x])))
            {
                // The measured box covers the whole band, so trim each glyph's own rows.
                var y0 = Enumerable.Range(top, bottom - top).First(y => Enumerable.Range(left, right - left).Any(x => ink[y * image.Width + x]));
                // y1 is the last inked row plus one, which keeps the bottom exclusive. A glyph
                // inked on rows 12 to 30 gets y0 = 12 and y1 = 31.
                var y1 = Enumerable.Range(top, bottom - top).Last(y => Enumerable.Range(left, right - left).Any(x => ink[y * image.Width + x])) + 1;
                boxes.Add([left, y0, right, y1]);
            }
        }
        return boxes;
    }

    /// <summary>
    /// Spans where <paramref name="has"/> holds; fewer than four blank steps do not end a span.
    /// </summary>
    private static List<(int From, int To)> Runs(int length, Func<int, bool> has)
    {
        var runs = new List<(int, int)>();
        var start = -1;
        var blank = 0;
        // i runs one past the end so that a span still open at the last index is closed there.
        for (var i = 0; i <= length; i++)
        {
            if (i < length && has(i))
            {
                if (start < 0)
                {
                    start = i;
                }
                blank = 0;
                continue;
            }
            // blank only counts while a span is open. The span ends after four blank steps in a
            // row, or at the end.
            if (start >= 0 && (++blank >= 4 || i == length))
            {
                // The end is exclusive and leaves out the trailing blanks. Ink at 2, 3 and 4
                // followed by blanks at 5 to 8 closes at i = 8 with blank = 4, giving (2, 5). Ink
                // at the last index closes at i = length with blank = 1, giving To = length.
                runs.Add((start, i - blank + 1));
                start = -1;
                blank = 0;
            }
        }
        return runs;
    }

    /// <summary>
    /// Makes the callsign output from the chosen parts: one .yft per part, the atlases in the car's
    /// texture dictionary when one is given, the kit entries, the visibleMods list as text, and
    /// notes for the user.
    /// </summary>
    public static CallsignResult Apply(CallsignInput input)
    {
        // Trims, lowercases and strips anything outside a-z, 0-9 and underscore; for example, '
        // PD-12 ' becomes pd12. At least one character must remain.
        var prefix = System.Text.RegularExpressions.Regex.Replace(input.Prefix.Trim().ToLowerInvariant(), "[^a-z0-9_]", "");
        if (prefix.Length == 0)
        {
            throw new InvalidOperationException("Type a name for the parts.");
        }
        // One part per slot and glyph; parts that are no known mod are dropped.
        var known = Mods.Select(m => (m.Slot, m.Glyph)).ToHashSet();
        // For a repeated slot and glyph the first part wins. A pair that is not in Mods, such as
        // slot l with a letter, is dropped.
        var parts = input.Parts.Where(p => known.Contains((p.Slot, p.Glyph))).GroupBy(p => (p.Slot, p.Glyph)).Select(g => g.First()).ToList();
        if (parts.Count == 0)
        {
            throw new InvalidOperationException("Place the plate on the roof first.");
        }
        var notes = new List<string>();
        var drawables = new List<LiveryFile>();
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            foreach (var part in parts)
            {
                var name = ModelName(prefix, part.Slot, part.Glyph);
                // PartXml throws InvalidDataException on broken geometry, which ends the whole
                // Apply before any texture or kit work.
                var yft = XmlYft.GetYft(PartXml(name, part, input.Paint), "");
                drawables.Add(new LiveryFile(name + ".yft", yft.Save()));
            }
        }
        // A paint layer tints in the shader; only a plain colour dyes the atlas.
        var ink = PaintLayers.Contains(input.Paint) ? null : Ink(input.Colour);
        // Textures go in only when the car's .ytd was given. Each atlas named by any part is added
        // once, compared case-insensitively.
        var textures = input.Ytd == null ? null : AddTextures(input.Ytd.Value.Name, input.Ytd.Value.Data,
            parts.Select(p => p.Atlas).Distinct(StringComparer.OrdinalIgnoreCase), ink);
        if (textures == null)
        {
            notes.Add($"Add {input.Model}.ytd so the numbers and units textures go into it; the parts read them from the car.");
        }

        // Only the parts actually made are switched on.
        var made = parts.Select(p => (p.Slot, p.Glyph)).ToHashSet();
        // Kit items follow the order of Mods, not the order of the input, and only pairs that got
        // a model are listed.
        var mods = Mods.Where(m => made.Contains((m.Slot, m.Glyph))).ToList();
        var modded = string.Concat(mods.Select(m => ModXml(ModelName(prefix, m.Slot, m.Glyph), m.Label, m.Type)));
        // When no kit can be found or made, Insert returns no files and a null kit name, and the
        // visibleMods text is the only copy of the list.
        var (meta, kit) = Insert(input.Model, prefix, mods, input.Metas, notes);
        return new CallsignResult(drawables, textures, meta,
            "<visibleMods>\n" + modded + "</visibleMods>\n", kit, notes);
    }

    /// <summary>
    /// Writes up to seven decimals with no trailing zeros, whatever the locale; 0.5f becomes 0.5
    /// and 1f becomes 1.
    /// </summary>
    private static string F(float v) => v.ToString("0.#######", CultureInfo.InvariantCulture);

    /// <summary>
    /// A part as fragment XML: one bone, the vehicle_badges shader on the part&apos;s atlas,
    /// and a sphere and box around its geometry.
    /// </summary>
    private static string PartXml(string name, CallsignPart part, int paint)
    {
        // With a paint layer, x is 2 and y and z carry the layer number, so paint 3 gives 2, 3, 3.
        // Otherwise a fixed 0.8 grey is written.
        var colour = PaintLayers.Contains(paint) ? $"x=\"2\" y=\"{paint}\" z=\"{paint}\"" : "x=\"0.8\" y=\"0.8\" z=\"0.8\"";
        var n = part.Positions.Length / 3;
        // The geometry must be consistent before any XML is built: at least three vertices, three
        // normal floats and two UV floats per vertex, at least three indices, and every index
        // inside the vertex range.
        if (n < 3 || part.Normals.Length != n * 3 || part.Uvs.Length != n * 2
            || part.Indices.Length < 3 || part.Indices.Any(i => i < 0 || i >= n))
        {
            throw new InvalidDataException($"{name} has broken geometry.");
        }
        var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
        var max = new[] { float.MinValue, float.MinValue, float.MinValue };
        for (var i = 0; i < n; i++)
        {
            for (var axis = 0; axis < 3; axis++)
            {
                min[axis] = MathF.Min(min[axis], part.Positions[i * 3 + axis]);
                max[axis] = MathF.Max(max[axis], part.Positions[i * 3 + axis]);
            }
        }
        var centre = Enumerable.Range(0, 3).Select(k => (min[k] + max[k]) / 2).ToArray();
        // The sphere is centred on the box, and its radius is half the box diagonal. A box from
        // (0,0,0) to (2,2,1) has a diagonal of 3, so the radius is 1.5.
        var radius = MathF.Sqrt(Enumerable.Range(0, 3).Sum(k => (max[k] - min[k]) * (max[k] - min[k]))) / 2;
        string Vec(string tag, float[] c) => $"<{tag} x=\"{F(c[0])}\" y=\"{F(c[1])}\" z=\"{F(c[2])}\" />";
        string Vec4(string tag, float[] c) => $"<{tag} x=\"{F(c[0])}\" y=\"{F(c[1])}\" z=\"{F(c[2])}\" w=\"{F(c[0])}\" />";

        // The second UV set spans 0..1 over the part's own UV range.
        float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
        for (var i = 0; i < n; i++)
        {
            minU = MathF.Min(minU, part.Uvs[i * 2]); maxU = MathF.Max(maxU, part.Uvs[i * 2]);
            minV = MathF.Min(minV, part.Uvs[i * 2 + 1]); maxV = MathF.Max(maxV, part.Uvs[i * 2 + 1]);
        }
        var vertices = new System.Text.StringBuilder();
        for (var i = 0; i < n; i++)
        {
            var px = part.Positions[i * 3]; var py = part.Positions[i * 3 + 1]; var pz = part.Positions[i * 3 + 2];
            var nx = part.Normals[i * 3]; var ny = part.Normals[i * 3 + 1]; var nz = part.Normals[i * 3 + 2];
            var len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // A zero-length normal becomes (0, 0, 1), so the division below never divides by zero.
            if (len < 1e-6f) { nx = 0; ny = 0; nz = 1; len = 1; }
            nx /= len; ny /= len; nz /= len;
            // The x axis made perpendicular to the normal; the y axis where they coincide.
            var tx = 1 - nx * nx;
            var ty = -nx * ny; var tz = -nx * nz;
            var tlen = MathF.Sqrt(tx * tx + ty * ty + tz * tz);
            // The normal (0, 0, 1) gives the tangent (1, 0, 0). The normal (1, 0, 0) gives tx = ty
            // = tz = 0, so the fallback applies.
            if (tlen < 1e-6f) { tx = 0; ty = 1; tz = 0; tlen = 1; }
            var u = part.Uvs[i * 2]; var v = part.Uvs[i * 2 + 1];
            // With U from 0.25 to 0.75, u = 0.5 gives uu = 0.5. If every vertex has the same U,
            // the second set is 0 there.
            var uu = maxU > minU ? (u - minU) / (maxU - minU) : 0f;
            var vv = maxV > minV ? (v - minV) / (maxV - minV) : 0f;
            // Columns follow the Layout order below, ending with the tangent and w = 1. Blend
            // weights, blend indices and colour are the same for every vertex.
            vertices.Append($"        {F(px)} {F(py)} {F(pz)}   0 0 255 0   0 0 0 0   {F(nx)} {F(ny)} {F(nz)}   255 100 250 255   " +
                $"{F(u)} {F(v)}   {F(uu)} {F(vv)}   {F(tx / tlen)} {F(ty / tlen)} {F(tz / tlen)} 1\n");
        }
        var indexText = new System.Text.StringBuilder();
        for (var i = 0; i < part.Indices.Length; i++)
        {
            // Indices are written 24 to a line, and each line starts on a new line indented eight
            // spaces.
            indexText.Append(i % 24 == 0 ? "\n        " : " ").Append(part.Indices[i]);
        }
        // One drawable with a single root bone named after the part, and one skinned high-detail
        // model bound to bone 0. DiffuseSampler takes the part's atlas and BumpSampler takes
        // blank_normal, the two names AddTextures puts into the car's dictionary.
        return $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <Fragment>
             <Name>pack:/{name}</Name>
             {Vec("BoundingSphereCenter", centre)}
             <BoundingSphereRadius value="{F(radius)}" />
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
              {Vec("BoundingSphereCenter", centre)}
              <BoundingSphereRadius value="{F(radius)}" />
              {Vec("BoundingBoxMin", min)}
              {Vec("BoundingBoxMax", max)}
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
                   <Name>{part.Atlas}</Name>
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
                  <Item name="matDiffuseColor" type="Vector" {colour} w="0" />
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
                 <Name>{name}</Name>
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
                  {Vec4("BoundingBoxMin", min)}
                  {Vec4("BoundingBoxMax", max)}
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
            {vertices}       </Data>
                  </VertexBuffer>
                  <IndexBuffer>
                   <Data>{indexText}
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
              </Item>
             </BoneTransforms>
             <Lights />
            </Fragment>
            """;
    }

    /// <summary>A hex colour to multiply the atlas with; white would change nothing, so it gives none.</summary>
    private static Rgba32? Ink(string? colour)
    {
        // Only six hex digits, with or without a leading #, are accepted. Null, the short form
        // #fff and any other text give no dye.
        if (colour == null || !System.Text.RegularExpressions.Regex.IsMatch(colour, "^#?[0-9a-fA-F]{6}$"))
        {
            return null;
        }
        // #FF8000 parses to 0xFF8000, and the shifts give R 255, G 128, B 0.
        var v = Convert.ToInt32(colour.TrimStart('#'), 16);
        var ink = new Rgba32((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return ink.R == 255 && ink.G == 255 && ink.B == 255 ? null : ink;   // White is no dye at all.
    }

    /// <summary>
    /// Puts the atlases, dyed if asked, into the car&apos;s texture dictionary, and a flat
    /// blank_normal when it has none.
    /// </summary>
    private static LiveryFile? AddTextures(string name, byte[] data, IEnumerable<string> atlases, Rgba32? ink)
    {
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            var file = YtdEngine.Open(data, name);
            // keep holds the dictionary's existing non-null textures, or is empty when there are
            // none, and the dictionary is rebuilt from it.
            var keep = file.TextureDict?.Textures?.data_items?.Where(t => t != null).ToList() ?? [];
            foreach (var atlas in atlases)
            {
                // An atlas name that matches neither embedded atlas throws here.
                using var image = Image.Load<Rgba32>(AtlasPng(atlas) ?? throw new InvalidOperationException($"No {atlas} texture."));
                if (ink.HasValue)
                {
                    var dye = ink.Value;
                    // Integer multiply per channel, with alpha kept: a red of 200 under a dye red
                    // of 128 becomes 200 * 128 / 255 = 100.
                    image.ProcessPixelRows(rows =>
                    {
                        for (var y = 0; y < rows.Height; y++)
                        {
                            var row = rows.GetRowSpan(y);
                            for (var x = 0; x < row.Length; x++)
                            {
                                ref var p = ref row[x];
                                // Multiply: white takes the dye, black stays black.
                                p = new Rgba32((byte)(p.R * dye.R / 255), (byte)(p.G * dye.G / 255), (byte)(p.B * dye.B / 255), p.A);
                            }
                        }
                    });
                }
                // A 512 by 256 atlas gets mips and a 500 by 256 one does not. Atlases are stored
                // as DXT5 diffuse textures under their lowercased name.
                var pow2 = int.IsPow2(image.Width) && int.IsPow2(image.Height);
                // Mips only when both sides are powers of two.
                Put(Named(TextureCodec.Encode(image, TextureFormat.D3DFMT_DXT5, highQuality: true, mipmaps: pow2), atlas.ToLowerInvariant(), TextureUsage.DIFFUSE));
            }
            // A blank_normal already in the dictionary is kept as it was; only a missing one is
            // made.
            if (!keep.Any(t => string.Equals(t.Name, "blank_normal", StringComparison.OrdinalIgnoreCase)))
            {
                // A 4 by 4 image of one colour, (128, 128, 255), which is the flat normal the
                // summary describes.
                using var normal = new Image<Rgba32>(4, 4, new Rgba32(128, 128, 255));
                Put(Named(TextureCodec.Encode(normal, TextureFormat.D3DFMT_DXT5, highQuality: true, mipmaps: false), "blank_normal", TextureUsage.NORMAL));
            }
            // Rebuilding from keep puts every kept, replaced and added texture into the saved file
            // under the original file name.
            file.TextureDict.BuildFromTextureList(keep);
            return new LiveryFile(name, file.Save());

            // Same name replaces: a second copy in one dictionary is not wanted.
            void Put(Texture texture)
            {
                // Names are compared case-insensitively, so an existing NUMBERS texture is
                // replaced by numbers rather than kept beside it.
                keep.RemoveAll(t => string.Equals(t.Name, texture.Name, StringComparison.OrdinalIgnoreCase));
                keep.Add(texture);
            }
        }
    }

    private static Texture Named(Texture texture, string name, TextureUsage usage)
    {
        // Registers the name in JenkIndex, sets the name, its hash and the usage, and returns the
        // same texture object.
        JenkIndex.Ensure(name);
        texture.Name = name;
        texture.NameHash = JenkHash.GenHash(name);
        texture.Usage = usage;
        return texture;
    }

    /// <summary>One visibleMods item for a part, as a kit lists it.</summary>
    private static string ModXml(string model, string label, string type) => $"""
        <Item>
          <modelName>{model}</modelName>
          <modShopLabel>{label}</modShopLabel>
          <linkedModels />
          <turnOffBones />
          <type>{type}</type>
          <bone>chassis</bone>
          <collisionBone>chassis</collisionBone>
          <cameraPos>VMCP_DEFAULT</cameraPos>
          <audioApply value="1.000000" />
          <weight value="20" />
          <turnOffExtra value="false" />
          <disableBonnetCamera value="false" />
          <allowBonnetSlide value="true" />
        </Item>

""";

    /// <summary>
    /// Puts the parts into the car&apos;s kit, making the kit when there is none; returns the
    /// changed files and the kit&apos;s name.
    /// </summary>
    private static (IReadOnlyList<LiveryFile>, string?) Insert(string model, string prefix, IReadOnlyList<(string Slot, string Glyph, string Label, string Type)> mods, IReadOnlyList<MetaFileText> metas, List<string> notes)
    {
        // original keeps each path's starting text so that only changed documents are returned.
        var set = new MetaSet(metas);
        var original = set.Docs.ToDictionary(d => d.Path, d => d.Text, StringComparer.OrdinalIgnoreCase);
        // The kits the car's variation names, read afresh each time: making a kit adds one.
        List<string> KitNames() => set.Variation(model)?.Item2.Element("kits")?.Elements("Item").Select(i => i.Value.Trim()).ToList() ?? [];
        (MetaDoc, XElement?) Find()
        {
            var names = KitNames();
            // Takes the first kit item in the set whose kitName matches, by MetaSet.Same, a kit
            // the variation lists. If none matches, the result is a default pair whose element is
            // null.
            return set.KitItems().FirstOrDefault(k => names.Any(n => MetaSet.Same(n, Xml.Text(k.Item2, "kitName"))));
        }

        var kit = Find();
        // A single kit that no variation claims yet is taken as this car's.
        if (kit.Item2 is null)
        {
            // These are the kit names listed by any variation, compared case-insensitively.
            var used = set.VariationItems().SelectMany(v => (v.Item2.Element("kits")?.Elements("Item").Select(i => i.Value.Trim())) ?? [])
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var shared = set.KitItems().ToList();
            // Taken only when the set has exactly one kit and no variation lists it. With two
            // unclaimed kits nothing is guessed.
            if (shared.Count == 1 && !used.Contains(Xml.Text(shared[0].Item2, "kitName")))
            {
                kit = shared[0];
            }
        }
        // Otherwise make a kit for the car, with the id the doctor suggests.
        if (kit.Item2 is null)
        {
            // A kit is made only when the car has a variation entry, or failing that a vehicle
            // entry.
            var link = set.Variation(model) ?? set.Vehicle(model);
            if (link != null)
            {
                // had only chooses the wording of the note: whether a carcols file existed before
                // the edit.
                var had = set.Of(MetaKind.Carcols).Any();
                MetaEditor.Apply(set,
                [
                    new MetaOp { Op = "kit", Model = model, Id = MetaDoctor.SuggestKitId(set, model) },
                ]);
                // The new kit is looked up again through the variation, which the kit op links it
                // in.
                kit = Find();
                if (kit.Item2 != null)
                {
                    notes.Add(had
                        ? $"Made kit {Xml.Text(kit.Item2, "kitName")} for {model} and linked it in carvariations.meta."
                        : $"Made carcols.meta with kit {Xml.Text(kit.Item2, "kitName")}, linked it in carvariations.meta and loaded it from fxmanifest.lua.");
                }
            }
        }
        if (kit.Item2 == null)
        {
            notes.Add("Open the whole resource folder (with vehicles.meta or carvariations.meta) so the parts go into the kit. " +
                "For now the tuning list is saved as callsign_visibleMods.xml.");
            // Without a kit, no meta file is changed.
            return ([], null);
        }
        var container = kit.Item2.Element("visibleMods");
        if (container == null)
        {
            container = new XElement("visibleMods");
            // A new visibleMods is placed by Xml.Insert relative to the first of kitType, id or
            // kitName that the kit has.
            var marker = kit.Item2.Element("kitType") ?? kit.Item2.Element("id") ?? kit.Item2.Element("kitName");
            Xml.Insert(kit.Item2, container, marker);
        }
        // Matches earlier parts with this prefix in any slot. For example, pd matches pd_rsign_1
        // and PD_lsign_9 but not pd2_rsign_1. The glyph after sign_ is not checked.
        var pattern = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(prefix) + @"_[lmr]sign_",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The matches are collected into a list first, so they can be removed in the loop and
        // counted for the note.
        var old = container.Elements("Item").Where(i => pattern.IsMatch(Xml.Text(i, "modelName"))).ToList();
        foreach (var item in old)
        {
            Xml.Remove(item);
        }
        foreach (var mod in mods)
        {
            // Each item is parsed from the same template Apply uses for the visibleMods text, so
            // the kit and that text list the same entries.
            Xml.Insert(container, Xml.Parse(ModXml(ModelName(prefix, mod.Slot, mod.Glyph), mod.Label, mod.Type).Trim()
                // Drop ModXml's own indentation: children two spaces in, the closing tag at the start.
                .Replace("\n          ", "\n  ").Replace("\n        </Item>", "\n</Item>")));
        }
        kit.Item1.Commit();
        if (old.Count > 0)
        {
            notes.Add($"Replaced {old.Count} earlier {prefix} callsign parts in the kit.");
        }
        var kitName = Xml.Text(kit.Item2, "kitName");
        // A document counts as changed when its text differs from the start. A path absent at the
        // start compares against null, so a document added during the edit, such as a new
        // carcols.meta, is returned.
        return (set.Docs.Where(d => original.GetValueOrDefault(d.Path) != d.Text)
            .Select(d => new LiveryFile(d.Path, System.Text.Encoding.UTF8.GetBytes(d.Text))).ToList(), kitName);
    }
}
