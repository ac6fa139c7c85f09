/*
 * Holds one reported problem with its location and its fix.
 */
namespace Belvonia.Tools.Core.Meta;

/// <summary>One problem found in a project, and the fix that repairs it.</summary>
public sealed record MetaProblem(
    string Id,
    string Severity,
    string Code,
    string File,
    int Line,
    string Model,
    string Title,
    string Detail,
    MetaFix Fix)
{
    /// <summary>
    /// Declared again with init so it stays settable in with-expressions.
    /// </summary>
    public string Model { get; init; } = Model;
}
