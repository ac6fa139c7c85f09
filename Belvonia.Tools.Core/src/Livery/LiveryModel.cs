/*
 * Bundles the geometry, material ids, paintable material set and depth maps built by the engine
 * into one read-only object.
 */
using CodeWalker.GameFiles;
using SharpDX;

namespace Belvonia.Tools.Core.Livery;

public sealed class LiveryModel
{
	/// <summary>
	/// Stores the given references without copying them.
	/// </summary>
	internal LiveryModel(LiveryEngine.GeomData[] geoms, int[] materials,
		HashSet<int> paintable, LiveryEngine.DepthMap[] maps)
	{
		Geoms = geoms;
		Materials = materials;
		Paintable = paintable;
		Maps = maps;
	}

	internal LiveryEngine.GeomData[] Geoms { get; }

	internal int[] Materials { get; }

	internal HashSet<int> Paintable { get; }

	internal LiveryEngine.DepthMap[] Maps { get; }
}
