// Stand-in for the CodeWalker library (DDSIO): not the real library, written from the calls that Belvonia Tools makes.
// Reads and writes plain DDS files (legacy header, or the DX10 header where a format needs it).
using System;
using System.Collections.Generic;
using System.IO;
using CodeWalker.GameFiles;

namespace CodeWalker.Utils
{
    public static class DDSIO
    {
        const uint Magic = 0x20534444; // "DDS "
        const uint FourCC_DX10 = 0x30315844; // "DX10"

        // DDS_HEADER.dwFlags
        const uint DDSD_CAPS = 0x1, DDSD_HEIGHT = 0x2, DDSD_WIDTH = 0x4, DDSD_PITCH = 0x8,
            DDSD_PIXELFORMAT = 0x1000, DDSD_MIPMAPCOUNT = 0x20000, DDSD_LINEARSIZE = 0x80000;
        // DDS_PIXELFORMAT.dwFlags
        const uint DDPF_ALPHAPIXELS = 0x1, DDPF_ALPHA = 0x2, DDPF_FOURCC = 0x4, DDPF_RGB = 0x40, DDPF_LUMINANCE = 0x20000;
        // dwCaps
        const uint DDSCAPS_COMPLEX = 0x8, DDSCAPS_TEXTURE = 0x1000, DDSCAPS_MIPMAP = 0x400000;

        // DXGI_FORMAT values used in DX10 headers.
        const uint DXGI_R8G8B8A8_TYPELESS = 27, DXGI_R8G8B8A8_UNORM = 28, DXGI_R8G8B8A8_UNORM_SRGB = 29,
            DXGI_R8_UNORM = 61, DXGI_A8_UNORM = 65,
            DXGI_BC1_TYPELESS = 70, DXGI_BC1_UNORM = 71, DXGI_BC1_UNORM_SRGB = 72,
            DXGI_BC2_TYPELESS = 73, DXGI_BC2_UNORM = 74, DXGI_BC2_UNORM_SRGB = 75,
            DXGI_BC3_TYPELESS = 76, DXGI_BC3_UNORM = 77, DXGI_BC3_UNORM_SRGB = 78,
            DXGI_BC4_TYPELESS = 79, DXGI_BC4_UNORM = 80, DXGI_BC5_TYPELESS = 82, DXGI_BC5_UNORM = 83,
            DXGI_B5G5R5A1_UNORM = 86, DXGI_B8G8R8A8_UNORM = 87, DXGI_B8G8R8X8_UNORM = 88,
            DXGI_B8G8R8A8_TYPELESS = 90, DXGI_B8G8R8A8_UNORM_SRGB = 91, DXGI_B8G8R8X8_TYPELESS = 92, DXGI_B8G8R8X8_UNORM_SRGB = 93,
            DXGI_BC7_TYPELESS = 97, DXGI_BC7_UNORM = 98, DXGI_BC7_UNORM_SRGB = 99;

        /// <summary>Writes the texture as a DDS file: all its mip levels, in the format it holds.</summary>
        public static byte[] GetDDSFile(Texture texture)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            var format = texture.Format;
            int width = Math.Max(1, (int)texture.Width), height = Math.Max(1, (int)texture.Height);
            int levels = Math.Max(1, (int)texture.Levels);
            byte[] data = texture.Data?.FullData ?? Array.Empty<byte>();
            bool compressed = BlockBytes(format) > 0;

            uint pfFlags = 0, fourCC = 0, bitCount = 0, rMask = 0, gMask = 0, bMask = 0, aMask = 0, dxgi = 0;
            switch (format)
            {
                case TextureFormat.D3DFMT_DXT1:
                case TextureFormat.D3DFMT_DXT3:
                case TextureFormat.D3DFMT_DXT5:
                case TextureFormat.D3DFMT_ATI1:
                case TextureFormat.D3DFMT_ATI2:
                    pfFlags = DDPF_FOURCC; fourCC = (uint)format; break;
                case TextureFormat.D3DFMT_BC7:
                    pfFlags = DDPF_FOURCC; fourCC = FourCC_DX10; dxgi = DXGI_BC7_UNORM; break;
                case TextureFormat.D3DFMT_A8R8G8B8:
                    pfFlags = DDPF_RGB | DDPF_ALPHAPIXELS; bitCount = 32; rMask = 0xFF0000; gMask = 0xFF00; bMask = 0xFF; aMask = 0xFF000000; break;
                case TextureFormat.D3DFMT_X8R8G8B8:
                    pfFlags = DDPF_RGB; bitCount = 32; rMask = 0xFF0000; gMask = 0xFF00; bMask = 0xFF; break;
                case TextureFormat.D3DFMT_A8B8G8R8:
                    pfFlags = DDPF_RGB | DDPF_ALPHAPIXELS; bitCount = 32; rMask = 0xFF; gMask = 0xFF00; bMask = 0xFF0000; aMask = 0xFF000000; break;
                case TextureFormat.D3DFMT_A1R5G5B5:
                    pfFlags = DDPF_RGB | DDPF_ALPHAPIXELS; bitCount = 16; rMask = 0x7C00; gMask = 0x3E0; bMask = 0x1F; aMask = 0x8000; break;
                case TextureFormat.D3DFMT_A8:
                    pfFlags = DDPF_ALPHA; bitCount = 8; aMask = 0xFF; break;
                case TextureFormat.D3DFMT_L8:
                    pfFlags = DDPF_LUMINANCE; bitCount = 8; rMask = 0xFF; break;
                default:
                    throw new NotSupportedException("DDS export of " + format + " is not supported.");
            }

            using var ms = new MemoryStream(128 + 20 + data.Length);
            using var w = new BinaryWriter(ms);
            uint flags = DDSD_CAPS | DDSD_HEIGHT | DDSD_WIDTH | DDSD_PIXELFORMAT | (compressed ? DDSD_LINEARSIZE : DDSD_PITCH);
            if (levels > 1) flags |= DDSD_MIPMAPCOUNT;
            w.Write(Magic);
            w.Write(124u);
            w.Write(flags);
            w.Write((uint)height);
            w.Write((uint)width);
            w.Write((uint)(compressed ? LevelSize(format, width, height) : RowPitch(format, width)));
            w.Write(0u); // depth
            w.Write((uint)levels);
            for (int i = 0; i < 11; i++) w.Write(0u);
            w.Write(32u);
            w.Write(pfFlags);
            w.Write(fourCC);
            w.Write(bitCount);
            w.Write(rMask);
            w.Write(gMask);
            w.Write(bMask);
            w.Write(aMask);
            w.Write(DDSCAPS_TEXTURE | (levels > 1 ? DDSCAPS_COMPLEX | DDSCAPS_MIPMAP : 0u));
            w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u);
            if (fourCC == FourCC_DX10)
            {
                w.Write(dxgi);
                w.Write(3u); // D3D10_RESOURCE_DIMENSION_TEXTURE2D
                w.Write(0u);
                w.Write(1u); // array size
                w.Write(0u);
            }
            w.Write(data);
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Reads a DDS file into a texture holding the first surface's whole mip chain. Returns null
        /// when the data isn't a DDS file in a format a texture can hold.
        /// </summary>
        public static Texture GetTexture(byte[] ddsfile)
        {
            if (ddsfile == null || ddsfile.Length < 128) return null;
            if (BitConverter.ToUInt32(ddsfile, 0) != Magic || BitConverter.ToUInt32(ddsfile, 4) != 124) return null;
            int height = (int)U32(ddsfile, 12), width = (int)U32(ddsfile, 16);
            uint mipCount = U32(ddsfile, 28);
            uint pfFlags = U32(ddsfile, 80), fourCC = U32(ddsfile, 84), bitCount = U32(ddsfile, 88);
            uint rMask = U32(ddsfile, 92), gMask = U32(ddsfile, 96), bMask = U32(ddsfile, 100), aMask = U32(ddsfile, 104);
            if (width <= 0 || height <= 0 || width > 0xFFFF || height > 0xFFFF) return null;

            int offset = 128;
            TextureFormat? format = null;
            // Conversions for layouts a texture can't hold as they are: 24-bit RGB, or 32-bit
            // RGB without alpha stored R first.
            bool expand24 = false, fillAlpha = false;

            if ((pfFlags & DDPF_FOURCC) != 0)
            {
                if (fourCC == FourCC_DX10)
                {
                    if (ddsfile.Length < 148) return null;
                    format = FromDxgi(U32(ddsfile, 128));
                    offset = 148;
                }
                else
                {
                    format = fourCC switch
                    {
                        0x31545844 => TextureFormat.D3DFMT_DXT1, // DXT1
                        0x32545844 or 0x33545844 => TextureFormat.D3DFMT_DXT3, // DXT2, DXT3
                        0x34545844 or 0x35545844 => TextureFormat.D3DFMT_DXT5, // DXT4, DXT5
                        0x31495441 or 0x55344342 => TextureFormat.D3DFMT_ATI1, // ATI1, BC4U
                        0x32495441 or 0x55354342 => TextureFormat.D3DFMT_ATI2, // ATI2, BC5U
                        0x20374342 => TextureFormat.D3DFMT_BC7,
                        21 => TextureFormat.D3DFMT_A8R8G8B8,
                        22 => TextureFormat.D3DFMT_X8R8G8B8,
                        25 => TextureFormat.D3DFMT_A1R5G5B5,
                        28 => TextureFormat.D3DFMT_A8,
                        32 => TextureFormat.D3DFMT_A8B8G8R8,
                        50 => TextureFormat.D3DFMT_L8,
                        _ => null,
                    };
                }
            }
            else if ((pfFlags & DDPF_RGB) != 0)
            {
                bool alpha = (pfFlags & DDPF_ALPHAPIXELS) != 0 && aMask != 0;
                if (bitCount == 32 && rMask == 0xFF0000 && gMask == 0xFF00 && bMask == 0xFF)
                    format = alpha ? TextureFormat.D3DFMT_A8R8G8B8 : TextureFormat.D3DFMT_X8R8G8B8;
                else if (bitCount == 32 && rMask == 0xFF && gMask == 0xFF00 && bMask == 0xFF0000)
                {
                    format = TextureFormat.D3DFMT_A8B8G8R8;
                    fillAlpha = !alpha;
                }
                else if (bitCount == 24 && rMask == 0xFF0000 && gMask == 0xFF00 && bMask == 0xFF)
                {
                    format = TextureFormat.D3DFMT_X8R8G8B8;
                    expand24 = true;
                }
                else if (bitCount == 16 && rMask == 0x7C00 && gMask == 0x3E0 && bMask == 0x1F)
                    format = TextureFormat.D3DFMT_A1R5G5B5;
            }
            else if ((pfFlags & DDPF_LUMINANCE) != 0 && bitCount == 8)
                format = TextureFormat.D3DFMT_L8;
            else if ((pfFlags & DDPF_ALPHA) != 0 && bitCount == 8)
                format = TextureFormat.D3DFMT_A8;

            if (format == null) return null;
            var fmt = format.Value;

            // Keeps as many levels as the header names and the file holds; level 0 must be there.
            // Some writers fill in the count without setting DDSD_MIPMAPCOUNT, so the count alone decides.
            int wanted = mipCount > 0 ? (int)Math.Min(mipCount, 32u) : 1;
            int srcBpp = expand24 ? 3 : 0;
            var chunks = new List<byte[]>();
            int pos = offset;
            for (int level = 0; level < wanted; level++)
            {
                int lw = Math.Max(1, width >> level), lh = Math.Max(1, height >> level);
                int size = expand24 ? lw * lh * srcBpp : LevelSize(fmt, lw, lh);
                if (pos + size > ddsfile.Length) break;
                var chunk = new byte[size];
                Buffer.BlockCopy(ddsfile, pos, chunk, 0, size);
                pos += size;
                if (expand24) chunk = Expand24(chunk);
                else if (fillAlpha) for (int i = 3; i < chunk.Length; i += 4) chunk[i] = 0xFF;
                chunks.Add(chunk);
                if (lw == 1 && lh == 1) break;
            }
            if (chunks.Count == 0) return null;

            int total = 0;
            foreach (var c in chunks) total += c.Length;
            var full = new byte[total];
            int at = 0;
            foreach (var c in chunks) { Buffer.BlockCopy(c, 0, full, at, c.Length); at += c.Length; }

            return new Texture
            {
                Width = (ushort)width,
                Height = (ushort)height,
                Depth = 1,
                Levels = (byte)chunks.Count,
                Stride = (ushort)Math.Min(0xFFFF, RowPitch(fmt, width)),
                Format = fmt,
                Usage = TextureUsage.DIFFUSE,
                Data = new TextureData { FullData = full },
            };
        }

        static uint U32(byte[] b, int o) => BitConverter.ToUInt32(b, o);

        static TextureFormat? FromDxgi(uint dxgi) => dxgi switch
        {
            DXGI_BC1_TYPELESS or DXGI_BC1_UNORM or DXGI_BC1_UNORM_SRGB => TextureFormat.D3DFMT_DXT1,
            DXGI_BC2_TYPELESS or DXGI_BC2_UNORM or DXGI_BC2_UNORM_SRGB => TextureFormat.D3DFMT_DXT3,
            DXGI_BC3_TYPELESS or DXGI_BC3_UNORM or DXGI_BC3_UNORM_SRGB => TextureFormat.D3DFMT_DXT5,
            DXGI_BC4_TYPELESS or DXGI_BC4_UNORM => TextureFormat.D3DFMT_ATI1,
            DXGI_BC5_TYPELESS or DXGI_BC5_UNORM => TextureFormat.D3DFMT_ATI2,
            DXGI_BC7_TYPELESS or DXGI_BC7_UNORM or DXGI_BC7_UNORM_SRGB => TextureFormat.D3DFMT_BC7,
            DXGI_R8G8B8A8_TYPELESS or DXGI_R8G8B8A8_UNORM or DXGI_R8G8B8A8_UNORM_SRGB => TextureFormat.D3DFMT_A8B8G8R8,
            DXGI_B8G8R8A8_TYPELESS or DXGI_B8G8R8A8_UNORM or DXGI_B8G8R8A8_UNORM_SRGB => TextureFormat.D3DFMT_A8R8G8B8,
            DXGI_B8G8R8X8_TYPELESS or DXGI_B8G8R8X8_UNORM or DXGI_B8G8R8X8_UNORM_SRGB => TextureFormat.D3DFMT_X8R8G8B8,
            DXGI_B5G5R5A1_UNORM => TextureFormat.D3DFMT_A1R5G5B5,
            DXGI_A8_UNORM => TextureFormat.D3DFMT_A8,
            DXGI_R8_UNORM => TextureFormat.D3DFMT_L8,
            _ => null,
        };

        /// <summary>Bytes per 4x4 block for block-compressed formats, 0 for the others.</summary>
        static int BlockBytes(TextureFormat format) => format switch
        {
            TextureFormat.D3DFMT_DXT1 or TextureFormat.D3DFMT_ATI1 => 8,
            TextureFormat.D3DFMT_DXT3 or TextureFormat.D3DFMT_DXT5 or TextureFormat.D3DFMT_ATI2 or TextureFormat.D3DFMT_BC7 => 16,
            _ => 0,
        };

        static int BitsPerPixel(TextureFormat format) => format switch
        {
            TextureFormat.D3DFMT_A1R5G5B5 => 16,
            TextureFormat.D3DFMT_A8 or TextureFormat.D3DFMT_L8 => 8,
            _ => 32,
        };

        /// <summary>Bytes in one row of pixels, or in one row of 4x4 blocks.</summary>
        static int RowPitch(TextureFormat format, int width)
        {
            int block = BlockBytes(format);
            return block > 0 ? Math.Max(1, (width + 3) / 4) * block : width * BitsPerPixel(format) / 8;
        }

        static int LevelSize(TextureFormat format, int width, int height)
        {
            int rows = BlockBytes(format) > 0 ? Math.Max(1, (height + 3) / 4) : height;
            return RowPitch(format, width) * rows;
        }

        static byte[] Expand24(byte[] bgr)
        {
            var bgrx = new byte[bgr.Length / 3 * 4];
            for (int i = 0, o = 0; i + 2 < bgr.Length; i += 3, o += 4)
            {
                bgrx[o] = bgr[i]; bgrx[o + 1] = bgr[i + 1]; bgrx[o + 2] = bgr[i + 2]; bgrx[o + 3] = 0xFF;
            }
            return bgrx;
        }
    }
}
