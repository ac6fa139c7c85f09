/*
 * Positional record that holds several model and metadata files but only a single texture file.
 */
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Core.Callsign;

public sealed record CallsignResult(
    IReadOnlyList<LiveryFile> Yfts,
    LiveryFile Ytd,
    IReadOnlyList<LiveryFile> Metas,
    string Mods,
    string Kit,
    IReadOnlyList<string> Notes);
