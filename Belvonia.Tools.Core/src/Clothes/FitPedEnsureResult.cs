/*
 * Immutable positional record carrying one preparation run's outcome; record equality compares
 * Notes by list reference, not contents.
 */
using CodeWalker.GameFiles;
using Belvonia.Tools.Core;

namespace Belvonia.Tools.Core.Clothes;

public sealed record FitPedEnsureResult(
    string Folder,
    string Model,
    string Gender,
    bool Cached,
    int Drawables,
    int Textures,
    int Anims,
    IReadOnlyList<string> Notes,
    string GameFolder);
