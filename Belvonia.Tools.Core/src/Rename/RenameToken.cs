namespace Belvonia.Tools.Core.Rename;

/// <summary>One From to To pair.</summary>
/// <param name="From">The text to find.</param>
/// <param name="To">The text to put in its place.</param>
public sealed record RenameToken(string From, string To);
