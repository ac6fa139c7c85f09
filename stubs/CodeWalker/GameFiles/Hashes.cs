// Stand-in for the CodeWalker library (hashes and names): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Concurrent;
using System.Text;

namespace CodeWalker.GameFiles
{
    public enum MetaName : uint
    {
    }

    /// <summary>A 32-bit name hash; prints as the name when JenkIndex knows it.</summary>
    public struct MetaHash
    {
        public uint Hash;

        public MetaHash(uint hash) { Hash = hash; }

        public static implicit operator MetaHash(uint h) => new MetaHash(h);
        public static explicit operator uint(MetaHash h) => h.Hash;

        public override string ToString()
        {
            var name = JenkIndex.TryGetString(Hash);
            return string.IsNullOrEmpty(name) ? "hash_" + Hash.ToString("X8") : name;
        }
    }

    /// <summary>Jenkins one-at-a-time hash of the text's bytes as given.</summary>
    public static class JenkHash
    {
        public static uint GenHash(string text)
        {
            uint h = 0;
            foreach (var b in Encoding.UTF8.GetBytes(text ?? ""))
            {
                h += b;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return h;
        }
    }

    /// <summary>Process-wide table of the names whose hashes have been seen.</summary>
    public static class JenkIndex
    {
        private static readonly ConcurrentDictionary<uint, string> Names = new();

        public static void Ensure(string text)
        {
            if (text == null) return;
            Names.TryAdd(JenkHash.GenHash(text), text);
            Names.TryAdd(JenkHash.GenHash(text.ToLowerInvariant()), text.ToLowerInvariant());
        }

        public static string TryGetString(uint hash) => Names.TryGetValue(hash, out var name) ? name : string.Empty;
    }
}
