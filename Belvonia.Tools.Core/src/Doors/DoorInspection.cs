/*
 * Immutable records describe one door workflow: an inspection lists a model's panels, edits pair a
 * panel name with an angle, and a result gathers the written files, the measured angles and notes.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Core.Doors;

/// <summary>The <c>DOOR_*</c> vehicle-bone panels present on a model.</summary>
public sealed record DoorInspection(string Model, IReadOnlyList<DoorPanel> Panels);

/// <summary>
/// Rotates one door panel about its hinge.
/// </summary>
public sealed record DoorEdit(string Name, float Degrees);

/// <summary>One <c>doorCheck</c> assertion against the reloaded <c>.yft</c>: the panel's current angle in degrees.</summary>
public sealed record DoorCheck(string File, string Name, float Degrees);

/// <summary>
/// Gathers the outputs of one run; each check carries its own file name, so checks for the same
/// panel from different files stay distinct.
/// </summary>
public sealed record DoorResult(
    IReadOnlyList<Livery.LiveryFile> Files,
    IReadOnlyList<DoorCheck> Checks,
    IReadOnlyList<string> Notes);
