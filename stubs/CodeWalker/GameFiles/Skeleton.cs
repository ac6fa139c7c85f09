// Stand-in for the CodeWalker library (Skeleton): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public class Skeleton
    {
        public SkeletonBonesBlock Bones { get; set; }
        public ResourcePointerArray64<SkeletonBoneTag> BoneTags { get; set; }
        public System.Collections.Generic.Dictionary<ushort, Bone> BonesMap { get; set; }
        public void BuildIndices() => throw new NotImplementedException();
        public void BuildBoneTags() => throw new NotImplementedException();
        public void AssignBoneParents() => throw new NotImplementedException();
        public void BuildTransformations() => throw new NotImplementedException();
        public void BuildBonesMap() => throw new NotImplementedException();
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
        public static ushort CalculateBoneHash(string name) => throw new NotImplementedException();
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
