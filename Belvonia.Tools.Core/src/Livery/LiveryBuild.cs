using System.Collections.Generic;

namespace Belvonia.Tools.Core.Livery;

/// <summary>Input to a livery build: a plan plus its source files.</summary>
public sealed record LiveryBuildInput(
    string YftName,
    byte[] Yft,
    byte[]? HiYft,
    string? HiYftName,
    string? YtdName,
    byte[]? Ytd,
    string CarVariations,
    string Vehicles,
    LiveryPlan Plan,
    IReadOnlyList<byte[]> Signs,
    int Size,
    bool Mipmaps,
    byte[]? Manual = null);

/// <summary>What a livery build produced: finished outputs plus a warning/summary trail.</summary>
public sealed record LiveryBuildResult(
    IReadOnlyList<LiveryFile> Files,
    IReadOnlyList<string> Notes,
    int Geometries,
    int AddedVertices,
    int Liveries);
