/*
 * Immutable records passed to the 3D preview. A LiveryScene bundles the model name, its materials,
 * panels and geometries with Bounds, Mesh bytes and an optional LiveryModel. LiveryFile pairs an
 * output name with its bytes.
 */
namespace Belvonia.Tools.Core.Livery;

/// <summary>خامة في المجسم ممكن تنرسم عليها الاسكنات.</summary>
public sealed record LiveryMaterial(
    int Id,
    string Shader,
    string Label,
    string Mode,
    bool Selected,
    int Triangles);

/// <summary>قطعة من المجسم وعدد مثلثاتها.</summary>
public sealed record LiveryPanel(
    int Id,
    string Name,
    int Triangles);

/// <summary>هندسة وحدة: خامتها وعدد الرؤوس والفهارس.</summary>
public sealed record LiveryGeometry(
    int Material,
    int Vertices,
    int Indices);

/// <summary>
/// مشهد العارض الواحد.
/// </summary>
public sealed record LiveryScene(
    string Model,
    System.Collections.Generic.IReadOnlyList<LiveryMaterial> Materials,
    System.Collections.Generic.IReadOnlyList<LiveryPanel> Panels,
    System.Collections.Generic.IReadOnlyList<LiveryGeometry> Geometries,
    float[] Bounds,
    byte[] Mesh,
    LiveryModel? Cache);

/// <summary>
/// LiveryMeta returns one of these for each written file or snippet.
/// </summary>
public sealed record LiveryFile(string Name, byte[] Data);
