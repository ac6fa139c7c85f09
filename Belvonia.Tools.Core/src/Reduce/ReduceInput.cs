using Belvonia.Tools.Core.Strip;

namespace Belvonia.Tools.Core.Reduce;

/// <summary>Everything reduce needs: the files' bytes, and the cuts.</summary>
/// <param name="YftName">The .yft's name.</param>
/// <param name="Yft">The .yft's bytes.</param>
/// <param name="HiName">The _hi.yft's name.</param>
/// <param name="Hi">The _hi.yft's bytes.</param>
/// <param name="Picks">The cuts.</param>
/// <param name="Keep">How much to keep.</param>
/// <param name="Error">The error allowed.</param>
/// <param name="Even">Whether to reduce evenly.</param>
public sealed record ReduceInput(
    string YftName,
    byte[] Yft,
    string HiName,
    byte[] Hi,
    IReadOnlyList<StripCut> Picks,
    float Keep,
    float Error,
    bool Even);

/// <summary>What reduce made: the new files and what each weighs.</summary>
/// <param name="Files">The new files.</param>
/// <param name="Stats">What it weighed.</param>
/// <param name="Picked">The cuts there were.</param>
/// <param name="Kept">The cuts kept.</param>
/// <param name="Shown">What is shown for each stat.</param>
/// <param name="Notes">What didn't do what was asked.</param>
public sealed record ReduceResult(
    IReadOnlyList<Livery.LiveryFile> Files,
    IReadOnlyList<ReduceStats> Stats,
    int Picked,
    int Kept,
    int[][] Shown,
    IReadOnlyList<string> Notes);
