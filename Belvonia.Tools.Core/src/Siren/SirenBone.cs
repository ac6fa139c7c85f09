/*
 * Immutable record of a named bone with parent and tag integers plus position, forward and
 * rotation float arrays.
 */
namespace Belvonia.Tools.Core.Siren;

public sealed record SirenBone(string Name, int Parent, int Tag, float[] Position, float[] Forward, float[] Rotation);
