using Belvonia.Tools.Core.Meta;

namespace Belvonia.Tools.Core.Callsign;

/// <param name="Model">The base model type to inject text into.</param>
/// <param name="Prefix">The catalog prefix whose template metadata should be used.</param>
/// <param name="Parts">Ordered text parts.</param>
/// <param name="Ytd">The texture slot name and its raw bytes.</param>
/// <param name="Metas">The MetaFileText set used to resolve template metadata.</param>
/// <param name="Colour">The part colour, or null when the part inherits its template's colour.</param>
/// <param name="Paint">The part paint value, or 0 when the part inherits its template's paint.</param>
public sealed record CallsignInput(
    string Model,
    string Prefix,
    IReadOnlyList<CallsignPart> Parts,
    (string Name, byte[] Data)? Ytd,
    IReadOnlyList<MetaFileText> Metas,
    string? Colour = null,
    int Paint = 0);
