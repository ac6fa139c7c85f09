/*
 * Finds the wheel arches in a car model and reshapes the body around them. Arches loads the model,
 * splits the display-band vertices into body and rotating parts, and measures each wheel's tyre
 * radius. It then traces each axle's arch by binning nearby body vertices by angle around the
 * wheel (Trace) and combines the left and right traces (Merge). Apply takes a set of flares and
 * wheel offsets and, for every model file, flares body vertices through a FlareField, pushes wheel
 * bones, skinned vertices and physics children outward, and grows the model and fragment bounds to
 * cover the moves. WriteVec3, SyncBuffer, RefreshBounds and Widen are the write-back steps both
 * edits share.
 */
using System.Text.RegularExpressions;
using Belvonia.Tools.Core.Livery;
using CodeWalker.GameFiles;
using SharpDX;

namespace Belvonia.Tools.Core.Widebody;

/// <summary>
/// Holds no state apart from read-only patterns and constants. Both entry points take
/// LiveryEngine.Gate before loading a model, so their work never overlaps with other code holding
/// that lock.
/// </summary>
public static class WidebodyEngine
{
    /// <summary>
    /// Name prefixes of parts that turn or move with a wheel. A vertex on such a bone is never
    /// body: in Arches it only feeds a tyre radius or is dropped, and in Flare it is left where it
    /// is. The pattern matches prefixes only, so "brake_lf" and "brakes" both count.
    /// </summary>
    private static readonly Regex Spinning = new(@"^(wheel_|hub_|brake|suspension_|tyre|tire)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A wheel bone proper, e.g. "wheel_rr2": group 1 is the side (l/r), group 2 the axle (f/m/r),
    /// group 3 an optional number. The whole name must match, so "wheel_lf_hub" does not.
    /// </summary>
    private static readonly Regex WheelBone = new(@"^wheel_([lr])([fmr])(\d*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The same corner pattern for every part that is pushed with a wheel: wheel, hub, suspension,
    /// brake or brakes, each followed by side, axle and number, with the whole name matched.
    /// </summary>
    private static readonly Regex CornerBone = new(@"^(?:wheel|hub|suspension|brake|brakes)_([lr])([fmr])(\d*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // One bin every two and a half degrees: small enough that a fender edge lands in
    // the right sector, big enough that we can take the innermost thing per sector.
    private const float Step = 2.5f;
    private const float Sweep = 115f;   // +-115 degrees from straight above the wheel centre. It has to be big
                                        // enough: a widebody arch opens up towards the corners, and the fender
                                        // lip down there would otherwise be missed.

    public static IReadOnlyList<WidebodyArch> Arches(byte[] data, string fileName)
    {
        // All loading and reading of the model happens inside this lock, the same one Apply holds.
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, fileName);
            var analysis = LiveryEngine.Analyze(yft);
            // A model without a skeleton gives an empty list here, which ends in the
            // no-wheel-bones exception below.
            var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? [];

            // Wheel bones, where they are in the car. The arch is centred on its own wheel.
            var wheels = new List<(string Name, char Side, char Corner, Vector3 At)>();
            // Side and axle are stored lower-case so "WHEEL_LF" and "wheel_lf" group together. At
            // is the bone's position in car space, taken from its absolute transform.
            foreach (var bone in bones)
            {
                if (bone?.Name is not { } name) continue;
                var m = WheelBone.Match(name);
                if (!m.Success) continue;
                wheels.Add((name, char.ToLowerInvariant(m.Groups[1].Value[0]),
                                   char.ToLowerInvariant(m.Groups[2].Value[0]), bone.AbsTransform.TranslationVector));
            }
            if (wheels.Count == 0)
                throw new InvalidDataException("The car has no wheel bones (wheel_lf, wheel_lr…), so its arches can't be found.");

            // The body, and one tyre radius per wheel (measured, not guessed, from the mesh
            // that is hugging that wheel).
            var body = new List<Vector3>();
            var tyre = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Only slots in the display band are read, so a single level of detail supplies both
            // the body and the tyre vertices.
            foreach (var s in analysis.Slots)
            {
                if (s.Band != analysis.DisplayBand) continue;
                var g = LiveryEngine.Read(s);
                if (g is null) continue;
                // An in-range rigid bone index gives that bone's name, or "" when the bone is
                // unnamed. A negative index or one past the end gives null, and each vertex's own
                // bone is looked up instead.
                string? skelName = s.Bone >= 0 && s.Bone < bones.Length ? bones[s.Bone]?.Name ?? "" : null; // null: a skinned mesh, decided per vertex
                var vd = LiveryEngine.VertexDataOf(s.Geometry);
                int[]? perVertex = skelName is null ? LiveryEngine.VertexBones(s, vd) : null;
                // Per-vertex bone indices point into the slot's own skeleton when it has one, else
                // into the fragment's.
                var skBones = s.Skeleton?.Bones?.Items ?? bones;
                for (int i = 0; i < g.Positions.Length; i++)
                {
                    string boneName = skelName ?? (perVertex![i] >= 0 && perVertex[i] < skBones.Length ? skBones[perVertex[i]]?.Name ?? "" : "");
                    // Rotating parts never join the body. Hubs, brakes and suspension are dropped.
                    // Only vertices on a wheel_ bone are measured, each giving its distance from
                    // the wheel centre in the side view (Y and Z), and the largest distance
                    // becomes that wheel's tyre radius. X is left out, so tyre width does not add
                    // to the radius.
                    if (Spinning.IsMatch(boneName))
                    {
                        if (!WheelBone.IsMatch(boneName)) continue;
                        var at = wheels.FirstOrDefault(w => w.Name.Equals(boneName, StringComparison.OrdinalIgnoreCase)).At;
                        var p = g.Positions[i];
                        float r = MathF.Sqrt((p.Y - at.Y) * (p.Y - at.Y) + (p.Z - at.Z) * (p.Z - at.Z));
                        tyre[boneName] = Math.Max(tyre.GetValueOrDefault(boneName), r);
                        continue;
                    }
                    body.Add(g.Positions[i]);
                }
            }
            // Used when a wheel has no measured radius, or one of 15 cm or less. It is the largest
            // tyre measured on any wheel; with none measured, it is the average wheel-bone height
            // above the lowest body vertex plus 2 cm, at least 28 cm. Example: wheels at Z 0.35
            // and a body reaching down to Z -0.05 give 0.35 + 0.05 + 0.02 = 0.42.
            float fallback = tyre.Count > 0 ? tyre.Values.Max() : Math.Max(0.28f, wheels.Average(w => w.At.Z) - body.Min(p => p.Z) + 0.02f);

            var arches = new List<WidebodyArch>();
            // Grouping by axle letter alone puts the left and right wheels (and any numbered
            // extras) of an axle in one group. The groups come out in the order front, middle,
            // rear.
            foreach (var pair in wheels.GroupBy(w => w.Corner).OrderBy(g => "fmr".IndexOf(g.Key)))
            {
                var both = pair.ToList();
                // One radius per axle: the largest of its wheels', so both sides are traced at the
                // same size.
                float radius = both.Max(w => tyre.TryGetValue(w.Name, out var r) && r > 0.15f ? r : fallback);

                // Each wheel is traced on its own side of the car. A trace of fewer than six
                // points is dropped, and an axle with nothing left produces no arch.
                var traces = both.Select(w => Trace(body, w.At, radius)).Where(t => t.Count >= 6).ToList();
                if (traces.Count == 0) continue;
                var points = Merge(traces);
                if (points.Count < 6) continue;

                // The centre X is stored as a positive distance, matching the trace points, whose
                // first value is also an unsigned distance from the centreline. The fifth value is
                // the outermost reach of the merged arch.
                var centre = both[0].At;
                arches.Add(new WidebodyArch(pair.Key switch { 'f' => "front", 'r' => "rear", _ => "middle" },
                    both.Select(w => w.Name).ToList(),
                    [Math.Abs(centre.X), centre.Y, centre.Z], radius, points.Max(p => p[0]), points.ToArray()));
            }
            if (arches.Count == 0)
                throw new InvalidDataException("No wheel arch was found around the wheels.");
            return arches;
        }
    }

    // -- arch tracing --------------------------------------------------------

    /// How little clearance counts as the arch itself: the way the mesh sits makes
    /// "the arch edge" a band a few centimetres thick rather than a line, so anything
    /// inside that band is part of the wall's surface.
    private const float Slack = 0.03f;
    /// <summary>
    /// Returns one point per wall bin as (angle, [outward reach, Y, Z]), where angle 0 is straight
    /// above the wheel and positive angles lean towards +Y. It returns an empty list when no bin
    /// holds wall. The first pass over the body finds the nearest vertex per bin in the side view;
    /// the second measures how far across the wall's surface reaches.
    /// </summary>
    private static List<(float Angle, float[] Point)> Trace(List<Vector3> body, Vector3 wheel, float radius)
    {
        // With Sweep 115 and Step 2.5 this is 93 bins, with bin 46 straight up; bin b covers angle
        // b * 2.5 - 115.
        int Bins = (int)MathF.Round(2 * Sweep / Step) + 1;
        var nearest = new float[Bins];
        var facing = new Vector3[Bins];
        Array.Fill(nearest, float.MaxValue);
        // A wheel's beam is more than a tyre: camber, the suspension knuckle and a widened
        // track all put the parts we care about a little further out than the rim. So
        // "inside the wheel house" runs from just inside the wheel centre's beam out to
        // about 45 centimetres past it.
        int side = Math.Sign(wheel.X);
        // Side is the sign of the wheel's X, so a vertex on the centreline (X 0) or on the other
        // side never matches it. Beam is the wheel's distance from the centreline.
        float beam = Math.Abs(wheel.X);
        for (int vi = 0; vi < body.Count; vi++)
        {
            Vector3 v = body[vi];
            if (Math.Sign(v.X) != side) continue;                          // the other arch entirely
            float off = Math.Abs(v.X);
            // Example: a wheel bone at X 0.80 accepts body vertices from 0.76 to 1.25 across.
            if (off < beam - 0.04f || off > beam + 0.45f) continue;        // outside the wheel house
            float dy = v.Y - wheel.Y, dz = v.Z - wheel.Z;
            float d = MathF.Sqrt(dy * dy + dz * dz);
            // Only vertices between 0.97 and 1.9 tyre radii from the centre in the side view are
            // candidates for the wall.
            if (d < radius * 0.97f || d > radius * 1.9f) continue;
            float ang = MathF.Atan2(dy, dz) * 180 / MathF.PI;
            if (Math.Abs(ang) > Sweep) continue;
            // Example: an angle of 10 degrees gives (10 + 115) / 2.5 = 50, bin 50. Only the
            // closest candidate per bin is kept.
            int bin = (int)MathF.Round((ang + Sweep) / Step);
            if (d < nearest[bin]) { nearest[bin] = d; facing[bin] = v; }
        }

        // The wall: per bin, the innermost hit within two bins either side, with single-bin
        // gaps filled. Then, per bin, how far out the surface of that wall reaches.
        var lower = new float[Bins];
        for (int b = 0; b < Bins; b++)
        {
            lower[b] = float.MaxValue;
            // A bin becomes wall when it has a hit of its own, or when both neighbours do (a
            // one-bin gap). Its distance is then the smallest hit within two bins either way. End
            // bins are never gap-filled. Example: hits in bins 9 and 11 but not 10 give bin 10 the
            // minimum of bins 8 to 12.
            if (nearest[b] != float.MaxValue || (b != 0 && b != Bins - 1 && nearest[b - 1] != float.MaxValue && nearest[b + 1] != float.MaxValue))
                for (int k = Math.Max(0, b - 2); k <= Math.Min(Bins - 1, b + 2); k++)
                    lower[b] = Math.Min(lower[b], nearest[k]);
        }
        var facingDepth = new float[Bins];
        foreach (Vector3 v in body)
        {
            if (Math.Sign(v.X) != side) continue;
            float off = Math.Abs(v.X);
            if (off < beam - 0.04f || off > beam + 0.45f) continue;
            float dy = v.Y - wheel.Y, dz = v.Z - wheel.Z;
            float ang = MathF.Atan2(dy, dz) * 180 / MathF.PI;
            if (Math.Abs(ang) > Sweep) continue;
            int bin = (int)MathF.Round((ang + Sweep) / Step);
            // This pass ignores the radius window: any vertex in a wall bin within Slack of the
            // wall's inner distance counts. The outermost |X| among those vertices is how far
            // across the arch's surface reaches, and bins with no such vertex keep 0.
            if (lower[bin] == float.MaxValue) continue;
            if (MathF.Sqrt(dy * dy + dz * dz) > lower[bin] + Slack) continue;   // not the surface
            facingDepth[bin] = Math.Max(facingDepth[bin], off);
        }

        // Start at the bin straight above the wheel; if there is no wall there, take the
        // nearest bin that is wall.
        float limit = radius * 1.65f;
        // Wall also caps the distance at 1.65 radii, tighter than the 1.9 used when binning, and
        // treats out-of-range bins as not wall.
        bool Wall(int b) => b >= 0 && b < Bins && lower[b] <= limit;
        int top = Bins / 2;
        if (!Wall(top))
        {
            // Ties in distance from the top go to the lower bin, since OrderBy keeps the order of
            // Range.
            int best = Enumerable.Range(0, Bins).Where(Wall).OrderBy(b => Math.Abs(b - top)).FirstOrDefault(-1);
            if (best < 0) return [];
            top = best;
        }

        // The arch endpoints: walk out both ways from the top while the wall goes on,
        // stepping over single-bin gaps. Each point is a weighted average of its neighbours.
        int first = top, last = top;
        while (Wall(first - 1) || (Wall(first - 2) && first - 2 >= 0)) first -= Wall(first - 1) ? 1 : 2;
        while (Wall(last + 1) || (Wall(last + 2) && last + 2 < Bins)) last += Wall(last + 1) ? 1 : 2;
        // first and last are the furthest bins reached from top by stepping one bin at a time, or
        // two bins over a single missing bin. A gap of two or more ends the arch, and every point
        // is built from wall bins inside that span only.
        var points = new List<(float, float[])>();
        for (int b = first; b <= last; b++)
        {
            if (!Wall(b)) continue;
            float depth = 0f, dSum = 0f;
            float wsum = 0f, dw = 0f;
            for (int k = Math.Max(first, b - 3); k <= Math.Min(last, b + 3); k++)
            {
                if (!Wall(k)) continue;
                // Weights fall off linearly: 4 for the bin itself, then 3, 2 and 1 up to three
                // bins away, counting only wall bins. Example: 0.40 in bin b and 0.50 in bins b±1,
                // with no other wall nearby, give (4*0.40 + 3*0.50 + 3*0.50) / 10 = 0.46.
                int w = 4 - Math.Abs(k - b);
                depth += lower[k] * w; wsum += w;
                // The reach is averaged with the same weights over only the bins that measured
                // one. When none did, the point uses the wheel's own beam.
                if (facingDepth[k] > 0) { dSum += facingDepth[k] * w; dw += w; }
            }
            depth /= wsum;
            float ang = b * Step - Sweep;
            float rad = ang * MathF.PI / 180;
            // The point lies at the smoothed distance along the bin's angle: Y from the sine and Z
            // from the cosine. At angle 0 it sits straight above the wheel at Z = wheel.Z + depth.
            points.Add((ang, [dw > 0 ? dSum / dw : beam, wheel.Y + MathF.Sin(rad) * depth, wheel.Z + MathF.Cos(rad) * depth]));
        }
        return points;
    }

    /// <summary>
    /// Every trace uses the same bin-to-angle formula, so matching bins from left and right wheels
    /// share an exact key. Their first values are unsigned distances, which lets the maximum
    /// compare them across sides.
    /// </summary>
    private static List<float[]> Merge(List<List<(float, float[])>> traces)
    {
        // Where a corner has more than one wheel, combine their traces by angle: the
        // outermost reach and the average position. Sorted by angle, highest first.
        var dict = new SortedDictionary<float, float[]>(Comparer<float>.Create((a, b) => b.CompareTo(a)));
        var counts = new Dictionary<float, int>();
        foreach (var t in traces)
            foreach (var (ang, p) in t)
                if (!dict.TryGetValue(ang, out var old)) { dict[ang] = p; counts[ang] = 1; }
                else { int c = ++counts[ang]; dict[ang] = [Math.Max(old[0], p[0]), old[1] + (p[1] - old[1]) / c, old[2] + (p[2] - old[2]) / c]; }
        return dict.Values.ToList();
    }

    // -- applying a shape ----------------------------------------------------

    public static WidebodyResult Apply(WidebodyInput input)
    {
        // The field is built once from every flare and shared by all files in the input, so each
        // file gets the same shape.
        var field = new FlareField(input.Flares, input.Shape, input.Depth);

        // How far each corner's wheels are pushed out, keyed by corner.
        var pushes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        // Pushes are keyed by full corner, e.g. "lf" or "rr2". A flare with a wheel offset of 0
        // adds nothing, and when two flares name the same corner the later one wins.
        foreach (var f in input.Flares)
            foreach (var name in f.WheelBones ?? [])
            {
                var m = WheelBone.Match(name);
                if (m.Success && f.Wheels != 0) pushes[Corner(m)] = f.Wheels;
            }
        // The input is rejected before any file is loaded, so nothing is saved when there is
        // neither a flare nor a wheel push.
        if (field.Empty && pushes.Count == 0)
            throw new InvalidOperationException("Pick an arch and give it some width first.");

        lock (LiveryEngine.Gate)
        {
            var outputs = new List<LiveryFile>();
            var reports = new List<string>();
            int verts = 0;

            // Each file is loaded fresh from its bytes and edited on its own, with the flare run
            // before the wheel push. Every file is saved and returned, even when nothing in it
            // moved.
            foreach (var (fileName, bytes) in input.Yfts)
            {
                var yft = LiveryEngine.Load(bytes, fileName);
                var analysis = LiveryEngine.Analyze(yft);

                int moved = field.Empty ? 0 : Flare(yft, analysis, field);
                int pushed = pushes.Count > 0 ? PushWheels(yft, analysis, pushes) : 0;

                // A file that moved nothing gets only the unchanged message. A file that flared
                // but found no wheel bones while pushes were asked for gets the wheel message.
                if (moved == 0 && pushed == 0)
                    reports.Add(fileName + ": nothing near the arches, saved unchanged.");
                else if (pushes.Count > 0 && pushed == 0)
                    reports.Add(fileName + ": no wheel bones found, the wheels stay where they are.");
                // The returned vertex count covers flared vertices only; pushed bones are not
                // added to it.
                verts += moved;
                outputs.Add(new LiveryFile(Path.GetFileName(fileName), yft.Save()));
            }

            // Checked by file-name suffix across the whole input, ignoring case.
            if (!input.Yfts.Any(y => y.FileName.EndsWith("_hi.yft", StringComparison.OrdinalIgnoreCase)))
                reports.Add("No _hi.yft was opened with the car. Add it so the body is wide up close too.");

            return new WidebodyResult(outputs, verts, reports);
        }
    }

    /// The corner a wheel bone names: side, axle and number, in lower case.
    private static string Corner(Match m) => (m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value).ToLowerInvariant();

    /// Pushes the wheels of each corner outward: their bones and every bone under them,
    /// the skinned vertices weighted to those bones, and the physics children and bounds
    /// that go with them.
    ///
    /// Returns the number of bones moved.
    private static int PushWheels(YftFile yft, LiveryEngine.Analysis analysis, Dictionary<string, float> pushes)
    {
        var fragType = yft.Fragment;
        var skel = fragType.Drawable.Skeleton;
        var bones = skel?.Bones?.Items;
        if (bones is null) return 0;

        // delta maps a bone index to a shift in car space. tagged holds only the bones matched by
        // name, and only their own translations are changed.
        var delta = new Dictionary<int, Vector3>();
        var tagged = new List<Bone>();
        foreach (var b in bones)
        {
            if (b?.Name is not { } name) continue;
            var m = CornerBone.Match(name);
            if (!m.Success || !pushes.TryGetValue(Corner(m), out var amount) || amount == 0) continue;
            // Example: a push of 0.03 gives a bone at X -0.8 a shift of (-0.03, 0, 0) and one at X
            // 0.8 a shift of (+0.03, 0, 0).
            float sign = b.AbsTransform.TranslationVector.X < 0 ? -1f : 1f;   // out on both sides of the car
            delta[(int)b.Index] = new Vector3(sign * amount, 0, 0);
            tagged.Add(b);
        }
        if (tagged.Count == 0) return 0;

        // Every bone under one of the shifted ones moves with it - brake stuff, spindle.
        foreach (var b in bones)
        {
            // Descendants take the shift of their nearest shifted ancestor but are not tagged.
            // Their local translation stays as it is because they follow their parent, but the
            // vertices skinned to them still need the explicit shift below.
            if (b is null || delta.ContainsKey((int)b.Index)) continue;
            for (var p = b.Parent; p is not null; p = p.Parent)
                if (delta.TryGetValue((int)p.Index, out var d)) { delta[(int)b.Index] = d; break; }
        }

        // Skinned meshes: move the vertices weighted to a shifted bone.
        foreach (var s in analysis.Slots)
        {
            if (s.Bone >= 0) continue;                       // only skinned meshes here
            // Skinned meshes are edited only when they use the fragment's own skeleton, since the
            // indices in delta refer to it.
            if (s.Model.HasSkin != 1 || s.Skeleton != skel) continue;
            var vd = LiveryEngine.VertexDataOf(s.Geometry);
            if (vd?.Info is null) continue;

            var ids = LiveryEngine.VertexBones(s, vd);
            bool any = false;
            for (int i = 0; i < vd.VertexCount; i++)
            {
                // The whole shift is added to every vertex whose bone index from VertexBones is in
                // delta, written back in the format the buffer stores.
                if (!delta.TryGetValue(ids[i], out var step)) continue;
                WriteVec3(vd, i, VertexSemantics.Position, LiveryEngine.ReadVec3(vd, i, VertexSemantics.Position) + step);
                any = true;
            }
            if (any)
            {
                // Only after a change do the sibling vertex buffers get the new bytes and the
                // model's bounds grow to fit.
                SyncBuffer(s.Geometry, vd);
                RefreshBounds(s.Model);
            }
        }

        // The shifted bones themselves: the shift, taken into the parent's space.
        foreach (var b in tagged)
        {
            var d = delta[(int)b.Index];
            // TransformNormal with the inverse parent transform rotates and scales the car-space
            // shift into the parent's frame without translating it. Example: a parent turned 180
            // degrees about Z turns a +X shift into -X locally. A bone without a parent takes the
            // shift as it is.
            var local = b.Parent is { } p ? Vector3.TransformNormal(d, Matrix.Invert(p.AbsTransform)) : d;
            b.Translation += local;
        }

        // The physics children of shifted bones: their transforms, collision bounds and
        // drawables, then the hull's bounds grown by the widest push.
        float wheelSpread = 0;
        // All three physics LODs are handled the same way. Children, FragTransforms matrices and
        // the hull's child shapes are matched by the same index i.
        foreach (var lod in new[] { fragType.PhysicsLODGroup?.PhysicsLOD1,
                                    fragType.PhysicsLODGroup?.PhysicsLOD2,
                                    fragType.PhysicsLODGroup?.PhysicsLOD3 })
        {
            var children = lod?.Children?.data_items;
            if (lod is null || children is null) continue;
            var instances = lod.FragTransforms?.Matrices;
            var hull = lod.Bound as BoundComposite;
            for (int i = 0; i < children.Length; i++)
            {
                var child = children[i];
                // A child belongs to a shifted bone when its BoneTag resolves through the
                // skeleton's BonesMap to a bone in delta.
                if (child is null || skel.BonesMap is null || !skel.BonesMap.TryGetValue(child.BoneTag, out var b)) continue;
                if (!delta.TryGetValue((int)b.Index, out var d)) continue;
                // wheelSpread is never reset between LODs, so it ends as the widest shift seen in
                // any of them.
                wheelSpread = Math.Max(wheelSpread, Math.Abs(d.X));
                if (instances is not null && i < instances.Length) instances[i].TranslationVector += d;
                var shapes = hull?.Children?.data_items;
                if (shapes is not null && i < shapes.Length && shapes[i] is { } shape) shape.Position += d;
                foreach (var dr in new[] { child.Drawable1, child.Drawable2 })
                    if (dr is not null && dr.BoundingBoxMax != dr.BoundingBoxMin)
                    {
                        // Drawables whose box is empty (min equal to max) are left alone. The
                        // others move their box and centre by the same shift.
                        dr.BoundingCenter += d;
                        dr.BoundingBoxMin += d;
                        dr.BoundingBoxMax += d;
                    }
            }
            if (hull is not null && wheelSpread > 0)
            {
                var bmin = hull.BoxMin;
                var bmax = hull.BoxMax;
                // The hull box grows by the widest push on both sides, in X only, and its sphere
                // radius grows by the same amount.
                hull.BoxMin = new Vector3(bmin.X - wheelSpread, bmin.Y, bmin.Z);
                hull.BoxMax = new Vector3(bmax.X + wheelSpread, bmax.Y, bmax.Z);
                hull.SphereRadius += wheelSpread;
            }
        }

        if (wheelSpread > 0)
        {
            // The fragment's drawable and bounding sphere also grow by the widest push, so the
            // pushed wheels stay inside the model's bounds.
            Widen(fragType.Drawable, wheelSpread);
            fragType.BoundingSphereRadius += wheelSpread;
        }

        // The count is of name-matched bones only, not of their descendants or of moved vertices.
        return tagged.Count;
    }

    /// <summary>
    /// Moves the vertices in the flare region. Positions are tested in the car's space,
    /// through the slot's transform where it has one, and written back in the mesh's own
    /// space. Returns the number of vertices moved.
    /// </summary>
    private static int Flare(YftFile yft, LiveryEngine.Analysis analysis, FlareField field)
    {
        var bones = yft.Fragment.Drawable.Skeleton?.Bones?.Items ?? [];
        int total = 0;
        float grow = 0;
        var touched = new HashSet<DrawableModel>(ReferenceEqualityComparer.Instance);

        foreach (var s in analysis.Slots)
        {
            string? skelName = s.Bone >= 0 && s.Bone < bones.Length ? bones[s.Bone]?.Name ?? "" : null; // null: a skinned mesh, decided per vertex
            // Wheels, hubs, brakes and suspension are not flared.
            if (skelName is { } sn && Spinning.IsMatch(sn)) continue;
            var vd = LiveryEngine.VertexDataOf(s.Geometry);
            // Geometry without a position element is skipped, as there is nothing to move.
            if (vd?.Info is null || !LiveryEngine.Has(vd.Info, VertexSemantics.Position)) continue;

            // A skinned slot is filtered per vertex against its bone's name, using the slot's own
            // skeleton when it has one.
            var perVertex = skelName is null ? LiveryEngine.VertexBones(s, vd) : null;
            var skBones = s.Skeleton?.Bones?.Items ?? bones;
            // With a slot transform, positions go into car space for the field and come back
            // through the inverse. Without one they are used as stored. Normals and tangents go
            // through TransformNormal both ways.
            var modelMat = LiveryEngine.Transform(s);
            var modelInv = modelMat.HasValue ? Matrix.Invert(modelMat.Value) : (Matrix?)null;
            bool hasNormal = LiveryEngine.Has(vd.Info, VertexSemantics.Normal);
            bool hasTangent = LiveryEngine.Has(vd.Info, VertexSemantics.Tangent);

            bool any = false;
            for (int i = 0; i < vd.VertexCount; i++)
            {
                if (perVertex is not null)
                {
                    int vb = perVertex[i];
                    if (vb >= 0 && vb < skBones.Length && skBones[vb]?.Name is { } vbn && Spinning.IsMatch(vbn)) continue;
                }

                var wp = LiveryEngine.ReadVec3(vd, i, VertexSemantics.Position);
                var p = modelMat.HasValue ? Vector3.TransformCoordinate(wp, modelMat.Value) : wp;
                // When a normal or tangent is missing, +Z or +X is passed to the field instead.
                // The result is never written, because hasNormal or hasTangent is false.
                var n = hasNormal ? LiveryEngine.ReadVec3(vd, i, VertexSemantics.Normal) : Vector3.UnitZ;
                var t = hasTangent ? LiveryEngine.ReadVec3(vd, i, VertexSemantics.Tangent) : Vector3.UnitX;
                if (modelMat.HasValue)
                {
                    var m = modelMat.Value;
                    n = Vector3.TransformNormal(n, m);
                    t = Vector3.TransformNormal(t, m);
                }

                var (np, nn, nt, d) = field.Move(p, n, t);
                // A displacement of exactly 0 leaves the vertex untouched and uncounted.
                if (d == 0) continue;

                if (modelInv.HasValue)
                {
                    var minv = modelInv.Value;
                    var q = Vector3.TransformCoordinate(np, minv);
                    nn = Vector3.TransformNormal(nn, minv);
                    nt = Vector3.TransformNormal(nt, minv);
                    WriteVec3(vd, i, VertexSemantics.Position, q);
                    if (hasNormal) WriteVec3(vd, i, VertexSemantics.Normal, nn);
                    if (hasTangent) WriteVec3(vd, i, VertexSemantics.Tangent, nt);
                }
                else
                {
                    WriteVec3(vd, i, VertexSemantics.Position, np);
                    if (hasNormal) WriteVec3(vd, i, VertexSemantics.Normal, nn);
                    if (hasTangent) WriteVec3(vd, i, VertexSemantics.Tangent, nt);
                }
                // grow tracks the largest absolute displacement returned by the field over all
                // slots of this file.
                grow = Math.Max(grow, Math.Abs(d));
                total++;
                any = true;
            }

            // Models are collected by reference, so a model shared by several slots is refit only
            // once, after all its geometries are written.
            if (any)
            {
                SyncBuffer(s.Geometry, vd);
                touched.Add(s.Model);
            }
        }

        // Refit the bounds of every model we touched, then grow the drawable and the
        // fragment's bounding sphere by the largest move.
        foreach (var model in touched) RefreshBounds(model);
        // The drawable and the fragment sphere grow across by the single largest move, however few
        // vertices made it.
        if (grow > 0)
        {
            Widen(yft.Fragment.Drawable, grow);
            yft.Fragment.BoundingSphereRadius += grow;
        }
        return total;
    }

    /// <summary>
    /// Writes a vector into one element of a vertex, keeping whatever fourth component the format
    /// holds. Component types not listed here are left unwritten.
    /// </summary>
    private static void WriteVec3(VertexData vd, int v, VertexSemantics semantic, Vector3 value)
    {
        // Maps -1..1 to a byte in 0..255: -1 gives 0, 0 gives 128 (127.5 rounds to the even 128),
        // and 1 gives 255. Anything outside that range is clamped.
        byte B(float i) => (byte)Math.Clamp(MathF.Round((i + 1f) * 127.5f), 0f, 255f);
        int slot = (int)semantic;
        switch (vd.Info.GetComponentType(slot))
        {
            case VertexComponentType.Float3:
                vd.SetVector3(v, slot, value);
                break;
            case VertexComponentType.Float4:
                var f = vd.GetVector4(v, slot);
                vd.SetVector4(v, slot, new Vector4(value, f.W));
                break;
            case VertexComponentType.Half4:
                var h = vd.GetHalf4(v, slot);
                vd.SetHalf4(v, slot, new Half4(new SharpDX.Half(value.X), new SharpDX.Half(value.Y), new SharpDX.Half(value.Z), h.W));
                break;
            case VertexComponentType.RGBA8SNorm:
                var ns = vd.GetRGBA8SNorm(v, slot);
                vd.SetRGBA8SNorm(v, slot, new Vector4(value, ns.W));
                break;
            case VertexComponentType.Colour:
            case VertexComponentType.UByte4:
                // Colour and UByte4 share the byte mapping; only the getter and setter differ, and
                // the existing alpha is kept.
                bool unorm = vd.Info.GetComponentType(slot) == VertexComponentType.Colour;
                var c = unorm ? vd.GetColour(v, slot) : vd.GetUByte4(v, slot);
                var rgba = new Color(B(value.X), B(value.Y), B(value.Z), c.A);
                if (unorm) vd.SetColour(v, slot, rgba); else vd.SetUByte4(v, slot, rgba);
                break;
        }
    }

    /// <summary>Keep the raw buffers the drawable shares with its shaders in step.</summary>
    private static void SyncBuffer(DrawableGeometry geom, VertexData vd)
    {
        // Data1 and Data2, when they are not vd itself, are given vd's VertexBytes so every view
        // of the buffer holds the edited vertices.
        var buf = geom.VertexBuffer;
        if (buf is null) return;
        if (buf.Data1 is not null && !ReferenceEquals(buf.Data1, vd)) buf.Data1.VertexBytes = vd.VertexBytes;
        if (buf.Data2 is not null && !ReferenceEquals(buf.Data2, vd)) buf.Data2.VertexBytes = vd.VertexBytes;
    }

    /// <summary>
    /// Grow a drawable model's bounds to cover its vertices: one entry per geometry, plus
    /// one for the whole model when the bounds data holds an extra entry in front.
    /// </summary>
    private static void RefreshBounds(DrawableModel model)
    {
        var geoms = model.Geometries;
        if (geoms is null || model.BoundsData is null) return;
        // More bounds entries than geometries means entry 0 covers the whole model and geometry g
        // uses entry g + 1.
        int offset = model.BoundsData.Length > geoms.Length ? 1 : 0;
        // all starts inverted so the first measured geometry replaces it. It stays inverted when
        // no geometry has vertices, which the X check before writing entry 0 catches.
        var all = new BoundingBox(new Vector3(float.MaxValue), new Vector3(float.MinValue));

        for (int g = 0; g < geoms.Length; g++)
        {
            var vd = geoms[g] is null ? null : LiveryEngine.VertexDataOf(geoms[g]);
            if (vd?.Info is null || vd.VertexCount == 0) continue;

            var mn = new Vector3(float.MaxValue);
            var mx = new Vector3(float.MinValue);
            for (int i = 0; i < vd.VertexCount; i++)
            {
                var p = LiveryEngine.ReadVec3(vd, i, VertexSemantics.Position);
                mn = Vector3.Min(mn, p);
                mx = Vector3.Max(mx, p);
            }
            all = new BoundingBox(Vector3.Min(all.Minimum, mn), Vector3.Max(all.Maximum, mx));

            if (g + offset < model.BoundsData.Length)
            {
                var d = model.BoundsData[g + offset];
                // Boxes only grow: each edge becomes the wider of the old edge and the measured
                // one, so vertices moved inward never shrink them. The W components are kept, and
                // the geometry's AABB is set to the same entry.
                d.Min = new Vector4(Vector3.Min(new Vector3(d.Min.X, d.Min.Y, d.Min.Z), mn), d.Min.W);
                d.Max = new Vector4(Vector3.Max(new Vector3(d.Max.X, d.Max.Y, d.Max.Z), mx), d.Max.W);
                model.BoundsData[g + offset] = d;
                geoms[g]!.AABB = d;
            }
        }

        if (offset == 1 && all.Minimum.X <= all.Maximum.X)
        {
            var d = model.BoundsData[0];
            d.Min = new Vector4(Vector3.Min(new Vector3(d.Min.X, d.Min.Y, d.Min.Z), all.Minimum), d.Min.W);
            d.Max = new Vector4(Vector3.Max(new Vector3(d.Max.X, d.Max.Y, d.Max.Z), all.Maximum), d.Max.W);
            model.BoundsData[0] = d;
        }
    }

    /// <summary>
    /// Grow a drawable's box sideways, and its bounding sphere, by the given amount.
    /// </summary>
    private static void Widen(FragDrawable drawable, float grow)
    {
        var min = drawable.BoundingBoxMin;
        var max = drawable.BoundingBoxMax;
        // Across only: the box keeps its length and height.
        drawable.BoundingBoxMin = new Vector3(min.X - grow, min.Y, min.Z);
        drawable.BoundingBoxMax = new Vector3(max.X + grow, max.Y, max.Z);
        // The sphere radius grows by the same amount, while both the box and the sphere keep their
        // centres.
        drawable.BoundingSphereRadius += grow;
    }
}
