/*
 * Reposes a model's skeleton and bakes the change into its vertex data, or deletes picked parts
 * through the strip engine. Apply first checks that the incoming poses cover every bone exactly
 * once, then captures each bone's rest matrix. It rewires parents and sibling links, rejects
 * loops, and places the bones parents first. Finally, Bake rewrites the vertices from the old and
 * new matrices and the per-triangle moves. Remove turns picked bones and geometries into triangle
 * cuts and hands them to StripEngine.Apply. Both public methods hold LiveryEngine.Gate for the
 * whole load-edit-save sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Siren;
using Belvonia.Tools.Core.Strip;
using SharpDX;

namespace Belvonia.Tools.Core.Model
{
    /// <summary>One bone's transform in the edited model. Position/Rotation/Scale are the
    /// bone's pose relative to its parent; Parent is a bone index, -1 if it's a root.
    /// Scale on a bone that a skinned mesh uses only shapes that mesh, never the
    /// skeleton below it.</summary>
    public sealed record BonePose(int Index, string Name, int Parent, float[] Position, float[] Rotation, float[] Scale);

    /// <summary>A list of triangles in one shown geometry, with a move applied on top.
    /// Matrix is 16 floats, row by row, with the translation last.</summary>
    public sealed record ElementPose(int Geometry, int Bone, int[] Triangles, float[] Matrix);

    public static class ModelEdit
    {
        /// <summary>Applies the edited pose to the model and returns the saved file: the
        /// skeleton gets the new parents and transforms, and the vertices of skinned meshes
        /// and of moved triangle groups are rewritten to match.</summary>
        public static byte[] Apply(byte[] yftData, string yftName,
            IReadOnlyList<BonePose> poses, IReadOnlyList<ElementPose> elements)
        {
            // The model is loaded, edited and saved entirely inside this lock, so no other holder
            // of the same gate can interleave with it.
            lock (LiveryEngine.Gate)
            {
                YftFile yft = LiveryEngine.Load(yftData, yftName);
                Skeleton skeleton = yft.Fragment?.Drawable?.Skeleton
                                    ?? throw new InvalidDataException("الملف ما فيه عظام.");
                Bone[] bones = skeleton.Bones?.Items ?? throw new InvalidDataException("الملف ما فيه عظام.");
                // Poses must map one to one onto the file's bones, so a list of a different length
                // is rejected before any edit is made.
                if (bones.Length == 0 || poses.Count != bones.Length)
                    throw new InvalidDataException("العظام ما طابقت الملف.");

                BonePose[] byIndex = new BonePose[bones.Length];
                foreach (BonePose pose in poses)
                {
                    // An index that is out of range, or already seen, throws; this is what makes
                    // byIndex a one-to-one mapping.
                    if (pose.Index < 0 || pose.Index >= bones.Length || byIndex[pose.Index] != null)
                        throw new InvalidDataException("العظام ما طابقت الملف.");
                    Bone bone = bones[pose.Index] ?? throw new InvalidDataException("الملف ما فيه عظام.");
                    // Unnamed bones are matched as bone_N. A blank pose name skips the name check,
                    // and otherwise names are compared case-insensitively, so "Chassis" matches
                    // "chassis".
                    string name = string.IsNullOrWhiteSpace(bone.Name) ? $"bone_{pose.Index}" : bone.Name;
                    if (!string.IsNullOrWhiteSpace(pose.Name) && !string.Equals(name, pose.Name, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("العظام ما طابقت الملف.");
                    byIndex[pose.Index] = pose;
                }
                if (byIndex.Any(p => p == null))
                    throw new InvalidDataException("العظام ما طابقت الملف.");

                // The rest matrices are taken after a fresh rebuild and before any bone is
                // touched. Bake needs the pre-edit matrices to undo the old pose from each vertex.
                skeleton.BuildTransformations();
                Matrix[] rest = new Matrix[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                    rest[i] = SirenEngine.Presented(bones[i]);

                // The analysis is taken once here and reused by SkinnedUsers and Bake, so both see
                // the same slots.
                LiveryEngine.Analysis analysis = LiveryEngine.Analyze(yft);
                bool[] skinned = SkinnedUsers(analysis, bones.Length);

                int[] parent = new int[bones.Length];
                Matrix[] place = new Matrix[bones.Length];
                Vector3[] scaleOf = new Vector3[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    BonePose pose = byIndex[i];
                    // A parent that is out of range or points at the bone itself becomes -1,
                    // making that bone a root instead of throwing.
                    parent[i] = pose.Parent >= 0 && pose.Parent < bones.Length && pose.Parent != i ? pose.Parent : -1;
                    scaleOf[i] = ScaleOf(pose.Scale);
                    Quaternion q = Quat(pose.Rotation);
                    Vector3 p = Pos(pose.Position);
                    // A bone used by a skinned mesh carries its scale in the place matrix, so the
                    // scale is baked into those vertices. Other bones get a scale-free matrix here
                    // and keep their scale on the bone itself (see the loop below).
                    Vector3 visual = skinned[i] ? scaleOf[i] : Vector3.One;
                    // SharpDX multiplies row vectors, so this scales first, then rotates, then
                    // translates.
                    place[i] = Matrix.Scaling(visual) * Matrix.RotationQuaternion(q) * Matrix.Translation(p);
                }

                // A walk up the parents longer than the bone count must revisit a bone. For
                // example, with parent[0]=1 and parent[1]=0 and two bones, the third hop throws.
                // This check also keeps the recursion in Order from running forever.
                for (int start = 0; start < bones.Length; start++)
                {
                    int hops = 0;
                    for (int walk = parent[start]; walk >= 0; walk = parent[walk])
                        if (++hops > bones.Length) throw new InvalidOperationException("ما ينفع تربط القطعة ببعضها.");
                }

                for (int i = 0; i < bones.Length; i++)
                {
                    bones[i].ParentIndex = (short)parent[i];
                    bones[i].Parent = parent[i] >= 0 ? bones[parent[i]] : null;
                    Vector3 localScale = skinned[i] ? Vector3.One : scaleOf[i];
                    bones[i].Scale = bones[i].AnimScale = localScale;
                }
                // Sibling links, parent references and transforms are all refreshed from the new
                // ParentIndex values before any bone is placed, so Place works on the new
                // hierarchy.
                Relink(bones);
                skeleton.AssignBoneParents();
                skeleton.BuildTransformations();

                // Parents first: a bone is placed relative to its parent, so the parent
                // has to be in its new place before the child is placed.
                foreach (int i in Order(parent))
                {
                    BonePose pose = byIndex[i];
                    // The pose values are re-parsed here; they were already validated in the first
                    // loop, so these calls will not throw at this point.
                    SkeletonEdit.Place(bones[i], Pos(pose.Position), Quat(pose.Rotation));
                    // Rebuild before the next bone is placed onto this one.
                    skeleton.BuildTransformations();
                }

                // rest and place are indexed by bone; Bake uses them as the old and new matrix for
                // every vertex bound to that bone.
                Bake(yft, analysis, rest, place, elements);
                return yft.Save();
            }
        }

        /// <summary>
        /// Collects the per-vertex moves for each slot, then rewrites skinned slots against the
        /// bone matrices and rigid slots against the moves alone.
        /// </summary>
        private static void Bake(YftFile yft, LiveryEngine.Analysis analysis, Matrix[] oldM, Matrix[] newM,
            IReadOnlyList<ElementPose> elements)
        {
            List<StripEngine.Shown> shown = StripEngine.Display(analysis, yft);
            var extra = new Dictionary<LiveryEngine.Slot, Dictionary<int, Matrix>>();
            foreach (ElementPose el in elements ?? Array.Empty<ElementPose>())
            {
                // Bad geometry indices or missing arrays are skipped silently, not rejected, so
                // the rest of the groups are still applied.
                if (el.Geometry < 0 || el.Geometry >= shown.Count || el.Triangles == null || el.Matrix == null) continue;
                StripEngine.Shown s = shown[el.Geometry];
                // Only shown entries with a negative Source take moves; the others are ignored.
                if (s.Source >= 0) continue;
                // A move that is near the identity is no change at all.
                Matrix extraM = FromRows(el.Matrix);
                if (NearIdentity(extraM)) continue;
                // Moves are keyed by slot and then by vertex index. A vertex shared by two moved
                // groups keeps the matrix of the group that comes last.
                if (!extra.TryGetValue(s.Slot, out var moves)) extra[s.Slot] = moves = new Dictionary<int, Matrix>();
                ushort[] indices = s.Geom.Indices;
                foreach (int t in el.Triangles)
                {
                    // Triangle t uses index entries 3t to 3t+2; for example, t = 4 reads entries
                    // 12, 13 and 14. A triangle past the end of the index list is skipped.
                    int baseI = t * 3;
                    if (baseI < 0 || baseI + 2 >= indices.Length) continue;
                    for (int k = 0; k < 3; k++) moves[indices[baseI + k]] = extraM;
                }
            }

            foreach (LiveryEngine.Slot slot in analysis.Slots)
            {
                extra.TryGetValue(slot, out var moves);
                // Skinned slots are always rebaked, because their bones may have moved even with
                // no group moves. Rigid slots are only touched when they have moves.
                if (slot.Model.HasSkin == 1) BakeSkinned(slot, oldM, newM, moves);
                else if (moves != null && moves.Count > 0) BakeRigid(slot, moves);
            }
        }

        private static void BakeSkinned(LiveryEngine.Slot slot, Matrix[] oldM, Matrix[] newM, Dictionary<int, Matrix> extra)
        {
            VertexData vd = LiveryEngine.VertexDataOf(slot.Geometry);
            if (vd?.Info == null || vd.VertexBytes == null || !LiveryEngine.Has(vd.Info, VertexSemantics.Position))
                return;
            // Every vertex resolves to one bone index; -1, or an index past the matrix arrays,
            // leaves that vertex unchanged.
            int[] vertexBones = LiveryEngine.VertexBones(slot, vd);
            bool hasNormal = LiveryEngine.Has(vd.Info, VertexSemantics.Normal);
            bool hasTangent = LiveryEngine.Has(vd.Info, VertexSemantics.Tangent);
            bool changed = false;
            for (int v = 0; v < vd.VertexCount; v++)
            {
                int bone = v < vertexBones.Length ? vertexBones[v] : -1;
                if (bone < 0 || bone >= oldM.Length) continue;
                Matrix recorded = extra != null && extra.TryGetValue(v, out var rel) ? rel : Matrix.Identity;
                // Each vertex is taken out of its bone's rest matrix, given its group move
                // (identity if it has none), and then put into the new place matrix. If nothing
                // changed, the result is the identity and the vertex is skipped.
                Matrix ratio = Matrix.Invert(oldM[bone]) * recorded * newM[bone];
                if (NearIdentity(ratio)) continue;
                WriteVec3(vd, v, VertexSemantics.Position, Vector3.TransformCoordinate(LiveryEngine.ReadVec3(vd, v, VertexSemantics.Position), ratio));
                if (hasNormal) WriteVec3(vd, v, VertexSemantics.Normal, Normal(LiveryEngine.ReadVec3(vd, v, VertexSemantics.Normal), ratio));
                if (hasTangent) WriteVec3(vd, v, VertexSemantics.Tangent, Normal(LiveryEngine.ReadVec3(vd, v, VertexSemantics.Tangent), ratio));
                changed = true;
            }
            // Vertex bytes are only synced when at least one vertex was written.
            if (changed) Sync(slot.Geometry, vd);
        }

        private static void BakeRigid(LiveryEngine.Slot slot, Dictionary<int, Matrix> extra)
        {
            VertexData vd = LiveryEngine.VertexDataOf(slot.Geometry);
            if (vd?.Info == null || vd.VertexBytes == null || !LiveryEngine.Has(vd.Info, VertexSemantics.Position))
                return;
            bool hasNormal = LiveryEngine.Has(vd.Info, VertexSemantics.Normal);
            bool hasTangent = LiveryEngine.Has(vd.Info, VertexSemantics.Tangent);
            bool changed = false;
            foreach (var (v, m) in extra)
            {
                // Vertex indices outside the buffer, and moves that round to the identity, are
                // skipped.
                if (v < 0 || v >= vd.VertexCount || NearIdentity(m)) continue;
                WriteVec3(vd, v, VertexSemantics.Position, Vector3.TransformCoordinate(LiveryEngine.ReadVec3(vd, v, VertexSemantics.Position), m));
                if (hasNormal) WriteVec3(vd, v, VertexSemantics.Normal, Normal(LiveryEngine.ReadVec3(vd, v, VertexSemantics.Normal), m));
                if (hasTangent) WriteVec3(vd, v, VertexSemantics.Tangent, Normal(LiveryEngine.ReadVec3(vd, v, VertexSemantics.Tangent), m));
                changed = true;
            }
            if (changed) Sync(slot.Geometry, vd);
        }

        // Which bones have vertices of a skinned mesh bound to them.
        private static bool[] SkinnedUsers(LiveryEngine.Analysis analysis, int count)
        {
            // The array is sized to the bone count, and indices outside it are ignored, so a bad
            // remap cannot index past it.
            var usedBySkin = new bool[count];
            foreach (LiveryEngine.Slot slot in analysis.Slots)
            {
                if (slot.Model.HasSkin != 1) continue;
                VertexData vd = LiveryEngine.VertexDataOf(slot.Geometry);
                if (vd?.Info == null) continue;
                foreach (int remapped in LiveryEngine.VertexBones(slot, vd))
                    if (remapped >= 0 && remapped < count) usedBySkin[remapped] = true;
            }
            return usedBySkin;
        }

        // Parents before children, no matter what order the skeleton happens to be in.
        private static List<int> Order(int[] parent)
        {
            // Walk recurses to the parent before adding the bone itself, so every parent is listed
            // ahead of its children. seen keeps each bone from being listed twice. The recursion
            // depth can reach the length of the longest chain.
            bool[] seen = new bool[parent.Length];
            var order = new List<int>(parent.Length);
            void Walk(int i)
            {
                if (seen[i]) return;
                seen[i] = true;
                if (parent[i] >= 0) Walk(parent[i]);
                order.Add(i);
            }
            for (int i = 0; i < parent.Length; i++) Walk(i);
            return order;
        }

        // Rebuilds the sibling links from the edited parent indices.
        private static void Relink(Bone[] bones)
        {
            int[] next = new int[bones.Length];
            Array.Fill(next, -1);
            // last maps each parent index, including -1 for roots, to the most recent child seen.
            // Each new child is linked after that one. For example, children 1, 3 and 4 of bone 0
            // give next[1]=3, next[3]=4 and next[4]=-1, and all roots are chained the same way.
            var last = new Dictionary<int, int>();
            for (int i = 0; i < bones.Length; i++)
            {
                int p = bones[i].ParentIndex;
                if (last.TryGetValue(p, out int older))
                    next[older] = i;
                last[p] = i;
            }
            for (int i = 0; i < bones.Length; i++)
                bones[i].NextSiblingIndex = (short)next[i];
        }

        private static Vector3 Pos(float[] v)
        {
            // Position must be exactly three finite numbers, or the whole edit throws.
            if (v == null || v.Length != 3 || v.Any(x => !float.IsFinite(x)))
                throw new InvalidDataException("مكان القطعة مو صحيح.");
            return new Vector3(v[0], v[1], v[2]);
        }

        private static Quaternion Quat(float[] v)
        {
            if (v == null || v.Length != 4 || v.Any(x => !float.IsFinite(x)))
                throw new InvalidDataException("ميلان القطعة مو صحيح.");
            var q = new Quaternion(v[0], v[1], v[2], v[3]);
            // A near-zero quaternion has no direction, so it becomes the identity. Any other
            // quaternion is normalized, so (0,0,0,2) becomes (0,0,0,1).
            if (q.LengthSquared() < 1e-8f) return Quaternion.Identity;
            q.Normalize();
            return q;
        }

        private static Vector3 ScaleOf(float[] v)
        {
            const float LO = 0.02f, HI = 20f;
            // Unlike position and rotation, a missing or wrong-length scale is not an error; it
            // falls back to unit scale.
            if (v == null || v.Length != 3) return Vector3.One;
            // Each axis keeps its sign and is clamped in size to the range 0.02 to 20. So -50
            // becomes -20, 0.001 becomes 0.02, and 0 or NaN becomes 1.
            float C(float x) => !float.IsFinite(x) || x == 0 ? 1f : MathF.Sign(x) * Math.Clamp(MathF.Abs(x), LO, HI);
            return new Vector3(C(v[0]), C(v[1]), C(v[2]));
        }

        // 16 floats, row by row, with the translation last.
        private static Matrix FromRows(float[] e)
        {
            // The caller has already checked for null; here the length must be exactly 16 and
            // every value finite. Elements 12 to 14 become the translation row M41 to M43.
            if (e.Length != 16 || e.Any(x => !float.IsFinite(x)))
                throw new InvalidDataException("تحريك القطعة مو صحيح.");
            return new Matrix
            {
                M11 = e[0], M12 = e[1], M13 = e[2], M14 = e[3],
                M21 = e[4], M22 = e[5], M23 = e[6], M24 = e[7],
                M31 = e[8], M32 = e[9], M33 = e[10], M34 = e[11],
                M41 = e[12], M42 = e[13], M43 = e[14], M44 = e[15],
            };
        }

        /// <summary>
        /// Each of the 16 entries must be within 0.0002 of the identity, so a move of 0.0001 on one
        /// axis counts as no move.
        /// </summary>
        private static bool NearIdentity(Matrix m) =>
            MathF.Abs(m.M11 - 1) < 0.0002f && MathF.Abs(m.M12) < 0.0002f && MathF.Abs(m.M13) < 0.0002f && MathF.Abs(m.M14) < 0.0002f &&
            MathF.Abs(m.M21) < 0.0002f && MathF.Abs(m.M22 - 1) < 0.0002f && MathF.Abs(m.M23) < 0.0002f && MathF.Abs(m.M24) < 0.0002f &&
            MathF.Abs(m.M31) < 0.0002f && MathF.Abs(m.M32) < 0.0002f && MathF.Abs(m.M33 - 1) < 0.0002f && MathF.Abs(m.M34) < 0.0002f &&
            MathF.Abs(m.M41) < 0.0002f && MathF.Abs(m.M42) < 0.0002f && MathF.Abs(m.M43) < 0.0002f && MathF.Abs(m.M44 - 1) < 0.0002f;

        private static Vector3 Normal(Vector3 v, Matrix m)
        {
            // TransformNormal ignores the translation row, so only the rotation and scale of the
            // ratio act on the direction, which is then renormalized to unit length.
            Vector3 d = Vector3.TransformNormal(v, m);
            if (d.LengthSquared() < 1e-10f) return v; // a degenerate ratio says nothing about the normal
            d.Normalize();
            return d;
        }

        private static void WriteVec3(VertexData vd, int v, VertexSemantics semantic, Vector3 value)
        {
            int index = (int)semantic;
            // Only Float3, Float4 and Half4 layouts are written; any other component type leaves
            // that vertex unchanged. The four-wide layouts keep their existing W.
            switch (vd.Info.GetComponentType(index))
            {
                case VertexComponentType.Float3:
                    vd.SetVector3(v, index, value);
                    break;
                case VertexComponentType.Float4:
                    SharpDX.Vector4 f = vd.GetVector4(v, index);
                    vd.SetVector4(v, index, new SharpDX.Vector4(value, f.W));
                    break;
                case VertexComponentType.Half4:
                    SharpDX.Half4 h = vd.GetHalf4(v, index);
                    vd.SetHalf4(v, index, new SharpDX.Half4(new SharpDX.Half(value.X), new SharpDX.Half(value.Y), new SharpDX.Half(value.Z), h.W));
                    break;
            }
        }

        // Keeps any other copy of the vertex data on the buffer in step with the edited one.
        private static void Sync(DrawableGeometry geom, VertexData vd)
        {
            var buffer = geom.VertexBuffer;
            if (buffer == null) return;
            // The other copies are compared by reference and pointed at the same byte array, so
            // later writes through any of them are shared.
            if (buffer.Data1 != null && buffer.Data1 != vd) buffer.Data1.VertexBytes = vd.VertexBytes;
            if (buffer.Data2 != null && buffer.Data2 != vd) buffer.Data2.VertexBytes = vd.VertexBytes;
        }

        // ---------------------------------------------------------- delete

        /// <summary>Deletes the picked pieces: every triangle of a picked geometry, and every
        /// triangle bound to a picked bone, then writes the model back through the strip engine.</summary>
        public static StripResult Remove(byte[] yftData, string yftName, byte[] hiData, string hiName,
            IReadOnlyList<int> bones, IReadOnlyList<int> geometries)
        {
            lock (LiveryEngine.Gate)
            {
                YftFile yft = LiveryEngine.Load(yftData, yftName);
                LiveryEngine.Analysis analysis = LiveryEngine.Analyze(yft);
                List<StripEngine.Shown> display = StripEngine.Display(analysis, yft);
                if (display.Count == 0)
                    throw new InvalidDataException("الملف ما فيه مجسم نقدر نقرأه.");

                // Bone indices are only filtered for being negative; an index no triangle uses
                // simply matches nothing. Geometry indices are also bounded by the display count.
                HashSet<int> pickedBones = bones.Where(i => i >= 0).ToHashSet();
                HashSet<int> pickedGeometries = geometries.Where(i => i >= 0 && i < display.Count).ToHashSet();
                if (pickedBones.Count == 0 && pickedGeometries.Count == 0)
                    throw new InvalidOperationException("Pick a piece to delete first.");

                var cuts = new List<StripCut>();
                for (int g = 0; g < display.Count; g++)
                {
                    // Geom.Bones holds one bone per triangle, so a triangle is cut when its whole
                    // geometry is picked or its bone is picked.
                    int[] triangleBones = display[g].Geom.Bones;
                    bool whole = pickedGeometries.Contains(g);
                    var triangles = new List<int>();
                    for (int t = 0; t < triangleBones.Length; t++)
                        if (whole || pickedBones.Contains(triangleBones[t])) triangles.Add(t);
                    if (triangles.Count > 0)
                        cuts.Add(new StripCut { Geometry = g, Triangles = triangles.ToArray() });
                }
                // This fires when picked bones own no triangles anywhere, even though something
                // was picked.
                if (cuts.Count == 0)
                    throw new InvalidOperationException("That piece has no mesh to delete.");

                return StripEngine.Apply(new StripInput(yftName, yftData, hiName, hiData, cuts, false, null));
            }
        }
    }
}
