namespace Belvonia.Tools.Core.Doors;

/// <summary>Something worth saying about a door.</summary>
public sealed record DoorIssue(string Level, string Text);

/// <summary>What the bones say about one door.</summary>
public sealed record DoorPanel(
    string Name,
    string Label,
    int Index,
    float[] Pivot,
    float[] Axis,
    string Hinge,
    float Degrees,
    int Mesh,
    bool Limited,
    IReadOnlyList<DoorIssue> Issues);
