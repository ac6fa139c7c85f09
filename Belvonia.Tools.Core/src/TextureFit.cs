/*
 * Computes reduced texture sizes. A target is aligned to a multiple of four, the long edge takes
 * it, the short edge scales proportionally, and null means no resize; Bucket labels sizes by their
 * long edge.
 */
namespace Belvonia.Tools.Core;

/// <summary>Maps a texture's actual resolution to a size target. It only
/// shrinks oversized textures and leaves smaller ones untouched.</summary>
public static class TextureFit {
	/// <summary>
	/// Example: 1002 gives 250.5, which rounds away from zero to 251, so 1004; results stay between
	/// 4 and 8192.
	/// </summary>
	public static int Align(int target) => Math.Clamp((int)Math.Round(target / 4d, MidpointRounding.AwayFromZero) * 4, 4, 8192);

	/// <summary>Target for a size bucket and orientation, preserving the
	/// original aspect ratio (long edge = the bucket size).</summary>
	public static (int Width, int Height)? Fit(int width, int height, int target) {
		if (width <= 0 || height <= 0) return null;
		int n = Align(target);
		if (Math.Max(width, height) <= n) return null;
		int w, h;
		if (width >= height) {
			w = n;
			// Example: 4096×2048 at target 1024 gives h = Block(512) = 512, returning (1024, 512).
			h = Block(height * (n / (double)width), height);
		} else {
			h = n;
			w = Block(width * (n / (double)height), width);
		}
		if (w >= width && h >= height) return null;
		return w == width && h == height ? null : (w, h);
	}

	/// <summary>Rounds to a multiple of four, capped at the largest multiple of
	/// four not above the original dimension, and never below four.</summary>
	private static int Block(double value, int cap) {
		int scaled = (int)Math.Round(value / 4d, MidpointRounding.AwayFromZero) * 4;
		if (scaled > cap) scaled = cap - cap % 4;
		return Math.Max(4, scaled);
	}

	public static string Bucket(int width, int height) {
		int m = Math.Max(width, height);
		// Thresholds sit halfway between sizes, so a 2000-pixel long edge counts as 2k.
		return m >= 3072 ? "4k" : m >= 1536 ? "2k" : m >= 768 ? "1k" : m >= 384 ? "512" : "small";
	}
}
