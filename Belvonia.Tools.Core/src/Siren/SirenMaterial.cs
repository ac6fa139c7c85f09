/*
 * Immutable record holding a material id, shader name, string texture map and named float-array
 * parameters.
 */
namespace Belvonia.Tools.Core.Siren;

public sealed record SirenMaterial(int Id, string Shader, IReadOnlyDictionary<string, string> Textures, IReadOnlyDictionary<string, float[]> Params);
