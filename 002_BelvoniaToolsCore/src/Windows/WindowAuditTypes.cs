namespace Belvonia.Tools.Core.Windows;
using System.Collections.Generic;

/// <summary>A finding about a window part, with its level and text.</summary>
public sealed record WindowIssue(string Level, string Text);

/// <summary>One drawable part of a window bone.</summary>
public sealed record WindowPart(string Shader, int Vertices, string Texture);

/// <summary>Everything found on a window bone: glass, collision, shatter, roll-up and issues.</summary>
public sealed record WindowReport(
    string Bone, string Label, int BoneIndex, string? Parent, string? Door,
    int Glass, int Inner, IReadOnlyList<WindowPart> Parts, int Child, bool Collision,
    string? Shatter, string? ShatterSize, bool Rolls, float Tint, float InnerTint,
    string? Armor, string? Material, string? ColFit, IReadOnlyList<WindowIssue> Issues);

/// <summary>A glass part found on a bone, with its kind, shader and tint.</summary>
public sealed record LooseGlass(
    string Bone, int BoneIndex, string Kind, string? Shader, int Vertices,
    float Tint, float InnerTint);

/// <summary>The glass slots a door hierarchy occupies.</summary>
public sealed record GlassOrder(bool Last, int First, int Count, int Total);
