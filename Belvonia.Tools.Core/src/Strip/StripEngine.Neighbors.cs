/*
 * Holds, for one band, the rounded edges of every cut triangle and the centroid of every kept one.
 * Patch asks Cut whether a kept edge runs along a cut made in any geometry of the band. It asks
 * Covered whether kept surface already lies inside a closed loop, in which case that loop is left
 * unfilled.
 */
using SharpDX;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belvonia.Tools.Core.Strip;

public static partial class StripEngine
{
    /// <summary>
    /// What the fill is allowed to look at in a band: the edges of every cut
    /// triangle, and the middle of every kept one.
    /// </summary>
    internal sealed class Neighbors
    {
        /// <summary>
        /// Each edge is stored as a pair of rounded points, smaller first, so it matches in either
        /// direction.
        /// </summary>
        private readonly HashSet<((int, int, int), (int, int, int))> _cut = new();
        /// <summary>
        /// Covered tests these kept centroids against each closed loop.
        /// </summary>
        private readonly List<Vector3> _kept = new();

        /// <summary><paramref name="geoms"/> pairs each mesh with whether each of its
        /// triangles was taken away in the drawn model.</summary>
        public Neighbors(IEnumerable<(Vector3[] Positions, ushort[] Indices, bool[]? Removed)> geoms)
        {
            // A geometry with no mask counts as all kept.
            foreach ((Vector3[] positions, ushort[] indices, bool[]? removed) in geoms)
                for (int t = 0; t < indices.Length / 3; t++)
                {
                    Vector3 a = positions[indices[t * 3]], b = positions[indices[t * 3 + 1]], c = positions[indices[t * 3 + 2]];
                    if (removed?[t] == true) { _cut.Add(Edge(a, b)); _cut.Add(Edge(b, c)); _cut.Add(Edge(c, a)); }
                    else _kept.Add((a + b + c) / 3);
                }
        }

        /// <summary>A position rounded to the same <see cref="WeldStep"/> cells <c>Patch</c> welds by.</summary>
        private static (int, int, int) Quantize(Vector3 p) =>
            ((int)MathF.Round(p.X / WeldStep), (int)MathF.Round(p.Y / WeldStep), (int)MathF.Round(p.Z / WeldStep));

        private static ((int, int, int), (int, int, int)) Edge(Vector3 a, Vector3 b)
        {
            (int, int, int) p = Quantize(a), q = Quantize(b);
            // Ordering by tuple comparison makes Edge(a, b) equal to Edge(b, a).
            return p.CompareTo(q) <= 0 ? (p, q) : (q, p);
        }

        /// <returns>Whether a cut triangle lies along these two corners.</returns>
        public bool Cut(Vector3 a, Vector3 b) => _cut.Count > 0 && _cut.Contains(Edge(a, b));

        /// <summary>Whether the middle of a kept triangle lies inside the loop,
        /// close to its plane.</summary>
        public bool Covered(Vector3[] positions, List<ushort> loop)
        {
            // The normal is summed the same way as in Triangulate, and the centre is the average
            // of the loop's corners.
            Vector3 normal = Vector3.Zero, center = Vector3.Zero;
            for (int i = 0; i < loop.Count; i++)
            {
                Vector3 a = positions[loop[i]], b = positions[loop[(i + 1) % loop.Count]];
                normal += new Vector3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
                center += a;
            }
            if (normal.LengthSquared() < 1e-14f) return true; // a loop with no area is never filled
            normal.Normalize();
            center /= loop.Count;
            // Reach is the distance from the centre to the farthest corner of the loop.
            float reach = loop.Max(i => Vector3.Distance(positions[i], center));
            // The plane tolerance is 30% of the reach, but never under 1 cm; for example, a reach
            // of 0.2 gives 0.06, and a reach of 0.02 gives 0.01.
            float close = MathF.Max(0.01f, reach * 0.3f);
            // Plane coordinates around the centre.
            Vector3 seamAxis = MathF.Abs(normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY;
            Vector3 u = Vector3.Normalize(Vector3.Cross(seamAxis, normal)), v = Vector3.Cross(normal, u);
            var polygon = loop.Select(i => (Vector3.Dot(positions[i] - center, u), Vector3.Dot(positions[i] - center, v))).ToArray();
            foreach (Vector3 p in _kept)
            {
                Vector3 d = p - center;
                // A centroid is skipped when it lies farther from the plane than the tolerance, or
                // farther from the centre than reach times √1.1.
                if (MathF.Abs(Vector3.Dot(d, normal)) > close || d.LengthSquared() > reach * reach * 1.1f) continue;
                float x = Vector3.Dot(d, u), y = Vector3.Dot(d, v);
                bool inside = false;
                // This is an even-odd ray test in plane coordinates: each polygon edge that the
                // horizontal ray from (x, y) crosses flips inside.
                for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
                    if ((polygon[i].Item2 > y) != (polygon[j].Item2 > y)
                        && x < (polygon[j].Item1 - polygon[i].Item1) * (y - polygon[i].Item2) / (polygon[j].Item2 - polygon[i].Item2) + polygon[i].Item1)
                        inside = !inside;
                if (inside) return true;
            }
            return false;
        }
    }
}
