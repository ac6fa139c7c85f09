/*
 * Immutable data records only: lights and vehicle files go in, while files, notes and a setting
 * come out, and nothing here validates values.
 */
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Meta;

namespace Belvonia.Tools.Core.Safety;

/// <summary>
/// Join and Grow have defaults, so callers may omit them, and record equality compares the arrays
/// by reference.
/// </summary>
public sealed record SafetyLight(
    int Siren,
    string Colour,
    uint Sequencer,
    int Multiples,
    string Direction,
    float Size,
    float Inset,
    string Bone,
    float[] Positions,
    float[] Normals,
    int[] Indices,
    bool Join = false,
    float Grow = 1f);

/// <summary>
/// YtdName and Ytd are nullable, so a texture file may be absent.
/// </summary>
public sealed record SafetyInput(
    string Model,
    IReadOnlyList<(string RelativePath, byte[] Bytes)> Yfts,
    string? YtdName,
    byte[]? Ytd,
    IReadOnlyList<MetaFileText> Metas,
    IReadOnlyList<SafetyLight> Lights);

public sealed record SafetyResult(
    IReadOnlyList<LiveryFile> Files,
    IReadOnlyList<string> Notes,
    int Setting);
