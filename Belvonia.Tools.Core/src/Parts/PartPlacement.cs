/*
 * Positional record placing one part: object names, position, rotation, scale, bone.
 */
namespace Belvonia.Tools.Core.Parts;

public sealed record PartPlacement(string Part, string[] Objects, float[] Position, float[] Rotation, float Scale, string Bone);
