/*
 * Immutable record describing one texture by name, width, height and source string.
 */
namespace Belvonia.Tools.Core.Siren;

public sealed record SirenTexture(string Name, int Width, int Height, string Source);
