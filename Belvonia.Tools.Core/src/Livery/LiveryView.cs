namespace Belvonia.Tools.Core.Livery;

/// <summary>
/// The side a livery triangle is painted from; the value is its slot in the sheet, and 5 is the
/// unpainted label, which has no member.
/// </summary>
public enum LiveryView : byte
{
    Left = 0,
    Right = 1,
    Front = 2,
    Back = 3,
    Top = 4,
    Hood = 6,
    Trunk = 7,
    Bottom = 8,
}
