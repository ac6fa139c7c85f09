/*
 * Immutable record pairing a collision name with an integer parent value.
 */
namespace Belvonia.Tools.Core.Siren;

public sealed record SirenCollision(string Name, int Parent);
