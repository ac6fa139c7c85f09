// Stand-in for the CodeWalker library (Drawables): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public class DrawableModelsBlock
    {
        public DrawableModel[] High { get; set; }
        public DrawableModel[] Med { get; set; }
        public DrawableModel[] Low { get; set; }
        public DrawableModel[] VLow { get; set; }
    }

    public class DrawableModel
    {
        public DrawableGeometry[] Geometries { get; set; }
        public AABB_s[] BoundsData { get; set; }
        public ushort[] ShaderMapping { get; set; }
        public byte HasSkin { get; set; }
        public byte BoneIndex { get; set; }
    }

    public struct AABB_s
    {
        public Vector4 Min { get; set; }
        public Vector4 Max { get; set; }
    }

    public class DrawableGeometry
    {
        public ShaderFX Shader { get; set; }
        public ushort ShaderID { get; set; }
        public VertexData VertexData { get; set; }
        public VertexBuffer VertexBuffer { get; set; }
        public IndexBuffer IndexBuffer { get; set; }
        public ushort[] BoneIds { get; set; }
        public ushort VerticesCount { get; set; }
        public ushort VertexStride { get; set; }
        public uint IndicesCount { get; set; }
        public uint TrianglesCount { get; set; }
        public AABB_s AABB { get; set; }
    }

    public class VertexBuffer
    {
        public VertexData Data1 { get; set; }
        public VertexData Data2 { get; set; }
        public VertexDeclaration Info { get; set; }
        public uint VertexCount { get; set; }
        public ushort VertexStride { get; set; }
    }

    public class IndexBuffer
    {
        public ushort[] Indices { get; set; }
        public uint IndicesCount { get; set; }
    }

    /// <summary>
    /// Interleaved vertices: VertexBytes is the only copy of the data. Vertex v's component c
    /// starts at v * stride + Info.GetComponentOffset(c); every value is little-endian. Halves and
    /// floats are IEEE; Colour/UByte4 are four bytes in the order R, G, B, A; RGBA8SNorm is four
    /// signed bytes, x first, where 127 stands for 1.
    /// </summary>
    public class VertexData
    {
        public byte[] VertexBytes { get; set; }
        public int VertexCount { get; set; }
        public int VertexStride { get; set; }
        public VertexDeclaration Info { get; set; }
        public VertexType VertexType { get; set; }

        private int At(int v, int c, int size)
        {
            int stride = VertexStride > 0 ? VertexStride : Info.Stride;
            int at = v * stride + Info.GetComponentOffset(c);
            if (VertexBytes == null || v < 0 || at < 0 || at + size > VertexBytes.Length)
                throw new IndexOutOfRangeException($"Vertex {v} component {c} lies outside the vertex data.");
            return at;
        }

        private float F(int at) => BitConverter.ToSingle(VertexBytes, at);
        private void F(int at, float x) => BitConverter.TryWriteBytes(VertexBytes.AsSpan(at), x);
        private SharpDX.Half H(int at) => new SharpDX.Half { RawValue = BitConverter.ToUInt16(VertexBytes, at) };
        private void H(int at, SharpDX.Half x) => BitConverter.TryWriteBytes(VertexBytes.AsSpan(at), x.RawValue);
        private static float S(byte b) => Math.Max((sbyte)b / 127f, -1f);
        private static byte S(float x) => (byte)(sbyte)MathF.Round(Math.Clamp(float.IsNaN(x) ? 0f : x, -1f, 1f) * 127f);

        public Half2 GetHalf2(int v, int c) { int a = At(v, c, 4); return new Half2(H(a), H(a + 2)); }
        public Half4 GetHalf4(int v, int c) { int a = At(v, c, 8); return new Half4(H(a), H(a + 2), H(a + 4), H(a + 6)); }
        public Vector2 GetVector2(int v, int c) { int a = At(v, c, 8); return new Vector2(F(a), F(a + 4)); }
        public Vector3 GetVector3(int v, int c) { int a = At(v, c, 12); return new Vector3(F(a), F(a + 4), F(a + 8)); }
        public Vector4 GetVector4(int v, int c) { int a = At(v, c, 16); return new Vector4(F(a), F(a + 4), F(a + 8), F(a + 12)); }
        public Vector4 GetRGBA8SNorm(int v, int c)
        {
            int a = At(v, c, 4);
            return new Vector4(S(VertexBytes[a]), S(VertexBytes[a + 1]), S(VertexBytes[a + 2]), S(VertexBytes[a + 3]));
        }
        public Color GetColour(int v, int c) { int a = At(v, c, 4); return new Color(VertexBytes[a], VertexBytes[a + 1], VertexBytes[a + 2], VertexBytes[a + 3]); }
        public Color GetUByte4(int v, int c) => GetColour(v, c);

        public void SetHalf4(int v, int c, Half4 val) { int a = At(v, c, 8); H(a, val.X); H(a + 2, val.Y); H(a + 4, val.Z); H(a + 6, val.W); }
        public void SetVector3(int v, int c, Vector3 val) { int a = At(v, c, 12); F(a, val.X); F(a + 4, val.Y); F(a + 8, val.Z); }
        public void SetVector4(int v, int c, Vector4 val) { int a = At(v, c, 16); F(a, val.X); F(a + 4, val.Y); F(a + 8, val.Z); F(a + 12, val.W); }
        public void SetRGBA8SNorm(int v, int c, Vector4 val)
        {
            int a = At(v, c, 4);
            VertexBytes[a] = S(val.X); VertexBytes[a + 1] = S(val.Y); VertexBytes[a + 2] = S(val.Z); VertexBytes[a + 3] = S(val.W);
        }
        public void SetColour(int v, int c, Color val)
        {
            int a = At(v, c, 4);
            VertexBytes[a] = val.R; VertexBytes[a + 1] = val.G; VertexBytes[a + 2] = val.B; VertexBytes[a + 3] = val.A;
        }
        public void SetUByte4(int v, int c, Color val) => SetColour(v, c, val);
    }

    /// <summary>
    /// Which components a vertex has and of what type: bit c of Flags says component c is present
    /// (c as in VertexSemantics), and Types holds component c's VertexComponentType code in bits
    /// c*4 .. c*4+3. Present components follow each other in c order with no padding.
    /// </summary>
    public class VertexDeclaration
    {
        public uint Flags { get; set; }
        public ushort Stride { get; set; }
        public VertexDeclarationTypes Types { get; set; }
        public byte Unknown_6h { get; set; }

        public VertexComponentType GetComponentType(int index) =>
            index < 0 || index > 15 ? VertexComponentType.Nothing : (VertexComponentType)(((ulong)Types >> (index * 4)) & 0xF);

        /// <summary>Byte offset of component index inside one vertex: the sizes of the present components before it.</summary>
        public int GetComponentOffset(int index)
        {
            int offset = 0;
            for (int c = 0; c < index && c < 16; c++)
                if (((Flags >> c) & 1) != 0) offset += VertexComponentTypes.GetSizeInBytes(GetComponentType(c));
            return offset;
        }

        /// <summary>Sets Stride to the summed size of the present components (the count is read from Flags when needed).</summary>
        public void UpdateCountAndStride() => Stride = (ushort)GetComponentOffset(16);
    }

    public enum VertexDeclarationTypes : ulong
    {

    }

    public enum VertexType : uint
    {

    }

    /// <summary>The 4-bit type code of one vertex component, as packed into VertexDeclaration.Types.</summary>
    public enum VertexComponentType : byte
    {
        Nothing = 0,
        Half2 = 1,
        Float = 2,
        Half4 = 3,
        FloatUnk = 4,
        Float2 = 5,
        Float3 = 6,
        Float4 = 7,
        UByte4 = 8,
        Colour = 9,
        RGBA8SNorm = 10,
    }

    public static class VertexComponentTypes
    {
        /// <summary>Bytes one component of the type takes: halves 2 each, floats 4 each, byte quads 4, FloatUnk one float.</summary>
        public static int GetSizeInBytes(VertexComponentType t) => t switch
        {
            VertexComponentType.Half2 => 4,
            VertexComponentType.Float => 4,
            VertexComponentType.Half4 => 8,
            VertexComponentType.FloatUnk => 4,
            VertexComponentType.Float2 => 8,
            VertexComponentType.Float3 => 12,
            VertexComponentType.Float4 => 16,
            VertexComponentType.UByte4 => 4,
            VertexComponentType.Colour => 4,
            VertexComponentType.RGBA8SNorm => 4,
            _ => 0,
        };
    }

    public enum VertexSemantics : int
    {
        Position = 0,
        BlendWeights = 1,
        BlendIndices = 2,
        Normal = 3,
        Colour0 = 4,
        Colour1 = 5,
        TexCoord0 = 6,
        TexCoord1 = 7,
        TexCoord2 = 8,
        TexCoord3 = 9,
        TexCoord4 = 10,
        TexCoord5 = 11,
        TexCoord6 = 12,
        TexCoord7 = 13,
        Tangent = 14,
    }

    public class ShaderGroup
    {
        public ResourcePointerArray64<ShaderFX> Shaders { get; set; }
        public TextureDictionary TextureDictionary { get; set; }
    }

    public class ShaderFX
    {
        public MetaHash Name { get; set; }
        public MetaHash FileName { get; set; }
        public byte RenderBucket { get; set; }
        public ShaderParametersBlock ParametersList { get; set; }
        public byte ParameterCount { get; set; }
        public ushort ParameterSize { get; set; }
        public ushort ParameterDataSize { get; set; }
        public byte TextureParametersCount { get; set; }
    }

    public class ShaderParametersBlock
    {
        public ShaderFX Owner { get; set; }
        public ShaderParameter[] Parameters { get; set; }
        public MetaName[] Hashes { get; set; }
        public int Count { get; set; }

        // The stand-in's own sizes, recomputed from Parameters on every read: each parameter has a
        // 16-byte header, a texture parameter (DataType 0) no data, and any other parameter
        // DataType Vector4s of 16 bytes each.
        public ushort ParametersDataSize => (ushort)(16 * (Parameters ?? Array.Empty<ShaderParameter>()).Where(p => p != null && p.DataType != 0).Sum(p => (int)p.DataType));
        public ushort ParametersSize => (ushort)(16 * (Parameters?.Length ?? 0) + ParametersDataSize);
        public byte TextureParamsCount => (byte)(Parameters ?? Array.Empty<ShaderParameter>()).Count(p => p != null && p.DataType == 0);
    }

    public class ShaderParameter
    {
        public byte DataType { get; set; }
        public byte Unknown_1h { get; set; }
        public object Data { get; set; }
    }

    public enum ShaderParamNames : uint
    {

    }
}
