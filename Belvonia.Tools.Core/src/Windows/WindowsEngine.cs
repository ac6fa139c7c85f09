/*
 * Reads one vehicle fragment and reports, for each window bone, its glass parts, its tint marks,
 * its physics child, its collision material, how well that collision still fits the glass, and its
 * shatter entry. Given an edit, it rewrites the same files. Both public entry points load through
 * LiveryEngine under its shared lock and work from LiveryEngine.Analyze slots. From those slots
 * they take triangles in vehicle space grouped by bone, and an inner or outer layer per vertex,
 * decided by comparing normals with the body centre. Apply runs a fixed order per file: renames,
 * tint bytes, glass-last ordering, collision rebuilt from the outer glass, armour on the bones
 * that were not rebuilt, then save.
 */
using CodeWalker.GameFiles;

using Belvonia.Tools.Core.Livery;

using SharpDX;

namespace Belvonia.Tools.Core.Windows;

/// <summary>Reads a vehicle's glass layout and tints the glass's own vertices.</summary>
public static class WindowsEngine
{
    /// <summary>
    /// Shader names are compared ordinally against LiveryEngine.ShaderName, so only these two exact
    /// strings count as real glass; near misses such as "Vehicle_VehGlass" go through
    /// LooksLikeWrongGlass instead.
    /// </summary>
    private const string Outer = "vehicle_vehglass";
    private const string InnerShader = "vehicle_vehglass_inner";

    // Collision material indices for the car body and its glass (see MaterialNames).
    private const byte CarMetal = 116;
    /// <summary>
    /// The glass classes are the consecutive indices GlassWeak..GlassOpaque. Range tests such as "m
    /// is &gt;= GlassWeak and &lt;= GlassOpaque" depend on that order, and "&lt;= GlassStrong"
    /// deliberately leaves out bulletproof and opaque.
    /// </summary>
    private const byte GlassWeak = 120, GlassMedium = 121, GlassStrong = 122, GlassBulletproof = 123, GlassOpaque = 124;

    // Where the collision mesh may wander from the glass mesh it is supposed to copy: a few cm
    // of slop for bevels and margin, nothing more before the shape is called the wrong thing.
    private const float FitCenter = 0.12f, FitPad = 0.08f, FitVolumeHi = 8f, FitVolumeLo = 0.12f;
    /// <summary>
    /// WeldAndInflatePane widens its weld tolerance until the welded vertex count is at or under
    /// this limit, or until six widening passes have run, whichever comes first.
    /// </summary>
    private const int MaxColVerts = 32000;
    private const float WeldEps = 0.0015f;                 // welds the doubled vertices of two-sided glass
    /// <summary>
    /// The default is used only when the requested inflation is NaN or infinite. The maximum also
    /// bounds which old collision margins BuildGlassBound is willing to keep.
    /// </summary>
    private const float ColInflateDefault = 0.012f, ColInflateMax = 0.05f;

    // Door glass inside a pane: how far inside the pane's outline a triangle must sit, how far off
    // the pane along X it may be, and the grid cell of the pane mask (5 mm).
    private const float Edge = 0.06f, Depth = 0.04f, Cell = 0.005f;

    // ── the glass, wherever it is hiding ──
    private static bool IsGlass(string shader) => shader == Outer || shader == InnerShader;

    // A part wearing a glass name that is not one of the two glass shaders.
    private static bool LooksLikeWrongGlass(string shader)
    {
        // The two real shaders are rejected first, because "vehicle_vehglass" would otherwise
        // match the Contains test below and be reported as wrong.
        if (IsGlass(shader)) return false;
        string s = shader.ToLowerInvariant();
        // Exact lowercase aliases go first. The next line catches any name containing "vehglass"
        // or "vehicle_glass", for example "my_vehglass_2". "glass_inner" is caught only by this
        // exact list.
        if (s is "glass" or "vehglass" or "vehicle_glass" or "vehicle_glass_inner" or "vehglass_inner" or "glass_inner") return true;
        if (s.Contains("vehglass", StringComparison.Ordinal) || s.Contains("vehicle_glass", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Called only for names LooksLikeWrongGlass accepted. Any mention of "inner", in any case,
    /// maps to the inner shader: "vehglass_inner" becomes vehicle_vehglass_inner and
    /// "Vehicle_Glass" becomes vehicle_vehglass.
    /// </summary>
    private static string CorrectGlassShader(string shader) =>
        shader.Contains("inner", StringComparison.OrdinalIgnoreCase) ? InnerShader : Outer;

    /// <summary>
    /// Keyed by the byte material index stored in collision. MaterialName falls back to "material
    /// N" for any byte not listed here.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<byte, string> MaterialNames = new()
    {
        [CarMetal] = "CAR_METAL", [117] = "CAR_PLASTIC", [118] = "CAR_SOFTTOP", [119] = "CAR_SOFTTOP_CLEAR",
        [GlassWeak] = "CAR_GLASS_WEAK", [GlassMedium] = "CAR_GLASS_MEDIUM", [GlassStrong] = "CAR_GLASS_STRONG",
        [GlassBulletproof] = "CAR_GLASS_BULLETPROOF", [GlassOpaque] = "CAR_GLASS_OPAQUE",
    };

    // For the dropdowns and the badges: the readable name, or the index when it is outside the palette.
    private static string MaterialName(byte m) => MaterialNames.GetValueOrDefault(m) ?? $"material {m}";

    // The glass classes the panel offers. Anything else is "solid".
    private static string ArmorOf(byte m) => m switch
    {
        GlassWeak => "weak",
        GlassMedium => "medium",
        GlassStrong => "strong",
        GlassBulletproof => "bulletproof",
        GlassOpaque => "opaque",
        _ => "solid",
    };

    // The glass a bone gets when it has none: the windscreen strong, other windscreen bones medium, the rest weak.
    private static byte StockGlass(string bone) => bone switch
    {
        _ when bone.Equals("windscreen", StringComparison.OrdinalIgnoreCase) => GlassStrong,
        _ when bone.StartsWith("windscreen", StringComparison.OrdinalIgnoreCase) => GlassMedium,
        _ => GlassWeak,
    };

    // The collision materials a shape uses; empty when there is no shape.
    private static System.Collections.Generic.List<byte> MaterialsOf(Bounds? bound) => bound switch
    {
        BoundGeometry g => (g.Materials ?? []).Select(m => m.Type.Index).Distinct().ToList(),
        not null => [bound.MaterialIndex],
        _ => [],
    };

    // ── collision ──

    /// <summary>Sets the material of a collision shape and, for a mesh, of every material entry it holds.</summary>
    private static void SetGlassCollision(Bounds shape, byte type, EBoundMaterialFlags flags)
    {
        // MaterialIndex is set for every kind of shape. A mesh also has every material entry
        // overwritten with the same type and flags, so a mesh that mixed glass and metal ends up
        // entirely one material.
        shape.MaterialIndex = type;
        if (shape is BoundGeometry g && g.Materials is { Length: > 0 } materials)
            for (int m = 0; m < materials.Length; m++)
            {
                materials[m].Type = (BoundsMaterialType)type;
                materials[m].Flags = flags;
            }
    }

    /// <summary>Gives a physics child an empty FragVehicleGlassWindows entry, unless it already has one.</summary>
    /// <returns>True when <paramref name="yft"/> gained a new Window row.</returns>
    private static bool EnsureCrashWindow(YftFile yft, int childIndex)
    {
        // ItemID is a ushort, so child indices above 65535 cannot be stored, and a negative index
        // means there is no physics child. Both cases add nothing.
        if (childIndex is < 0 or > 0xFFFF) return false;
        var frag = yft.Fragment;
        // An existing row for this child means nothing is added, so repeated calls during one
        // Apply leave a single row per child.
        if (frag.VehicleGlassWindows?.Windows is { } existing && existing.Any(w => w is not null && w.ItemID == childIndex)) return false;
        // The new row has an identity projection, ShatterMapWidth 1 and no item data. Report
        // classes exactly this as an "empty" crash, because width and item count are not both
        // above 1.
        var window = new FragVehicleGlassWindows.Window
        {
            Projection = SharpDX.Matrix.Identity, UnkUint1 = 0x565D_0F43, ItemID = (ushort)childIndex,
            UnkUshort1 = 0x0010, ShatterMapWidth = 1, ItemDataCount = 0, ItemDataByteLength = 0,
            UnkUshort4 = 0, UnkUshort5 = 0, CracksTextureTiling = 2.345f, UnkFloat17 = 0f, UnkFloat18 = 0f,
        };
        if (frag.VehicleGlassWindows is null)
            frag.VehicleGlassWindows = new FragVehicleGlassWindows { Windows = [window], ItemCount = 1 };
        else
        {
            // The array is rebuilt as a list, which drops null rows before the new one is
            // appended. ItemCount is then set from the list length so the two always agree.
            var list = (frag.VehicleGlassWindows.Windows ?? []).Where(w => w is not null).ToList() ?? [];
            list.Add(window);
            frag.VehicleGlassWindows.Windows = list.ToArray();
            frag.VehicleGlassWindows.ItemCount = (ushort)list.Count;
        }
        // Offsets are rebuilt after either branch, because both replace the Windows array.
        frag.VehicleGlassWindows.BuildOffsets();
        return true;
    }

    /// <summary>Which stock bone a mislabelled one should become, scored from where its glass sits on
    /// the car; null when nothing is free or two candidates score too close to tell.</summary>
    private static string? GuessStockBone(Vector3 center, System.Collections.Generic.HashSet<string> taken)
    {
        // X chooses the side: below -0.05 is "l", above 0.05 is "r", and anything in between keeps
        // both sides as candidates. Y and Z then choose front, rear or middle.
        float x = MathF.Abs(center.X);
        string side = center.X < -0.05f ? "l" : center.X > 0.05f ? "r" : "";
        var candidates = new System.Collections.Generic.List<(string Name, float Score)>();
        void add(string name, float score) { if (!taken.Contains(name)) candidates.Add((name, score)); }
        // Windscreen names are candidates only for panes on the centre line, or within 0.25 of it,
        // so a side pane is never guessed as a screen.
        if (side.Length == 0 || x < 0.25f)
        {
            // The front screen scores high for large Y and Z, and the rear screen for small Y.
            // Both lose three times the distance from the centre line.
            add("windscreen", center.Y * 2 + center.Z - x * 3);
            add("windscreen_r", -center.Y * 2 + center.Z - x * 3);
        }
        if (side is "l" or "")
        {
            // Front side windows favour +Y and gain 0.2 above Z 0.6, rear ones favour -Y, and
            // middle ones favour small |Y|. Example: a centre of (-0.7, 0.3, 0.8) scores lf 1.2,
            // lm 0.61 and lr 0.4, so the answer is window_lf.
            add("window_lf", -center.X + center.Y + (center.Z > 0.6f ? 0.2f : 0f));
            add("window_lr", -center.X - center.Y);
            add("window_lm", -center.X - MathF.Abs(center.Y) * 0.3f);
        }
        if (side is "r" or "")
        {
            add("window_rf", center.X + center.Y + (center.Z > 0.6f ? 0.2f : 0f));
            add("window_rr", center.X - center.Y);
            add("window_rm", center.X - MathF.Abs(center.Y) * 0.3f);
        }
        // A name already used by any bone is never a candidate, so when every matching name is
        // taken the result is null and the bone stays as it is.
        if (candidates.Count == 0) return null;
        candidates.Sort((a, b) => b.Score.CompareTo(a.Score));
        // Example: top scores of 0.70 and 0.60 differ by 0.10, which is under 0.15, so the result
        // is null rather than a guess.
        if (candidates.Count > 1 && candidates[0].Score - candidates[1].Score < 0.15f) return null;   // ambiguous: ask
        return candidates[0].Name;
    }

    /// <summary>Where the pane sits: centre of its own vertices.</summary>
    private static Vector3 PaneCenter(System.Collections.Generic.List<Vector3[]> pane)
    {
        // Averages every triangle corner, so a vertex shared by several triangles counts once per
        // triangle. An empty pane gives the origin.
        Vector3 sum = Vector3.Zero; int n = 0;
        foreach (var tri in pane) foreach (var v in tri) { sum += v; n++; }
        return n == 0 ? Vector3.Zero : sum / n;
    }

    /// <summary>The names and shaders this vehicle should answer to (no file is written here).</summary>
    private static NamePlan PlanNameFixes(YftFile yft, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Vector3[]>>? glassAt = null)
    {
        var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? [];
        // Holds every existing bone name in lowercase, not only window names. A guessed or alias
        // target that any other bone already uses is therefore refused.
        var stock = new System.Collections.Generic.HashSet<string>(bones.Where(b => b?.Name is not null).Select(b => b.Name.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        var bonesPlanned = new System.Collections.Generic.List<(int Bone, string From, string To)>();

        // 1. bones: a stock name in the wrong case first; known aliases of stock names second; and only
        //    then, for glass on a bone no name gives away, a rename taken from where it sits on the car.
        var named = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Priority per bone: case-only correction, then alias table, then position guess. Only
        // bones named window* or windscreen* that carry glass triangles are guessed.
        for (int b = 0; b < bones.Length; b++)
        {
            string? name = bones[b]?.Name;
            if (name is null) continue;
            string want = name.ToLowerInvariant();
            string? to = null;
            // Example: "Window_LF" lowercases to the stock "window_lf" and differs only in case,
            // so it is planned as a rename to "window_lf".
            if (StockBones.Contains(want) && !string.Equals(name, want, StringComparison.Ordinal)) to = want;
            else if (BoneAliases.TryGetValue(want, out string? alias)) to = alias;
            else if (!StockBones.Contains(want) && (want.StartsWith("window", StringComparison.Ordinal) || want.StartsWith("windscreen", StringComparison.Ordinal))
                     && glassAt is not null && glassAt.TryGetValue(b, out var tris) && tris.Count > 0)
                to = GuessStockBone(PaneCenter(tris), stock);
            // The rename must change the name and must not reuse a target already planned. Its
            // target must also be free, unless it is this bone's own lowercased name. Example:
            // "Window_LF" then "win_lf" both aim at window_lf, and only the first is planned.
            if (to is not null && !string.Equals(name, to, StringComparison.Ordinal) && !named.Contains(to) && (!stock.Contains(to) || string.Equals(want, to, StringComparison.OrdinalIgnoreCase)))
            {
                // Two different bad names for one pane would both ask for "window_lf": only the
                // first is taken, the rest wait until that bone is fixed on a later pass.
                bonesPlanned.Add((b, name, to)); named.Add(to); stock.Remove(want); stock.Add(to);
            }
        }

        // 2. shaders: glass under a made-up name gets the real glass shader; things that are not glass are left alone.
        var shadersPlanned = new System.Collections.Generic.List<(ShaderFX Shader, string From, string To)>();
        // Shader groups can be shared between drawables, so shaders are de-duplicated by object
        // identity, and each ShaderFX is planned at most once.
        var seenShaders = new System.Collections.Generic.HashSet<ShaderFX>(ReferenceEqualityComparer.Instance);
        foreach (var drawable in Drawables(yft))
            foreach (var sh in drawable.ShaderGroup?.Shaders?.data_items ?? [])
            {
                if (sh is null || !seenShaders.Add(sh)) continue;
                string name = LiveryEngine.ShaderName(sh);
                // Only glass-like names are planned. Real glass was already excluded by
                // LooksLikeWrongGlass, so the inequality test is a guard rather than the filter.
                if (!LooksLikeWrongGlass(name)) continue;
                string want = CorrectGlassShader(name);
                if (!string.Equals(name, want, StringComparison.Ordinal)) shadersPlanned.Add((sh, name, want));
            }

        // Nothing is written here. Inspect shows the plan, and Apply passes it to ApplyNameFixes.
        return new NamePlan(bonesPlanned, shadersPlanned);
    }

    /// <returns>How many renames were made (name -> hash, so the game's lookups work).</returns>
    private static int ApplyNameFixes(YftFile yft, NamePlan plan)
    {
        // Plan entries whose index is out of range or points at a null bone are skipped, but they
        // still count towards the returned total.
        var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? [];
        foreach (var (i, _, to) in plan.Bones)
            if (i >= 0 && i < bones.Length && bones[i] is not null) { JenkIndex.Ensure(to); bones[i]!.Name = to; }
        // Bone tags are rebuilt after the names change, and only when at least one bone rename was
        // planned.
        if (plan.Bones.Count > 0) yft.Fragment.Drawable.Skeleton?.BuildBoneTags();
        foreach (var (sh, _, to) in plan.Shaders)
        {
            // Both strings are registered in JenkIndex so that a hash can be resolved back to a
            // name. The shader then stores the hash of the name and of the name plus ".sps".
            JenkIndex.Ensure(to); JenkIndex.Ensure(to + ".sps");
            sh.Name = LiveryEngine.Hash(to);
            sh.FileName = LiveryEngine.Hash(to + ".sps");
        }
        return plan.Count;
    }

    /// <summary>A copy of <paramref name="src"/> with its keys renamed through <paramref name="map"/>.</summary>
    private static System.Collections.Generic.Dictionary<string, T> RemapKeys<T>(System.Collections.Generic.Dictionary<string, T> src, System.Collections.Generic.Dictionary<string, string> map)
    {
        // With no renames the caller gets back the very same dictionary, not a copy.
        if (map.Count == 0) return src;
        var outMap = new System.Collections.Generic.Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        // Keys without a rename pass through unchanged. The output is case-insensitive like the
        // input, so "Win_LF" and "win_lf" land on one key.
        foreach (var (name, v) in src) outMap[map.GetValueOrDefault(name) ?? name] = v;
        return outMap;
    }

    /// <summary>
    /// Examples: -1 becomes 0, 0.2 becomes 0.05, 0.03 stays 0.03, and NaN becomes the 0.012
    /// default.
    /// </summary>
    private static float ClampColInflate(float metres)
        => float.IsFinite(metres) ? Math.Clamp(metres, 0f, ColInflateMax) : ColInflateDefault;

    /// <summary>Composite child AABB in parent space, like BoundComposite.setBoundingBox (children are local).</summary>
    private static (Vector3 Min, Vector3 Max) WorldAabb(Bounds shape)
    {
        // Box extents are stored relative to CenterGeom in the shape's own frame. Each of the
        // eight corners is therefore shifted by it before Transform maps the corner into the
        // composite's space.
        Vector3 center = shape is BoundGeometry g0 ? g0.CenterGeom : Vector3.Zero;
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (float vx in new[] { shape.BoxMin.X, shape.BoxMax.X })
            foreach (float vy in new[] { shape.BoxMin.Y, shape.BoxMax.Y })
                foreach (float vz in new[] { shape.BoxMin.Z, shape.BoxMax.Z })
                {
                    // Transforming all eight corners and taking their min and max gives a box that
                    // holds the rotated shape. It can be looser than the shape's true extent when
                    // Transform rotates it.
                    var c = Vector3.TransformCoordinate(new Vector3(vx, vy, vz) + center, shape.Transform);
                    min = Vector3.Min(min, c);
                    max = Vector3.Max(max, c);
                }
        return min.X == float.MaxValue ? (Vector3.Zero, Vector3.Zero) : (min, max);
    }

    /// <summary>Axis-aligned bounds of the glass pane itself, in vehicle space.</summary>
    private static (Vector3 Min, Vector3 Max, Vector3 Center, float Volume) PaneAabb(System.Collections.Generic.List<Vector3[]> pane)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var tri in pane) foreach (var v in tri) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        if (min.X == float.MaxValue) return (Vector3.Zero, Vector3.Zero, Vector3.Zero, 0);
        // Each axis is raised to at least 2 cm so a flat pane has a volume. Example: a 1.0 × 0.0 ×
        // 0.5 pane counts as 1.0 × 0.02 × 0.5, giving 0.01.
        var size = Vector3.Max(max - min, new Vector3(0.02f));
        return (min, max, (min + max) * 0.5f, size.X * size.Y * size.Z);
    }

    /// <summary>Is the physics shape still the glass mesh it was copied from? These shapes are a
    /// snapshot: rebuild the glass in a 3D tool and a stale one survives silently, and the game
    /// collides with the old pane. Only definite mismatches are called wrong.</summary>
    private static string ColFitOf(Bounds? shape, System.Collections.Generic.List<Vector3[]> pane)
    {
        // "missing" means no collision shape, and "ok" with no glass means there is nothing to
        // compare against.
        if (shape is null) return "missing";
        if (pane.Count == 0) return "ok";                       // nothing to fit it against
        if (shape is not BoundGeometry) return "bad";           // a box/capsule never was the glass
        var p = PaneAabb(pane);
        var paneCenter = p.Center; float paneVol = p.Volume;
        var (min, max) = WorldAabb(shape);
        var shapeCenter = (min + max) * 0.5f;
        // Box centres more than 12 cm apart count as a different shape.
        if ((paneCenter - shapeCenter).Length() > FitCenter) return "bad";
        var size = Vector3.Max(max - min, new Vector3(0.02f));
        float vol = size.X * size.Y * size.Z;
        // The volume ratio must lie between 0.12 and 8. Example: a pane of 0.01 against a shape of
        // 0.1 gives a ratio of 10, which is "bad".
        if (paneVol > 1e-8f && (vol / paneVol > FitVolumeHi || vol / paneVol < FitVolumeLo)) return "bad";
        var pad = new Vector3(FitPad);
        // Counts triangles whose centroid falls outside the shape box after the box is grown by 8
        // cm on every side.
        int outside = pane.Count(tri =>
        {
            var c = (tri[0] + tri[1] + tri[2]) / 3f;
            return c.X < min.X - pad.X || c.Y < min.Y - pad.Y || c.Z < min.Z - pad.Z
                || c.X > max.X + pad.X || c.Y > max.Y + pad.Y || c.Z > max.Z + pad.Z;
        });
        // Example: with 100 triangles up to 20 may fall outside, and with 6 triangles up to 2,
        // because the allowance never drops below 2.
        return outside > Math.Max(2, pane.Count / 5) ? "bad" : "ok";   // a couple of border slivers may sit past the box
    }

    // ── re-drape collision over the window panes (weld doubled verts, grow along average normal) ──

    private static (Vector3[] Verts, (int A, int B, int C)[] Tris) WeldAndInflatePane(
        System.Collections.Generic.List<Vector3[]> pane, float inflate)
    {
        // Vertices are welded by a linear search of the welded list. The first earlier vertex
        // within eps is reused, so welding depends on triangle order.
        var verts = new System.Collections.Generic.List<Vector3>();
        float eps = WeldEps;
        int Find(Vector3 p)
        {
            for (int i = 0; i < verts.Count; i++)
                if ((verts[i] - p).LengthSquared() <= eps * eps) return i;
            verts.Add(p);
            return verts.Count - 1;
        }
        System.Collections.Generic.List<(int A, int B, int C)> tris;
        int weldPasses = 0;
        // Each pass re-welds from the original triangles, because a larger eps changes which
        // vertices merge.
        while (true)
        {
            verts = [];
            tris = [];
            foreach (var t in pane)
            {
                int ia = Find(t[0]), ib = Find(t[1]), ic = Find(t[2]);
                // Triangles whose corners weld together are dropped, which also means a pass with
                // a large eps can discard thin strips of the pane.
                if (ia == ib || ib == ic || ia == ic) continue;   // collapsed sliver
                tris.Add((ia, ib, ic));
            }
            // After six passes eps has reached 0.0015 × 1.75^6, about 0.043 m. The result is used
            // even if it still has more vertices than MaxColVerts.
            if (verts.Count <= MaxColVerts || weldPasses >= 6) break;
            eps *= 1.75f;
            weldPasses++;
        }
        var normals = new Vector3[verts.Count];
        var paneNormal = Vector3.Zero;
        foreach (var (a, b, c) in tris)
        {
            // Each face adds its normalized normal, so every face weighs the same regardless of
            // area. Faces with a near-zero cross product are skipped.
            var n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            if (n.LengthSquared() < 1e-12f) continue;
            n.Normalize(); normals[a] += n; normals[b] += n; normals[c] += n;
            paneNormal += Vector3.Dot(n, paneNormal) < 0 ? -n : n;
        }
        // The face normals, each turned to agree with the running sum, give one average direction
        // for the whole pane, held in paneNormal and pointed away from the vehicle origin. When
        // everything cancels, UnitX is used instead.
        var paneMid = Vector3.Zero;
        foreach (var v in verts) paneMid += v;
        if (Vector3.Dot(paneNormal, paneMid) < 0) paneNormal = -paneNormal;
        if (paneNormal.LengthSquared() > 1e-12f) paneNormal.Normalize(); else paneNormal = Vector3.UnitX;
        var outVerts = new Vector3[verts.Count];
        for (int i = 0; i < verts.Count; i++)
        {
            var n = normals[i];
            // On welded two-sided glass, the front and back faces share vertices and their normals
            // cancel. Those vertices fall back to the pane's average direction.
            if (n.LengthSquared() < 1e-12f)
                n = paneNormal;                                    // sliver / pole
            else
            {
                n.Normalize();
                // A vertex normal pointing against the pane average is flipped, so every vertex is
                // pushed to the same side of the pane.
                if (Vector3.Dot(n, paneNormal) < 0) n = -n;        // u-turn protection
            }
            // Example: with an inflation of 0.012, each vertex moves 1.2 cm along its chosen
            // normal.
            outVerts[i] = verts[i] + n * inflate;
        }
        return (outVerts, tris.ToArray());
    }

    private static void FinishGeometry(BoundGeometry g)
    {
        // Order matters. Materials and min/max come first, because the box, sphere, volume and the
        // later CodeWalker passes all read them.
        g.BuildMaterials();
        g.CalculateMinMax();
        // The box centre is offset by CenterGeom, matching the way WorldAabb reads boxes back.
        g.BoxCenter = (g.BoxMin + g.BoxMax) * 0.5f + g.CenterGeom;
        g.SphereCenter = g.BoxCenter;
        var half = (g.BoxMax - g.BoxMin) * 0.5f;
        // The sphere radius is the half-diagonal of the box plus the collision margin.
        g.SphereRadius = half.Length() + g.Margin;
        var size = Vector3.Max(g.BoxMax - g.BoxMin, new Vector3(0.02f));
        // Each axis is clamped to 2 cm, as in ColFitOf, and the volume is floored at 0.0001.
        g.Volume = Math.Max(size.X * size.Y * size.Z, 0.0001f);
        // Computed as the per-unit-mass inertia of a solid box of that size. Example: 1.0 × 0.02 ×
        // 0.5 gives about (0.0209, 0.104, 0.0834).
        g.Unknown_60h = new Vector3(
            (size.Y * size.Y + size.Z * size.Z) / 12f,
            (size.X * size.X + size.Z * size.Z) / 12f,
            (size.X * size.X + size.Y * size.Y) / 12f);
        g.CalculateQuantum();
        g.UpdateEdgeIndices();
        g.UpdateTriangleAreas();
        g.CalculateVertsShrunk();
        g.CalculateOctants();
        // Only a BVH shape rebuilds its tree. A plain geometry shape stops after the octants.
        if (g is BoundBVH bvh) bvh.BuildBVH(true);
    }

    /// <summary>
    /// Builds a new collision mesh from glass triangles in vehicle space. It keeps the old shape's
    /// kind, frame, margin and flags where they are usable, and fills in fixed values otherwise.
    /// </summary>
    private static BoundGeometry BuildGlassBound(
        System.Collections.Generic.List<Vector3[]> pane, byte type, EBoundMaterialFlags flags, Bounds? old, float inflate)
    {
        // The inflation is clamped before welding, so callers may pass any float.
        var (worldVerts, tris) = WeldAndInflatePane(pane, ClampColInflate(inflate));
        // A BVH shape is replaced by a BVH shape, and anything else becomes plain geometry.
        BoundGeometry result = old is BoundBVH ? new BoundBVH { Type = BoundsType.GeometryBVH } : new BoundGeometry { Type = BoundsType.Geometry };
        Matrix localMatrix; Vector3 centerGeom; Vector3[] verts;
        // When the old shape was geometry, the new vertices are brought into its frame: multiplied
        // by the inverse of its Transform, then made relative to its CenterGeom. Its placement in
        // the composite is unchanged.
        if (old is BoundGeometry og && worldVerts.Length > 0)
        {
            localMatrix = og.Transform;
            centerGeom = og.CenterGeom;
            var inv = Matrix.Invert(localMatrix);
            verts = new Vector3[worldVerts.Length];
            for (int i = 0; i < worldVerts.Length; i++)
                verts[i] = Vector3.TransformCoordinate(worldVerts[i], inv) - centerGeom;
        }
        else
        {
            // Without usable old geometry, the frame is a translation to the vertex centroid, so
            // the stored vertices sit around the origin.
            var center = Vector3.Zero;
            foreach (var v in worldVerts) center += v;
            if (worldVerts.Length > 0) center /= worldVerts.Length;
            localMatrix = Matrix.Translation(center);
            centerGeom = Vector3.Zero;
            verts = new Vector3[worldVerts.Length];
            for (int i = 0; i < worldVerts.Length; i++) verts[i] = worldVerts[i] - center;
        }
        result.Transform = localMatrix;
        result.TransformInv = Matrix.Invert(localMatrix);
        result.CenterGeom = centerGeom;
        // An old margin between 0.01 and ColInflateMax is kept. Anything else, including no old
        // shape at all, becomes 0.025.
        result.Margin = old?.Margin is >= 0.01f and <= ColInflateMax ? old.Margin : 0.025f;
        result.Unknown_3Ch = old?.Unknown_3Ch is 1u or 2u ? old.Unknown_3Ch : 2u;
        // Every polygon points at material slot 0, the one shared entry built below.
        result.MaterialIndex = 0;
        result.Vertices = verts;
        result.VerticesCount = (uint)verts.Length;
        var mat = new BoundMaterial_s { Type = (BoundsMaterialType)type, Flags = flags };
        var polys = new BoundPolygon[tris.Length];
        var polyMat = new byte[tris.Length];
        for (int i = 0; i < tris.Length; i++)
        {
            var (ia, ib, ic) = tris[i];
            // Edge indices start unset. FinishGeometry's UpdateEdgeIndices pass runs afterwards.
            polys[i] = new BoundPolygonTriangle
            {
                Type = BoundPolygonType.Triangle, Owner = result, Index = i,
                MaterialCustom = mat,
                vertIndex1 = ia, vertIndex2 = ib, vertIndex3 = ic,
                edgeIndex1 = 0xFFFF, edgeIndex2 = 0xFFFF, edgeIndex3 = 0xFFFF,
            };
            polyMat[i] = 0;
        }
        result.Polygons = polys;
        result.PolygonsCount = (uint)polys.Length;
        result.PolygonMaterialIndices = polyMat;
        result.Materials = [mat];
        result.MaterialsCount = 1;
        // A nonzero FileVFT from old geometry is kept, otherwise a fixed value is used. Composite
        // flags are copied from any old shape, so the child keeps its collision flags.
        result.FileVFT = (old is BoundGeometry og2 && og2.FileVFT != 0) ? og2.FileVFT : 0x4062F268;
        if (old is not null) { result.CompositeFlags1 = old.CompositeFlags1; result.CompositeFlags2 = old.CompositeFlags2; }
        FinishGeometry(result);
        return result;
    }
    // ── reading ───────────────────────────────────────────────────────────────

    private static readonly (string Bone, string Label, string? Door)[] Known =
    [
        ("windscreen", "Windscreen", null),
        ("window_lf", "Front left", "door_dside_f"),
        ("window_rf", "Front right", "door_pside_f"),
        ("window_lm", "Middle left", null),
        ("window_rm", "Middle right", null),
        ("window_lr", "Rear left", "door_dside_r"),
        ("window_rr", "Rear right", "door_pside_r"),
        ("windscreen_r", "Rear screen", null),
    ];

    /// <summary>
    /// Maps a door bone to the window it carries. Inspect uses it only to label glass found on that
    /// door as kind "door".
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> DoorWindow =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["door_dside_f"] = "window_lf", ["door_pside_f"] = "window_rf",
            ["door_dside_r"] = "window_lr", ["door_pside_r"] = "window_rr",
        };

    // The window bone names the game knows.
    private static readonly System.Collections.Generic.HashSet<string> StockBones =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "windscreen", "windscreen_r",
            "window_lf", "window_rf", "window_lm", "window_rm", "window_lr", "window_rr",
        };

    // Other names exporters give the stock window bones, and the stock name each one should be.
    private static readonly System.Collections.Generic.Dictionary<string, string> BoneAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["windshield"] = "windscreen", ["windscreen_f"] = "windscreen", ["windscreen_front"] = "windscreen",
            ["front_windscreen"] = "windscreen", ["front_glass"] = "windscreen", ["glass_front"] = "windscreen", ["ws"] = "windscreen",
            ["windcreen"] = "windscreen",
            ["windscreen_rear"] = "windscreen_r", ["rear_windscreen"] = "windscreen_r", ["rearscreen"] = "windscreen_r", ["rear_glass"] = "windscreen_r", ["glass_rear"] = "windscreen_r",
            ["window_l"] = "window_lf", ["window_left"] = "window_lf", ["window_left_f"] = "window_lf", ["window_fl"] = "window_lf", ["glass_lf"] = "window_lf", ["glass_fl"] = "window_lf", ["win_lf"] = "window_lf", ["door_window_lf"] = "window_lf",
            ["window_r"] = "window_rf", ["window_right"] = "window_rf", ["window_right_f"] = "window_rf", ["window_fr"] = "window_rf", ["glass_rf"] = "window_rf", ["glass_fr"] = "window_rf", ["win_rf"] = "window_rf", ["door_window_rf"] = "window_rf",
            ["window_left_r"] = "window_lr", ["window_rl"] = "window_lr", ["glass_lr"] = "window_lr", ["glass_rl"] = "window_lr", ["win_lr"] = "window_lr", ["door_window_lr"] = "window_lr",
            ["window_right_r"] = "window_rr", ["window_rright"] = "window_rr", ["glass_rr"] = "window_rr", ["win_rr"] = "window_rr", ["door_window_rr"] = "window_rr",
            ["window_left_m"] = "window_lm", ["window_ml"] = "window_lm", ["glass_lm"] = "window_lm",
            ["window_right_m"] = "window_rm", ["window_mr"] = "window_rm", ["glass_rm"] = "window_rm",
        };

    /// <summary>
    /// The diffuse sampler's hash is computed once and used by Inspect to read each glass piece's
    /// texture name.
    /// </summary>
    private static readonly uint DiffuseSampler = JenkHash.GenHash("diffusesampler");

    // Colour of one bone: the average tint mark of its vertices, as a 0..1 fraction applied, so
    // the page can say "Front right keeps 29% of the tint". 0 = untinted glass.
    internal static float Fraction(System.Collections.Generic.Dictionary<int, (long Sum, int Count)> marks, int bone)
        => marks.TryGetValue(bone, out var m) && m.Count > 0 ? (float)Math.Round(m.Sum / (255.0 * m.Count), 2) : 0f;

    // ── writing ───────────────────────────────────────────────────────────────

    private static Vector3 PositionOf(VertexData vd, int v) => LiveryEngine.ReadVec3(vd, v, VertexSemantics.Position);

    /// <summary>
    /// With no slot transform, the raw vertex position is already in vehicle space.
    /// </summary>
    private static Vector3 TransformedAt(VertexData vd, int v, Matrix? m)
    {
        var p = PositionOf(vd, v);
        return m is { } x ? Vector3.TransformCoordinate(p, x) : p;
    }

    /// <summary>Where a vertex's tint mark lives: the alpha byte of its first colour, or -1 when the layout has no byte colour.</summary>
    private static int TintOffset(VertexData vd)
    {
        // Component 4 must also be one of the two four-byte formats. The mark is that colour's
        // fourth byte.
        bool byteColour = LiveryEngine.Has(vd.Info, VertexSemantics.Colour0)
            && vd.Info.GetComponentType(4) is VertexComponentType.UByte4 or VertexComponentType.Colour;
        return byteColour ? vd.Info.GetComponentOffset(4) + 3 : -1;
    }

    /// <summary>The middle of the body's bounding box.</summary>
    private static Vector3 CenterOf(YftFile yft)
    {
        var drawable = yft.Fragment.Drawable;
        // The midpoint of the main drawable's bounding box. FacesIn compares every glass normal
        // against this single point.
        return (drawable.BoundingBoxMin + drawable.BoundingBoxMax) / 2f;
    }

    /// <summary>Does this vertex's normal point towards <paramref name="center"/>?</summary>
    private static bool FacesIn(VertexData vd, int v, Matrix? m, Vector3 center)
    {
        var p = LiveryEngine.ReadVec3(vd, v, VertexSemantics.Position);
        var nv = LiveryEngine.ReadVec3(vd, v, VertexSemantics.Normal);
        // The normal goes through TransformNormal, which ignores translation, while the position
        // gets the full transform.
        if (m is { } x) { p = Vector3.TransformCoordinate(p, x); nv = Vector3.TransformNormal(nv, x); }
        // A negative dot product means the normal points from the vertex towards the centre, so
        // the face looks into the cabin.
        return Vector3.Dot(nv, p - center) < 0;
    }

    // Bones whose outer-glass vertices face both in and out from the body centre, each side at least a
    // quarter of them: panes modelled two-sided under the one outer shader.
    private static System.Collections.Generic.HashSet<(int Band, bool Main, int Bone)> DoubledBones(System.Collections.Generic.IEnumerable<LiveryEngine.Slot> slots, Vector3 center)
    {
        var counts = new System.Collections.Generic.Dictionary<(int, bool, int), (int In, int Out)>();
        foreach (var s in slots)
        {
            // Only outer-shader slots are counted. An inner-shader slot is already inner by name
            // in InnerOf.
            if (s.Geometry.Shader is null || LiveryEngine.ShaderName(s.Geometry.Shader) != Outer) continue;
            var vd = LiveryEngine.VertexDataOf(s.Geometry);
            if (vd is null || !LiveryEngine.Has(vd.Info, VertexSemantics.Normal)) continue;
            var m = LiveryEngine.Transform(s);
            var vertexBones = BonesOf(s, vd);
            for (int v = 0; v < vertexBones.Length; v++)
            {
                // Counts are kept separately per LOD band, main flag and bone, so one bone can be
                // two-sided in one band and not in another.
                var key = (s.Band, s.Main, vertexBones[v]);
                var (inCount, outCount) = counts.GetValueOrDefault(key);
                counts[key] = FacesIn(vd, v, m, center) ? (inCount + 1, outCount) : (inCount, outCount + 1);
            }
        }
        // Each side needs at least a quarter of the total, using integer division. Example: 30 in
        // and 10 out from 40 gives a quarter of 10, so the bone is doubled; 35 in and 5 out is
        // not.
        return counts.Where(kv => kv.Value.In >= (kv.Value.In + kv.Value.Out) / 4 && kv.Value.Out >= (kv.Value.In + kv.Value.Out) / 4)
                     .Select(kv => kv.Key).ToHashSet();
    }

    /// <summary>The bone a piece is drawn by: its own, else the piece's, applied to all of it.</summary>
    private static int[] BonesOf(LiveryEngine.Slot slot, VertexData vd)
        => slot.Bone >= 0 ? Enumerable.Repeat(slot.Bone, vd.VertexCount).ToArray() : LiveryEngine.VertexBones(slot, vd);

    /// <summary>Which vertices belong to the inner layer: all of an inner-shader slot; on outer glass, the
    /// inward-facing vertices of two-sided bones; none when there are no normals to tell faces from.</summary>
    private static bool[] InnerOf(LiveryEngine.Slot slot, VertexData vd, int[] vertexBones,
        System.Collections.Generic.HashSet<(int Band, bool Main, int Bone)> doubled, Vector3 center)
    {
        // Returns a flag per vertex. The callers route tint marks by it: inner vertices are
        // counted or cleared separately from outer ones.
        var inner = new bool[vertexBones.Length];
        if (LiveryEngine.ShaderName(slot.Geometry.Shader) == InnerShader) { Array.Fill(inner, true); return inner; }   // the inner slot is inner by NAME
        if (!LiveryEngine.Has(vd.Info, VertexSemantics.Normal)) return inner;   // no normals to tell faces from: leave the glass untouched
        var m = LiveryEngine.Transform(slot);
        for (int v = 0; v < vertexBones.Length; v++)
            inner[v] = doubled.Contains((slot.Band, slot.Main, vertexBones[v])) && FacesIn(vd, v, m, center);
        return inner;
    }

    private static System.Collections.Generic.IEnumerable<FragDrawable> Drawables(YftFile yft)
    {
        // The main drawable comes first, then the drawable array, then both drawables of every
        // physics child. Nulls are skipped.
        var frag = yft.Fragment;
        yield return frag.Drawable;
        foreach (var d in frag.DrawableArray?.data_items ?? []) if (d is not null) yield return d;
        foreach (var child in frag.PhysicsLODGroup?.PhysicsLOD1?.Children?.data_items ?? [])
        {
            if (child?.Drawable1 is not null) yield return child.Drawable1;
            if (child?.Drawable2 is not null) yield return child.Drawable2;
        }
    }

    // High to low.
    private static System.Collections.Generic.IEnumerable<DrawableModel> ModelsOf(FragDrawable d)
    {
        var block = d.DrawableModels;
        if (block is null) yield break;
        // Returns every model of every LOD, highest detail first, skipping nulls.
        foreach (var list in new[] { block.High, block.Med, block.Low, block.VLow })
            foreach (var m in list ?? []) if (m is not null) yield return m;
    }

    // 0 anything else, 1 inner glass, 2 outer glass: the order they should be drawn in.
    private static int GlassRank(ShaderFX? shader) => shader is null ? 0
        : LiveryEngine.ShaderName(shader) switch { InnerShader => 1, Outer => 2, _ => 0 };

    // Sorted when the glass comes after everything else, both in the shader list and in each model's geometries.
    private static GlassOrder OrderOf(YftFile yft)
    {
        // Rank and order are checked only on the main drawable's shader list and its models.
        var shaders = yft.Fragment.Drawable.ShaderGroup?.Shaders?.data_items ?? [];
        int[] ranks = shaders.Select(GlassRank).ToArray();
        int glass = ranks.Count(r => r > 0);
        int first = Array.FindIndex(ranks, r => r > 0);
        // Example: ranks [0,2,0,1] are not in ascending order, so the list counts as unsorted.
        bool list = ranks.Zip(ranks.Skip(1)).All(p => p.First <= p.Second);
        bool models = ModelsOf(yft.Fragment.Drawable).All(model =>
        {
            // A geometry with no shader ID, or one out of range, ranks 0, as if it were not glass.
            var r = (model.Geometries ?? []).Select(g => g?.ShaderID is { } i && i < shaders.Length ? ranks[i] : 0).ToArray();
            return r.Zip(r.Skip(1)).All(p => p.First <= p.Second);
        });
        // Sorted is true when there is no glass, or when both the list and every model are in
        // order. FirstAt is one-based, so it is 0 when there is no glass.
        return new GlassOrder(!(glass > 0 && (!list || !models)), first + 1, glass, shaders.Length);
    }

    // ── glass last, on every LOD: a stable sort of the shader list and the mesh that names it ──

    /// <returns>How many shader groups were reordered.</returns>
    private static int PutGlassLast(YftFile yft)
    {
        // Counts shader groups that changed, either in the list or in any model's geometry order.
        int changed = 0;
        var body = yft.Fragment.Drawable.ShaderGroup;
        // Drawables without a shader group of their own use the body's.
        foreach (var d in Drawables(yft).GroupBy(d => d.ShaderGroup ?? body).Where(g => g.Key?.Shaders?.data_items is not null))
        {
            var shaders = d.Key.Shaders!.data_items;
            // A stable sort by rank: non-glass, then inner, then outer, keeping the original order
            // within each rank. Example: ranks [2,0,1,0] give the order [1,3,2,0].
            int[] order = Enumerable.Range(0, shaders.Length).OrderBy(i => GlassRank(shaders[i])).ThenBy(i => i).ToArray();
            bool moved = !order.SequenceEqual(Enumerable.Range(0, shaders.Length));
            var remap = new ushort[shaders.Length];
            // Maps an old shader index to its new position. For the order [1,3,2,0], old index 0
            // moves to 3 and old index 1 moves to 0.
            for (int n = 0; n < order.Length; n++) remap[order[n]] = (ushort)n;
            if (moved) d.Key.Shaders!.data_items = order.Select(i => shaders[i]).ToArray();
            // Models are de-duplicated, because remapping a shared model twice would apply the
            // permutation twice and point its geometries at the wrong shaders.
            foreach (var model in d.SelectMany(ModelsOf).Distinct())
            {
                var geoms = model.Geometries;
                if (geoms is not { Length: > 0 }) continue;
                for (int g = 0; g < geoms.Length; g++)
                    if (geoms[g] is not null && geoms[g].ShaderID < remap.Length) geoms[g].ShaderID = remap[geoms[g].ShaderID];
                // The IDs are captured after remapping, so ShaderMapping below holds the new
                // indices.
                var ids = geoms.Select(g => g?.ShaderID ?? (ushort)0).ToArray();
                // Geometries are ranked by the shader object they hold, not by ID, so this
                // ordering does not depend on the remap above.
                int[] regroup = Enumerable.Range(0, geoms.Length).OrderBy(i => GlassRank(geoms[i]?.Shader)).ThenBy(i => i).ToArray();
                bool regrouped = !regroup.SequenceEqual(Enumerable.Range(0, geoms.Length));
                if (regrouped)
                {
                    model.Geometries = regroup.Select(i => geoms[i]).ToArray();
                    ids = regroup.Select(i => ids[i]).ToArray();
                    var boxes = model.BoundsData;
                    // BoundsData is rearranged only when it has one box per geometry plus a
                    // leading box. The first entry stays first and the rest follow their
                    // geometries.
                    if (boxes is not null && boxes.Length == geoms.Length + 1)
                        model.BoundsData = new System.Collections.Generic.List<AABB_s> { boxes[0] }
                            .Concat(regroup.Select(i => boxes[i + 1])).ToArray();
                }
                // ShaderMapping is rewritten for every visited model, even when nothing moved, so
                // it always mirrors the geometries' IDs in their current order.
                model.ShaderMapping = ids;
                if (regrouped) moved = true;
            }
            if (moved) changed++;
        }
        return changed;
    }

    // ── inspection ──

    private static bool UnderDoor(Bone[] bones, int index)
    {
        // Walks up the parent chain until the index goes negative or out of range. Any ancestor
        // whose name starts with "door_" counts, not only the direct parent.
        for (short a = bones[index]?.ParentIndex ?? (short)-1; a >= 0 && a < bones.Length; a = bones[a]?.ParentIndex ?? (short)-1)
            if (bones[a]?.Name?.StartsWith("door_", StringComparison.OrdinalIgnoreCase) == true) return true;
        return false;
    }

    /// <summary>
    /// Builds the glass report for one file: per-bone vertex counts and triangles, tint averages,
    /// physics and shatter lookups, and planned renames.
    /// </summary>
    public static WindowsInspection Inspect(byte[] data, string fileName)
    {
        // Shares LiveryEngine's gate with Apply, so loading, hashing and edits from the two entry
        // points never interleave.
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, fileName);
            var analysis = LiveryEngine.Analyze(yft);
            var frag = yft.Fragment;
            var bones = frag.Drawable.Skeleton?.Bones?.Items ?? [];
            var boneIndexByName = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Maps each bone name, case-insensitively, to its first index.
            // A later bone with the same name is ignored.
            for (int i = 0; i < bones.Length; i++)
                if (bones[i]?.Name is { } name) boneIndexByName.TryAdd(name, i);

            // Vertex counts keyed by bone, shader name and diffuse texture. Each glass part in the
            // report is one key.
            var vertexCounts = new System.Collections.Generic.Dictionary<(int Bone, string Shader, string Texture), int>();
            var pane = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Vector3[]>>();
            var tintAt = new System.Collections.Generic.Dictionary<int, (long Sum, int Count)>();
            var innerTintAt = new System.Collections.Generic.Dictionary<int, (long Sum, int Count)>();
            // Only main slots of the display band are read, so other LOD bands do not inflate the
            // counts.
            var glassSlots = analysis.Slots.Where(s => s.Main && s.Band == analysis.DisplayBand && s.Geometry.Shader is not null).ToList();
            Vector3 center = CenterOf(yft);   // the body center, for deciding which side a glass bone's faces look
            var doubled = DoubledBones(glassSlots, center);
            foreach (var s in glassSlots)
            {
                var vd = LiveryEngine.VertexDataOf(s.Geometry);
                if (vd is null) continue;
                string shader = LiveryEngine.ShaderName(s.Geometry.Shader);
                string texture = LiveryEngine.TextureName(s.Geometry.Shader, DiffuseSampler);
                var vertexBones = LiveryEngine.VertexBones(s, vd);
                // Every vertex of every slot is counted, not only glass. That lets Report list
                // non-glass parts that share a window bone.
                foreach (int id in vertexBones) { var k = (id, shader, texture); vertexCounts[k] = vertexCounts.GetValueOrDefault(k) + 1; }
                // Misnamed glass is measured as glass here, so a pane under a made-up shader still
                // shows its tint and triangles.
                if (IsGlass(shader) || LooksLikeWrongGlass(shader))
                {
                    int tintOffset = TintOffset(vd);
                    var inner = InnerOf(s, vd, vertexBones, doubled, center);
                    for (int v = 0; v < vertexBones.Length; v++)
                    {
                        var target = inner[v] ? innerTintAt : tintAt;
                        var (sum, count) = target.GetValueOrDefault(vertexBones[v]);
                        // With no byte colour the vertex adds 0 but still counts, so such glass
                        // reads as untinted rather than unknown.
                        target[vertexBones[v]] = (sum + (tintOffset >= 0 ? vd.VertexBytes[v * vd.VertexStride + tintOffset] : 0), count + 1);
                    }
                    var transform = LiveryEngine.Transform(s);
                    var ids = s.Geometry.IndexBuffer.Indices;
                    for (int i = 0; i + 2 < ids.Length; i += 3)
                    {
                        int ia = ids[i], ib = ids[i + 1], ic = ids[i + 2];
                        if (ia >= vertexBones.Length || ib >= vertexBones.Length || ic >= vertexBones.Length) continue;
                        // A triangle is filed under its first vertex's bone, even when it
                        // straddles bones. GlassLikeTris instead drops such triangles.
                        int bn = vertexBones[ia];
                        if (!pane.TryGetValue(bn, out var item)) pane[bn] = item = [];
                        item.Add([TransformedAt(vd, ia, transform), TransformedAt(vd, ib, transform), TransformedAt(vd, ic, transform)]);
                    }
                }
            }

            // The physics children and the composite's collision children are matched by position.
            // Report looks up both with the same index.
            var physChildren = frag.PhysicsLODGroup?.PhysicsLOD1?.Children?.data_items ?? [];
            var composite = frag.PhysicsLODGroup?.PhysicsLOD1?.Bound as BoundComposite;
            var shatter = new System.Collections.Generic.Dictionary<int, FragVehicleGlassWindows.Window>();
            foreach (var w in frag.VehicleGlassWindows?.Windows ?? [])
                if (w is not null) shatter.TryAdd(w.ItemID, w);

            // Glass on bones that are not named like windows, one row per bone and shader.
            var loose = new System.Collections.Generic.List<LooseGlass>();
            foreach (var ((bone, shader, _), vertices) in vertexCounts)
            {
                // Only glass on bones named neither window* nor windscreen* is listed as loose.
                // Window-named bones get their own report.
                if (!(IsGlass(shader) || LooksLikeWrongGlass(shader)) || bone < 0 || bone >= bones.Length) continue;
                string name = bones[bone]?.Name ?? "";
                if (name.StartsWith("window", StringComparison.OrdinalIgnoreCase) || name.StartsWith("windscreen", StringComparison.OrdinalIgnoreCase)) continue;
                string kind = DoorWindow.ContainsKey(name) ? "door"
                    : name.Contains("light", StringComparison.OrdinalIgnoreCase) || name.Contains("indicator", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("siren", StringComparison.OrdinalIgnoreCase) ? "lamp" : "body";
                int at = loose.FindIndex(l => l.Bone == name && l.Shader == shader);
                // Rows merge by bone name and shader, adding up vertices across textures and
                // across bones that share a name.
                if (at >= 0) loose[at] = loose[at] with { Vertices = loose[at].Vertices + vertices };
                else loose.Add(new LooseGlass(name, bone, kind, shader, vertices, Fraction(tintAt, bone), Fraction(innerTintAt, bone)));
            }

            // The planned renames, so each misnamed bone can say what it should be.
            var plan = PlanNameFixes(yft, System.Linq.Enumerable.ToDictionary(pane, kv => kv.Key, kv => kv.Value));
            var fixOf = System.Linq.Enumerable.ToDictionary(plan.Bones, b => b.Bone, b => (b.From, b.To));
            var reports = new System.Collections.Generic.List<WindowReport>();
            var taken = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Stock windows come first, then every other window-named bone. The case-insensitive
            // taken set makes a stock entry win over the extra with the same name.
            foreach (var (bone, label, door) in Known.Concat(ExtraWindows(bones)))
            {
                if (!taken.Add(bone)) continue;                          // two entries sharing one bone name
                bool boneExists = boneIndexByName.TryGetValue(bone, out int i);
                // A door only counts as present when its bone exists and at least one vertex of
                // some slot is drawn by it.
                bool doorThere = door is not null && boneIndexByName.TryGetValue(door, out int di) && vertexCounts.Keys.Any(k => k.Bone == di);
                if (!boneExists && !doorThere) continue;
                // Triangles drawn by the door bone, which InPane tests against this window's pane.
                System.Collections.Generic.List<Vector3[]> doorGlass = doorThere ? pane.GetValueOrDefault(boneIndexByName[door!]) ?? [] : [];   // glass bound on the door bone instead
                var report = boneExists
                    ? Report(bone, label, door, doorThere, i, bones, vertexCounts, physChildren, composite, shatter, pane.GetValueOrDefault(i) ?? [], doorGlass, Fraction(tintAt, i), Fraction(innerTintAt, i))
                    : Missing(bone, label, door, doorThere, doorGlass.Count);
                // A planned rename comes first in the issue list. Otherwise a name that differs
                // from the stock one only in case gets the same kind of warning.
                if (boneExists && fixOf.TryGetValue(i, out var was))
                    report = report with { Issues = [new WindowIssue("warn", $"Bone \"{was.From}\" should be {was.To}."), .. report.Issues] };
                else if (boneExists && bones[i]?.Name is { } actual && !string.Equals(actual, bone, StringComparison.Ordinal)
                         && string.Equals(actual, bone, StringComparison.OrdinalIgnoreCase))
                    report = report with { Issues = [new WindowIssue("warn", $"Bone \"{actual}\" should be {bone}."), .. report.Issues] };
                reports.Add(report);
            }
            // Loose glass is listed largest first, by vertex count.
            loose.Sort((a, b) => b.Vertices.CompareTo(a.Vertices));
            // WindowCrashCount counts distinct shatter rows, not windows, so rows for non-window
            // children are included.
            return new WindowsInspection(LiveryEngine.ModelName(fileName), reports, loose, shatter.Count, OrderOf(yft), plan.Count);
        }
    }

    // Every bone named like a window, labelled with its own name (the stock ones are already listed).
    private static System.Collections.Generic.IEnumerable<(string Bone, string Label, string? Door)> ExtraWindows(Bone[] bones)
        => bones.Where(b => b?.Name is not null && (b.Name.StartsWith("window_", StringComparison.OrdinalIgnoreCase) || b.Name.StartsWith("windscreen", StringComparison.OrdinalIgnoreCase)))
            .Select(b => (b.Name.ToLowerInvariant(), b.Name, null as string));

    private static WindowReport Missing(string bone, string label, string? door, bool doorThere, int onDoor)
    {
        var issues = new System.Collections.Generic.List<WindowIssue>
        {
            new("bad", doorThere
                ? $"No {bone} bone, but {door} is there: this door's glass can't roll down or smash on its own."
                : $"No {bone} bone: this glass can't smash on its own."),
        };
        if (onDoor > 0)
            issues.Add(new WindowIssue("bad", $"Its glass ({onDoor} triangles) is on {door} instead, so it stays up and never breaks."));
        // A missing window has index -1, no physics part, no crash map and "missing" collision
        // fit. Only its door and the door's glass triangles are filled in.
        return new(bone, label, -1, null, door, 0, 0, [], -1, false, "none", null, false, 0, 0, null, null, "missing", issues);
    }

    private sealed record NamePlan(System.Collections.Generic.IReadOnlyList<(int Bone, string From, string To)> Bones,
        System.Collections.Generic.IReadOnlyList<(ShaderFX Shader, string From, string To)> Shaders)
    {
        /// <summary>
        /// Bone and shader renames together. Inspect reports this total as NamesToFix.
        /// </summary>
        public int Count => Bones.Count + Shaders.Count;
    }

    /// <returns>How many door-glass triangles sit inside this window's pane (well inside its outline and
    /// close to it along X); 0 when fewer than two do.</returns>
    private static int InPane(System.Collections.Generic.List<Vector3[]> pane, System.Collections.Generic.List<Vector3[]> doorGlass)
    {
        // With either list empty there is nothing to compare, so the result is 0 without building
        // a mask.
        if (pane.Count == 0 || doorGlass.Count == 0) return 0;
        var mask = new PaneMask(pane);
        int n = 0;
        foreach (var s in doorGlass)
        {
            var c = (s[0] + s[1] + s[2]) / 3f;
            // A door triangle counts when its centroid lies within 4 cm of the pane's X range and
            // at least 6 cm inside the pane outline seen along X.
            if (c.X >= mask.MinX - Depth && c.X <= mask.MaxX + Depth
                && mask.Inward(c.Y, c.Z) >= Edge) n++;
        }
        // A single matching triangle is treated as noise, so the count is returned only from 2
        // upwards.
        return n < 2 ? 0 : n;
    }

    /// <summary>Is (y,z) inside this triangle, seen along X (either winding)?</summary>
    private static bool Inside(float y, float z, Vector3[] t)
    {
        static float Cross(float ay, float az, float by, float bz, float py, float pz) => (by - ay) * (pz - az) - (bz - az) * (py - ay);
        float d1 = Cross(t[0].Y, t[0].Z, t[1].Y, t[1].Z, y, z), d2 = Cross(t[1].Y, t[1].Z, t[2].Y, t[2].Z, y, z), d3 = Cross(t[2].Y, t[2].Z, t[0].Y, t[0].Z, y, z);
        // All three edge tests agree in sign for a point inside, whichever way the triangle winds.
        // Points exactly on an edge count as inside.
        return (d1 >= 0 && d2 >= 0 && d3 >= 0) || (d1 <= 0 && d2 <= 0 && d3 <= 0);
    }

    /// <summary>A pane drawn onto a Y/Z grid of <see cref="Cell"/> squares; each covered cell knows how
    /// far it lies from the pane's outline.</summary>
    private sealed class PaneMask
    {
        /// <summary>
        /// The cost of a diagonal step in cell units, approximately the square root of two.
        /// </summary>
        private const float Diagonal = 1.4142f;
        private readonly int _w, _h;
        private readonly float _y0, _z0;
        private readonly float[] _dist;

        /// <summary>
        /// The pane's X extent is recorded so InPane can test depth along X. The mask itself is
        /// only two-dimensional.
        /// </summary>
        public float MinX { get; } = float.MaxValue;
        public float MaxX { get; } = float.MinValue;

        public PaneMask(System.Collections.Generic.List<Vector3[]> tris)
        {
            float minY = float.MaxValue, maxY = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var tri in tris)
                foreach (var v in tri)
                {
                    MinX = Math.Min(MinX, v.X); MaxX = Math.Max(MaxX, v.X);
                    minY = Math.Min(minY, v.Y); maxY = Math.Max(maxY, v.Y);
                    minZ = Math.Min(minZ, v.Z); maxZ = Math.Max(maxZ, v.Z);
                }
            // One empty cell is left before the lowest Y and Z, and the grid is three cells wider
            // than the span, so the pane border has uncovered cells around it.
            _y0 = minY - Cell;
            _z0 = minZ - Cell;
            // Example: a pane 1.0 m long in Y needs 1.0 / 0.005 + 3 = 203 columns. The cap of 1200
            // columns is about 6 m.
            _w = Math.Min(1200, (int)((maxY - minY) / Cell) + 3);
            _h = Math.Min(1200, (int)((maxZ - minZ) / Cell) + 3);

            var covered = new bool[_w * _h];
            foreach (var t in tris)
            {
                int yLo = Math.Max(0, (int)((Math.Min(t[0].Y, Math.Min(t[1].Y, t[2].Y)) - _y0) / Cell));
                // Each triangle tests only the cells of its own Y/Z bounding box, widened by one
                // cell, and marks a cell when the cell's centre lies inside.
                int yHi = Math.Min(_w - 1, (int)((Math.Max(t[0].Y, Math.Max(t[1].Y, t[2].Y)) - _y0) / Cell) + 1);
                int zLo = Math.Max(0, (int)((Math.Min(t[0].Z, Math.Min(t[1].Z, t[2].Z)) - _z0) / Cell));
                int zHi = Math.Min(_h - 1, (int)((Math.Max(t[0].Z, Math.Max(t[1].Z, t[2].Z)) - _z0) / Cell) + 1);
                for (int z = zLo; z <= zHi; z++)
                    for (int y = yLo; y <= yHi; y++)
                        if (!covered[z * _w + y] && Inside(_y0 + (y + 0.5f) * Cell, _z0 + (z + 0.5f) * Cell, t))
                            covered[z * _w + y] = true;
            }

            // Chamfer distance: 0 outside the pane, cells to the nearest outside cell within it.
            _dist = new float[_w * _h];
            // Uncovered cells start at 0 and covered ones at the largest float, so the two passes
            // below fill covered cells with their distance to the nearest uncovered cell.
            for (int i = 0; i < _dist.Length; i++) _dist[i] = covered[i] ? float.MaxValue : 0f;
            // The forward pass takes its minimum from the left, lower and two lower diagonal
            // neighbours. The backward pass does the same from the opposite neighbours, and the
            // two together give the full chamfer distance.
            for (int z = 0; z < _h; z++)
                for (int y = 0; y < _w; y++)
                {
                    int i = z * _w + y;
                    if (_dist[i] == 0f) continue;
                    float d = _dist[i];
                    if (y > 0) d = Math.Min(d, _dist[i - 1] + 1f);
                    if (z > 0) d = Math.Min(d, _dist[i - _w] + 1f);
                    if (y > 0 && z > 0) d = Math.Min(d, _dist[i - _w - 1] + Diagonal);
                    if (y < _w - 1 && z > 0) d = Math.Min(d, _dist[i - _w + 1] + Diagonal);
                    _dist[i] = d;
                }
            for (int z = _h - 1; z >= 0; z--)
                for (int y = _w - 1; y >= 0; y--)
                {
                    int i = z * _w + y;
                    if (_dist[i] == 0f) continue;
                    float d = _dist[i];
                    if (y < _w - 1) d = Math.Min(d, _dist[i + 1] + 1f);
                    if (z < _h - 1) d = Math.Min(d, _dist[i + _w] + 1f);
                    if (y < _w - 1 && z < _h - 1) d = Math.Min(d, _dist[i + _w + 1] + Diagonal);
                    if (y > 0 && z < _h - 1) d = Math.Min(d, _dist[i + _w - 1] + Diagonal);
                    _dist[i] = d;
                }
        }

        /// <summary>How far (y,z) lies inside the pane's outline, in metres; 0 outside it.</summary>
        public float Inward(float y, float z)
        {
            // Points outside the grid are treated as outside the pane.
            int cy = (int)((y - _y0) / Cell);
            int cz = (int)((z - _z0) / Cell);
            if (cy < 0 || cz < 0 || cy >= _w || cz >= _h) return 0f;
            // The distance in cells times the cell size. Example: 12 cells gives 0.06 m, exactly
            // the Edge needed to count as inside.
            return _dist[cz * _w + cy] * Cell;
        }
    }

    /// <summary>
    /// Builds the issue list for one existing window bone. It checks glass layers, door glass,
    /// extra shaders, parent, tint, physics and collision fit, and crash data, appending findings
    /// in that order.
    /// </summary>
    private static WindowReport Report(string bone, string label, string? door, bool doorThere,
        int bi, Bone[] bones, System.Collections.Generic.Dictionary<(int Bone, string Shader, string Texture), int> counts,
        FragPhysTypeChild[] children, BoundComposite? bound,
        System.Collections.Generic.Dictionary<int, FragVehicleGlassWindows.Window> shatter,
        System.Collections.Generic.List<Vector3[]> pane, System.Collections.Generic.List<Vector3[]> doorGlass,
        float tint, float innerTint)
    {
        int onPane = InPane(pane, doorGlass);
        var issues = new System.Collections.Generic.List<WindowIssue>();
        var b = bones[bi];
        // A parent index out of range, or a negative one, gives a null parent, which the later
        // warning prints as "nothing".
        string? parent = b.ParentIndex >= 0 && b.ParentIndex < bones.Length ? bones[b.ParentIndex]?.Name : null;

        var parts = counts.Where(p => p.Key.Bone == bi).Select(p => new WindowPart(p.Key.Shader, p.Value, p.Key.Texture)).OrderByDescending(p => p.Vertices).ToList();
        // Only the exact outer and inner shader names count as glass vertices. Misnamed glass
        // shows up among the parts below instead.
        int glassVerts = parts.Where(p => p.Shader == Outer).Sum(p => p.Vertices);
        int innerVerts = parts.Where(p => p.Shader == InnerShader).Sum(p => p.Vertices);

        // Only window_ bones can be under a door, and the middle windows ending in "m" never are.
        bool underDoor = bone.StartsWith("window_", StringComparison.OrdinalIgnoreCase)
            && !bone.EndsWith("m", StringComparison.OrdinalIgnoreCase) && UnderDoor(bones, bi);
        bool windscreen = bone.Equals("windscreen", StringComparison.OrdinalIgnoreCase);

        // Exactly one glass-layer finding is added: no glass at all, only inner, or only outer.
        if (glassVerts == 0 && innerVerts == 0)
            issues.Add(new WindowIssue("bad", "No glass on this bone (vehicle_vehglass): there's nothing to roll down or smash."));
        else if (glassVerts == 0)
            issues.Add(new WindowIssue("bad", "Only inner glass here: from outside the window looks empty and the tint doesn't show."));
        else if (innerVerts == 0)
            issues.Add(new WindowIssue("info", "No inner glass (vehicle_vehglass_inner). Fine: many stock cars have none."));

        // Door glass inside this pane is an error. Door glass beside the pane is only noted, and
        // only for windows under a door.
        if (onPane > 0)
            issues.Add(new WindowIssue("bad", $"Part of this pane ({onPane} triangles) is on {door}, not {bone}: that piece stays up when the window drops and never breaks."));
        else if (doorGlass.Count > 0 && underDoor)
            issues.Add(new WindowIssue("info", $"{door} has its own fixed glass beside the pane (quarter glass or mirror). It stays when the window drops, as in stock cars."));

        foreach (var p in parts.Where(p => p.Shader is not Outer and not InnerShader))
        {
            // Badges and decal shaders are expected on glass and are only noted. Any other
            // non-glass shader on the bone gets a warning.
            bool fine = p.Shader is "vehicle_badges" or "vehicle_decal" or "vehicle_decal2";
            issues.Add(fine
                ? new WindowIssue("info", $"{p.Shader} ({p.Vertices} vertices) sits on the glass: it goes with it when the glass drops or smashes.")
                : new WindowIssue("warn", $"{p.Shader} ({p.Vertices} vertices) is on {bone} too: it {(underDoor ? "slides down and " : "")}vanishes with the glass when it smashes."));
        }
        // Checked only when the door bone exists with geometry, and it compares the direct parent
        // only. A window under a door several levels up still gets this warning.
        if (door is not null && doorThere && !string.Equals(parent, door, StringComparison.OrdinalIgnoreCase))
            issues.Add(new WindowIssue("warn", $"Hangs off {parent ?? "nothing"}, not {door}: it can't roll down and stays put when the door opens."));

        if (glassVerts > 0)
        {
            // Tint findings apply only when there is outer glass. Example: a side window at 0.29
            // gets "Takes 29%", and at 0.03 it gets the untinted warning.
            if (windscreen && tint > 0.05f)
                issues.Add(new WindowIssue("warn", $"The front windscreen takes {Percent(tint)} of the shop tint. Stock cars keep it clear."));
            else if (!windscreen && tint < 0.05f)
                issues.Add(new WindowIssue("warn", "Its glass is marked untinted: the shop tint doesn't reach it."));
            else if (tint < 0.95f && !windscreen)
                issues.Add(new WindowIssue("info", $"Takes {Percent(tint)} of the shop tint (stock windows take all of it)."));
        }

        if (innerTint > 0.05f)
            issues.Add(new WindowIssue("warn", $"Its inner layer takes {Percent(innerTint)} of the tint too: from inside the car you look through tinted glass. Only the outer layer should take it."));

        // The physics child is found by matching its BoneTag to this bone's tag. The collision
        // child is taken from the same index in the composite.
        int pi = Array.FindIndex(children, c => c?.BoneTag == b.Tag);
        var shape = pi >= 0 && bound?.Children?.data_items is { } cs && pi < cs.Length ? cs[pi] : null;
        bool shapeThere = shape is not null;
        string? armor = null, armorMats = null;
        // The fit is computed even without physics. A null shape yields "missing", which the
        // report carries as is.
        string colFit = ColFitOf(shape, pane);
        if (pi < 0)
            issues.Add(new WindowIssue("bad", "No physics part for this bone: the game can't smash it."));
        else if (!shapeThere)
            issues.Add(new WindowIssue("warn", "Its physics part has no collision: shots pass through without breaking it."));
        else
        {
            var mats = MaterialsOf(shape);
            // The first glass-class material is preferred, then the first material of any kind.
            // With no materials the default byte 0 gives "solid".
            armor = ArmorOf(mats.FirstOrDefault(m => m is >= GlassWeak and <= GlassOpaque, mats.FirstOrDefault()));
            armorMats = string.Join(", ", mats.Select(MaterialName));
            if (armor == "solid")
                issues.Add(new WindowIssue("bad", $"Its collision is {armorMats}, not glass: bullets hit it like the body and it never smashes."));
            else if (armor == "bulletproof")
                issues.Add(new WindowIssue("info", "Bulletproof glass (CAR_GLASS_BULLETPROOF): shots don't smash it."));
            else if (armor == "opaque")
                issues.Add(new WindowIssue("info", "Opaque glass (CAR_GLASS_OPAQUE): it smashes, but shots and sight don't pass through."));
            // A mismatch is only flagged when the bone has glass to compare against. A non-mesh
            // shape gets the stronger "bad" level.
            if (colFit == "bad" && glassVerts + innerVerts > 0)
                issues.Add(shape is BoundGeometry
                    ? new WindowIssue("warn", "Collision shape doesn't match the glass mesh: rebuild it from the glass.")
                    : new WindowIssue("bad", "Collision is a box/primitive, not a glass mesh: rebuild it from the glass."));
        }

        string crash = "none";
        string? crashSize = null;
        // The crash state comes from the shatter row whose ItemID equals this bone's physics child
        // index.
        if (pi >= 0 && shatter.TryGetValue(pi, out var win))
        {
            // "full" needs both ShatterMapWidth and ItemDataCount above 1. The stub written by
            // EnsureCrashWindow therefore reads "empty".
            crash = win.ShatterMapWidth > 1 && win.ItemDataCount > 1 ? "full" : "empty";
            crashSize = $"{win.ShatterMapWidth}×{win.ItemDataCount}";
        }
        if (glassVerts + innerVerts > 0 && pi >= 0)
            issues.Add(crash switch
            {
                "full" => new WindowIssue("info", "Crack pattern stored (" + crashSize + ")."),
                "empty" => new WindowIssue("info", "Crack pattern is an empty stub (ZModeler export): the game cracks it its own way."),
                _ => new WindowIssue("info", "No crack pattern stored: the game makes one when it breaks, like most add-on cars."),
            });

        return new WindowReport(bone, label, bi, parent, door, glassVerts, innerVerts, parts, pi, shapeThere, crash, crashSize, underDoor, tint, innerTint, armor, armorMats, colFit, issues);
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 0.125 shows as "12%" and 0.29 shows as "29%".
    /// </summary>
    private static string Percent(float f) => Math.Round(f * 100) + "%";

    /// <summary>The outer-glass triangles per bone, which collision is rebuilt from.</summary>
    private static System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Vector3[]>> OuterGlassTris(YftFile yft)
        => GlassLikeTris(yft, outerOnly: true);

    /// <summary>The main-slot window geometry, as vehicle-space triangles grouped by the bone that draws them.</summary>
    /// <param name="outerOnly">Only the outer-glass shader; otherwise every glass or glass-named shader.</param>
    private static System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Vector3[]>> GlassLikeTris(YftFile yft, bool outerOnly = false)
    {
        // Same slot filter as Inspect: main slots of the display band that have a shader.
        var pane = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Vector3[]>>();
        var analysis = LiveryEngine.Analyze(yft);
        foreach (var s in analysis.Slots.Where(s => s.Main && s.Band == analysis.DisplayBand && s.Geometry.Shader is not null))
        {
            string shader = LiveryEngine.ShaderName(s.Geometry.Shader!);
            // With outerOnly only vehicle_vehglass passes. Otherwise real glass and misnamed glass
            // both pass, which is what the rename guess in Apply needs.
            if (outerOnly ? shader != Outer : !(IsGlass(shader) || LooksLikeWrongGlass(shader))) continue;
            var vd = LiveryEngine.VertexDataOf(s.Geometry);
            if (vd is null) continue;
            // BonesOf uses the slot's own bone for every vertex when it has one, unlike Inspect,
            // which always reads per-vertex bones.
            var vertexBones = BonesOf(s, vd);
            var transform = LiveryEngine.Transform(s);
            var ids = s.Geometry.IndexBuffer.Indices;
            for (int i = 0; i + 2 < ids.Length; i += 3)
            {
                int a = ids[i], b = ids[i + 1], c = ids[i + 2];
                if (a >= vertexBones.Length || b >= vertexBones.Length || c >= vertexBones.Length) continue;
                // Triangles whose three vertices belong to different bones are dropped, so rebuilt
                // collision never takes in a neighbouring part.
                if (vertexBones[a] != vertexBones[b] || vertexBones[b] != vertexBones[c]) continue;   // never straddle bones
                int bn = vertexBones[a];
                if (!pane.TryGetValue(bn, out var tris)) pane[bn] = tris = [];
                tris.Add([TransformedAt(vd, a, transform), TransformedAt(vd, b, transform), TransformedAt(vd, c, transform)]);
            }
        }
        return pane;
    }

    // ── the write ────────────────────────────────────────────────────────────

    /// <summary>Compiles the glass page's plan into new data.</summary>
    public static WindowsResult Apply(System.Collections.Generic.IReadOnlyList<(string Path, byte[] Data)> yfts, WindowsEdit edit)
    {
        // A request with no tint, no armour and every switch off is rejected before anything is
        // loaded.
        if ((edit.Tint?.Count ?? 0) == 0 && (edit.Armor?.Count ?? 0) == 0 && !edit.ClearInner && !edit.GlassLast && !edit.RebuildCollision && !edit.FixNames)
            throw new InvalidOperationException("Nothing changed yet.");
        // Shares the gate with Inspect. All files are edited and saved inside one lock.
        lock (LiveryEngine.Gate)
        {
            var files = new System.Collections.Generic.List<LiveryFile>();
            var notes = new System.Collections.Generic.List<string>();
            foreach (var (name, original) in yfts)
            {
                var yft = LiveryEngine.Load(original, name);
                // The requests are copied into case-insensitive dictionaries for each file, so
                // renames can rekey them without touching the caller's or another file's maps.
                var tintByBone = new System.Collections.Generic.Dictionary<string, float>(edit.Tint ?? [], StringComparer.OrdinalIgnoreCase);
                var armorByBone = new System.Collections.Generic.Dictionary<string, string>(edit.Armor ?? [], StringComparer.OrdinalIgnoreCase);

                // Names first, so the tint and armour asked for under the old bone names still land.
                if (edit.FixNames)
                {
                    // Misnamed glass is included, so a bone whose glass uses a made-up shader can
                    // still be guessed from its position. Shader renames are applied afterwards
                    // with the bones.
                    var namePlan = PlanNameFixes(yft, GlassLikeTris(yft, false));
                    if (namePlan.Count > 0)
                    {
                        ApplyNameFixes(yft, namePlan);
                        notes.Add($"{name}: fixed {namePlan.Bones.Count} bone name{(namePlan.Bones.Count == 1 ? "" : "s")} and {namePlan.Shaders.Count} glass shader{(namePlan.Shaders.Count == 1 ? "" : "s")}.");
                        if (tintByBone.Count > 0 || armorByBone.Count > 0)
                        {
                            // Maps each old bone name to its new one. Tint or armour requested as
                            // "win_lf" then applies to the bone now called window_lf.
                            var fix = namePlan.Bones.ToDictionary(b => b.From, b => b.To, StringComparer.OrdinalIgnoreCase);
                            tintByBone = RemapKeys(tintByBone, fix);
                            armorByBone = RemapKeys(armorByBone, fix);
                        }
                    }
                }

                // Tint values are fractions (0.30 = 30% of full tint), written as a 0-255 byte.
                var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? [];
                // Example: a requested 0.2 becomes round(0.2 × 255) = 51. Values outside 0..1 are
                // clamped first, so 1.4 writes 255.
                var targets = new System.Collections.Generic.Dictionary<int, byte>();   // bone -> byte to write
                for (int i = 0; i < bones.Length; i++)
                {
                    string? boneName = bones[i]?.Name;
                    if (boneName is not null && tintByBone.TryGetValue(boneName, out float f))
                        targets[i] = (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255);
                }
                // The outer layer gets the bone's tint; the inner layer is cleared wherever the bone is
                // tinted, or everywhere when ClearInner is set.
                int missed = 0;
                // Vertex bytes are touched only when some bone has a tint target or ClearInner is
                // set.
                if (targets.Count > 0 || edit.ClearInner)
                {
                    var analysis = LiveryEngine.Analyze(yft);
                    Vector3 center = CenterOf(yft);
                    // Unlike Inspect, all slots are passed here, so every band and non-main slot
                    // takes part in the two-sided test.
                    var doubled = DoubledBones(analysis.Slots, center);
                    foreach (var s in analysis.Slots)
                    {
                        // Only the two real glass shaders are written. Misnamed glass has already
                        // been renamed when FixNames is on; otherwise it is skipped.
                        if (s.Geometry.Shader is null || !IsGlass(LiveryEngine.ShaderName(s.Geometry.Shader))) continue;
                        var vd = LiveryEngine.VertexDataOf(s.Geometry);
                        if (vd is null) continue;
                        int off = TintOffset(vd);
                        var vertexBones = BonesOf(s, vd);
                        if (off < 0)
                        {
                            // A slot without a byte colour is counted as missed only if one of its
                            // bones was given a tint.
                            if (vertexBones.Any(targets.ContainsKey)) missed++;
                            continue;
                        }
                        var inner = InnerOf(s, vd, vertexBones, doubled, center);
                        for (int v = 0; v < vertexBones.Length; v++)
                        {
                            bool hasTarget = targets.TryGetValue(vertexBones[v], out byte b);
                            // Vertices with no target and no ClearInner keep their bytes. Outer
                            // vertices are written only when their bone has a target.
                            if (inner[v] && (hasTarget || edit.ClearInner)) vd.VertexBytes[v * vd.VertexStride + off] = 0;   // both layers add up: only one may hold the colour
                            else if (!inner[v] && hasTarget) vd.VertexBytes[v * vd.VertexStride + off] = b;
                        }
                    }
                }
                if (missed > 0) notes.Add($"{name}: {missed} glass pieces have no vertex colour, so their tint can't be set.");
                // Files are always reordered when GlassLast is set. The "already last" note is
                // added only for the first file.
                if (edit.GlassLast && PutGlassLast(yft) == 0 && name.Equals(yfts[0].Path, StringComparison.OrdinalIgnoreCase)) notes.Add("The glass was already last in the material list.");
                var physChildren = yft.Fragment.PhysicsLODGroup?.PhysicsLOD1?.Children?.data_items ?? [];
                var composite = yft.Fragment.PhysicsLODGroup?.PhysicsLOD1?.Bound as BoundComposite;
                var bounds = composite?.Children?.data_items ?? [];
                // Crash stubs are never added to files ending in "_hi.yft". Their collision and
                // armour are still written.
                bool writeCrash = !name.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase);
                void ApplyArmor(string bone, string mode, int child, Bounds shape)
                {
                    bool bullet = mode == "bulletproof";
                    byte from = MaterialsOf(shape).FirstOrDefault(m => m is >= GlassWeak and <= GlassOpaque);
                    byte type = bullet ? GlassBulletproof : from is >= GlassWeak and <= GlassStrong ? from : StockGlass(bone);
                    EBoundMaterialFlags flags = bullet
                        ? EBoundMaterialFlags.FLAG_SEE_THROUGH
                        : EBoundMaterialFlags.FLAG_SEE_THROUGH | EBoundMaterialFlags.FLAG_SHOOT_THROUGH_FX;
                    SetGlassCollision(shape, type, flags);
                    if (writeCrash && EnsureCrashWindow(yft, child)) notes.Add(name + ": " + bone + " got Crash (empty shatter stub), like ZModeler with no .crash mesh.");
                }

                // Triangles are collected once per file, after the renames and the glass
                // reordering.
                var glassTrisByBone = edit.RebuildCollision ? OuterGlassTris(yft) : null;
                var replaced = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);   // collision rebuilt, armour already in it
                if (edit.RebuildCollision && glassTrisByBone is not null && composite?.Children?.data_items is not null)
                {
                    for (int i = 0; i < bones.Length; i++)
                    {
                        var b = bones[i]; string? bn = b?.Name;
                        // Only bones named window* or windscreen* are rebuilt, and only when they
                        // have outer glass triangles.
                        if (bn is null || (!bn.StartsWith("window", StringComparison.OrdinalIgnoreCase) && !bn.StartsWith("windscreen", StringComparison.OrdinalIgnoreCase))) continue;
                        if (!glassTrisByBone.TryGetValue(i, out var glass) || glass.Count == 0) continue;
                        int pi = Array.FindIndex(physChildren, c => c?.BoneTag == b!.Tag);
                        if (pi < 0 || pi >= bounds.Length || bounds[pi] is null)
                            { notes.Add(name + ": " + bn + " has no physics part, so its collision can't be rebuilt here."); continue; }
                        var oldShape = bounds[pi];
                        // An explicit armour request wins. Otherwise the old shape's glass class
                        // is kept only if it is bulletproof, and everything else becomes "glass".
                        string mode = armorByBone.TryGetValue(bn, out string? ms) ? ms : ArmorOf(MaterialsOf(oldShape).FirstOrDefault(m => m is >= GlassWeak and <= GlassOpaque)) == "bulletproof" ? "bulletproof" : "glass";
                        bool bullet = mode == "bulletproof";
                        // For ordinary glass the old weak, medium or strong class is kept. Opaque
                        // and non-glass shapes fall back to StockGlass by bone name.
                        byte from = MaterialsOf(oldShape).FirstOrDefault(m => m is >= GlassWeak and <= GlassStrong);
                        // Example: an old CAR_METAL shape on window_lf with no request becomes
                        // CAR_GLASS_WEAK, and one on windscreen becomes CAR_GLASS_STRONG.
                        byte type = bullet ? GlassBulletproof : from != 0 ? from : StockGlass(bn);
                        EBoundMaterialFlags flags = bullet
                            ? EBoundMaterialFlags.FLAG_SEE_THROUGH
                            : EBoundMaterialFlags.FLAG_SEE_THROUGH | EBoundMaterialFlags.FLAG_SHOOT_THROUGH_FX;
                        // The replacement takes the old shape's frame and flags and is written
                        // back into the bounds array at the same index.
                        bounds[pi] = BuildGlassBound(glass, type, flags, oldShape, edit.CollisionInflate);
                        if (writeCrash && EnsureCrashWindow(yft, pi)) notes.Add(name + ": " + bn + " got Crash (empty shatter stub), like ZModeler with no .crash mesh.");
                        // Recorded so the armour loop below does not overwrite the material just
                        // built into this shape.
                        replaced.Add(bn);
                    }
                    if (replaced.Count > 0)
                    {
                        // The composite gets the bounds array back and refreshes its child boxes,
                        // child transforms and BVH, so its derived data matches the new shapes.
                        composite!.Children!.data_items = bounds;
                        composite.UpdateChildrenBounds();
                        composite.UpdateChildrenTransformations();
                        composite.BuildBVH();
                        notes.Add($"{name}: rebuilt collision for {replaced.Count} window{(replaced.Count == 1 ? "" : "s")} from the glass mesh.");
                    }
                }

                // Armour for the bones whose collision was not rebuilt above.
                foreach (var (bone, mode) in armorByBone)
                {
                    if (replaced.Contains(bone)) continue;   // armour already in the rebuilt shape
                    // Matched case-insensitively after any renames. An armour request for a bone
                    // the file lacks is ignored silently.
                    var b = bones.FirstOrDefault(x => string.Equals(x?.Name, bone, StringComparison.OrdinalIgnoreCase));
                    if (b is null) continue;
                    // The physics child is found by bone tag, as in Report. A child index past the
                    // bounds array is treated as having no shape.
                    int pi = Array.FindIndex(physChildren, c => c?.BoneTag == (b as Bone)!.Tag);
                    var shape = pi >= 0 && pi < bounds.Length ? bounds[pi] : null;
                    if (shape is null)
                        { notes.Add(name + ": " + bone + " has no physics part, so it can't be made to smash here. Give it one in ZModeler."); continue; }
                    ApplyArmor(bone, mode, pi, shape);
                }
                // Only the file name is kept from the input path, and the saved bytes come from
                // the edited fragment.
                files.Add(new LiveryFile(Path.GetFileName(name), yft.Save()));
            }
            // This note depends only on the file names passed in and is added once per Apply.
            if (!yfts.Any(y => y.Path.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase))) notes.Add("No _hi.yft was opened with the car. Add it so the glass acts the same up close.");
            return new WindowsResult(files, notes);
        }
    }
}
