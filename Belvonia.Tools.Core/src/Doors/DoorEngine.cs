/*
 * Reads a vehicle model's skeleton and joint rotation limits, finds each door, hood and trunk
 * bone, and works out which axis it hinges on and how far it opens. Inspect loads the model
 * through LiveryEngine and matches limits to bones by index or by tag. It groups skinned vertex
 * positions by bone and builds one DoorPanel per panel bone, with its issues. Apply checks the
 * requested angles first, then rewrites or adds limits and bone flags in every file and saves it.
 * It then runs Inspect on the saved bytes to confirm each angle. Both hold LiveryEngine.Gate while
 * they load and save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;
using SharpDX;
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Core.Doors;

/// <summary>
/// Opening doors, the hood and the trunk is not texture work, it is skeleton work.
/// A panel opens only when its bone has a hinge limit, the engine swings whatever
/// the bone holds along that hinge, and anything parented to the panel (the glass)
/// travels with it.
///
/// Nothing here transforms the geometry, so closing the panel puts it back exactly.
/// </summary>
public static class DoorEngine
{
    /// <summary>
    /// Multiply by this to turn degrees into radians, and divide by it to go back; 90 * Deg is
    /// about 1.5708.
    /// </summary>
    const float Deg = MathF.PI / 180f;

    /// <summary>
    /// Accepts bonnet, boot, door_hatch, and door_&lt;dside|pside|hatch&gt;_&lt;f|r|m|l&gt; in any
    /// case. Names holding handle, dummy or light are rejected, so door_dside_f_handle is not a
    /// panel even though it starts with door_.
    /// </summary>
    static bool IsPanel(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.ToLowerInvariant();
        if (n is "bonnet" or "boot") return true;
        if (!n.StartsWith("door_", StringComparison.Ordinal)) return false;
        if (n.Contains("handle", StringComparison.Ordinal) || n.Contains("dummy", StringComparison.Ordinal) ||
            n.Contains("light", StringComparison.Ordinal))
        {
            return false;
        }
        // Two parts allow only door_hatch. Three parts need a known side and a known position, so
        // door_dside_x and door_a_b_c are both rejected.
        var parts = n.Split('_');
        return parts.Length == 2 ? parts[1] == "hatch"
            : parts.Length == 3 && parts[1] is "dside" or "pside" or "hatch" && parts[2] is "f" or "r" or "m" or "l";
    }

    /// <summary>
    /// Expects a lowercased name. Unlisted panels such as door_hatch_l fall through to the name
    /// with spaces, giving "door hatch l".
    /// </summary>
    static string LabelOf(string name) => name.ToLowerInvariant() switch
    {
        "door_dside_f" => "Front left door",
        "door_pside_f" => "Front right door",
        "door_dside_r" => "Rear left door",
        "door_pside_r" => "Rear right door",
        "door_dside_m" => "Middle left door",
        "door_pside_m" => "Middle right door",
        "bonnet" => "Hood",
        "boot" => "Trunk",
        _ => name.Replace('_', ' ')
    };

    static bool IsHood(string name) => name.Equals("bonnet", StringComparison.OrdinalIgnoreCase);
    static bool IsTrunk(string name) => name.Equals("boot", StringComparison.OrdinalIgnoreCase);
    static bool IsSide(string name) => name.StartsWith("door_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Axis 0 is X and 1 is Y; any other value is treated as Z, both here and in With.
    /// </summary>
    static float Comp(Vector3 v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

    static Vector3 With(Vector3 v, int axis, float value)
    {
        // v is a copy of the caller's vector, so the caller sees the change only through the
        // return value.
        if (axis == 0) v.X = value;
        else if (axis == 1) v.Y = value;
        else v.Z = value;
        return v;
    }

    /// <summary>The axis with the widest range of travel. Where it is open wide it is the hinge, since a panel only moves along one.</summary>
    static int AxisOf(Vector3 min, Vector3 max)
    {
        float[] span = [Math.Abs(max.X - min.X), Math.Abs(max.Y - min.Y), Math.Abs(max.Z - min.Z)];
        int best = 0;
        // Ties keep the lower axis. A span of (0.01, 0, 1.2) gives 2 (Z), and an all-zero limit
        // gives 0 (X).
        for (int i = 1; i < 3; i++) if (span[i] > span[best]) best = i;
        return best;
    }

    /// <summary>
    /// The axis a panel hinges on when its limit says nothing better.
    /// A side door swings about the vertical (Z), a hood and a trunk hinge
    /// across the width (about X).
    /// </summary>
    static int DefaultAxis(string name)
    {
        if (IsHood(name) || IsTrunk(name)) return 0;
        return 2;
    }

    static float OpenRadians(Vector3 min, Vector3 max, int axis)
    {
        var a = Comp(min, axis);
        var b = Comp(max, axis);
        // Returns the end that lies farther from zero, with its sign, as the open angle. With min
        // -1.2 and max 0 the result is -1.2 rad, about -68.8°.
        return Math.Abs(a) >= Math.Abs(b) ? a : b;
    }

    /// <summary>The travel of the limit along its widest axis.</summary>
    static float Span(JointRotationLimit_s lim)
    {
        var axis = AxisOf(lim.Min, lim.Max);
        return Math.Abs(Comp(lim.Max, axis) - Comp(lim.Min, axis));
    }

    static string AxisName(int axis) => axis == 0 ? "X" : axis == 1 ? "Y" : "Z";

    /// <summary>
    /// A rotation limit names its bone either by bone index or by bone tag.
    /// When more limits match a bone tag than a bone index, the table is read
    /// by tag; otherwise <see cref="JointRotationLimit_s.BoneId"/> is an index.
    /// </summary>
    static bool ByTag(JointRotationLimit_s[] limits, Bone[] bones)
    {
        // Each limit can count toward both totals. A tie falls back to index reading. Example: 10
        // bones and limits with ids 5000 and 5001 that match bone tags give asIndex 0 and asTag 2,
        // so the table is read by tag.
        int asIndex = 0, asTag = 0;
        foreach (var lim in limits)
        {
            if (lim.BoneId < bones.Length) asIndex++;
            if (bones.Any(b => b != null && b.Tag == lim.BoneId)) asTag++;
        }
        return asTag > asIndex;
    }

    static int IndexOf(JointRotationLimit_s lim, Bone[] bones, bool byTag)
    {
        if (byTag)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].Tag == lim.BoneId) return i;
            return -1;
        }
        // In index mode, an id past the end of the bone array resolves to -1 and that limit is
        // ignored.
        return lim.BoneId < bones.Length ? lim.BoneId : -1;
    }

    /// <summary>
    /// Produces the id in whichever form the table already uses, so a new limit resolves the same
    /// way as the existing ones.
    /// </summary>
    static ushort BoneId(Bone bone, bool byTag) => byTag ? bone.Tag : (ushort)bone.Index;

    static bool Under(Bone[] bones, int child, int ancestor)
    {
        // Walks up the parent chain from child. A bone counts as under itself. The walk stops at a
        // negative or out-of-range parent, or after 64 steps so that a cyclic parent chain cannot
        // loop forever.
        int guard = 0, i = child;
        while (i >= 0 && i < bones.Length && guard++ < 64)
        {
            if (i == ancestor) return true;
            i = bones[i]?.ParentIndex ?? -1;
        }
        return false;
    }

    /// <summary>
    /// The hinge axis of a bone in model space, taken from its absolute transform
    /// and normalised. A degenerate transform falls back to the local axis.
    /// </summary>
    static Vector3 WorldAxis(Matrix abs, int axis)
    {
        var local = axis == 0 ? Vector3.UnitX : axis == 1 ? Vector3.UnitY : Vector3.UnitZ;
        // TransformNormal ignores the translation, so only the bone's rotation and scale turn the
        // unit axis.
        var world = Vector3.TransformNormal(local, abs);
        if (world.LengthSquared() < 1e-8f)
        {
            world = local;
        }
        world.Normalize();
        return world;
    }

    /// <summary>Rotates a point about a hinge passing through pivot along the given axis.</summary>
    static Vector3 Spin(Vector3 point, Vector3 pivot, Vector3 axis, float radians)
    {
        // RotationAxis expects a unit axis; WorldAxis supplies one already normalised.
        var q = Quaternion.RotationAxis(axis, radians);
        return Vector3.Transform(point - pivot, q) + pivot;
    }

    /// <summary>
    /// Every main-model vertex grouped by the bone it is skinned to. A panel's own
    /// geometry hangs under that panel, so this is what tells us how far the panel
    /// sits from its hinge.
    /// </summary>
    static Dictionary<int, List<Vector3>> PointsOf(YftFile yft)
    {
        var map = new Dictionary<int, List<Vector3>>();
        // Only main slots are read. A slot whose geometry cannot be read is skipped.
        foreach (var slot in LiveryEngine.Analyze(yft).Slots.Where(s => s.Main))
        {
            var geom = LiveryEngine.Read(slot);
            if (geom == null) continue;
            for (int v = 0; v < geom.Bones.Length; v++)
            {
                // Each entry v in geom.Bones is paired with the position reached through Indices[v
                // * 3]. Negative bones and out-of-range indices are dropped.
                int bone = geom.Bones[v];
                if (bone < 0) continue;
                if (!map.TryGetValue(bone, out var list)) map[bone] = list = [];
                int vi = geom.Indices[v * 3];
                if (vi < geom.Positions.Length) list.Add(geom.Positions[vi]);
            }
        }
        return map;
    }

    static List<Vector3> Gather(Dictionary<int, List<Vector3>> points, Bone[] bones, int panel)
    {
        var list = new List<Vector3>();
        for (int i = 0; i < bones.Length; i++)
            if ((i == panel || Under(bones, i, panel)) && points.TryGetValue(i, out var pts)) list.AddRange(pts);
        return list;
    }

    public static DoorInspection Inspect(byte[] data, string fileName)
    {
        // Monitor locks are re-entrant, so Apply can call Inspect while it already holds this
        // lock.
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, fileName);
            var bones = yft.Fragment.Drawable?.Skeleton?.Bones?.Items ?? [];
            var limits = yft.Fragment.Drawable?.Joints?.RotationLimits ?? [];
            // With no limits, byTag stays false and there is nothing to resolve.
            bool byTag = limits.Length > 0 && ByTag(limits, bones);

            // A bone can carry two limits; the first one wins and the bone is noted.
            var limitByBone = new Dictionary<int, JointRotationLimit_s>();
            var twins = new HashSet<int>();
            foreach (var lim in limits)
            {
                int i = IndexOf(lim, bones, byTag);
                if (i < 0) continue;
                // The first limit that resolves to a bone is kept. Any later one only marks that
                // bone as a twin.
                if (!limitByBone.TryAdd(i, lim)) twins.Add(i);
            }

            var points = PointsOf(yft);
            var panels = bones.Where(b => IsPanel(b?.Name)).ToList();
            var list = new List<DoorPanel>();

            foreach (var bone in panels)
            {
                var issues = new List<DoorIssue>();
                string lower = bone!.Name.ToLowerInvariant();
                // lim is default when the bone has no limit, so every use of it below is guarded
                // by has.
                limitByBone.TryGetValue(bone.Index, out var lim);
                bool has = limitByBone.ContainsKey(bone.Index);

                int axis = DefaultAxis(lower);
                if (has)
                {
                    int widest = AxisOf(lim.Min, lim.Max);
                    // Span is the travel on the widest axis. The axis read from the limit replaces
                    // the default only when it moves more than 0.02 rad, about 1.1°. A near-zero
                    // range keeps Z for doors and X for the hood and trunk.
                    if (Span(lim) > 0.02f) axis = widest;
                }
                // Without a limit the angle is 0, which also skips the opening-direction test
                // below.
                float degrees = has ? OpenRadians(lim.Min, lim.Max, axis) / Deg : 0f;
                var hinge = WorldAxis(bone.AbsTransform, axis);
                var pivot = bone.AbsTransform.TranslationVector;
                var group = Gather(points, bones, bone.Index);

                if (!has)
                {
                    issues.Add(new DoorIssue("bad", "No hinge limit, so the game never swings it. Set an angle and apply."));
                }
                else
                {
                    if (twins.Contains(bone.Index))
                        issues.Add(new DoorIssue("warn", "Two hinge limits point at this bone. Apply keeps one."));
                    if (!bone.Flags.HasFlag(EBoneFlags.LimitRotation))
                        issues.Add(new DoorIssue("warn", "The bone is not marked as a limited hinge, so the game can ignore the angle."));
                    float span = Span(lim);
                    // 8° is about 0.14 rad. A range of 0 to 0.1 rad reports "It only opens 6°" as
                    // a bad issue.
                    if (span < 8f * Deg)
                        issues.Add(new DoorIssue("bad", $"It only opens {span / Deg:0}°. That reads as shut."));
                    // The hood warns past 75°. The trunk, side doors and hatches warn past 110°.
                    float max = IsHood(lower) ? 75f : 110f;
                    if (Math.Abs(degrees) > max)
                        issues.Add(new DoorIssue("warn", $"It opens {Math.Abs(degrees):0}°. Past {max:0}° it usually passes through the body."));
                    int off = 0;
                    // Counts the other two axes whose range is wider than 5°. A single one is
                    // enough to flag twisting.
                    for (int a = 0; a < 3; a++)
                        if (a != axis && Math.Abs(Comp(lim.Max, a) - Comp(lim.Min, a)) > 5f * Deg) off++;
                    if (off > 0) issues.Add(new DoorIssue("bad", "It swings on more than one axis, so it twists instead of opening on a hinge. Apply locks it to one axis."));
                    // The 0.001 rad margin keeps tiny rounding differences from being reported as
                    // a backwards range.
                    if (Comp(lim.Min, axis) > Comp(lim.Max, axis) + 0.001f)
                        issues.Add(new DoorIssue("bad", "The hinge range is backwards (min past max)."));
                }

                if (group.Count == 0)
                {
                    issues.Add(new DoorIssue("bad", "Nothing is skinned to this bone, so the panel stays put when it opens."));
                }
                else
                {
                    // This is the distance from the pivot to the nearest skinned point. The panel
                    // is flagged only when even its closest point is more than 45 cm away.
                    var nearest = group.Min(p => Vector3.Distance(p, pivot));
                    if (nearest > 0.45f)
                        issues.Add(new DoorIssue("bad", $"The hinge sits {nearest * 100f:0} cm off the panel, so it swings out on a big arc."));

                    // Only angles above 5° are tested, because a smaller swing moves the centroid
                    // too little to judge direction.
                    if (Math.Abs(degrees) > 5f)
                    {
                        var cur = Average(group);
                        var opened = Spin(cur, pivot, hinge, degrees * Deg);
                        // The panel's centroid is swung to the open angle. A side panel is flagged
                        // when the swing brings it more than 3 cm closer to X = 0. A hood or trunk
                        // is flagged when it drops more than 3 cm in Z.
                        if (IsSide(lower) && Math.Abs(opened.X) + 0.03f < Math.Abs(cur.X))
                            issues.Add(new DoorIssue("bad", "It opens into the car. Flip the sign of the angle."));
                        if ((IsHood(lower) || IsTrunk(lower)) && opened.Z < cur.Z - 0.03f)
                            issues.Add(new DoorIssue("bad", "It opens downward. Flip the sign of the angle."));
                    }
                }

                // The window bone and any door_* child bone must hang under the door
                // to swing with it.
                if (IsSide(lower))
                {
                    // Only the four front and rear doors have window entries. Middle doors and
                    // hatches skip this test, and a missing window bone is not reported.
                    foreach (var (door, window) in Glass)
                    {
                        if (!lower.Equals(door, StringComparison.OrdinalIgnoreCase)) continue;
                        var w = bones.FirstOrDefault(b => string.Equals(b?.Name, window, StringComparison.OrdinalIgnoreCase));
                        if (w != null && !Under(bones, w.Index, bone.Index))
                            issues.Add(new DoorIssue("warn", $"{window} is not parented to {lower}, so the glass stays put when the door opens."));
                    }

                    // Any bone whose name extends the door's name with an underscore, such as
                    // door_dside_f_handle, must sit under the door.
                    foreach (var kid in bones)
                        if (kid?.Name != null && kid.Name.StartsWith(bone.Name + "_", StringComparison.OrdinalIgnoreCase) &&
                            !Under(bones, kid.Index, bone.Index))
                            issues.Add(new DoorIssue("warn", $"{kid.Name} is not parented to {lower}, so it stays put when the door opens."));
                }

                list.Add(new DoorPanel(
                    lower,
                    LabelOf(lower),
                    bone.Index,
                    [pivot.X, pivot.Y, pivot.Z],
                    [hinge.X, hinge.Y, hinge.Z],
                    AxisName(axis),
                    degrees,
                    group.Count,
                    has,
                    issues));
            }

            if (list.Count == 0)
            {
                // A placeholder entry with index -1 and hinge (0,0,1) guarantees the result always
                // holds at least one panel.
                list.Add(new DoorPanel("", "No doors", -1, new float[3], new float[] { 0, 0, 1 }, "Z", 0f, 0, false,
                    new[] { new DoorIssue("bad", "No door, hood or trunk bone. The game has nothing to open.") }));
            }

            return new DoorInspection(LiveryEngine.ModelName(fileName), list);
        }
    }

    static Vector3 Average(List<Vector3> points)
    {
        var sum = Vector3.Zero;
        foreach (var p in points) sum += p;
        return sum / points.Count;
    }

    public static DoorResult Apply(IReadOnlyList<(string Name, byte[] Data)> yfts, IReadOnlyList<DoorEdit> edits)
    {
        // All edits are validated before any file is loaded, so one bad edit throws and no file is
        // written.
        var targets = new List<(string Name, float Radians)>();
        foreach (var edit in edits)
        {
            // A null name becomes an empty string, which IsPanel rejects.
            var name = edit.Name?.Trim().ToLowerInvariant() ?? "";
            if (!IsPanel(name)) throw new InvalidOperationException($"{edit.Name} is not a door, hood or trunk bone.");
            if (!float.IsFinite(edit.Degrees) || edit.Degrees is < -160f or > 160f)
                throw new InvalidOperationException($"{name} needs an angle between -160° and 160°.");
            // Duplicates are found after trimming and lowercasing, so "Bonnet" and " bonnet" count
            // as the same panel.
            if (targets.Any(t => t.Name == name)) throw new InvalidOperationException($"{name} is set twice.");
            targets.Add((name, edit.Degrees * Deg));
        }
        if (targets.Count == 0) throw new InvalidOperationException("Nothing changed yet.");

        lock (LiveryEngine.Gate)
        {
            var files = new List<LiveryFile>();
            var checks = new List<DoorCheck>();
            var warnings = new List<string>();

            foreach (var (name, data) in yfts)
            {
                var yft = LiveryEngine.Load(data, name);
                var drawable = yft.Fragment.Drawable ?? throw new InvalidDataException($"{name} has no drawable.");
                var bones = drawable.Skeleton?.Bones?.Items ?? throw new InvalidDataException($"{name} has no skeleton.");
                // A drawable with no limits at all still needs a joint table to take them.
                var joints = drawable.Joints ?? new Joints { VFT = 0x40617C60, Unknown_4h = 1, Unknown_36h = 1 };
                // The table is attached to the drawable so that Save writes any limits added
                // below.
                drawable.Joints = joints;
                var kept = (joints.RotationLimits ?? []).ToList();
                // New limits follow the naming the existing table uses. An empty table always uses
                // bone indices.
                bool byTag = kept.Count > 0 && ByTag(kept.ToArray(), bones);
                // New limits copy the first existing limit, so they share its other fields.
                var template = kept.Count > 0 ? kept[0] : (JointRotationLimit_s?)null;
                bool mixed = false;

                foreach (var (panel, radians) in targets)
                {
                    // A file missing any requested panel throws, which ends the whole Apply and
                    // returns no files.
                    var bone = bones.FirstOrDefault(b => string.Equals(b?.Name, panel, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidOperationException($"{name} has no {panel} bone.");
                    int axis = DefaultAxis(panel);
                    var group = new List<int>();
                    // Every limit that resolves to this bone is collected, including twins.
                    for (int i = 0; i < kept.Count; i++)
                        if (IndexOf(kept[i], bones, byTag) == bone.Index) group.Add(i);

                    if (group.Count > 0)
                    {
                        var best = kept[group[0]];
                        // This is the same 0.02 rad rule Inspect uses, so the read-back picks the
                        // same hinge axis.
                        if (Span(best) > 0.02f) axis = AxisOf(best.Min, best.Max);
                        for (int a = 0; a < 3; a++)
                        {
                            if (a == axis) continue;
                            // The two non-hinge axes are zeroed. Any of them that had moved more
                            // than 5° sets mixed, which adds one notice later.
                            if (Math.Abs(Comp(best.Max, a) - Comp(best.Min, a)) > 5f * Deg) mixed = true;
                            best.Min = With(best.Min, a, 0f);
                            best.Max = With(best.Max, a, 0f);
                        }
                        WriteSwing(ref best, axis, radians);
                        // Every limit for the bone receives the same rewritten value, so twins
                        // agree after Apply.
                        foreach (int g in group) kept[g] = best;
                    }
                    else
                    {
                        kept.Add(Fresh(BoneId(bone, byTag), axis, radians, template));
                    }

                    // The rotation flag of the hinge axis and the limit flag let the
                    // engine consult the table for this bone.
                    var add = (axis switch { 0 => EBoneFlags.RotX, 1 => EBoneFlags.RotY, _ => EBoneFlags.RotZ }) | EBoneFlags.LimitRotation;
                    // Flags are only added, never cleared. A door that hinges on Z gains RotZ and
                    // LimitRotation and keeps whatever flags it already had.
                    bone.Flags |= add;
                }

                joints.RotationLimits = kept.ToArray();
                var bytes = yft.Save();
                files.Add(new LiveryFile(Path.GetFileName(name), bytes));
                // The notice is added only once, however many files lock extra axes.
                const string locked = "Extra hinge axes were locked so each panel swings on one axis.";
                if (mixed && !warnings.Contains(locked))
                    warnings.Add(locked);

                // Read it back, so what we report is what was written.
                var back = Inspect(bytes, name);
                foreach (var (panel, radians) in targets)
                {
                    var p = back.Panels.FirstOrDefault(q => q.Name == panel);
                    checks.Add(new DoorCheck(Path.GetFileName(name), panel, p?.Degrees ?? float.NaN));
                    // Angles are compared in degrees with a 0.6° tolerance. A panel that is
                    // missing reads back as NaN and always warns. Example: if the closed end stays
                    // at 0.3 rad and 0.1 rad is requested, the range becomes 0.1 to 0.3 and reads
                    // back at 0.3 rad, so a warning is raised.
                    if (p == null || Math.Abs(p.Degrees - radians / Deg) > 0.6f)
                        warnings.Add($"{panel} in {Path.GetFileName(name)} did not read back at {radians / Deg:0.#}°.");
                }
            }

            return new DoorResult(files, checks, warnings);
        }
    }

    /// <summary>
    /// Keeps the end of the range nearest zero as the closed position (snapped to
    /// zero when it is almost there) and stretches the range from it to the
    /// requested angle.
    /// </summary>
    static void WriteSwing(ref JointRotationLimit_s lim, int axis, float radians)
    {
        var min = lim.Min;
        var max = lim.Max;
        var a = Comp(min, axis);
        var b = Comp(max, axis);
        // Ties keep min as the closed end. Example: min 0.01 and max 1.3 with a request of 1.5
        // snap the closed end to 0, giving min 0 and max 1.5.
        var closed = Math.Abs(a) <= Math.Abs(b) ? a : b;
        if (Math.Abs(closed) < 0.02f) closed = 0f;
        // Ordering the two ends means a negative request such as -1.2 rad gives min -1.2 and max
        // 0, and the range never comes out backwards.
        lim.Min = With(min, axis, Math.Min(closed, radians));
        lim.Max = With(max, axis, Math.Max(closed, radians));
    }

    /// <summary>
    /// A hinge limit for a bone that has none. It copies the given template, or
    /// fills in the usual default fields when there is none, then swings from
    /// zero to the requested angle on the hinge axis.
    /// </summary>
    static JointRotationLimit_s Fresh(ushort boneId, int axis, float radians, JointRotationLimit_s? template)
    {
        var lim = template ?? new JointRotationLimit_s();
        if (template == null)
        {
            float pi = MathF.PI;
            lim.Unknown_Ch = 1; lim.Unknown_10h = 3;
            lim.Unknown_2Ch = 1f; lim.Unknown_40h = 1f;
            lim.Unknown_50h = -pi; lim.Unknown_54h = pi; lim.Unknown_58h = 1f;
            lim.Unknown_74h = pi; lim.Unknown_78h = -pi; lim.Unknown_7Ch = pi;
            lim.Unknown_80h = pi; lim.Unknown_84h = -pi; lim.Unknown_88h = pi;
            lim.Unknown_8Ch = pi; lim.Unknown_90h = -pi; lim.Unknown_94h = pi;
            lim.Unknown_98h = pi; lim.Unknown_9Ch = -pi; lim.Unknown_A0h = pi;
            lim.Unknown_A4h = pi; lim.Unknown_A8h = -pi; lim.Unknown_ACh = pi;
            lim.Unknown_B0h = pi; lim.Unknown_B4h = -pi; lim.Unknown_B8h = pi;
            lim.Unknown_BCh = 0x100;
        }
        lim.BoneId = boneId;
        // Clearing Min and Max makes WriteSwing treat 0 as the closed end on every axis, so the
        // new limit moves only on the hinge axis.
        lim.Min = Vector3.Zero;
        lim.Max = Vector3.Zero;
        WriteSwing(ref lim, axis, radians);
        return lim;
    }

    // The window bone that belongs to each side door.
    static readonly (string Door, string Window)[] Glass =
    [
        ("door_dside_f", "window_lf"), ("door_pside_f", "window_rf"),
        ("door_dside_r", "window_lr"), ("door_pside_r", "window_rr"),
    ];
}
