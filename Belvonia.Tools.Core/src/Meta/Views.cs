/*
 * Immutable positional records that hold parsed vehicle metadata entries; they compare by value,
 * but array members such as Colors, Kits and Models compare by reference.
 */
namespace Belvonia.Tools.Core.Meta;

public sealed record MetaField(string Name, string Kind, string Value, int Line);

public sealed record TxdLink(string Parent, string Child, int Line);

public sealed record PlateChance(string Name, int Value);

/// <summary>
/// Colors is jagged, so each inner array may hold a different number of values.
/// </summary>
public sealed record VariationView(string File, int Line, int[][] Colors, int Liveries,
	string[] Kits, string? LightSettings, string? SirenSettings, PlateChance[] Plates);

public sealed record KitView(string File, int Line, string Name, long Id, string Type,
	int Mods, int Stats, string[] Models);

public sealed record WheelView(string File, int Line, int Slot, string Name, string? Label,
	double? Radius, bool Rear);

/*
 * Immutable records carry parsed metadata: vehicle entries that nest their handling, variation and
 * kits, file status with errors, and manifests with their files and data lines.
 */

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
