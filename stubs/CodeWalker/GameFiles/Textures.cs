// Stand-in for the CodeWalker library (Textures): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public class TextureDictionary
    {
        public ResourcePointerArray64<Texture> Textures { get; set; }
        public void BuildFromTextureList(System.Collections.Generic.List<Texture> textures) => throw new NotImplementedException();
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
        D3DFMT_A8R8G8B8,
        D3DFMT_X8R8G8B8,
        D3DFMT_A1R5G5B5,
        D3DFMT_A8,
        D3DFMT_L8,
        D3DFMT_A8B8G8R8,
        D3DFMT_DXT1,
        D3DFMT_DXT3,
        D3DFMT_DXT5,
        D3DFMT_ATI1,
        D3DFMT_ATI2,
        D3DFMT_BC7,
    }

    public enum TextureUsage : byte
    {
        DIFFUSE,
        NORMAL,
        SPECULAR,
    }
}
