using Belvonia.Tools.Core.Dlc;

namespace Belvonia.Tools.Server;

/// The sidebar's choices, posted back with the session id.
public sealed record DlcBuildRequest(
    string? Name,
    bool Merge,
    Dictionary<string, string>? Texts);
