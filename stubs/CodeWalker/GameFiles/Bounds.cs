// Stand-in for the CodeWalker library (Bounds): not the real library, written from the calls that Belvonia Tools makes.
using System;
using System.Collections.Generic;
using SharpDX;

namespace CodeWalker.GameFiles
{
    public class Bounds
    {
        public BoundsType Type { get; set; }
        public Vector3 BoxMin { get; set; }
        public Vector3 BoxMax { get; set; }
        public Vector3 BoxCenter { get; set; }
        public Vector3 SphereCenter { get; set; }
        public float SphereRadius { get; set; }
        public float Margin { get; set; }
        public float Volume { get; set; }
        public Vector3 Position { get; set; }
        public Matrix Transform { get; set; }
        public Matrix TransformInv { get; set; }
        public byte MaterialIndex { get; set; }
        public uint Unknown_3Ch { get; set; }
        public uint FileVFT { get; set; }
        public BoundCompositeChildrenFlags CompositeFlags1 { get; set; }
        public BoundCompositeChildrenFlags CompositeFlags2 { get; set; }
    }

    public enum BoundsType : byte
    {
        Geometry,
        GeometryBVH,
    }

    public class BoundComposite : Bounds
    {
        public ResourcePointerArray64<Bounds> Children { get; set; }
        public void UpdateChildrenTransformations() => throw new NotImplementedException();
        public void UpdateChildrenBounds() => throw new NotImplementedException();
        public void BuildBVH() => throw new NotImplementedException();
    }

    public struct BoundCompositeChildrenFlags
    {

    }

    public class BoundGeometry : Bounds
    {
        public Vector3 CenterGeom { get; set; }
        public Vector3[] Vertices { get; set; }
        public Vector3[] VerticesShrunk { get; set; }
        public BoundPolygon[] Polygons { get; set; }
        public BoundMaterial_s[] Materials { get; set; }
        public byte[] PolygonMaterialIndices { get; set; }
        public uint VerticesCount { get; set; }
        public uint PolygonsCount { get; set; }
        public byte MaterialsCount { get; set; }
        public Vector3 Unknown_60h { get; set; }
        public void BuildMaterials() => throw new NotImplementedException();
        public void CalculateMinMax() => throw new NotImplementedException();
        public void CalculateOctants() => throw new NotImplementedException();
        public void CalculateQuantum() => throw new NotImplementedException();
        public void UpdateEdgeIndices() => throw new NotImplementedException();
        public void UpdateTriangleAreas() => throw new NotImplementedException();
        public void CalculateVertsShrunk() => throw new NotImplementedException();
    }

    public class BoundBVH : BoundGeometry
    {
        public void BuildBVH(bool x) => throw new NotImplementedException();
    }

    public struct BoundsMaterialType
    {
        public byte Index { get; set; }
        public static explicit operator BoundsMaterialType(byte b) => throw new NotImplementedException();
    }

    public struct BoundMaterial_s
    {
        public BoundsMaterialType Type { get; set; }
        public EBoundMaterialFlags Flags { get; set; }
    }

    public enum EBoundMaterialFlags : ushort
    {
        FLAG_SEE_THROUGH = 1,
        FLAG_SHOOT_THROUGH_FX = 2,
    }

    public enum BoundPolygonType : byte
    {
        Triangle,
    }

    public abstract class BoundPolygon
    {
        public BoundPolygonType Type { get; set; }
        public BoundGeometry Owner { get; set; }
        public int Index { get; set; }
        public int[] VertexIndices { get; set; }
    }

    public class BoundPolygonTriangle : BoundPolygon
    {
        public BoundMaterial_s MaterialCustom { get; set; }
        public int vertIndex1 { get; set; }
        public int vertIndex2 { get; set; }
        public int vertIndex3 { get; set; }
        public int edgeIndex1 { get; set; }
        public int edgeIndex2 { get; set; }
        public int edgeIndex3 { get; set; }
    }
}
