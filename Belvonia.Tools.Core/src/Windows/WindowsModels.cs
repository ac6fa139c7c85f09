/*
 * Result types for the glass page. An inspection holds one report per window, plus loose glass,
 * the draw order and the rename count, and each report carries its issues as level and text pairs.
 * The records only hold data; the few computed properties read fields of the same record.
 */
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Core.Windows;

/// <summary>One piece of a window's glass, as it sits in the file.</summary>
public sealed record WindowPart(string Shader, int Vertices, string Texture);

/// <summary>What the glass page shows for one car.</summary>
public sealed record WindowsInspection(
    string Car,
    /// <summary>The stock windows first, then any other window-named bones.</summary>
    IReadOnlyList<WindowReport> Windows,
    /// <summary>Glass bound to a bone that is not a window (a door, a lamp, the body).</summary>
    IReadOnlyList<LooseGlass> Loose,
    int WindowCrashCount,
    /// <summary>Where the glass sits in the draw order: does anything draw after it.</summary>
    GlassOrder Draw,
    /// <summary>How many bone or shader names this vehicle should answer to and would otherwise miss.</summary>
    int NamesToFix);

/// <summary>Where the glass sits in the draw order. The pane has no depth of its own, so a body
/// panel drawn after it paints over it: the clear reads as black and everything under it stops colouring.</summary>
public sealed record GlassOrder(bool Sorted, int FirstAt, int GlassShaders, int Shaders)
{
    /// <summary>
    /// Glass with no unsorted list or model is never at risk. Having no glass at all is never at
    /// risk either.
    /// </summary>
    public bool AtRisk => GlassShaders > 0 && !Sorted;
}

/// <summary>One window of a car.</summary>
/// <param name="Bone">The name the game looks for (window_lf, windscreen_r, ...).</param>
/// <param name="Label">What it is called on screen.</param>
public sealed record WindowReport(
    string Bone,
    string Label,
    /// <summary>Bone index, -1 when the bone is missing.</summary>
    int Index,
    /// <summary>Parent bone as stored, which also fixes where the glass rolls to.</summary>
    string? Parent,
    /// <summary>The door the window belongs to (door_dside_f, ...) or null for a body-mounted one.</summary>
    string? Door,
    int GlassVertices,
    int InnerVertices,
    IReadOnlyList<WindowPart> Parts,
    /// <summary>Physics part bound to this bone, -1 when there is none.</summary>
    int PhysicsIndex,
    /// <summary>True when that physics part actually carries collision.</summary>
    bool HasShape,
    /// <summary>Crash-map state: none, empty (ZModeler stub) or full.</summary>
    string Crash,
    /// <summary>"width×height" when a pattern is stored.</summary>
    string? CrashSize,
    /// <summary>The window bone hangs under a door bone, so it should move with the door.</summary>
    bool UnderDoor,
    /// <summary>Average tint written onto this window's vertices, 0..1 of full tint.</summary>
    float Tint,
    /// <summary>The same for the inner glass layer; tinting it tints the glass from the inside.</summary>
    float InnerTint,
    /// <summary>The collision's glass class: weak, medium, strong, bulletproof, opaque, or solid when it is not glass.</summary>
    string? Armor,
    /// <summary>What the collision currently is, as the game names it.</summary>
    string? ArmorMaterials,
    /// <summary>"ok", "bad" or "missing": does the collision still fit the glass mesh it was copied from.</summary>
    string? ColFit,
    IReadOnlyList<WindowIssue> Issues)
{
    /// <summary>
    /// Missing windows are built with index -1, so this is false exactly for them.
    /// </summary>
    public bool Exists => Index >= 0;

    /// <summary>
    /// True when some crash row exists, stub or full, and the physics part carries collision. A
    /// missing window, with crash "none" and no shape, is always false.
    /// </summary>
    public bool Stops => Crash is not "none" && HasShape;
}

/// <summary>Glass that is not bound to any window bone.</summary>
/// <param name="Kind">"door", "lamp" or "body".</param>
public sealed record LooseGlass(string Bone, int Index, string Kind, string Shader, int Vertices, float Tint, float InnerTint);
