/*
 * Passive data shapes: a scene holds read-only lists of materials, textures and meshes, and no
 * code here checks that array sizes or mesh fields agree.
 */
using System.Collections.Generic;

namespace Belvonia.Tools.Core.Parts;

/// <summary>
/// Record equality compares Pixels by reference, not by contents.
/// </summary>
public sealed record Z3dTexture(
    string Name,
    string Format,
    int Width,
    int Height,
    int Pitch,
    byte[] Pixels);

public sealed record Z3dMaterial(
    string Name,
    string Shader,
    IReadOnlyDictionary<string, string> Textures,
    IReadOnlyDictionary<string, float[]> Params);

public sealed class Z3dMesh
{
    /// <summary>
    /// Only Node has a setter, so every other mesh field is fixed once initialized.
    /// </summary>
    public required string Node { get; set; }
    public required int Material { get; init; }
    public required float[] Positions { get; init; }
    public required float[] Normals { get; init; }
    /// <summary>
    /// Tangents must be set explicitly, but it may be null.
    /// </summary>
    public required float[]? Tangents { get; init; }
    public required float[] Uvs { get; init; }
    public required int[] Indices { get; init; }
}

public sealed class Z3dScene
{
    public byte[]? Thumbnail { get; init; }

    public required IReadOnlyList<Z3dMaterial> Materials { get; init; }
    public required IReadOnlyList<Z3dTexture> Textures { get; init; }
    public required IReadOnlyList<Z3dMesh> Meshes { get; init; }
}
