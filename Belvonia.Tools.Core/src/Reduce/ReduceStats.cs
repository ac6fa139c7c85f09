namespace Belvonia.Tools.Core.Reduce;

/// <summary>What reduce did to one .yft: how much it weighed, and how much it draws.</summary>
/// <param name="Name">The .yft's name.</param>
/// <param name="Bytes">Its size.</param>
/// <param name="Graphics">Its graphics memory.</param>
/// <param name="System">Its system memory.</param>
/// <param name="Triangles">The triangles of its drawables.</param>
/// <param name="Vertices">The vertices of its drawables.</param>
public sealed record ReduceStats(
    string Name,
    long Bytes,
    long Graphics,
    long System,
    int[] Triangles,
    int[] Vertices);
