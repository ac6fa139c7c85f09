/*
 * Carries the door edits to save, along with an optional map of paths.
 */
using Belvonia.Tools.Core.Doors;

namespace Belvonia.Tools.Server;

public sealed record DoorSaveRequest(DoorEdit[] Edits, Dictionary<string, string>? Paths);
