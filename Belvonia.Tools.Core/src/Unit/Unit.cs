using System.Collections.Generic;
using System.Numerics;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Meta;
using CodeWalker.GameFiles;
namespace Belvonia.Tools.Core.Unit;

/// <summary>Bounding box for one glyph cell in an atlas</summary>
public sealed record UnitGlyphBox(string Glyph, int[] Box);

/// <summary>Atlas layout — one texture and the rectangles of its named glyphs</summary>
public sealed record UnitAtlas(string Name, int Width, int Height, IReadOnlyList<UnitGlyphBox> Glyphs);

/// <summary>Geometry and metadata for one overlay or prop part</summary>
public sealed record UnitPart(string Slot, string Glyph, string Atlas, float[] Positions, float[] Normals, float[] Uvs, int[] Indices, string Bone = "chassis");

/// <summary>Build input — model, prefix and parts plus texture dictionary and metadata</summary>
public sealed record UnitInput(string Model, string Prefix, IReadOnlyList<UnitPart> Parts, (string Name, byte[] Data)? Ytd, IReadOnlyList<MetaFileText> Metas, string? Colour = null, int Paint = 0);

/// <summary>Build outputs as embeddable file payloads</summary>
public sealed record UnitResult(IReadOnlyList<LiveryFile> Yfts, LiveryFile Ytd, IReadOnlyList<LiveryFile> Metas, string Mods, string Kit, IReadOnlyList<string> Notes);
