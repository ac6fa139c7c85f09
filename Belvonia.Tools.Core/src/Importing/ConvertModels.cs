/*
 * Immutable records with value equality carry a conversion job in and describe meshes, textures,
 * finishes and attachment points. A job holds ConvertDummyIn entries, which keep only a name and
 * position, while ConvertDummy adds labels, a group and two flags.
 */
namespace Belvonia.Tools.Core.Importing
{
   public sealed record ConvertDummy(
      string Name,
      string Title,
      string Hint,
      string Group,
      bool Manual,
      float X, 
      float Y, 
      float Z,
      bool Sure
   );


   public sealed record ConvertDummyIn(
      string Name,
      float X, 
      float Y, 
      float Z
   );


   /// <summary>
   /// Textures and Face are optional, defaulting to null and 0, so callers may leave them out.
   /// </summary>
   public sealed record ConvertJob(
      string Model,
      float Scale,
      ConvertDummyIn[] Dummies,
      string[] Finishes,
      string[]? Textures = null,
      int Face = 0
   );


   public sealed record ConvertMeshInfo(
      string Name,
      int Triangles,
      string? Finish,
      string? Shader,
      int Bone,
      bool Body,
      string? Texture,
      int Material
   );


   public sealed record ConvertTextureInfo(
      string Name,
      int Width,
      int Height
   );


   public sealed record ConvertFinishInfo(
      string Id,
      string Label,
      string Shader
   );
}
