/*
 * Loads a vehicle fragment and turns the geometries it shows into one packed binary buffer for a
 * viewer, along with material, texture, bone and bounds summaries. It then applies the user's
 * triangle cuts to the same fragment, and to its high-detail file when one is given, and saves
 * both. Display builds the ordered list of shown geometries, including copied wheels, and both
 * Open and Apply rebuild it the same way, so the geometry numbers in cuts and bridges mean the
 * same thing in both. Masks turns selections into per-geometry triangle flags. Cut rewrites index
 * buffers, using the exact flags for the main model and spatial matching for every other geometry.
 * AppendBridges then adds the client's bridge triangles on top of what Cut left.
 */
using CodeWalker.GameFiles;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Siren;

namespace Belvonia.Tools.Core.Strip;

/// <summary>The Strip tool: open a vehicle fragment and cut parts off it.</summary>
public static partial class StripEngine
{
    /// <summary>The least two face normals must agree for a triangle to count as on the same surface.</summary>
    private const float Facing = 0.30f;

    /// <summary>The longest loop a hole may be when it is closed.</summary>
    private const int LongestLoop = 4096;

    /// <summary>
    /// Group 1 is the side (l or r) and group 2 the axle (f, m or r), with optional trailing
    /// digits; for example "wheel_rm1" gives "r" and "m".
    /// </summary>
    private static readonly Regex Wheel = new("^wheel_([lr])([fmr])\\d*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A geometry as shown, with the index of the geometry it was copied from.</summary>
    internal sealed record Shown(LiveryEngine.Slot Slot, LiveryEngine.GeomData Geom, SharpDX.Vector3[] Normals, int Source);

    /// <summary>Reads a fragment entry and reports what it holds.</summary>
    public static StripScene Open(byte[] data, string fileName,
        IEnumerable<(string Name, byte[] Data)>? ytds = null,
        SharedTextures? shared = null)
    {
        // The value returned here replaces the argument, and it is what Collect later receives.
        shared = SirenEngine.EnsureShared(shared);
        // Open and Apply each hold LiveryEngine.Gate for their whole run, so loading and reading a
        // fragment never overlap the other's work.
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, fileName);
            LiveryEngine.Analysis analysis = LiveryEngine.Analyze(yft);
            // The order of this list fixes the geometry numbers that parts, cuts, bridges and the
            // StripModel all use; an empty list throws.
            var display = Display(analysis, yft);
            if (display.Count == 0) throw new InvalidDataException("الملف ما فيه مجسم نقدر نقرأه.");

            // Mins come first (x, y, z), then maxes. They are seeded with the opposite extremes so
            // the first vertex sets both; if no geometry has a vertex, they stay at those
            // extremes.
            var bounds = new[]
            {
                float.MaxValue, float.MaxValue, float.MaxValue,
                float.MinValue, float.MinValue, float.MinValue,
            };
            var parts = new List<StripGeometry>();
            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer))
            {
                // Each geometry is written as one contiguous block: positions (3 floats), normals
                // (3 floats each, as many as ReadNormals returned), UVs (2 floats per vertex),
                // indices widened to 32-bit, then 16-bit bone numbers. The per-part vertex and
                // index counts are what let a reader split the buffer again.
                foreach ((LiveryEngine.Slot slot, LiveryEngine.GeomData geom, SharpDX.Vector3[] normals, int source) in display)
                {
                    // The source index lets the client tell a copied wheel (source ≥ 0) from a
                    // geometry of its own (-1).
                    parts.Add(new(slot.Material, geom.Positions.Length, geom.Indices.Length, source));
                    foreach (SharpDX.Vector3 v in geom.Positions)
                    {
                        writer.Write(v.X); writer.Write(v.Y); writer.Write(v.Z);
                        bounds[0] = Math.Min(bounds[0], v.X);
                        bounds[1] = Math.Min(bounds[1], v.Y);
                        bounds[2] = Math.Min(bounds[2], v.Z);
                        bounds[3] = Math.Max(bounds[3], v.X);
                        bounds[4] = Math.Max(bounds[4], v.Y);
                        bounds[5] = Math.Max(bounds[5], v.Z);
                    }
                    foreach (SharpDX.Vector3 n in normals)
                    {
                        writer.Write(n.X); writer.Write(n.Y); writer.Write(n.Z);
                    }
                    foreach ((float u, float v) in SirenEngine.Uvs(slot.Geometry, geom.Positions.Length))
                    { writer.Write(u); writer.Write(v); }
                    foreach (ushort i in geom.Indices) writer.Write((uint)i);
                    // Negative bone numbers are clamped to 0 because the value is written as an
                    // unsigned 16-bit number.
                    foreach (int bone in geom.Bones) writer.Write((ushort)Math.Max(0, bone));
                    // An odd bone count gets one extra zero so the block ends on a 4-byte
                    // boundary; for example, 3 bones take 6 bytes plus 2 bytes of padding.
                    if (geom.Bones.Length % 2 == 1) writer.Write((ushort)0);
                }
                writer.Flush();

                // Each material takes only its first shader for sampler and vector data, and is
                // flagged as a badge when its shader name mentions badge or decal.
                var materials = analysis.Materials.Select(m =>
                {
                    ShaderFX shader = m.Shaders.FirstOrDefault()!;
                    return new StripMaterial(m.Id, m.Shader, LiveryEngine.Label(m),
                        IsBadge(m.Shader), SirenEngine.Samplers(shader), SirenEngine.VectorsOf(shader));
                }).ToList();

                (Dictionary<string, Texture> lookup, Dictionary<string, string> sources) =
                    SirenEngine.Collect(yft, fileName, ytds ?? Array.Empty<(string, byte[])>(), shared);
                // These are the texture names every material samples, with duplicates that differ
                // only in case merged; Found and Missing split this one list between them.
                var referenced = materials.SelectMany(m => m.Textures.Values)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // The sources dictionary is read with the same key as lookup, so each found
                // texture reports where it came from.
                var found = referenced
                    .Where(lookup.ContainsKey)
                    .Select(n => new StripTexture(lookup[n].Name, lookup[n].Width, lookup[n].Height, sources[n]))
                    .ToList();
                var missing = referenced.Where(n => !lookup.ContainsKey(n))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

                // Unnamed bones become "bone_<i>" and null bones get parent -1. A fragment with no
                // bones gets a single "chassis" root instead, so the skeleton is never empty.
                Bone[]? bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items;
                var skeleton = (bones is { Length: > 0 }
                    ? bones.Select(static (b, i) => new StripBone(
                        string.IsNullOrWhiteSpace(b?.Name) ? $"bone_{i}" : b!.Name!, b?.ParentIndex ?? -1)).ToList()
                    : new List<StripBone> { new("chassis", -1) })
                    .ToList<StripBone>();

                // The positions and indices are kept per shown geometry in display order, which is
                // the numbering Patches and the cuts rely on.
                var model = new StripModel(
                    display.Select(d => d.Geom.Positions).ToArray(),
                    display.Select(d => d.Geom.Indices).ToArray());

                return new StripScene(LiveryEngine.ModelName(fileName), materials, parts, skeleton,
                    bounds, buffer.ToArray(), model)
                {
                    Found = found,
                    Missing = missing,
                    Lookup = lookup,
                };
            }
        }
    }

    /// <summary>Per kept triangle, the triangles it is edge-attached to across its hole.</summary>
    public static int[][] Patches(StripModel model, IReadOnlyList<StripCut> cuts)
    {
        // Masks has a null entry for every geometry without a valid selection.
        bool[][]? masks = Masks(model.Indices, cuts);
        var result = new int[model.Indices.Length][];
        // A single Neighbors covers every shown geometry together, so a kept edge that lies along
        // a cut in another geometry counts as a rim too.
        var neighbors = new Neighbors(
            Enumerable.Range(0, result.Length)
                .Select(g => (model.Positions[g], model.Indices[g], masks[g])));
        for (int g = 0; g < result.Length; g++)
        {
            // A geometry with nothing cut gets an all-false mask, so any loop found for it can
            // only be built from Foreign rims.
            bool[] removed = masks[g] ?? new bool[model.Indices[g].Length / 3];
            // Each entry is a flat triangle list (three indices per triangle) into that geometry's
            // own vertices; it is empty when no closed rim was found.
            result[g] = Patch(model.Positions[g], model.Indices[g], removed, neighbors)
                .Select(static i => (int)i).ToArray();
        }
        return result;
    }

    /// <summary>Removes the cut parts, and writes ONE model back out.</summary>
    public static StripResult Apply(StripInput input)
    {
        // The same gate as Open, held across loading, cutting and saving both files.
        lock (LiveryEngine.Gate)
        {
            var notes = new List<string>();
            var saved = new List<LiveryFile>();

            // The fragment is reloaded from the input bytes and Display is rebuilt, so the
            // geometry and triangle numbers in input.Cuts line up with the ones Open reported for
            // the same file.
            var yft = LiveryEngine.Load(input.Yft, input.YftName);
            LiveryEngine.Analysis analysis = LiveryEngine.Analyze(yft);
            var display = Display(analysis, yft);
            ushort[][] indices = display.Select(d => d.Geom.Indices).ToArray();

            // An out-of-range or empty selection leaves every entry null, and that case throws
            // before anything is changed.
            bool[][]? masks = Masks(indices, input.Cuts);
            if (masks.All(m => m == null)) throw new InvalidOperationException("حدد شي تحذفه أول.");

            // A copied wheel shares the buffer of the geometry it was copied
            // from, so its cut is carried back to that geometry.
            for (int k = 0; k < display.Count; k++)
            {
                // Copies are appended after every geometry of its own, so source always points at
                // an earlier entry with no source itself. The two masks have the same length
                // because the copy reuses the source's index array. For example, if copy 7 has
                // source 2 and mask [F,T,F], then masks[2][1] becomes true.
                int source = display[k].Source;
                if (source < 0 || masks[k] is not { } mask) continue;
                bool[] into = masks[source] ??= new bool[mask.Length];
                for (int t = 0; t < mask.Length; t++) into[t] |= mask[t];
            }
            // The index is built from all shown geometries, copies included, with the merged
            // masks. Cut uses it to decide what to remove in any geometry that has no exact mask.
            var index = new SurfaceIndex(display.Select(d => d.Geom).ToList(), masks);
            // The dictionary is keyed by slot reference and holds only geometries with no source.
            // A copy shares its source's slot, so letting a copy in would make it overwrite the
            // source's entry.
            var exact = new Dictionary<LiveryEngine.Slot, (LiveryEngine.GeomData Geom, bool[]? Removed)>(
                ReferenceEqualityComparer.Instance);
            for (int k = 0; k < display.Count; k++)
                if (display[k].Source < 0) exact[display[k].Slot] = (display[k].Geom, masks[k]);
            (int cut, int filled) = Cut(analysis, exact, index, input.Fill);
            // This must come after Cut: AppendBridges starts from the index buffer Cut already
            // rewrote, so the bridges are added to the trimmed model.
            filled += AppendBridges(display, exact, input.Bridges);
            // Saving happens only after every edit to this fragment, so the saved bytes hold both
            // the cuts and the bridges.
            saved.Add(new(Path.GetFileName(input.YftName), yft.Save()));

            if (input.HiYft is { } hiData)
            {
                string hiName = input.HiYftName ?? LiveryEngine.ModelName(input.YftName) + "_hi.yft";
                var hi = LiveryEngine.Load(hiData, hiName);
                (int hiCut, int hiFilled) = Cut(LiveryEngine.Analyze(hi), null, index, input.Fill);
                if (hiCut == 0) notes.Add($"{hiName}: nothing matched the removed parts, saved unchanged.");
                cut += hiCut; filled += hiFilled;
                saved.Add(new(Path.GetFileName(hiName), hi.Save()));
            }
            else if (!input.YftName.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase))
            {
                notes.Add($"No {LiveryEngine.ModelName(input.YftName)}_hi.yft added. " +
                          "Add it so the parts are gone up close too.");
            }

            // This counts bridge entries, not the triangles they added.
            if (input.Bridges is { Count: > 0 })
                notes.Add($"{input.Bridges.Count} gap{(input.Bridges.Count == 1 ? "" : "s")} bridged.");
            return new(saved, cut, filled, notes);
        }
    }

    /// <summary>The geometries the viewport and the model account for: the main
    /// parts, and a copy of a rim at every wheel bone that has none of its own.</summary>
    /// <returns>Each, with its source index (-1 for a part of its own).</returns>
    internal static List<Shown> Display(LiveryEngine.Analysis analysis, YftFile yft)
    {
        var list = new List<Shown>();
        foreach (LiveryEngine.Slot slot in analysis.Slots)
        {
            // Damaged slots, slots outside the display band, and non-main slots with no bone are
            // all left out of the list.
            if (slot.Damaged || slot.Band != analysis.DisplayBand || !slot.Main && slot.Bone < 0) continue;
            LiveryEngine.GeomData? geom = LiveryEngine.Read(slot);
            if (geom is not null) list.Add(new(slot, geom, LiveryEngine.ReadNormals(slot), -1));
        }
        Skeleton? skeleton = yft.Fragment.Drawable.Skeleton;
        // Without a bone map there is no way to place wheel copies, so only the geometries of
        // their own are shown.
        if (skeleton?.BonesMap is null) return list;
        // This maps a bone index to the positions in the list of the shown geometries bound to
        // that bone; a bone found here already has its own wheel.
        Dictionary<int, List<int>> at = list
            .Select(static (s, i) => (Bone: s.Slot.Bone, Index: i))
            .Where(static p => p.Bone >= 0).GroupBy(static p => p.Bone)
            .ToDictionary(static g => g.Key, static g => g.Select(static p => p.Index).ToList());
        // These two bones are the only wheels a rim is copied from.
        Bone? lf = FindBone(skeleton, "wheel_lf");
        Bone? lr = FindBone(skeleton, "wheel_lr");
        // Each LOD1 physics child names a bone by tag; only bones with no geometry of their own
        // and a name matching the wheel pattern get a copy.
        foreach (FragPhysTypeChild child in yft.Fragment.PhysicsLODGroup?.PhysicsLOD1?.Children?.data_items ?? Array.Empty<FragPhysTypeChild>())
        {
            if (child is null || !skeleton.BonesMap.TryGetValue(child.BoneTag, out Bone? bone)
                || at.ContainsKey((int)bone.Index)) continue;
            var match = Wheel.Match(bone.Name ?? "");
            if (!match.Success) continue;
            // Front wheels always copy from wheel_lf. Middle and rear wheels copy from wheel_lr
            // when it has geometry, and otherwise from wheel_lf; for example, "wheel_rm" takes
            // wheel_lr if wheel_lr has a rim.
            Bone? rim = !match.Groups[2].Value.Equals("f", StringComparison.OrdinalIgnoreCase)
                && lr is not null && at.ContainsKey((int)lr.Index) ? lr : lf;
            // Nothing is copied when the chosen rim bone is missing or has no geometry.
            if (rim is null || !at.TryGetValue((int)rim.Index, out List<int>? sources)) continue;
            // Any right-hand wheel is mirrored, because the rim it copies sits on the left.
            bool mirrored = match.Groups[1].Value.Equals("r", StringComparison.OrdinalIgnoreCase);
            foreach (int source in sources)
            {
                Shown from = list[source];
                SharpDX.Matrix packed = from.Slot.Placement ?? SharpDX.Matrix.Identity;
                // With SharpDX's row vectors, a point first leaves the source's own placement
                // (identity if it has none), is turned half a turn about Z for a right-hand wheel,
                // and is then moved by the target bone's absolute transform.
                SharpDX.Matrix move = SharpDX.Matrix.Invert(packed)
                    * (mirrored ? SharpDX.Matrix.RotationZ(MathF.PI) : SharpDX.Matrix.Identity)
                    * bone.AbsTransform;
                SharpDX.Vector3[] positions = from.Geom.Positions
                    .Select(p => SharpDX.Vector3.TransformCoordinate(p, move)).ToArray();
                // TransformNormal ignores the translation part of the matrix; each normal is
                // scaled back to unit length afterwards.
                SharpDX.Vector3[] normals = from.Normals
                    .Select(n => SharpDX.Vector3.Normalize(SharpDX.Vector3.TransformNormal(n, move))).ToArray();
                int triangles = from.Geom.Indices.Length / 3;
                // The copy shares the UVs and the index array with its source, so its triangle
                // numbering matches the source's. Panels and Bones are filled with one entry per
                // triangle, naming the target bone.
                var geom = new LiveryEngine.GeomData
                {
                    Positions = positions,
                    Normals = normals,
                    Uv0 = from.Geom.Uv0,
                    Uv1 = from.Geom.Uv1,
                    Indices = from.Geom.Indices,
                    Panels = Enumerable.Repeat(bone.Name ?? "wheel", triangles).ToArray(),
                    Bones = Enumerable.Repeat((int)bone.Index, triangles).ToArray(),
                };
                // The copy keeps its source's slot, so writing to it would change the source's
                // buffers. This is why Apply folds a copy's cuts back into its source and why Cut
                // and AppendBridges skip copies.
                list.Add(new(from.Slot, geom, normals, source));
            }
        }
        return list;
    }

    /// <summary>The skeleton's bone of this name, if any.</summary>
    private static Bone? FindBone(Skeleton skeleton, string name) =>
        skeleton.Bones?.Items?.FirstOrDefault(b => string.Equals(b?.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a shader draws a badge or a decal.</summary>
    private static bool IsBadge(string shader) =>
        shader.Contains("badge", StringComparison.OrdinalIgnoreCase)
        || shader.Contains("decal", StringComparison.OrdinalIgnoreCase);

    /// <summary>A per-geometry triangle mask from the app's selections.</summary>
    internal static bool[][] Masks(ushort[][] indices, IReadOnlyList<StripCut> cuts)
    {
        // Geometries with no valid triangle stay null. Out-of-range geometries and triangles are
        // skipped, and repeated triangles are harmless. For example, Geometry 1 with triangles
        // {0,5,99} and 10 triangles gives true at 0 and 5, and 99 is dropped.
        var mask = new bool[indices.Length][];
        foreach (StripCut cut in cuts)
        {
            if (cut.Geometry < 0 || cut.Geometry >= indices.Length) continue;
            int triangles = indices[cut.Geometry].Length / 3;
            foreach (int t in cut.Triangles)
                if (t >= 0 && t < triangles) (mask[cut.Geometry] ??= new bool[triangles])[t] = true;
        }
        return mask;
    }

    /// <summary>Takes the chosen triangles out of every model; fills where asked.</summary>
    private static (int Cut, int Filled) Cut(LiveryEngine.Analysis analysis,
        Dictionary<LiveryEngine.Slot, (LiveryEngine.GeomData Geom, bool[]? Removed)>? exact,
        SurfaceIndex? index, bool fill)
    {
        int cut = 0, filled = 0;
        var picks = new List<(LiveryEngine.Slot Slot, LiveryEngine.GeomData Geom, bool[]? Removed)>();
        foreach (LiveryEngine.Slot slot in analysis.Slots)
        {
            LiveryEngine.GeomData? geom;
            bool[]? removed;
            // Slots found in exact use their stored mask. Any other slot (damaged, another band,
            // or every slot when exact is null) is read fresh and classified, so index must be
            // non-null whenever some slot is not in exact.
            if (exact is not null && exact.TryGetValue(slot, out (LiveryEngine.GeomData, bool[]?) pick))
                (geom, removed) = pick;
            else
            {
                geom = LiveryEngine.Read(slot);
                removed = geom is null ? null : index!.Classify(geom);
            }
            if (geom is not null) picks.Add((slot, geom, removed));
        }
        // Neighbours are gathered per band, for every band that has a cut.
        Dictionary<int, Neighbors> neighbors = picks
            .Where(p => p.Removed is not null).Select(p => p.Slot.Band).Distinct()
            .ToDictionary(band => band, band => new Neighbors(picks
                .Where(p => p.Slot.Band == band)
                .Select(p => (p.Geom.Positions, p.Geom.Indices, p.Removed))));

        foreach ((LiveryEngine.Slot slot, LiveryEngine.GeomData geom, bool[]? chosen) in picks)
        {
            bool[]? removed = chosen;
            Neighbors? sight = neighbors.GetValueOrDefault(slot.Band);
            // A slot with nothing cut is still visited when filling is on and its band had a cut
            // elsewhere, because a Foreign rim may close a hole in it.
            if (removed is null && !(fill && sight is not null)) continue;
            int triangles = geom.Indices.Length / 3;
            // An all-false mask keeps every triangle, leaving only the patch to add.
            removed ??= new bool[triangles];
            var kept = new List<ushort>(geom.Indices.Length);
            int cutHere = 0;
            for (int t = 0; t < triangles; t++)
            {
                // A removed triangle is simply dropped from the index list; the vertex data stays
                // untouched, so indices in the patch and in bridges still point to the same
                // vertices.
                if (removed[t]) { cutHere++; continue; }
                kept.Add(geom.Indices[t * 3]);
                kept.Add(geom.Indices[t * 3 + 1]);
                kept.Add(geom.Indices[t * 3 + 2]);
            }
            List<ushort> patch = fill
                ? Patch(geom.Positions, geom.Indices, removed, sight)
                : new List<ushort>();
            // A slot with nothing removed and nothing patched keeps its buffer exactly as it was.
            if (cutHere == 0 && patch.Count == 0) continue;
            kept.AddRange(patch);
            filled += patch.Count / 3;
            if (kept.Count == 0) kept.AddRange(new ushort[3]); // a model cannot hold zero triangles
            // The index buffer and both counts on the geometry are updated together, so they stay
            // consistent with the new list.
            IndexBuffer ib = slot.Geometry.IndexBuffer;
            ib.Indices = kept.ToArray();
            ib.IndicesCount = (uint)kept.Count;
            slot.Geometry.IndicesCount = (uint)kept.Count;
            slot.Geometry.TrianglesCount = (uint)(kept.Count / 3);
            // Only removed triangles are counted as cut; the patch triangles are reported
            // separately as filled.
            cut += cutHere;
        }
        return (cut, filled);
    }

    /// <summary>Appends each part's bridge patches as extra triangles, and returns
    /// how many were added. A patch is an ordinary triangle list, so adding it makes
    /// a hole genuinely closed.</summary>
    private static int AppendBridges(List<Shown> display,
        Dictionary<LiveryEngine.Slot, (LiveryEngine.GeomData Geom, bool[]? Removed)> exact,
        IReadOnlyList<StripBridge>? bridges)
    {
        if (bridges is not { Count: > 0 }) return 0;
        int added = 0;
        // Bridges are grouped by display number, so each geometry's buffer is read and written
        // only once.
        foreach (IGrouping<int, StripBridge> group in bridges.GroupBy(b => b.Geometry))
        {
            if (group.Key < 0 || group.Key >= display.Count) continue;
            Shown shown = display[group.Key];
            // Copies and slots missing from exact are skipped, because their bridge indices have
            // no buffer of their own to go into.
            if (shown.Source >= 0 || !exact.TryGetValue(shown.Slot, out var pick)) continue;
            IndexBuffer ib = shown.Slot.Geometry.IndexBuffer;
            // This starts from the buffer as Cut left it, so bridge triangles are added after the
            // trimmed list.
            var triangles = (ib.Indices ?? Array.Empty<ushort>()).ToList();
            int vertices = pick.Geom.Positions.Length;
            foreach (StripBridge bridge in group)
            {
                // A trailing group of fewer than three indices is ignored.
                for (int t = 0; t + 2 < bridge.Indices.Length; t += 3)
                {
                    int a = bridge.Indices[t], b = bridge.Indices[t + 1], c = bridge.Indices[t + 2];
                    // Casting to uint also rejects negative indices; for example, -1 becomes
                    // 4294967295, which is never below the vertex count.
                    if ((uint)a >= vertices || (uint)b >= vertices || (uint)c >= vertices) continue;
                    triangles.Add((ushort)a);
                    triangles.Add((ushort)b);
                    triangles.Add((ushort)c);
                    added++;
                }
            }
            // A geometry ending with an empty list keeps its buffer unchanged.
            if (triangles.Count == 0) continue;
            ib.Indices = triangles.ToArray();
            ib.IndicesCount = (uint)triangles.Count;
            shown.Slot.Geometry.IndicesCount = (uint)triangles.Count;
            shown.Slot.Geometry.TrianglesCount = (uint)(triangles.Count / 3);
        }
        return added;
    }
}
