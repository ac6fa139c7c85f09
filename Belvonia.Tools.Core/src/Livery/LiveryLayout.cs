/*
 * Flattens chart parts into one byte block: each part gets a uint flag, then non-null parts add
 * their view bytes padded to four bytes and their float coordinates.
 */
using System.Runtime.CompilerServices;

namespace Belvonia.Tools.Core.Livery;

public sealed record LiveryChartPart(byte[]? Views, float[]? Coords);

public sealed class LiveryLayout
{
	public required IReadOnlyList<LiveryChartPart> Parts { get; init; }

	/// <summary>Serializes parts to a single flat binary block.</summary>
	public byte[] Encode()
	{
		using var ms = new MemoryStream();
		using var bw = new BinaryWriter(ms);

		foreach (var part in Parts)
		{
			bw.Write((uint)(part is not null ? 1 : 0));

			if (part is not null)
			{
				bw.Write(part.Views!);
				// Six view bytes get two zero bytes, so the coordinates start on a four-byte
				// boundary.
				for (int p = part.Views!.Length; p % 4 != 0; p++)
					bw.Write((byte)0);
				foreach (float f in part.Coords!)
					bw.Write(f);
			}
		}

		bw.Flush();
		return ms.ToArray();
	}
}
