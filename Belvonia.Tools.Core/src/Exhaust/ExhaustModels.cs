/*
 * ExhaustInspection groups a model's ExhaustBone entries, ExhaustEdit names a point with its new
 * position and rotation, and ExhaustResult pairs LiveryFile entries with counts, ExhaustCheck
 * entries and notes.
 */
using System;
using System.Collections.Generic;
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Core.Exhaust;

/// <summary>
/// Record equality compares the Position and Rotation arrays by reference, not element by element.
/// </summary>
public sealed record ExhaustBone(
	string Name,
	int Index,
	string Parent,
	float[] Position,
	float[] Rotation,
	int Mesh);

public sealed record ExhaustInspection(
	string Model,
	IReadOnlyList<ExhaustBone> Bones,
	IReadOnlyList<string> Names);

public sealed record ExhaustEdit(
	string Name,
	float[] Position,
	float[] Rotation);

public sealed record ExhaustCheck(
	string File,
	string Name,
	float Off,
	float Turn,
	bool Tag);

public sealed record ExhaustResult(
	IReadOnlyList<LiveryFile> Files,
	int Moved,
	int Added,
	IReadOnlyList<ExhaustCheck> Checks,
	IReadOnlyList<string> Notes);
