/*
 * Defines the data shapes for saving part placements with optional texture and metadata files and
 * for scaling a part, plus a holder that builds one parts library from configuration. Handlers
 * read the library through the holder.
 */
using System.Collections.Concurrent;
using Belvonia.Tools.Core.Parts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;

namespace Belvonia.Tools.Server;

/// <summary>Metadata companion file.</summary>
public sealed record PartsMetaFile(string Path, string Text);

/// <summary>Save request: the placements, the optional .ytd, the quality flag,
/// the target paths and the companion metadata files.</summary>
public sealed record PartsSaveRequest(
    PartPlacement[] Placements,
    string? Ytd,
    bool FullQuality,
    Dictionary<string, string>? Paths,
    PartsMetaFile[]? Metas);

/// <summary>Requested part scale.</summary>
public sealed record PartScaleRequest(float Scale);

/// <summary>
/// Holds the configured parts library so request handlers can resolve it.
/// </summary>
public sealed class PartLibraryStore
{
    /// <summary>
    /// Takes the folder from the "Parts:Folder" setting when it is present, otherwise uses
    /// Belvonia.Tools\parts under local app data.
    /// </summary>
    public PartLibraryStore(IConfiguration config)
        => Library = new PartLibrary(
            config["Parts:Folder"]
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Belvonia.Tools", "parts"));

    /// <summary>
    /// Set once in the constructor and never replaced, so every caller of this store gets the same
    /// library.
    /// </summary>
    public PartLibrary Library { get; }
}
