// Stand-in for the CodeWalker library (resource container): not the real library, written from the calls that Belvonia Tools makes.
//
// The stand-in's resource file. The game's own page layout is not rebuilt; a file is
//
//   offset 0   uint  0x37435352 ("RSC7", little-endian)
//   offset 4   uint  version of the file type (ytd 13, yft 162, ydd 165, ycd 46, ymt 2)
//   offset 8   uint  system page flags
//   offset 12  uint  graphics page flags
//   offset 16  raw deflate of the payload: the stand-in's own XML (see ResourceXml.cs), UTF-8.
//
// Page flags, the stand-in's own encoding: the low 28 bits count 256-byte pages, the top four
// bits are zero, so RpfResourcePageFlags(flags).Size = (flags & 0x0FFFFFFF) * 256. The system
// flags cover the uncompressed payload; the graphics flags cover the pixel, vertex and index
// bytes the payload carries (its "video memory" part), each rounded up to whole pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace CodeWalker.GameFiles
{
    public partial class RpfFile
    {
        /// <summary>Parses a standalone RSC7 file into the asked-for resource type.</summary>
        public static T GetResourceFile<T>(byte[] data)
        {
            object file = typeof(T) == typeof(YtdFile) ? new YtdFile()
                : typeof(T) == typeof(YftFile) ? new YftFile()
                : typeof(T) == typeof(YddFile) ? new YddFile()
                : typeof(T) == typeof(YcdFile) ? new YcdFile()
                : throw new NotSupportedException("No resource type " + typeof(T).Name + ".");
            switch (file)
            {
                case YtdFile ytd: ytd.Load(data); break;
                case YftFile yft: yft.Load(data); break;
                case YddFile ydd: ydd.Load(data); break;
                case YcdFile ycd: ycd.Load(data); break;
            }
            return (T)file;
        }
    }

    /// <summary>The resource header fields the archive entry carries (see the header layout above).</summary>
    public partial class RpfResourceFileEntry
    {
        public uint SystemFlags { get; set; }
        public uint GraphicsFlags { get; set; }
        public uint Version { get; set; }
    }

    public struct RpfResourcePageFlags
    {
        public RpfResourcePageFlags(uint value)
        {
            Value = value;
            Size = (long)(value & 0x0FFFFFFF) * Rsc7.PageSize;
        }

        public uint Value;
        public long Size;
    }

    public static class ResourceBuilder
    {
        /// <summary>Raw deflate, the form a resource's payload takes behind its header.</summary>
        public static byte[] Compress(byte[] data)
        {
            using var output = new MemoryStream();
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                deflate.Write(data, 0, data.Length);
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data, int offset)
        {
            using var input = new MemoryStream(data, offset, data.Length - offset);
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>Puts the 16-byte RSC7 header built from the entry's flags in front of compressed data.</summary>
        public static byte[] AddResourceHeader(RpfResourceFileEntry entry, byte[] data)
        {
            var result = new byte[16 + data.Length];
            BitConverter.GetBytes(Rsc7.Magic).CopyTo(result, 0);
            BitConverter.GetBytes(entry.Version).CopyTo(result, 4);
            BitConverter.GetBytes(entry.SystemFlags).CopyTo(result, 8);
            BitConverter.GetBytes(entry.GraphicsFlags).CopyTo(result, 12);
            Buffer.BlockCopy(data, 0, result, 16, data.Length);
            return result;
        }
    }

    /// <summary>Writes and reads the stand-in's RSC7 files.</summary>
    internal static class Rsc7
    {
        public const uint Magic = 0x37435352;
        public const long PageSize = 256;

        public const uint YtdVersion = 13;
        public const uint YftVersion = 162;
        public const uint YddVersion = 165;
        public const uint YcdVersion = 46;
        public const uint YmtVersion = 2;

        /// <summary>Page flags for a byte count, in the stand-in's encoding.</summary>
        public static uint Flags(long bytes)
        {
            long pages = (bytes + PageSize - 1) / PageSize;
            return (uint)Math.Min(pages, 0x0FFFFFFF);
        }

        public static byte[] Write(uint version, XElement payload, long graphicsBytes)
        {
            var text = Encoding.UTF8.GetBytes(payload.ToString(SaveOptions.DisableFormatting));
            var entry = new RpfResourceFileEntry
            {
                Version = version,
                SystemFlags = Flags(text.Length),
                GraphicsFlags = Flags(graphicsBytes),
            };
            return ResourceBuilder.AddResourceHeader(entry, ResourceBuilder.Compress(text));
        }

        /// <summary>Checks the header and returns the payload's root element.</summary>
        public static XElement Read(byte[] data, string root)
        {
            if (data == null || data.Length < 16 || BitConverter.ToUInt32(data, 0) != Magic)
                throw new InvalidDataException("Not an RSC7 resource.");
            var text = ResourceBuilder.Decompress(data, 16);
            var element = XElement.Parse(Encoding.UTF8.GetString(text));
            if (element.Name.LocalName != root)
                throw new InvalidDataException("The resource holds a " + element.Name.LocalName + ", not a " + root + ".");
            return element;
        }

        public static uint Version(byte[] data) => data != null && data.Length >= 8 ? BitConverter.ToUInt32(data, 4) : 0;
    }
}
