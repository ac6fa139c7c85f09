/*
 * Reads the emissive lamp geometry of a vehicle model, groups its triangles into lamps and reports
 * each lamp's light ID and bone, and can also write new light IDs back into the vertex bytes.
 * Inspect and Apply both go through Emissives, which picks the slots with the emissive shader,
 * moves their vertex positions through the slot transform, and finds each vertex's bone and the
 * byte that holds its light ID. Inspect splits that geometry into triangles and joins them into
 * lamps in Group. It then checks each lamp with PieceIssues and checks the whole car against the
 * Roles table. Apply repaints ID bytes that fall inside picked boxes in every file it is given,
 * then saves each file again. Both do their model work while holding the shared Gate lock.
 */
using CodeWalker.GameFiles;
using SharpDX;
using Belvonia.Tools.Core.Lights;
using Belvonia.Tools.Core.Livery;
using static Belvonia.Tools.Core.Livery.LiveryEngine;

namespace Belvonia.Tools.Core.Lights;

/// <summary>
/// The light IDs of a vehicle's <c>vehicle_lightsemissive</c> geometry: which
/// lamp lights up as which light, on which bone, and repainting them.
/// </summary>
public static class LightsEngine
{
    /// <summary>
    /// Compared with plain string equality against what ShaderName returns, so only slots with
    /// exactly this shader name count as lamps.
    /// </summary>
    private const string Emissive = "vehicle_lightsemissive";

    /// <summary>The light roles: ID, bone, label and kind.</summary>
    public static readonly IReadOnlyList<LightRole> Roles =
    [
        new(0, "", "Not a light", "none"),
        new(1, "headlight_l", "Headlight left", "headlight"),
        new(2, "headlight_r", "Headlight right", "headlight"),
        new(3, "taillight_l", "Tail light left", "taillight"),
        new(4, "taillight_r", "Tail light right", "taillight"),
        new(5, "indicator_lf", "Indicator front left", "indicator"),
        new(6, "indicator_rf", "Indicator front right", "indicator"),
        new(7, "indicator_lr", "Indicator rear left", "indicator"),
        new(8, "indicator_rr", "Indicator rear right", "indicator"),
        new(9, "brakelight_l", "Brake light left", "brake"),
        new(10, "brakelight_r", "Brake light right", "brake"),
        new(11, "brakelight_m", "Brake light middle", "brake"),
        new(12, "reversinglight_l", "Reverse light left", "reverse"),
        new(13, "reversinglight_r", "Reverse light right", "reverse"),
        new(14, "extralight_1", "Extra light 1", "extra"),
        new(15, "extralight_2", "Extra light 2", "extra"),
        new(16, "extralight_3", "Extra light 3", "extra"),
        new(17, "extralight_4", "Extra light 4", "extra"),
    ];

    /// <summary>
    /// ToDictionary throws on a repeated key, so every role ID in Roles must stay unique or the
    /// class fails to initialise.
    /// </summary>
    private static readonly Dictionary<int, LightRole> ById = Roles.ToDictionary(r => r.Id);
    /// <summary>
    /// The "Not a light" role is left out because its bone is empty. Lookups ignore case, so a bone
    /// named "Headlight_L" still maps to ID 1; two roles with the same bone would throw here.
    /// </summary>
    private static readonly Dictionary<string, LightRole> ByBone
        = Roles.Where(r => r.Bone != "").ToDictionary(r => r.Bone, r => r, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For example, 5 gives "indicator front left (ID 5)", while an ID missing from the table, such
    /// as 20, gives just "ID 20".
    /// </summary>
    private static string RoleName(int id)
        => ById.TryGetValue(id, out var r) ? $"{r.Label.ToLowerInvariant()} (ID {id})" : $"ID {id}";

    /// <summary>Where the light-ID byte sits inside a vertex: the fourth byte of the first colour, or -1.</summary>
    private static int IdOffset(VertexData vd)
        => (Has(vd.Info, VertexSemantics.Colour0) && vd.Info.GetComponentType((int)VertexSemantics.Colour0)
            is VertexComponentType.UByte4 or VertexComponentType.Colour)
            ? vd.Info.GetComponentOffset((int)VertexSemantics.Colour0) + 3
            : -1;

    /// <summary>The emissive geometry: where each vertex is, which bone it follows, its light ID.</summary>
    private sealed class Lit
    {
        /// <summary>
        /// The slot the geometry came from; Inspect reads its index buffer from here.
        /// </summary>
        public required Slot Slot;
        public required VertexData Data;
        /// <summary>
        /// Positions after the slot transform, one per vertex, so boxes from Inspect and Apply
        /// share one space.
        /// </summary>
        public required Vector3[] Positions;
        /// <summary>
        /// One bone index per vertex, in the same order as Positions.
        /// </summary>
        public required int[] Bones;
        /// <summary>
        /// Byte offset of the ID inside one vertex, or -1 when the vertex has no usable colour;
        /// IdOf and Apply both add it to v times the stride.
        /// </summary>
        public required int IdAt;
    }

    /// <summary>The emissive lamp geometry of the slots that <paramref name="take"/> accepts.</summary>
    private static IEnumerable<Lit> Emissives(Analysis analysis, Func<Slot, bool> take)
    {
        // The caller's filter picks the slots: Inspect keeps only main slots of the shown band,
        // while Apply takes every slot.
        foreach (var slot in analysis.Slots)
        {
            // The shader is checked for null before ShaderName is called on it.
            if (!take(slot) || slot.Geometry.Shader == null || ShaderName(slot.Geometry.Shader) != Emissive)
                continue;
            var vd = VertexDataOf(slot.Geometry);
            // Geometry without vertex data is skipped and yields nothing.
            if (vd == null) continue;
            // When there is no transform, the positions are used as they are stored.
            var transform = Transform(slot);
            var positions = new Vector3[vd.VertexCount];
            for (int v = 0; v < positions.Length; v++)
            {
                var p = ReadVec3(vd, v, VertexSemantics.Position);
                positions[v] = transform is { } m ? Vector3.TransformCoordinate(p, m) : p;
            }
            // A slot tied to one bone puts every vertex on that bone; otherwise each vertex gets
            // its own bone from VertexBones.
            var boneOf = slot.Bone >= 0
                ? Enumerable.Repeat(slot.Bone, vd.VertexCount).ToArray()
                : VertexBones(slot, vd);
            // Results are produced lazily. Apply writes into Data while it still loops over this
            // sequence, so each Lit must be used before the next slot is read.
            yield return new Lit { Slot = slot, Data = vd, Positions = positions, Bones = boneOf, IdAt = IdOffset(vd) };
        }
    }

    /// <summary>The light ID of vertex <paramref name="v"/>, or 0 when it has none.</summary>
    private static int IdOf(Lit lit, int v)
        => lit.IdAt >= 0 ? lit.Data.VertexBytes[v * lit.Data.VertexStride + lit.IdAt] : 0;

    /// <summary>The lamps of a model: their IDs, bones and positions, and what's wrong with them.</summary>
    public static LightsInspection Inspect(byte[] data, string fileName)
    {
        // Loading and analysing run under the same lock as Apply, so the two never work on models
        // at the same time.
        lock (Gate)
        {
            var yft = Load(data, fileName);
            var analysis = Analyze(yft);
            // A model with no skeleton gets an empty bone list, so every bone name then reads "?".
            var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? [];
            // An index outside the list, or a bone with no name, reads "?" rather than throwing.
            string BoneName(int i) => i >= 0 && i < bones.Length ? bones[i]?.Name ?? "?" : "?";

            // Only slots marked Main and in analysis.DisplayBand are inspected, so each lamp is
            // counted from one band only.
            var lits = Emissives(analysis, s => s.Main && s.Band == analysis.DisplayBand).ToList();
            // One slot without an ID byte is enough to raise the "no vertex colour" issue below.
            bool unknown = lits.Any(l => l.IdAt < 0);

            // Break each light into its triangles, to group them afterwards.
            var tris = new List<(Vector3 A, Vector3 B, Vector3 C, int Id, int Bone)>();
            foreach (var lit in lits)
            {
                var idx = lit.Slot.Geometry.IndexBuffer.Indices;
                // k + 2 < Length drops a trailing incomplete triangle.
                for (int k = 0; k + 2 < idx.Length; k += 3)
                {
                    int a = idx[k], b = idx[k + 1], c = idx[k + 2];
                    // A triangle that points past the vertex array is skipped instead of throwing.
                    if (a >= lit.Positions.Length || b >= lit.Positions.Length || c >= lit.Positions.Length)
                        continue;
                    // A triangle takes its bone and its ID from its first vertex, a, only.
                    int bone = lit.Bones[a];
                    string name = BoneName(bone);
                    // Siren pieces are left out.
                    if (name.StartsWith("siren", StringComparison.OrdinalIgnoreCase))
                        continue;
                    tris.Add((lit.Positions[a], lit.Positions[b], lit.Positions[c], IdOf(lit, a), bone));
                }
            }

            var lamps = Group(tris);

            var pieces = new List<LightPiece>();
            var shown = new Dictionary<string, int>();
            // Sorting by ID, then bone index, then left edge gives the running numbers below a
            // fixed order for a given model.
            foreach (var g in lamps.OrderBy(g => g.Id).ThenBy(g => g.Bone).ThenBy(g => g.Min.X))
            {
                string bone = BoneName(g.Bone);
                // The group's id and bone, plus a running number for lamps
                // that share both.
                string key = $"{g.Id}:{bone}";
                // For two lamps with ID 3 on taillight_l, the first gets 0 and the second 1, so
                // their keys become "3:taillight_l:0" and "3:taillight_l:1".
                int i = shown.GetValueOrDefault(key);
                shown[key] = i + 1;
                // Nine floats per triangle: three corners with X, Y and Z each.
                var verts = new float[g.Tris.Count * 9];
                int v = 0;
                foreach (var (a, b, c) in g.Tris)
                    foreach (var p in new[] { a, b, c })
                    { verts[v++] = (float)Math.Round(p.X, 4); verts[v++] = (float)Math.Round(p.Y, 4); verts[v++] = (float)Math.Round(p.Z, 4); }
                // The midpoint of the lamp's box; PieceIssues uses it to decide which side of the
                // car the lamp is on.
                var center = (g.Min + g.Max) / 2;
                pieces.Add(new LightPiece($"{key}:{i}", g.Id, bone, g.Tris.Count * 3,
                    [g.Min.X, g.Min.Y, g.Min.Z], [g.Max.X, g.Max.Y, g.Max.Z], [center.X, center.Y, center.Z],
                    verts, PieceIssues(g.Id, bone, center)));
            }

            // The lamp bones that exist on this car.
            var lightBones = new List<LightBone>();
            // A bone counts as a lamp bone when its name is in the role table or starts with
            // "extralight", so "extralight_5" is listed too.
            for (int i = 0; i < bones.Length; i++)
            {
                string? name = bones[i]?.Name;
                if (name == null) continue;
                bool isLamp = ByBone.ContainsKey(name) || name.StartsWith("extralight", StringComparison.OrdinalIgnoreCase);
                if (!isLamp) continue;
                // The position comes from the translation part of the bone's absolute transform.
                var p = bones[i].AbsTransform.TranslationVector;
                lightBones.Add(new LightBone(name, [p.X, p.Y, p.Z]));
            }

            // What isn't right, in plain words.
            var issues = new List<LightIssue>();
            if (unknown)
                issues.Add(new("bad", "Some light geometry has no vertex colour, so it has no light ID and never lights up."));
            // IDs found on lamp geometry, with siren pieces already left out.
            var present = pieces.Select(p => p.Id).ToHashSet();
            var boneSet = lightBones.Select(b => b.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only IDs 1 to 13 are checked, so extra lights and ID 0 are never reported as
            // missing.
            foreach (var role in Roles.Where(r => r.Id is >= 1 and <= 13))
            {
                if (!present.Contains(role.Id))
                {
                    // No middle brake light is needed when a side one is there.
                    if (role.Id == 11 && (present.Contains(9) || present.Contains(10))) continue;
                    string what = role.Kind switch
                    {
                        "indicator" => "it won't blink",
                        "brake" => "it stays dark when braking",
                        "reverse" => "it stays dark in reverse",
                        _ => "it stays dark with the lights on",
                    };
                    // A missing headlight or tail light is always "bad". A missing lamp of another
                    // kind is "warn" when its bone exists and "info" when it doesn't.
                    if (role.Kind is "headlight" or "taillight")
                        issues.Add(new("bad", $"Nothing lights up as the {RoleName(role.Id)}: {what}."));
                    else if (boneSet.Contains(role.Bone))
                        issues.Add(new("warn", $"Nothing lights up as the {RoleName(role.Id)}: {what}. Its bone is there, so only the glow dot shows."));
                    else
                        issues.Add(new("info", $"No {role.Label.ToLowerInvariant()} on this car (no lamp with ID {role.Id}, no {role.Bone} bone)."));
                }
                // This fires when a lamp with the role's ID exists but the role's bone doesn't,
                // whether or not the lamp was found missing above.
                if (!boneSet.Contains(role.Bone) && present.Contains(role.Id)
                    && role.Kind is "headlight" or "taillight" or "brake" or "reverse" or "indicator")
                    issues.Add(new("warn", $"No {role.Bone} bone: the {role.Label.ToLowerInvariant()} glows, but casts no light and can't be shot out."));
            }

            return new LightsInspection(ModelName(fileName), pieces, lightBones, issues, Roles);
        }
    }

    /// <summary>What's notable about a lamp with <paramref name="id"/> on this bone.</summary>
    private static List<LightIssue> PieceIssues(int id, string bone, Vector3 center)
    {
        // Each lamp's issues are built from its ID, the bone it rides and its centre; none of them
        // stop the inspection.
        var issues = new List<LightIssue>();
        ByBone.TryGetValue(bone, out var onBone);
        ById.TryGetValue(id, out var asId);
        // A centre within 15 cm of X = 0 counts as the middle (0). Otherwise the sign of X is the
        // side: X = -0.6 gives -1, the same value SideOf gives a "_l" bone.
        int side = MathF.Abs(center.X) > 0.15f ? MathF.Sign(center.X) : 0;

        // The ID is not in the role table, so it is outside 0 to 17.
        if (asId == null)
            issues.Add(new("warn", $"ID {id} isn't one the game uses: it never lights up."));
        else if (id == 0)
        {
            // A lamp with ID 0 is flagged only when it rides a lamp bone; dark trim on other bones
            // says nothing.
            if (onBone != null)
                issues.Add(new("warn", $"On {bone} but has no light ID: it never lights up. It should be ID {onBone.Id}."));
        }
        else if (onBone != null && onBone.Id != id)
        {
            // Tail, brake and reverse lights may share one lamp.
            bool lampKind = (onBone.Kind, asId.Kind)
                is ("taillight", "brake" or "reverse")
                or ("brake" or "reverse", "taillight");
            // Take headlight ID 1 at X = -0.7 on headlight_r. Both roles are headlights, side is
            // -1, SideOf("headlight_l") is -1 and SideOf("headlight_r") is 1, so flip is true.
            bool flip = onBone.Kind == asId.Kind && side != 0
                && SideOf(asId.Bone) == side && SideOf(bone) == -side;
            issues.Add(lampKind
                ? new("info", $"Lights up as the {RoleName(id)}, on the {bone} bone: fine when they share one lamp.")
                : flip
                    ? new("info", $"Lights up as the {RoleName(id)}, right for this side, but rides the {bone} bone: it only goes dark when the other lamp is shot.")
                    : new("warn", $"Lights up as the {RoleName(id)} but sits on {bone}: it goes with the {onBone.Label.ToLowerInvariant()} when shot, and looks like the wrong light."));
        }
        else if (onBone == null && id != 0)
            issues.Add(new("info", $"On {bone}, not a lamp bone: it glows with the {RoleName(id)} (dash, trim or a lamp that stays lit when shot)."));

        // An ID meant for the other side of the car than where the lamp sits.
        if (onBone != null && asId != null && asId.Id > 0 && side != 0 && SideOf(asId.Bone) == -side)
        {
            // A negative side means the lamp sits at negative X, where a right ID is out of place.
            string asSide = side < 0 ? "right" : "left";
            string onSide = side < 0 ? "left" : "right";
            // Take ID 2 at X = -0.7 on its own headlight_r bone: the IDs match and it isn't an
            // indicator, so this is only "info". An indicator, or a bone that differs from the ID,
            // gives "bad".
            issues.Add(onBone.Id == id && asId.Kind != "indicator"
                ? new("info", $"A {asSide} ID on the {onSide} side, on its own {bone} bone: it lights up fine, the bones are named the other way round.")
                : new("bad", $"A {asSide} ID on the {onSide} side of the car: it lights up with the other side."));
        }
        return issues;
    }
    /// <summary>
    /// Suffix rules: "_l", "_lf" and "_lr" give -1, the matching right ones give 1, and anything
    /// else gives 0. So indicator_rf gives 1 and brakelight_m gives 0.
    /// </summary>
    private static int SideOf(string bone)
        => bone.EndsWith("_l") || bone.EndsWith("_lf") || bone.EndsWith("_lr") ? -1
         : bone.EndsWith("_r") || bone.EndsWith("_rf") || bone.EndsWith("_rr") ? 1 : 0;

    /// <summary>
    /// Triangles that share a vertex (same position within 2 mm, same ID and
    /// bone) are one lamp.
    /// </summary>
    private sealed class Lamp
    {
        public required int Id, Bone;
        /// <summary>
        /// Min and Max start at opposite extremes, so the first point added sets both.
        /// </summary>
        public Vector3 Min = new(float.MaxValue), Max = new(float.MinValue);
        public readonly List<(Vector3, Vector3, Vector3)> Tris = [];
    }
    private static List<Lamp> Group(List<(Vector3 A, Vector3 B, Vector3 C, int Id, int Bone)> tris)
    {
        // Union-find over triangle indices; each triangle starts as its own root.
        var parent = Enumerable.Range(0, tris.Count).ToArray();
        // Each step points a node at its grandparent, which keeps the chains short.
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }
        // Maps a 2 mm grid cell plus ID and bone to the first triangle seen with a corner in that
        // cell.
        var seen = new Dictionary<(int, int, int, int, int), int>();
        for (int i = 0; i < tris.Count; i++)
        {
            var (a, b, c, id, bone) = tris[i];
            foreach (var p in new[] { a, b, c })
            {
                // Vertices within 2 mm of each other, with the same ID and
                // bone, join their triangles.
                const float w = 0.002f;
                // Positions are snapped to 2 mm cells by rounding. For example, X = 0.0049 gives
                // 2.45, which rounds to 2, while 0.0051 gives 2.55, which rounds to 3.
                var key = ((int)MathF.Round(p.X / w), (int)MathF.Round(p.Y / w), (int)MathF.Round(p.Z / w), id, bone);
                // Later triangles join the first owner of the cell; that owner stays in the map.
                if (seen.TryGetValue(key, out int j)) Union(i, j);
                else seen[key] = i;
            }
        }
        var byRoot = new Dictionary<int, Lamp>();
        for (int i = 0; i < tris.Count; i++)
        {
            var (a, b, c, id, bone) = tris[i];
            // Triangles are only joined when their keys share ID and bone, so the first triangle
            // of a root speaks for the whole group.
            int r = Find(i);
            if (!byRoot.TryGetValue(r, out var lamp)) byRoot[r] = lamp = new() { Id = id, Bone = bone };
            lamp.Tris.Add((a, b, c));
            foreach (var p in new[] { a, b, c })
            {
                lamp.Min = Vector3.Min(lamp.Min, p);
                lamp.Max = Vector3.Max(lamp.Max, p);
            }
        }
        // Lamps with the same ID and bone whose boxes come within 3 cm of
        // each other are merged too.
        var lamps = byRoot.Values.ToList();
        // Passes repeat until none merges anything, because a merged box can grow enough to reach
        // a lamp that was already compared.
        for (bool more = true; more; )
        {
            more = false;
            for (int i = 0; i < lamps.Count; i++)
                for (int k = lamps.Count - 1; k > i; k--)
                {
                    var a = lamps[i];
                    var b = lamps[k];
                    if (a.Id != b.Id || a.Bone != b.Bone) continue;
                    const float near = 0.03f;
                    // Boxes merge unless they are more than 3 cm apart on some axis. For example,
                    // a.Max.X = 0.50 and b.Min.X = 0.52 gives 0.52 - 0.03 = 0.49, which is not
                    // greater than 0.50, so the X test lets them merge.
                    if (a.Min.X - near > b.Max.X || b.Min.X - near > a.Max.X ||
                        a.Min.Y - near > b.Max.Y || b.Min.Y - near > a.Max.Y ||
                        a.Min.Z - near > b.Max.Z || b.Min.Z - near > a.Max.Z) continue;
                    a.Tris.AddRange(b.Tris);
                    a.Min = Vector3.Min(a.Min, b.Min);
                    a.Max = Vector3.Max(a.Max, b.Max);
                    lamps.RemoveAt(k);
                    more = true;
                }
        }
        return lamps;
    }

    /// <summary>The reach of a picked region past its own box, in metres.</summary>
    private const float Reach = 0.015f;

    /// <summary>Repaint the light IDs of the picked lamps.</summary>
    /// <remarks>
    /// Each edit repaints the vertices that carry its old ID inside its box,
    /// widened by <see cref="Reach"/>; when boxes overlap, the smallest one
    /// wins. The emissive geometry lives in the _hi.yft as well, so every
    /// opened file is patched; without its _hi the lamps wouldn't change up
    /// close.
    /// </remarks>
    public static LightsResult Apply(IReadOnlyList<(string Name, byte[] Data)> yfts, IReadOnlyList<LightEdit> edits)
    {
        // Edits are skipped when nothing changes, when a box lacks three numbers, or when To
        // doesn't fit in a byte. Each box is widened by Reach, 1.5 cm, on every side.
        var regions = edits
            .Where(e => e.From != e.To && e.Min is { Length: 3 } && e.Max is { Length: 3 } && e.To is >= 0 and <= 255)
            .Select(e => (From: e.From, To: (byte)e.To,
                Min: new Vector3(e.Min[0] - Reach, e.Min[1] - Reach, e.Min[2] - Reach),
                Max: new Vector3(e.Max[0] + Reach, e.Max[1] + Reach, e.Max[2] + Reach)))
            // So a pick inside a bigger lamp's box doesn't repaint that one.
            .OrderBy(e => (e.Max.X - e.Min.X) * (e.Max.Y - e.Min.Y) * (e.Max.Z - e.Min.Z))
            .ToList();
        // Throws before any file is loaded when no edit is usable.
        if (regions.Count == 0) throw new InvalidOperationException("Nothing changed yet.");

        lock (Gate)
        {
            var outFiles = new List<LiveryFile>();
            var issues = new List<string>();
            int total = 0;
            foreach (var (name, data) in yfts)
            {
                var yft = Load(data, name);
                int hit = 0;
                // Every emissive slot is taken here, not only the band Inspect shows, so all
                // copies of a lamp get repainted.
                foreach (var lit in Emissives(Analyze(yft), _ => true))
                {
                    // Geometry with no ID byte can't be repainted.
                    if (lit.IdAt < 0) continue;
                    for (int v = 0; v < lit.Positions.Length; v++)
                    {
                        int o = v * lit.Data.VertexStride + lit.IdAt;
                        byte id = lit.Data.VertexBytes[o];
                        var p = lit.Positions[v];
                        foreach (var r in regions)
                        {
                            // A vertex is only repainted when its current ID equals the edit's old
                            // ID.
                            if (r.From != id) continue;
                            // Bounds are inclusive, so a vertex lying exactly on the widened box
                            // edge counts.
                            if (p.X < r.Min.X || p.Y < r.Min.Y || p.Z < r.Min.Z ||
                                p.X > r.Max.X || p.Y > r.Max.Y || p.Z > r.Max.Z) continue;
                            lit.Data.VertexBytes[o] = r.To;
                            hit++;
                            // Stops at the first, smallest matching region, so each vertex is
                            // changed at most once.
                            break;
                        }
                    }
                }
                // The file is still returned, just with a note that nothing in it changed.
                if (hit == 0) issues.Add($"{name}: none of the picked lamps were found, saved unchanged.");
                total += hit;
                // Only the file name is kept from the path; the content is whatever yft.Save()
                // writes after the byte edits.
                outFiles.Add(new(System.IO.Path.GetFileName(name), yft.Save()));
            }
            // The name check ignores case, so "Car_HI.yft" counts as the _hi file.
            if (!yfts.Any(y => y.Name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase)))
                issues.Add("No _hi.yft was opened with the car. Add it so the lights work up close too.");
            return new(outFiles, total, issues);
        }
    }
}
