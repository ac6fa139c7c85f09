/*
 * Immutable records carry parsed metadata: vehicle entries that nest their handling, variation and
 * kits, file status with errors, and manifests with their files and data lines.
 */
namespace Belvonia.Tools.Core.Meta;

public sealed record HandlingView(string File, int Line, string Name, MetaField[] Fields);

/// <summary>
/// Equality compares array members by reference, so equal contents in separate arrays are unequal.
/// </summary>
public sealed record VehicleView(
    string Model,
    string File,
    int Line,
    MetaField[] Fields,
    string[] Flags,
    TxdLink[] Txd,
    VariationView Variation,
    KitView[] Kits,
    HandlingView Handling);

public sealed record MetaFileInfo(
    string Path,
    string Kind,
    int Bytes,
    bool Changed,
    bool Created,
    string Error,
    int ErrorLine);

public sealed record DataFileLine(string Type, string Pattern, int Line);

public sealed record ManifestView(
    string File,
    string[] Files,
    DataFileLine[] DataFiles,
    bool HasFxVersion,
    bool HasGame);
