/*
 * Holds a ped build's output as positional records and one library object whose public members
 * must all be set at creation. Its internal name-keyed lookup tables start empty. The record
 * arrays are held by reference, so later changes to them show through.
 */
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Core.Seat;

/// <summary>
/// One bone of the rig: its name, its tag, the index of its parent and
/// its rest translation, rotation and scale.
/// </summary>
public sealed record PedBone(string Name, int Tag, int Parent, float[] Translation, float[] Rotation, float[] Scale);

/// <summary>
/// One written drawable: its name, the texture that clothes it, and its
/// final vertex and index counts.
/// </summary>
public sealed record PedPart(string Name, string Texture, int Vertices, int Indices);

/// <summary>
/// One animation: its dictionary and clip names, its length in seconds,
/// its frame rate and frame count, and the bones its rotation and
/// position tracks drive together with their values.
/// </summary>
public sealed record PedClip(string Dict, string Clip, float Duration, int Fps, int Frames, int[] RotationBones, float[] Rotations, int[] PositionBones, float[] Positions);

/// <summary>
/// A ped library the build tool made: its folder, model, bones, parts,
/// mesh, dictionaries and notes, plus the textures, <c>ycd</c>s, PNG
/// images and clips it holds, each keyed by name.
/// </summary>
public sealed class PedLibrary
{
	/// <summary>
	/// Each required member must be given in the object initializer, or creation fails to compile.
	/// </summary>
	public required string Folder { get; init; }
	public required string Model { get; init; }
	public required IReadOnlyList<PedBone> Bones { get; init; }
	public required IReadOnlyList<PedPart> Parts { get; init; }
	public required byte[] Mesh { get; init; }

	public required IReadOnlyDictionary<string, IReadOnlyList<string>> Dicts { get; init; }
	public required IReadOnlyList<string> Notes { get; init; }

	/// <summary>
	/// Names are matched ignoring case, so names differing only in case share one entry. Init lets
	/// a creator replace the whole table.
	/// </summary>
	internal Dictionary<string, Texture> Textures { get; init; } = new(StringComparer.OrdinalIgnoreCase);
	internal Dictionary<string, YcdFile> Ycds { get; init; } = new(StringComparer.OrdinalIgnoreCase);
	internal Dictionary<int, int> BoneByTag { get; init; } = new();
	/// <summary>
	/// With no setter, Png and Clips always start as these empty case-insensitive tables and can
	/// only be filled in place.
	/// </summary>
	internal Dictionary<string, byte[]> Png { get; } = new(StringComparer.OrdinalIgnoreCase);
	internal Dictionary<string, PedClip> Clips { get; } = new(StringComparer.OrdinalIgnoreCase);
}
