/*
 * One logo from the library: its texture as PNG bytes and its mesh as flat arrays, with the
 * extent, the direction it was built facing and the axis that lies along its width.
 */
namespace Belvonia.Tools.Core.Strip;

public sealed class BadgeMesh
{
    public string Id { get; set; } = "";

    public string TextureName { get; set; } = "";

    public byte[] TexturePng { get; set; } = [];

    /// <summary>Width, height and depth of the mesh.</summary>
    public float[] Size { get; set; } = [0, 0, 0];

    public float[] Facing { get; set; } = [0, -1, 0];

    public float[] Axis { get; set; } = [1, 0, 0];

    /// <summary>x, y, z triples.</summary>
    public float[] Positions { get; set; } = [];

    /// <summary>x, y, z triples, one per position.</summary>
    public float[] Normals { get; set; } = [];

    /// <summary>u, v pairs, one per position.</summary>
    public float[] Uvs { get; set; } = [];

    public int[] Indices { get; set; } = [];
}
