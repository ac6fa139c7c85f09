/*
 * Positional records carry a parts-pack build's inputs and its output files, notes and texture
 * names.
 */
namespace Belvonia.Tools.Core.Parts;

/// <summary>
/// Each placement travels with its own scene; IsShared is a caller-supplied test on names.
/// </summary>
public sealed record PartsBuildInput(IReadOnlyList<(string Name, byte[] Bytes)> Yfts, IReadOnlyList<(PartPlacement Placement, Z3dScene Scene)> Placements, string YtdName, byte[] Ytd, bool FullQuality, Func<string, bool> IsShared);

public sealed record PartsFile(string Name, byte[] Data);

public sealed record PartsBuildResult(IReadOnlyList<PartsFile> Files, IReadOnlyList<string> Notes, IReadOnlyList<string> Textures);
