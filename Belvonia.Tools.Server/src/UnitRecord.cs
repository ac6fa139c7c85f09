namespace Belvonia.Tools.Server;

/// <summary>One extracted material's part for a unit save.</summary>
public sealed record UnitPartRequest(
    string Slot, string Glyph, string Atlas,
    float[] Positions, float[] Normals, float[] Uvs,
    int[] Indices, string Bone);

/// <summary>A unit meta file the editor re-emits (handling / physics).</summary>
public sealed record UnitMetaRequest(string Path, string Text);

/// <summary>One model being saved back to its vehicles.meta entry.</summary>
public sealed record UnitCarRequest(
    string Model, string Prefix, UnitPartRequest[] Parts,
    string? Colour, int? Paint);

/// <summary>
/// A save-selection request: every processed model plus the unit's
/// non-model metas (handling and co. once edited) and each model's
/// vehicles.meta entry text keyed by file name.
/// </summary>
public sealed record UnitSaveRequest(
    UnitCarRequest[] Cars, UnitMetaRequest[] Metas,
    Dictionary<string, string> Paths);
