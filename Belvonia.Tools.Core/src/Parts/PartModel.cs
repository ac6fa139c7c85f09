using System.Collections.Generic;

namespace Belvonia.Tools.Core.Parts;

/// <summary>
/// Rappresenta le informazioni di una singola mesh all'interno del modello.
/// </summary>
public sealed record PartMeshInfo(string Node, int Material, int Vertices, int Indices);

/// <summary>
/// Rappresenta un materiale del modello, con shader e texture associate.
/// </summary>
public sealed record PartMaterialInfo(string Name, string Shader, IReadOnlyDictionary<string, string> Textures);

/// <summary>
/// Rappresenta le informazioni di una texture estratta dal modello.
/// </summary>
public sealed record PartTextureInfo(string Name, string Format, int Width, int Height);

/// <summary>
/// Contiene tutte le informazioni estratte da un modello:
/// mesh, materiali e texture.
/// </summary>
public sealed record PartModel(string Id,
                               IReadOnlyList<PartMeshInfo> Meshes,
                               IReadOnlyList<PartMaterialInfo> Materials,
                               IReadOnlyList<PartTextureInfo> Textures);
