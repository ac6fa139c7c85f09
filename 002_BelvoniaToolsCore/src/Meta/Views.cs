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
