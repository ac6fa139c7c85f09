/*
 * Immutable records that carry glass edit settings in, edited files and notes out, and a per-model
 * inspection summary.
 */
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Core.Windows
{
    /// <summary>
    /// Both maps may be null and are keyed by string; every flag defaults to false, and
    /// CollisionInflate defaults to 0.012.
    /// </summary>
    public sealed record WindowsEdit(
        Dictionary<string, float>? Tint,
        Dictionary<string, string>? Armor,
        bool ClearInner = false,
        bool GlassLast = false,
        bool RebuildCollision = false,
        bool FixNames = false,
        float CollisionInflate = 0.012f);

    public sealed record WindowsResult(
        IReadOnlyList<LiveryFile> Files,
        IReadOnlyList<string> Notes);
}
