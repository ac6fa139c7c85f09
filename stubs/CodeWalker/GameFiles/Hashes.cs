// Stand-in for the CodeWalker library (hashes and names): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Concurrent;
using System.Text;

namespace CodeWalker.GameFiles
{
    /// <summary>
    /// Shader parameter names the code reads back by name; each value is the lower-case name's
    /// JenkHash, and any other hash prints as its number.
    /// </summary>
    public enum MetaName : uint
    {
        DiffuseSampler = 4059966321,
        BumpSampler = 1186448975,
        SpecSampler = 1619499462,
        DirtSampler = 2124031998,
        DamageSampler = 3579349756,
        VolumeSampler = 789275230,
        EnvironmentSampler = 3317411368,
        ReflectionSampler = 1016567464,
        NoiseSampler = 2461808165,
        bumpiness = 4134611841,
        dirtColor = 1146381126,
        dirtLevelMod = 3961814809,
        emissiveMultiplier = 1592520008,
        envEffScale = 2431974683,
        envEffTexTileUV = 3670603239,
        envEffThickness = 2702504809,
        matDiffuseColor = 408880252,
        matMaterialColorScale = 2492093682,
        specMapIntMask = 4279333149,
        specularFalloffMult = 2272544384,
        specularIntensityMult = 4095226703,
        specularFresnel = 666481402,
        reflectivePower = 1002989215,
        detailSettings = 3038654095,
        HardAlphaBlend = 3913511942,
        DamageMultiplier = 378227101,
        DamageTextureOffset = 4318529,
        DamagedWheelOffsets = 1348413520,
        BoundRadius = 2230834649,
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
