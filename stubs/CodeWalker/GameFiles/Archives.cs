// Stand-in for the CodeWalker library (Archives): not the real library, written from the calls that Belvonia Tools makes.
//
// Reads RPF7 archives whose table is in the clear (encryption word OPEN or NONE), nested archives
// included. An AES or NG archive needs the game's keys, which live in the game's executable; the
// stand-in has no way to read them, so such an archive is reported through errorLog and left
// unread (AllEntries stays null). GTA5Keys.LoadFromPath only checks that the executable is there.
//
// RPF7 layout, all little-endian:
//
//   header, 16 bytes: uint magic 0x52504637 ("RPF7"), uint entry count, uint names length,
//                     uint encryption (RpfEncryption)
//   entries, 16 bytes each, entry 0 is the root directory:
//     directory  uint name offset, uint 0x7FFFFF00, uint first child index, uint child count
//     file       ushort name offset, 24-bit size on disk, 24-bit offset in 512-byte blocks whose
//                top bit marks a resource, then
//       binary   uint uncompressed size, uint encrypted flag (unused: 0 in a clear archive); a size on disk of 0 means
//                stored, otherwise the data is raw deflate of that many bytes
//       resource uint system flags, uint graphics flags
//   names: null-terminated names, each entry's name offset counts from the table's start.
//
// A resource's data in the archive is its payload as it follows the 16-byte RSC7 header (raw
// deflate), without the header. The header's version is kept in the flags' top four bits: the high
// nibble of the version in the system flags, the low nibble in the graphics flags. Its page flags
// are the flags' low 28 bits (see Rsc7.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace CodeWalker.GameFiles
{
    public class RpfManager
    {
        public static bool IsGen9 { get; set; }
        public System.Collections.Generic.Dictionary<string, RpfEntry> EntryDict { get; set; }

        /// <summary>
        /// Scans every .rpf under the folder, nested archives included, and indexes all their entries
        /// by path. The two trailing flags change nothing in the stand-in.
        /// </summary>
        public void Init(string folder, bool gen9, System.Action<string> updateStatus, System.Action<string> errorLog, bool a, bool b)
        {
            IsGen9 = gen9;
            EntryDict = new Dictionary<string, RpfEntry>(StringComparer.OrdinalIgnoreCase);
            int archives = 0;
            foreach (string file in Directory.EnumerateFiles(folder, "*.rpf", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                string rel = Path.GetRelativePath(folder, file).Replace('/', '\\');
                updateStatus?.Invoke("Loading " + rel + "...");
                var rpf = new RpfFile(file, rel);
                rpf.ScanStructure(updateStatus, errorLog);
                if (rpf.AllEntries == null) continue;
                foreach (RpfFile archive in rpf.SelfAndChildren())
                {
                    archives++;
                    foreach (RpfEntry entry in archive.AllEntries) EntryDict[entry.Path] = entry;
                }
            }
            updateStatus?.Invoke($"Scan complete: {archives} archives, {EntryDict.Count} entries.");
        }

        /// <summary>Extracts the entry, puts a resource's header back and parses the result.</summary>
        public T GetFile<T>(RpfFileEntry entry)
        {
            byte[] data = entry.Archive?.ExtractFile(entry) ?? throw new InvalidDataException(entry.Path + " couldn't be extracted.");
            if (entry is RpfResourceFileEntry res) data = ResourceBuilder.AddResourceHeader(res, ResourceBuilder.Compress(data));
            return RpfFile.GetResourceFile<T>(data);
        }
    }

    public partial class RpfFile
    {
        private const uint Magic = 0x52504637;
        private const uint DirectoryMark = 0x7FFFFF00;
        private const long BlockSize = 512;

        /// <summary>The file on disk that holds this archive, itself or inside an outer archive.</summary>
        internal string FilePath;
        /// <summary>Where this archive starts in FilePath: 0, or the nested entry's data offset.</summary>
        internal long StartPos;
        /// <summary>The archive's own path, e.g. dlc.rpf or dlc.rpf\x64\vehicles.rpf.</summary>
        internal string ArchivePath;
        internal RpfEncryption Encryption;

        public RpfFile(string fpath, string relpath)
        {
            FilePath = fpath;
            ArchivePath = relpath;
        }

        public System.Collections.Generic.List<RpfEntry> AllEntries { get; set; }
        public System.Collections.Generic.List<RpfFile> Children { get; set; }
        public RpfDirectoryEntry Root { get; set; }

        /// <summary>Reads the table of entries and every nested archive. Errors go to errorLog; nothing is thrown.</summary>
        public void ScanStructure(System.Action<string>? updateStatus, System.Action<string>? errorLog)
        {
            try
            {
                using FileStream fs = File.OpenRead(FilePath);
                Scan(new BinaryReader(fs), updateStatus, errorLog);
            }
            catch (Exception ex)
            {
                AllEntries = null;
                errorLog?.Invoke(ArchivePath + ": " + ex.Message);
            }
        }

        private void Scan(BinaryReader br, Action<string>? updateStatus, Action<string>? errorLog)
        {
            updateStatus?.Invoke("Scanning " + ArchivePath + "...");
            br.BaseStream.Position = StartPos;
            if (br.BaseStream.Length - StartPos < 16 || br.ReadUInt32() != Magic)
                throw new InvalidDataException("Not an RPF7 archive.");
            uint count = br.ReadUInt32();
            uint namesLength = br.ReadUInt32();
            uint encryption = br.ReadUInt32();
            Encryption = (RpfEncryption)encryption;
            if (Encryption is not (RpfEncryption.OPEN or RpfEncryption.NONE))
            {
                string kind = Enum.IsDefined(typeof(RpfEncryption), encryption) ? Encryption.ToString() : "0x" + encryption.ToString("X8");
                throw new InvalidDataException("The archive is encrypted (" + kind + ") and can't be read without the game.");
            }
            if (count == 0 || 16 + (long)count * 16 + namesLength > br.BaseStream.Length - StartPos)
                throw new InvalidDataException("The entry table runs past the end of the archive.");
            byte[] table = br.ReadBytes((int)count * 16);
            byte[] names = br.ReadBytes((int)namesLength);

            var entries = new RpfEntry[count];
            for (int i = 0; i < count; i++)
            {
                int at = i * 16;
                uint w0 = BitConverter.ToUInt32(table, at);
                uint w1 = BitConverter.ToUInt32(table, at + 4);
                uint w2 = BitConverter.ToUInt32(table, at + 8);
                uint w3 = BitConverter.ToUInt32(table, at + 12);
                RpfEntry e;
                if (w1 == DirectoryMark)
                {
                    e = new RpfDirectoryEntry { NameOffset = w0, EntriesIndex = w2, EntriesCount = w3 };
                }
                else
                {
                    uint size = (w0 >> 16) | ((w1 & 0xFF) << 16);
                    uint offset = w1 >> 8;
                    bool resource = (offset & 0x800000) != 0;
                    offset &= 0x7FFFFF;
                    if (resource)
                    {
                        e = new RpfResourceFileEntry
                        {
                            FileSize = size,
                            SystemFlags = w2 & 0x0FFFFFFF,
                            GraphicsFlags = w3 & 0x0FFFFFFF,
                            Version = ((w2 >> 28) << 4) | (w3 >> 28),
                        };
                    }
                    else
                    {
                        e = new RpfBinaryFileEntry { FileSize = size, FileUncompressedSize = w2 };
                    }
                    ((RpfFileEntry)e).FileOffset = offset;
                    e.NameOffset = w0 & 0xFFFF;
                }
                e.Archive = this;
                e.Name = ReadName(names, e.NameOffset);
                e.NameLower = e.Name.ToLowerInvariant();
                entries[i] = e;
            }

            if (entries[0] is not RpfDirectoryEntry root)
                throw new InvalidDataException("The first entry isn't the root folder.");
            root.Path = ArchivePath;
            var seen = new HashSet<int> { 0 };
            var queue = new Queue<RpfDirectoryEntry>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                RpfDirectoryEntry dir = queue.Dequeue();
                dir.Files = new List<RpfFileEntry>();
                if ((long)dir.EntriesIndex + dir.EntriesCount > count)
                    throw new InvalidDataException("The folder " + dir.Path + " points past the entry table.");
                for (long i = dir.EntriesIndex; i < dir.EntriesIndex + dir.EntriesCount; i++)
                {
                    if (!seen.Add((int)i)) throw new InvalidDataException("The entry table loops back on itself.");
                    RpfEntry child = entries[i];
                    child.Path = dir.Path + "\\" + child.Name;
                    if (child is RpfDirectoryEntry sub) queue.Enqueue(sub);
                    else dir.Files.Add((RpfFileEntry)child);
                }
            }

            Root = root;
            // Entries no folder lists are left out, so every entry has its path.
            AllEntries = entries.Where((e, i) => seen.Contains(i)).ToList();
            Children = new List<RpfFile>();
            foreach (RpfBinaryFileEntry inner in AllEntries.OfType<RpfBinaryFileEntry>().Where(e => e.NameLower.EndsWith(".rpf")))
            {
                var child = new RpfFile(FilePath, inner.Path) { StartPos = StartPos + inner.FileOffset * BlockSize };
                try
                {
                    if (inner.FileSize != 0) throw new InvalidDataException("A nested archive must be stored, not compressed.");
                    child.Scan(br, updateStatus, errorLog);
                    Children.Add(child);
                }
                catch (Exception ex)
                {
                    errorLog?.Invoke(inner.Path + ": " + ex.Message);
                }
            }
        }

        private static string ReadName(byte[] names, uint offset)
        {
            if (offset >= names.Length) throw new InvalidDataException("A name lies outside the names table.");
            int end = Array.IndexOf(names, (byte)0, (int)offset);
            if (end < 0) end = names.Length;
            return Encoding.UTF8.GetString(names, (int)offset, end - (int)offset);
        }

        /// <summary>This archive and all archives nested in it.</summary>
        internal IEnumerable<RpfFile> SelfAndChildren() => new[] { this }.Concat((Children ?? new List<RpfFile>()).SelectMany(c => c.SelfAndChildren()));

        /// <summary>
        /// An entry's bytes: a binary file as it was stored (inflated when compressed), a resource's
        /// payload inflated and without its RSC7 header. Null when the data can't be read.
        /// </summary>
        public byte[] ExtractFile(RpfFileEntry entry)
        {
            try
            {
                using FileStream fs = File.OpenRead(FilePath);
                fs.Position = StartPos + entry.FileOffset * BlockSize;
                bool stored = entry is RpfBinaryFileEntry { FileSize: 0 };
                int length = (int)(stored ? ((RpfBinaryFileEntry)entry).FileUncompressedSize : entry.FileSize);
                byte[] data = new byte[length];
                fs.ReadExactly(data, 0, length);
                if (stored) return data;
                using var deflate = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
                using var output = new MemoryStream();
                deflate.CopyTo(output);
                return output.ToArray();
            }
            catch
            {
                return null;
            }
        }
    }

    public class RpfEntry
    {
        public string Name { get; set; }
        public string NameLower { get; set; }
        public string Path { get; set; }
        internal uint NameOffset;
        internal RpfFile Archive;
    }

    public class RpfDirectoryEntry : RpfEntry
    {
        public System.Collections.Generic.List<RpfFileEntry> Files { get; set; }
        internal uint EntriesIndex;
        internal uint EntriesCount;
    }

    public class RpfFileEntry : RpfEntry
    {
        /// <summary>Bytes on disk: a resource's or a compressed file's size, 0 for a stored binary file.</summary>
        public uint FileSize { get; set; }
        /// <summary>In 512-byte blocks from the archive's start.</summary>
        internal uint FileOffset;
    }

    public class RpfBinaryFileEntry : RpfFileEntry
    {
        public uint FileUncompressedSize { get; set; }
    }

    /// <summary>SystemFlags, GraphicsFlags and Version are declared with the resource header in Rsc7.cs.</summary>
    public partial class RpfResourceFileEntry : RpfFileEntry
    {
    }

    public enum RpfEncryption : uint
    {
        NONE = 0,
        OPEN = 0x4E45504F,
        AES = 0x0FFFFFF9,
        NG = 0x0FEFFFFF,
    }

    public static class GTA5Keys
    {
        /// <summary>
        /// The keys live in the game's executable, which the stand-in can't read: it only checks that
        /// the executable is in the folder and throws otherwise. Encrypted archives stay unreadable.
        /// </summary>
        public static void LoadFromPath(string path, bool gen9, string? key)
        {
            string exe = Path.Combine(path ?? "", gen9 ? "gta5_enhanced.exe" : "GTA5.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("The game's executable isn't in " + path + ".", exe);
        }
    }

    /// <summary>
    /// GXT2 text table: uint magic "2TXG", uint count, count pairs of (uint label hash, uint text
    /// offset from the file's start), uint magic again, uint file length, then the null-terminated
    /// UTF-8 texts.
    /// </summary>
    public class Gxt2File
    {
        private const uint Magic = 0x47585432;

        public Gxt2Entry[] TextEntries { get; set; }

        public void Load(byte[] data, RpfFileEntry entry)
        {
            if (data == null || data.Length < 8 || BitConverter.ToUInt32(data, 0) != Magic)
                throw new InvalidDataException((entry?.Name ?? "The file") + " isn't a GXT2 text table.");
            uint count = BitConverter.ToUInt32(data, 4);
            if (8 + (long)count * 8 > data.Length) throw new InvalidDataException("The GXT2 table runs past the end of the file.");
            var entries = new Gxt2Entry[count];
            for (int i = 0; i < count; i++)
            {
                uint hash = BitConverter.ToUInt32(data, 8 + i * 8);
                uint offset = BitConverter.ToUInt32(data, 12 + i * 8);
                if (offset >= data.Length) throw new InvalidDataException("A GXT2 text lies outside the file.");
                int end = Array.IndexOf(data, (byte)0, (int)offset);
                if (end < 0) end = data.Length;
                entries[i] = new Gxt2Entry { Hash = hash, Text = Encoding.UTF8.GetString(data, (int)offset, end - (int)offset) };
            }
            TextEntries = entries;
        }
    }

    public class Gxt2Entry
    {
        public uint Hash { get; set; }
        public string Text { get; set; }
    }
}
