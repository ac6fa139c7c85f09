/*
 * Records that carry flare lines, arches and shape settings into a widening pass, and carry the
 * changed files, moved-vertex count and notes back out.
 */
namespace Belvonia.Tools.Core.Widebody;

public sealed record WidebodyArch(string Axle, IReadOnlyList<string> Wheels, float[] Center, float Radius, float Outer, float[][] Points);
/// <summary>
/// Each point's second and third entries give the line's y and z; Width may be negative, pulling
/// inward.
/// </summary>
public sealed record WidebodyFlare(float[][] Points, float Outer, float Width, float Spread, float Wheels = 0f, IReadOnlyList<string>? WheelBones = null);
public sealed record WidebodyInput(IReadOnlyList<(string FileName, byte[] Bytes)> Yfts, IReadOnlyList<WidebodyFlare>? Flares, string Shape, float Depth);
public sealed record WidebodyResult(IReadOnlyList<Livery.LiveryFile> Files, int Moved, IReadOnlyList<string> Notes);
