/*
 * Adds placed parts to vehicle fragment files and packs their textures into one texture
 * dictionary. Build first collects each (part, material) pair actually in use, then BuildYtd
 * encodes the textures that are neither already in the host dictionary nor shipped by the game.
 * Inject then adds or moves one bone per placement on each car file. It then works on the file's
 * XML form, appending shaders, one model per placement and one geometry per material chunk, and
 * rebuilds the binary. Both steps hold LiveryEngine.Gate, because they set the static
 * RpfManager.IsGen9 flag that the CodeWalker loaders and savers share.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using BCnEncoder.Encoder;
using BCnEncoder.ImageSharp;
using BCnEncoder.Shared;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Belvonia.Tools.Core.Livery;
using static Belvonia.Tools.Core.SkeletonEdit;

namespace Belvonia.Tools.Core.Parts;

/// <summary>
/// Puts a scene's meshes onto a car's skeleton, each placed part as its own
/// model bound to its own bone.
/// </summary>
public static class PartsEngine
{
    /// <summary>Vehicle shaders known from the embedded list.</summary>
    public static IReadOnlyCollection<string> KnownShaders => GameShaders.Value.Keys;

    /// <summary>
    /// Built on first use from the embedded shader list and keyed by each item's Name child,
    /// ignoring case. A duplicate name makes ToDictionary throw, and a missing resource throws on
    /// first access.
    /// </summary>
    internal static readonly Lazy<Dictionary<string, XElement>> GameShaders = new(() =>
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Belvonia.Tools.Core.Parts.VehicleShaders.xml")
            ?? throw new InvalidOperationException("VehicleShaders.xml is missing from the build.");
        // Each value is a complete shader item, which Shader copies before editing so the cached
        // definition never changes.
        return XDocument.Load(stream).Root!.Elements("Item")
            .ToDictionary(e => e.Element("Name")!.Value, StringComparer.OrdinalIgnoreCase);
    });

    // Emissive car shaders; their textures go out BC3 with a single mip.
    private static readonly string[] EmissiveShaders =
        ["vehicle_dash_emissive", "vehicle_dash_emissive_opaque", "vehicle_emissive_opaque",
         "vehicle_emissive_alpha", "vehicle_lightsemissive"];

    /// <summary>
    /// Returns the texture dictionary first, if one was built, followed by every car file with the
    /// parts injected, in input order.
    /// </summary>
    public static PartsBuildResult Build(PartsBuildInput input)
    {
        if (input.Placements.Count == 0)
            throw new InvalidOperationException("Place a part on the car first.");

        var notes = new List<string>();
        // Each entry keeps the material so that later steps can read its shader and textures
        // without going back to the scene. Its position in this list also decides the order in
        // which Inject appends shaders.
        var used = new List<(string Part, int Material, Z3dMaterial material)>();
        foreach (var (placement, scene) in input.Placements)
            foreach (var mesh in Meshes(placement, scene))
                if (!used.Any(u => u.Part == placement.Part && u.Material == mesh.Material))
                    used.Add((placement.Part, mesh.Material, scene.Materials[mesh.Material]));
        // A placement whose object filter matches no mesh adds nothing, so this throws only when
        // every placement was filtered to nothing.
        if (used.Count == 0)
            throw new InvalidOperationException("Every object of the placed parts is turned off.");

        var ytd = BuildYtd(input, used, notes, out var added);
        var files = new List<PartsFile>();
        if (ytd is not null) files.Add(ytd);
        foreach (var (name, data) in input.Yfts)
            files.Add(new PartsFile(name, Inject(data, name, input.Placements, used, notes)));
        // Distinct removes repeated notes, such as one Shader writes once per car file for the
        // same material.
        return new PartsBuildResult(files, notes.Distinct().ToList(), added);
    }

    /// <summary>
    /// A null object list keeps every mesh. A non-null list keeps only meshes whose node it names,
    /// ignoring case, so an empty list keeps none.
    /// </summary>
    private static IEnumerable<Z3dMesh> Meshes(PartPlacement placement, Z3dScene scene) =>
        scene.Meshes.Where(m => placement.Objects == null || placement.Objects.Contains(m.Node, StringComparer.OrdinalIgnoreCase));

    #region textures

    /// <summary>Every texture one of the placed parts uses, repacked the way games ship them. Null if there's nothing to ship.</summary>
    private static PartsFile? BuildYtd(PartsBuildInput input,
        List<(string Part, int Material, Z3dMaterial material)> used, List<string> notes, out List<string> added)
    {
        added = [];
        var all = new Dictionary<string, (Z3dTexture Texture, string Sampler, bool Emissive)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (part, _, material) in used)
        {
            // A part placed twice resolves to its first placement's scene, so both placements must
            // carry the same textures.
            var scene = input.Placements.First(p => p.Placement.Part == part).Scene;
            var emissive = EmissiveShaders.Contains(material.Shader);
            foreach (var (sampler, name) in material.Textures)
            {
                var texture = scene.Textures.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                // Names that the scene doesn't carry are skipped silently.
                if (texture is null) continue;
                if (all.TryGetValue(name, out var seen))
                    all[name] = seen with { Emissive = seen.Emissive && emissive };
                else
                    all[name] = (texture, sampler, emissive);
            }
        }
        lock (LiveryEngine.Gate)
        {
            // Pins the shared CodeWalker flag to the non-Gen9 format before any load or save. It
            // is set only while the gate is held.
            RpfManager.IsGen9 = false;
            var made = new List<Texture>();
            // The host's own textures go first and win a name clash.
            if (input.Ytd is not null)
            {
                var host = YtdEngine.Open(input.Ytd, input.YtdName + ".ytd");
                // The host's textures are repacked as they are, with null slots dropped, so the
                // new dictionary is the host's contents plus the added textures.
                made.AddRange(host.TextureDict?.Textures?.data_items?.Where(t => t is not null) ?? []);
            }
            var have = made.Select(t => t.Name ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var shared = 0;
            foreach (var (name, (texture, sampler, emissive)) in all)
            {
                if (have.Contains(name)) continue;
                // Textures the caller reports as shared are counted for the note but never
                // encoded.
                if (input.IsShared(name)) { shared++; continue; }
                made.Add(Encode(texture, sampler, emissive, input.FullQuality));
                added.Add(name);
            }
            // Said once, as information: the game already ships these.
            if (shared > 0) notes.Add($"{shared} texture{(shared == 1 ? " is" : "s are")} the game's own (vehshare), so they aren't copied.");
            // Null even when a host dictionary was read: if nothing new was encoded there is no
            // file to write.
            if (added.Count == 0) return null;
            var ytd = new YtdFile { Name = input.YtdName + ".ytd", TextureDict = new TextureDictionary() };
            ytd.TextureDict.BuildFromTextureList(made);
            return new PartsFile(input.YtdName + ".ytd", ytd.Save());
        }
    }

    private static Texture Encode(Z3dTexture source, string sampler, bool emissive, bool full)
    {
        using var image = PartLibrary.Decode(source);
        // Only outside full quality, the longer side is capped at 2048 and the aspect is kept,
        // with each side at least 4. For example, 4096×1024 scales by 0.5 to 2048×512.
        if (!full && Math.Max(image.Width, image.Height) > 2048)
        {
            var scale = 2048d / Math.Max(image.Width, image.Height);
            image.Mutate(ctx => ctx.Resize(Math.Max(4, (int)(image.Width * scale)), Math.Max(4, (int)(image.Height * scale))));
        }
        var alpha = false;
        // Any pixel with alpha below 250 marks the image as having alpha. The row loop stops at
        // the first such row, and the inner break leaves that row.
        image.ProcessPixelRows(rows =>
        {
            for (var y = 0; y < rows.Height && !alpha; y++)
                foreach (var p in rows.GetRowSpan(y))
                    if (p.A < 250) { alpha = true; break; }
        });
        // At full quality a car's paint and decals go out uncompressed. The
        // emissive and alpha maps go out BC3, everything else BC1.
        var format = full && !emissive ? CompressionFormat.Bgra : emissive || alpha ? CompressionFormat.Bc3 : CompressionFormat.Bc1;
        // The constructor's format is overridden by OutputOptions.Format. Images up to 1024 on
        // their longer side get the best quality and larger ones the balanced setting. Emissive
        // maps get no mip chain, while all others get up to 16 levels.
        var encoder = new BcEncoder(CompressionFormat.Bc1) { OutputOptions =
        {
            Format = format,
            Quality = Math.Max(image.Width, image.Height) <= 1024 ? CompressionQuality.BestQuality : CompressionQuality.Balanced,
            GenerateMipMaps = !emissive, MaxMipMapLevel = emissive ? 1 : 16, FileFormat = OutputFileFormat.Dds,
        } };
        using var stream = new MemoryStream();
        encoder.EncodeToStream(image, stream);
        // The encoder writes a DDS into memory, and DDSIO parses it back into a game Texture
        // object. If that parse yields null, the build stops with the texture's name.
        var texture = DDSIO.GetTexture(stream.ToArray()) ?? throw new InvalidOperationException($"{source.Name} didn't encode.");
        // Registers the name so its hash resolves back to text. The hash is computed from the
        // lowercased name, while Name keeps the original casing.
        JenkIndex.Ensure(source.Name);
        texture.Name = source.Name;
        texture.NameHash = JenkHash.GenHash(source.Name.ToLowerInvariant());
        // The source texture's own sampler kind isn't recorded, so it's remapped
        // onto the two kinds car shaders read besides the diffuse they all use.
        texture.Usage = sampler switch
        {
            "BumpSampler" => TextureUsage.NORMAL, "SpecSampler" => TextureUsage.SPECULAR, _ => TextureUsage.DIFFUSE,
        };
        return texture;
    }

    #endregion

    #region yft

    /// <summary>Skeleton names the game takes, or the load fails.</summary>
    internal static string SanitizeBoneName(string? raw)
    {
        var name = new string((raw ?? "").Trim().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').ToArray());
        while (name.Contains("__")) name = name.Replace("__", "_");
        name = name.Trim('_');
        // An input that is empty or has only symbols falls back to "part".
        if (name.Length == 0) name = "part";
        if (char.IsDigit(name[0])) name = "p_" + name;
        // Names are cut to 40 characters, and an underscore left at the cut is trimmed.
        return name.Length <= 40 ? name : name[..40].TrimEnd('_');
    }

    /// <summary>
    /// Returns the rebuilt fragment bytes. The skeleton is edited on the loaded objects, while
    /// shaders, models and geometry are added through the XML form.
    /// </summary>
    private static byte[] Inject(byte[] data, string name, IReadOnlyList<(PartPlacement Placement, Z3dScene Scene)> placements,
        List<(string Part, int Material, Z3dMaterial material)> used, List<string> notes)
    {
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, name);
            var frag = yft.Fragment;
            var skeleton = frag.Drawable.Skeleton ?? throw new InvalidDataException($"{name} has no skeleton.");
            var bones = skeleton.Bones?.Items?.ToList() ?? throw new InvalidDataException($"{name} has no bones.");
            // New bones hang from the bone named chassis, or from the skeleton's first bone if the
            // car has none.
            var anchor = bones.FirstOrDefault(b => string.Equals(b.Name, "chassis", StringComparison.OrdinalIgnoreCase)) ?? bones[0];

            var addedBone = false;
            foreach (var (placement, _) in placements)
            {
                var boneName = SanitizeBoneName(string.IsNullOrWhiteSpace(placement.Bone) ? placement.Part : placement.Bone);
                var at = new Vector3(placement.Position[0], placement.Position[1], placement.Position[2]);
                var q = Quat(placement.Rotation);
                var bone = bones.FindIndex(b => string.Equals(b.Name, boneName, StringComparison.OrdinalIgnoreCase));
                // An existing bone of that name is moved to the placement instead of being
                // duplicated. Two placements that share a name therefore share a bone, and the
                // later one sets its pose.
                if (bone < 0)
                {
                    Place(Add(bones, boneName, anchor, name), at, q);
                    addedBone = true;
                    notes.Add($"{boneName}: own package under chassis.");
                }
                else Place(bones[bone], at, q);
            }
            // The flag tells Finish whether any bone was added.
            Finish(yft, skeleton, bones, addedBone);

            // Everything after the skeleton works on the saved XML: shaders are
            // named and indexed, the mesh data is packed and a header is built by
            // hand. Doing that against live objects means fighting disposed
            // resource blocks and recomputed shader indices; the XML path goes
            // through the same writers every shipped vehicle file came through.
            var bonesXml = skeleton.Bones!.Items!;
            // GetXml writes side files into this folder, and GetYft reads them back. The folder is
            // deleted afterwards, and an IOException during cleanup is ignored.
            var dir = Directory.CreateTempSubdirectory("belvonia-parts-");
            try
            {
                var doc = XDocument.Parse(YftXml.GetXml(yft, dir.FullName));
                var drawable = doc.Root!.Element("Drawable") ?? throw new InvalidDataException($"{name} has no drawable.");
                var shadersEl = drawable.Element("ShaderGroup")?.Element("Shaders") ?? throw new InvalidDataException($"{name} has no shaders.");
                var highRoot = drawable.Element("DrawableModelsHigh") ?? throw new InvalidDataException($"{name} has no high detail model.");
                var models = highRoot.Elements("Item").ToList();
                if (models.Count == 0) throw new InvalidDataException($"{name} has no high detail model.");
                // The vertex layout and sample vertex of the car's first geometry serve as the
                // pattern for every new geometry.
                var layout = models.SelectMany(m => m.Element("Geometries")?.Elements("Item") ?? []).FirstOrDefault()
                    ?? throw new InvalidDataException($"{name} has no geometry to copy the vertex layout from.");

                var shaderOf = new Dictionary<(string, int), int>();
                foreach (var (part, material, m) in used)
                {
                    // Each new shader's index is the count before it is appended. For example, a
                    // car with 12 shaders gives the first used material index 12 and the next 13.
                    shaderOf[(part, material)] = shadersEl.Elements("Item").Count();
                    shadersEl.Add(Shader(m, shadersEl, notes));
                }
                // These start inverted, so Grow can tell that nothing was added.
                var min = new Vector3(float.MaxValue); var max = new Vector3(float.MinValue);
                // One model per placement, and one geometry per material, since
                // each material has its own shader.
                foreach (var (placement, scene) in placements)
                {
                    var boneName = SanitizeBoneName(string.IsNullOrWhiteSpace(placement.Bone) ? placement.Part : placement.Bone);
                    var boneIndex = Array.FindIndex(bonesXml, b => string.Equals(b?.Name, boneName, StringComparison.OrdinalIgnoreCase));
                    if (boneIndex < 0) throw new InvalidOperationException($"{name}: bone {boneName} was not created.");
                    // A copy of the car's first high-detail model, emptied and bound to the part's
                    // bone.
                    var model = NewModel(highRoot, models[0], boneIndex);
                    // Row-vector order, so vertices are scaled, then rotated, then moved. Scale is
                    // clamped to at least 0.001 so the matrix stays invertible and never mirrors.
                    var world = Matrix.Scaling(Math.Max(0.001f, placement.Scale)) * Matrix.RotationQuaternion(Quat(placement.Rotation))
                              * Matrix.Translation(placement.Position[0], placement.Position[1], placement.Position[2]);
                    // Multiplying by the inverse of the bone's absolute transform stores vertices
                    // relative to the bone, and the bone's own transform puts them back at the
                    // placed spot. A null bone entry leaves world space unchanged.
                    var bind = bonesXml[boneIndex] is { } b ? Matrix.Invert(b.AbsTransform) : Matrix.Identity;
                    var final = world * bind;
                    var geoms = model.Element("Geometries")!;
                    foreach (var group in Meshes(placement, scene).GroupBy(m => m.Material))
                    {
                        var m = scene.Materials[group.Key];
                        // Only the car's first geometry is wrapped here, so every material takes
                        // that geometry's layout and vertex sample whatever its shader.
                        var template = Template(new XElement("Geometries", new XElement(layout)), shadersEl, m.Shader);
                        // A material with more vertices than one buffer allows becomes several
                        // geometries that share one shader index.
                        foreach (var chunk in Chunks(group.ToList()))
                            geoms.Add(Geometry(chunk, final, world, template, shaderOf[(placement.Part, group.Key)], null, ref min, ref max));
                    }
                }
                // min and max are in car space, taken before the bone transform, so the drawable's
                // overall bounds cover the new parts.
                Grow(drawable, min, max);

                var xml = new StringBuilder();
                using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false }))
                    doc.Save(writer);
                // Set again before the rebuild, so the file is written in the non-Gen9 format even
                // if loading or export changed the flag.
                RpfManager.IsGen9 = false;
                return XmlYft.GetYft(xml.ToString(), dir.FullName).Save();
            }
            finally { try { dir.Delete(true); } catch (IOException) { } }
        }
    }

    private static XElement NewModel(XElement highRoot, XElement like, int bone)
    {
        // Deep copy, so settings of the model it copies carry over. Skinning is turned off, so the
        // model follows the single bone in BoneIndex, and its geometries are cleared for the
        // part's own geometries.
        var model = new XElement(like);
        model.Element("HasSkin")?.SetAttributeValue("value", "0");
        model.Element("BoneIndex")?.SetAttributeValue("value", bone);
        model.Element("Geometries")!.RemoveNodes();
        highRoot.Add(model);
        return model;
    }

    /// <summary>
    /// Reads the value attribute of a child element as an invariant integer. A missing element or
    /// an unparsable value gives 0.
    /// </summary>
    internal static int Int(XElement parent, string name) =>
        int.TryParse(parent.Element(name)?.Attribute("value")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Rotation must hold exactly four floats in x, y, z, w order; anything else gives no rotation.
    /// The result is normalized, so a scaled quaternion such as (0, 0, 2, 0) turns into (0, 0, 1,
    /// 0).
    /// </summary>
    private static Quaternion Quat(float[] r) => r is not { Length: 4 } ? Quaternion.Identity
        : Quaternion.Normalize(new Quaternion(r[0], r[1], r[2], r[3]));

    /// <summary>A shader name in its coded form, hash_XXXXXXXX.</summary>
    private static string ShaderKey(string name) => "hash_" + JenkHash.GenHash(name.ToLowerInvariant()).ToString("X8");

    /// <summary>
    /// Car files may store a shader by plain name or as "hash_" plus the eight upper-case hex
    /// digits of the lowercased name's Jenkins hash, so both forms match.
    /// </summary>
    internal static bool SameShader(XElement shader, string name)
    {
        var shaderName = shader.Element("Name")?.Value ?? "";
        return string.Equals(shaderName, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(shaderName, ShaderKey(name), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a detached copy that Inject appends; the original definitions are never edited.
    /// </summary>
    private static XElement Shader(Z3dMaterial material, XElement carShaders, List<string> notes)
    {
        // A known vehicle shader goes in whole; otherwise the car's own copy,
        // and failing that vehicle_mesh.
        XElement shader;
        if (GameShaders.Value.TryGetValue(material.Shader, out var known)) shader = new XElement(known);
        else
        {
            var carShader = carShaders.Elements("Item").FirstOrDefault(s => SameShader(s, material.Shader));
            if (carShader is not null) shader = new XElement(carShader);
            else
            {
                notes.Add($"{material.Name} uses {material.Shader}, which isn't a vehicle shader; it's saved as vehicle_mesh.");
                shader = new XElement(GameShaders.Value["vehicle_mesh"]);
            }
        }
        // Only texture and vector parameters that the material names are changed, and all others
        // keep the template's defaults.
        foreach (var parameter in shader.Element("Parameters")?.Elements("Item") ?? [])
        {
            var name = parameter.Attribute("name")?.Value ?? "";
            var type = parameter.Attribute("type")?.Value;
            // The Name child is replaced with the material's texture name, which must match a
            // texture in the dictionary for the game to bind it.
            if (type == "Texture" && material.Textures.TryGetValue(name, out var texture))
            {
                parameter.Element("Name")?.Remove();
                parameter.Add(new XElement("Name", texture));
            }
            else if (type == "Vector" && material.Params.TryGetValue(name, out var v))
            {
                string[] axis = ["x", "y", "z", "w"];
                // A short vector is padded with zeros, so a material value of [1, 0.5] is written
                // as x=1, y=0.5, z=0, w=0. Values past the fourth are ignored.
                for (var i = 0; i < 4; i++) parameter.SetAttributeValue(axis[i], F(i < v.Length ? v[i] : 0));
            }
        }
        return shader;
    }

    #endregion

    #region low level XML plumbing

    /// <summary>A material's shader definition, with no car shaders to fall back on.</summary>
    internal static XElement ShaderXml(Z3dMaterial material, List<string> notes) =>
        Shader(material, new XElement("Shaders"), notes);

    /// <summary>
    /// Every texture a scene's materials ask for, resolved against the scene's own
    /// textures and encoded the car's way, as a .ytd. Null if none could be packed.
    /// </summary>
    internal static byte[]? PackTextures(string name, Z3dScene scene, IReadOnlyList<Z3dMaterial> materials, List<string> notes)
    {
        // Collected the same way as in BuildYtd, but from one scene and without a host dictionary
        // or shared-texture filter.
        var all = new Dictionary<string, (Z3dTexture Texture, string Sampler, bool Emissive)>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in materials)
        {
            var emissive = EmissiveShaders.Contains(material.Shader);
            foreach (var (sampler, tex) in material.Textures)
            {
                var texture = scene.Textures.FirstOrDefault(t => string.Equals(t.Name, tex, StringComparison.OrdinalIgnoreCase));
                if (texture is null) continue;
                if (all.TryGetValue(tex, out var seen)) all[tex] = seen with { Emissive = seen.Emissive && emissive };
                else all[tex] = (texture, sampler, emissive);
            }
        }
        if (all.Count == 0) return null;
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            var made = new List<Texture>();
            foreach (var (tex, (texture, sampler, emissive)) in all)
            {
                // Always at reduced quality. A texture that fails to decode or encode becomes a
                // note, and the rest are still packed.
                try { made.Add(Encode(texture, sampler, emissive, default)); }
                catch (Exception ex) { notes.Add($"{tex} was skipped ({ex.Message})."); }
            }
            // Null also when every texture failed, not only when none were found.
            if (made.Count == 0) return null;
            var ytd = new YtdFile { Name = name + ".ytd", TextureDict = new TextureDictionary() };
            ytd.TextureDict.BuildFromTextureList(made);
            return ytd.Save();
        }
    }

    /// <summary>The car's own geometry block for the shader, so the layout is exact.</summary>
    internal static XElement Template(XElement geometries, XElement shaders, string shader)
    {
        // Picks the first geometry whose shader index points to a shader of that name. Otherwise
        // it picks the geometry whose layout declares the most vertex groups, and First throws
        // when there are no geometries at all.
        var items = geometries.Elements("Item").ToList();
        var shaderList = shaders.Elements("Item").ToList();
        return items.FirstOrDefault(g =>
        {
            var i = Int(g, "ShaderIndex");
            return i < shaderList.Count && SameShader(shaderList[i], shader);
        }) ?? items.OrderByDescending(g => g.Element("VertexBuffer")?.Element("Layout")?.Elements().Count() ?? 0).First();
    }

    /// <summary>Splits meshes into groups of at most 65535 vertices each.</summary>
    private static IEnumerable<List<Z3dMesh>> Chunks(List<Z3dMesh> meshes)
    {
        // Meshes are never split, so a group holds only whole meshes. A new group starts when
        // adding the next mesh would pass 65535 vertices. A mesh that large on its own still gets
        // a group of its own.
        var group = new List<Z3dMesh>();
        var vertices = 0;
        foreach (var mesh in meshes)
        {
            var count = mesh.Positions.Length / 3;
            if (vertices + count > 65535 && group.Count > 0) { yield return group; group = []; vertices = 0; }
            group.Add(mesh);
            vertices += count;
        }
        if (group.Count > 0) yield return group;
    }

    /// <summary>
    /// final moves vertices into bone space for the buffer and its bounds (lo, hi). world feeds the
    /// car-space min and max shared with Inject. A null bone writes no BoneIDs element.
    /// </summary>
    private static XElement Geometry(List<Z3dMesh> meshes, Matrix final, Matrix world, XElement template,
        int shader, int? bone, ref Vector3 min, ref Vector3 max)
    {
        var layout = new XElement(template.Element("VertexBuffer")!.Element("Layout")!);
        var semantics = layout.Elements().Select(e => e.Name.LocalName).ToList();
        // Each group's own width, not a fixed one: several vehicle types keep no
        // tangent and declare a three-float group there.
        var sizes = GroupSizes(template, semantics);
        // Colour1 is copied from the car's first vertex, so the new part takes the same value as
        // the car's geometry. Without that sample it falls back to "0 0 0 255".
        var colour = FirstGroup(template, semantics, sizes, "Colour1") ?? "0 0 0 255";
        var vertices = new StringBuilder();
        var indices = new List<int>();
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        // Each mesh's indices are offset by the vertices written before it. For example, a second
        // mesh after one of 300 vertices maps its index 0 to 300.
        var baseVertex = 0;
        foreach (var m in meshes)
        {
            var count = m.Positions.Length / 3;
            for (var i = 0; i < count; i++)
            {
                var p = new Vector3(m.Positions[i * 3], m.Positions[i * 3 + 1], m.Positions[i * 3 + 2]);
                // TransformNormal drops translation, and normalizing removes the placement scale
                // from normals and tangents.
                var pos = Vector3.TransformCoordinate(p, final);
                var norm = Vector3.Normalize(Vector3.TransformNormal(new Vector3(m.Normals[i * 3], m.Normals[i * 3 + 1], m.Normals[i * 3 + 2]), final));
                var tan = Vector3.Normalize(Vector3.TransformNormal(new Vector3(m.Tangents[i * 4], m.Tangents[i * 4 + 1], m.Tangents[i * 4 + 2]), final));
                // Both are transformed with world, not final, so the drawable bounds stay in car
                // space.
                min = Vector3.Min(min, Vector3.TransformCoordinate(p, world));
                max = Vector3.Max(max, Vector3.TransformCoordinate(p, world));
                lo = Vector3.Min(lo, pos); hi = Vector3.Max(hi, pos);
                var u = m.Uvs[i * 2];
                var v = m.Uvs[i * 2 + 1];
                var cells = new List<string>(semantics.Count);
                for (var g = 0; g < semantics.Count; g++)
                {
                    cells.Add(semantics[g] switch
                    {
                        "Position" => $"{F(pos.X)} {F(pos.Y)} {F(pos.Z)}",
                        "BlendWeights" => "0 0 255 0",
                        "BlendIndices" => "0 0 0 0",
                        "Normal" => $"{F(norm.X)} {F(norm.Y)} {F(norm.Z)}",
                        "Colour0" => "255 255 255 255",
                        "Colour1" => colour,
                        // No w when the template's tangent has three floats.
                        "Tangent" => sizes[g] == 3 ? $"{F(tan.X)} {F(tan.Y)} {F(tan.Z)}" : $"{F(tan.X)} {F(tan.Y)} {F(tan.Z)} {F(m.Tangents[i * 4 + 3])}",
                        // The layout's own width; any floats past the UV are zeros.
                        var s when s.StartsWith("TexCoord") => sizes[g] == 2
                            ? $"{F(u)} {F(v)}"
                            : string.Join(' ', new[] { F(u), F(v) }.Concat(Enumerable.Repeat("0", Math.Max(0, sizes[g] - 2)))),
                        // Anything else is zeros at the group's own width.
                        _ => string.Join(' ', Enumerable.Repeat("0", Math.Max(1, sizes[g]))),
                    });
                }
                // Three spaces between groups, the separator GroupSizes and
                // FirstGroup split on.
                vertices.Append("        ").AppendLine(string.Join("   ", cells));
            }
            // Indices are assumed to refer only to the mesh's own vertices.
            foreach (var idx in m.Indices) indices.Add(idx + baseVertex);
            baseVertex += count;
        }
        var ib = new StringBuilder();
        // Written as lines of 24 indices each.
        for (var i = 0; i < indices.Count; i += 24)
            ib.Append("        ").AppendLine(string.Join(' ', indices.Skip(i).Take(24)));

        // The w of both bounding box elements is filled from the box's X component.
        var geometry = new XElement("Item",
            new XElement("ShaderIndex", new XAttribute("value", shader)),
            new XElement("BoundingBoxMin", new XAttribute("x", F(lo.X)), new XAttribute("y", F(lo.Y)), new XAttribute("z", F(lo.Z)), new XAttribute("w", F(lo.X))),
            new XElement("BoundingBoxMax", new XAttribute("x", F(hi.X)), new XAttribute("y", F(hi.Y)), new XAttribute("z", F(hi.Z)), new XAttribute("w", F(hi.X))));
        if (bone is { } b) geometry.Add(new XElement("BoneIDs", b.ToString(CultureInfo.InvariantCulture)));
        geometry.Add(
            new XElement("VertexBuffer", new XElement("Flags", new XAttribute("value", "0")),
                new XElement(layout), new XElement("Data", "\n" + vertices + "       ")),
            new XElement("IndexBuffer", new XElement("Data", "\n" + ib + "       ")));
        return geometry;
    }

    internal static int[] GroupSizes(XElement template, List<string> semantics)
    {
        // Splits the sample vertex on triple spaces into groups and counts the numbers in each.
        // For example, "0 1 2   0 0 1   0.5 0.5" gives [3, 3, 2].
        var first = FirstLine(template)?.Split("   ", StringSplitOptions.RemoveEmptyEntries).Select(g => g.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length).ToArray();
        if (first is not null && first.Length == semantics.Count) return first;
        // When there is no sample, or its group count differs from the layout, the defaults are 3
        // for Position and Normal, 2 for each TexCoord and 4 for the rest.
        return semantics.Select(s => s is "Position" or "Normal" ? 3 : s.StartsWith("TexCoord") ? 2 : 4).ToArray();
    }

    /// <summary>One vertex group's text from the car's own data, or null if the layout doesn't carry it.</summary>
    internal static string? FirstGroup(XElement template, List<string> semantics, int[] sizes, string name)
    {
        var index = semantics.IndexOf(name);
        if (index < 0) return null;
        var line = FirstLine(template)?.Split("   ", StringSplitOptions.RemoveEmptyEntries);
        // Trusted only when the sample has exactly one group per layout semantic. Otherwise it
        // returns null and the caller uses its default.
        return line is null || line.Length != semantics.Count ? null : line[index].Trim();
    }

    private static string? FirstLine(XElement template)
    {
        // Returns the first non-blank line of the template's vertex data, trimmed, or null if
        // there is no data.
        var data = template.Element("VertexBuffer")?.Element("Data")?.Value;
        if (data is null) return null;
        foreach (var line in data.Split('\n'))
            if (line.Trim().Length > 0) return line.Trim();
        return null;
    }

    internal static void Grow(XElement drawable, Vector3 min, Vector3 max)
    {
        // min is still above max only when no vertex was added, which leaves the drawable
        // untouched.
        if (min.X > max.X) return;
        var lo = drawable.Element("BoundingBoxMin");
        var hi = drawable.Element("BoundingBoxMax");
        if (lo is null || hi is null) return;
        var a = new Vector3(A(lo, "x"), A(lo, "y"), A(lo, "z"));
        var b = new Vector3(A(hi, "x"), A(hi, "y"), A(hi, "z"));
        var newLo = Vector3.Min(a, min);
        var newHi = Vector3.Max(b, max);
        // When the new parts sit inside the existing box, the sphere is also kept as it is.
        if (newLo == a && newHi == b) return;
        lo.SetAttributeValue("x", F(newLo.X)); lo.SetAttributeValue("y", F(newLo.Y)); lo.SetAttributeValue("z", F(newLo.Z));
        hi.SetAttributeValue("x", F(newHi.X)); hi.SetAttributeValue("y", F(newHi.Y)); hi.SetAttributeValue("z", F(newHi.Z));
        // The sphere is rebuilt from the grown box, not from the old sphere. For example, a box
        // from (-1,-2,0) to (1,2,2) gives centre (0,0,1) and radius half the diagonal, √24/2 ≈
        // 2.449.
        var center = (newLo + newHi) / 2f;
        var c = drawable.Element("BoundingSphereCenter");
        var r = drawable.Element("BoundingSphereRadius");
        c?.SetAttributeValue("x", F(center.X)); c?.SetAttributeValue("y", F(center.Y)); c?.SetAttributeValue("z", F(center.Z));
        r?.SetAttributeValue("value", F((newHi - newLo).Length() / 2f));
    }

    /// <summary>
    /// Reads a float attribute in invariant culture. A missing or invalid value reads as 0.
    /// </summary>
    private static float A(XElement e, string name) =>
        float.TryParse(e.Attribute(name)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Writes round-trip invariant text so values survive the rebuild, and turns NaN and infinities
    /// into 0.
    /// </summary>
    internal static string F(float v) => (float.IsFinite(v) ? v : 0f).ToString("R", CultureInfo.InvariantCulture);

    #endregion
}
