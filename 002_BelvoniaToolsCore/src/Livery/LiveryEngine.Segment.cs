/*
 * The segmentation step of the livery layout: one side label per surface triangle, and the
 * triangles drawn whole.
 */
namespace Belvonia.Tools.Core.Livery;

public static partial class LiveryEngine
{
    private static byte[] Segment(Surface s, IReadOnlyDictionary<string, int> overrides, out bool[] whole) =>
        throw new NotImplementedException();
}
