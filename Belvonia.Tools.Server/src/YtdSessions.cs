/*
 * Holds one open texture dictionary: its bytes as opened and as last committed, the parsed file,
 * its texture list, cached thumbnails and a lock object.
 */
using Belvonia.Tools.Core;
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Server;

/// <summary>
/// One open document.
/// </summary>
public sealed class YtdSession
{
    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required byte[] Original { get; set; }
    public required byte[] Working { get; set; }
    public required YtdFileHandle File { get; set; }
    public required IReadOnlyList<TextureInfo> Textures { get; set; }
    public required DateTimeOffset OpenedAt { get; init; }
    public bool Dirty { get; set; }
    public Dictionary<int, byte[]> Previews { get; } = new();
    public ExportProgress Progress { get; set; } = new(0, 0, "");
    /// <summary>
    /// YtdSessionStore locks this to read or change the mutable members together.
    /// </summary>
    public object Gate { get; } = new();
}

public sealed class YtdFileHandle
{
    public required YtdFile File { get; set; }
}
