/*
 * Holds one assembled scene: model name, materials, geometries, bones, bounds, raw mesh bytes,
 * texture list and missing names, all required and fixed once the object is created. Collision
 * defaults to an empty list when not given.
 */
namespace Belvonia.Tools.Core.Siren;

using CodeWalker.GameFiles;

public sealed class SirenScene
{
    public required string Model { get; init; }
    public required IReadOnlyList<SirenMaterial> Materials { get; init; }
    public required IReadOnlyList<SirenGeometry> Geometries { get; init; }
    public required IReadOnlyList<SirenBone> Bones { get; init; }
    public required float[] Bounds { get; init; }
    public required byte[] Mesh { get; init; }
    public required IReadOnlyList<SirenTexture> Textures { get; init; }
    public required IReadOnlyList<string> Missing { get; init; }
    public IReadOnlyList<SirenCollision> Collision { get; init; } = [];

    /// <summary>
    /// Name-to-texture map matched case-insensitively; an initializer may supply its own
    /// dictionary.
    /// </summary>
    internal Dictionary<string, Texture> Lookup { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Case-insensitive byte store that starts empty and cannot be replaced, though entries can be
    /// added.
    /// </summary>
    internal Dictionary<string, byte[]> Png { get; } = new(StringComparer.OrdinalIgnoreCase);
}
