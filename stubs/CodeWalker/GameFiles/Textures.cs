// Stand-in for the CodeWalker library (Textures): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public class TextureDictionary
    {
        public ResourcePointerArray64<Texture> Textures { get; set; }

        /// <summary>Name hashes of Textures, in the same order (ascending), as a game dictionary keeps them.</summary>
        public ResourceSimpleList64<uint> TextureNameHashes { get; set; }

        /// <summary>
        /// Replaces the dictionary's contents with the given textures, sorted by NameHash (ties keep
        /// their list order); null entries are left out.
        /// </summary>
        public void BuildFromTextureList(System.Collections.Generic.List<Texture> textures)
        {
            var items = (textures ?? new List<Texture>()).Where(t => t != null).OrderBy(t => t.NameHash).ToArray();
            Textures = new ResourcePointerArray64<Texture> { data_items = items };
            TextureNameHashes = new ResourceSimpleList64<uint> { data_items = items.Select(t => t.NameHash).ToArray() };
        }
    }

    public class TextureBase
    {
        public string Name { get; set; }
        public uint NameHash { get; set; }
        public uint Unknown_4h { get; set; }
        public ushort Unknown_30h { get; set; }
        public ushort Unknown_32h { get; set; }
    }

    public class Texture : TextureBase
    {
        public ushort Width { get; set; }
        public ushort Height { get; set; }
        public ushort Depth { get; set; }
        public byte Levels { get; set; }
        public ushort Stride { get; set; }
        public TextureFormat Format { get; set; }
        public TextureUsage Usage { get; set; }
        public ushort UsageData { get; set; }
        public uint ExtraFlags { get; set; }
        public TextureData Data { get; set; }
    }

    public class TextureData
    {
        public byte[] FullData { get; set; }
    }

    public enum TextureFormat : uint
    {
        // The Direct3D 9 format codes; the block formats use their FourCC. BC7 has no D3D9 code,
        // so this stand-in gives it the FourCC "BC7 " (0x20374342).
        D3DFMT_A8R8G8B8 = 21,
        D3DFMT_X8R8G8B8 = 22,
        D3DFMT_A1R5G5B5 = 25,
        D3DFMT_A8 = 28,
        D3DFMT_L8 = 50,
        D3DFMT_A8B8G8R8 = 32,
        D3DFMT_DXT1 = 0x31545844,
        D3DFMT_DXT3 = 0x33545844,
        D3DFMT_DXT5 = 0x35545844,
        D3DFMT_ATI1 = 0x31495441,
        D3DFMT_ATI2 = 0x32495441,
        D3DFMT_BC7 = 0x20374342,
    }

    public enum TextureUsage : byte
    {
        DIFFUSE,
        NORMAL,
        SPECULAR,
    }
}
