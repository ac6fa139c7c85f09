// Stand-in for the CodeWalker library (Clips): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{

    public class ClipMapEntry
    {
        public ClipBase Clip { get; set; }
    }

    public class ClipBase
    {
        public string ShortName { get; set; }
    }

    public class ClipAnimation : ClipBase
    {
        public Animation Animation { get; set; }
        public float StartTime { get; set; }
        public float EndTime { get; set; }
        public float Rate { get; set; }
    }

    public class ClipAnimationList : ClipBase
    {
        public ResourceSimpleArray<ClipAnimationsEntry> Animations { get; set; }
        public float Duration { get; set; }
    }

    public class ResourceSimpleArray<T>
    {
        public System.Collections.Generic.List<T> Data { get; set; }
    }

    public class ClipAnimationsEntry
    {
        public Animation Animation { get; set; }
        public float StartTime { get; set; }
        public float EndTime { get; set; }
        public float Rate { get; set; }
    }

    public class Animation
    {
        public float Duration { get; set; }
        public ResourceSimpleList64<AnimationBoneId> BoneIds { get; set; }
        public FramePosition GetFramePosition(float t) => throw new NotImplementedException();
        public Quaternion EvaluateQuaternion(FramePosition frame, int track, bool interpolate) => throw new NotImplementedException();
        public Vector4 EvaluateVector4(FramePosition frame, int track, bool interpolate) => throw new NotImplementedException();
    }

    public struct FramePosition
    {

    }

    public struct AnimationBoneId
    {
        public ushort BoneId { get; set; }
        public byte Track { get; set; }
    }
}
