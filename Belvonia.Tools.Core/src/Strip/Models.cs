/*
 * Records describe a loaded model's materials, textures, geometry parts and bones. StripScene
 * gathers them with bounds, mesh bytes, an internal StripModel of per-part positions and indices,
 * and texture lookup state. StripCut and StripBridge are mutable selections that pair a geometry
 * number with triangle or index lists.
 */
using System.Collections.Generic;

namespace Belvonia.Tools.Core.Strip;
public sealed record StripMaterial(
  int Id,string Shader,string Label,bool Badge,
  IReadOnlyDictionary<string,string> Textures,
  IReadOnlyDictionary<string,float[]> Params);

public sealed record StripTexture(string Name,int Width,int Height,string Source);

public sealed record StripGeometry(
  int Material,int Vertices,int Indices,int Source);

public sealed record StripBone(string Name,int Parent);

public sealed class StripModel {
  /// <summary>
  /// Internal, so only this assembly can build a model; the arrays are kept by reference.
  /// </summary>
  internal StripModel(SharpDX.Vector3[][] positions,ushort[][] indices){
    Positions=positions;Indices=indices;
  }
  internal SharpDX.Vector3[][] Positions {get;}
  internal ushort[][] Indices {get;}
}

public sealed record StripScene(
  string Model,
  IReadOnlyList<StripMaterial> Materials,
  IReadOnlyList<StripGeometry> Geometries,
  IReadOnlyList<StripBone> Bones,
  float[] Bounds,
  byte[] Mesh,
  StripModel Cache)
{
  // Texture resolution results.
  public IReadOnlyList<StripTexture> Found {get;init;}=System.Array.Empty<StripTexture>();
  public IReadOnlyList<string> Missing {get;init;}=System.Array.Empty<string>();
  /// <summary>
  /// Keys ignore case, so names differing only in case share one entry.
  /// </summary>
  public Dictionary<string,CodeWalker.GameFiles.Texture> Lookup {get;init;}=new(System.StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Get-only: callers can add converted images to this dictionary but cannot replace it.
  /// </summary>
  public Dictionary<string,byte[]> Png {get;}=new(System.StringComparer.OrdinalIgnoreCase);
}

public sealed class StripCut {
  public int Geometry {get;set;}
  public int[] Triangles {get;set;}=System.Array.Empty<int>();
}

public sealed class StripBridge {
  public int Geometry {get;set;}
  public int[] Indices {get;set;}=System.Array.Empty<int>();
}
