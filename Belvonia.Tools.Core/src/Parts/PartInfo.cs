namespace Belvonia.Tools.Core.Parts;

/// <summary>A part kept in the library, with what its model holds.</summary>
public sealed record PartInfo
(
    string Id,
    string               Name,
    string               File,
    long                 Bytes,
    DateTimeOffset       Added,
    IReadOnlyList<PartObject> Objects,
    int                  Materials,
    int                  Textures,
    float[] Size,
    float[] Center,
    float  Scale = 1f
);
