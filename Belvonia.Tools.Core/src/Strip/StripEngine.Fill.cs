/*
 * Closes the holes a cut leaves. Patch welds copies of the same position, keeps the boundary edges
 * between kept and cut triangles, walks them into closed loops, and ear-clips each loop into new
 * triangles that use the geometry's own vertex indices. SurfaceIndex carries cuts made on the
 * shown geometries over to other geometries, by marking triangles whose nearest same-facing shown
 * triangle was cut. A Neighbors for the band lets Patch also treat edges that another geometry had
 * cut as rims, and skip loops where kept surface already lies across the opening.
 */
using SharpDX;
using System;
using System.Collections.Generic;
using System.Linq;
using Belvonia.Tools.Core.Livery;

namespace Belvonia.Tools.Core.Strip;

/// <summary>Patching the holes a cut leaves behind.</summary>
public static partial class StripEngine
{
    /// <summary>Positions closer than this are welded into one.</summary>
    private const float WeldStep = 0.0005f; // half a millimetre

    /// <summary>Welded-position and edge record used while walking a surface's rims.</summary>
    private struct Surface
    {
        /// <summary>
        /// The array is indexed by vertex index; vertices with the same id are treated as one point
        /// when edges are matched.
        /// </summary>
        public int[] weld;                       // welded position ids
        /// <summary>
        /// The key is the welded id of the edge's start, and the value holds positions in the edges
        /// list.
        /// </summary>
        public Dictionary<int, List<int>> outgoing; // vertex -> directed edges leaving it
        /// <summary>
        /// Edges keep the original vertex indices, so the output triangles use real vertices of the
        /// geometry.
        /// </summary>
        public List<(ushort A, ushort B, Rim Kind)> edges;
    }

    private enum Rim : byte
    {
        /// <summary>A kept triangle's edge whose other side was cut from the same model.</summary>
        Local,

        /// <summary>A kept triangle's edge that another model of the band had cut away.</summary>
        Foreign,

        /// <summary>A cut triangle's edge that no kept triangle shares.</summary>
        Outline,
    }

    /// <summary>Closes the hole(s) left by cutting these triangles out.</summary>
    internal static List<ushort> Patch(Vector3[] positions, ushort[] indices, bool[] removed,
        Neighbors? neighbors = null)
    {
        // Copies of a position are welded, so edges are matched by place
        // rather than by the index that happened to be used.
        var surface = default(Surface);
        // Ids are given out in the order cells are first seen. Rounding per axis means two points
        // very close together can still fall into different cells; for example, x = 0.00024 rounds
        // to cell 0 and x = 0.00026 to cell 1.
        surface.weld = new int[positions.Length];
        var cells = new Dictionary<(int, int, int), int>();
        for (int i = 0; i < positions.Length; i++)
        {
            Vector3 p = positions[i];
            var cell = ((int)MathF.Round(p.X / WeldStep), (int)MathF.Round(p.Y / WeldStep), (int)MathF.Round(p.Z / WeldStep));
            if (!cells.TryGetValue(cell, out int id)) cells[cell] = id = cells.Count;
            surface.weld[i] = id;
        }

        int triangles = indices.Length / 3;
        var count = new Dictionary<long, int>();      // kept triangles using the edge
        var removedAt = new Dictionary<long, int>();  // cut triangles using it
        // This is an unordered pair key: the smaller id sits in the high 32 bits and the larger in
        // the low 32. For example, ids 7 and 3 give (3 << 32) | 7, which is the same key as ids 3
        // and 7.
        static long Key(int a, int b) => ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
        // The first pass only counts how many kept and how many cut triangles use each welded
        // edge. The second pass needs these totals to tell shared edges from boundary edges.
        for (int t = 0; t < triangles; t++)
        {
            for (int e = 0; e < 3; e++)
            {
                int a = surface.weld[indices[t * 3 + e]], b = surface.weld[indices[t * 3 + (e + 1) % 3]];
                if (a == b) continue; // collapsed edge
                if (removed[t]) removedAt[Key(a, b)] = removedAt.GetValueOrDefault(Key(a, b)) + 1;
                else count[Key(a, b)] = count.GetValueOrDefault(Key(a, b)) + 1;
            }
        }

        surface.edges = new();
        surface.outgoing = new();
        // Records a directed edge and files it under the welded id of its start, so the walk can
        // find what continues from any point.
        void Add(ushort from, ushort to, Rim kind)
        {
            if (!surface.outgoing.TryGetValue(surface.weld[from], out List<int>? list))
                surface.outgoing[surface.weld[from]] = list = new();
            list.Add(surface.edges.Count);
            surface.edges.Add((from, to, kind));
        }
        for (int t = 0; t < triangles; t++)
        {
            for (int e = 0; e < 3; e++)
            {
                ushort from = indices[t * 3 + e], to = indices[t * 3 + (e + 1) % 3];
                if (surface.weld[from] == surface.weld[to]) continue;
                long key = Key(surface.weld[from], surface.weld[to]);

                // An Outline edge keeps the cut triangle's own direction.
                if (removed[t])
                {
                    // The outside of the cut piece: an edge no kept triangle shares.
                    if (removedAt[key] == 1 && !count.ContainsKey(key)) Add(from, to, Rim.Outline);
                    continue;
                }
                // A kept triangle always counts its own edges, so this lookup always finds the
                // key; only edges used by exactly one kept triangle can become rims.
                if (count[key] != 1) continue; // shared with another kept triangle

                // Reversing the edge makes Local rims run head to tail with the Outline edges of
                // the cut piece.
                if (removedAt.ContainsKey(key))
                    Add(to, from, Rim.Local); // same direction as the cut triangles bound it
                // An edge another model of the band had cut away is a rim too.
                else if (neighbors?.Cut(positions[from], positions[to]) is true) Add(to, from, Rim.Foreign);
            }
        }

        var output = new List<ushort>();
        var used = new bool[surface.edges.Count];
        var loop = new List<ushort>();
        // Every edge is used at most once across all loops. Edges taken by a walk that fails to
        // close stay used.
        for (int first = 0; first < surface.edges.Count; first++)
        {
            if (used[first] || surface.edges[first].Kind == Rim.Outline) continue; // a loop never starts on the outline
            used[first] = true;
            loop.Clear();
            loop.Add(surface.edges[first].A);
            int now = first;
            bool closed = false;
            // A loop is only checked against covering kept surface if at least one of its edges
            // came from another geometry's cut.
            bool sawForeign = surface.edges[first].Kind == Rim.Foreign;
            // Follow the rim round, taking a kept triangle's edge over the cut
            // piece's outline where both go on.
            while (loop.Count <= LongestLoop)
            {
                int here = surface.weld[surface.edges[now].B];
                // The loop closes when the walk reaches the welded point it started from, even if
                // that point was stored under another vertex index.
                if (here == surface.weld[surface.edges[first].A]) { closed = true; break; }
                int next = -1;
                // The first unused edge that is not an outline is taken; an Outline edge is used
                // only when nothing else continues from this point.
                if (surface.outgoing.TryGetValue(here, out List<int>? outs))
                    foreach (int candidate in outs)
                    {
                        if (used[candidate]) continue;
                        if (next < 0 || surface.edges[next].Kind == Rim.Outline) next = candidate;
                    }
                if (next < 0) break; // an open rim: leave it alone
                used[next] = true;
                loop.Add(surface.edges[next].A);
                sawForeign |= surface.edges[next].Kind == Rim.Foreign;
                now = next;
            }
            // A closed loop with fewer than three corners encloses no area.
            if (!closed || loop.Count < 3) continue;

            // A loop along another model's cut stays open when a kept
            // triangle of the band already lies across it.
            if (sawForeign && neighbors!.Covered(positions, loop)) continue;
            Triangulate(positions, loop, output);
        }
        return output;
    }

    /// <summary>Ear-clips a loop on its own plane; concave loops keep their corners.</summary>
    private static void Triangulate(Vector3[] positions, List<ushort> loop, List<ushort> output)
    {
        // Summing over each edge like this gives a normal that works for non-planar and concave
        // loops, and the loop runs counter-clockwise when seen from the side it points to.
        Vector3 normal = Vector3.Zero;
        for (int i = 0; i < loop.Count; i++)
        {
            Vector3 a = positions[loop[i]], b = positions[loop[(i + 1) % loop.Count]];
            normal += new Vector3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
        }
        // A loop with almost no area is skipped and adds no triangles.
        if (normal.LengthSquared() < 1e-14f) return;
        normal.Normalize();
        // Plane coordinates on the face the loop lies in.
        Vector3 seamAxis = MathF.Abs(normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
        // Here u, v and the normal form a right-handed orthonormal basis, so the loop stays
        // counter-clockwise in (u, v) coordinates.
        Vector3 u = Vector3.Normalize(Vector3.Cross(seamAxis, normal)), v = Vector3.Cross(normal, u);
        var points = loop.Select(p => (Vector3.Dot(positions[p], u), Vector3.Dot(positions[p], v))).ToArray();

        // Ear clipping: concave corners keep their shape, unlike a single fan.
        var remaining = Enumerable.Range(0, loop.Count).ToList();
        // This returns twice the signed area of the triangle; it is positive when a, b, c turn
        // counter-clockwise, matching the loop's own direction.
        double Area(int a, int b, int c) =>
            (points[b].Item1 - points[a].Item1) * (points[c].Item2 - points[a].Item2)
            - (points[b].Item2 - points[a].Item2) * (points[c].Item1 - points[a].Item1);
        // The guard caps the number of passes at the square of the corner count.
        int guard = loop.Count * loop.Count;
        while (remaining.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int k = 0; k < remaining.Count; k++)
            {
                int pr = remaining[(k + remaining.Count - 1) % remaining.Count], ap = remaining[k], nx = remaining[(k + 1) % remaining.Count];
                if (Area(pr, ap, nx) <= 1e-12) continue; // not convex (or backwards)
                // The tests use ≥ 0, so a corner lying on the ear's edge also blocks that ear.
                bool inside = remaining.Any(other =>
                    other != pr && other != ap && other != nx
                    && Area(pr, ap, other) >= 0 && Area(ap, nx, other) >= 0 && Area(nx, pr, other) >= 0);
                if (inside) continue;
                // The triangle is written in loop order, so it keeps the loop's winding.
                output.AddRange([loop[pr], loop[ap], loop[nx]]);
                remaining.RemoveAt(k);
                clipped = true;
                break;
            }
            // When no ear can be clipped, the remaining corners are fanned out below.
            if (!clipped) break; // degenerate loop: accept what we have
        }
        // When three corners remain this makes one triangle; after an early stop it fans over all
        // the corners left.
        for (int t = 1; t + 1 < remaining.Count; t++)
            output.AddRange([loop[remaining[0]], loop[remaining[t]], loop[remaining[t + 1]]]);
    }

    /// <summary>A triangle's unit normal, turned to agree with its vertex normals; zero for a sliver.</summary>
    private static Vector3 FaceNormal(Vector3[] positions, Vector3[]? normals, ushort[] indices, int t)
    {
        // The triangle's normal comes from the cross product of its two edges from a.
        int a = indices[t * 3], b = indices[t * 3 + 1], c = indices[t * 3 + 2];
        Vector3 face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
        // A triangle whose cross product has squared length under 1e-18 counts as a sliver and
        // gets a zero normal.
        if (face.LengthSquared() < 1e-18f) return Vector3.Zero;
        face.Normalize();
        // The sign is set by the sum of the three vertex normals, so a triangle wound against its
        // shading still faces the same way as its surface.
        if (normals != null && Vector3.Dot(face, normals[a] + normals[b] + normals[c]) < 0) face = -face;
        return face;
    }

    /// <summary>
    /// Every triangle of the shown geometries, kept in a grid, so a triangle of
    /// another model asks only the triangles in its own cell.
    /// </summary>
    internal sealed class SurfaceIndex
    {
        // How near a triangle must lie to count, and the width of a grid cell.
        private const float Reach = 0.02f;
        /// <summary>
        /// Cells are 5 cm wide, and a match must lie within 2 cm.
        /// </summary>
        private const float Cell = 0.05f;

        public SurfaceIndex(List<LiveryEngine.GeomData> geoms, bool[][]? masks)
        {
            _geoms = geoms;
            _masks = masks;
            _normals = new Vector3[geoms.Count][];
            for (int g = 0; g < geoms.Count; g++)
            {
                LiveryEngine.GeomData geom = geoms[g];
                int triangles = geom.Indices.Length / 3;
                _normals[g] = new Vector3[triangles];
                for (int t = 0; t < triangles; t++)
                {
                    // These face normals are worked out once here and read in every Classify
                    // facing test.
                    _normals[g][t] = FaceNormal(geom.Positions, geom.Normals, geom.Indices, t);
                    // Bounded by its vertices, expanded by the reach, so any
                    // point that could come within it is in one of those cells.
                    Vector3 p = geom.Positions[geom.Indices[t * 3]],
                        q = geom.Positions[geom.Indices[t * 3 + 1]],
                        r = geom.Positions[geom.Indices[t * 3 + 2]],
                        lo = Vector3.Min(p, Vector3.Min(q, r)) - new Vector3(Reach),
                        hi = Vector3.Max(p, Vector3.Max(q, r)) + new Vector3(Reach);
                    bool backs = masks[g]?[t] == true;
                    // Every cell the padded box overlaps receives the triangle. For example, a
                    // triangle spanning x 0 to 0.04 is padded to -0.02 to 0.06, which covers cells
                    // -1 to 1.
                    for (int x = Floor(lo.X); x <= Floor(hi.X); x++)
                        for (int y = Floor(lo.Y); y <= Floor(hi.Y); y++)
                            for (int z = Floor(lo.Z); z <= Floor(hi.Z); z++)
                            {
                                if (!_grid.TryGetValue((x, y, z), out List<(int G, int T)>? cell))
                                    _grid[(x, y, z)] = cell = new();
                                cell.Add((g, t));
                                // Cells that a cut triangle's padded box touches are marked hot.
                                if (backs) _hot.Add((x, y, z)); // where a cut triangle lies
                            }
                }
            }
        }

        /// <summary>
        /// This maps a coordinate to its cell number; negative values round down, so -0.01 falls in
        /// cell -1.
        /// </summary>
        private static int Floor(float v) => (int)MathF.Floor(v / Cell);

        /// <summary>Marks each triangle whose nearest facing triangle among the
        /// shown geometries, within the reach, was cut.</summary>
        public bool[]? Classify(LiveryEngine.GeomData geom)
        {
            int triangles = geom.Indices.Length / 3;
            bool[]? removed = null;
            for (int t = 0; t < triangles; t++)
            {
                Vector3 a = geom.Positions[geom.Indices[t * 3]], b = geom.Positions[geom.Indices[t * 3 + 1]],
                    c = geom.Positions[geom.Indices[t * 3 + 2]], p = (a + b + c) / 3;
                // Only a cell a cut triangle reaches can matter.
                (int, int, int) cell = (Floor(p.X), Floor(p.Y), Floor(p.Z));
                // Cells that no cut triangle reaches are skipped without any distance test.
                if (!_hot.Contains(cell) || !_grid.TryGetValue(cell, out List<(int G, int T)>? nearby)) continue;
                Vector3 normal = FaceNormal(geom.Positions, geom.Normals, geom.Indices, t);
                // The nearest triangle facing the same way decides.
                float best = Reach * Reach;
                bool nearSelection = false, found = false;
                foreach ((int G, int T) n in nearby)
                {
                    LiveryEngine.GeomData other = _geoms[n.G];
                    // The facing test is skipped when this triangle is a sliver. A shown sliver
                    // has a zero normal, so its dot product is 0, below Facing, and it is never
                    // chosen.
                    if (normal != Vector3.Zero
                        && Vector3.Dot(normal, _normals[n.G][n.T]) < Facing) continue;
                    float d = DistanceSquared(p, other.Positions[other.Indices[n.T * 3]],
                        other.Positions[other.Indices[n.T * 3 + 1]], other.Positions[other.Indices[n.T * 3 + 2]]);
                    // Using > here means a later triangle at exactly the best distance replaces
                    // the earlier one.
                    if (d > best) continue;
                    best = d; found = true;
                    // Only the cut state of the nearest same-facing triangle decides the result; a
                    // cut triangle that is farther away than a kept one does not mark this
                    // triangle.
                    nearSelection = _masks[n.G]?[n.T] == true;
                }
                // The mask is created only on the first match, so the method returns null when
                // nothing was marked.
                if (found && nearSelection) (removed ??= new bool[triangles])[t] = true;
            }
            return removed;
        }

        /// <summary>The squared distance from a point to a triangle.</summary>
        private static float DistanceSquared(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Ericson, Real-Time Collision Detection 5.1.5
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            // Each step checks which region of the triangle the point is closest to (a corner, an
            // edge or the face) and returns the squared distance to the nearest point in that
            // region.
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return Vector3.DistanceSquared(p, a);
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return Vector3.DistanceSquared(p, b);
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return Vector3.DistanceSquared(p, a + ab * (d1 / (d1 - d3)));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return Vector3.DistanceSquared(p, c);
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return Vector3.DistanceSquared(p, a + ac * (d2 / (d2 - d6)));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
                return Vector3.DistanceSquared(p, b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6))));
            // When no corner or edge region applies, the nearest point lies inside the face, found
            // from its barycentric weights.
            float denom = 1 / (va + vb + vc);
            return Vector3.DistanceSquared(p, a + ab * (vb * denom) + ac * (vc * denom));
        }

        private readonly List<LiveryEngine.GeomData> _geoms;
        private readonly bool[][]? _masks;
        private readonly Vector3[][] _normals;
        /// <summary>
        /// This maps a cell to the (geometry, triangle) pairs whose padded boxes overlap it.
        /// </summary>
        private readonly Dictionary<(int, int, int), List<(int, int)>> _grid = new();
        /// <summary>
        /// These are the cells a cut triangle's padded box overlaps; Classify searches only these.
        /// </summary>
        private readonly HashSet<(int, int, int)> _hot = new();
    }
}
