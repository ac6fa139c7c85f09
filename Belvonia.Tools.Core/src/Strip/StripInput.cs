using System.Collections.Generic;

namespace Belvonia.Tools.Core.Strip;

/// <summary>
/// The source for a strip-cut operation.
/// </summary>
/// <param name="YftName">Name of the low-LOD source drawable.</param>
/// <param name="Yft">Raw bytes of the low-LOD source drawable.</param>
/// <param name="HiYftName">Name of the high-LOD companion, or <c>null</c> when the asset has none.</param>
/// <param name="HiYft">Raw bytes of the high-LOD companion, or <c>null</c> when none exists.</param>
/// <param name="Cuts">The polygons to remove.</param>
/// <param name="Fill">Whether the cut surfaces are back-filled.</param>
/// <param name="Bridges">Optional bridge geometry to place into the cut. Null or empty for none.</param>
public sealed record StripInput(
    string YftName,
    byte[] Yft,
    string? HiYftName,
    byte[]? HiYft,
    IReadOnlyList<StripCut> Cuts,
    bool Fill,
    IReadOnlyList<StripBridge>? Bridges = null);

/// <summary>
/// The output of a strip-cut operation.
/// </summary>
/// <param name="Files">The rewritten files.</param>
/// <param name="Removed">How many polygons were removed.</param>
/// <param name="Patched">How many drawable models the removal touched.</param>
/// <param name="Notes">Human-readable notes about the operation.</param>
public sealed record StripResult(
    IReadOnlyList<Belvonia.Tools.Core.Livery.LiveryFile> Files,
    int Removed,
    int Patched,
    IReadOnlyList<string> Notes);
