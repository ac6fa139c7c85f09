namespace Belvonia.Tools.Server;

using Belvonia.Tools.Core.Lights;

// Bridge payloads wrap the engine's LightEdit rather than reshaping it: the
// engine type is its own contract, and hand-copying its fields into a second
// set of properties is exactly how two definitions end up drifting apart.

public sealed record LightsSaveRequest(
    LightEdit[] Edits,
    System.Collections.Generic.Dictionary<string, string> Paths);
