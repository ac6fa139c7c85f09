/*
 * Turns a list of lamp meshes into siren lamps across three kinds of file: each yft gets sirenN
 * bones and emissive geometry, the ytd gets solid-colour textures, and carcols.meta gets beacon
 * entries. Apply checks the lamps and sets each lamp's Grow from the car's siren settings. Then,
 * for every yft, it runs Bones before Inject, because Inject finds each lamp's bone by name and
 * reads its position. The name built from a colour links the shaders Inject writes to the textures
 * Textures writes. Grow links the shrink in ShapeOf to the scaleFactor that Carcols writes. All
 * CodeWalker work runs under LiveryEngine.Gate.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Meta;
using Belvonia.Tools.Core.Parts;
using CodeWalker.GameFiles;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Belvonia.Tools.Core.Safety;

/// <summary>
/// Adds siren lamps to a car: each lamp's mesh, with its normals, is added to the car's models
/// in the vehicle_lightsemissive shader on a sirenN bone, one 8x8 texture per distinct colour
/// goes into the car's ytd, and lamps that don't join one of the car's own sirens get their
/// beacons in carcols.meta. A car whose siren settings are shared with other cars, or that has
/// none, gets its own copy. Up to <see cref="MaxSirens"/> per car.
/// </summary>
public static class SafetyEngine
{
    /// <summary>The highest siren number a lamp can use.</summary>
    public const int MaxSirens = 20;

    /// <summary>
    /// The scale factor of a new lamp's siren; a lamp that joins one of the car's sirens takes
    /// that siren's.
    /// </summary>
    public const int NewGrow = 10;

    /// <summary>
    /// Shared game data. Only its list of the game's own siren ids is read here, so that a new
    /// settings id in Carcols avoids them.
    /// </summary>
    private static Meta.GameKnowledge Kb => Meta.GameKnowledge.Instance;

    /// <summary>The siren settings a car gets when it has none to copy.</summary>
    private const string SettingXml =
        "<Item>\r\n  <id value=\"0\" />\r\n  <name>siren</name>\r\n  <timeMultiplier value=\"1.000000\" />\r\n  <lightFalloffMax value=\"80.000000\" />\r\n  <lightFalloffExponent value=\"55.000000\" />\r\n  <lightInnerConeAngle value=\"2.290610\" />\r\n  <lightOuterConeAngle value=\"70.000000\" />\r\n  <lightOffset value=\"0.000000\" />\r\n  <textureName>VehicleLight_sirenlight</textureName>\r\n  <sequencerBpm value=\"220\" />\r\n  <leftHeadLight>\r\n    <sequencer value=\"0\" />\r\n  </leftHeadLight>\r\n  <rightHeadLight>\r\n    <sequencer value=\"0\" />\r\n  </rightHeadLight>\r\n  <leftTailLight>\r\n    <sequencer value=\"0\" />\r\n  </leftTailLight>\r\n  <rightTailLight>\r\n    <sequencer value=\"0\" />\r\n  </rightTailLight>\r\n  <leftHeadLightMultiples value=\"1\" />\r\n  <rightHeadLightMultiples value=\"1\" />\r\n  <leftTailLightMultiples value=\"1\" />\r\n  <rightTailLightMultiples value=\"1\" />\r\n  <useRealLights value=\"true\" />\r\n  <sirens>\r\n  </sirens>\r\n</Item>";

    /// <summary>A beacon added when the settings have none to copy.</summary>
    private const string BeaconXml =
        "<Item>\r\n  <rotation>\r\n    <delta value=\"0.000000\" />\r\n    <start value=\"0.000000\" />\r\n    <speed value=\"3.000000\" />\r\n    <sequencer value=\"0\" />\r\n    <multiples value=\"1\" />\r\n    <direction value=\"false\" />\r\n    <syncToBpm value=\"true\" />\r\n  </rotation>\r\n  <flashiness>\r\n    <delta value=\"0.000000\" />\r\n    <start value=\"0.000000\" />\r\n    <speed value=\"0.000000\" />\r\n    <sequencer value=\"0\" />\r\n    <multiples value=\"1\" />\r\n    <direction value=\"false\" />\r\n    <syncToBpm value=\"true\" />\r\n  </flashiness>\r\n  <corona>\r\n    <intensity value=\"50.000000\" />\r\n    <size value=\"1.500000\" />\r\n    <pull value=\"0.200000\" />\r\n    <faceCamera value=\"false\" />\r\n  </corona>\r\n  <color value=\"0xFFFFFFFF\" />\r\n  <intensity value=\"1.000000\" />\r\n  <lightGroup value=\"0\" />\r\n  <rotate value=\"false\" />\r\n  <scale value=\"true\" />\r\n  <scaleFactor value=\"2\" />\r\n  <flash value=\"true\" />\r\n  <light value=\"false\" />\r\n  <spotLight value=\"true\" />\r\n  <castShadows value=\"false\" />\r\n</Item>";

    /// <summary>
    /// The only directions Check accepts. Facing and Delta map each of them, and front falls to
    /// their defaults of no turn and a zero delta.
    /// </summary>
    private static readonly string[] Directions = { "front", "back", "left", "right", "up", "down" };

    /// <summary>Adds the lamps to every opened yft, the ytd and the metas, and returns what changed.</summary>
    public static SafetyResult Apply(SafetyInput input)
    {
        // Every lamp is checked before any file is loaded, so a bad lamp fails the whole call and
        // leaves all files unchanged.
        var lights = Check(input.Lights);

        if (!input.Yfts.Any())
        {
            throw new InvalidOperationException("Open the car's yft first.");
        }

        if (input.Ytd == null || string.IsNullOrEmpty(input.YtdName))
        {
            throw new InvalidOperationException(
                $"Open {input.Model}.ytd with the car: the siren colours are saved in it.");
        }

        // Grow must be set before Bones and Inject run, because ShapeOf divides each lamp's mesh
        // by it.
        lights = Grows(input.Model, input.Metas, lights);

        var notes = new List<string>();
        var files = new List<LiveryFile>();
        // Each yft is handled on its own. Bones writes the sirenN bones and saves, and Inject
        // reloads that output, so a bone added here is there when Inject looks it up by name.
        foreach (var (name, data) in input.Yfts)
        {
            files.Add(new LiveryFile(name, Inject(Bones(data, name, lights), name, lights)));
        }

        // The textures are named by TextureName, the same name each new shader's DiffuseSampler
        // gets in Inject, so every shader finds its colour in this ytd.
        files.Add(Textures(input.YtdName, input.Ytd, lights));
        // Only lamps that don't join a siren touch the metas, and the id returned is the car's
        // siren settings id, or 0 when nothing was written.
        var (metas, settingsId) = Carcols(input.Model, input.Metas, lights, notes);
        files.AddRange(metas);
        // The check only looks at the file name's ending, case-insensitively; the lamps are still
        // written to whatever yfts were opened.
        if (!input.Yfts.Any(y => y.Item1.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase)))
        {
            notes.Add($"No {input.Model}_hi.yft was opened, so the lights only show from a distance. " +
                      "Add it and create them again.");
        }

        return new SafetyResult(files, notes, settingsId);
    }

    /// <summary>
    /// Rejects the whole list on the first bad lamp and returns the lamps sorted by siren number.
    /// </summary>
    private static List<SafetyLight> Check(IReadOnlyList<SafetyLight> lights)
    {
        if (lights.Count == 0)
        {
            throw new InvalidOperationException("Pick a lamp first.");
        }

        // Lamps that join the car's siren may share a number, because each leaves the existing
        // bone and beacon alone. A group with any new lamp in it must have just one member, so a
        // joining lamp and a new lamp can't share either.
        foreach (var group in lights.GroupBy(l => l.Siren))
        {
            if (group.Count() > 1 && group.Any(l => !l.Join))
            {
                throw new InvalidOperationException(
                    $"Siren {group.Key} is used by two new lamps. Only lamps that join one of the car's " +
                    "sirens can share it.");
            }
        }

        foreach (var light in lights)
        {
            if (light.Siren is < 1 or > MaxSirens)
            {
                throw new InvalidOperationException(
                    $"Siren {light.Siren} is out of range (1–{MaxSirens}).");
            }

            if (Rgb(light.Colour) == null)
            {
                throw new InvalidOperationException($"Siren {light.Siren} has no colour.");
            }

            if (!Directions.Contains(light.Direction))
            {
                throw new InvalidOperationException($"Siren {light.Siren} has no direction.");
            }

            // Positions and Normals are flat x,y,z arrays. For example, 12 floats make 4 vertices,
            // so Normals must also hold 12 and every index must be 0 to 3.
            var count = light.Positions?.Length ?? 0;
            if (count == 0 || count % 3 != 0 || light.Positions!.Any(v => !float.IsFinite(v)) ||
                light.Normals == null || light.Normals.Length != count)
            {
                throw new InvalidOperationException($"Siren {light.Siren}: the lamp's shape is broken.");
            }

            if (light.Indices == null || light.Indices.Length == 0 || light.Indices.Length % 3 != 0 ||
                light.Indices.Any(i => i < 0 || i >= count / 3))
            {
                throw new InvalidOperationException($"Siren {light.Siren}: the lamp's triangles are broken.");
            }

            // 65535 is the highest vertex count accepted for one lamp.
            if (count / 3 > 65535)
            {
                throw new InvalidOperationException($"Siren {light.Siren}: the lamp is too big to copy.");
            }
        }

        // Sorting makes Bones add any new bones in siren order.
        return lights.OrderBy(l => l.Siren).ToList();
    }

    /// <summary>
    /// Accepts six hex digits with or without a leading '#', and returns null for anything else,
    /// which Check treats as no colour.
    /// </summary>
    private static (byte r, byte g, byte b)? Rgb(string colour)
    {
        if (colour == null || !Regex.IsMatch(colour, "^#?[0-9a-fA-F]{6}$"))
        {
            return null;
        }

        // For example, "#FF8000" parses to 0xFF8000, and the shifts and byte casts give (255, 128,
        // 0).
        var packed = Convert.ToInt32(colour.TrimStart('#'), 16);
        return ((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
    }

    /// <summary>
    /// Lower-casing makes "#FF8000" and "ff8000" one colour, so they share a shader index, a
    /// texture and a texture name.
    /// </summary>
    private static string Hex(string colour) => colour.TrimStart('#').ToLowerInvariant();

    private static string TextureName(string colour) => "belvonia_siren_" + Hex(colour);

    /// <summary>
    /// A lamp that joins one of the car's sirens takes that siren's scaleFactor when its scale is
    /// on and above 1, otherwise 1; every other lamp gets <see cref="NewGrow"/>.
    /// </summary>
    private static List<SafetyLight> Grows(
        string model,
        IReadOnlyList<MetaFileText> metas,
        List<SafetyLight> lights)
    {
        // With no joining lamp the metas aren't read at all.
        if (!lights.Any(l => l.Join))
        {
            return lights.Select(l => l with { Grow = NewGrow }).ToList();
        }

        var set = new MetaSet(metas);
        // Reads the car's sirenSettings id from carvariations.meta and takes the beacon list of
        // the carcols Item with that id. It stays null when the car has no entry, the id isn't a
        // positive number, or no Item has that id.
        var beacons = set.Variation(model) is { } n &&
            int.TryParse(n.Item2.Element("sirenSettings")?.Attribute("value")?.Value?.Trim(), out var id) &&
                id > 0
            ? SirenItems(set).FirstOrDefault(s => IdOf(s.Item2) == id).Item2?.Element("sirens")?.Elements("Item").ToList()
            : null;
        return lights.Select(l =>
        {
            if (!l.Join)
            {
                return l with { Grow = NewGrow };
            }

            // Siren N is the Nth beacon, so a joining lamp needs at least N beacons. A null list
            // counts as zero, so every joining lamp fails when the settings weren't found.
            if (l.Siren > (beacons?.Count ?? 0))
            {
                throw new InvalidOperationException(
                    $"Siren {l.Siren} joins the car's own siren, but its carcols entry isn't in the folder. " +
                    "Open the car with its carcols.meta and carvariations.meta: the lamp's size in game " +
                    "depends on it.");
            }

            var beacon = beacons![l.Siren - 1];
            var scale = string.Equals(
                beacon.Element("scale")?.Attribute("value")?.Value, "true", StringComparison.OrdinalIgnoreCase);
            var factor = float.TryParse(
                beacon.Element("scaleFactor")?.Attribute("value")?.Value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var f)
                ? f
                : 1;
            // For example, scale "true" with scaleFactor "2" gives a Grow of 2. Scale "false", or
            // a factor of 1 or less or one that won't parse, gives 1, so the mesh keeps its size.
            return l with { Grow = scale && factor > 1 ? factor : 1 };
        }).ToList();
    }

    /// <summary>
    /// Positions and Normals are per vertex, Indices are the lamp's own, and Centre is the point
    /// the mesh was shrunk toward.
    /// </summary>
    private sealed record Shape(Vector3[] Positions, Vector3[] Normals, int[] Indices, Vector3 Centre);

    /// <summary>
    /// Without a pivot, the mesh shrinks toward its own inset centre, which is where Bones puts a
    /// new bone. Inject passes the bone's absolute position, so the mesh shrinks toward the bone
    /// that carries it.
    /// </summary>
    private static Shape ShapeOf(SafetyLight l, Vector3? pivot = null)
    {
        var count = l.Positions.Length / 3;
        var positions = new Vector3[count];
        var normals = new Vector3[count];
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (var i = 0; i < count; i++)
        {
            positions[i] = new Vector3(l.Positions[i * 3], l.Positions[i * 3 + 1], l.Positions[i * 3 + 2]);
            normals[i] = Vector3.Normalize(
                new Vector3(l.Normals[i * 3], l.Normals[i * 3 + 1], l.Normals[i * 3 + 2]));
            min = Vector3.Min(min, positions[i]);
            max = Vector3.Max(max, positions[i]);
        }

        // The sum of every triangle's cross product points the way the lamp faces on the whole,
        // weighted by area. If it is too small to normalise, the inset is dropped.
        var winding = Vector3.Zero;
        for (var t = 0; t < l.Indices.Length; t += 3)
        {
            winding += Vector3.Cross(
                positions[l.Indices[t + 1]] - positions[l.Indices[t]],
                positions[l.Indices[t + 2]] - positions[l.Indices[t]]);
        }

        winding = winding.LengthSquared() > 1e-12f ? Vector3.Normalize(winding) : Vector3.Zero;
        // The centre is the middle of the bounding box, not the average of the vertices.
        var centre = (min + max) / 2;
        // Size may only shrink the mesh, to no less than 30%, and the inset pushes it back against
        // its facing by at most 0.05.
        var size = Math.Clamp(l.Size, 0.3f, 1f);
        var inset = winding * -Math.Clamp(l.Inset, 0f, 0.05f);
        var anchor = pivot ?? (centre + inset);
        var grow = Math.Max(1f, l.Grow);
        for (var i = 0; i < count; i++)
        {
            // Each vertex is first scaled about the centre by size and shifted by the inset, then
            // pulled toward the anchor by Grow. For example, with centre (0,0,1), size 1, no inset
            // and Grow 10, the vertex (0.1,0,1) becomes (0.01,0,1).
            positions[i] = anchor + ((centre + ((positions[i] - centre) * size) + inset) - anchor) / grow;
        }

        // Indices are passed through unchanged, so the vertex order must stay as it came in.
        return new Shape(positions, normals, l.Indices, anchor);
    }

    /// <summary>Turns the bone a quarter up or down about its X; other directions keep it as it is.</summary>
    private static Quaternion Facing(string direction) => direction switch
    {
        "up" => Quaternion.RotationAxis(Vector3.UnitX, (float)(Math.PI / 2)),
        "down" => Quaternion.RotationAxis(Vector3.UnitX, -(float)(Math.PI / 2)),
        _ => Quaternion.Identity,
    };

    /// <summary>
    /// The beacon's rotation and flashiness delta for each direction, in radians. Front, up and
    /// down all get 0.
    /// </summary>
    private static float Delta(string direction) => direction switch
    {
        "back" => MathF.PI,
        "left" => (float)(Math.PI / 2),
        "right" => -(float)(Math.PI / 2),
        _ => 0,
    };

    /// <summary>
    /// Adds a sirenN bone for each lamp that lacks one and places it at the lamp; a joining lamp
    /// leaves an existing bone where it is.
    /// </summary>
    private static byte[] Bones(byte[] data, string fileName, List<SafetyLight> lights)
    {
        // The lock covers the load and the save, so no other CodeWalker work on the same gate
        // interleaves with them.
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, fileName);
            var skeleton = yft.Fragment!.Drawable!.Skeleton;
            var bones = skeleton?.Bones?.Items?.ToList();
            if (skeleton == null || bones == null || bones.Count == 0)
            {
                throw new InvalidDataException(fileName + " has no skeleton.");
            }

            // Bone names match case-insensitively, and a blank name matches nothing, so a lamp
            // without a Bone falls back to the anchor.
            Bone? FindBone(string name) => string.IsNullOrWhiteSpace(name)
                ? null
                : bones!.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

            // New bones hang from the lamp's chosen bone. Failing that they hang from chassis,
            // then from the first root bone, then from the first bone.
            var anchor = FindBone("chassis") ?? bones.FirstOrDefault(b => b.ParentIndex < 0) ?? bones[0];
            var rebuilt = false;
            foreach (var light in lights)
            {
                var name = $"siren{light.Siren}";
                // A joining lamp with a bone keeps it untouched. A new lamp whose siren already
                // has a bone moves that bone to its own place and facing.
                var existing = FindBone(name);
                if (existing != null && light.Join)
                {
                    continue;
                }

                var bone = existing ?? SkeletonEdit.Add(bones, name, FindBone(light.Bone) ?? anchor, fileName);
                SkeletonEdit.Place(bone, ShapeOf(light).Centre, Facing(light.Direction));
                // Finish is told whether the bone list grew; moving an existing bone alone leaves
                // rebuilt false.
                rebuilt = rebuilt || existing == null;
            }

            SkeletonEdit.Finish(yft, skeleton, bones, rebuilt);
            return yft.Save();
        }
    }

    private static byte[] Inject(byte[] data, string name, List<SafetyLight> lights)
    {
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, name);
            // With no skeleton this is empty, and the first lamp then fails with the lost-bone
            // error.
            var bones = yft.Fragment!.Drawable!.Skeleton?.Bones?.Items ?? [];

            // A temp folder for the XML round trip, deleted afterwards.
            var dir = Directory.CreateTempSubdirectory("belvonia-safety-");
            try
            {
                var xml = XDocument.Parse(YftXml.GetXml(yft, dir.FullName));
                var drawable = xml.Root!.Element("Drawable") ??
                    throw new InvalidDataException(name + " has no drawable.");
                var shaders = drawable.Element("ShaderGroup")?.Element("Shaders") ??
                    throw new InvalidDataException(name + " has no shaders.");
                var models = drawable.Element("DrawableModelsHigh")?.Elements("Item").ToList() ?? [];
                if (models.Count == 0)
                {
                    throw new InvalidDataException(name + " has no high detail model.");
                }

                var medium = drawable.Element("DrawableModelsMedium")?.Elements("Item").ToList() ?? [];
                var indexes = new Dictionary<string, int>();
                // One shader per distinct colour, appended to the end. Each one's index is the
                // shader count before it was added: with 12 shaders and two colours, they get 12
                // and 13.
                foreach (var colour in lights.Select(l => Hex(l.Colour)).Distinct())
                {
                    indexes[colour] = shaders.Elements("Item").Count();
                    shaders.Add(Shader(TextureName(colour)));
                }

                var min = new Vector3(float.MaxValue);
                var max = new Vector3(float.MinValue);
                foreach (var light in lights)
                {
                    var boneIndex = Array.FindIndex(
                        bones, b => string.Equals(b?.Name, $"siren{light.Siren}", StringComparison.OrdinalIgnoreCase));
                    if (boneIndex < 0)
                    {
                        throw new InvalidDataException($"{name} lost siren{light.Siren}.");
                    }

                    // The bone's absolute position is the pivot, so the geometry shrinks toward
                    // the bone that Bones placed or kept.
                    var shape = ShapeOf(light, bones[boneIndex].AbsTransform.TranslationVector);
                    // The box is taken in car space, before any move into bone space, and covers
                    // every lamp for PartsEngine.Grow.
                    foreach (var p in shape.Positions)
                    {
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }

                    var shader = indexes[Hex(light.Colour)];
                    // In a skinned model the lamp is tied to its bone by BoneIDs and keeps
                    // car-space positions. In a rigid model it is moved into bone space by the
                    // inverse of the bone's absolute transform.
                    var skinnedModel = models.FirstOrDefault(m => PartsEngine.Int(m, "HasSkin") == 1);
                    if (skinnedModel != null)
                    {
                        Add(skinnedModel, shape, shader, boneIndex, Matrix.Identity, shaders);
                        var mediumSkin = medium.FirstOrDefault(m => PartsEngine.Int(m, "HasSkin") == 1);
                        if (mediumSkin != null)
                        {
                            Add(mediumSkin, shape, shader, boneIndex, Matrix.Identity, shaders);
                        }
                    }
                    else
                    {
                        // A rigid lamp goes into the high model already bound to its bone, or into
                        // a new copy of the first high model bound to it.
                        Add(
                            models.FirstOrDefault(m => PartsEngine.Int(m, "BoneIndex") == boneIndex) ??
                                NewModel(drawable, models[0], boneIndex),
                            shape,
                            shader,
                            null,
                            Matrix.Invert(bones[boneIndex].AbsTransform),
                            shaders);
                    }
                }

                PartsEngine.Grow(drawable, min, max);

                // The edited document is rebuilt from XML text, with the same temp folder that
                // GetXml used.
                var text = new StringBuilder();
                using (var writer = System.Xml.XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
                {
                    xml.Save(writer);
                }

                // IsGen9 is a static setting, so it is set inside the lock right before the yft is
                // rebuilt from XML.
                RpfManager.IsGen9 = false;
                return CodeWalker.GameFiles.XmlYft.GetYft(text.ToString(), dir.FullName).Save();
            }
            finally
            {
                try
                {
                    // A folder that can't be deleted is left behind rather than failing a yft that
                    // was already built.
                    dir.Delete(true);
                }
                catch (IOException)
                {
                }
            }
        }
    }

    /// <summary>vehicle_lightsemissive with its texture: the name is what's patched.</summary>
    private static XElement Shader(string texture)
    {
        // The template is a deep copy, so patching it leaves the shared game shader list
        // unchanged.
        var shader = new XElement(PartsEngine.GameShaders.Value["vehicle_lightsemissive"]);
        var diffuse = shader.Element("Parameters")!.Elements("Item")
            .First(i => i.Attribute("name")?.Value == "DiffuseSampler");
        // Any Name the template carries is removed first, so the sampler ends up with exactly one.
        diffuse.Element("Name")?.Remove();
        diffuse.Add(new XElement("Name", texture));
        return shader;
    }

    /// <summary>
    /// The copy keeps the template model's other settings, points at the given bone, and starts
    /// with no geometries. It is appended to the drawable's high models only.
    /// </summary>
    private static XElement NewModel(XElement drawable, XElement like, int bone)
    {
        var model = new XElement(like);
        model.Element("BoneIndex")?.SetAttributeValue("value", bone);
        model.Element("Geometries")!.RemoveNodes();
        drawable.Element("DrawableModelsHigh")!.Add(model);
        return model;
    }

    /// <summary>Adds the lamp's geometry to a model, in the layout of its vehicle_lightsemissive template.</summary>
    private static void Add(
        XElement model,
        Shape shape,
        int shader,
        int? bone,
        Matrix toModel,
        XElement shaders)
    {
        // The template comes from the model's own geometries and the shader list. A model with
        // none, such as a new copy, takes the layout from the first model beside it that has some.
        var geometries = model.Element("Geometries")!;
        XElement? source = geometries.Elements("Item").Any()
            ? geometries
            : model.Parent?.Elements("Item").Select(m => m.Element("Geometries"))
                .FirstOrDefault(g => g != null && g.Elements("Item").Any());
        if (source == null)
        {
            throw new InvalidDataException("The car's model has no geometry to copy the vertex layout from.");
        }

        geometries.Add(Geometry(shape, PartsEngine.Template(source, shaders, "vehicle_lightsemissive"),
            shader, bone, toModel));
    }

    private static XElement Geometry(
        Shape shape,
        XElement template,
        int shader,
        int? bone,
        Matrix toModel)
    {
        // The layout is copied from the template, and every vertex row is written in the same
        // element order with the same component counts.
        var layout = new XElement(template.Element("VertexBuffer")!.Element("Layout")!);
        var names = layout.Elements().Select(e => e.Name.LocalName).ToList();
        var sizes = PartsEngine.GroupSizes(template, names);

        // Every vertex takes the template's first Colour1 value, or the fallback when the template
        // has none.
        var colour1 = PartsEngine.FirstGroup(template, names, sizes, "Colour1") ?? "0 0 0 255";
        var data = new StringBuilder();
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (var i = 0; i < shape.Positions.Length; i++)
        {
            // For a skinned model toModel is the identity; for a rigid model it moves car space
            // into the bone's space.
            var position = Vector3.TransformCoordinate(shape.Positions[i], toModel);
            var normal = Vector3.Normalize(Vector3.TransformNormal(shape.Normals[i], toModel));
            // The tangent is a cross product with the normal, so the axis is switched to X when
            // the normal lies near Z. For example, normal (0,0,1) takes X, and the cross product
            // gives (0,-1,0).
            var axis = MathF.Abs(normal.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX;
            var tangent = Vector3.Cross(axis, normal);
            tangent = tangent.LengthSquared() > 1e-8f ? Vector3.Normalize(tangent) : Vector3.UnitX;
            min = Vector3.Min(min, position);
            max = Vector3.Max(max, position);

            var row = new List<string>(names.Count);
            for (var k = 0; k < names.Count; k++)
            {
                row.Add(names[k] switch
                {
                    "Position" => $"{PartsEngine.F(position.X)} {PartsEngine.F(position.Y)} {PartsEngine.F(position.Z)}",
                    "BlendWeights" => "0 0 255 0",
                    "BlendIndices" => "0 0 0 0",
                    "Normal" => $"{PartsEngine.F(normal.X)} {PartsEngine.F(normal.Y)} {PartsEngine.F(normal.Z)}",
                    "Colour0" => "255 255 255 0",
                    "Colour1" => colour1,
                    "Tangent" => sizes[k] == 3
                        ? $"{PartsEngine.F(tangent.X)} {PartsEngine.F(tangent.Y)} {PartsEngine.F(tangent.Z)}"
                        : $"{PartsEngine.F(tangent.X)} {PartsEngine.F(tangent.Y)} {PartsEngine.F(tangent.Z)} 1",
                    _ when names[k].StartsWith("TexCoord") => string.Join(' ',
                        Enumerable.Repeat("0.5", Math.Min(2, sizes[k])).Concat(Enumerable.Repeat("0", Math.Max(0, sizes[k] - 2)))),
                    _ => string.Join(' ', Enumerable.Repeat("0", Math.Max(1, sizes[k]))),
                });
            }

            data.Append("        ").AppendLine(string.Join("   ", row));
        }

        var indices = new StringBuilder();
        // Indices are written 24 to a line, and the last line holds whatever is left.
        for (var t = 0; t < shape.Indices.Length; t += 24)
        {
            indices.Append("        ").AppendLine(string.Join(' ', shape.Indices.Skip(t).Take(24)));
        }

        var geometry = new XElement("Item",
            new XElement("ShaderIndex", new XAttribute("value", shader)),
            new XElement("BoundingBoxMin",
                new XAttribute("x", PartsEngine.F(min.X)), new XAttribute("y", PartsEngine.F(min.Y)),
                new XAttribute("z", PartsEngine.F(min.Z)), new XAttribute("w", PartsEngine.F(min.X))),
            new XElement("BoundingBoxMax",
                new XAttribute("x", PartsEngine.F(max.X)), new XAttribute("y", PartsEngine.F(max.Y)),
                new XAttribute("z", PartsEngine.F(max.Z)), new XAttribute("w", PartsEngine.F(max.X))));
        // Only skinned geometry carries BoneIDs; rigid geometry is placed by its model's
        // BoneIndex.
        if (bone is { } at)
        {
            geometry.Add(new XElement("BoneIDs", at.ToString(CultureInfo.InvariantCulture)));
        }

        geometry.Add(
            new XElement("VertexBuffer",
                new XElement("Flags", new XAttribute("value", "0")),
                layout,
                new XElement("Data", "\n" + data + "       ")),
            new XElement("IndexBuffer",
                new XElement("Data", "\n" + indices + "       ")));
        return geometry;
    }

    private static LiveryFile Textures(string name, byte[] data, List<SafetyLight> lights)
    {
        lock (LiveryEngine.Gate)
        {
            // Set inside the lock, like in Inject, before CodeWalker opens the ytd.
            RpfManager.IsGen9 = false;
            var ytd = YtdEngine.Open(data, name);
            var list = ytd.TextureDict?.Textures?.data_items?.Where(t => t != null).ToList() ?? [];
            // One 8x8 texture per colour.
            foreach (var colour in lights.Select(l => l.Colour).DistinctBy(Hex))
            {
                var rgb = Rgb(colour)!.Value;
                using var image = new Image<Rgba32>(8, 8, new Rgba32(rgb.r, rgb.g, rgb.b)); // opaque
                var texture = TextureCodec.Encode(image, CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT1, true, false);
                var textureName = TextureName(colour);
                // The name is registered with CodeWalker's name index as well as hashed, so the
                // texture's hash can be resolved back to its name.
                CodeWalker.GameFiles.JenkIndex.Ensure(textureName);
                texture.Name = textureName;
                texture.NameHash = CodeWalker.GameFiles.JenkHash.GenHash(textureName);
                texture.Usage = CodeWalker.GameFiles.TextureUsage.DIFFUSE;
                // Any texture with the same name is dropped first, so running again replaces a
                // lamp's colour instead of adding a duplicate.
                list.RemoveAll(t => string.Equals(t!.Name, textureName, StringComparison.OrdinalIgnoreCase));
                list.Add(texture);
            }

            // The dictionary is rebuilt from the edited list, with the new textures at its end.
            ytd.TextureDict!.BuildFromTextureList(list);
            return new LiveryFile(name, ytd.Save());
        }
    }

    /// <summary>
    /// -1 stands for no id, and the lookups here only ever search for a positive id.
    /// </summary>
    private static int IdOf(XElement item) =>
        int.TryParse(item.Element("id")?.Attribute("value")?.Value, out var id) ? id : -1;

    /// <summary>
    /// Every siren settings Item of every opened carcols.meta, paired with the document it lives
    /// in, so the match can be edited and committed in place.
    /// </summary>
    private static IEnumerable<(MetaDoc d, XElement i)> SirenItems(MetaSet set) =>
        set.Of(MetaKind.Carcols).SelectMany(d =>
            d.Doc.Root.Element("Sirens") is { } s
                ? s.Elements("Item").Select(i => (d, i))
                : []);

    /// <summary>
    /// Writes the new lamps' beacons into the car's siren settings in carcols.meta. A car with no
    /// settings, or with settings other cars share, gets its own copy under a free id. Returns the
    /// meta files that changed and the car's siren settings id.
    /// </summary>
    private static (IReadOnlyList<LiveryFile> metas, int id) Carcols(
        string model,
        IReadOnlyList<MetaFileText> metas,
        List<SafetyLight> all,
        List<string> notes)
    {
        // Joining lamps use the car's existing beacons as they are, so only new lamps are written.
        var lights = all.Where(l => !l.Join).ToList();
        if (lights.Count == 0)
        {
            return ([], 0);
        }

        var set = new MetaSet(metas);
        // The text of every document before editing, used at the end to return only the files that
        // changed.
        var original = set.Docs.ToDictionary(d => d.Path, d => d.Text, StringComparer.OrdinalIgnoreCase);
        var n = set.Variation(model);
        if (n == null)
        {
            notes.Add($"{model} isn't in a carvariations.meta here, so the siren settings weren't written. " +
                      "Open the whole resource folder and create the lights again.");
            return ([], 0);
        }

        var idText = n.Value.Item2.Element("sirenSettings")?.Attribute("value")?.Value?.Trim() ?? "";
        // A missing or unparseable id leaves id at 0, which is treated as having no settings.
        int.TryParse(idText, out var id);
        var found = id <= 0
            ? default
            : SirenItems(set).FirstOrDefault(s => IdOf(s.Item2) == id);
        // Counts the cars whose sirenSettings text matches exactly, this car included. For
        // example, 3 means two other cars share the settings.
        var sharing = id > 0
            ? set.VariationItems()
                .Count(v => v.Item2.Element("sirenSettings")?.Attribute("value")?.Value?.Trim() == idText)
            : 0;
        if (found.Item2 == null || sharing > 1)
        {
            // New ids start at 100 and skip every id in the opened carcols files and the game's
            // own. For example, with 100, 101 and 105 taken, the new id is 102.
            var used = new HashSet<int>(SirenItems(set).Select(s => IdOf(s.Item2)).Concat(Kb.GameSirenIds));
            var next = 100;
            while (used.Contains(next))
            {
                next++;
            }

            // The shared settings are copied with their beacons, or the built-in template is used.
            // Whitespace is stripped so the copy carries no indentation of its own.
            var own = Plain(found.Item2 ?? Xml.Parse(SettingXml));
            own.Element("id")!.SetAttributeValue("value", next);
            own.Element("name")!.Value = model;
            // Checked before the edit, so the note can say whether a carcols.meta had to be
            // created.
            var has = set.Of(MetaKind.Carcols).Any();
            MetaEditor.Apply(set, [new MetaOp
            {
                Op = "sirenAdd",
                Model = model,
                File = found.d?.Path,
                Text = own.ToString(),
            }]);
            notes.Add(found.Item2 == null
                ? (has ? $"Made siren settings {next} for {model}." : $"Made carcols.meta with siren settings {next} for {model}.")
                : $"Siren settings {id} are shared with {sharing - 1} other car{(sharing > 2 ? "s" : "")}, so {model} got its own copy ({next}). The others keep theirs.");
            id = next;
            // The settings are looked up again by the new id, so found now points at the copy and
            // the document that holds it.
            found = SirenItems(set).First(s => IdOf(s.Item2) == id);
        }

        var settings = found.Item2!;
        var beacons = settings.Element("sirens") ?? Xml.Ensure(settings, "sirens");
        var need = lights.Max(l => l.Siren);
        // Missing beacons are copies of the last one, or of the template, with light turned off.
        // For example, with 3 beacons and a highest siren of 5, two copies are added.
        while (beacons.Elements("Item").Count() < need)
        {
            var beacon = Plain(beacons.Elements("Item").LastOrDefault() ?? Xml.Parse(BeaconXml));
            Set(beacon, "light", "false");
            // Each copy is inserted as a freshly parsed element.
            Xml.Insert(beacons, Xml.Parse(beacon.ToString()));
        }

        var items = beacons.Elements("Item").ToList();
        foreach (var light in lights)
        {
            // Siren N is the Nth beacon. The loop above ensures there are at least as many beacons
            // as the highest siren.
            var beacon = items[light.Siren - 1];
            var rgb = Rgb(light.Colour)!.Value;
            var direction = Delta(light.Direction).ToString("0.000000", CultureInfo.InvariantCulture);
            // The colour becomes opaque ARGB. For example, "#FF8000" becomes 0xFFFF8000.
            Set(beacon, "color", $"0xFF{rgb.r:X2}{rgb.g:X2}{rgb.b:X2}");
            Set(beacon, "flashiness/sequencer", light.Sequencer.ToString(CultureInfo.InvariantCulture));
            Set(beacon, "flashiness/multiples", Math.Clamp(light.Multiples, 1, 4).ToString(CultureInfo.InvariantCulture));
            Set(beacon, "flashiness/delta", direction);
            Set(beacon, "rotation/delta", direction);
            Set(beacon, "rotate", "false");
            Set(beacon, "flash", "true");
            Set(beacon, "light", "true");
            Set(beacon, "scale", "true");
            // NewGrow here matches the Grow that Grows gave every new lamp, which ShapeOf divided
            // the lamp's mesh by.
            Set(beacon, "scaleFactor", NewGrow.ToString(CultureInfo.InvariantCulture));
        }

        // Only the document that holds the settings is committed. The comparison with the saved
        // texts then returns that file and any other file the edit changed or created.
        found.d.Commit();
        return (
            set.Docs.Where(d => !original.TryGetValue(d.Path, out var o) || o != d.Text)
                .Select(d => new LiveryFile(d.Path, System.Text.Encoding.UTF8.GetBytes(d.Text))).ToList(),
            id);
    }

    /// <summary>
    /// An element with every text node that's only whitespace removed: a pretty-printed copy
    /// of a fragment carries its own indentation, and what goes in a meta doc carries none.
    /// </summary>
    private static XElement Plain(XElement element)
    {
        var copy = new XElement(element);
        // CDATA is kept even when it holds only whitespace. The list is taken first so that nodes
        // can be removed while the loop runs.
        foreach (var text in copy.DescendantNodes().OfType<XText>()
            .Where(t => t is not XCData && string.IsNullOrWhiteSpace(t.Value)).ToList())
        {
            text.Remove();
        }

        return copy;
    }

    private static void Set(XElement beacon, string path, string value)
    {
        var element = beacon;
        foreach (var part in path.Split('/'))
        {
            // Each step of the slash-separated path is created when missing, so
            // "flashiness/sequencer" works on a beacon that lacks flashiness.
            element = element.Element(part) ?? Xml.Ensure(element, part);
        }

        element.SetAttributeValue("value", value);
    }
}
