namespace Belvonia.Tools.Core.Parts;

/// <summary>One object in an imported model and how many triangles it has.</summary>
public sealed record PartObject(string Name, int Triangles);
