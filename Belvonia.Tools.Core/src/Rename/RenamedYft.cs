namespace Belvonia.Tools.Core.Rename;

/// <summary>What renaming did to one .yft: the names it had and the names it has.</summary>
/// <param name="Name">The file it got.</param>
/// <param name="Before">The names it had.</param>
/// <param name="After">The names it has.</param>
public sealed record RenamedYft(string Name, string[] Before, string[] After);
