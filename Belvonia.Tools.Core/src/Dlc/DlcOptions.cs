/*
 * Holds the build settings as an immutable record: the DLC name, a merge flag and custom display
 * texts looked up by key.
 */
using System.Collections.Generic;

namespace Belvonia.Tools.Core.Dlc;

public sealed record DlcOptions(
    /// <summary>
    /// DLC name
    /// </summary>
    string Name,
    bool Merge,
    Dictionary<string, string> Texts
);
