// Stand-in for the CodeWalker library (Drawables): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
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

    public class VertexData
    {
        public byte[] VertexBytes { get; set; }
        public int VertexCount { get; set; }
        public int VertexStride { get; set; }
        public VertexDeclaration Info { get; set; }
        public VertexType VertexType { get; set; }
        public Half2 GetHalf2(int v, int c) => throw new NotImplementedException();
        public Half4 GetHalf4(int v, int c) => throw new NotImplementedException();
        public Vector2 GetVector2(int v, int c) => throw new NotImplementedException();
        public Vector3 GetVector3(int v, int c) => throw new NotImplementedException();
        public Vector4 GetVector4(int v, int c) => throw new NotImplementedException();
        public Vector4 GetRGBA8SNorm(int v, int c) => throw new NotImplementedException();
        public Color GetColour(int v, int c) => throw new NotImplementedException();
        public Color GetUByte4(int v, int c) => throw new NotImplementedException();
        public void SetHalf4(int v, int c, Half4 val) => throw new NotImplementedException();
        public void SetVector3(int v, int c, Vector3 val) => throw new NotImplementedException();
        public void SetVector4(int v, int c, Vector4 val) => throw new NotImplementedException();
        public void SetRGBA8SNorm(int v, int c, Vector4 val) => throw new NotImplementedException();
        public void SetColour(int v, int c, Color val) => throw new NotImplementedException();
        public void SetUByte4(int v, int c, Color val) => throw new NotImplementedException();
    }

    public class VertexDeclaration
    {
        public uint Flags { get; set; }
        public ushort Stride { get; set; }
        public VertexDeclarationTypes Types { get; set; }
        public byte Unknown_6h { get; set; }
        public VertexComponentType GetComponentType(int index) => throw new NotImplementedException();
        public int GetComponentOffset(int index) => throw new NotImplementedException();
        public int GetComponentOffset(VertexSemantics semantic) => throw new NotImplementedException();
        public void UpdateCountAndStride() => throw new NotImplementedException();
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
        public static int GetSizeInBytes(VertexComponentType t) => throw new NotImplementedException();
    }

    public enum VertexSemantics : int
    {
        Position = 0,
        BlendWeights = 1,
        BlendIndices = 2,
        Normal = 3,
        Colour0 = 4,
        TexCoord0 = 6,
        TexCoord1 = 7,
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
        public ushort ParametersSize { get; }
        public ushort ParametersDataSize { get; }
        public byte TextureParamsCount { get; }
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
