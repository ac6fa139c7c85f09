/*
 * Holds the shared vehicle texture banks (vehshare), read once when the store is first resolved.
 */
using Belvonia.Tools.Core.Siren;

namespace Belvonia.Tools.Server;

public sealed class SharedTextureStore
{
    public SharedTextures Textures { get; } = SharedTextures.LoadBest();

    /// <summary>How many textures were read and the folder they came from.</summary>
    public (int count, string root) Status() => (Textures.Count, Textures.Folder);
}
