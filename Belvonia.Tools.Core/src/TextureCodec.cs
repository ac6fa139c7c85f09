/*
 * Converts game textures to editable RGBA images and back. Decode extracts the texture as DDS and
 * decompresses it, and Resize scales it with settings chosen from the source format and usage.
 * Encode block-compresses the result into a new texture, and CopyIdentity then gives that texture
 * the source's name and flags.
 */
using System.Runtime.InteropServices;
using BCnEncoder;
using BCnEncoder.Encoder;
using BCnEncoder.ImageSharp;
using BCnEncoder.Shared;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using Pfim;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core;

internal static class TextureCodec {
	public static Image<Rgba32> Decode(Texture texture) {
		byte[] bytes = DDSIO.GetDDSFile(texture);
		using var stream = new MemoryStream(bytes);
		using var dds = Dds.Create(stream, new PfimConfig());
		dds.Decompress();
		return ToImage(dds);
	}

	public static void Resize(Image<Rgba32> image, int width, int height, Texture source) {
		// Data maps hold values rather than colours, so they skip gamma-aware companding and alpha
		// premultiplication.
		bool dataMap = IsDataMap(source);
		// Stretch uses the exact size given, so callers must keep the aspect ratio themselves, as
		// TextureFit does; premultiplying only straight-alpha formats keeps colour under
		// transparent pixels from bleeding into visible ones.
		image.Mutate(context => context.Resize(new ResizeOptions {
			Size = new Size(width, height),
			Mode = ResizeMode.Stretch,
			Sampler = KnownResamplers.Lanczos3,
			Compand = !dataMap,
			PremultiplyAlpha = !dataMap && HasStraightAlpha(source.Format),
		}));
		// Resampling can push a normal map's X/Y past unit length.
		// Re-unit every vector so BC5's Z-reconstruction never sees a length above 1.
		if (source.Format == TextureFormat.D3DFMT_ATI2) Renormalize(image);
	}

	public static Texture Encode(Image<Rgba32> image, TextureFormat format, bool highQuality, bool mipmaps = true) {
		// The Bc1 passed here is replaced by the mapped format below, and unsupported formats
		// throw there.
		var encoder = new BcEncoder(CompressionFormat.Bc1);
		encoder.OutputOptions.Format = ToCompression(format);
		encoder.OutputOptions.Quality = highQuality ? CompressionQuality.BestQuality : CompressionQuality.Balanced;
		encoder.OutputOptions.GenerateMipMaps = mipmaps;
		encoder.OutputOptions.MaxMipMapLevel = mipmaps ? 16 : 1;
		encoder.OutputOptions.FileFormat = OutputFileFormat.Dds;
		using var output = new MemoryStream();
		encoder.EncodeToStream(image, output);
		// The DDS written by the encoder is parsed back into a texture, and a null result becomes
		// an exception.
		return DDSIO.GetTexture(output.ToArray()) ?? throw new InvalidOperationException("فشل حفظ الصورة.");
	}

	/// <summary>Return the replacement under the original name so models, node
	/// dictionaries and archives can point at it without relinking.</summary>
	public static void CopyIdentity(Texture source, Texture next) {
		next.Name = source.Name;
		next.NameHash = source.NameHash;
		next.UsageData = source.UsageData;
		next.ExtraFlags = source.ExtraFlags;
		next.Unknown_30h = source.Unknown_30h;
		next.Unknown_32h = source.Unknown_32h;
	}

	public static string FormatName(TextureFormat format) => format switch {
		TextureFormat.D3DFMT_DXT1 => "DXT1",
		TextureFormat.D3DFMT_DXT3 => "DXT3",
		TextureFormat.D3DFMT_DXT5 => "DXT5",
		TextureFormat.D3DFMT_ATI1 => "ATI1",
		TextureFormat.D3DFMT_ATI2 => "ATI2",
		TextureFormat.D3DFMT_BC7 => "BC7",
		TextureFormat.D3DFMT_A8R8G8B8 => "ARGB",
		TextureFormat.D3DFMT_A8B8G8R8 => "RGBA",
		TextureFormat.D3DFMT_A8 => "A8",
		TextureFormat.D3DFMT_L8 => "L8",
		TextureFormat.D3DFMT_X8R8G8B8 => "XRGB",
		TextureFormat.D3DFMT_A1R5G5B5 => "A1R5G5B5",
		_ => format.ToString(),
	};

	/// <summary>
	/// Only these formats can be re-encoded; others named in FormatName, such as A8 or L8, throw
	/// NotSupportedException.
	/// </summary>
	private static CompressionFormat ToCompression(TextureFormat format) => format switch {
		TextureFormat.D3DFMT_DXT1 => CompressionFormat.Bc1,
		TextureFormat.D3DFMT_DXT3 => CompressionFormat.Bc2,
		TextureFormat.D3DFMT_DXT5 => CompressionFormat.Bc3,
		TextureFormat.D3DFMT_ATI1 => CompressionFormat.Bc4,
		TextureFormat.D3DFMT_ATI2 => CompressionFormat.Bc5,
		TextureFormat.D3DFMT_BC7 => CompressionFormat.Bc7,
		TextureFormat.D3DFMT_A8R8G8B8 or TextureFormat.D3DFMT_A8B8G8R8 => CompressionFormat.Rgba,
		_ => throw new NotSupportedException(format.ToString()),
	};

	private static bool IsDataMap(Texture source) =>
		source.Format is TextureFormat.D3DFMT_A8 or TextureFormat.D3DFMT_L8
			or TextureFormat.D3DFMT_ATI1 or TextureFormat.D3DFMT_ATI2
		|| source.Usage == TextureUsage.NORMAL;

	private static bool HasStraightAlpha(TextureFormat format) => format is
		TextureFormat.D3DFMT_A8R8G8B8 or TextureFormat.D3DFMT_A8 or TextureFormat.D3DFMT_A8B8G8R8
		or TextureFormat.D3DFMT_DXT3 or TextureFormat.D3DFMT_DXT5 or TextureFormat.D3DFMT_BC7;

	private static void Renormalize(Image<Rgba32> image) =>
		image.ProcessPixelRows(a => {
			for (int y = 0; y < a.Height; y++) {
				var row = a.GetRowSpan(y);
				for (int i = 0; i < row.Length; i++) {
					Rgba32 p = row[i];
					// Maps each 0..255 channel to -1..1 and rebuilds Z from X and Y; the length
					// exceeds 1 only when X²+Y² does, and Z then clamps to 0.
					float x = p.R / 255f * 2 - 1, g = p.G / 255f * 2 - 1;
					float z = MathF.Sqrt(MathF.Max(0, 1 - x * x - g * g));
					float length = MathF.Sqrt(x * x + g * g + z * z);
					// Example: R = G = 255 gives x = g = 1 and a length of √2, so both become
					// about 0.707 and are stored as 218.
					if (length > 1e-4f) { x /= length; g /= length; }
					// Blue and alpha are filled with 255 because BC5 keeps only the red and green
					// channels.
					row[i] = new Rgba32(ToByte(x * .5f + .5f), ToByte(g * .5f + .5f), 255, 255);
				}
			}
		});

	private static byte ToByte(float value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);

	private static Image<Rgba32> ToImage(Pfim.IImage image) {
		var pixels = new Rgba32[image.Width * image.Height];
		byte[] data = image.Data;
		int stride = image.Stride;
		// The 32-bit data is read in B, G, R, A byte order and reordered into Rgba32; rows advance
		// by stride, which may exceed the pixel width.
		if (image.Format == ImageFormat.Rgba32) {
			for (int y = 0; y < image.Height; y++) {
				int row = y * stride;
				for (int x = 0; x < image.Width; x++) {
					int o = row + x * 4;
					// A short buffer ends the row early and leaves the remaining pixels at default
					// transparent black.
					if (o + 3 >= data.Length) break;
					pixels[y * image.Width + x] = new Rgba32(data[o + 2], data[o + 1], data[o], data[o + 3]);
				}
			}
		} else if (image.Format == ImageFormat.Rgb24) {
			for (int y = 0; y < image.Height; y++) {
				int row = y * stride;
				for (int x = 0; x < image.Width; x++) {
					int o = row + x * 3;
					if (o + 2 >= data.Length) break;
					pixels[y * image.Width + x] = new Rgba32(data[o + 2], data[o + 1], data[o], 255);
				}
			}
		} else {
			// Other formats are read as greyscale from the first byte of each pixel, stepping at
			// least one byte even below eight bits per pixel.
			int bytes = Math.Max(1, image.BitsPerPixel / 8);
			for (int y = 0; y < image.Height; y++) {
				int row = y * stride;
				for (int x = 0; x < image.Width; x++) {
					int o = row + x * bytes;
					if (o >= data.Length) break;
					byte v = data[o];
					pixels[y * image.Width + x] = new Rgba32(v, v, v, 255);
				}
			}
		}
		return Image.LoadPixelData(pixels, image.Width, image.Height);
	}
}
