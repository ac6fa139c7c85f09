/*
 * Holds one wheel's report entry: name, label, axle and side strings, position and rotation
 * arrays, collision and visual radii, overlap and issues; record equality compares the arrays by
 * reference.
 */
using System.Collections.Generic;

namespace Belvonia.Tools.Core.Wheels;

public sealed record WheelInfo(
    string Name,
    string Label,
    string Axle,
    string Side,
    float[] Position,
    float[] Rotation,
    float CollisionRadius,
    float VisualRadius,
    float Overlap,
    IReadOnlyList<string> Issues);
