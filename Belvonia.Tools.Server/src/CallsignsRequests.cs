/*
 * Positional records that nest the save payload: one save request holds cars and metadata texts,
 * and each car holds its mesh parts.
 */
using System.Collections.Generic;

namespace Belvonia.Tools.Server;

public sealed record CallsignPartRequest (
    string Slot,
    string Glyph,
    string Atlas,
    float[] Positions,
    float[] Normals,
    float[] Uvs,
    int[] Indices);

public sealed record CallsignMetaRequest (string Path, string Text);

public sealed record CallsignCarRequest (
    string Model,
    string Prefix,
    CallsignPartRequest[] Parts,
    string Colour,
    int? Paint);

/// <summary>
/// Paths may be null when no overrides are sent.
/// </summary>
public sealed record CallsignSaveRequest (
    CallsignCarRequest[] Cars,
    CallsignMetaRequest[] Metas,
    Dictionary<string, string>? Paths);
