// Stand-in for the CodeWalker library (Archives): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public class RpfManager
    {
        public static bool IsGen9 { get; set; }
        public System.Collections.Generic.Dictionary<string, RpfEntry> EntryDict { get; set; }
        public void Init(string folder, bool gen9, System.Action<string> updateStatus, System.Action<string> errorLog, bool a, bool b) => throw new NotImplementedException();
        public T GetFile<T>(RpfFileEntry entry) => throw new NotImplementedException();
    }

    public class RpfFile
    {
        public RpfFile(string fpath, string relpath) { }
        public System.Collections.Generic.List<RpfEntry> AllEntries { get; set; }
        public System.Collections.Generic.List<RpfFile> Children { get; set; }
        public RpfDirectoryEntry Root { get; set; }
        public void ScanStructure(System.Action<string>? updateStatus, System.Action<string>? errorLog) => throw new NotImplementedException();
        public byte[] ExtractFile(RpfFileEntry entry) => throw new NotImplementedException();
        public static T GetResourceFile<T>(byte[] data) => throw new NotImplementedException();
    }

    public class RpfEntry
    {
        public string Name { get; set; }
        public string NameLower { get; set; }
        public string Path { get; set; }
    }

    public class RpfDirectoryEntry : RpfEntry
    {
        public System.Collections.Generic.List<RpfFileEntry> Files { get; set; }
    }

    public class RpfFileEntry : RpfEntry
    {
        public uint FileSize { get; set; }
    }

    public class RpfBinaryFileEntry : RpfFileEntry
    {
        public uint FileUncompressedSize { get; set; }
    }

    public class RpfResourceFileEntry : RpfFileEntry
    {

    }

    public enum RpfEncryption : uint
    {
        NONE = 0,
        OPEN = 0x4E45504F,
        AES = 0x0FFFFFF9,
        NG = 0x0FEFFFFF,
    }

    public struct RpfResourcePageFlags
    {
        public RpfResourcePageFlags(uint value) { }
        public long Size;
    }

    public static class ResourceBuilder
    {
        public static byte[] Compress(byte[] data) => throw new NotImplementedException();
        public static byte[] AddResourceHeader(RpfResourceFileEntry entry, byte[] data) => throw new NotImplementedException();
    }

    public static class GTA5Keys
    {
        public static void LoadFromPath(string path, bool gen9, string? key) => throw new NotImplementedException();
    }

    public class Gxt2File
    {
        public Gxt2Entry[] TextEntries { get; set; }
        public void Load(byte[] data, RpfFileEntry entry) => throw new NotImplementedException();
    }

    public class Gxt2Entry
    {
        public uint Hash { get; set; }
        public string Text { get; set; }
    }
}
