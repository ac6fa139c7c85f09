// Test helper, not part of the product: writes the RPF7 archives and GXT2 text tables the tests
// read back through the code (layout described at the top of stubs/CodeWalker/GameFiles/Archives.cs).
using System.IO.Compression;
using System.Text;
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Tests;

/// <summary>
/// Builds a folder tree in memory as paths are added; each adder returns the writer, so calls
/// chain. ToArray then flattens the tree into a header, an entry table, a name table and the file
/// data, each file padded to 512-byte blocks.
/// </summary>
internal sealed class RpfWriter
{
    /// <summary>
    /// A node with Children is a folder. For files, Size is the on-disk length when compressed or a
    /// resource and 0 when stored, and W2 and W3 become the entry's last two words.
    /// </summary>
    private sealed class Node
    {
        public string Name = "";
        public SortedDictionary<string, Node>? Children; // null for a file
        public byte[] Data = [];
        public uint Size, W2, W3;
        public bool Resource;
    }

    /// <summary>
    /// The ordinal comparer sorts children by raw character order, and that order becomes their
    /// order in the table.
    /// </summary>
    private readonly Node root = new() { Children = new(StringComparer.Ordinal) };

    /// <summary>The header's encryption word; OPEN unless a test wants another.</summary>
    public uint Encryption = (uint)RpfEncryption.OPEN;

    /// <summary>A binary file, stored or raw-deflated.</summary>
    public RpfWriter File(string path, byte[] data, bool compress = false)
    {
        // A stored file keeps Size 0 and puts its length in W2. A compressed one records the
        // deflated length in Size and the original length in W2.
        byte[] disk = compress ? Deflate(data) : data;
        Put(path, new Node { Data = disk, Size = compress ? (uint)disk.Length : 0, W2 = (uint)data.Length });
        return this;
    }

    public RpfWriter Text(string path, string text, bool compress = true) => File(path, Encoding.UTF8.GetBytes(text), compress);

    /// <summary>A resource from a standalone RSC7 file: its header goes into the entry's flags, the rest is the data.</summary>
    public RpfWriter Resource(string path, byte[] rsc7)
    {
        // Bits 4–7 of the version word at offset 4 go into W2's top four bits, and bits 0–3 into
        // W3's. The flag words from offsets 8 and 12 fill the rest, so their top bits must be
        // clear.
        uint version = BitConverter.ToUInt32(rsc7, 4);
        Put(path, new Node
        {
            Resource = true, Data = rsc7[16..], Size = (uint)(rsc7.Length - 16),
            W2 = BitConverter.ToUInt32(rsc7, 8) | ((version >> 4) & 0xF) << 28,
            W3 = BitConverter.ToUInt32(rsc7, 12) | (version & 0xF) << 28,
        });
        return this;
    }

    /// <summary>A nested archive, stored.</summary>
    public RpfWriter Archive(string path, RpfWriter inner) => File(path, inner.ToArray());

    private void Put(string path, Node file)
    {
        string[] parts = path.Split('/');
        Node dir = root;
        foreach (string part in parts[..^1])
        {
            // Folders missing on the way are created. A second file at the same path replaces the
            // first.
            if (!dir.Children!.TryGetValue(part, out Node? next)) dir.Children[part] = next = new Node { Name = part, Children = new(StringComparer.Ordinal) };
            dir = next;
        }
        file.Name = parts[^1];
        dir.Children![file.Name] = file;
    }

    public byte[] ToArray()
    {
        // Breadth first, so each folder's children sit side by side in the table.
        var order = new List<Node> { root };
        // first maps each folder to the table index of its first child. If the root has children a
        // and b, first[root] = 1, and the grandchildren follow in later rounds.
        var first = new Dictionary<Node, int>();
        for (int i = 0; i < order.Count; i++)
            if (order[i].Children is { } kids) { first[order[i]] = order.Count; order.AddRange(kids.Values); }

        var names = new MemoryStream();
        var nameAt = new Dictionary<string, int>();
        foreach (Node n in order)
            if (!nameAt.ContainsKey(n.Name)) { nameAt[n.Name] = (int)names.Length; names.Write(Encoding.UTF8.GetBytes(n.Name + "\0")); }
        while (names.Length % 16 != 0) names.WriteByte(0);

        // Data starts after the 16-byte header, 16 bytes per entry and the names, rounded up to a
        // block. Three entries with 16 bytes of names take 80 bytes, so data starts at 512.
        long dataAt = Blocks(16 + order.Count * 16 + names.Length);
        var body = new MemoryStream();
        var table = new BinaryWriter(new MemoryStream());
        foreach (Node n in order)
        {
            uint nameOff = (uint)nameAt[n.Name];
            if (n.Children != null)
            {
                table.Write(nameOff); table.Write(0x7FFFFF00u); table.Write((uint)first[n]); table.Write((uint)n.Children.Count);
                continue;
            }
            // The block number is the file's start divided by 512, and a resource also sets bit
            // 23.
            uint block = (uint)((dataAt + body.Length) / 512) | (n.Resource ? 0x800000u : 0);
            // The first word holds the name offset in its low 16 bits and Size's low 16 bits above
            // them. The second word holds Size's bits 16–23 in its low byte and the block number
            // above.
            table.Write(nameOff | (n.Size & 0xFFFF) << 16);
            table.Write((n.Size >> 16) & 0xFF | block << 8);
            table.Write(n.W2); table.Write(n.W3);
            body.Write(n.Data);
            // Padding each file to a whole block makes the next one start on a block boundary.
            body.SetLength(Blocks(body.Length)); body.Position = body.Length;
        }

        var output = new MemoryStream();
        var w = new BinaryWriter(output);
        w.Write(0x52504637u); w.Write((uint)order.Count); w.Write((uint)names.Length); w.Write(Encryption);
        w.Write(((MemoryStream)table.BaseStream).ToArray()); w.Write(names.ToArray());
        // Zero-filling up to dataAt puts the body exactly where the entries' block numbers point.
        output.SetLength(dataAt); output.Position = dataAt;
        w.Write(body.ToArray());
        return output.ToArray();
    }

    public string Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        System.IO.File.WriteAllBytes(file, ToArray());
        return file;
    }

    private static long Blocks(long n) => (n + 511) / 512 * 512;

    private static byte[] Deflate(byte[] data)
    {
        var m = new MemoryStream();
        using (var d = new DeflateStream(m, CompressionLevel.Optimal, true)) d.Write(data);
        return m.ToArray();
    }

    /// <summary>A GXT2 text table: magic, count, (hash, offset) pairs sorted by hash, magic, length, texts.</summary>
    public static byte[] Gxt2(params (string Label, string Text)[] texts)
    {
        // Labels are lower-cased before hashing, and entries are sorted by hash.
        var sorted = texts.Select(t => (Hash: JenkHash.GenHash(t.Label.ToLowerInvariant()), t.Text)).OrderBy(t => t.Hash).ToArray();
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        // Texts start after 16 + 8n bytes: the two magic words, the count, the length and n pairs.
        // For "a" and "bc" the offsets are 32 and 34, and the length written is 37.
        uint at = (uint)(16 + sorted.Length * 8);
        w.Write(0x47585432u); w.Write((uint)sorted.Length);
        var bytes = sorted.Select(t => Encoding.UTF8.GetBytes(t.Text + "\0")).ToArray();
        for (int i = 0; i < sorted.Length; i++) { w.Write(sorted[i].Hash); w.Write(at); at += (uint)bytes[i].Length; }
        w.Write(0x47585432u); w.Write(at);
        foreach (byte[] b in bytes) w.Write(b);
        return m.ToArray();
    }
}
