/*
 * Immutable record tying a named geometry to material, vertex and index integers, shader, and a
 * Copy flag defaulting to false.
 */
namespace Belvonia.Tools.Core.Siren;

public sealed record SirenGeometry(int Material, int Vertices, int Indices, string Name, string Shader, bool Copy = false);
