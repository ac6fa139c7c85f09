/*
 * Holds wheel edits keyed by string, together with radius-matching, collision-clearing and
 * clearance settings.
 */
using System.Collections.Generic;

namespace Belvonia.Tools.Core.Wheels;

public sealed record WheelSave(
    IReadOnlyDictionary<string, WheelEdit> Wheels,
    bool MatchRadius,
    bool ClearCollision,
    float Clearance);
