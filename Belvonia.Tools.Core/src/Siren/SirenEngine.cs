/*
 * Opens a vehicle model for the viewer and answers later texture requests. Open loads and analyzes
 * the model under the shared LiveryEngine.Gate lock, gathers every texture it can reach through
 * Collect, and packs each shown part's vertex data into one binary mesh. Each part gets a readable
 * name through a chain of fallbacks over panels, bones, texture names and shader names. The scene
 * keeps the texture lookup, so Texture and Encode can later decode a texture on demand and cache
 * its PNG in the scene's own map, taking the same gate while decoding.
 */
using CodeWalker.GameFiles;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Strip;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core.Siren;

public static class SirenEngine
{
    /// <summary>Served textures are scaled down so their longer edge is at most this, keeping the
    /// payload and the memory it takes bounded.</summary>
    private const int MaxEdge = 1024;

    /// <summary>The shared texture banks the app ships with, read once and kept.</summary>
    private static readonly Lazy<SharedTextures> BundledShared = new(() => SharedTextures.LoadBest());

    /// <summary>The caller's shared banks when they hold anything; otherwise the bundled ones.</summary>
    internal static SharedTextures EnsureShared(SharedTextures shared) => shared is { Count: > 0 } ? shared : BundledShared.Value;

    /// <summary>
    /// Builds the whole scene in one pass and returns it with its texture lookup attached. Throws
    /// InvalidDataException when StripEngine shows no part at all.
    /// </summary>
    public static SirenScene Open(byte[] yftData, string yftName, IEnumerable<(string Name, byte[] Data)> ytds, SharedTextures shared = null)
    {
        // Resolved before taking the gate, so the first use of the bundled banks is not loaded
        // while the lock is held.
        shared = EnsureShared(shared);
        // Loading, analysis, texture collection and bone reads all run under this gate, the same
        // lock Encode holds while decoding.
        lock (LiveryEngine.Gate)
        {
            YftFile yft = LiveryEngine.Load(yftData, yftName);
            LiveryEngine.Analysis analysis = LiveryEngine.Analyze(yft);
            var shown = StripEngine.Display(analysis, yft);
            if (shown.Count == 0)
            {
                // Nothing can be drawn, so the open fails instead of returning an empty scene.
                throw new InvalidDataException("الملف ما فيه مجسم نقدر نقرأه.");
            }

            var (lookup, sources) = Collect(yft, yftName, ytds, shared);

            // Material list order matches analysis.Materials, so a slot's Material number indexes
            // straight into it; only a material's first shader is read.
            var materials = analysis.Materials
                .Select(m =>
                {
                    ShaderFX shader = m.Shaders.FirstOrDefault();
                    return new SirenMaterial(m.Id, m.Shader, Samplers(shader), VectorsOf(shader));
                }).ToList();

            // Holds min X, Y, Z and then max X, Y, Z. If no shown part has a vertex, the values
            // stay at float.MaxValue and float.MinValue.
            var bounds = new[] { float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue };
            var geometries = new List<SirenGeometry>();
            using var raw = new MemoryStream();
            using var bw = new BinaryWriter(raw);

            foreach (StripEngine.Shown part in shown)
            {
                LiveryEngine.GeomData geom = part.Geom;
                // A material number outside the list leaves the part with no material and an empty
                // shader name.
                SirenMaterial material = part.Slot.Material >= 0 && part.Slot.Material < materials.Count
                    ? materials[part.Slot.Material] : null;
                string shader = material?.Shader ?? "";

                geometries.Add(new SirenGeometry(
                    part.Slot.Material, geom.Positions.Length, geom.Indices.Length,
                    GeometryName(part, material), shader, part.Source >= 0));

                // Each part writes, in order: positions (12 bytes each), normals (12 bytes each),
                // UVs (8 bytes each, one per position), indices widened to 4-byte uints, then bone
                // numbers as 2-byte ushorts. The counts recorded in SirenGeometry are what a
                // reader needs to walk this layout.
                foreach (Vector3 v in geom.Positions)
                {
                    bw.Write(v.X); bw.Write(v.Y); bw.Write(v.Z);
                    bounds[0] = Math.Min(bounds[0], v.X); bounds[1] = Math.Min(bounds[1], v.Y); bounds[2] = Math.Min(bounds[2], v.Z);
                    bounds[3] = Math.Max(bounds[3], v.X); bounds[4] = Math.Max(bounds[4], v.Y); bounds[5] = Math.Max(bounds[5], v.Z);
                }
                foreach (Vector3 n in part.Normals) { bw.Write(n.X); bw.Write(n.Y); bw.Write(n.Z); }
                // Uvs always yields exactly the position count, so the UV block keeps the same
                // length as the position block even when the vertex buffer can't be read.
                foreach ((float u, float v) in Uvs(part.Slot.Geometry, geom.Positions.Length)) { bw.Write(u); bw.Write(v); }
                foreach (ushort i in geom.Indices) { bw.Write((uint)i); }
                // Negative bone numbers are written as 0.
                foreach (int b in geom.Bones) { bw.Write((ushort)Math.Max(0, b)); }
                // An odd bone count gets one padding ushort, so each part's bone block is a whole
                // multiple of 4 bytes. For example, 3 bones plus padding take 8 bytes.
                if (geom.Bones.Length % 2 == 1) { bw.Write((ushort)0); }
            }
            bw.Flush();

            // Every bone as it is drawn; a model without a skeleton gets a single chassis bone.
            Bone[] bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items;
            // Bones keep their array index, and Describe uses that index to name any bone that has
            // no name.
            IReadOnlyList<SirenBone> boneList = bones is { Length: > 0 }
                ? bones.Select((b, i) => Describe(b, i)).ToList()
                : [new SirenBone("chassis", -1, 0, new float[3], new[] { 0f, 1f, 0f }, new float[] { 0f, 0f, 0f, 1f })];

            // Only names that resolve are listed, once each, ignoring case, and each comes with
            // the bank it was found in.
            var textures = materials.SelectMany(m => m.Textures.Values).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(lookup.ContainsKey)
                .Select(n => new SirenTexture(lookup[n].Name, lookup[n].Width, lookup[n].Height, sources[n]))
                .ToList();

            // Every sampler name that no dictionary or bank supplied, sorted case-insensitively.
            var missing = materials.SelectMany(m => m.Textures.Values).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => !lookup.ContainsKey(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

            return new SirenScene
            {
                Model = LiveryEngine.ModelName(yftName),
                Materials = materials,
                Geometries = geometries,
                Bones = boneList,
                Collision = CollisionOf(yft),
                Bounds = bounds,
                Mesh = raw.ToArray(),
                Textures = textures,
                Missing = missing,
                Lookup = lookup,
            };
        }
    }

    /// <summary>
    /// A slot's own name, when it carries one; otherwise the most telling name its panels, bone,
    /// textures or shader give it.
    /// </summary>
    private static string GeometryName(StripEngine.Shown shown, SirenMaterial material)
    {
        // A slot's own panels beat everything else.
        if (shown.Source >= 0)
        {
            // The first non-blank panel name is used as it stands, even if it is a generic bone
            // name.
            string own = shown.Geom.Panels.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
            if (!string.IsNullOrWhiteSpace(own)) { return own; }
        }

        // A part is what it is. First the dominant name its own vertices are weighted to, when that's
        // not one of the generic body bones.
        string lead = DominantName(shown.Geom.Panels);
        // A dominant name that is a generic body bone is held back here and used only as a late
        // fallback below.
        if (UsefulBone(lead)) { return lead; }

        // Then the bone label the slot carries.
        if (UsefulBone(shown.Slot.BoneLabel)) { return shown.Slot.BoneLabel; }

        // Asset names usually say which part they belong to. This is better than
        // pretending every unlabeled part is still the chassis.
        string texture = BestTexture(material);
        if (!string.IsNullOrWhiteSpace(texture)) { return texture; }

        string shader = ShortShader(material?.Shader);
        if (!string.IsNullOrWhiteSpace(shader)) { return shader; }

        // Only then say which bone it hangs off, generic or not.
        if (!string.IsNullOrWhiteSpace(lead)) { return lead; }
        if (!string.IsNullOrWhiteSpace(shown.Slot.BoneLabel)) { return shown.Slot.BoneLabel; }
        return "chassis";
    }

    /// <summary>
    /// Compared ignoring case after trimming, so " Chassis " also counts as generic.
    /// </summary>
    private static readonly HashSet<string> GenericBones = new(StringComparer.OrdinalIgnoreCase)
    {
        "chassis", "chassis_hi", "chassis_low", "chassis_dummy", "bodyshell", "body", "misc", "soft_1",
    };

    private static bool UsefulBone(string name) => !string.IsNullOrWhiteSpace(name) && !GenericBones.Contains(name.Trim());

    /// <summary>
    /// A slot's vertices aren't all weighted to one bone: a body panel spans several. The name the
    /// most of the slot's vertices carry is the part itself; an empty name counts as the chassis.
    /// </summary>
    private static string DominantName(string[] names)
    {
        // Returns null for no names. For example, ["door_dside_f", "door_dside_f", "", "chassis"]
        // gives a 2–2 tie between door_dside_f and chassis. The sort keeps encounter order, so
        // door_dside_f wins.
        if (names == null || names.Length == 0) { return null; }
        return names.Select(n => string.IsNullOrWhiteSpace(n) ? "chassis" : n.Trim())
            .GroupBy(n => n, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
    }

    /// <summary>
    /// Samplers are tried in this order before any other texture the material carries.
    /// </summary>
    private static readonly string[] TexturePrefer = { "DiffuseSampler", "DiffuseSampler2", "DetailSampler", "SpecularSampler", "BumpSampler" };

    /// <summary>A part's own asset name, when its maps carry a distinctive one: a tyre that comes out
    /// as T2_TYRE3 knows more about itself than a slot listing says.</summary>
    private static string BestTexture(SirenMaterial material)
    {
        if (material == null || material.Textures.Count == 0) { return null; }

        foreach (string sampler in TexturePrefer)
        {
            if (material.Textures.TryGetValue(sampler, out string name) && UsefulTexture(name))
            {
                return CleanLabel(name);
            }
        }

        // No preferred sampler held a useful name, so any other sampler's texture is taken, in
        // dictionary order.
        foreach (string name in material.Textures.Values)
        {
            if (UsefulTexture(name)) { return CleanLabel(name); }
        }
        return null;
    }

    /// <summary>Asset names that say what a part is - CarBody_F, CarMesh_T2, T2_TYRE3, CarSmoke -
    /// as opposed to the shared assets every vehicle uses.</summary>
    private static bool UsefulTexture(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) { return false; }
        // Tested on the file name without extension, so "vehshare.dds" and "vehshare" are treated
        // alike.
        string n = Path.GetFileNameWithoutExtension(name.Trim());
        if (n.Length < 2) { return false; }
        // Names starting with '~' are shared engine assets, not a part's own name.
        if (n.StartsWith('~')) { return false; }
        if (n.StartsWith("vehicle_generic", StringComparison.OrdinalIgnoreCase)) { return false; }
        if (n.StartsWith("vehshare", StringComparison.OrdinalIgnoreCase)) { return false; }
        if (n.Equals("dummy", StringComparison.OrdinalIgnoreCase)) { return false; }
        return true;
    }

    /// <summary>Where a shader says what the part is, the shader is the label: tyres are vehicle_tyre,
    /// glazing is vehicle_vehglass. Mesh and paint shaders say nothing about the part.</summary>
    private static string ShortShader(string shader)
    {
        // For example, "vehicle_tyre" becomes "tyre", and a bare "vehicle_" trims to an empty
        // string and returns null.
        if (string.IsNullOrWhiteSpace(shader)) { return null; }
        string s = shader.Trim();
        if (s.Equals("vehicle_mesh", StringComparison.OrdinalIgnoreCase)) { return null; }
        if (s.Equals("vehicle_paint1", StringComparison.OrdinalIgnoreCase)) { return null; }
        if (s.Equals("vehicle_paint2", StringComparison.OrdinalIgnoreCase)) { return null; }
        if (s.Equals("vehicle_vehglass", StringComparison.OrdinalIgnoreCase)) { return "glass"; }
        if (s.StartsWith("vehicle_", StringComparison.OrdinalIgnoreCase)) { s = s[8..]; }
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>
    /// For example, "T2_TYRE3.dds" becomes "T2_TYRE3". A name such as ".dds" has no stem and is
    /// returned trimmed as it came in.
    /// </summary>
    private static string CleanLabel(string name)
    {
        string n = Path.GetFileNameWithoutExtension(name.Trim());
        return string.IsNullOrWhiteSpace(n) ? name.Trim() : n;
    }

    /// <summary>
    /// The file's collision groups. Parents are only real where they point inside the list; anything
    /// else is -1, so a stray value can't become an index out of range in the viewer.
    /// </summary>
    private static List<SirenCollision> CollisionOf(YftFile yft)
    {
        // A fragment with no first physics LOD or no groups yields an empty list.
        FragPhysTypeGroup[] groups = yft.Fragment?.PhysicsLODGroup?.PhysicsLOD1?.Groups?.data_items;
        if (groups == null || groups.Length == 0) { return new List<SirenCollision>(); }

        var list = new List<SirenCollision>(groups.Length);
        for (int i = 0; i < groups.Length; i++)
        {
            // The name is cleared of embedded null characters before trimming.
            string name = groups[i].Name.ToString().Replace("\0", "").Trim();
            int parent = groups[i].ParentIndex;
            // For example, with 5 groups a parent of 7 becomes -1, and so does group 3 pointing at
            // itself.
            if (parent == i || parent >= groups.Length) { parent = -1; }   // -1 and a lone self pointer both mean "no parent"
            list.Add(new SirenCollision(name, parent));
        }
        return list;
    }

    /// <summary>
    /// Every texture the model can reach: its embedded dictionary, then the given dictionaries with
    /// those named after the model first, then the shared banks. The first texture of a name wins.
    /// </summary>
    public static (Dictionary<string, Texture> Lookup, Dictionary<string, string> Sources) Collect(YftFile yft, string yftName, IEnumerable<(string Name, byte[] Data)> ytds, SharedTextures shared)
    {
        // Both maps ignore case, so "Tyre" and "tyre" are one texture, and the first one added
        // keeps the name.
        var lookup = new Dictionary<string, Texture>(StringComparer.OrdinalIgnoreCase);
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Add(TextureDictionary dict, string source)
        {
            foreach (Texture tex in dict?.Textures?.data_items ?? Array.Empty<Texture>())
            {
                // The source is recorded only when the name is new, so a texture always reports
                // the bank it was actually taken from.
                if (tex?.Name != null && lookup.TryAdd(tex.Name, tex)) { sources[tex.Name] = source; }
            }
        }

        // The embedded dictionary goes first and is credited to the model's own file name.
        Add(yft.Fragment?.Drawable?.ShaderGroup?.TextureDictionary, Path.GetFileName(yftName));
        string model = Path.GetFileNameWithoutExtension(yftName);
        // For example, "police_hi.yft" gives the prefix "police", so "police.ytd" and
        // "police+hi.ytd" both sort ahead of other dictionaries.
        if (model.EndsWith("_hi", StringComparison.OrdinalIgnoreCase)) { model = model[..^3]; }

        // OrderBy is stable, so dictionaries within each group keep the order the caller gave.
        foreach ((string name, byte[] data) in ytds.OrderBy(t => Path.GetFileNameWithoutExtension(t.Name).StartsWith(model, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
        {
            try
            {
                var ytd = new YtdFile { Name = Path.GetFileName(name) };
                ytd.Load(data);
                Add(ytd.TextureDict, Path.GetFileName(name));
            }
            catch { /* a corrupt texture dictionary costs the model its textures, not the render */ }
        }

        // Shared banks come last and fill only names nothing earlier supplied.
        foreach (KeyValuePair<string, (Texture Texture, string Source)> b in shared?.Lookup ?? new Dictionary<string, (Texture, string)>())
        {
            (string name, (Texture tex, string source)) = b;
            if (lookup.TryAdd(name, tex)) { sources[name] = source; }
        }
        return (lookup, sources);
    }

    /// <summary>One texture as PNG - from the bank a model loaded with, or the app's own defaults.</summary>
    public static byte[] Texture(SirenScene scene, string name) => Encode(scene.Lookup, scene.Png, name);

    /// <summary>Resolve a texture by name, decode, and keep the PNG - the contract behind <see cref="Texture"/>.</summary>
    public static byte[] Encode(Dictionary<string, Texture> lookup, Dictionary<string, byte[]> png, string name)
    {
        // Only cache access takes the png lock, and decoding runs outside it under the gate.
        lock (png)
        {
            if (png.TryGetValue(name, out byte[] cached)) { return cached; }
        }
        // An unknown name returns null and is not cached.
        if (!lookup.TryGetValue(name, out Texture tex)) { return null; }

        byte[] data;
        lock (LiveryEngine.Gate)
        {
            using Image<Rgba32> image = TextureCodec.Decode(tex);
            // For example, 2048×1024 scales by 0.5 to 1024×512. A 4096×2 image scales to 1024×0,
            // which Math.Max raises to a height of 1.
            if (Math.Max(image.Width, image.Height) > MaxEdge)
            {
                double scale = (double)MaxEdge / Math.Max(image.Width, image.Height);
                image.Mutate(ctx => ctx.Resize(
                    Math.Max(1, (int)(image.Width * scale)),
                    Math.Max(1, (int)(image.Height * scale))));
            }
            using var ms = new MemoryStream();
            image.SaveAsPng(ms);
            data = ms.ToArray();
        }
        // Stored under the requested name, so later calls return these bytes without decoding
        // again.
        lock (png) { png[name] = data; }
        return data;
    }

    /// <summary>A bone's resting transform as drawn: the game's own translation with the bone's
    /// rotation rebuilt from unit axes.</summary>
    internal static Matrix Presented(Bone bone)
        => bone == null ? Matrix.Identity : Matrix.RotationQuaternion(PresentedRotation(bone)) * Matrix.Translation(bone.AbsTransform.TranslationVector);

    /// <summary>
    /// Each row is a basis axis of AbsTransform, normalized so the bone's scale drops out, while
    /// the translation is left to Presented.
    /// </summary>
    private static Quaternion PresentedRotation(Bone bone)
    {
        Matrix source = bone.AbsTransform;
        var rotation = Matrix.Identity;
        rotation.Row1 = Axis(Vector3.TransformNormal(Vector3.UnitX, source), Vector3.UnitX);
        rotation.Row2 = Axis(Vector3.TransformNormal(Vector3.UnitY, source), Vector3.UnitY);
        rotation.Row3 = Axis(Vector3.TransformNormal(Vector3.UnitZ, source), Vector3.UnitZ);
        var q = Quaternion.RotationMatrix(rotation);
        q.Normalize();
        return q;
    }

    /// <summary>
    /// One bone as data: its name, parent and tag, where it sits in model space, which way its
    /// local Y axis points, and its rotation as drawn.
    /// </summary>
    private static SirenBone Describe(Bone bone, int index)
    {
        if (bone == null) { return new SirenBone($"bone_{index}", -1, 0, new float[3], new[] { 0f, 1f, 0f }, new float[] { 0f, 0f, 0f, 1f }); }

        Matrix m = bone.AbsTransform;
        Vector3 t = m.TranslationVector;
        Vector3 nose = Vector3.TransformNormal(Vector3.UnitY, m);
        // A Y axis shorter than 1e-4 cannot give a direction, so it falls back to plain +Y.
        if (nose.LengthSquared() > 1e-8f) { nose.Normalize(); } else { nose = Vector3.UnitY; }

        Quaternion q = PresentedRotation(bone);

        return new SirenBone(
            string.IsNullOrWhiteSpace(bone.Name) ? $"bone_{index}" : bone.Name, (int)bone.ParentIndex, (int)bone.Tag,
            new[] { t.X, t.Y, t.Z }, new[] { nose.X, nose.Y, nose.Z }, new[] { q.X, q.Y, q.Z, q.W });
    }

    /// <summary>A basis vector as drawn, unit length; an axis with nothing behind it keeps the
    /// fallback axis, so no basis ever comes back zero.</summary>
    private static Vector4 Axis(Vector3 v, Vector3 fallback)
    {
        // Below a squared length of 1e-8 the fallback axis is used, so Normalize never runs on a
        // zero vector.
        if (v.LengthSquared() < 1e-8f) { v = fallback; }
        v.Normalize();
        return new Vector4(v, 0);
    }

    // Environment, reflection and noise maps are not handed to the viewer; every other
    // texture a shader samples passes straight through.
    private static readonly string[] Unused = new[] { "envi", "reflection", "noise" };

    /// <summary>
    /// Every texture a shader references, keyed by its parameter name. Every reference is handed
    /// over; whether it resolves is decided where it is looked up.
    /// </summary>
    internal static Dictionary<string, string> Samplers(ShaderFX shader)
    {
        var samplers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ShaderParametersBlock block = shader?.ParametersList;
        if (block?.Parameters == null || block.Hashes == null) { return samplers; }

        // Parameters and hashes are paired by index, only up to the shorter of the two arrays.
        for (int i = 0; i < Math.Min(block.Parameters.Length, block.Hashes.Length); i++)
        {
            // Only texture parameters with a non-blank name are kept.
            if (block.Parameters[i].Data is not TextureBase tex || string.IsNullOrWhiteSpace(tex.Name)) { continue; }
            string param = block.Hashes[i].ToString();
            // Matched as substrings ignoring case, so any parameter name containing "envi",
            // "reflection" or "noise" is dropped.
            if (Unused.Any(u => param.Contains(u, StringComparison.OrdinalIgnoreCase))) { continue; }
            // First wins when a parameter name comes up twice.
            samplers.TryAdd(param, tex.Name);
        }
        return samplers;
    }

    /// <summary>
    /// A shader's vector parameters from <see cref="Vectors"/>, keyed by parameter name, with the
    /// values the shader itself carries.
    /// </summary>
    internal static Dictionary<string, float[]> VectorsOf(ShaderFX shader)
    {
        var values = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        ShaderParametersBlock block = shader?.ParametersList;
        if (block?.Parameters == null || block.Hashes == null) { return values; }

        // Pairs parameters and hashes the same way Samplers does.
        for (int i = 0; i < Math.Min(block.Parameters.Length, block.Hashes.Length); i++)
        {
            if (block.Parameters[i].Data is not Vector4 v) { continue; }
            string param = block.Hashes[i].ToString();
            // Unlike Samplers, a repeated parameter name overwrites the earlier value, so the last
            // one wins.
            if (Vectors.Contains(param, StringComparer.OrdinalIgnoreCase)) { values[param] = new[] { v.X, v.Y, v.Z, v.W }; }
        }
        return values;
    }

    // The shader vectors handed to the viewer: specular, bump, detail and diffuse colour settings.
    private static readonly string[] Vectors = { "specMapIntMask", "specularIntensityMult", "specularFalloffMult", "bumpiness", "detailSettings", "matDiffuseColor" };

    /// <summary>
    /// Each slot's first texture coordinates, vertex by vertex, read from the geometry's vertex buffer
    /// at the declared offset and stride; a vertex that can't be read comes back as (0, 0).
    /// </summary>
    internal static IEnumerable<(float U, float V)> Uvs(DrawableGeometry geometry, int count)
    {
        // The vertex component index passed to GetComponentType and GetComponentOffset.
        const int texCoord0 = 6;

        // Vertex data is taken from the geometry first, then from the buffer's two data sets. The
        // declaration comes from the data, or else from the buffer.
        VertexData vd = geometry.VertexData ?? geometry.VertexBuffer?.Data1 ?? geometry.VertexBuffer?.Data2;
        VertexDeclaration info = vd?.Info ?? geometry.VertexBuffer?.Info;
        // Missing bytes, no declaration, or bit 6 of the declaration flags clear means no
        // coordinates are read, and every vertex gets (0, 0).
        if (vd?.VertexBytes == null || info == null || ((info.Flags >> texCoord0) & 1) == 0)
        {
            for (int i = 0; i < count; i++) { yield return (0, 0); }
            yield break;
        }

        VertexComponentType type = info.GetComponentType(texCoord0);
        int offset = info.GetComponentOffset(texCoord0);
        int stride = vd.VertexStride;
        byte[] bytes = vd.VertexBytes;

        for (int i = 0; i < count; i++)
        {
            // For example, with stride 36 and offset 24, vertex 2 starts at byte 96. It is read
            // only if bytes 96 to 103 lie inside the buffer and the vertex is within VertexCount.
            int p = i * stride + offset;
            if (i >= vd.VertexCount || p + 8 > bytes.Length) { yield return (0, 0); continue; }
            float u, v;
            switch (type)
            {
                case VertexComponentType.Half2:
                case VertexComponentType.Half4:
                    // Half types read two 2-byte values, at p and p + 2. Any extra components of
                    // Half4 or Float3/Float4 are ignored.
                    u = (float)BitConverter.ToHalf(bytes, p);
                    v = (float)BitConverter.ToHalf(bytes, p + 2);
                    break;
                case VertexComponentType.Float2:
                case VertexComponentType.Float3:
                case VertexComponentType.Float4:
                    u = BitConverter.ToSingle(bytes, p);
                    v = BitConverter.ToSingle(bytes, p + 4);
                    break;
                // Any other component type gives (0, 0) for every vertex.
                default:
                    u = v = 0;
                    break;
            }
            // NaN or infinite values are replaced with 0, so the mesh never carries non-finite
            // UVs.
            yield return (float.IsFinite(u) ? u : 0, float.IsFinite(v) ? v : 0);
        }
    }
}
