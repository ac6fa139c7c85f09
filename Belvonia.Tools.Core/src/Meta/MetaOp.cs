/*
 * Holds one recipe step as an immutable record with a required operation name and optional named
 * arguments, which stay null when omitted.
 */
namespace Belvonia.Tools.Core.Meta;

/// <summary>
/// One declarative metaop of a <c>.meta</c> recipe: the op name plus its arguments, all by name.
/// </summary>
public sealed record MetaOp
{
    /// <summary>
    /// Every object initializer must set this property, or the code does not compile.
    /// </summary>
    public required string Op { get; init; }
    public string? Model { get; init; }
    public string? File { get; init; }
    public string? Field { get; init; }
    public string? Attr { get; init; }
    public string? Value { get; init; }
    public string? Name { get; init; }
    public string? Label { get; init; }
    public string? Text { get; init; }
    /// <summary>
    /// Record equality compares arrays by reference, so two steps whose arrays have equal contents
    /// are still unequal.
    /// </summary>
    public string[]? Values { get; init; }
    public int[][]? Colors { get; init; }
    public int? Slot { get; init; }
    public int? Id { get; init; }
    public int? Line { get; init; }
    public double? Radius { get; init; }
    public bool? Rear { get; init; }
    public bool? Add { get; init; }
    public string? Path { get; init; }
    public string? Kind { get; init; }
    public int? Index { get; init; }
    public string[]? Order { get; init; }
}
