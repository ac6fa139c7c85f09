/*
 * Immutable records describing glyph atlases and the per-character triangle meshes placed from
 * them; they only carry data.
 */
namespace Belvonia.Tools.Core.Callsign;

using System.Collections.Generic;

/// <summary>Glyph and its box in an atlas.</summary>
public sealed record CallsignGlyphBox(string Glyph, int[] Box);

/// <summary>
/// An atlas stores its pixel size alongside its glyph boxes. Glyphs is a read-only list, but each
/// Box array can still be changed.
/// </summary>
public sealed record CallsignAtlas(
    string Name,
    int Width,
    int Height,
    IReadOnlyList<CallsignGlyphBox> Glyphs);

/// <summary>Triangle list for one callsign character.</summary>
public sealed record CallsignPart(
    string Slot,
    string Glyph,
    string Atlas,
    float[] Positions,
    float[] Normals,
    float[] Uvs,
    int[] Indices);
