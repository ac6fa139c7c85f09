// Stand-in for the CodeWalker library (Clips): not the real library, written from the calls that Belvonia Tools makes.
//
// The stand-in's animation data: an Animation has Frames samples spread evenly over Duration
// (sample 0 at time 0, sample Frames-1 at Duration) and one AnimationTrack per BoneIds entry,
// in the same order. A track holds one Vector4 per sample: a position as x, y, z (w unused) or a
// rotation as the quaternion x, y, z, w. A track with a single value is constant; a track with no
// values reads as zero (positions) or the identity (rotations).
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
        public ushort Frames { get; set; }
        public AnimationTrack[] Tracks { get; set; }

        /// <summary>Where time t (seconds, clamped to 0..Duration) falls between two samples.</summary>
        public FramePosition GetFramePosition(float t)
        {
            int last = Math.Max(0, Frames - 1);
            float f = Duration > 0 && last > 0 ? Math.Clamp(t / Duration, 0f, 1f) * last : 0f;
            int f0 = Math.Min((int)MathF.Floor(f), last);
            return new FramePosition { Frame0 = f0, Frame1 = Math.Min(f0 + 1, last), Alpha = f - f0 };
        }

        /// <summary>Track track's rotation at the frame position: slerped between the two samples, or the first one.</summary>
        public Quaternion EvaluateQuaternion(FramePosition frame, int track, bool interpolate)
        {
            var values = Values(track);
            if (values.Length == 0) return Quaternion.Identity;
            var a = values[Math.Min(frame.Frame0, values.Length - 1)];
            var b = values[Math.Min(frame.Frame1, values.Length - 1)];
            var q0 = new Quaternion(a.X, a.Y, a.Z, a.W);
            var q1 = new Quaternion(b.X, b.Y, b.Z, b.W);
            return interpolate ? Quaternion.Slerp(q0, q1, frame.Alpha) : q0;
        }

        /// <summary>Track track's value at the frame position: linear between the two samples, or the first one.</summary>
        public Vector4 EvaluateVector4(FramePosition frame, int track, bool interpolate)
        {
            var values = Values(track);
            if (values.Length == 0) return Vector4.Zero;
            var a = values[Math.Min(frame.Frame0, values.Length - 1)];
            var b = values[Math.Min(frame.Frame1, values.Length - 1)];
            return interpolate ? Vector4.Lerp(a, b, frame.Alpha) : a;
        }

        private Vector4[] Values(int track) =>
            Tracks != null && track >= 0 && track < Tracks.Length ? Tracks[track]?.Values ?? Array.Empty<Vector4>() : Array.Empty<Vector4>();
    }

    /// <summary>One animated channel: a value per sample (see the top of this file).</summary>
    public class AnimationTrack
    {
        public Vector4[] Values { get; set; }
    }

    /// <summary>Two neighbouring samples and how far (0..1) a time lies from the first to the second.</summary>
    public struct FramePosition
    {
        public int Frame0 { get; set; }
        public int Frame1 { get; set; }
        public float Alpha { get; set; }
    }

    public struct AnimationBoneId
    {
        public ushort BoneId { get; set; }
        public byte Track { get; set; }
    }
}
