namespace Belvonia.Tools.Core.Meta;

/// <summary>A file's path and its text as read.</summary>
public sealed record MetaFileText(string Path, string Text);
