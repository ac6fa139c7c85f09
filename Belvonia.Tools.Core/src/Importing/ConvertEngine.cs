/*
 * Turns a dropped car model into an editable draft, then into a zipped add-on pack. Read parses
 * the .z3d or .obj and adds loose images. It then stands the model up, centres and scales it,
 * seeds dummies from fractions of its box, and guesses each piece's bone and finish. Describe,
 * TexturePng and MeshBytes serve that draft to the editor without changing it. Export turns the
 * draft by the chosen face, applies the job's dummies, finishes and textures, builds one shader
 * per distinct combination, writes fragment XML, packs the .yft and .ytd, and zips them with the
 * meta files. The draft's Finish, Bone and Body arrays run parallel to the scene's meshes, so
 * every step indexes them by mesh position.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Parts;
using CodeWalker.GameFiles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core.Importing;

/// <summary>
/// Picks up a ZModeler .z3d, or an .obj with its images, and turns it into a car pack. It puts
/// the model the right way up, brings it to a car's length, places the dummies, guesses which
/// pieces are body paint and which keep their own finish, and on export packs a .yft, its .ytd
/// and the meta files into one zip.
/// </summary>
public static class ConvertEngine
{
    // Past this many vertices a model is turned away; one geometry holds at most MaxChunk.
    private const int MaxVertices = 700_000;
    private const int MaxChunk = 65_000;

    // A model whose long side is outside a car's usual length is scaled to this.
    private const float TargetLength = 4.6f;

    /// <summary>
    /// Builds a draft from the dropped files, which are keyed by file name. It throws
    /// InvalidDataException, worded for the author, when there is no model, no mesh, more than 400
    /// pieces or too many vertices. The scene's position, normal and tangent arrays are turned,
    /// centred and scaled in place before the draft is made.
    /// </summary>
    public static ConvertDraft Read(IReadOnlyDictionary<string, byte[]> files)
    {
        if (files.Count == 0)
        {
            throw new InvalidDataException("Drop a .z3d or a .obj.");
        }

        // The .z3d first: ZModeler's own format.
        var file = files.FirstOrDefault(f => f.Key.EndsWith(".z3d", StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on a dictionary gives a default pair with a null Value when nothing
        // matches, which is what the null checks test. With several .z3d files, the dictionary's
        // enumeration order decides which one is read.
        Z3dScene scene;
        string stem;
        string modelFile;
        if (file.Value != null)
        {
            scene = Z3dReader.Read(file.Value);
            modelFile = file.Key;
            // The stem, and so the default model name, comes from the file name and not from
            // anything inside the file. See Slug for how it is cleaned.
            stem = Slug(file.Key);
        }
        else
        {
            var obj = files.FirstOrDefault(f => f.Key.EndsWith(".obj", StringComparison.OrdinalIgnoreCase));
            if (obj.Value == null)
            {
                throw new InvalidDataException("Drop a .z3d from ZModeler, or a .obj with its .mtl and images.");
            }
            // The whole file set goes to the OBJ reader along with the model's name, and the OBJ
            // text itself is read as UTF-8.
            scene = ObjReader.Read(obj.Key, Encoding.UTF8.GetString(obj.Value), files);
            modelFile = obj.Key;
            stem = Slug(obj.Key);
        }

        // An OBJ comes with its images beside it, and they are what the car is painted with.
        // Whatever the scene had brought with it still counts first.
        scene = WithLoose(scene, modelFile, files);

        if (scene.Meshes.Count == 0)
        {
            throw new InvalidDataException("The file has no mesh.");
        }

        // The piece limit is checked before the vertex sum, so a scene that breaks both limits
        // reports the piece count.
        if (scene.Meshes.Count > 400)
        {
            throw new InvalidDataException(
                "This model has more than 400 pieces. Join some of them and drop it again.");
        }

        // Each mesh stores three floats per vertex, so Positions.Length / 3 is its vertex count.
        // The limit applies to the sum over all meshes.
        var vertices = scene.Meshes.Sum(m => m.Positions.Length / 3);
        if (vertices > MaxVertices)
        {
            throw new InvalidDataException(
                $"This model has {vertices:N0} vertices. Keep it under {MaxVertices:N0} and drop it again.");
        }

        // Fit must run before Measure and Place because it moves the positions. The box measured
        // next is therefore the turned, centred, grounded and scaled one, with length along Y,
        // width along X and height along Z.
        var scaled = Fit(scene, out var turned);
        // b holds minX, minY, minZ, maxX, maxY, maxZ, so b[4] - b[1] is the Y extent. Example:
        // after Fit, a car spanning Y from -2.3 to 2.3 gives a length of 4.6.
        var b = Measure(scene);
        var length = b[4] - b[1];
        var width = b[3] - b[0];
        var height = b[5] - b[2];
        // Dummies start at fixed fractions of this box. Refine below moves the ones that pieces
        // are found for.
        var dummies = Place(scene, b);
        var finish = new string[scene.Meshes.Count];
        var bone = new int[scene.Meshes.Count];
        var body = new bool[scene.Meshes.Count];
        var kept = 0;
        for (var i = 0; i < scene.Meshes.Count; i++)
        {
            var mesh = scene.Meshes[i];
            // Body is judged by node name alone. A scene with a single mesh is always body.
            body[i] = IsBody(mesh.Node, scene.Meshes.Count);
            // A material index outside the list leaves material null, and Guess then ends on
            // plastic for it.
            var material = mesh.Material >= 0 && mesh.Material < scene.Materials.Count
                ? scene.Materials[mesh.Material]
                : null;
            // Every body piece on paint; the rest keeps what its shader says it is.
            finish[i] = body[i] ? "paint" : Guess(material);
            // Counts the non-body pieces whose shader already named something other than plastic,
            // for the note about kept shaders.
            if (!body[i] && finish[i] != "plastic")
            {
                kept++;
            }

            // The bone is an index into dummies. Index 0 is the chassis, which is what an
            // unmatched name gets.
            bone[i] = BoneOf(mesh.Node, dummies);
        }

        // Refine needs the bone array complete, because it gathers every mesh hung on each dummy
        // at once.
        Refine(scene, dummies, bone);

        // How many dummies found their piece by name, and how many still need a hand.
        var refined = new List<string>();
        // Place creates the chassis as sure, so it is left out of the found count. Dummies marked
        // Manual never become sure, so they always count among those still needing a hand.
        var found = dummies.Count(d => d.Sure && d.Name != "chassis");
        var unsure = dummies.Count(d => !d.Sure);
        refined.Add(found == 0
            ? "No dummy sat on a piece with its name. Those still need a hand."
            : $"{found} dummies sat on the piece with their name. {unsure} still need a hand.");
        if (turned)
        {
            refined.Add("The nose points forward and the car sits on its wheels.");
        }

        if (scaled)
        {
            refined.Add(
                $"Brought to {length:0.00} m long. A normal car sits around 4 to 5 m. Move the slider if it's still off.");
        }
        else
        {
            refined.Add($"Length {length:0.00} m, width {width:0.00} m, height {height:0.00} m.");
        }

        refined.Add("Body parts are on paint. Glass, lights, wheels and the grille wait for the materials step.");
        if (kept > 0)
        {
            refined.Add($"{kept} part{(kept == 1 ? "" : "s")} kept the shader they already had.");
        }

        // The draft holds the scene already transformed. Finish, Bone and Body are parallel to
        // Scene.Meshes.
        return new ConvertDraft
        {
            Model = stem,
            Scene = scene,
            Finish = finish,
            Bone = bone,
            Body = body,
            Dummies = dummies,
            Bounds = b,
            Notes = refined.ToArray(),
            Length = length,
            Width = width,
            Height = height
        };
    }

    /// <summary>
    /// Summarises a draft for the editor without changing it, and id is only passed through. Each
    /// mesh's finish goes through Known, so an id missing from FinishList shows as plastic.
    /// </summary>
    public static ConvertOpen Describe(Guid id, ConvertDraft draft)
    {
        var meshes = new ConvertMeshInfo[draft.Scene.Meshes.Count];
        var faces = 0;
        for (var i = 0; i < meshes.Length; i++)
        {
            var mesh = draft.Scene.Meshes[i];
            // Indices are a flat triangle list, so every three entries make one face. The total
            // across meshes goes into the summary.
            var count = mesh.Indices.Length / 3;
            faces += count;
            // The mesh's current texture comes from DiffuseOf, which is null when the material
            // doesn't link a texture the scene holds.
            var finish = Known(draft.Finish[i]);
            meshes[i] = new ConvertMeshInfo(
                mesh.Node,
                count,
                finish.Id,
                finish.Shader,
                draft.Bone[i],
                draft.Body[i],
                DiffuseOf(draft, i),
                mesh.Material);
        }

        // Textures are listed by name and size only. The editor fetches the image itself by name
        // through TexturePng.
        var textures = draft.Scene.Textures
            .Select(t => new ConvertTextureInfo(t.Name, t.Width, t.Height))
            .ToArray();

        // Only materials a mesh still uses, with the texture they link when the scene has it.
        var uses = new int[draft.Scene.Materials.Count];
        // uses counts how many meshes point at each material, and an out-of-range index is
        // ignored. Example: meshes on materials 0, 0 and 2 give uses {2, 0, 1}, and material 1 is
        // left out below.
        foreach (var mesh in draft.Scene.Meshes)
        {
            if (mesh.Material >= 0 && mesh.Material < uses.Length)
            {
                uses[mesh.Material]++;
            }
        }

        var materials = new List<ConvertMaterialInfo>();
        for (var i = 0; i < draft.Scene.Materials.Count; i++)
        {
            if (uses[i] == 0)
            {
                continue;
            }

            var material = draft.Scene.Materials[i];
            string advertises = null;
            // A material advertises its DiffuseSampler only when the scene has a texture by that
            // name, matched without regard to case. Otherwise the field stays null.
            if (material.Textures.TryGetValue("DiffuseSampler", out var image) &&
                draft.Scene.Textures.Any(t => string.Equals(t.Name, image, StringComparison.OrdinalIgnoreCase)))
            {
                advertises = image;
            }

            // An unnamed or blank-named material is labelled with its shader name.
            var name = string.IsNullOrWhiteSpace(material.Name) ? material.Shader : material.Name;
            // This guess comes from the material's shader alone, not from the body test, so it can
            // differ from a mesh's current finish.
            materials.Add(new ConvertMaterialInfo(i, name, material.Shader, Guess(material), advertises, uses[i]));
        }

        // The whole finish list is sent, so the editor can offer every finish id that Export will
        // accept.
        return new ConvertOpen(id, draft.Model, draft.Length, draft.Width, draft.Height, faces, draft.Bounds,
            draft.Notes, meshes, draft.Dummies, FinishList.Select(f => new ConvertFinishInfo(f.Id, f.Name, f.Shader)).ToArray(),
            textures, materials.ToArray());
    }

    /// <summary>
    /// Looks a texture up by name without regard to case and returns it as PNG bytes, or null when
    /// the scene has no texture by that name.
    /// </summary>
    public static byte[] TexturePng(ConvertDraft draft, string name)
    {
        var match = draft.Scene.Textures.FirstOrDefault(t =>
            string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        if (match == null)
        {
            return null;
        }

        // The decoded image is disposed once the PNG has been written.
        using var image = PartLibrary.Decode(match);
        // A source might be a 4k map; a preview is kept to 512 so it arrives fast.
        if (Math.Max(image.Width, image.Height) > 512)
        {
            // The scale keeps the aspect ratio, and each side stays at least 1 pixel. Example:
            // 4096 by 2048 gives a scale of 0.125 and a 512 by 256 image. A 3000 by 2 strip gives
            // 512 by 1, because the cast would otherwise cut the height to 0.
            var scale = 512.0 / Math.Max(image.Width, image.Height);
            image.Mutate(ctx => ctx.Resize(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))));
        }

        using var png = new MemoryStream();
        image.SaveAsPng(png);
        return png.ToArray();
    }

    /// <summary>
    /// The draft's own mesh as one flat stream for the viewer: per mesh the vertex and index
    /// counts, then positions, normals, UVs and indices.
    /// </summary>
    public static byte[] MeshBytes(ConvertDraft draft)
    {
        // Meshes follow one another with no mesh count in front, so a reader keeps reading until
        // the bytes run out. BinaryWriter writes its numbers little-endian.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        foreach (var mesh in draft.Scene.Meshes)
        {
            // Both counts come before the arrays so a reader can size them. The vertex count is
            // the number of position floats divided by three.
            var count = mesh.Positions.Length / 3;
            var indices = mesh.Indices.Length;
            writer.Write(count);
            writer.Write(indices);
            for (var i = 0; i < mesh.Positions.Length; i++)
            {
                writer.Write(mesh.Positions[i]);
            }

            // Normals and UVs are used only when they cover every vertex. Otherwise each vertex
            // gets (0, 0, 1) and (0, 0), so a mesh always carries count × 3 normal floats and
            // count × 2 UV floats whatever the source held.
            var normals = mesh.Normals.Length >= count * 3 ? mesh.Normals : null;
            for (var i = 0; i < count; i++)
            {
                writer.Write(normals != null ? normals[i * 3] : 0f);
                writer.Write(normals != null ? normals[i * 3 + 1] : 0f);
                writer.Write(normals != null ? normals[i * 3 + 2] : 1f);
            }

            var uvs = mesh.Uvs.Length >= count * 2 ? mesh.Uvs : null;
            for (var i = 0; i < count; i++)
            {
                writer.Write(uvs != null ? uvs[i * 2] : 0f);
                writer.Write(uvs != null ? uvs[i * 2 + 1] : 0f);
            }

            for (var i = 0; i < indices; i++)
            {
                writer.Write(mesh.Indices[i]);
            }
        }

        // Flushing before ToArray makes sure everything the writer holds has reached the stream.
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Packs the draft and the author's job into the bytes of a zip. The draft itself is left as it
    /// is: Turned returns a new draft, ApplyDummies works on a clone and Painted returns copies. A
    /// failure while packing the model reaches the caller as InvalidDataException with a short
    /// reason.
    /// </summary>
    public static byte[] Export(ConvertDraft draft, ConvertJob job)
    {
        // Turning happens first, so the dummies, the box and the fragment all use the turned axes.
        // The job's dummy coordinates are then taken in that turned frame.
        draft = Turned(draft, job.Face);
        // A blank job name falls back to the draft's stem. Either one goes through Slug, so the
        // name in file paths and meta files is always lowercase ASCII letters, digits and
        // underscores.
        var model = Slug(string.IsNullOrWhiteSpace(job.Model) ? draft.Model : job.Model);
        // A non-finite scale becomes 1 and other values are clamped, so 10 becomes 4 and 0.1
        // becomes 0.25. The scale is applied while the XML is written, not to the draft's
        // positions.
        var scale = float.IsFinite(job.Scale) ? Math.Clamp(job.Scale, 0.25f, 4f) : 1f;

        var dummies = ApplyDummies(draft.Dummies, job.Dummies);

        // The finish the job asks for when it names one in the list; otherwise the draft's.
        var finishes = new string[draft.Finish.Length];
        for (var i = 0; i < finishes.Length; i++)
        {
            // An id that FinishList doesn't hold, a null list, or a list shorter than the meshes
            // falls back to the draft's finish for that mesh.
            finishes[i] = job.Finishes != null && i < job.Finishes.Length &&
                        FinishList.Any(f => f.Id == job.Finishes[i])
                ? job.Finishes[i]
                : draft.Finish[i];
        }

        var textures = new string[draft.Scene.Meshes.Count];
        for (var i = 0; i < textures.Length; i++)
        {
            // Each entry is either the scene's own spelling of a texture name or the empty string,
            // never null, so it can be part of the shader key.
            textures[i] = HookOf(draft, job, i);
        }

        // One shader per distinct material, finish and texture, shared by every mesh that has all three.
        var notes = new List<string>();
        var shaders = new List<Z3dMaterial>();
        var shaderOf = new Dictionary<(int, string, string), int>();
        for (var i = 0; i < draft.Scene.Meshes.Count; i++)
        {
            // The key is made of the material index, the finish id and the texture name. Example:
            // four meshes on material 2, two on paint and two on chrome, all with body.png, give
            // two shaders. The value stored in shaderOf is the shader's position in the list, and
            // FragmentXml relies on that.
            var key = (draft.Scene.Meshes[i].Material, finishes[i], textures[i]);
            if (shaderOf.ContainsKey(key))
            {
                continue;
            }

            // A mesh without a valid material gets a default material named part on vehicle_mesh,
            // with empty textures and params. Painted then fills it like any other.
            var material = key.Material >= 0 && key.Material < draft.Scene.Materials.Count
                ? draft.Scene.Materials[key.Material]
                : new Z3dMaterial("part", "vehicle_mesh", new Dictionary<string, string>(), new Dictionary<string, float[]>());
            shaderOf[key] = shaders.Count;
            shaders.Add(Painted(material, key.Item2, key.Item3));
        }

        byte[] yft;
        byte[] ytd;
        // RpfManager.IsGen9 is a static flag for the whole process. The lock holds it, the texture
        // pack and the fragment build together against other code that takes LiveryEngine.Gate.
        lock (LiveryEngine.Gate)
        {
            RpfManager.IsGen9 = false;
            // PackTextures works from the scene and the shader list. When it returns null, no .ytd
            // goes into the zip.
            ytd = PartsEngine.PackTextures(model, draft.Scene, shaders, notes);
            var xml = FragmentXml(model, draft, dummies, finishes, textures, shaders, shaderOf, scale);
            try
            {
                // XmlYft.GetYft reads the fragment XML into a CodeWalker fragment, and Save gives
                // its file bytes. A null result is reported as an empty model.
                yft = XmlYft.GetYft(xml, "").Save() ?? throw new InvalidDataException("The model came out empty.");
            }
            catch (InvalidDataException)
            {
                // Errors already worded for the author pass through unchanged.
                throw;
            }
            catch (Exception error)
            {
                // Other errors are cut to their first line, trimmed and capped at 180 characters,
                // so only a short reason reaches the author.
                var reason = error.Message.Split('\n')[0].Trim();
                throw new InvalidDataException(
                    "The model couldn't be packed. " + (reason.Length > 180 ? reason[..180] : reason));
            }
        }

        using var zip = new MemoryStream();
        // leaveOpen is true so the memory stream outlives the archive. Disposing the archive
        // writes the zip's central directory, so ToArray has to come after this block.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            // The model and its textures go under stream/, and the meta files under the data/
            // paths that the manifest names.
            Put(archive, $"stream/{model}.yft", yft);
            if (ytd != null)
            {
                Put(archive, $"stream/{model}.ytd", ytd);
            }

            // The meta files are templates with only the model name filled in.
            // Encoding.UTF8.GetBytes writes them without a byte order mark.
            Put(archive, "data/vehicles.meta", Encoding.UTF8.GetBytes(Vehicles(model)));
            Put(archive, "data/handling.meta", Encoding.UTF8.GetBytes(Handling(model)));
            Put(archive, "data/carvariations.meta", Encoding.UTF8.GetBytes(Variations(model)));
            Put(archive, "data/carcols.meta", Encoding.UTF8.GetBytes(Carcols()));
            Put(archive, "fxmanifest.lua", Encoding.UTF8.GetBytes(Manifest()));
        }

        return zip.ToArray();
    }

    /// <summary>
    /// Turns the draft by the quarter turns about the vertical axis that the job's face asks for,
    /// geometry and dummies together. Face 0 leaves it as it is.
    /// </summary>
    private static ConvertDraft Turned(ConvertDraft src, int face)
    {
        // Brings any integer into 0 to 3, so -1 becomes 3 and 5 becomes 1.
        face = ((face % 4) + 4) % 4;
        if (face == 0)
        {
            return src;
        }

        // Every vector lives on the same axes, so one swap is all that changes.
        var meshes = new List<Z3dMesh>(src.Scene.Meshes.Count);
        // Only positions, normals and tangents are turned. UVs and indices are the source's own
        // arrays, shared and not copied, so changing them in place would change the source draft
        // too.
        foreach (var mesh in src.Scene.Meshes)
        {
            meshes.Add(new Z3dMesh
            {
                Node = mesh.Node,
                Material = mesh.Material,
                Positions = Spin3(mesh.Positions, face),
                Normals = Spin3(mesh.Normals, face),
                Tangents = Spin4(mesh.Tangents, face),
                Uvs = mesh.Uvs,
                Indices = mesh.Indices
            });
        }

        // Materials and textures are shared with the source as well; only the mesh list is new.
        var scene = new Z3dScene
        {
            Thumbnail = src.Scene.Thumbnail,
            Materials = src.Scene.Materials,
            Textures = src.Scene.Textures,
            Meshes = meshes
        };
        // Dummies turn with the geometry.
        var dummies = src.Dummies.Select(d =>
        {
            var (dx, dy) = Spin(d.X, d.Y, face);
            return d with { X = dx, Y = dy };
        }).ToArray();
        // Bounds are measured again from the turned scene. Finish, Bone, Body, Notes and the three
        // sizes are carried over from the source.
        return new ConvertDraft
        {
            Model = src.Model,
            Scene = scene,
            Finish = src.Finish,
            Bone = src.Bone,
            Body = src.Body,
            Dummies = dummies,
            Bounds = Measure(scene),
            Notes = src.Notes,
            Length = src.Length,
            Width = src.Width,
            Height = src.Height
        };
    }

    /// <summary>
    /// Face 1 is a quarter turn that takes +X towards +Y: (1, 0) goes to (0, 1) and (0, 1) to (-1,
    /// 0). Face 2 is a half turn and face 3 the opposite quarter turn. Any other value leaves the
    /// point as it is.
    /// </summary>
    private static (float X, float Y) Spin(float x, float y, int face) => face switch
    {
        // One quarter turn about the vertical axis per step.
        1 => (-y, x),
        2 => (-x, -y),
        3 => (y, -x),
        _ => (x, y)
    };

    /// <summary>
    /// Returns a new array of three-float vectors with X and Y turned and Z kept. The source array
    /// is only read.
    /// </summary>
    private static float[] Spin3(float[] source, int face)
    {
        var result = new float[source.Length];
        // The loop stops at the last whole vector, so an empty array gives an empty result.
        for (var i = 0; i + 2 < source.Length; i += 3)
        {
            var (x, y) = Spin(source[i], source[i + 1], face);
            result[i] = x;
            result[i + 1] = y;
            result[i + 2] = source[i + 2];
        }

        return result;
    }

    /// <summary>
    /// Works like Spin3 for four-float tangents: only X and Y turn, and the third and fourth
    /// components are copied unchanged.
    /// </summary>
    private static float[] Spin4(float[] source, int face)
    {
        var result = new float[source.Length];
        for (var i = 0; i + 3 < source.Length; i += 4)
        {
            var (x, y) = Spin(source[i], source[i + 1], face);
            result[i] = x;
            result[i + 1] = y;
            result[i + 2] = source[i + 2];
            result[i + 3] = source[i + 3];
        }

        return result;
    }

    /// <summary>
    /// Puts the car the right way up, centres it over the origin with its lowest point on the
    /// ground, and scales it to a car's length when its long side is far off one.
    /// Returns whether it was scaled; <paramref name="turned"/> says whether it had to be turned.
    /// </summary>
    private static bool Fit(Z3dScene scene, out bool turned)
    {
        // Orient runs first, so the box measured next already lies on the car's axes.
        turned = Orient(scene);

        MeasureRaw(scene, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ);
        // Only X and Y are centred. Z is shifted by its minimum so the lowest vertex sits at 0.
        // Example: X from 10 to 12 and Z from -0.5 to 1 become X from -1 to 1 and Z from 0 to 1.5.
        var centreX = (minX + maxX) / 2f;
        var centreY = (minY + maxY) / 2f;
        foreach (var mesh in scene.Meshes)
        {
            for (var i = 0; i < mesh.Positions.Length; i += 3)
            {
                mesh.Positions[i] -= centreX;
                mesh.Positions[i + 1] -= centreY;
                mesh.Positions[i + 2] -= minZ;
            }
        }

        var width = maxX - minX;
        var length = maxY - minY;
        // A long side already in a car's range is left alone.
        var longest = Math.Max(width, length);
        // Height takes no part in this, and the range is checked in the model's raw units. A model
        // in centimetres that is 460 long falls outside it.
        if (longest is >= 3.8f and <= 5.6f)
        {
            return false;
        }

        // Scaling is the same on all three axes and about the origin, so the car stays centred and
        // grounded. Example: a longest side of 460 gives 4.6 / 460 = 0.01. The 0.001 floor keeps
        // an empty or flat model from dividing by zero.
        var scale = TargetLength / Math.Max(longest, 0.001f);
        foreach (var mesh in scene.Meshes)
        {
            for (var i = 0; i < mesh.Positions.Length; i++)
            {
                mesh.Positions[i] *= scale;
            }
        }

        return true;
    }

    /// <summary>
    /// Turns the car so its longest side runs along Y and its thinnest points up, then faces the
    /// nose by the piece names and turns it over when the wheels sit high.
    /// Returns true when anything was turned.
    /// </summary>
    private static bool Orient(Z3dScene scene)
    {
        // size holds the X, Y and Z extents, and thin and wide are the axes of the smallest and
        // largest. Ties go to the lower axis because the comparisons are strict, and thin equals
        // wide only when all three extents are equal.
        MeasureRaw(scene, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ);
        var size = new[] { maxX - minX, maxY - minY, maxZ - minZ };
        var thin = 0;
        var wide = 0;
        for (var axis = 1; axis < 3; axis++)
        {
            if (size[axis] < size[thin])
            {
                thin = axis;
            }

            if (size[axis] > size[wide])
            {
                wide = axis;
            }
        }

        var turned = false;
        // A box with no single longest and thinnest side, or one already long on Y with Z thin,
        // is left as it is.
        if (thin != wide && !(thin == 2 && wide == 1))
        {
            // Cross gives the remaining axis for the new X and a sign that keeps the mapping a
            // rotation, not a mirror. Example: long X and thin Y give right Z with sign 1, so new
            // X = old Z, new Y = old X and new Z = old Y.
            var (right, sign) = Cross(wide, thin);
            foreach (var mesh in scene.Meshes)
            {
                // Positions, normals and tangents get the same mapping, so the shading vectors
                // stay matched to the geometry. A tangent's fourth component is left alone.
                Rewrite(mesh.Positions, 3, wide, thin, right, sign);
                Rewrite(mesh.Normals, 3, wide, thin, right, sign);
                Rewrite(mesh.Tangents, 4, wide, thin, right, sign);
            }

            turned = true;
        }

        // AimNose and Plant work on the reoriented but not yet centred positions, and each of them
        // can turn the car again.
        if (AimNose(scene))
        {
            turned = true;
        }

        if (Plant(scene))
        {
            turned = true;
        }

        return turned;
    }

    /// <summary>
    /// Turns the car half round when the pieces named for the front sit, on average, where the
    /// ones named for the rear should.
    /// </summary>
    private static bool AimNose(Z3dScene scene)
    {
        // sum weighs each named piece's mean Y by +1 for the front or -1 for the rear, so it is
        // positive when front pieces sit at higher Y. Example: a headlight at mean Y 2.1 and a
        // taillight at -2.0 give 2.1 + 2.0 = 4.1, and nothing turns. The other way round gives
        // -4.1, and the car is yawed.
        double sum = 0;
        var weight = 0;
        foreach (var mesh in scene.Meshes)
        {
            var end = Nose(mesh.Node);
            if (end == 0 || mesh.Positions.Length < 3)
            {
                continue;
            }

            double y = 0;
            var count = 0;
            // Starting at 1 and stepping by 3 visits the Y of every vertex.
            for (var i = 1; i < mesh.Positions.Length; i += 3)
            {
                y += mesh.Positions[i];
                count++;
            }

            if (count == 0)
            {
                continue;
            }

            sum += end * (y / count);
            weight++;
        }

        // With no named piece, or a sum of exactly zero, the car keeps facing the way it was.
        if (weight == 0 || sum >= 0)
        {
            return false;
        }

        Yaw(scene);
        return true;
    }

    /// <summary>
    /// Which end this piece is at, from its name: 1 for the front, -1 for the rear, zero when the
    /// name doesn't say.
    /// </summary>
    private static int Nose(string name)
    {
        // Matching is by substring, and the rear words are tested first, so a name holding both a
        // rear and a front word counts as rear.
        var words = name.ToLowerInvariant();
        if (words.Contains("taillight") || words.Contains("tail_light") ||
            words.Contains("boot") || words.Contains("trunk") || words.Contains("bumper_r") ||
            words.Contains("exhaust") || words.Contains("rearbumper"))
        {
            return -1;
        }

        if (words.Contains("headlight") || words.Contains("headlamp") ||
            words.Contains("bonnet") || words.Contains("hood") ||
            words.Contains("bumper_f") || words.Contains("grille") || words.Contains("grill") ||
            words.Contains("frontbumper"))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// Turns the car over when its wheel pieces sit, on average, higher than the pieces overall.
    /// </summary>
    private static bool Plant(Z3dScene scene)
    {
        // Each piece counts once at its mean Z, whatever its vertex count, both in the wheel
        // average and in the overall one.
        double wheelSum = 0, allSum = 0;
        var wheelCount = 0;
        var allCount = 0;
        foreach (var mesh in scene.Meshes)
        {
            if (mesh.Positions.Length < 3)
            {
                continue;
            }

            double sum = 0;
            var count = 0;
            // Starting at 2 and stepping by 3 visits the Z of every vertex.
            for (var i = 2; i < mesh.Positions.Length; i += 3)
            {
                sum += mesh.Positions[i];
                count++;
            }

            if (count == 0)
            {
                continue;
            }

            var middle = sum / count;
            allSum += middle;
            allCount++;
            if (WheelName(mesh.Node))
            {
                wheelSum += middle;
                wheelCount++;
            }
        }

        // No wheel pieces, or wheels at or below the average, leaves the car as it is. Example:
        // wheels averaging Z 0.3 against pieces averaging 0.6 count as upright; 1.1 against 0.6
        // rolls the car over.
        if (wheelCount == 0 || allCount == 0 || wheelSum / wheelCount <= allSum / allCount)
        {
            return false;
        }

        Roll(scene);
        return true;
    }

    /// <summary>The wheels and tyres, and not the steering wheel.</summary>
    private static bool WheelName(string name)
    {
        // The steering test comes first, so steering_wheel is not a wheel. The rest is plain
        // substring matching, so a name like wheel_arch counts as a wheel.
        var words = name.ToLowerInvariant();
        if (words.Contains("steering"))
        {
            return false;
        }

        return words.Contains("wheel") || words.Contains("tyre") || words.Contains("tire");
    }

    /// <summary>
    /// Turns the car through 180 degrees about Z, keeping its roof up. Walks positions, normals
    /// and tangents alike.
    /// </summary>
    private static void Yaw(Z3dScene scene)
    {
        foreach (var mesh in scene.Meshes)
        {
            Flip(mesh.Positions, 3);
            Flip(mesh.Normals, 3);
            Flip(mesh.Tangents, 4);
        }
    }

    /// <summary>
    /// Negates the X and Y of every vector in a flat array.
    /// </summary>
    private static void Flip(float[] data, int stride)
    {
        // The loop needs only X and Y in range, so it touches the first two floats of each vector,
        // one stride at a time.
        for (var i = 0; i + 1 < data.Length; i += stride)
        {
            data[i] = -data[i];
            data[i + 1] = -data[i + 1];
        }
    }

    /// <summary>
    /// Turns the car over: half a turn about the fore-aft axis.
    /// </summary>
    private static void Roll(Z3dScene scene)
    {
        foreach (var mesh in scene.Meshes)
        {
            RollOne(mesh.Positions, 3);
            RollOne(mesh.Normals, 3);
            RollOne(mesh.Tangents, 4);
        }
    }

    /// <summary>
    /// The axis left over after the two given, and the sign that keeps the turn a proper rotation.
    /// </summary>
    private static (int Axis, int Sign) Cross(int a, int b)
    {
        // Axes are 0, 1 and 2, so 3 - a - b is the one not given. The sign is +1 when b follows a
        // cyclically (0 to 1, 1 to 2, 2 to 0) and -1 otherwise. Example: a = 0 and b = 2 give axis
        // 1 and sign -1.
        var axis = 3 - a - b;
        var sign = (b - a + 3) % 3 == 1 ? 1 : -1;
        return (axis, sign);
    }

    /// <summary>
    /// Maps each vector so the fwd axis becomes Y, the up axis becomes Z, and the right axis times
    /// sign becomes X. All three old values are read before any write, so no component is
    /// overwritten before it is used.
    /// </summary>
    private static void Rewrite(float[] data, int stride, int fwd, int up, int right, int sign)
    {
        for (var i = 0; i + 2 < data.Length; i += stride)
        {
            var s0 = data[i];
            var s1 = data[i + 1];
            var s2 = data[i + 2];
            float Through(int axis) => axis switch
            {
                1 => s1,
                0 => s0,
                _ => s2
            };

            data[i] = sign * Through(right);
            data[i + 1] = Through(fwd);
            data[i + 2] = Through(up);
        }
    }

    /// <summary>
    /// Negates the X and Z of every vector in a flat array.
    /// </summary>
    private static void RollOne(float[] data, int stride)
    {
        // Negating X and Z together is a half turn about Y. Negating just one of them would mirror
        // the car.
        for (var i = 0; i + 2 < data.Length; i += stride)
        {
            data[i] = -data[i];
            data[i + 2] = -data[i + 2];
        }
    }

    private static void MeasureRaw(Z3dScene scene, out float minX, out float minY, out float minZ,
        out float maxX, out float maxY, out float maxZ)
    {
        // Starting at the float extremes lets the first vertex set every bound.
        minX = minY = minZ = float.MaxValue;
        maxX = maxY = maxZ = float.MinValue;
        foreach (var mesh in scene.Meshes)
        {
            for (var i = 0; i < mesh.Positions.Length; i += 3)
            {
                minX = Math.Min(minX, mesh.Positions[i]);
                minY = Math.Min(minY, mesh.Positions[i + 1]);
                minZ = Math.Min(minZ, mesh.Positions[i + 2]);
                maxX = Math.Max(maxX, mesh.Positions[i]);
                maxY = Math.Max(maxY, mesh.Positions[i + 1]);
                maxZ = Math.Max(maxZ, mesh.Positions[i + 2]);
            }
        }

        // With no vertices at all, min stays above max. All six bounds then become zero, so
        // callers get an empty box at the origin instead of the extremes.
        if (minX > maxX)
        {
            minX = minY = minZ = maxX = maxY = maxZ = 0;
        }
    }

    /// <summary>
    /// The array order is minX, minY, minZ, maxX, maxY, maxZ, and Read, Place and Turned index it
    /// that way.
    /// </summary>
    private static float[] Measure(Z3dScene scene)
    {
        MeasureRaw(scene, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ);
        return new[] { minX, minY, minZ, maxX, maxY, maxZ };
    }

    /// <summary>
    /// Example: door_glass matches door but also glass, so it is not body. rear_wing matches wing
    /// and nothing in NotBody, so it is body.
    /// </summary>
    private static bool IsBody(string name, int meshCount) =>
        meshCount == 1 || (BodyName.IsMatch(name) && !NotBody.IsMatch(name));

    /// <summary>
    /// Reads only the shader name and tests it in a fixed order where the first match wins.
    /// vehicle_lightsemissive gives light, and a name holding both glass and light gives glass. A
    /// null material or shader is read as the empty string and ends on plastic.
    /// </summary>
    private static string Guess(Z3dMaterial material)
    {
        var shader = material?.Shader ?? "";
        if (shader.Contains("glass", StringComparison.OrdinalIgnoreCase))
        {
            return "glass";
        }

        if (shader.Contains("light", StringComparison.OrdinalIgnoreCase))
        {
            return "light";
        }

        if (shader.Contains("tire", StringComparison.OrdinalIgnoreCase))
        {
            return "tire";
        }

        if (shader.Contains("interior", StringComparison.OrdinalIgnoreCase) ||
            shader.Contains("dash", StringComparison.OrdinalIgnoreCase))
        {
            return "interior";
        }

        // Any paint shader is body paint.
        if (shader.Contains("paint", StringComparison.OrdinalIgnoreCase))
        {
            // A diffuse colour with 2 in its second channel is the secondary colour.
            if (material != null && material.Params.TryGetValue("matDiffuseColor", out var tint)
                                 && tint.Length > 1 && Math.Abs(tint[1] - 2f) < 0.25f)
            {
                // Painted writes 2 in that channel for secondary and 1 for paint, so a material
                // written by Painted guesses back to the same finish.
                return "secondary";
            }

            return "paint";
        }

        return "plastic";
    }

    /// <summary>
    /// FirstOrDefault over a tuple array gives a default tuple with a null Id when nothing matches.
    /// That falls back to FinishList[3], which is plastic, so plastic has to stay at that index.
    /// </summary>
    private static (string Id, string Name, string Shader) Known(string id)
    {
        var finish = FinishList.FirstOrDefault(f => f.Id == id);
        return finish.Id == null ? FinishList[3] : finish;
    }

    /// <summary>
    /// Returns a copy of the material with the finish's shader, its colour params and the chosen
    /// diffuse. The source's dictionaries are copied, not edited, so one material can feed several
    /// shaders.
    /// </summary>
    private static Z3dMaterial Painted(Z3dMaterial source, string finish, string diffuse)
    {
        var details = Known(finish);
        var colours = new Dictionary<string, float[]>(source.Params);
        // glass has no case here, so it keeps the source's colour params. The other ids overwrite
        // matDiffuseColor, and black and chrome also overwrite specularIntensityMult; every other
        // param stays as it was.
        switch (details.Id)
        {
            case "paint":
                colours["matDiffuseColor"] = new[] { 2f, 1f, 1f, 0f };
                break;
            case "secondary":
                colours["matDiffuseColor"] = new[] { 2f, 2f, 2f, 0f };
                break;
            case "interior":
                colours["matDiffuseColor"] = new[] { 2f, 6f, 6f, 0f };
                break;
            case "black":
                colours["matDiffuseColor"] = new[] { 0.02f, 0.02f, 0.02f, 0f };
                colours["specularIntensityMult"] = new[] { 0.15f, 0f, 0f, 0f };
                break;
            case "plastic":
                colours["matDiffuseColor"] = new[] { 0.45f, 0.45f, 0.47f, 0f };
                break;
            case "chrome":
                colours["matDiffuseColor"] = new[] { 0.75f, 0.75f, 0.78f, 0f };
                colours["specularIntensityMult"] = new[] { 3f, 0f, 0f, 0f };
                break;
            case "light":
                colours["matDiffuseColor"] = new[] { 1f, 0.95f, 0.8f, 0f };
                break;
            case "tire":
                colours["matDiffuseColor"] = new[] { 0.02f, 0.02f, 0.02f, 0f };
                break;
        }

        var textures = new Dictionary<string, string>(source.Textures, StringComparer.OrdinalIgnoreCase);
        // An empty diffuse from HookOf removes the sampler, so the shader goes out without a
        // diffuse texture.
        if (diffuse.Length == 0)
        {
            textures.Remove("DiffuseSampler");
        }
        else
        {
            textures["DiffuseSampler"] = diffuse;
        }

        // A record with-expression, so the source material itself is untouched.
        return source with { Shader = details.Shader, Params = colours, Textures = textures };
    }

    /// <summary>What this mesh is currently painted with, or null when there isn't a texture.</summary>
    private static string DiffuseOf(ConvertDraft draft, int mesh)
    {
        // There are three ways to null: a material index out of range, no DiffuseSampler entry, or
        // a name with no matching scene texture, compared without regard to case.
        var material = draft.Scene.Meshes[mesh].Material;
        if (material < 0 || material >= draft.Scene.Materials.Count)
        {
            return null;
        }

        if (!draft.Scene.Materials[material].Textures.TryGetValue("DiffuseSampler", out var name))
        {
            return null;
        }

        return draft.Scene.Textures.Any(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ? name
            : null;
    }

    /// <summary>
    /// Which texture to hook the mesh onto right now. A null list keeps whatever the model already
    /// links; a blank entry, or one the scene doesn't have, takes the texture off.
    /// </summary>
    private static string HookOf(ConvertDraft draft, ConvertJob job, int mesh)
    {
        // A null job list keeps the draft's current link, with its null turned into the empty
        // string.
        if (job.Textures == null)
        {
            return DiffuseOf(draft, mesh) ?? "";
        }

        // A list shorter than the meshes reads as blank for the meshes it doesn't reach, which
        // takes their texture off.
        var asked = mesh < job.Textures.Length ? job.Textures[mesh] : null;
        if (string.IsNullOrWhiteSpace(asked))
        {
            return "";
        }

        // The asked name is trimmed and matched without regard to case, and the scene's own
        // spelling comes back. Two spellings of one texture therefore share one shader key.
        return draft.Scene.Textures.FirstOrDefault(
            t => string.Equals(t.Name, asked.Trim(), StringComparison.OrdinalIgnoreCase))?.Name ?? "";
    }

    /// <summary>
    /// The scene's own textures first, then any image the file came with. The pack's texture
    /// dictionary is rebuilt from the scene's textures in declaration order, so a new image
    /// is appended after the scene's own.
    /// </summary>
    private static Z3dScene WithLoose(Z3dScene scene, string modelFile, IReadOnlyDictionary<string, byte[]> files)
    {
        // known starts with the scene's own names, so an image whose name the scene already has is
        // not added a second time.
        var textures = scene.Textures.ToList();
        var known = new HashSet<string>(textures.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (!ObjReader.IsImage(file.Key))
            {
                continue;
            }

            // The name depends on the model file's name as well as the image's key. Two files that
            // give the same name add only the first one that decodes.
            var name = ObjReader.TextureName(modelFile, file.Key);
            if (!known.Add(name))
            {
                continue;
            }

            try
            {
                // A file that fails to decode has its name taken back out of known, so a later
                // file with the same name can still be added.
                textures.Add(ObjReader.ReadImage(name, file.Value));
            }
            catch (Exception)
            {
                // A file that won't decode is skipped.
                known.Remove(name);
            }
        }

        // When nothing was added, the same scene object comes back. Otherwise the new scene shares
        // its materials and meshes with the old one.
        return textures.Count == scene.Textures.Count
            ? scene
            : new Z3dScene
            {
                Thumbnail = scene.Thumbnail,
                Materials = scene.Materials,
                Textures = textures,
                Meshes = scene.Meshes
            };
    }

    /// <summary>
    /// Lays each spec's fractions onto the box. Example: X from -0.9 to 0.9, Y from -2.3 to 2.3 and
    /// Z from 0 to 1.4 put door_dside_f at -0.9 + 1.8 × 0.02 = -0.864, -2.3 + 4.6 × 0.62 = 0.552
    /// and 1.4 × 0.48 = 0.672. The chassis always sits at the origin and is the only dummy marked
    /// sure.
    /// </summary>
    private static ConvertDummy[] Place(Z3dScene scene, float[] b)
    {
        var width = Math.Max(b[3] - b[0], 0.001f);
        var length = Math.Max(b[4] - b[1], 0.001f);
        var height = Math.Max(b[5] - b[2], 0.001f);

        return Specs.Select(s => s.Name == "chassis"
            ? new ConvertDummy(s.Name, s.Title, s.Hint, s.Group, s.Manual, 0, 0, 0, true)
            : new ConvertDummy(s.Name, s.Title, s.Hint, s.Group, s.Manual, b[0] + width * s.X, b[1] + length * s.Y, b[2] + height * s.Z, false))
            .ToArray();
    }

    /// <summary>
    /// Moves each dummy that has pieces hung on it to the middle of those pieces. A door goes to
    /// its outer side, the bonnet and boot to the top of the edge they open from.
    /// </summary>
    private static void Refine(Z3dScene scene, ConvertDummy[] dummies, int[] bone)
    {
        // Starts at 1, so the chassis never moves. The box is taken over every vertex of every
        // mesh hung on this dummy.
        for (var index = 1; index < dummies.Length; index++)
        {
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
            var any = false;
            for (var m = 0; m < scene.Meshes.Count; m++)
            {
                if (bone[m] != index)
                {
                    continue;
                }

                var positions = scene.Meshes[m].Positions;
                any = true;
                for (var i = 0; i < positions.Length; i += 3)
                {
                    minX = Math.Min(minX, positions[i]);
                    minY = Math.Min(minY, positions[i + 1]);
                    minZ = Math.Min(minZ, positions[i + 2]);
                    maxX = Math.Max(maxX, positions[i]);
                    maxY = Math.Max(maxY, positions[i + 1]);
                    maxZ = Math.Max(maxZ, positions[i + 2]);
                }
            }

            // A dummy with no pieces keeps its seeded spot and stays unsure.
            if (!any)
            {
                continue;
            }

            var centreX = (minX + maxX) / 2f;
            var centreY = (minY + maxY) / 2f;
            var centreZ = (minZ + maxZ) / 2f;
            var name = dummies[index].Name;
            var x = centreX;
            var y = centreY;
            var z = centreZ;
            // Driver-side doors take the largest X of their pieces and passenger-side doors the
            // smallest. The bonnet takes the lowest Y and the boot the highest, both at the top Z.
            // Every other dummy uses the box centre.
            if (name.StartsWith("door_dside", StringComparison.Ordinal))
            {
                x = maxX;
            }
            else if (name.StartsWith("door_pside", StringComparison.Ordinal))
            {
                x = minX;
            }
            else if (name == "bonnet")
            {
                y = minY;
                z = maxZ;
            }
            else if (name == "boot")
            {
                y = maxY;
                z = maxZ;
            }

            // Sure follows Manual, not the match, so a Manual dummy stays unsure even when pieces
            // were found for it.
            dummies[index] = dummies[index] with { X = x, Y = y, Z = z, Sure = !dummies[index].Manual };
        }
    }

    /// <summary>
    /// Which dummy a piece hangs on: the longest dummy name or alias its node name holds,
    /// otherwise the chassis.
    /// </summary>
    private static int BoneOf(string node, ConvertDummy[] dummies)
    {
        // Spaces and hyphens become underscores, so Door-FL and door fl both read as door_fl.
        var name = node.ToLowerInvariant().Replace(' ', '_').Replace('-', '_');
        var best = 0;
        var length = 0;
        // Dummy names are tried first, and only a strictly longer match replaces the best, so ties
        // keep the earlier dummy. Example: exhaust_2_tip holds both exhaust and exhaust_2, and
        // exhaust_2 wins at nine characters.
        for (var d = 1; d < dummies.Length; d++)
        {
            var token = dummies[d].Name;
            if (!name.Contains(token, StringComparison.Ordinal) || token.Length <= length)
            {
                continue;
            }

            best = d;
            length = token.Length;
        }

        // An alias wins only when it is strictly longer than the best name match. Example:
        // engine_hood matches engine at six characters, so the alias hood at four doesn't move it
        // to the bonnet.
        foreach (var (bone, token) in Alias)
        {
            if (!name.Contains(token, StringComparison.Ordinal) || token.Length <= length)
            {
                continue;
            }

            var at = Array.FindIndex(dummies, d => d.Name == bone);
            // at > 0 skips an alias whose dummy isn't in the list (-1), and never hangs a piece on
            // the chassis through an alias.
            if (at > 0)
            {
                best = at;
                length = token.Length;
            }
        }

        return best;
    }

    /// <summary>
    /// Puts the author's moved dummies, by name, onto a copy of the draft's. With nothing incoming,
    /// the draft's own array comes back.
    /// </summary>
    private static ConvertDummy[] ApplyDummies(ConvertDummy[] draft, ConvertDummyIn[] incoming)
    {
        if (incoming == null || incoming.Length == 0)
        {
            return draft;
        }

        // A shallow clone is enough, because entries are replaced through with-expressions and
        // never edited in place.
        var result = (ConvertDummy[])draft.Clone();
        foreach (var item in incoming)
        {
            if (string.IsNullOrWhiteSpace(item.Name))
            {
                continue;
            }

            // Names match without regard to case, and unknown names or non-finite coordinates are
            // skipped. When a name comes twice, the later entry wins. Only the position changes,
            // never Sure or Manual.
            var at = Array.FindIndex(result, d => string.Equals(d.Name, item.Name, StringComparison.OrdinalIgnoreCase));
            if (at < 0 || !float.IsFinite(item.X) || !float.IsFinite(item.Y) || !float.IsFinite(item.Z))
            {
                continue;
            }

            result[at] = result[at] with { X = item.X, Y = item.Y, Z = item.Z };
        }

        return result;
    }

    /// <summary>
    /// Writes the fragment XML: the shaders in list order, one bone per dummy, one geometry per
    /// chunk of each mesh, the box and sphere of the scaled scene, and the collision block from
    /// ConvertCollision.
    /// </summary>
    private static string FragmentXml(string model, ConvertDraft draft, ConvertDummy[] dummies, string[] finishes,
        string[] hooks, List<Z3dMaterial> shaders, Dictionary<(int, string, string), int> shaderOf, float scale)
    {
        // Vec writes the first three entries of c as x, y and z attributes, formatted by F.
        string Vec(string tag, float[] c) => $"<{tag} x=\"{F(c[0])}\" y=\"{F(c[1])}\" z=\"{F(c[2])}\" />";

        var notes = new List<string>();
        var shadersXml = new StringBuilder();
        // Shaders are written in list order, so the index that shaderOf holds is the ShaderIndex
        // each geometry points at.
        foreach (var material in shaders)
        {
            shadersXml.Append("    ").Append(PartsEngine.ShaderXml(material, notes).ToString()).Append('\n');
        }

        var bones = new StringBuilder();
        var transforms = new StringBuilder();
        for (var d = 0; d < dummies.Length; d++)
        {
            var item = dummies[d];
            // Dummy positions are scaled here by the job's scale. The dummies passed in keep their
            // unscaled values.
            var x = item.X * scale;
            var y = item.Y * scale;
            var z = item.Z * scale;
            // Every bone but the chassis hangs on bone 0. Siblings chain each bone to the next
            // one, and the chassis and the last bone have none. Example: with 38 dummies, bone 5
            // has parent 0 and sibling 6, and bone 37 has sibling -1.
            var parent = d == 0 ? -1 : 0;
            var sibling = d == 0 || d == dummies.Length - 1 ? -1 : d + 1;
            // Registers the bone name with CodeWalker's hash index, so the name can be resolved
            // when the XML is read back.
            JenkIndex.Ensure(item.Name);
            bones.Append($"    <Item>\r\n     <Name>{item.Name}</Name>\r\n     <Tag value=\"{d}\" />\r\n     <Index value=\"{d}\" />\r\n     <ParentIndex value=\"{parent}\" />\r\n     <SiblingIndex value=\"{sibling}\" />\r\n     <Flags>RotX, RotY, RotZ</Flags>\r\n     <Translation x=\"{F(x)}\" y=\"{F(y)}\" z=\"{F(z)}\" />\r\n     <Rotation x=\"0\" y=\"0\" z=\"0\" w=\"1\" />\r\n     <Scale x=\"1\" y=\"1\" z=\"1\" />\r\n     <TransformUnk x=\"0\" y=\"4\" z=\"-3\" w=\"0\" />\r\n    </Item>");
            // Each transform is an identity rotation with the dummy's scaled position in the last
            // column.
            transforms.Append($"  <Item>\r\n   1 0 0 {F(x)}\r\n   0 1 0 {F(y)}\r\n   0 0 1 {F(z)}\r\n  </Item>");
        }

        var lowest = float.MaxValue;
        var left = float.MaxValue;
        var near = float.MaxValue;
        var highest = float.MinValue;
        var right = float.MinValue;
        var far = float.MinValue;
        var geometry = new StringBuilder();
        for (var m = 0; m < draft.Scene.Meshes.Count; m++)
        {
            var mesh = draft.Scene.Meshes[m];
            // A mesh with fewer than three vertices or three indices can't make a triangle and is
            // skipped.
            if (mesh.Positions.Length / 3 < 3 || mesh.Indices.Length < 3)
            {
                continue;
            }

            var bone = draft.Bone[m];
            // An out-of-range bone falls back to the chassis.
            if (bone < 0 || bone >= dummies.Length)
            {
                bone = 0;
            }

            // Each piece is written relative to the dummy it hangs on.
            var boneX = dummies[bone].X * scale;
            var boneY = dummies[bone].Y * scale;
            var boneZ = dummies[bone].Z * scale;

            // The lookup uses the same key that Export built, from the same arrays, so every mesh
            // has an entry.
            var shader = shaderOf[(mesh.Material, finishes[m], hooks[m])];
            // Chunk bounds are relative to their bone. The check below uses them only to tell
            // whether any chunk was written.
            foreach (var chunk in Chunks(mesh, scale, boneX, boneY, boneZ))
            {
                geometry.Append(Geometry(chunk, shader, bone));
                lowest = Math.Min(lowest, chunk.MinX);
                left = Math.Min(left, chunk.MinY);
                near = Math.Min(near, chunk.MinZ);
                highest = Math.Max(highest, chunk.MaxX);
                right = Math.Max(right, chunk.MaxY);
                far = Math.Max(far, chunk.MaxZ);
            }
        }

        // Bounds still at their starting extremes mean no chunk was written.
        if (lowest > highest)
        {
            throw new InvalidDataException("The model has no triangles.");
        }

        // The drawable's box covers the whole scene, scaled and in model space, not relative to
        // any bone.
        MeasureRaw(draft.Scene, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ);
        var boxMin = new[] { minX * scale, minY * scale, minZ * scale };
        var boxMax = new[] { maxX * scale, maxY * scale, maxZ * scale };
        var center = new[] { (boxMin[0] + boxMax[0]) / 2f, (boxMin[1] + boxMax[1]) / 2f, (boxMin[2] + boxMax[2]) / 2f };
        // The radius is half the box diagonal, with a floor of 0.05. Example: 1.8 by 4.6 by 1.4
        // gives sqrt(3.24 + 21.16 + 1.96) = 5.13, so the radius is 2.57.
        var radius = MathF.Sqrt(Math.Max(0.01f,
            (boxMax[0] - boxMin[0]) * (boxMax[0] - boxMin[0]) +
            (boxMax[1] - boxMin[1]) * (boxMax[1] - boxMin[1]) +
            (boxMax[2] - boxMin[2]) * (boxMax[2] - boxMin[2]))) / 2f;
        // The same sphere goes on both the fragment and its drawable. The shaders, bones,
        // geometries and transforms are spliced into fixed element text.
        var fragment = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<Fragment>
 <Name>pack:/{model}</Name>
 {Vec("BoundingSphereCenter", center)}
 <BoundingSphereRadius value=""{F(radius)}"" />
 <UnknownB0 value=""0"" />
 <UnknownB8 value=""0"" />
 <UnknownBC value=""0"" />
 <UnknownC0 value=""65280"" />
 <UnknownC4 value=""67"" />
 <UnknownCC value=""0"" />
 <GravityFactor value=""1"" />
 <BuoyancyFactor value=""1"" />
 <Drawable>
  <Name>skel</Name>
  <Matrix>
   1 0 0
   0 1 0
   0 0 1
   0 0 0
  </Matrix>
  {Vec("BoundingSphereCenter", center)}
  <BoundingSphereRadius value=""{F(radius)}"" />
  {Vec("BoundingBoxMin", boxMin)}
  {Vec("BoundingBoxMax", boxMax)}
  <LodDistHigh value=""9998"" />
  <LodDistMed value=""9998"" />
  <LodDistLow value=""9998"" />
  <LodDistVlow value=""9998"" />
  <FlagsHigh value=""3"" />
  <FlagsMed value=""0"" />
  <FlagsLow value=""0"" />
  <FlagsVlow value=""0"" />
  <ShaderGroup>
   <Shaders>
{shadersXml}   </Shaders>
  </ShaderGroup>
  <Skeleton>
   <Unknown1C value=""16777216"" />
   <Unknown50 value=""1633166198"" />
   <Unknown54 value=""2017485144"" />
   <Unknown58 value=""421020206"" />
   <Bones>
{bones}   </Bones>
  </Skeleton>
  <DrawableModelsHigh>
   <Item>
    <RenderMask value=""255"" />
    <Flags value=""1"" />
    <HasSkin value=""1"" />
    <BoneIndex value=""0"" />
    <Unknown1 value=""1"" />
    <Geometries>
{geometry}    </Geometries>
   </Item>
  </DrawableModelsHigh>
 </Drawable>
 <BoneTransforms unk=""1"">
{transforms} </BoneTransforms>
{ConvertCollision.Xml(draft, dummies, finishes, scale)} <Lights />
</Fragment>";
        return fragment;
    }

    /// <summary>
    /// Splits a mesh's triangle list into chunks of at most MaxChunk distinct vertices, each with
    /// its own local indices. Positions are scaled and moved relative to (cx, cy, cz). Example: a
    /// 100,000-vertex mesh gives at least two chunks.
    /// </summary>
    private static IEnumerable<Chunk> Chunks(Z3dMesh mesh, float scale, float cx, float cy, float cz)
    {
        var count = mesh.Positions.Length / 3;
        var triangles = mesh.Indices;
        var start = 0;
        while (start + 2 < triangles.Length)
        {
            // map turns a mesh vertex index into its index within the chunk, numbered in order of
            // first use.
            var map = new Dictionary<int, int>();

            void Add(int point)
            {
                if (!map.ContainsKey(point))
                {
                    map[point] = map.Count;
                }
            }

            var order = new List<int>();
            var end = start;
            while (end + 2 < triangles.Length)
            {
                var a = triangles[end];
                var b = triangles[end + 1];
                var c = triangles[end + 2];
                // A triangle with any index outside the vertex range is skipped and never written.
                if (a < 0 || b < 0 || c < 0 || a >= count || b >= count || c >= count)
                {
                    end += 3;
                    continue;
                }

                // cost is the number of vertices this triangle would add to the chunk. The chunk
                // closes when they would push it past MaxChunk, but a chunk always takes at least
                // one triangle.
                var cost = (map.ContainsKey(a) ? 0 : 1) + (map.ContainsKey(b) ? 0 : 1) + (map.ContainsKey(c) ? 0 : 1);
                if (map.Count + cost > MaxChunk && order.Count > 0)
                {
                    break;
                }

                Add(a);
                Add(b);
                Add(c);
                order.Add(map[a]);
                order.Add(map[b]);
                order.Add(map[c]);
                end += 3;
            }

            // A pass that met only skipped triangles yields nothing.
            if (order.Count >= 3)
            {
                var size = map.Count;
                var position = new float[size * 3];
                var normal = new float[size * 3];
                var uv = new float[size * 2];
                float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
                float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
                foreach (var pair in map)
                {
                    var point = pair.Key;
                    var vertex = pair.Value;
                    // Positions are scaled first and then the bone offset is taken off, so the
                    // chunk sits in the bone's space at the job's scale.
                    var x = mesh.Positions[point * 3] * scale - cx;
                    var y = mesh.Positions[point * 3 + 1] * scale - cy;
                    var z = mesh.Positions[point * 3 + 2] * scale - cz;
                    position[vertex * 3] = x;
                    position[vertex * 3 + 1] = y;
                    position[vertex * 3 + 2] = z;
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    minZ = Math.Min(minZ, z);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                    maxZ = Math.Max(maxZ, z);
                    // Normals and UVs are taken only when their arrays cover every vertex.
                    // Otherwise the normal is (0, 0, 1) and the UV stays (0, 0).
                    if (mesh.Normals.Length >= count * 3)
                    {
                        normal[vertex * 3] = mesh.Normals[point * 3];
                        normal[vertex * 3 + 1] = mesh.Normals[point * 3 + 1];
                        normal[vertex * 3 + 2] = mesh.Normals[point * 3 + 2];
                    }
                    else
                    {
                        normal[vertex * 3 + 2] = 1f;
                    }

                    if (mesh.Uvs.Length >= count * 2)
                    {
                        uv[vertex * 2] = mesh.Uvs[point * 2];
                        uv[vertex * 2 + 1] = mesh.Uvs[point * 2 + 1];
                    }
                }

                yield return new Chunk
                {
                    Pos = position,
                    Nrm = normal,
                    Uv = uv,
                    Idx = order.ToArray(),
                    MinX = minX,
                    MinY = minY,
                    MinZ = minZ,
                    MaxX = maxX,
                    MaxY = maxY,
                    MaxZ = maxZ
                };
            }

            // Stops if a pass consumed nothing, so the outer loop can never repeat the same start.
            if (end <= start)
            {
                break;
            }

            start = end;
        }
    }

    /// <summary>
    /// Writes one geometry element: a line per vertex in the order the GTAV1 layout lists, then the
    /// index buffer.
    /// </summary>
    private static string Geometry(Chunk chunk, int shader, int bone)
    {
        string Vec4(string tag, float[] v) => $"<{tag} x=\"{F(v[0])}\" y=\"{F(v[1])}\" z=\"{F(v[2])}\" w=\"{F(v[0])}\" />";
        var vertices = chunk.Pos.Length / 3;
        var geometry = new StringBuilder();
        for (var i = 0; i < vertices; i++)
        {
            var nx = chunk.Nrm[i * 3];
            var ny = chunk.Nrm[i * 3 + 1];
            var nz = chunk.Nrm[i * 3 + 2];
            var length = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // A zero-length normal becomes (0, 0, 1). Every other normal is brought to unit
            // length.
            if (length < 1e-6f)
            {
                nx = 0;
                ny = 0;
                nz = 1;
                length = 1;
            }

            nx /= length;
            ny /= length;
            nz /= length;
            // The tangent is the X axis with its part along the normal removed: (1, 0, 0) - nx ×
            // n. Example: normal (0, 0, 1) gives (1, 0, 0). A normal along X leaves nothing, so
            // (0, 1, 0) is used instead.
            var tx = 1 - nx * nx;
            var ty = -nx * ny;
            var tz = -nx * nz;
            var tl = MathF.Sqrt(tx * tx + ty * ty + tz * tz);
            if (tl < 1e-6f)
            {
                tx = 0;
                ty = 1;
                tz = 0;
                tl = 1;
            }

            var u = chunk.Uv[i * 2];
            var v = chunk.Uv[i * 2 + 1];
            // Fields follow the layout: position; blend weights with 255 in the third slot; blend
            // indices with the bone in the third slot; normal; white colour; the UV twice, for
            // both texture sets; and the unit tangent with w of 1.
            geometry.Append($"        {F(chunk.Pos[i * 3])} {F(chunk.Pos[i * 3 + 1])} {F(chunk.Pos[i * 3 + 2])}   0 0 255 0   0 0 {bone} 0   {F(nx)} {F(ny)} {F(nz)}   255 255 255 255   {F(u)} {F(v)}   {F(u)} {F(v)}   {F(tx / tl)} {F(ty / tl)} {F(tz / tl)} 1\n");
        }

        var indices = new StringBuilder();
        for (var i = 0; i < chunk.Idx.Length; i++)
        {
            // Indices are written 24 to a line.
            indices.Append(i % 24 == 0 ? "\n        " : " ").Append(chunk.Idx[i].ToString(CultureInfo.InvariantCulture));
        }

        // The geometry box is in the bone's space, like the chunk positions.
        var min = new[] { chunk.MinX, chunk.MinY, chunk.MinZ };
        var max = new[] { chunk.MaxX, chunk.MaxY, chunk.MaxZ };
        return $@"     <Item>
      <ShaderIndex value=""{shader}"" />
      {Vec4("BoundingBoxMin", min)}
      {Vec4("BoundingBoxMax", max)}
      <BoneIDs>{bone}</BoneIDs>
      <VertexBuffer>
       <Flags value=""0"" />
       <Layout type=""GTAV1"">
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
{geometry}       </Data>
      </VertexBuffer>
      <IndexBuffer>
       <Data>{indices}
       </Data>
      </IndexBuffer>
     </Item>";
    }

    /// <summary>A plain modded-car entry with the model's own name in it.</summary>
    private static string Vehicles(string model)
    {
        // The handling name is the model name upper-cased. Handling uses the same rule, so
        // handlingId here matches handlingName there. txdName equals the model name, matching the
        // stream/{model}.ytd that Export writes.
        var handling = model.ToUpperInvariant();
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<CVehicleModelInfo__InitDataList>
 <residentTxd>vehshare</residentTxd>
 <residentAnims />
 <InitDatas>
  <Item>
   <modelName>{model}</modelName>
   <txdName>{model}</txdName>
   <handlingId>{handling}</handlingId>
   <gameName>{handling}</gameName>
   <vehicleMakeName>BELVONIA</vehicleMakeName>
   <expressionDictName>null</expressionDictName>
   <expressionName>null</expressionName>
   <animConvRoofDictName>null</animConvRoofDictName>
   <animConvRoofName>null</animConvRoofName>
   <animConvRoofWindowsAffected />
   <ptfxAssetName>null</ptfxAssetName>
   <audioNameHash>SULTAN</audioNameHash>
   <layout>LAYOUT_STD_EXITFIXUP</layout>
   <coverBoundOffsets>SULTAN_COVER_OFFSET_INFO</coverBoundOffsets>
   <explosionInfo>EXPLOSION_INFO_DEFAULT</explosionInfo>
   <scenarioLayout />
   <cameraName>DEFAULT_FOLLOW_VEHICLE_CAMERA</cameraName>
   <aimCameraName>MID_BOX_VEHICLE_AIM_CAMERA</aimCameraName>
   <bonnetCameraName>VEHICLE_BONNET_CAMERA_NEAR</bonnetCameraName>
   <povCameraName>DEFAULT_POV_CAMERA</povCameraName>
   <FirstPersonDriveByIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonDriveByUnarmedIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonProjectileDriveByIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonProjectileDriveByPassengerIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonProjectileDriveByRearLeftIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonProjectileDriveByRearRightIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonDriveByLeftPassengerIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonDriveByRightPassengerIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonDriveByRightRearPassengerIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonDriveByLeftPassengerUnarmedIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonDriveByRightPassengerUnarmedIKOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonMobilePhoneOffset x=""0"" y=""0"" z=""0"" />
   <FirstPersonPassengerMobilePhoneOffset x=""0"" y=""0"" z=""0"" />
   <PovCameraOffset x=""0"" y=""-0.15"" z=""0.65"" />
   <PovCameraVerticalAdjustmentForRollCage value=""0"" />
   <PovPassengerCameraOffset x=""0"" y=""0"" z=""0"" />
   <PovRearPassengerCameraOffset x=""0"" y=""0"" z=""0"" />
   <vfxInfoName>VFXVEHICLEINFO_CAR_GENERIC</vfxInfoName>
   <shouldUseCinematicViewMode value=""true"" />
   <shouldCameraTransitionOnClimbUpDown value=""false"" />
   <shouldCameraIgnoreExiting value=""false"" />
   <AllowPretendOccupants value=""true"" />
   <AllowJoyriding value=""true"" />
   <AllowSundayDriving value=""true"" />
   <AllowBodyColorMapping value=""true"" />
   <wheelScale value=""0.280000"" />
   <wheelScaleRear value=""0.280000"" />
   <dirtLevelMin value=""0"" />
   <dirtLevelMax value=""0.300000"" />
   <envEffScaleMin value=""0"" />
   <envEffScaleMax value=""1"" />
   <envEffScaleMin2 value=""0"" />
   <envEffScaleMax2 value=""1"" />
   <damageMapScale value=""0.600000"" />
   <damageOffsetScale value=""1"" />
   <diffuseTint value=""0x00FFFFFF"" />
   <steerWheelMult value=""0.700000"" />
   <HDTextureDist value=""5"" />
   <lodDistances content=""float_array"">
    15
    30
    70
    140
    500
    500
   </lodDistances>
   <identicalModelSpawnDistance value=""20"" />
   <maxNumOfSameColor value=""10"" />
   <defaultBodyHealth value=""1000"" />
   <pretendOccupantsScale value=""1"" />
   <visibleSpawnDistScale value=""1"" />
   <trackerPathWidth value=""2"" />
   <weaponForceMult value=""1"" />
   <frequency value=""50"" />
   <swankness>SWANKNESS_2</swankness>
   <maxNum value=""50"" />
   <flags>FLAG_AVERAGE_CAR</flags>
   <type>VEHICLE_TYPE_CAR</type>
   <plateType>VPT_BACK_PLATES</plateType>
   <dashboardType>VDT_SULTAN</dashboardType>
   <vehicleClass>VC_SPORT</vehicleClass>
   <wheelType>VWT_SPORT</wheelType>
   <trailers />
   <additionalTrailers />
   <drivers />
   <extraIncludes />
   <doorsWithCollisionWhenClosed />
   <driveableDoors />
   <bumpersNeedToCollideWithMap value=""false"" />
   <needsRopeTexture value=""false"" />
   <requiredExtras />
   <rewards />
   <cinematicPartCamera>
    <Item>WHEEL_FRONT_RIGHT_CAMERA</Item>
    <Item>WHEEL_FRONT_LEFT_CAMERA</Item>
    <Item>WHEEL_REAR_RIGHT_CAMERA</Item>
    <Item>WHEEL_REAR_LEFT_CAMERA</Item>
   </cinematicPartCamera>
   <NmBraceOverrideSet />
   <buoyancySphereOffset x=""0"" y=""0"" z=""0"" />
   <buoyancySphereSizeScale value=""1"" />
   <pOverrideRagdollThreshold type=""NULL"" />
   <firstPersonDrivebyData>
    <Item>STD_KURUMA_FRONT_LEFT</Item>
    <Item>STD_KURUMA_FRONT_RIGHT</Item>
    <Item>STD_ASEA_REAR_LEFT</Item>
    <Item>STD_ASEA_REAR_RIGHT</Item>
   </firstPersonDrivebyData>
  </Item>
 </InitDatas>
 <txdRelationships>
  <Item>
   <parent>vehicles_sport_interior</parent>
   <child>{model}</child>
  </Item>
 </txdRelationships>
</CVehicleModelInfo__InitDataList>";
    }

    /// <summary>
    /// Plain sports-car handling under the model's own name.
    /// </summary>
    private static string Handling(string model)
    {
        var handling = model.ToUpperInvariant();
        return $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<CHandlingDataMgr>
 <HandlingData>
  <Item type=""CHandlingData"">
   <handlingName>{handling}</handlingName>
   <fMass value=""1400.000000"" />
   <fInitialDragCoeff value=""5.000000"" />
   <fDownforceModifier value=""1.000000"" />
   <fPercentSubmerged value=""85.000000"" />
   <vecCentreOfMassOffset x=""0.000000"" y=""0.000000"" z=""0.000000"" />
   <vecInertiaMultiplier x=""1.000000"" y=""1.200000"" z=""1.400000"" />
   <fDriveBiasFront value=""0.000000"" />
   <nInitialDriveGears value=""6"" />
   <fInitialDriveForce value=""0.280000"" />
   <fDriveInertia value=""1.000000"" />
   <fClutchChangeRateScaleUpShift value=""2.200000"" />
   <fClutchChangeRateScaleDownShift value=""2.200000"" />
   <fInitialDriveMaxFlatVel value=""160.000000"" />
   <fBrakeForce value=""0.800000"" />
   <fBrakeBiasFront value=""0.550000"" />
   <fHandBrakeForce value=""0.700000"" />
   <fSteeringLock value=""35.000000"" />
   <fTractionCurveMax value=""2.200000"" />
   <fTractionCurveMin value=""2.000000"" />
   <fTractionCurveLateral value=""22.500000"" />
   <fTractionSpringDeltaMax value=""0.150000"" />
   <fLowSpeedTractionLossMult value=""1.000000"" />
   <fCamberStiffnesss value=""0.000000"" />
   <fTractionBiasFront value=""0.480000"" />
   <fTractionLossMult value=""1.000000"" />
   <fSuspensionForce value=""2.200000"" />
   <fSuspensionCompDamp value=""1.400000"" />
   <fSuspensionReboundDamp value=""2.200000"" />
   <fSuspensionUpperLimit value=""0.100000"" />
   <fSuspensionLowerLimit value=""-0.120000"" />
   <fSuspensionRaise value=""0.000000"" />
   <fSuspensionBiasFront value=""0.500000"" />
   <fAntiRollBarForce value=""0.600000"" />
   <fAntiRollBarBiasFront value=""0.550000"" />
   <fRollCentreHeightFront value=""0.360000"" />
   <fRollCentreHeightRear value=""0.360000"" />
   <fCollisionDamageMult value=""1.000000"" />
   <fWeaponDamageMult value=""1.000000"" />
   <fDeformationDamageMult value=""0.800000"" />
   <fEngineDamageMult value=""1.500000"" />
   <fPetrolTankVolume value=""65.000000"" />
   <fOilVolume value=""5.000000"" />
   <fSeatOffsetDistX value=""0.000000"" />
   <fSeatOffsetDistY value=""0.000000"" />
   <fSeatOffsetDistZ value=""0.000000"" />
   <nMonetaryValue value=""35000"" />
   <strModelFlags>440010</strModelFlags>
   <strHandlingFlags>0</strHandlingFlags>
   <strDamageFlags>0</strDamageFlags>
   <AIHandling>SPORTS_CAR</AIHandling>
   <SubHandlingData>
    <Item type=""CCarHandlingData"">
     <fBackEndPopUpCarImpulseMult value=""0.100000"" />
     <fBackEndPopUpBuildingImpulseMult value=""0.030000"" />
     <fBackEndPopUpMaxDeltaSpeed value=""0.600000"" />
    </Item>
    <Item type=""NULL"" />
    <Item type=""NULL"" />
   </SubHandlingData>
  </Item>
 </HandlingData>
</CHandlingDataMgr>";
    }

    /// <summary>
    /// A single colour set with one livery flag set to false, keyed by the model name. Nothing here
    /// depends on the draft.
    /// </summary>
    private static string Variations(string model) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<CVehicleModelInfoVariation>
 <variationData>
  <Item>
   <modelName>{model}</modelName>
   <colors>
    <Item>
     <indices content=""char_array"">
      0
      0
      0
      156
     </indices>
     <liveries>
      <Item value=""false"" />
     </liveries>
    </Item>
   </colors>
   <kits />
   <windowsWithExposedEdges />
   <plateProbabilities>
    <Probabilities />
   </plateProbabilities>
   <lightSettings value=""1"" />
   <sirenSettings value=""0"" />
  </Item>
 </variationData>
</CVehicleModelInfoVariation>";

    /// <summary>
    /// Empty kit and light lists, which the manifest still loads as the carcols file.
    /// </summary>
    private static string Carcols() => @"<?xml version=""1.0"" encoding=""UTF-8""?>
<CVehicleModelInfoVarGlobal>
 <Kits />
 <Lights />
</CVehicleModelInfoVarGlobal>";

    /// <summary>
    /// Names each data/ path that Export writes, together with its data file kind. Renaming a meta
    /// file means changing it both here and in Export.
    /// </summary>
    private static string Manifest() => @"fx_version 'cerulean'
game 'gta5'

files {
    'data/vehicles.meta',
    'data/handling.meta',
    'data/carvariations.meta',
    'data/carcols.meta',
}

data_file 'HANDLING_FILE' 'data/handling.meta'
data_file 'VEHICLE_METADATA_FILE' 'data/vehicles.meta'
data_file 'CARCOLS_FILE' 'data/carcols.meta'
data_file 'VEHICLE_VARIATION_FILE' 'data/carvariations.meta'";

    /// <summary>
    /// Backslashes become forward slashes, as zip entry names use. The entry stream is disposed
    /// when the method ends, before the next entry is created, because an archive in Create mode
    /// allows only one open entry at a time.
    /// </summary>
    private static void Put(ZipArchive zip, string path, byte[] data)
    {
        using var entry = zip.CreateEntry(path.Replace('\\', '/'), CompressionLevel.Optimal).Open();
        entry.Write(data);
    }

    /// <summary>
    /// Keeps the name without its path and last extension, lower-cased, with only ASCII letters,
    /// digits and underscores. An empty result becomes car, a leading digit gets a v in front, and
    /// the result is cut to 20 characters. Example: 911 GT3-RS.z3d gives 911gt3rs, then v911gt3rs.
    /// </summary>
    public static string Slug(string name)
    {
        var slug = new string(Path.GetFileNameWithoutExtension(name).ToLowerInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == '_').ToArray());
        if (slug.Length == 0)
        {
            slug = "car";
        }

        if (char.IsDigit(slug[0]))
        {
            slug = "v" + slug;
        }

        return slug.Length > 20 ? slug[..20] : slug;
    }

    /// <summary>
    /// Non-finite values become 0. The invariant culture keeps a dot as the decimal mark, and the
    /// pattern drops trailing zeros, so 1.5 gives 1.5 and 2 gives 2.
    /// </summary>
    private static string F(float v) =>
        (float.IsFinite(v) ? v : 0f).ToString("0.#######", CultureInfo.InvariantCulture);

    // Node names that say body panel, and the ones that say the piece isn't one.
    private static readonly Regex BodyName = new("body|chassis|bumper|door|hood|bonnet|boot|trunk|fender|wing|quarter|roof|skirt|panel|shell|coupe|exterior",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matching is by substring, so headlamp counts as lamp and bodywork counts as body.
    /// </summary>
    private static readonly Regex NotBody = new("glass|window|light|lamp|tire|tyre|wheel|rim|seat|interior|engine|grille|grill|badge|emblem|plate|mirror|carbon|chrome",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The finishes a piece can be put on: the id, the label, and the shader it is packed with.
    /// </summary>
    private static readonly (string Id, string Name, string Shader)[] FinishList =
    {
        ("paint", "Body paint", "vehicle_paint1"),
        ("secondary", "Secondary", "vehicle_paint1"),
        ("black", "Black", "vehicle_mesh"),
        ("plastic", "Plastic", "vehicle_mesh"),
        ("chrome", "Chrome", "vehicle_mesh"),
        ("glass", "Glass", "vehicle_vehglass"),
        ("light", "Light", "vehicle_lightsemissive"),
        ("tire", "Tire", "vehicle_tire"),
        ("interior", "Interior", "vehicle_interior")
    };

    /// <summary>
    /// The dummies a car gets, with where each starts as a fraction of the car's box.
    /// </summary>
    private static readonly Spec[] Specs =
    {
        new("chassis", "هيكل السيارة", "مكانه دايم نص السيارة على الأرض. كل الدميات تتعلق فيه.", "body", false, 0.5f, 0.5f, 0f),
        new("door_dside_f", "دمي الباب الأمامي يسار", "مكانه على مفصل الباب من جهة الكابينة، مو وسط الباب. الباب يلف من هنا يوم ينفتح.", "door", false, 0.02f, 0.62f, 0.48f),
        new("door_pside_f", "دمي الباب الأمامي يمين", "مكانه على مفصل الباب من جهة الكابينة، مو وسط الباب. الباب يلف من هنا يوم ينفتح.", "door", false, 0.98f, 0.62f, 0.48f),
        new("door_dside_r", "دمي الباب الخلفي يسار", "مكانه على مفصل الباب من جهة الكابينة، مو وسط الباب. الباب يلف من هنا يوم ينفتح.", "door", false, 0.02f, 0.38f, 0.48f),
        new("door_pside_r", "دمي الباب الخلفي يمين", "مكانه على مفصل الباب من جهة الكابينة، مو وسط الباب. الباب يلف من هنا يوم ينفتح.", "door", false, 0.98f, 0.38f, 0.48f),
        new("window_lf", "دريشة أمامية يسار", "مكانه وسط قزاز الباب. الدريشة تنزل وتطلع من هالنقطة.", "door", false, 0.08f, 0.62f, 0.62f),
        new("window_rf", "دريشة أمامية يمين", "مكانه وسط قزاز الباب. الدريشة تنزل وتطلع من هالنقطة.", "door", false, 0.92f, 0.62f, 0.62f),
        new("window_lr", "دريشة خلفية يسار", "مكانه وسط قزاز الباب. الدريشة تنزل وتطلع من هالنقطة.", "door", false, 0.08f, 0.38f, 0.62f),
        new("window_rr", "دريشة خلفية يمين", "مكانه وسط قزاز الباب. الدريشة تنزل وتطلع من هالنقطة.", "door", false, 0.92f, 0.38f, 0.62f),
        new("engine", "دمي المكينة", "مكانه وسط حجرة المكينة، على البلوك. دخان المكينة وأثر الضرر يطلعون من هنا.", "engine", true, 0.5f, 0.72f, 0.38f),
        new("bonnet", "دمي الكبوت", "مكانه على مفصل الكبوت من جهة القزاز، فوق. الكبوت ينفتح لفوق من هنا.", "engine", false, 0.5f, 0.58f, 0.78f),
        new("boot", "دمي الشنطة", "مكانه على مفصل الشنطة من فوق، جهة القزاز الخلفي. الشنطة تنفتح لفوق من هنا.", "engine", false, 0.5f, 0.28f, 0.74f),
        new("exhaust", "الشكمان اليسار", "مكانه عند فتحة الشكمان ورا، على اليسار. الدخان والنار يطلعون من هنا.", "engine", false, 0.35f, 0.02f, 0.16f),
        new("exhaust_2", "الشكمان اليمين", "مكانه عند فتحة الشكمان ورا، على اليمين. الدخان والنار يطلعون من هنا.", "engine", false, 0.65f, 0.02f, 0.16f),
        new("wheel_lf", "كفر أمامي يسار", "مكانه وسط الكفر، على محور اللف. الكفر يتثبت هنا، وقرص الكوليجن يتمركز عليه.", "wheel", false, 0.12f, 0.78f, 0.16f),
        new("wheel_rf", "كفر أمامي يمين", "مكانه وسط الكفر، على محور اللف. الكفر يتثبت هنا، وقرص الكوليجن يتمركز عليه.", "wheel", false, 0.88f, 0.78f, 0.16f),
        new("wheel_lr", "كفر خلفي يسار", "مكانه وسط الكفر، على محور اللف. الكفر يتثبت هنا، وقرص الكوليجن يتمركز عليه.", "wheel", false, 0.12f, 0.22f, 0.16f),
        new("wheel_rr", "كفر خلفي يمين", "مكانه وسط الكفر، على محور اللف. الكفر يتثبت هنا، وقرص الكوليجن يتمركز عليه.", "wheel", false, 0.88f, 0.22f, 0.16f),
        new("headlight_l", "شمعة أمامية يسار", "مكانه وسط عدسة الشمعة. الضوء واللمعة يطلعون من هنا.", "light", false, 0.28f, 0.96f, 0.42f),
        new("headlight_r", "شمعة أمامية يمين", "مكانه وسط عدسة الشمعة. الضوء واللمعة يطلعون من هنا.", "light", false, 0.72f, 0.96f, 0.42f),
        new("taillight_l", "شمعة خلفية يسار", "مكانه وسط عدسة الشمعة الخلفية. ضوء الخلف يطلع من هنا.", "light", false, 0.28f, 0.04f, 0.48f),
        new("taillight_r", "شمعة خلفية يمين", "مكانه وسط عدسة الشمعة الخلفية. ضوء الخلف يطلع من هنا.", "light", false, 0.72f, 0.04f, 0.48f),
        new("indicator_lf", "إشارة أمامية يسار", "مكانه وسط عدسة الغماز، إذا كانت قطعة لحاله. الإشارة تشتغل من هنا.", "light", false, 0.18f, 0.96f, 0.36f),
        new("indicator_rf", "إشارة أمامية يمين", "مكانه وسط عدسة الغماز، إذا كانت قطعة لحاله. الإشارة تشتغل من هنا.", "light", false, 0.82f, 0.96f, 0.36f),
        new("indicator_lr", "إشارة خلفية يسار", "مكانه وسط عدسة الغماز، إذا كانت قطعة لحاله. الإشارة تشتغل من هنا.", "light", false, 0.18f, 0.04f, 0.42f),
        new("indicator_rr", "إشارة خلفية يمين", "مكانه وسط عدسة الغماز، إذا كانت قطعة لحاله. الإشارة تشتغل من هنا.", "light", false, 0.82f, 0.04f, 0.42f),
        new("seat_dside_f", "كرسي السائق", "مكانه على قاعدة الكرسي، مو على المسند. اللاعب يقعد على هالنقطة.", "cabin", true, 0.32f, 0.52f, 0.32f),
        new("seat_pside_f", "كرسي الراكب", "مكانه على قاعدة الكرسي، مو على المسند. الراكب يقعد على هالنقطة.", "cabin", true, 0.68f, 0.52f, 0.32f),
        new("steeringwheel", "الطارة", "مكانه وسط الطارة. الطارة تلف من هنا، ويد اللاعب تتمسك فيها.", "cabin", true, 0.32f, 0.62f, 0.48f),
        new("bumper_f", "الصدام الأمامي", "مكانه وسط الصدام الأمامي. ضرر الصدام يتسجل من هالعظمة.", "body", false, 0.5f, 0.97f, 0.22f),
        new("bumper_r", "الصدام الخلفي", "مكانه وسط الصدام الخلفي. ضرر الصدام يتسجل من هالعظمة.", "body", false, 0.5f, 0.03f, 0.22f),
        new("wing_lf", "الرفرف اليسار", "مكانه وسط الرفرف الأمامي اليسار. ضرر الرفرف يتسجل من هنا.", "body", false, 0.06f, 0.72f, 0.4f),
        new("wing_rf", "الرفرف اليمين", "مكانه وسط الرفرف الأمامي اليمين. ضرر الرفرف يتسجل من هنا.", "body", false, 0.94f, 0.72f, 0.4f),
        new("numberplate", "لوحة الخلف", "مكانه وسط لوحة الخلف. اللوحة تنرسم على هالنقطة.", "body", false, 0.5f, 0.02f, 0.28f),
        new("petrolcap", "غطاء البنزين", "مكانه على غطاء البنزين، غالباً جنب السيارة ورا. فتحة البنزين تنفتح من هنا.", "extra", true, 0.02f, 0.4f, 0.46f),
        new("aerial", "الإريال", "مكانه على قاعدة الإريال، غالباً السقف. الإريال يطلع من هنا.", "extra", true, 0.2f, 0.35f, 0.96f),
        new("misc_a", "قطعة إضافية", "ما له مكان ثابت. عظمة زيادة لقطعة ما لها دمي، مثل الجناح، وتحطها على القطعة.", "extra", true, 0.5f, 0.5f, 0.5f),
        new("misc_b", "قطعة إضافية ثانية", "ما له مكان ثابت. عظمة زيادة ثانية، وتحطها على قطعة غير الأولى.", "extra", true, 0.5f, 0.4f, 0.5f)
    };

    /// <summary>Other words a node name may use for a dummy.</summary>
    private static readonly (string Bone, string Token)[] Alias =
    {
        ("bonnet", "hood"),
        ("boot", "trunk"),
        ("boot", "tailgate"),
        ("wheel_lf", "wheel_fl"),
        ("wheel_rf", "wheel_fr"),
        ("wheel_lr", "wheel_rl"),
        ("wheel_rr", "wheel_rr"),
        ("door_dside_f", "door_fl"),
        ("door_pside_f", "door_fr"),
        ("door_dside_r", "door_rl"),
        ("door_pside_r", "door_rr"),
        ("steeringwheel", "steering"),
        ("petrolcap", "fuel"),
        ("numberplate", "plate")
    };

    /// <summary>
    /// Name is the bone name written to the skeleton, Title and Hint are text for the author, Group
    /// is passed on to the dummy, and Manual keeps a dummy unsure after Refine. X, Y and Z are
    /// fractions of the box measured from the low side of each axis. Specs must keep chassis first,
    /// because Refine, BoneOf and the bone parents all treat index 0 as the chassis.
    /// </summary>
    private sealed record Spec(string Name, string Title, string Hint, string Group, bool Manual, float X, float Y, float Z);

    /// <summary>
    /// One geometry's worth of a mesh: positions scaled and relative to the bone, normals, UVs,
    /// local triangle indices and the box of those positions.
    /// </summary>
    private sealed class Chunk
    {
        public required float[] Pos;
        public required float[] Nrm;
        public required float[] Uv;
        public required int[] Idx;
        public float MinX;
        public float MinY;
        public float MinZ;
        public float MaxX;
        public float MaxY;
        public float MaxZ;
    }
}
