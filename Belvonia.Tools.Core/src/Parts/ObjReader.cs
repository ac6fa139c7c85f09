/*
 * Parses Wavefront OBJ text into a Z3dScene of meshes, materials and textures, taking the material
 * files and images it refers to from a map of file names to bytes. Read first collects positions,
 * UVs and normals into flat lists and sorts the triangulated faces into groups keyed by object and
 * material name. It then reads the mtllib files and builds one material per distinct material
 * name, filling texture slots from the material file or, failing that, from loose images matched
 * by words in their file names. Last, it turns each group into a mesh with its own deduplicated
 * vertices. Images are decoded through Load, shrunk to at most 2048 pixels on the long side, and
 * shared across materials by their derived texture name.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core.Parts;

public static class ObjReader
{
    /// <summary>
    /// Longest allowed side, in pixels, of any loaded texture; Load scales larger images down to
    /// it.
    /// </summary>
    private const int MaxTexture = 2048;

    private static readonly string[] Images =
        {
            ".png", ".jpg", ".jpeg",
            ".tga", ".bmp", ".webp"
        };

    /// <summary>
    /// The extension is compared in lower case, so "Car.PNG" counts; this also picks the loose
    /// images that are matched by name.
    /// </summary>
    public static bool IsImage(string name) =>
        Images.Contains(Path.GetExtension(name).ToLowerInvariant());

    /// <summary>
    /// Example: "My Car.obj" with "tex\Body-Paint.PNG" gives "my_car_body_paint"; backslashes are
    /// turned into slashes first so the folder is dropped on any platform.
    /// </summary>
    public static string TextureName(string objName, string file) =>
        Slug(Path.GetFileNameWithoutExtension(objName)) + "_" +
        Slug(Path.GetFileNameWithoutExtension(file.Replace('\\', '/')));

    public static Z3dScene Read
    (
        string                             objName,
        string                             text,
        IReadOnlyDictionary<string, byte[]> files)
    {
        // Flat attribute lists: three floats per position and normal, two per UV, so a vertex
        // index k reads from k*3 or k*2.
        List<float> P = new(), N = new(), T = new();

        // Each (object, material) pair gathers its triangles as position/UV/normal index triples;
        // a pair seen again later in the file appends to the same list, and each pair becomes one
        // mesh.
        Dictionary<(string Name, string Mat), List<(int, int, int)>> Groups = new();

        string Object   = Path.GetFileNameWithoutExtension(objName);
        string Material = "";
        List<string> MtlFiles = [];

        // Null means the next face must look its group up again; g, o and usemtl reset it.
        List<(int v, int t, int n)> Current = null;

        foreach (string raw in text.Split('\n'))
        {
            string L = raw.Trim();

            // Lines are split on '\n' alone and trimmed, which also strips a trailing '\r'; any
            // usable statement has at least two characters.
            if (L.Length < 2 || L[0] == '#') continue;

            string[] p = L.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            switch (p[0])
            {
                case "v":
                    P.Add(Num(p, 1)); P.Add(Num(p, 2)); P.Add(Num(p, 3));
                    break;
                case "vt":
                    T.Add(Num(p, 1)); T.Add(Num(p, 2));
                    break;
                case "vn":
                    N.Add(Num(p, 1)); N.Add(Num(p, 2)); N.Add(Num(p, 3));
                    break;
                case "g" or "o":
                {
                    if (p.Length > 1) Object = string.Join(' ', p[1..]);
                    Current = null;
                    break;
                }
                case "usemtl":
                {
                    // A bare usemtl goes back to the empty material name.
                    Material = p.Length > 1 ? string.Join(' ', p[1..]) : "";
                    Current  = null;
                    break;
                }
                case "mtllib":
                {
                    if (p.Length > 1) MtlFiles.Add(string.Join(' ', p[1..]));
                    break;
                }
                case "f":
                {
                    // A face needs at least three corners; shorter ones are dropped.
                    if (p.Length < 4) continue;

                    // A file that opens with a face never named a group, so its faces land in one.
                    if (Current == null && !Groups.TryGetValue((Object, Material), out Current))
                    {
                        Current = Groups[(Object, Material)] = [];
                    }

                    (int, int, int)[] Corner = new (int, int, int)[p.Length - 1];
                    
                    for (int i = 1; i < p.Length; i++)
                    {
                        string[] F = p[i].Split('/');
                        // Each count is taken from what has been read so far, so a negative index
                        // refers back from the attributes above this face.
                        Corner[i - 1] = (
                                            Index(F, 0, P.Count / 3),
                                            Index(F, 1, T.Count / 2),
                                            Index(F, 2, N.Count / 3));
                    }

                    // Quads and fans come out as triangles, wound the way they read.
                    for (int C = 1; C + 1 < Corner.Length; C++)
                    {
                        // Example: corners a b c d give (a,b,c) and (a,c,d).
                        Current.AddRange([Corner[0], Corner[C], Corner[C + 1]]);
                    }

                    break;
                }
            }
        }

        // Groups exist only once a face with three or more corners was read, so this also rejects
        // files whose faces were all too short.
        if (Groups.Count == 0) throw new InvalidDataException(objName + " has no faces in it.");

        // Material name to its lower-cased map keys and file names, matched case-insensitively; an
        // mtllib file that isn't supplied is skipped.
        Dictionary<string, Dictionary<string, string>> mtl = new(StringComparer.OrdinalIgnoreCase);
        
        foreach (string file in MtlFiles)
        {
            if (Find(files, file) is { } bytes) ReadMtl(Encoding.UTF8.GetString(bytes), mtl);
        }

        Dictionary<string, Z3dTexture> textures = new(StringComparer.OrdinalIgnoreCase);
        
        List<string> loose = files.Keys.Where(IsImage).ToList();

        // Resolves a file reference to a texture name, loading the image once per name; it returns
        // null when the reference is null or no supplied file has that file name, and the slot is
        // then left out.
        string Use
        (string file)
        {
            var bytes = file == null ? null : Find(files, file);
            if (bytes == null) return null;

            string name = TextureName(objName, file);
            
            if (!textures.ContainsKey(name)) textures[name] = Load(name, bytes);
            return name;
        }

        // Returns the first loose image whose name contains any of the words as a whole token
        // between non-letters, ignoring case; file order decides, not word order. Example:
        // "tire_n.png" matches "n", "wood.png" does not match "d", and "tex2d" does, because
        // digits count as separators.
        string Word
        (params string[] words) => loose.FirstOrDefault(f => words.Any(w => Regex.IsMatch
                                                                         (
                                                                             Path.GetFileNameWithoutExtension(f),
                                                                             "(^|[^a-z])" + w + "([^a-z]|$)",
                                                                             RegexOptions.IgnoreCase)));
        
        // Worked out once and shared by every material the material files don't describe; a slot
        // with no match holds null and Use drops it.
        Dictionary<string, string> Loose = new()
                                           {
                                               ["DiffuseSampler"] = Word
                                                                   (
                                                                    "base", "basecolor", "albedo", 
                                                                    "diffuse", "diff",
                                                                    "color",
                                                                    "col", 
                                                                    "d"),
                                               ["BumpSampler"]    = Word("normal", "nrm", "norm", "n"),
                                               ["SpecSampler"]    = Word("spec", "specular", "s"),
                                           };

        List<Z3dMaterial> materials = [];
        
        // Maps each material name to its position in materials, which is the index each mesh
        // stores.
        Dictionary<string, int> materialOf = new(StringComparer.OrdinalIgnoreCase);

        foreach (string name in Groups.Keys.Select
                 (g => g.Mat).Distinct())
        {
            // The material file's own maps come first; a material it doesn't describe takes the loose images matched by name.
            Dictionary<string, string> unitNames = new();
            
            if (mtl.TryGetValue(name, out var got))
            {
                foreach ((string key, string sampler) in new[]
                {
                    ("map_kd", "DiffuseSampler"), ("map_bump", "BumpSampler"), ("bump", "BumpSampler"), ("norm", "BumpSampler"), ("map_ks", "SpecSampler"),
                })
                {
                    // Keys are tried in the listed order and the first that resolves fills a slot,
                    // so if map_bump names a file that isn't supplied, bump and then norm are
                    // tried.
                    if (!unitNames.ContainsKey(sampler) && got.TryGetValue(key, out string file) && Use(file) is { } used) unitNames[sampler] = used;
                }
            }
            else
            {
                foreach ((string sampler, string file) in Loose)
                {
                    if (Use(file) is { } used) unitNames[sampler] = used;
                }
            }

            materialOf[name] = materials.Count;
            // The empty name of faces that came before any usemtl becomes "Default Material"; the
            // shader name is fixed and no numeric parameters are set.
            materials.Add(new Z3dMaterial
                          (
                           name.Length > 0 ? name : "Default Material",
                           "vehicle_mesh",
                           unitNames,
                           new Dictionary<string, float[]>()));
        }

        List<Z3dMesh> meshes = [];

        foreach (((string Geo, string Mat) Key, List<(int v, int t, int n)> Face) in Groups)
        {
            string Name     = Key.Geo;
            string material = Key.Mat;

            // OBJ indexes each attribute separately, so v/t/n is not a meaningful vertex. Build one per combination and reuse it.
            Dictionary<(int, int, int), int> Made = new();
            int[] Indices = new  int[Face.Count];
            
            for (int i = 0; i < Face.Count; i++)
            {
                // The new vertex number is Made.Count read before the insert, so numbers run 0, 1,
                // 2 in first-use order. Example: the quad above gives a0 b1 c2 d3 and Indices
                // 0,1,2,0,2,3.
                if (!Made.TryGetValue(Face[i], out int v)) Made[Face[i]] = v = Made.Count;
                
                Indices[i] = v;
            }

            int                                                                      n   = Made.Count;
            float[]                positions = new float[n * 3], normals = new float[n * 3], uvs = new float[n * 2];
            bool            NormalsGiven = true;
            foreach ((var to, int vertex) in Made)
            {
                (int v, int t, int n) idx = to;
                // An index out of range, including -1 from a missing or zero slot, leaves the
                // attribute at zero. Position (x, y, z) is stored as (x, -z, y).
                if (idx.v >= 0 && idx.v * 3 + 2 < P.Count)
                {
                    positions[vertex * 3] = P[idx.v*3]; positions[vertex *3 +1]  = -P[idx.v*3 +2]; positions[vertex   *3 +2] = P[idx.v* 3 + 1];
                }

                // OBJ puts the UV origin at the bottom left, so v is flipped
                if (idx.t >= 0 && idx.t * 2 + 1 < T.Count)
                {
                    uvs[vertex  * 2] = T[idx.t*2]; uvs[vertex * 2 +1]  = 1 - T[idx.t* 2 + 1];
                }

                // Normals get the same axis swap as positions; continue skips the flag below only
                // for a vertex that has one.
                if (idx.n >= 0 && idx.n * 3 + 2 < N.Count)
                {
                    normals[vertex  * 3] = N[idx.n*3]; normals[vertex * 3+ 1]  = -N[idx.n* 3 + 2]; normals[vertex   *3+ 2] = N[idx.n* 3 + 1];
                    continue;
                }

                NormalsGiven = false;
            }

            // A single vertex without a normal sends the whole mesh to SmoothNormals, not just the
            // vertices that lacked one.
            if (!NormalsGiven) Z3dReader.SmoothNormals(positions, Indices, normals);

            // Four floats per vertex.
            float[] tangents = new float[n * 4];
            Z3dReader.Tangents(positions, normals, uvs, Indices, tangents);
            
            meshes.Add(new Z3dMesh
                       {
                           Node = Name,
                           Material  = materialOf[material],
                           Positions = positions,
                           Normals   = normals,
                           Tangents  = tangents,
                           Uvs       = uvs,
                           Indices   = Indices,
                       });
        }

        Z3dReader.ToMetres(meshes);

        return new Z3dScene
               {
                   Materials           = materials, 
                   Textures = textures.Values.ToList(),
                   Meshes   = meshes,
               };
    }

    /// <summary>
    /// Missing, unparsable, infinite or NaN values become 0, so a short or broken line still adds
    /// its full set of components and keeps the flat lists aligned.
    /// </summary>
    private static float Num(string[] parts, int i)
    {
        if (i >= parts.Length                          ||
            !float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ||
            !float.IsFinite(n))
        {
            return 0;
        }

        return n;
    }

    /// <summary>Negative indexes count back from the end, which is how OBJ writes a file that has been appended to.</summary>
    private static int Index
        (string[] ids, int slot, int count)
    {
        // OBJ counts from 1, so 3 becomes 2, and -1 with count 5 becomes 4, the last. An empty
        // slot as in "1//3", a zero or a missing slot returns -1, and a negative index reaching
        // past the start stays negative; both are skipped when the vertex is built.
        if (slot >= ids.Length || !int.TryParse(ids[slot], out int i)) return -1;
        
        if (i <= 0) return i < 0 ? count + i : -1;
        
        return i - 1;
    }

    private static void ReadMtl(string text, Dictionary<string, Dictionary<string, string>> mtl)
    {
        Dictionary<string, string> current = null;

        foreach (string raw in text.Split('\n'))
        {
            string L = raw.Trim();

            if (L.Length == 0 || L[0] == '#') continue;

            // A line with no space carries no value and is skipped.
            int space = L.IndexOf(' ');
            if (space < 0) continue;

            string key   = L[..space].ToLowerInvariant();
            string value = L[(space + 1)..].Trim();

            if (key == "newmtl")
            {
                // A repeated newmtl name replaces the earlier entry, while within one material
                // TryAdd keeps the first line for each key.
                mtl[value] = current = new(StringComparer.OrdinalIgnoreCase);
            }
            else if (current != null && (key.StartsWith("map_") || key is "bump" or "norm"))
            {
                // Options come before the file name, so the last word is the file.
                string[] words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                current.TryAdd(key, words[^1]);
            }
        }
    }

    /// <summary>
    /// Materials name their textures by paths that rarely survive the trip, so files are matched on file name alone and the first match wins.
    /// </summary>
    private static byte[]? Find(IReadOnlyDictionary<string, byte[]> files, string path)
    {
        // Backslashes become slashes first so Windows-style paths lose their folders too; with no
        // match the default pair's Value is null.
        string name = Path.GetFileName(path.Replace('\\', '/'));

        return files.FirstOrDefault(f => string.Equals
                                        (
                                         Path.GetFileName(f.Key), name, 
                                         StringComparison.OrdinalIgnoreCase)).Value;
    }
    
    /// <summary>
    /// Public entry to the same decoding and size limit used for material textures.
    /// </summary>
    public static Z3dTexture ReadImage(string name, byte[] bytes) => Load(name, bytes);

    private static Z3dTexture Load
        (string name, byte[] bytes)
    {
        using var image = Image.Load<Rgba32>(bytes);
        
        if (Math.Max(image.Width, image.Height) > MaxTexture)
        {
            // Example: 4096x1024 gives scale 0.5 and 2048x512; 8192x2 gives 2048 by 0.5, truncated
            // to 0 and lifted to 1.
            double scale = (double)MaxTexture / Math.Max(image.Width, image.Height);
            
            image.Mutate(ctx => ctx.Resize
                         (
                          Math.Max(1, (int)(image.Width  * scale)), 
                          Math.Max(1, (int)(image.Height * scale))));
        }

        // Tightly packed rows of four bytes per pixel, matching the stride passed below.
        byte[] data = new byte[image.Width * image.Height * 4];
        image.CopyPixelDataTo(data);

        return new Z3dTexture(name, "RGBA", image.Width, image.Height, image.Width * 4, data);
    }

    /// <summary>
    /// Lower-cases, turns each run of other characters into one underscore and trims underscores
    /// from the ends, so "-Body Paint!" becomes "body_paint".
    /// </summary>
    private static string Slug
        (string text) => Regex.Replace(
                                       text.ToLowerInvariant(), 
                                       "[^a-z0-9]+", "_").Trim('_');

}
