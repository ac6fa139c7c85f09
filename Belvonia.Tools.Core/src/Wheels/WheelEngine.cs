/*
 * Reads a vehicle fragment and, for every bone named as a wheel, measures the drawn tyre, the
 * wheel's collider and how deep the rest of the collision reaches into it, adding readable notes
 * when these disagree. Inspect and Collision both load the model and rebuild bone transforms under
 * LiveryEngine.Gate, then share the private measuring helpers. Collision children and bounds are
 * paired by array index, and a child is tied to its bone through BoneTag. The private editing
 * helpers take a pose map keyed by bone index: each entry holds a world offset, a turn and a pivot
 * flag. They move skinned vertices, bones and physics children, resize wheel colliders, or push
 * the body's collision clear of every wheel.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Belvonia.Tools.Core.Livery;
using CodeWalker.GameFiles;
using SharpDX;
using static Belvonia.Tools.Core.Livery.LiveryEngine;

namespace Belvonia.Tools.Core.Wheels;

// Wheels, as the game really has them.
//
// A wheel is two things: the mesh that is drawn and the collider the physics
// uses. They are separate, and they do not have to agree in size.
//
// So a wheel exposes the radius it HAS drawn, the radius its collider HAS, and
// how far the body's collision reaches into it.
public static class WheelEngine
{
    /// <summary>
    /// Groups: 1 is the side (l or r), 2 the axle (f, m or r), 3 an optional number. For example
    /// "wheel_lf" gives l, f and an empty group 3, and "WHEEL_RM2" gives R, M and 2, because case
    /// is ignored.
    /// </summary>
    private static readonly Regex WheelName = new(
        @"^wheel_([lr])([fmr])(\d*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Everything that hangs off the hub: brakes, suspension and whatever else
    // the asset names by corner.
    private static readonly Regex CornerName = new(
        @"^(?:wheel|hub|suspension|brake|brakes)_([lr])([fmr])(\d*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // ------------------------------------------------------------------ inspect
    // One entry per wheel bone, plus the body's collision with the wheels left out.
    public static WheelReport Inspect(byte[] yftData, string yftName)
    {
        // Loading, transform building and analysis all run under the shared gate, so this work is
        // serialised with Collision and any other holder of that lock.
        lock (LiveryEngine.Gate)
        {
            var (yft, _, bones, analysis) = Open(yftData, yftName);
            var wheels = bones.Where(b => b?.Name is not null && WheelName.IsMatch(b.Name)).Select(b => b!).ToList();
            // Only the first physics LOD present is measured, which is PhysicsLOD1 whenever it
            // exists.
            var physics = Physics(yft).FirstOrDefault();

            var (chassis, body) = CollisionOf(yft, bones);
            return new WheelReport(
                wheels.Select(b => Describe(b, bones, analysis, physics)).ToList(),
                chassis, body);
        }
    }

    // Each edited wheel's corner (wheel, hub, brake, suspension) is moved out by Offset metres on
    // its own side, and the wheel itself turns by Camber about the car's length and Toe about the
    // upright, in degrees, signed by side so positive toe points the front in and negative camber
    // tips the top in. Edits are applied to the file given, so re-applying to a saved one stacks.
    public static byte[] Save(byte[] yftData, string yftName, WheelSave save)
    {
        lock (LiveryEngine.Gate)
        {
            var (yft, skeleton, bones, analysis) = Open(yftData, yftName);
            var pose = new Dictionary<int, (Vector3 offset, Quaternion delta, bool pivot)>();
            foreach (var bone in bones)
            {
                var corner = bone?.Name is null ? Match.Empty : CornerName.Match(bone.Name);
                if (!corner.Success || WheelFor(bones, corner) is not { } wheel || !save.Wheels.TryGetValue(wheel.Name, out var edit)) continue;
                var side = SideOf(wheel);
                var turn = Quaternion.RotationAxis(Vector3.UnitY, edit.Camber * side * MathF.PI / 180f)
                    * Quaternion.RotationAxis(Vector3.UnitZ, edit.Toe * side * MathF.PI / 180f);
                pose[bone.Index] = (new Vector3(edit.Offset * side, 0f, 0f), turn, bone == wheel);
            }

            // The vertices go first: they turn about each pivot's position before the bones move.
            if (pose.Count > 0)
            {
                MoveVisual(analysis, bones, pose);
                MoveBones(skeleton, bones, pose);
                MovePhysics(yft, skeleton, bones, pose);
            }
            if (save.MatchRadius) MatchRadii(yft, skeleton, bones, analysis);
            if (save.ClearCollision) ClearBody(yft, skeleton, bones, analysis, save.Clearance);
            return yft.Save();
        }
    }

    // Loads the model with its transforms built and its analysis; call under LiveryEngine.Gate.
    private static (YftFile Yft, Skeleton Skeleton, Bone[] Bones, LiveryEngine.Analysis Analysis) Open(byte[] yftData, string yftName)
    {
        var yft = LiveryEngine.Load(yftData, yftName);
        var skeleton = yft.Fragment?.Drawable?.Skeleton;
        var bones = skeleton?.Bones?.Items;
        if (bones is null || bones.Length == 0)
            throw new InvalidDataException("الملف ما فيه عظام.");
        // Describe, Overlap and the save's moves read AbsTransform, so the transforms must be
        // built before any wheel is measured or moved.
        skeleton!.BuildTransformations();
        return (yft, skeleton, bones, LiveryEngine.Analyze(yft));
    }

    // The world box of the body's collision, wheels left out.
    public static float[] Body(byte[] yftData, string yftName) => Collision(yftData, yftName).chassis;

    // Both collision views.
    //
    // The CHASSIS: the world box around every collision child that is not a wheel.
    //
    // The BODY: the edges of that same collision as line segments, six floats
    // each, thinned to about four thousand polygons.
    public static (float[] chassis, float[] body) Collision(byte[] yftData, string yftName)
    {
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(yftData, yftName);
            // With no skeleton the bone list is empty, so no collision child is treated as a wheel
            // and everything counts as body.
            var bones = yft.Fragment?.Drawable?.Skeleton?.Bones?.Items ?? Array.Empty<Bone>();
            yft.Fragment?.Drawable?.Skeleton?.BuildTransformations();
            return CollisionOf(yft, bones);
        }
    }

    private static (float[] chassis, float[] body) CollisionOf(YftFile yft, Bone[] bones)
    {
        var lod = Physics(yft).FirstOrDefault();
        var children = lod?.Children?.data_items;
        var composite = (lod?.Bound) as BoundComposite;
        var bounds = composite?.Children?.data_items;
        if (bounds is null)
            return ([], []);

        // Bound i belongs to collision child i, and a child sits on a wheel when its BoneTag is
        // one of these tags.
        var wheelTag = new HashSet<ushort>(
            bones.Where(b => b?.Name is not null && WheelName.IsMatch(b.Name)).Select(b => b.Tag));

        // If the children array is missing or shorter than the bounds, the unmatched bounds count
        // as body.
        bool OnWheel(int i) =>
            children is not null && i < children.Length && children[i] is not null && wheelTag.Contains(children[i].BoneTag);

        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        var found = false;
        var lines = new List<float>();
        var polygons = 0;

        for (var i = 0; i < bounds.Length; i++)
        {
            var child = bounds[i];
            if (child is null || OnWheel(i)) continue;

            // The child's box is in its own frame, so all eight corners are transformed and folded
            // into one box in the composite's frame.
            var boxMin = child.BoxMin;
            var boxMax = child.BoxMax;
            for (var corner = 0; corner < 8; corner++)
            {
                // The low three bits of corner choose min or max for X, Y and Z. For example
                // corner 5 (binary 101) gives maxX, minY, maxZ.
                var p = Vector3.TransformCoordinate(new Vector3(
                    (corner & 1) == 0 ? boxMin.X : boxMax.X,
                    (corner & 2) == 0 ? boxMin.Y : boxMax.Y,
                    (corner & 4) == 0 ? boxMin.Z : boxMax.Z), child.Transform);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                found = true;
            }

            // The first pass only counts drawable polygons, so the second pass can pick a stride
            // before it emits anything.
            if (child is BoundGeometry geometry && geometry.Vertices is not null && geometry.Polygons is not null)
                polygons += geometry.Polygons.Length;
        }

        // Every polygon up to four thousand, and every n-th one beyond that.
        var stride = Math.Max(1, (polygons + 3999) / 4000);
        // For example 10000 polygons give stride (10000 + 3999) / 4000 = 3, so polygons 0, 3, 6
        // and onward are kept, about 3334 in all. The counter runs across every geometry child, so
        // the thinning is even over the whole body.
        var seen = 0;
        for (var i = 0; i < bounds.Length; i++)
        {
            if (bounds[i] is not BoundGeometry geometry || geometry.Vertices is null || geometry.Polygons is null) continue;
            if (OnWheel(i)) continue;

            foreach (var polygon in geometry.Polygons)
            {
                // The counter advances before the null and size check, so skipped polygons still
                // use up their place in the stride.
                if (seen++ % stride != 0) continue;
                var indices = polygon?.VertexIndices;
                if (indices is null || indices.Length < 3) continue;

                // Each polygon gives one segment per edge, including the closing edge from the
                // last index back to the first. A triangle therefore adds 18 floats.
                for (var k = 0; k < indices.Length; k++)
                {
                    var a = indices[k];
                    var b = indices[(k + 1) % indices.Length];
                    // The unsigned cast also rejects negative indices, because they become huge
                    // values.
                    if ((uint)a >= (uint)geometry.Vertices.Length || (uint)b >= (uint)geometry.Vertices.Length) continue;

                    // Geometry vertices are stored relative to CenterGeom, so the centre is added
                    // back before the child's transform.
                    var from = Vector3.TransformCoordinate(geometry.Vertices[a] + geometry.CenterGeom, geometry.Transform);
                    var to = Vector3.TransformCoordinate(geometry.Vertices[b] + geometry.CenterGeom, geometry.Transform);
                    lines.Add(from.X); lines.Add(from.Y); lines.Add(from.Z);
                    lines.Add(to.X); lines.Add(to.Y); lines.Add(to.Z);
                }
            }
        }

        // With no body collision the box is empty rather than the MaxValue and MinValue starting
        // values.
        var chassis = found ? new[] { min.X, min.Y, min.Z, max.X, max.Y, max.Z } : Array.Empty<float>();
        return (chassis, lines.ToArray());
    }

    // ------------------------------------------------------------------ details
    private static WheelInfo Describe(Bone bone, Bone[] bones, Analysis analysis, FragPhysicsLOD? physics)
    {
        var center = bone.AbsTransform.TranslationVector;
        // The quaternion is normalised so the four reported floats form a unit rotation.
        var rotation = Quaternion.RotationMatrix(bone.AbsTransform);
        rotation.Normalize();

        var visual = VisualRadius(bone, bones, analysis, center);
        var collision = CollisionRadius(bone, physics);
        // Overlap is measured against the larger of the two radii, so body collision that reaches
        // either the tyre or its collider is caught.
        var overlap = Overlap(bone, physics, Math.Max(visual, collision));

        var notes = new List<string>();
        // A collider radius of 1 cm or less is treated as no collider at all.
        if (collision <= 0.01f)
            notes.Add("ما فيه كوليجن لهذا الكفر، فاللعبة تخمّن مكانه ويرج.");
        if (overlap > 0.005f)
            notes.Add($"كوليجن الهيكل داخل الكفر بـ {Cm(overlap)} سم. هذا التداخل هو اللي يخليه يرج.");
        // For example a visual radius of 0.36 and a collider of 0.40 pass, since 0.40 > 0.375, and
        // the note reports Cm(0.04) = "4". Both size notes need a visual radius above 5 cm and a
        // real collider.
        if (visual > 0.05f && collision > 0.01f && collision > visual + 0.015f)
            notes.Add($"كوليجن الكفر أكبر من الكفر بـ {Cm(collision - visual)} سم، فيطفّ ويضرب الأرض.");
        if (visual > 0.05f && collision > 0.01f && visual > collision + 0.02f)
            notes.Add($"الكفر أكبر من كوليجنه بـ {Cm(visual - collision)} سم، فيغوص بالأرض ويرج.");

        // Name is non-null and the match succeeds, because Inspect passes only bones that match
        // WheelName.
        var match = WheelName.Match(bone.Name!);
        return new WheelInfo(
            bone.Name!,
            Label(match), Axle(match),
            match.Groups[1].Value.Equals("l", StringComparison.OrdinalIgnoreCase) ? "left" : "right",
            new[] { center.X, center.Y, center.Z },
            new[] { rotation.X, rotation.Y, rotation.Z, rotation.W },
            collision, visual, overlap,
            notes);
    }

    // Skinned meshes with no bone of their own: every vertex follows the posed
    // bone it is weighted to, and its normal turns with it.
    private static void MoveVisual(Analysis analysis, Bone[] bones, Dictionary<int, (Vector3 offset, Quaternion delta, bool pivot)> pose)
    {
        // Only main, skinned slots with no bone of their own are edited. Their vertices are posed
        // one by one, through the bone each vertex is weighted to.
        foreach (var slot in analysis.Slots.Where(s => s.Main && s.Model.HasSkin == 1 && s.Bone < 0))
        {
            var geom = slot.Geometry;
            var vd = VertexDataOf(geom);
            if (vd?.Info is null || !Has(vd.Info, VertexSemantics.Position)) continue;

            // indices[v] is used as the index of the bone that vertex v follows.
            var indices = VertexBones(slot, vd);
            var hasNormal = Has(vd.Info, VertexSemantics.Normal);

            var movedAny = false;
            for (var v = 0; v < vd.VertexCount; v++)
            {
                var i = indices[v];
                if (!Affects(bones, i, pose, out var offset, out var delta, out var center))
                    continue;

                // The offset is applied first and the turn second, about the pivot's moved
                // position. For example center (1,0,0), a point at (1.3,0,0) and a 90° turn about
                // Z give (1,0.3,0).
                var p = ReadVec3(vd, v, VertexSemantics.Position) + offset;
                if (delta != Quaternion.Identity)
                    p = center + Vector3.Transform(p - center, delta);
                WriteVec3(vd, v, VertexSemantics.Position, p);

                // Normals are only turned, never offset, since they are directions.
                if (hasNormal && delta != Quaternion.Identity)
                    WriteVec3(vd, v, VertexSemantics.Normal,
                        Vector3.Transform(ReadVec3(vd, v, VertexSemantics.Normal), delta));

                movedAny = true;
            }

            // The other vertex copies are updated only when some vertex in this geometry changed.
            if (movedAny) Sync(geom, vd);
        }
    }

    private static void MoveBones(Skeleton skeleton, Bone[] bones, Dictionary<int, (Vector3 offset, Quaternion delta, bool pivot)> pose)
    {
        // World rotations are captured before any bone moves, so each pivot's turn is applied to
        // its original rotation.
        var world = new Dictionary<int, Quaternion>();
        foreach (var b in bones)
            if (b is not null) world[b.Index] = Quaternion.RotationMatrix(b.AbsTransform);

        foreach (var b in bones)
        {
            if (b is null || !pose.TryGetValue(b.Index, out var p) || p.offset == Vector3.Zero) continue;
            // A bone whose parent is also posed is skipped, because rebuilding the transforms
            // carries it along with its parent.
            if (b.Parent is not null && pose.ContainsKey(b.Parent.Index)) continue;   // the roots move it

            // The offset is in world space; the bone stores it relative to its parent.
            // TransformNormal uses the inverse of the parent's world matrix, so only the direction
            // and scale are converted and the parent's translation is ignored.
            var local = (b.Parent is not null)
                ? Vector3.TransformNormal(p.offset, Matrix.Invert(b.Parent.AbsTransform))
                : p.offset;
            b.Translation += local;
            b.AnimTranslation = b.Translation;
        }
        // The rebuild must come before the turning pass, which reads each pivot's new world
        // position.
        skeleton.BuildTransformations();

        // TURN the pivot in world space, where it now stands.
        foreach (var b in bones)
        {
            if (b is null || !pose.TryGetValue(b.Index, out var p) || !p.pivot || p.delta == Quaternion.Identity) continue;
            var target = p.delta * world[b.Index];
            target.Normalize();
            // The bone keeps the position the move gave it and takes the turned world rotation.
            SkeletonEdit.Place(b, b.AbsTransform.TranslationVector, target);
        }

        // A second rebuild passes the pivots' turns down to their children.
        skeleton.BuildTransformations();
    }

    private static void MovePhysics(YftFile yft, Skeleton skeleton, Bone[] bones, Dictionary<int, (Vector3 offset, Quaternion delta, bool pivot)> pose)
    {
        // Every physics LOD is moved, not only the first, so all of them stay in step with the
        // bones.
        foreach (var lod in Physics(yft))
        {
            var children = lod.Children?.data_items;
            if (children is null) continue;

            var transforms = lod.FragTransforms?.Matrices;
            var composite = (lod.Bound) as BoundComposite;
            var bounds = composite?.Children?.data_items;

            for (var i = 0; i < children.Length; i++)
            {
                var child = children[i];
                if (child is null || skeleton.BonesMap is null || !skeleton.BonesMap.TryGetValue(child.BoneTag, out var bone)) continue;
                // Only the translation part of the pose reaches physics: the turn and pivot
                // outputs are discarded.
                if (!Affects(bones, bone.Index, pose, out var offset, out _, out _)) continue;
                if (offset == Vector3.Zero) continue;

                // The fragment transform matrix and the bound at the same index are both shifted,
                // so the two stay in agreement.
                if (transforms is not null && i < transforms.Length)
                {
                    var m = transforms[i];
                    m.TranslationVector += offset;
                    transforms[i] = m;
                }

                if (bounds is not null && i < bounds.Length && bounds[i] is { } cb)
                    cb.Position = cb.Position + offset;
            }

            if (composite is not null)
            {
                // After child positions change, the composite's child transforms, bounds and BVH
                // are rebuilt in that order.
                composite.UpdateChildrenTransformations();
                composite.UpdateChildrenBounds();
                composite.BuildBVH();
            }
        }
    }

    // The wheel's collider follows the drawn tyre: the sphere takes the visual
    // radius, never less than its margin, and the box scales with it.
    private static void MatchRadii(YftFile yft, Skeleton skeleton, Bone[] bones, Analysis analysis)
    {
        foreach (var lod in Physics(yft))
        {
            var children = lod.Children?.data_items;
            var bounds = (lod.Bound as BoundComposite)?.Children?.data_items;
            if (children is null || bounds is null) continue;

            for (var i = 0; i < children.Length && i < bounds.Length; i++)
            {
                var child = children[i];
                if (child is null) continue;
                var bound = bounds[i];
                if (bound is null) continue;
                if (skeleton.BonesMap is null || !skeleton.BonesMap.TryGetValue(child.BoneTag, out var bone)) continue;
                if (bone.Name is null || !WheelName.IsMatch(bone.Name)) continue;

                var radius = VisualRadius(bone, bones, analysis, bone.AbsTransform.TranslationVector);
                // A visual radius under 5 cm means no drawn tyre was found under the bone.
                if (radius < 0.05f) continue;                   // nothing to follow
                // A near-zero sphere would make the scale below divide by almost nothing.
                if (bound.SphereRadius < 0.01f) continue;

                // The new radius never drops below the bound's margin plus 1 cm.
                var target = Math.Max(radius, bound.Margin + 0.01f);
                // For example a sphere of 0.30 and a tyre of 0.36 give scale 1.2. The box's half
                // extents grow by 1.2 about its middle, and changes under 1% are skipped.
                var scale = target / bound.SphereRadius;
                if (Math.Abs(scale - 1f) < 0.01f) continue;

                var mid = (bound.BoxMin + bound.BoxMax) * 0.5f;
                var half = (bound.BoxMax - bound.BoxMin) * (0.5f * scale);
                bound.SphereRadius = target;
                bound.BoxMin = mid - half;
                bound.BoxMax = mid + half;
            }

            var composite = lod.Bound as BoundComposite;
            if (composite is not null)
            {
                composite.UpdateChildrenBounds();
                composite.BuildBVH();
            }
        }
    }

    // Pushes the body's collision out of every wheel's reach. Whatever hangs off
    // a corner - the wheel, hub, brake and suspension - is left where it is.
    private static void ClearBody(YftFile yft, Skeleton skeleton, Bone[] bones, Analysis analysis, float margin)
    {
        // Each wheel's reach is the larger of its visual and collider radius plus margin, measured
        // on the first LOD and then applied to every LOD.
        var wheels = new List<(Vector3 center, float radius, int bone)>();
        var physics = Physics(yft).FirstOrDefault();
        foreach (var bone in bones)
        {
            if (bone?.Name is null || !WheelName.IsMatch(bone.Name)) continue;
            var center = bone.AbsTransform.TranslationVector;
            var radius = Math.Max(VisualRadius(bone, bones, analysis, center), CollisionRadius(bone, physics)) + margin;
            wheels.Add((center, radius, (int)bone.Index));
        }
        // With no wheel bones there is nothing to clear, and no bound is touched.
        if (wheels.Count == 0) return;

        foreach (var lod in Physics(yft))
        {
            var composite = lod.Bound as BoundComposite;
            var children = lod.Children?.data_items;
            var bounds = composite?.Children?.data_items;
            if (bounds is null) continue;

            for (var i = 0; i < bounds.Length; i++)
            {
                var child = bounds[i];
                if (child is null) continue;

                // A child counts as on a corner when its owning bone matches CornerName, such as
                // hub_lf or brake_rr. Those parts are left in place.
                var onCorner = children is not null && i < children.Length && children[i] is not null
                    && skeleton.BonesMap is not null
                    && skeleton.BonesMap.TryGetValue(children[i].BoneTag, out var owner)
                    && owner.Name is not null && CornerName.IsMatch(owner.Name);
                if (onCorner) continue;

                if (child is BoundGeometry geometry)
                    PushGeometry(geometry, wheels);
                else
                    PushPrimitive(child, wheels);
            }

            if (composite is not null)
            {
                composite.UpdateChildrenBounds();
                composite.BuildBVH();
            }
        }
    }

    private static void PushGeometry(BoundGeometry geometry, List<(Vector3 center, float radius, int bone)> wheels)
    {
        // The non-short-circuit | makes sure VerticesShrunk is pushed even when Vertices already
        // moved.
        var moved = Push(geometry, geometry.Vertices, wheels) | Push(geometry, geometry.VerticesShrunk, wheels);
        if (!moved) return;

        // Moved vertices change the extents, so the bounds, octants and, for BVH geometry, the
        // tree are rebuilt.
        geometry.CalculateMinMax();
        geometry.CalculateOctants();
        if (geometry is BoundBVH bvh)
            bvh.BuildBVH(true);
    }

    // Every vertex inside a wheel's sphere goes out to its surface, straight
    // away from the hub.
    private static bool Push(Bounds bound, Vector3[] vertices, List<(Vector3 center, float radius, int bone)> wheels)
    {
        if (vertices is null) return false;

        var moved = false;
        for (var i = 0; i < vertices.Length; i++)
        {
            // Vertices are stored relative to CenterGeom and are brought into the composite's
            // frame before being compared with the wheel centres.
            var local = bound is BoundGeometry g ? vertices[i] + g.CenterGeom : Vector3.Zero;
            var before = Vector3.TransformCoordinate(local, bound.Transform);
            var p = before;

            // Wheels are applied in turn to the same point, so a later wheel sees where an earlier
            // one pushed it.
            foreach (var (center, radius, _) in wheels)
            {
                var d = p - center;
                var length = d.Length();
                if (length >= radius) continue;

                // A vertex exactly at the hub has no direction of its own, so it is pushed outward
                // along X on the hub's side. Otherwise, for example, a vertex 0.1 from a hub with
                // reach 0.4 ends up 0.4 away along the same line.
                var direction = length > 1e-5f ? d / length : (center.X >= 0f ? Vector3.UnitX : -Vector3.UnitX);
                p = center + direction * radius;
                moved = true;
            }

            if (p != before)
                vertices[i] = Vector3.TransformCoordinate(p, bound.TransformInv) - ((bound as BoundGeometry)?.CenterGeom ?? Vector3.Zero);
        }
        return moved;
    }

    private static void PushPrimitive(Bounds bound, List<(Vector3 center, float radius, int bone)> wheels)
    {
        var position = bound.Position;
        foreach (var (center, radius, _) in wheels)
        {
            var d = position - center;
            // The primitive is treated as a sphere. For example a reach of 0.45 and a primitive
            // sphere of 0.2 at distance 0.5 move it out to 0.65 along the same line.
            var reach = radius + bound.SphereRadius;
            var length = d.Length();
            // Coincident centres give no direction, so that primitive is left in place.
            if (length >= reach || length < 1e-5f) continue;

            bound.Position = center + d / length * reach;
            position = bound.Position;
        }
    }

    // The nearest posed bone up the chain gives the offset; a pivot up the
    // chain gives the turn and the point it turns about.
    private static bool Affects(Bone[] bones, int index, Dictionary<int, (Vector3 offset, Quaternion delta, bool pivot)> pose,
        out Vector3 offset, out Quaternion delta, out Vector3 center)
    {
        offset = Vector3.Zero;
        delta = Quaternion.Identity;
        center = Vector3.Zero;

        var found = false;
        // Walks from the given bone up through its parents. An index out of range starts from
        // null, and the method returns false.
        for (var b = index >= 0 && index < bones.Length ? bones[index] : null; b is not null; b = b.Parent)
        {
            if (!pose.TryGetValue(b.Index, out var entry)) continue;
            // Only the first posed bone found, the nearest one, sets the offset.
            if (!found) offset = entry.offset;
            found = true;
            // Every pivot found overwrites the turn, so the one closest to the root wins.
            if (entry.pivot)
            {
                delta = entry.delta;
                center = b.AbsTransform.TranslationVector + entry.offset;
            }
        }
        // A posed chain whose offset is zero and whose turn is identity counts as not affected.
        return found && (offset != Vector3.Zero || delta != Quaternion.Identity);
    }

    // The farthest drawn vertex under the wheel bone, measured from the hub.
    private static float VisualRadius(Bone wheel, Bone[] bones, Analysis analysis, Vector3 center)
    {
        var radius = 0f;
        // Checks every main slot's vertices, keeping those whose bone is the wheel or lies beneath
        // it, and returns the largest distance from the hub. It returns 0 when none are found.
        foreach (var slot in analysis.Slots.Where(s => s.Main))
        {
            var vd = VertexDataOf(slot.Geometry);
            if (vd?.Info is null || !Has(vd.Info, VertexSemantics.Position)) continue;

            var indices = VertexBones(slot, vd);
            var transform = Transform(slot);
            for (var v = 0; v < vd.VertexCount; v++)
            {
                if (!Under(bones, indices[v], wheel)) continue;

                var p = ReadVec3(vd, v, VertexSemantics.Position);
                // Some slots carry their own transform, and the vertex is brought through it
                // before the distance is measured.
                if (transform is { } m)
                    p = Vector3.TransformCoordinate(p, m);
                radius = Math.Max(radius, (p - center).Length());
            }
        }
        return radius;
    }

    private static float CollisionRadius(Bone wheel, FragPhysicsLOD? lod)
    {
        var children = lod?.Children?.data_items;
        var bounds = (lod?.Bound as BoundComposite)?.Children?.data_items;
        if (children is null || bounds is null) return 0f;

        // Returns the sphere radius of the first child tagged with the wheel bone. It returns 0
        // when none exists, which Describe reports as a missing collider.
        for (var i = 0; i < children.Length && i < bounds.Length; i++)
        {
            if (children[i] is not null && bounds[i] is not null && children[i].BoneTag == wheel.Tag)
                return bounds[i].SphereRadius;
        }
        return 0f;
    }

    // How deep the rest of the collision reaches into the wheel's sphere.
    private static float Overlap(Bone wheel, FragPhysicsLOD? lod, float radius)
    {
        // Below 5 cm there is no meaningful tyre to test against.
        if (radius < 0.05f) return 0f;

        var children = lod?.Children?.data_items;
        var bounds = (lod?.Bound as BoundComposite)?.Children?.data_items;
        if (bounds is null) return 0f;

        var center = wheel.AbsTransform.TranslationVector;
        var depth = 0f;
        for (var i = 0; i < bounds.Length; i++)
        {
            var bound = bounds[i];
            if (bound is null) continue;
            // The wheel's own collider is left out, so it is never counted as overlapping itself.
            if (children is not null && i < children.Length && children[i]?.BoneTag == wheel.Tag) continue;

            if (bound is BoundGeometry geometry && geometry.Vertices is not null)
            {
                foreach (var vertex in geometry.Vertices)
                {
                    var p = Vector3.TransformCoordinate(vertex + geometry.CenterGeom, geometry.Transform);
                    // Depth is how far inside the sphere the deepest vertex sits. For example
                    // radius 0.4 and a vertex 0.33 from the hub give 0.07, reported as 7 cm.
                    var d = radius - (p - center).Length();
                    if (d > depth) depth = d;
                }
            }
            else
            {
                // Primitives are tested as spheres: the sum of both radii minus the distance
                // between their centres.
                var d = radius + bound.SphereRadius - (bound.Position - center).Length();
                if (d > depth) depth = d;
            }
        }
        return Math.Max(0f, depth);
    }

    private static bool Under(Bone[] bones, int index, Bone wheel)
    {
        // True when the given bone is the wheel or any bone beneath it.
        for (var b = index >= 0 && index < bones.Length ? bones[index] : null; b is not null; b = b.Parent)
        {
            if (b.Index == wheel.Index) return true;
        }
        return false;
    }

    private static Bone? WheelFor(Bone[] bones, Match corner)
    {
        // Builds the corner's side, axle and number into one key. For example "brake_lf" gives
        // "lf", which then finds "wheel_lf" in any case.
        var key = (corner.Groups[1].Value + corner.Groups[2].Value + corner.Groups[3].Value).ToLowerInvariant();
        return bones.FirstOrDefault(b =>
        {
            if (b?.Name is null) return false;
            var match = WheelName.Match(b.Name);
            return match.Success
                && (match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value).Equals(key, StringComparison.OrdinalIgnoreCase);
        });
    }

    private static float SideOf(Bone bone)
    {
        var x = bone.AbsTransform.TranslationVector.X;
        // Bones more than 2 cm off the centre line take the sign of X, so x = -0.85 gives -1.
        // Nearer the middle the name decides, and "_l" anywhere in it means left.
        if (Math.Abs(x) > 0.02f) return Math.Sign(x);
        return bone.Name?.Contains("_l", StringComparison.OrdinalIgnoreCase) ?? false ? -1f : 1f;
    }

    /// <summary>
    /// Yields only the LODs present, in the order 1, 2, 3.
    /// </summary>
    private static IEnumerable<FragPhysicsLOD> Physics(YftFile yft)
    {
        var group = yft.Fragment?.PhysicsLODGroup;
        if (group?.PhysicsLOD1 is not null) yield return group.PhysicsLOD1;
        if (group?.PhysicsLOD2 is not null) yield return group.PhysicsLOD2;
        if (group?.PhysicsLOD3 is not null) yield return group.PhysicsLOD3;
    }

    /// <summary>
    /// Middle axles keep their number, so "wheel_lm2" gives "mid2".
    /// </summary>
    private static string Axle(Match match) => match.Groups[2].Value.ToLowerInvariant() switch
    {
        "f" => "front",
        "r" => "rear",
        _ => "mid" + match.Groups[3].Value,
    };

    private static string Label(Match match)
    {
        var side = match.Groups[1].Value.Equals("l", StringComparison.OrdinalIgnoreCase) ? "Left" : "Right";
        var axle = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "f" => "Front",
            "r" => "Rear",
            _ => "Middle " + match.Groups[3].Value,
        };
        // For example "wheel_rf" gives "Front right".
        return axle + " " + side.ToLowerInvariant();
    }

    /// <summary>
    /// Converts metres to whole millimetres and then to centimetres with at most one decimal. For
    /// example 0.0437 gives 43.7, rounded to 44, shown as "4.4".
    /// </summary>
    private static string Cm(float metres) =>
        (Math.Round((double)(metres * 1000f)) / 10d).ToString("0.#", CultureInfo.InvariantCulture);

    private static void WriteVec3(VertexData vd, int v, VertexSemantics semantic, Vector3 value)
    {
        var index = (int)semantic;
        // The value is written in the channel's own layout, and Float4 and Half4 keep their
        // existing W. Any other layout is left unwritten.
        switch (vd.Info.GetComponentType(index))
        {
            case VertexComponentType.Float3:
                vd.SetVector3(v, index, value);
                break;
            case VertexComponentType.Float4:
            {
                var old = vd.GetVector4(v, index);
                vd.SetVector4(v, index, new Vector4(value, old.W));
                break;
            }
            case VertexComponentType.Half4:
            {
                var old = vd.GetHalf4(v, index);
                vd.SetHalf4(v, index, new Half4(new SharpDX.Half(value.X), new SharpDX.Half(value.Y), new SharpDX.Half(value.Z), old.W));
                break;
            }
        }
    }

    // The geometry may hold more than one copy of its vertices; they all get the edit.
    private static void Sync(DrawableGeometry geom, VertexData vd)
    {
        var buffer = geom.VertexBuffer;
        if (buffer is null) return;
        // Each copy that is a different object from vd receives the edited vertex bytes.
        if (buffer.Data1 is not null && !ReferenceEquals(buffer.Data1, vd))
            buffer.Data1.VertexBytes = vd.VertexBytes;
        if (buffer.Data2 is not null && !ReferenceEquals(buffer.Data2, vd))
            buffer.Data2.VertexBytes = vd.VertexBytes;
    }
}
