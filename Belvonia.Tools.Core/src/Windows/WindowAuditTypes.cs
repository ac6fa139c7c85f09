namespace Belvonia.Tools.Core.Windows;
using System.Collections.Generic;

/// <summary>A finding about a window part, with its level and text.</summary>
public sealed record WindowIssue(string Level, string Text);
