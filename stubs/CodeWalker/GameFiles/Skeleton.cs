// Stand-in for the CodeWalker library (Skeleton): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    /// <summary>
    /// A bone list with its derived tables. Bone i's parent is Items[ParentIndex] (-1: none). A
    /// bone's local matrix is Scaling(Scale) * RotationQuaternion(Rotation) * Translation(Translation)
    /// in SharpDX's row-vector order, and its AbsTransform is local * parent's AbsTransform;
    /// AnimTransform is built the same way from AnimScale/AnimRotation/AnimTranslation.
    /// </summary>
    public class Skeleton
    {
        public SkeletonBonesBlock Bones { get; set; }
        public ResourcePointerArray64<SkeletonBoneTag> BoneTags { get; set; }
        public System.Collections.Generic.Dictionary<ushort, Bone> BonesMap { get; set; }

        private Bone[] Items => Bones?.Items ?? Array.Empty<Bone>();

        /// <summary>Sets each bone's Index to its place in the list.</summary>
        public void BuildIndices()
        {
            var items = Items;
            for (int i = 0; i < items.Length; i++)
                if (items[i] != null) items[i].Index = (short)i;
        }

        /// <summary>
        /// Rebuilds the tag lookup table from the bones' Tag values (the tags themselves are kept):
        /// one bucket per bone, a tag goes into bucket tag % buckets, and each chain lists its bones
        /// in ascending index order.
        /// </summary>
        public void BuildBoneTags()
        {
            var items = Items;
            var buckets = new SkeletonBoneTag[Math.Max(1, items.Length)];
            for (int i = items.Length - 1; i >= 0; i--)
            {
                if (items[i] == null) continue;
                int slot = (int)(items[i].Tag % (uint)buckets.Length);
                buckets[slot] = new SkeletonBoneTag { BoneTag = items[i].Tag, BoneIndex = (uint)i, Next = buckets[slot] };
            }
            BoneTags = new ResourcePointerArray64<SkeletonBoneTag> { data_items = buckets };
        }

        /// <summary>Points each bone's Parent at Items[ParentIndex], or null when the index is out of range.</summary>
        public void AssignBoneParents()
        {
            var items = Items;
            foreach (var bone in items)
                if (bone != null)
                    bone.Parent = bone.ParentIndex >= 0 && bone.ParentIndex < items.Length ? items[bone.ParentIndex] : null;
        }

        /// <summary>
        /// Recomputes every bone's AbsTransform and AnimTransform, parents first whatever the list
        /// order. A parent chain that loops back on itself is cut where it closes.
        /// </summary>
        public void BuildTransformations()
        {
            var items = Items;
            var state = new byte[items.Length]; // 0 to do, 1 in progress, 2 done
            for (int i = 0; i < items.Length; i++) Build(items, state, i);
        }

        private static void Build(Bone[] items, byte[] state, int i)
        {
            var bone = items[i];
            if (bone == null || state[i] == 2) return;
            state[i] = 1;
            int p = bone.ParentIndex;
            bool hasParent = p >= 0 && p < items.Length && items[p] != null && state[p] != 1;
            if (hasParent) Build(items, state, p);
            Matrix abs = Local(bone.Scale, bone.Rotation, bone.Translation);
            Matrix anim = Local(bone.AnimScale, bone.AnimRotation, bone.AnimTranslation);
            if (hasParent)
            {
                abs *= items[p].AbsTransform;
                anim *= items[p].AnimTransform;
            }
            bone.AbsTransform = abs;
            bone.AnimTransform = anim;
            state[i] = 2;
        }

        private static Matrix Local(Vector3 scale, Quaternion rotation, Vector3 translation)
        {
            // An all-zero quaternion (a field never filled) counts as no rotation.
            if (rotation.X == 0 && rotation.Y == 0 && rotation.Z == 0 && rotation.W == 0) rotation = Quaternion.Identity;
            return Matrix.Scaling(scale) * Matrix.RotationQuaternion(rotation) * Matrix.Translation(translation);
        }

        /// <summary>Maps each Tag to its bone; when two bones share a tag the first keeps it.</summary>
        public void BuildBonesMap()
        {
            var map = new System.Collections.Generic.Dictionary<ushort, Bone>();
            foreach (var bone in Items)
                if (bone != null) map.TryAdd(bone.Tag, bone);
            BonesMap = map;
        }
    }

    public class SkeletonBonesBlock
    {
        public Bone[] Items { get; set; }
    }

    public class SkeletonBoneTag
    {
        public uint BoneTag { get; set; }
        public uint BoneIndex { get; set; }
        public SkeletonBoneTag Next { get; set; }
    }

    public class Bone
    {
        public string Name { get; set; }
        public ushort Tag { get; set; }
        public short Index { get; set; }
        public short Index2 { get; set; }
        public short ParentIndex { get; set; }
        public short NextSiblingIndex { get; set; }
        public Bone Parent { get; set; }
        public EBoneFlags Flags { get; set; }
        public Vector3 Translation { get; set; }
        public Quaternion Rotation { get; set; }
        public Vector3 Scale { get; set; }
        public Vector4 TransformUnk { get; set; }
        public Vector3 AnimTranslation { get; set; }
        public Quaternion AnimRotation { get; set; }
        public Vector3 AnimScale { get; set; }
        public Matrix AnimTransform { get; set; }
        public Matrix AbsTransform { get; set; }

        /// <summary>
        /// The stand-in's own 16-bit tag of a bone name: a Jenkins one-at-a-time hash over the
        /// name's UTF-8 bytes, upper-cased first so tags ignore case as the callers' name matches
        /// do, with the two 16-bit halves of the result xor-ed together. Empty or null gives 0.
        /// </summary>
        public static ushort CalculateBoneHash(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            uint h = JenkHash.GenHash(name.ToUpperInvariant());
            return (ushort)((h ^ (h >> 16)) & 0xFFFF);
        }
    }

    public enum EBoneFlags : ushort
    {
        RotX = 1,
        RotY = 2,
        RotZ = 4,
        LimitRotation = 8,
    }

    public class Joints
    {
        public uint VFT { get; set; }
        public uint Unknown_4h { get; set; }
        public ushort Unknown_36h { get; set; }
        public JointRotationLimit_s[] RotationLimits { get; set; }
    }

    public struct JointRotationLimit_s
    {
        public ushort BoneId { get; set; }
        public Vector3 Min { get; set; }
        public Vector3 Max { get; set; }
        public uint Unknown_Ch { get; set; }
        public uint Unknown_10h { get; set; }
        public float Unknown_2Ch { get; set; }
        public float Unknown_40h { get; set; }
        public float Unknown_50h { get; set; }
        public float Unknown_54h { get; set; }
        public float Unknown_58h { get; set; }
        public float Unknown_74h { get; set; }
        public float Unknown_78h { get; set; }
        public float Unknown_7Ch { get; set; }
        public float Unknown_80h { get; set; }
        public float Unknown_84h { get; set; }
        public float Unknown_88h { get; set; }
        public float Unknown_8Ch { get; set; }
        public float Unknown_90h { get; set; }
        public float Unknown_94h { get; set; }
        public float Unknown_98h { get; set; }
        public float Unknown_9Ch { get; set; }
        public float Unknown_A0h { get; set; }
        public float Unknown_A4h { get; set; }
        public float Unknown_A8h { get; set; }
        public float Unknown_ACh { get; set; }
        public float Unknown_B0h { get; set; }
        public float Unknown_B4h { get; set; }
        public float Unknown_B8h { get; set; }
        public uint Unknown_BCh { get; set; }
    }
}
