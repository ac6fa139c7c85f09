/*
 * Plain immutable records, with LightsInspection grouping pieces, bones, roles and issues per
 * model and LightsResult reusing the livery LiveryFile record for its rewritten output.
 */
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Core.Lights;

/// <summary>
/// Record equality compares the float arrays by reference, so two pieces holding equal bounds still
/// count as different.
/// </summary>
public sealed record LightPiece(string Key, int Id, string Bone, int Vertices, float[] Min, float[] Max, float[] Center, float[] Triangles, IReadOnlyList<LightIssue> Issues);
public sealed record LightBone(string Name, float[] Position);
public sealed record LightRole(int Id, string Bone, string Label, string Kind);
public sealed record LightsInspection(string Model, IReadOnlyList<LightPiece> Pieces, IReadOnlyList<LightBone> Bones, IReadOnlyList<LightIssue> Issues, IReadOnlyList<LightRole> Roles);
public sealed record LightEdit(int From, int To, float[] Min, float[] Max);
public sealed record LightsResult(IReadOnlyList<LiveryFile> Files, int Changed, IReadOnlyList<string> Notes);
