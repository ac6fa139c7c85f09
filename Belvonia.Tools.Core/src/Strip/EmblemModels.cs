/*
 * Immutable records carry an emblem job: placements and model and texture bytes go in, and
 * LiveryFile outputs with notes come back.
 */
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Core.Strip
{
    /// <summary>
    /// Record equality compares the float arrays by reference, so two places with equal coordinates
    /// in separate arrays are not equal.
    /// </summary>
    public sealed record EmblemPlace(
        string Badge,
        float[] Position,
        float[] Facing,
        float[] Axis,
        float Slot,
        string Bone);
}
