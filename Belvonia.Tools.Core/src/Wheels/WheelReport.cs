/*
 * Gathers per-wheel info with body and shell float arrays; record equality compares these arrays
 * by reference.
 */
using System.Collections.Generic;

namespace Belvonia.Tools.Core.Wheels;

public sealed record WheelReport(
    IReadOnlyList<WheelInfo> Wheels,
    float[] Body,
    float[] Shell);
