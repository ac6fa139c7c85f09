/*
 * Holds one light check finding as a level and text.
 */
namespace Belvonia.Tools.Core.Lights;

public sealed record LightIssue(string Level, string Text);
