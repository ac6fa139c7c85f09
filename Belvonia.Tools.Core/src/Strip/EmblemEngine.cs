/*
 * Adds picked logo meshes and their textures to vehicle files and returns the rebuilt files. Apply
 * resolves every logo first, writes each distinct logo texture plus a shared flat normal map into
 * the car's texture dictionary, then passes every model file through Inject. Inject turns the
 * model into XML, adds one badge shader per texture, poses each logo with Pose, and appends it as
 * new geometry. Both file steps run under LiveryEngine.Gate and set RpfManager.IsGen9 inside it,
 * so rebuilds never overlap. Bone fallbacks are reported in the returned notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BCnEncoder.ImageSharp;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Parts;
using CodeWalker.GameFiles;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Belvonia.Tools.Core.Strip;

/// <summary>
/// Puts logos on the body. Each logo's mesh is posed where it was picked, added to the car's
/// high detail model, and its texture is written into the car's ytd.
/// </summary>
public static class EmblemEngine
{
    public static EmblemResult Apply(EmblemInput input)
    {
        // The checks run before any file is opened, so a bad call fails with nothing half written.
        if (input.Places.Count == 0) throw new InvalidOperationException("Pick a logo first.");
        if (input.Yfts.Count == 0) throw new InvalidOperationException("Open the car's yft first.");
        if (input.Ytd is null || string.IsNullOrEmpty(input.YtdName))
            throw new InvalidOperationException("Open the car's ytd with the car: the logo texture is saved in it.");

        // Shared by every Inject call, so notes from all model files end up in one list.
        var notes = new List<string>();
        var badges = new List<(EmblemPlace Place, BadgeMesh Badge)>();
        foreach (var place in input.Places)
        {
            // Every logo is looked up before any file is touched, so one unknown logo stops the
            // whole call.
            var mesh = BadgeCatalog.Get(place.Badge)
                       ?? throw new InvalidOperationException(
                           $"Logo '{place.Badge}' isn't in the library. Refresh the logos from the game.");
            badges.Add((place, mesh));
        }

        // The texture file always comes first in the result, followed by the model files in input
        // order; each model file receives every logo.
        var files = new List<LiveryFile> { Textures(input.YtdName, input.Ytd, badges.Select(b => b.Badge).ToList()) };
        foreach (var (name, data) in input.Yfts)
            files.Add(new LiveryFile(name, Inject(data, name, badges, notes)));

        return new EmblemResult(files, notes);
    }

    /// <summary>
    /// The logos ride on the ytd that already holds the car's paint, so the diffuse and the normal
    /// go into that same dictionary rather than a second ytd the game would have to reference.
    /// </summary>
    private static LiveryFile Textures(string name, byte[] data, List<BadgeMesh> badges)
    {
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            var ytd = YtdEngine.Open(data, name);
            // A dictionary without textures starts from an empty list, and null slots are dropped
            // so they don't reach the rebuild.
            var textures = ytd.TextureDict?.Textures?.data_items?.Where(t => t is not null).ToList() ?? new List<Texture>();

            // Logos that share a texture name, compared without case, are encoded only once.
            foreach (var badge in badges.DistinctBy(b => b.TextureName, StringComparer.OrdinalIgnoreCase))
            {
                using var image = Image.Load<Rgba32>(badge.TexturePng);
                // Alpha is kept so the logo's transparent edges stay transparent on the paint.
                var texture = TextureCodec.Encode(image, TextureFormat.D3DFMT_DXT5, highQuality: true, mipmaps: true);

                JenkIndex.Ensure(badge.TextureName);
                texture.Name = badge.TextureName;
                texture.NameHash = JenkHash.GenHash(badge.TextureName);
                texture.Usage = TextureUsage.DIFFUSE;

                // Any texture of the same name is removed first, so applying a logo again replaces
                // its texture instead of adding a second copy.
                textures.RemoveAll(t => string.Equals(t.Name, badge.TextureName, StringComparison.OrdinalIgnoreCase));
                textures.Add(texture);
            }

            // A flat normal map for the logos' bump sampler, added once.
            if (!textures.Any(t => string.Equals(t.Name, "blank_normal", StringComparison.OrdinalIgnoreCase)))
            {
                // Four by four is enough for a single colour; 128,128,255 is the usual encoding of
                // a normal that points straight out, so the bump sampler leaves the logo unbent.
                using var flat = new Image<Rgba32>(4, 4, new Rgba32(128, 128, 255, 255));
                var texture = TextureCodec.Encode(flat, TextureFormat.D3DFMT_DXT5, highQuality: true, mipmaps: true);
                JenkIndex.Ensure("blank_normal");
                texture.Name = "blank_normal";
                texture.NameHash = JenkHash.GenHash("blank_normal");
                texture.Usage = TextureUsage.NORMAL;
                textures.Add(texture);
            }

            ytd.TextureDict.BuildFromTextureList(textures);
            return new LiveryFile(name, ytd.Save());
        }
    }

    private static byte[] Inject(byte[] data, string name, List<(EmblemPlace Place, BadgeMesh Badge)> badges, List<string> notes)
    {
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, name);
            // A model without a skeleton gives an empty bone array, and the lookups below then
            // fall back to index 0.
            var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? Array.Empty<Bone>();

            // Holds the files written during the XML round trip; it is deleted in the finally
            // block, and an IOException during cleanup is ignored so it can't hide the result.
            var temp = Directory.CreateTempSubdirectory("belvonia-emblem-");
            try
            {
                var document = XDocument.Parse(YftXml.GetXml(yft, temp.FullName));
                var drawable = document.Root!.Element("Drawable")
                               ?? throw new InvalidDataException(name + " has no drawable.");
                var shaders = drawable.Element("ShaderGroup")?.Element("Shaders")
                              ?? throw new InvalidDataException(name + " has no shaders.");
                var high = drawable.Element("DrawableModelsHigh")?.Elements("Item").ToList() ?? [];
                if (high.Count == 0) throw new InvalidDataException(name + " has no high detail model.");

                // One shader per logo texture; its samplers name the textures the step above
                // writes into the ytd.
                var diffuseShader = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var diffuse in badges.Select(b => b.Badge.TextureName).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // The index is read before the shader is appended, so it is the new shader's
                    // index: with 12 shaders already present, the first texture gets 12 and the
                    // next gets 13.
                    diffuseShader[diffuse] = shaders.Elements("Item").Count();
                    shaders.Add(BadgeShader(diffuse));
                }

                var min = new Vector3(float.MaxValue);
                var max = new Vector3(float.MinValue);

                foreach (var (place, mesh) in badges)
                {
                    var boneIndex = Array.FindIndex(bones, b => string.Equals(b?.Name, place.Bone, StringComparison.OrdinalIgnoreCase));
                    if (boneIndex < 0)
                    {
                        // A note is only added when a bone other than chassis was asked for; a
                        // blank bone or a missing chassis falls back without a note.
                        if (!string.IsNullOrWhiteSpace(place.Bone) && !string.Equals(place.Bone, "chassis", StringComparison.OrdinalIgnoreCase))
                            notes.Add($"{name} has no {place.Bone} bone, so the logo follows the chassis.");
                        boneIndex = Array.FindIndex(bones, b => string.Equals(b?.Name, "chassis", StringComparison.OrdinalIgnoreCase));
                        // When there is no chassis bone either, bone 0 is used.
                        if (boneIndex < 0) boneIndex = 0;
                    }

                    // A skinned model takes the logo as placed and names its bone; otherwise the
                    // logo goes into the model of that bone and is moved into the bone's space.
                    var skin = high.FirstOrDefault(m => PartsEngine.Int(m, "HasSkin") == 1);
                    var skinned = skin is not null;
                    if (!skinned)
                    {
                        // The model that sits on the bone is used, or else the first high model;
                        // boneIndex is then taken from that model, so the bone-space move below
                        // matches the model that receives the logo.
                        skin = high.FirstOrDefault(m => PartsEngine.Int(m, "BoneIndex") == boneIndex) ?? high[0];
                        boneIndex = PartsEngine.Int(skin, "BoneIndex");
                    }

                    var pose = Pose(place, mesh);
                    var world = Matrix.Identity;
                    // The inverse bone transform is only applied when the model is not skinned and
                    // the index is a real bone, otherwise the pose is used unchanged.
                    if (!skinned && boneIndex < bones.Length && bones[boneIndex] is not null)
                        world = Matrix.Invert(bones[boneIndex].AbsTransform);
                    // SharpDX multiplies row vectors, so the pose is applied first and the inverse
                    // bone transform second.
                    var final = pose * world;

                    var geometries = skin!.Element("Geometries")!;
                    // The template supplies the vertex layout and the defaults that Geometry
                    // copies.
                    var template = PartsEngine.Template(geometries, shaders, "vehicle_badges");
                    // Only skinned models get the bone index, which Geometry writes as BoneIDs.
                    geometries.Add(Geometry(mesh, final, pose, template, diffuseShader[mesh.TextureName], skinned ? boneIndex : null, ref min, ref max));
                }

                // min and max span every logo in this file, measured in pose space, and the
                // drawable's bounds are widened to include them.
                PartsEngine.Grow(drawable, min, max);

                var xml = new StringBuilder();
                using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { Indent = true }))
                    document.Save(writer);

                RpfManager.IsGen9 = false;
                // The flag is set again right before the rebuild because Textures also sets it
                // while holding the same lock.
                return XmlYft.GetYft(xml.ToString(), temp.FullName).Save();
            }
            finally
            {
                try { temp.Delete(true); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Scales the badge so its largest side matches the picked size, turns the direction it was
    /// built facing onto the surface's facing, spins it about that facing so its axis lines up
    /// with the surface's axis, and moves it to the picked position.
    /// </summary>
    private static Matrix Pose(EmblemPlace place, BadgeMesh mesh)
    {
        // Example: a badge 0.4 by 0.2 by 0.02 picked at 0.3 has reach 0.4, so it is scaled by
        // 0.75.
        var reach = Math.Max(mesh.Size[0], Math.Max(mesh.Size[1], mesh.Size[2]));
        var slot = Math.Clamp(place.Slot, 0.01f, 1.5f);
        // A mesh with no extent keeps its own size, and the scale stays between 0.05 and 8 times
        // whatever was picked.
        var scale = reach > 1e-6f ? Math.Clamp(slot / reach, 0.05f, 8f) : 1f;

        var from = Norm(mesh.Facing);
        var to = Norm(place.Facing);
        // The picker's plane axis lies in the face it was built pointing along; when the surface
        // turns the badge onto another face the axis has to ride along rather than stay behind.
        var badgeAxis = PlaneAxis(mesh.Axis, from);
        var surfaceAxis = PlaneAxis(place.Axis, to);
        var aligned = RotationBetween(from, to);
        var turned = Vector3.Normalize(Vector3.TransformNormal(badgeAxis, Matrix.RotationQuaternion(aligned)));
        // The axis is flattened onto the surface plane again so any rounding from the rotation
        // doesn't tilt the spin angle.
        turned = PlaneAxis([turned.X, turned.Y, turned.Z], to);
        // A signed angle about the surface normal: the sine comes from the cross product along the
        // normal, the cosine from the dot product.
        var spin = MathF.Atan2(
            Vector3.Dot(to, Vector3.Cross(turned, surfaceAxis)),
            Vector3.Dot(turned, surfaceAxis));
        // Read left to right, the badge is scaled, turned onto the surface, spun about the surface
        // normal and then moved into place.
        return Matrix.Scaling(scale)
               * Matrix.RotationQuaternion(aligned) * Matrix.RotationAxis(to, spin)
               * Matrix.Translation(place.Position[0], place.Position[1], place.Position[2]);
    }

    /// <summary>
    /// A missing, short or near-zero vector becomes UnitY, which is also the fallback facing that
    /// Pose relies on.
    /// </summary>
    private static Vector3 Norm(float[]? v)
        => v is null || v.Length < 3 ? Vector3.UnitY
           : new Vector3(v[0], v[1], v[2]).LengthSquared() > 1e-12f ? Vector3.Normalize(new Vector3(v[0], v[1], v[2]))
           : Vector3.UnitY;

    /// <summary>Settles a vector onto the plane whose normal it is given.</summary>
    private static Vector3 PlaneAxis(float[]? v, Vector3 normal)
    {
        var axis = Norm(v);
        // The part along the normal is subtracted, leaving only the part that lies in the plane.
        axis -= normal * Vector3.Dot(axis, normal);
        if (axis.LengthSquared() < 1e-8f)
        {
            axis = MathF.Abs(normal.X) < 0.8f ? Vector3.UnitX : Vector3.UnitY;
            axis -= normal * Vector3.Dot(axis, normal);
        }
        return Vector3.Normalize(axis);
    }

    /// <summary>The shortest turn that carries one unit vector onto another.</summary>
    private static Quaternion RotationBetween(Vector3 from, Vector3 to)
    {
        from = Vector3.Normalize(from);
        to = Vector3.Normalize(to);
        var cos = Math.Clamp(Vector3.Dot(from, to), -1f, 1f);
        // Vectors that nearly match give no turn, which also prevents a near-zero quaternion from
        // being normalized.
        if (cos > 0.999999f) return Quaternion.Identity;
        if (cos < -0.999999f)
        {
            // Straight back the way it came: turn about anything square to it.
            var square = Vector3.Cross(Vector3.UnitX, from);
            if (square.LengthSquared() < 1e-8f) square = Vector3.Cross(Vector3.UnitY, from);
            return Quaternion.RotationAxis(Vector3.Normalize(square), MathF.PI);
        }
        var cross = Vector3.Cross(from, to);
        // The cross product has length sin θ and 1 + cos θ is twice cos²(θ/2), so after
        // normalizing this is the half-angle form; X to Y gives (0,0,1,1), a 90 degree turn about
        // Z.
        return Quaternion.Normalize(new Quaternion(cross.X, cross.Y, cross.Z, 1f + cos));
    }

    private static XElement BadgeShader(string diffuse)
    {
        if (!PartsEngine.GameShaders.Value.TryGetValue("vehicle_badges", out var game))
            throw new InvalidOperationException("vehicle_badges is missing from VehicleShaders.xml.");
        // The game's shader definition is copied, so the shared template is never changed.
        var shader = new XElement(game);
        foreach (var parameter in shader.Element("Parameters")?.Elements("Item") ?? [])
        {
            var sampler = parameter.Attribute("name")?.Value ?? "";
            if (parameter.Attribute("type")?.Value != "Texture") continue;
            // Any texture name already in the definition is dropped first; texture samplers other
            // than diffuse and bump are left without a name.
            parameter.Element("Name")?.Remove();
            if (string.Equals(sampler, "DiffuseSampler", StringComparison.OrdinalIgnoreCase))
                parameter.Add(new XElement("Name", diffuse));
            else if (string.Equals(sampler, "BumpSampler", StringComparison.OrdinalIgnoreCase))
                parameter.Add(new XElement("Name", "blank_normal"));
        }
        return shader;
    }

    private static XElement Geometry(BadgeMesh mesh, Matrix final, Matrix world, XElement template, int shader, int? bone,
        ref Vector3 min, ref Vector3 max)
    {
        var layout = new XElement(template.Element("VertexBuffer")!.Element("Layout")!);
        var slots = layout.Elements().Select(e => e.Name.LocalName).ToList();
        var sizes = PartsEngine.GroupSizes(template, slots);
        // The template's Colour1 is reused for every vertex when the template has that slot.
        var colour1 = PartsEngine.FirstGroup(template, slots, sizes, "Colour1") ?? "0 0 0 255";

        var rows = new StringBuilder();
        var box = new Vector3(float.MaxValue);
        var boxMax = new Vector3(float.MinValue);
        // Positions and normals are read as flat x, y, z triples, and UVs as u, v pairs.
        var count = mesh.Positions.Length / 3;
        for (var i = 0; i < count; i++)
        {
            var local = new Vector3(mesh.Positions[i * 3], mesh.Positions[i * 3 + 1], mesh.Positions[i * 3 + 2]);
            var p = Vector3.TransformCoordinate(local, final);
            // The drawable's bounds grow by the vertex as posed; the geometry's own box by the
            // vertex as written.
            var b = Vector3.TransformCoordinate(local, world);
            min = Vector3.Min(min, b);
            max = Vector3.Max(max, b);
            box = Vector3.Min(box, p);
            boxMax = Vector3.Max(boxMax, p);
            var n = Vector3.Normalize(Vector3.TransformNormal(
                new Vector3(mesh.Normals[i * 3], mesh.Normals[i * 3 + 1], mesh.Normals[i * 3 + 2]), final));
            // The tangent is any vector at right angles to the normal, built from Z, or from X
            // when the normal lies close to Z.
            var side = Vector3.Cross(MathF.Abs(n.Z) < 0.9f ? Vector3.UnitZ : Vector3.UnitX, n);
            side = side.LengthSquared() > 1e-8f ? Vector3.Normalize(side) : Vector3.UnitX;

            // A vertex with no UV gets the middle of the texture.
            var u = i * 2 < mesh.Uvs.Length ? mesh.Uvs[i * 2] : .5f;
            var v = i * 2 + 1 < mesh.Uvs.Length ? mesh.Uvs[i * 2 + 1] : .5f;
            var parts = new List<string>(slots.Count);
            for (var s = 0; s < slots.Count; s++)
                parts.Add(slots[s] switch
                {
                    "Position" => $"{PartsEngine.F(p.X)} {PartsEngine.F(p.Y)} {PartsEngine.F(p.Z)}",
                    "BlendWeights" => "0 0 255 0",
                    "BlendIndices" => "0 0 0 0",
                    "Normal" => $"{PartsEngine.F(n.X)} {PartsEngine.F(n.Y)} {PartsEngine.F(n.Z)}",
                    "Colour0" => "255 255 255 255",
                    "Colour1" => colour1,
                    "Tangent" => sizes[s] == 3
                        ? $"{PartsEngine.F(side.X)} {PartsEngine.F(side.Y)} {PartsEngine.F(side.Z)}"
                        : $"{PartsEngine.F(side.X)} {PartsEngine.F(side.Y)} {PartsEngine.F(side.Z)} 1",
                    var slot when slot.StartsWith("TexCoord") => sizes[s] >= 2 ? $"{PartsEngine.F(u)} {PartsEngine.F(v)}" : PartsEngine.F(u),
                    _ => string.Join(' ', Enumerable.Repeat("0", Math.Max(1, sizes[s]))),
                });
            rows.Append("        ").AppendLine(string.Join("   ", parts));
        }

        var indices = new StringBuilder();
        // Indices are written 24 per line.
        for (var i = 0; i < mesh.Indices.Length; i += 24)
            indices.Append("        ").AppendLine(string.Join(' ', mesh.Indices.Skip(i).Take(24)));

        var geometry = new XElement("Item",
            new XElement("ShaderIndex", new XAttribute("value", shader)),
            new XElement("BoundingBoxMin", new XAttribute("x", PartsEngine.F(box.X)), new XAttribute("y", PartsEngine.F(box.Y)),
                new XAttribute("z", PartsEngine.F(box.Z)), new XAttribute("w", PartsEngine.F(box.X))),
            new XElement("BoundingBoxMax", new XAttribute("x", PartsEngine.F(boxMax.X)), new XAttribute("y", PartsEngine.F(boxMax.Y)),
                new XAttribute("z", PartsEngine.F(boxMax.Z)), new XAttribute("w", PartsEngine.F(boxMax.X))));
        // BoneIDs is only written for skinned models, since the non-skinned path has already moved
        // the logo into its bone's space.
        if (bone is { } boneIndex)
            geometry.Add(new XElement("BoneIDs", boneIndex.ToString(CultureInfo.InvariantCulture)));
        geometry.Add(
            new XElement("VertexBuffer",
                new XElement("Flags", new XAttribute("value", "0")),
                layout,
                new XElement("Data", "\n" + rows + "       ")),
            new XElement("IndexBuffer",
                new XElement("Data", "\n" + indices + "       ")));

        return geometry;
    }
}

/// <summary>
/// Ytd and YtdName are nullable in the record, but Apply rejects a call where either one is
/// missing.
/// </summary>
public sealed record EmblemInput(
    IReadOnlyList<EmblemPlace> Places,
    IReadOnlyList<(string Name, byte[] Data)> Yfts,
    byte[]? Ytd,
    string? YtdName);

/// <summary>
/// Files contains the texture file followed by each model file.
/// </summary>
public sealed record EmblemResult(IReadOnlyList<LiveryFile> Files, IReadOnlyList<string> Notes);
