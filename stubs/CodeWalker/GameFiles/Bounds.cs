// Stand-in for the CodeWalker library (Bounds): not the real library, written from the calls that Belvonia Tools makes.
//
// Frames: a shape's Vertices are stored relative to CenterGeom, and Transform places the shape
// in its composite (a point p of the shape is at TransformCoordinate(p + CenterGeom, Transform)).
// Position is the translation of Transform. BoxMin/BoxMax of a geometry shape are in the
// vertices' own frame (before CenterGeom); a composite's box is in the composite's frame.
// The stand-in's derived data (Quantum, octants, triangle areas, BVH nodes) are its own plain
// forms, described where they are built.
using System;
using System.Collections.Generic;
using System.Linq;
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

        /// <summary>Where the shape sits in its composite: the translation row of Transform.</summary>
        public Vector3 Position
        {
            get => Transform.TranslationVector;
            set { var m = Transform; m.TranslationVector = value; Transform = m; }
        }

        public Matrix Transform { get; set; } = Matrix.Identity;
        public Matrix TransformInv { get; set; } = Matrix.Identity;
        public byte MaterialIndex { get; set; }
        public uint Unknown_3Ch { get; set; }
        public uint FileVFT { get; set; }
        public BoundCompositeChildrenFlags CompositeFlags1 { get; set; }
        public BoundCompositeChildrenFlags CompositeFlags2 { get; set; }

        /// <summary>The shape's box in its composite's frame: all eight corners moved by CenterGeom and Transform.</summary>
        internal (Vector3 Min, Vector3 Max) PlacedBox()
        {
            Vector3 center = this is BoundGeometry g ? g.CenterGeom : Vector3.Zero;
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            for (int corner = 0; corner < 8; corner++)
            {
                var p = new Vector3((corner & 1) == 0 ? BoxMin.X : BoxMax.X,
                    (corner & 2) == 0 ? BoxMin.Y : BoxMax.Y,
                    (corner & 4) == 0 ? BoxMin.Z : BoxMax.Z);
                p = Vector3.TransformCoordinate(p + center, Transform);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            return (min, max);
        }
    }

    public enum BoundsType : byte
    {
        Geometry,
        GeometryBVH,
    }

    /// <summary>
    /// One node of the stand-in's bounding volume tree, stored depth first. A leaf lists Count
    /// items from Start in the owner's BvhItems; an inner node has Count 0 and its subtree ends
    /// just before node Skip.
    /// </summary>
    public struct BoundBvhNode
    {
        public Vector3 Min { get; set; }
        public Vector3 Max { get; set; }
        public int Start { get; set; }
        public int Count { get; set; }
        public int Skip { get; set; }
    }

    /// <summary>Builds a BVH over item boxes: split on the longest axis of the centres at the median, up to 4 items per leaf.</summary>
    internal static class BvhBuilder
    {
        public const int LeafSize = 4;

        public static (BoundBvhNode[] Nodes, int[] Items) Build(IReadOnlyList<(Vector3 Min, Vector3 Max)> boxes)
        {
            var items = Enumerable.Range(0, boxes.Count).ToArray();
            var nodes = new List<BoundBvhNode>();
            if (items.Length > 0) Split(boxes, items, 0, items.Length, nodes);
            return (nodes.ToArray(), items);
        }

        private static void Split(IReadOnlyList<(Vector3 Min, Vector3 Max)> boxes, int[] items, int start, int count, List<BoundBvhNode> nodes)
        {
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            var cmin = new Vector3(float.MaxValue);
            var cmax = new Vector3(float.MinValue);
            for (int i = start; i < start + count; i++)
            {
                var b = boxes[items[i]];
                min = Vector3.Min(min, b.Min);
                max = Vector3.Max(max, b.Max);
                var c = (b.Min + b.Max) * 0.5f;
                cmin = Vector3.Min(cmin, c);
                cmax = Vector3.Max(cmax, c);
            }
            int at = nodes.Count;
            nodes.Add(new BoundBvhNode { Min = min, Max = max, Start = start, Count = count <= LeafSize ? count : 0 });
            if (count > LeafSize)
            {
                var extent = cmax - cmin;
                int axis = extent.X >= extent.Y && extent.X >= extent.Z ? 0 : extent.Y >= extent.Z ? 1 : 2;
                float Key(int item) { var c = (boxes[item].Min + boxes[item].Max) * 0.5f; return axis == 0 ? c.X : axis == 1 ? c.Y : c.Z; }
                Array.Sort(items, start, count, Comparer<int>.Create((a, b) => Key(a).CompareTo(Key(b)) is var k && k != 0 ? k : a.CompareTo(b)));
                int half = count / 2;
                Split(boxes, items, start, half, nodes);
                Split(boxes, items, start + half, count - half, nodes);
            }
            var node = nodes[at];
            node.Skip = nodes.Count;
            nodes[at] = node;
        }
    }

    public class BoundComposite : Bounds
    {
        public ResourcePointerArray64<Bounds> Children { get; set; }

        /// <summary>The tree over the children's placed boxes (items are child indices); set by BuildBVH.</summary>
        public BoundBvhNode[] BvhNodes { get; set; }
        public int[] BvhItems { get; set; }

        private Bounds[] Items => Children?.data_items ?? Array.Empty<Bounds>();

        /// <summary>Refreshes each child's TransformInv from its Transform (which Position moves).</summary>
        public void UpdateChildrenTransformations()
        {
            foreach (var child in Items)
                if (child != null) child.TransformInv = Matrix.Invert(child.Transform);
        }

        /// <summary>
        /// Sets the composite's box to the union of the children's placed boxes, its box and sphere
        /// centres to the middle of that box and its radius to the half diagonal. The children's
        /// own boxes are left as they are. With no children the box is empty at the origin.
        /// </summary>
        public void UpdateChildrenBounds()
        {
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var child in Items)
            {
                if (child == null) continue;
                var (a, b) = child.PlacedBox();
                min = Vector3.Min(min, a);
                max = Vector3.Max(max, b);
            }
            if (min.X == float.MaxValue) min = max = Vector3.Zero;
            BoxMin = min;
            BoxMax = max;
            BoxCenter = SphereCenter = (min + max) * 0.5f;
            SphereRadius = ((max - min) * 0.5f).Length();
        }

        /// <summary>Builds the tree over the children's placed boxes; missing children are left out.</summary>
        public void BuildBVH()
        {
            var items = Items;
            var present = Enumerable.Range(0, items.Length).Where(i => items[i] != null).ToArray();
            var (nodes, order) = BvhBuilder.Build(present.Select(i => items[i].PlacedBox()).ToArray());
            BvhNodes = nodes;
            BvhItems = order.Select(k => present[k]).ToArray();
        }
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

        /// <summary>
        /// The step of a vertex stored as a signed 16-bit number around CenterGeom: per axis the
        /// farthest box extent over 32767 (never below 1e-6). Set by CalculateQuantum.
        /// </summary>
        public Vector3 Quantum { get; set; }

        /// <summary>
        /// Set by CalculateOctants: for each of the 8 octants k around the box centre (bit 0 x,
        /// bit 1 y, bit 2 z above the centre) OctantCounts[k] vertex indices, listed one octant after
        /// another in OctantItems. An octant keeps only its outermost vertices: one is dropped when
        /// another vertex of the octant reaches at least as far on all three axes in the octant's
        /// direction (and farther on one).
        /// </summary>
        public int[] OctantCounts { get; set; }
        public int[] OctantItems { get; set; }

        private Vector3[] Verts => Vertices ?? Array.Empty<Vector3>();
        private BoundPolygon[] Polys => Polygons ?? Array.Empty<BoundPolygon>();

        /// <summary>
        /// Rebuilds Materials from the polygons: a triangle with a MaterialCustom (any non-zero
        /// type or flags) uses it, any other polygon keeps the material its index named. Equal
        /// materials are shared in first-use order; PolygonMaterialIndices points into the list.
        /// </summary>
        public void BuildMaterials()
        {
            var polys = Polys;
            var old = Materials ?? Array.Empty<BoundMaterial_s>();
            var list = new List<BoundMaterial_s>();
            var indices = new byte[polys.Length];
            for (int i = 0; i < polys.Length; i++)
            {
                BoundMaterial_s m;
                if (polys[i] is BoundPolygonTriangle t && (t.MaterialCustom.Type.Index != 0 || t.MaterialCustom.Flags != 0)) m = t.MaterialCustom;
                else
                {
                    int at = PolygonMaterialIndices != null && i < PolygonMaterialIndices.Length ? PolygonMaterialIndices[i] : 0;
                    m = at < old.Length ? old[at] : (polys[i] as BoundPolygonTriangle)?.MaterialCustom ?? default;
                }
                int k = list.FindIndex(x => x.Type.Index == m.Type.Index && x.Flags == m.Flags);
                if (k < 0) { k = list.Count; list.Add(m); }
                if (k > byte.MaxValue) throw new InvalidOperationException("A collision shape can hold at most 256 materials.");
                indices[i] = (byte)k;
            }
            if (list.Count == 0 && old.Length > 0) list.AddRange(old);
            Materials = list.ToArray();
            MaterialsCount = (byte)Math.Min(list.Count, byte.MaxValue);
            PolygonMaterialIndices = indices;
        }

        /// <summary>BoxMin/BoxMax around the vertices, in their own frame (zero when there are none).</summary>
        public void CalculateMinMax()
        {
            var verts = Verts;
            if (verts.Length == 0) { BoxMin = BoxMax = Vector3.Zero; return; }
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            BoxMin = min;
            BoxMax = max;
        }

        public void CalculateOctants()
        {
            var verts = Verts;
            var center = (BoxMin + BoxMax) * 0.5f;
            var counts = new int[8];
            var items = new List<int>();
            for (int k = 0; k < 8; k++)
            {
                var sign = new Vector3((k & 1) != 0 ? 1 : -1, (k & 2) != 0 ? 1 : -1, (k & 4) != 0 ? 1 : -1);
                var inside = new List<int>();
                for (int i = 0; i < verts.Length; i++)
                {
                    var d = verts[i] - center;
                    if ((d.X >= 0) == (sign.X > 0) && (d.Y >= 0) == (sign.Y > 0) && (d.Z >= 0) == (sign.Z > 0)) inside.Add(i);
                }
                foreach (int i in inside)
                {
                    var a = verts[i] * sign;
                    bool dominated = inside.Any(j =>
                    {
                        var b = verts[j] * sign;
                        return j != i && b.X >= a.X && b.Y >= a.Y && b.Z >= a.Z && (b.X > a.X || b.Y > a.Y || b.Z > a.Z);
                    });
                    if (!dominated) { items.Add(i); counts[k]++; }
                }
            }
            OctantCounts = counts;
            OctantItems = items.ToArray();
        }

        public void CalculateQuantum()
        {
            var far = Vector3.Max(new Vector3(Math.Abs(BoxMin.X), Math.Abs(BoxMin.Y), Math.Abs(BoxMin.Z)),
                new Vector3(Math.Abs(BoxMax.X), Math.Abs(BoxMax.Y), Math.Abs(BoxMax.Z)));
            Quantum = Vector3.Max(far / 32767f, new Vector3(1e-6f));
        }

        /// <summary>
        /// Links every triangle edge (1: v1-v2, 2: v2-v3, 3: v3-v1) to the other triangle that
        /// shares it, or 0xFFFF when none does; with more than two on one edge the first other wins.
        /// </summary>
        public void UpdateEdgeIndices()
        {
            var polys = Polys;
            var owners = new Dictionary<(int, int), List<int>>();
            (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
            for (int i = 0; i < polys.Length; i++)
                if (polys[i] is BoundPolygonTriangle t)
                    foreach (var e in new[] { Key(t.vertIndex1, t.vertIndex2), Key(t.vertIndex2, t.vertIndex3), Key(t.vertIndex3, t.vertIndex1) })
                    {
                        if (!owners.TryGetValue(e, out var list)) owners[e] = list = new List<int>();
                        if (!list.Contains(i)) list.Add(i);
                    }
            int Other((int, int) e, int self) => owners[e].FirstOrDefault(x => x != self, 0xFFFF);
            for (int i = 0; i < polys.Length; i++)
                if (polys[i] is BoundPolygonTriangle t)
                {
                    t.edgeIndex1 = Other(Key(t.vertIndex1, t.vertIndex2), i);
                    t.edgeIndex2 = Other(Key(t.vertIndex2, t.vertIndex3), i);
                    t.edgeIndex3 = Other(Key(t.vertIndex3, t.vertIndex1), i);
                }
        }

        /// <summary>Each triangle's Area: half the length of the cross product of two of its sides (0 when a corner is missing).</summary>
        public void UpdateTriangleAreas()
        {
            var verts = Verts;
            foreach (var p in Polys)
                if (p is BoundPolygonTriangle t)
                {
                    int a = t.vertIndex1, b = t.vertIndex2, c = t.vertIndex3;
                    t.Area = a >= 0 && b >= 0 && c >= 0 && a < verts.Length && b < verts.Length && c < verts.Length
                        ? Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]).Length() * 0.5f
                        : 0f;
                }
        }

        /// <summary>
        /// VerticesShrunk: each vertex moved inward by Margin against its normal, the normalised
        /// sum of the area-weighted normals of the triangles that use it. A vertex with no usable
        /// normal stays where it is.
        /// </summary>
        public void CalculateVertsShrunk()
        {
            var verts = Verts;
            var normals = new Vector3[verts.Length];
            foreach (var p in Polys)
                if (p is BoundPolygonTriangle t)
                {
                    int a = t.vertIndex1, b = t.vertIndex2, c = t.vertIndex3;
                    if (a < 0 || b < 0 || c < 0 || a >= verts.Length || b >= verts.Length || c >= verts.Length) continue;
                    var n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
                    normals[a] += n; normals[b] += n; normals[c] += n;
                }
            var shrunk = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                var n = normals[i];
                shrunk[i] = n.LengthSquared() > 1e-12f ? verts[i] - Vector3.Normalize(n) * Margin : verts[i];
            }
            VerticesShrunk = shrunk;
        }

        /// <summary>A polygon's box in the vertices' frame.</summary>
        internal (Vector3 Min, Vector3 Max) PolygonBox(BoundPolygon p)
        {
            var verts = Verts;
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            foreach (int i in p?.VertexIndices ?? Array.Empty<int>())
                if (i >= 0 && i < verts.Length) { min = Vector3.Min(min, verts[i]); max = Vector3.Max(max, verts[i]); }
            return min.X == float.MaxValue ? (Vector3.Zero, Vector3.Zero) : (min, max);
        }
    }

    public class BoundBVH : BoundGeometry
    {
        /// <summary>The tree over the polygons' boxes (items are polygon indices); set by BuildBVH.</summary>
        public BoundBvhNode[] BvhNodes { get; set; }
        public int[] BvhItems { get; set; }

        /// <summary>Builds the polygon tree; with refreshBox the shape's box is first recomputed from its vertices.</summary>
        public void BuildBVH(bool refreshBox)
        {
            if (refreshBox) CalculateMinMax();
            var (nodes, items) = BvhBuilder.Build((Polygons ?? Array.Empty<BoundPolygon>()).Select(PolygonBox).ToArray());
            BvhNodes = nodes;
            BvhItems = items;
        }
    }

    public struct BoundsMaterialType
    {
        public byte Index { get; set; }
        public static explicit operator BoundsMaterialType(byte b) => new BoundsMaterialType { Index = b };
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
        public virtual int[] VertexIndices { get; set; }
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

        /// <summary>Set by BoundGeometry.UpdateTriangleAreas.</summary>
        public float Area { get; set; }

        /// <summary>A triangle's corners are its three vertIndex values.</summary>
        public override int[] VertexIndices
        {
            get => new[] { vertIndex1, vertIndex2, vertIndex3 };
            set { if (value is { Length: >= 3 }) { vertIndex1 = value[0]; vertIndex2 = value[1]; vertIndex3 = value[2]; } }
        }
    }
}
