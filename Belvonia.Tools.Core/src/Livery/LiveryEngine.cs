/*
 * Turns a car model into one that can wear a livery. Open reads the model into a packed buffer and
 * a LiveryModel for an editor. Layout and Chart give each paintable triangle a side of the car and
 * a flat coordinate. Build rewrites the chosen parts' second texture coordinates, encodes the
 * pictures as textures and gathers the changed model, texture and data files. Charting welds the
 * geometries into a Surface, labels every triangle, then Unwrap splits same-label triangles into
 * sheets and relaxes each one through Arap, Solve and Conjugate. Analyze is the shared reader that
 * Open, Build and Apply rely on, and Open, Build, SavePaint and ExistingSheetPng all run under the
 * Gate lock.
 */
using System.Buffers.Binary;
using CodeWalker.GameFiles;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core.Livery;

/// <summary>
/// Finds the paintable parts of a car and sizes one picture to fit them.
///
/// A car is made of many small parts, so laying the picture on each one by one would
/// give every part its own copy. Instead each triangle is given the side of the car it
/// faces, the triangles of one side that run together are flattened onto a single sheet,
/// and the picture for that side is laid across them as one.
///
/// The car's own texture coordinates stay where they are; the new ones go into the second
/// coordinate set, and vertices that have to be split are added after the existing ones.
/// </summary>
public static partial class LiveryEngine
{
    /// <summary>The five sides a picture can be laid from, and the label after them for unpainted triangles.</summary>
    private const int Views = 5;
    /// <summary>
    /// Label arrays use values 0 to Labels - 1, and the cost array holds Labels floats per
    /// triangle, so cost[t * Labels + l] is triangle t's cost on label l; label Views (5) is the
    /// unpainted one.
    /// </summary>
    private const int Labels = 6;
    /// <summary>Points closer than this are welded into one.</summary>
    private const float WeldStep = 0.0005f;
    /// <summary>
    /// The viewing direction of each label as a unit vector: 0 is -X, 1 is +X, 2 is +Y, 3 is -Y, 4
    /// is +Z, 5 is -Z. The visibility and facing loops only read the first Views entries, and the
    /// dot product of a triangle normal with an entry tells how squarely the triangle faces that
    /// side.
    /// </summary>
    private static readonly Vector3[] Axes =
    [
        -Vector3.UnitX, Vector3.UnitX,
        Vector3.UnitY, -Vector3.UnitY,
        Vector3.UnitZ, -Vector3.UnitZ
    ];

    /// <summary>
    /// Which way round each side's flattened triangles come out, so the sides do not come out mirrored.
    /// </summary>
    private static readonly float[] Handed = BuildHanded();

    /// <summary>
    /// Open, Build, SavePaint and ExistingSheetPng each take this lock, so only one of them runs at
    /// a time; Load and the texture merges reset the library's static RpfManager.IsGen9 flag while
    /// they run.
    /// </summary>
    internal static readonly object Gate = new();

    /// <summary>
    /// Shaders whose materials Analyze marks "bind"; when no material qualifies as default, Open
    /// selects every bind material.
    /// </summary>
    private static readonly string[] BindShaders =
    [
        "vehicle_paint3", "vehicle_paint3_enveff", "vehicle_paint4", "vehicle_paint4_emissive",
        "vehicle_paint4_enveff", "vehicle_paint5_enveff", "vehicle_paint6", "vehicle_paint6_enveff",
        "vehicle_paint7", "vehicle_paint7_enveff", "vehicle_paint8", "vehicle_paint9"
    ];
    /// <summary>
    /// Shaders whose materials Analyze marks "convert"; only these and BindShaders give a material
    /// a Mode, and Open and Build count only materials with a Mode as paintable.
    /// </summary>
    private static readonly string[] ConvertShaders =
    [
        "vehicle_paint1", "vehicle_paint2", "vehicle_paint1_enveff", "vehicle_paint2_enveff"
    ];
    /// <summary>
    /// A paintable material using one of these shaders starts out selected in IsDefault.
    /// </summary>
    private static readonly string[] DefaultShaders = ["vehicle_paint1", "vehicle_paint1_enveff", "vehicle_paint3", "vehicle_paint3_enveff"];
    /// <summary>
    /// Known names that are not paintable, listed only so BuildNames can turn their hashes back
    /// into readable names for the material list.
    /// </summary>
    private static readonly string[] OtherShaders =
    [
        "vehicle_paint3_lvr", "vehicle_mesh", "vehicle_mesh_enveff", "vehicle_mesh2_enveff",
        "vehicle_vehglass", "vehicle_vehglass_inner", "vehicle_generic", "vehicle_tire",
        "vehicle_tire_emissive", "vehicle_interior", "vehicle_interior2", "vehicle_lights",
        "vehicle_lightsemissive", "vehicle_badges", "vehicle_decal", "vehicle_decal2",
        "vehicle_detail", "vehicle_detail2", "vehicle_cutout", "vehicle_shuts",
        "vehicle_licenseplate", "vehicle_dash_emissive", "vehicle_dash_emissive_opaque",
        "vehicle_blurredrotor", "vehicle_track", "vehicle_track2", "vehicle_basic",
        "vehicle_emissive_opaque", "vehicle_emissive_alpha", "vehicle_generic_glasswindows",
        "vehicle_generic_glasswindows2", "vehicle_paint4_emissive"
    ];
    /// <summary>
    /// Hash-to-name lookup filled once from all three lists, with each name keyed both bare and
    /// with ".sps" appended.
    /// </summary>
    private static readonly Dictionary<uint, string> Names = BuildNames();

    /// <summary>
    /// How strongly two neighbouring triangles hold together.
    /// </summary>
    private const float CreaseSigma = 0.06f;        // how quickly a crease weakens a join
    private const float PanelSeam = 0.35f;          // join between two panels of one body part
    private const float GeometrySeam = 0.6f;        // join between two separate body parts
    private const float SeamCost = 0.06f;           // seam between two painted sides
    private const float HiddenSeam = 0.5f;

    private const float StretchCap = 5f;

    private const float OccludedCost = 6f;

    private const float HiddenCost = 8f;

    private const float BackFacing = -0.05f;

    /// <summary>A region this small, and this thin, is not given a side to itself.</summary>
    private const float StripArea = 0.25f;
    /// <summary>
    /// MergeStrips compares this with 2 × area / outline, which for a long thin region is about its
    /// width: a 1.0 by 0.04 strip has area 0.04 and outline 2.08, giving 0.038, which is below this
    /// limit.
    /// </summary>
    private const float StripWidth = 0.05f;
    /// <summary>A region below this area is merged whatever its shape.</summary>
    private const float IslandArea = 0.004f;
    /// <summary>How much of a strip may be hidden from the side it would move to.</summary>
    private const float StripAway = 0.1f;

    /// <summary>A piece this small and this short is painted whole; PartTouch is how close two pieces must come to count as one.</summary>
    private const float PartArea = 0.5f;
    /// <summary>
    /// The longest side of a piece's bounding box must stay under this, and its area under
    /// PartArea, for WholeParts to treat it as small; both limits are checked again whenever
    /// touching pieces are joined.
    /// </summary>
    private const float PartSpan = 1.5f;
    /// <summary>
    /// Also the width of the grid cells WholeParts uses to find touching points, so any two points
    /// within this distance fall in the same or neighbouring cells.
    /// </summary>
    private const float PartTouch = 0.015f;

    /// <summary>
    /// SeatCuts only lets a loose triangle follow a neighbour whose normal has a dot product of at
    /// least this with its own, a difference of about 23 degrees.
    /// </summary>
    private const float SlideSmooth = 0.92f;
    /// <summary>
    /// The least facing (dot of normal with the side's axis) a triangle needs to be put on, or
    /// moved to, a side in SeatCuts. MergeStrips uses it as the share of a strip's area, weighted
    /// by facing, that must face the new side. ManualStyle uses it as the least length of the car
    /// along Y.
    /// </summary>
    private const float SlideAccept = 0.4f;
    /// <summary>
    /// How much worse the followed side's facing may be than the current side's: with an own facing
    /// of 0.9, a neighbour's side at 0.6 is taken (0.6 + 0.32 ≥ 0.9), but one at 0.5 is not.
    /// </summary>
    private const float SlideSlack = 0.32f;

    /// <summary>The second texture coordinate given to a vertex that lies on no placed side.</summary>
    public const float Reserved = 0.998f;

    #region Charting

    /// <summary>
    /// Keeps only the requested materials that the model counts as paintable, and charts every
    /// geometry using one of them together as a single surface. Each chart is then put back at its
    /// geometry's index, and geometries that were not picked keep the default entry in Parts.
    /// Example: with materials [2, 9] where only 2 is paintable, only the geometries whose material
    /// is 2 are charted.
    /// </summary>
    public static LiveryLayout Layout(LiveryModel model, IEnumerable<int> materials, IReadOnlyDictionary<string, int> overrides)
    {
        var chosen = new HashSet<int>(materials.Where(model.Paintable.Contains));
        var picked = new List<int>();
        for (int i = 0; i < model.Geoms.Length; i++)
            if (chosen.Contains(model.Materials[i])) picked.Add(i);

        // Chart returns one part per geometry in the order given, so charts[i] belongs to geometry
        // picked[i], which the next loop relies on.
        LiveryChartPart[] charts = Chart(picked.Select(i => model.Geoms[i]).ToList(), model.Maps, overrides);
        var parts = new LiveryChartPart[model.Geoms.Length];
        for (int i = 0; i < picked.Count; i++) parts[picked[i]] = charts[i];
        return new LiveryLayout { Parts = parts };
    }

    /// <summary>
    /// Welds the geometries into one Surface, labels every triangle with a side and marks the
    /// triangles to be drawn whole, and flattens the labelled sheets. It then slices the flat
    /// per-triangle arrays back into one LiveryChartPart per geometry. An empty list returns an
    /// empty array before any work is done.
    /// </summary>
    internal static LiveryChartPart[] Chart(IReadOnlyList<GeomData> geoms, DepthMap[] maps, IReadOnlyDictionary<string, int> overrides)
    {
        if (geoms.Count == 0) return [];

        Surface surface = Surface.Build(geoms, maps);
        // labels has one byte per surface triangle in geometry order, and whole flags the
        // triangles Unwrap projects as they are instead of relaxing them.
        byte[] labels = Segment(surface, overrides, out bool[] whole);
        // coords holds six floats per triangle: a u and a v for each of its three corners, in
        // corner order.
        float[] coords = Unwrap(surface, labels, whole);

        var parts = new LiveryChartPart[geoms.Count];
        // at walks the surface triangle index. Surface.Build numbers triangles geometry by
        // geometry, so each geometry's triangles form one run: a geometry with 4 triangles after
        // one with 10 takes labels 10 to 13 and coords 60 to 83.
        int at = 0;
        for (int i = 0; i < geoms.Count; i++)
        {
            int count = geoms[i].Indices.Length / 3;
            var views = new byte[count];
            var uv = new float[count * 6];
            Array.Copy(labels, at, views, 0, count);
            Array.Copy(coords, at * 6, uv, 0, count * 6);
            parts[i] = new LiveryChartPart(views, uv);
            at += count;
        }
        return parts;
    }

    /// <summary>
    /// The sides that see a triangle, one bit per side: a side sees it if any of a few points
    /// across it is not covered by the rest of the car when looked at from that side.
    /// </summary>
    private static byte Visibility(DepthMap[] maps, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
    {
        Vector3 centre = (a + b + c) / 3f;
        // Four samples: the centre, and three points 40% of the way from the centre to each
        // corner. A triangle half hidden behind another part can still be seen through its
        // uncovered corner.
        Span<Vector3> samples =
        [
            centre,
            centre * 0.6f + a * 0.4f,
            centre * 0.6f + b * 0.4f,
            centre * 0.6f + c * 0.4f
        ];

        byte seen = 0;
        for (int i = 0; i < Views; i++)
        {
            DepthMap map = maps[i];
            float facing = Vector3.Dot(n, Axes[i]);
            // A missing map, or a side the triangle faces edge-on or away from, never marks the
            // triangle as seen.
            if (map is null || facing <= 0.02f) continue;

            // A triangle seen at a slant needs more room before it counts as covered.
            float slope = MathF.Min(MathF.Sqrt(MathF.Max(0f, 1f - facing * facing)) / facing, 8f);
            // slope is the tangent of the angle between the normal and the axis, capped at 8.
            // Example: facing 0.5 gives slope 0.866 / 0.5 ≈ 1.73, and with a cell of 0.0033 the
            // tolerance is 0.015 + 0.0033 × 1.5 × 1.73 ≈ 0.0236.
            float tolerance = 0.015f + map.Cell * 1.5f * slope;
            foreach (Vector3 p in samples)
            {
                if (!map.Covered((LiveryView)(byte)i, p, tolerance))
                {
                    // Bit i stands for side i, in the same order as Axes.
                    seen |= (byte)(1 << i);
                    break;
                }
            }
        }
        return seen;
    }

    #endregion

    #region Flattening

    /// <summary>
    /// Scale of the weight that holds a flattened point to its projection: a point's area
    /// is measured against a square this wide.
    /// </summary>
    private const float RelaxLength = 0.3f;
    /// <summary>
    /// Solve runs this many rounds, each fitting every triangle's rotation and then solving all
    /// points again.
    /// </summary>
    private const int RelaxPasses = 12;

    /// <summary>
    /// The chosen parts of the car as one welded triangle mesh, with each triangle's facing,
    /// its panel, the sides that see it, and the triangles it borders.
    /// </summary>
    internal sealed class Surface
    {
        /// <summary>
        /// Number of triangles across all geometries; every per-triangle array below has this
        /// length, and Corners has three times it.
        /// </summary>
        public required int Count { get; init; }
        /// <summary>
        /// Index of the geometry each triangle came from, used to weaken joins between separate
        /// parts.
        /// </summary>
        public required int[] Geom { get; init; }
        /// <summary>
        /// Three welded point indices per triangle, in the geometry's own corner order.
        /// </summary>
        public required int[] Corners { get; init; }
        /// <summary>
        /// One position per welded point; vertices of different geometries that round to the same
        /// weld cell share one entry.
        /// </summary>
        public required Vector3[] Points { get; init; }
        /// <summary>
        /// The unit face normal turned to agree with the stored vertex normals, or zero for a
        /// triangle with no area.
        /// </summary>
        public required Vector3[] Normals { get; init; }
        /// <summary>
        /// The true area of each triangle, half the length of its edge cross product.
        /// </summary>
        public required float[] Areas { get; init; }
        /// <summary>
        /// Index into PanelNames for each triangle.
        /// </summary>
        public required int[] Panels { get; init; }
        /// <summary>
        /// Distinct panel names in order of first appearance, compared without regard to case.
        /// </summary>
        public required string[] PanelNames { get; init; }
        /// <summary>
        /// The sides that see each part, one bit per side.
        /// </summary>
        public required byte[] Seen { get; init; }
        /// <summary>
        /// Neighbour lists in compressed rows: triangle t's neighbours are Neighbor[Start[t]] up
        /// to, but not including, Neighbor[Start[t + 1]], with their Weight and Length at the same
        /// slots. Start has Count + 1 entries.
        /// </summary>
        public required int[] Start { get; init; }
        /// <summary>
        /// Each join is stored from both ends, so every pair of neighbours appears twice across
        /// these arrays.
        /// </summary>
        public required int[] Neighbor { get; init; }
        /// <summary>How strongly a part holds to the one beside it.</summary>
        public required float[] Weight { get; init; }
        /// <summary>The length of the edge between a part and the one beside it.</summary>
        public required float[] Length { get; init; }
        /// <summary>The length of a part's own outline.</summary>
        public required float[] Perimeter { get; init; }

        /// <summary>
        /// Welds all geometries into one mesh and works out each triangle's normal, area, panel and
        /// visibility. It then finds neighbours through shared edges and stores them in compressed
        /// rows. Triangles keep the order of the geometries and of their index buffers, which Chart
        /// depends on when slicing results back.
        /// </summary>
        public static Surface Build(IReadOnlyList<GeomData> geoms, DepthMap[] maps)
        {
            int count = geoms.Sum(g => g.Indices.Length / 3);
            // Weld cells are keyed by position divided by WeldStep and rounded. x = 0.0012 gives
            // 2.4, rounded to 2, the same cell as x = 0.0009 (1.8 rounds to 2), so those two
            // vertices share one point.
            var welded = new Dictionary<(int X, int Y, int Z), int>();
            var points = new List<Vector3>();
            var corners = new int[count * 3];
            var geomOf = new int[count];
            var normals = new Vector3[count];
            var areas = new float[count];
            var panels = new int[count];
            var panelIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var panelNames = new List<string>();
            var seen = new byte[count];

            int at = 0;
            for (int g = 0; g < geoms.Count; g++)
            {
                GeomData geom = geoms[g];
                // remap turns this geometry's vertex indices into welded point handles; it is
                // rebuilt for each geometry because indices are local to each one.
                var remap = new int[geom.Positions.Length];
                for (int i = 0; i < remap.Length; i++)
                {
                    Vector3 pos = geom.Positions[i];
                    var key = ((int)MathF.Round(pos.X / WeldStep), (int)MathF.Round(pos.Y / WeldStep), (int)MathF.Round(pos.Z / WeldStep));
                    if (!welded.TryGetValue(key, out int handle))
                    {
                        handle = points.Count;
                        points.Add(pos);
                        welded[key] = handle;
                    }
                    remap[i] = handle;
                }

                for (int t = 0; t + 2 < geom.Indices.Length; t += 3)
                {
                    int a = geom.Indices[t], b = geom.Indices[t + 1], c = geom.Indices[t + 2];
                    corners[at * 3] = remap[a];
                    corners[at * 3 + 1] = remap[b];
                    corners[at * 3 + 2] = remap[c];
                    geomOf[at] = g;

                    Vector3 pa = geom.Positions[a], pb = geom.Positions[b], pc = geom.Positions[c];
                    // The cross product's length is twice the triangle's area, so dividing by it
                    // makes n a unit normal and halving it gives the area.
                    Vector3 n = Vector3.Cross(pb - pa, pc - pa);
                    float area = n.Length();
                    areas[at] = area / 2f;
                    // A triangle with area below 1e-12 gets a zero normal and is treated as
                    // unseen; later steps skip it or give it zero weight.
                    if (area > 1e-12f)
                    {
                        n /= area;
                        // The face normal is flipped to the side of the sum of the three stored
                        // vertex normals, so its direction follows the stored normals rather than
                        // the corner order.
                        Vector3 file = geom.Normals[a] + geom.Normals[b] + geom.Normals[c];
                        if (Vector3.Dot(n, file) < 0f) n = -n;
                    }
                    else n = Vector3.Zero;
                    normals[at] = n;

                    // Visibility is tested with the triangle's own unwelded corners against the
                    // depth maps.
                    seen[at] = n == Vector3.Zero ? (byte)0 : Visibility(maps, pa, pb, pc, n);
                    // Panels holds one entry per triangle, so t / 3 turns the index-buffer
                    // position back into the triangle number.
                    string panel = geom.Panels[t / 3];
                    if (!panelIds.TryGetValue(panel, out int pid))
                    {
                        pid = panelNames.Count;
                        panelIds[panel] = pid;
                        panelNames.Add(panel);
                    }
                    panels[at] = pid;
                    at++;
                }
            }

            Vector3[] pointsArr = points.ToArray();

            // Two triangles sharing an edge hold together by the edge's length, less the
            // sharper the crease between them, and less again across two panels or two
            // separate parts.  An edge shared by two to four triangles joins them in pairs.
            var edges = new List<(long Key, int Tri)>(count * 3);
            for (int t = 0; t < count; t++)
            {
                for (int i = 0; i < 3; i++)
                {
                    // An edge's key packs the smaller welded point index into the high 32 bits and
                    // the larger into the low bits, so both triangles on an edge produce the same
                    // key whatever their winding. Edges collapsed by welding (a == b) are skipped.
                    int a = corners[t * 3 + i], b = corners[t * 3 + (i + 1) % 3];
                    if (a == b) continue;
                    edges.Add(((long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b), t));
                }
            }
            // Sorting by key and then by triangle puts all entries for one edge next to each
            // other, so each run can be paired up.
            edges.Sort((x, y) => x.Key != y.Key ? x.Key.CompareTo(y.Key) : x.Tri.CompareTo(y.Tri));

            var pairs = new List<(int A, int B, float Weight, float Length)>();
            for (int i = 0; i < edges.Count;)
            {
                int j = i;
                while (j < edges.Count && edges[j].Key == edges[i].Key) j++;
                // A run of one is a border edge and links nothing; a run longer than four is
                // dropped entirely, and a pair with the same triangle twice is skipped.
                int runLength = j - i;
                if (runLength >= 2 && runLength <= 4)
                {
                    long key = edges[i].Key;
                    // key >> 32 and key & 0xFFFFFFFF recover the two welded point indices so the
                    // edge can be measured.
                    float length = Vector3.Distance(pointsArr[key >> 32], pointsArr[key & 0xFFFFFFFFL]);
                    for (int a = i; a < j; a++)
                    for (int b = a + 1; b < j; b++)
                    {
                        if (edges[a].Tri == edges[b].Tri) continue;
                        float turned = Vector3.Dot(normals[edges[a].Tri], normals[edges[b].Tri]);
                        // The weight falls off with the crease. Equal normals (dot 1) keep the
                        // full edge length, a dot of 0.94 gives e^-1 ≈ 0.37 of it, and a right
                        // angle (dot 0) gives e^-16.7, close to nothing.
                        float weight = length * MathF.Exp(-(1f - turned) / CreaseSigma);
                        if (panels[edges[a].Tri] != panels[edges[b].Tri]) weight *= PanelSeam;
                        // The panel and geometry factors multiply, so a smooth edge between two
                        // panels of two different geometries keeps 0.35 × 0.6 = 0.21 of its
                        // length.
                        if (geomOf[edges[a].Tri] != geomOf[edges[b].Tri]) weight *= GeometrySeam;
                        pairs.Add((edges[a].Tri, edges[b].Tri, weight, length));
                    }
                }
                i = j;
            }

            // Rows are built by counting each pair at both ends, turning the counts into starting
            // offsets with a running sum, then filling through a copy (fill) so start keeps the
            // row beginnings. Example: pairs (0,1) and (1,2) over three triangles give counts
            // [0,1,2,1] and offsets [0,1,3,4].
            var start = new int[count + 1];
            foreach (var p in pairs) { start[p.A + 1]++; start[p.B + 1]++; }
            for (int i = 0; i < count; i++) start[i + 1] += start[i];
            var fill = (int[])start.Clone();
            var neighbor = new int[pairs.Count * 2];
            var weights = new float[pairs.Count * 2];
            var lengths = new float[pairs.Count * 2];
            foreach (var p in pairs)
            {
                neighbor[fill[p.A]] = p.B; lengths[fill[p.A]] = p.Length; weights[fill[p.A]++] = p.Weight;
                neighbor[fill[p.B]] = p.A; lengths[fill[p.B]] = p.Length; weights[fill[p.B]++] = p.Weight;
            }

            // Perimeters use the welded positions; MergeStrips subtracts shared edge lengths from
            // their sum to get a region's outline.
            var perimeter = new float[count];
            for (int t = 0; t < count; t++)
            {
                Vector3 a = pointsArr[corners[t * 3]], b = pointsArr[corners[t * 3 + 1]], c = pointsArr[corners[t * 3 + 2]];
                perimeter[t] = Vector3.Distance(a, b) + Vector3.Distance(b, c) + Vector3.Distance(c, a);
            }

            return new Surface
            {
                Count = count, Geom = geomOf, Corners = corners, Points = pointsArr, Normals = normals,
                Areas = areas, Panels = panels, PanelNames = panelNames.ToArray(), Seen = seen,
                Start = start, Neighbor = neighbor, Weight = weights, Length = lengths, Perimeter = perimeter
            };
        }
    }

    /// <summary>
    /// Moves whole regions to a neighbouring side where that lowers the total cost of the
    /// labelling, the cost of each triangle on each side plus the seams it makes, smallest
    /// regions first.
    /// </summary>
    private static bool MoveRegions(Surface s, float[] cost, byte[] labels, bool[] locked)
    {
        // Regions are found once, before any region is moved.
        List<(List<int> Tris, float Area)> regions = Regions(s, labels, locked);
        bool changed = false;

        // marginal[i] is the change in total cost if the whole region switched to label i;
        // adjacent[i] marks the labels the region borders, which are the only labels it may switch
        // to.
        Span<double> marginal = stackalloc double[Labels];
        Span<bool> adjacent = stackalloc bool[Labels];

        foreach ((List<int> Tris, float Area) in regions.OrderBy(r => r.Area))
        {
            int current = labels[Tris[0]];
            // A region is only moved as a block while all its triangles still share one label.
            if (Tris.Any(t => labels[t] != current)) continue;

            marginal.Clear();
            adjacent.Clear();

            foreach (int t in Tris)
            {
                // Each triangle's own cost change. Example: a triangle that costs 1.0 on its label
                // and 0.4 on label 2 adds -0.6 to marginal[2].
                for (int i = 0; i < Labels; i++)
                    marginal[i] += cost[t * Labels + i] - cost[t * Labels + current];

                // Only joins to triangles of another label change the seam price; joins inside the
                // region stay inside and cost nothing either way.
                for (int at = s.Start[t]; at < s.Start[t + 1]; at++)
                {
                    int u = s.Neighbor[at];
                    byte beyond = labels[u];
                    if (beyond == current) continue;

                    adjacent[beyond] = true;
                    // The seam price change is scaled by the join's strength. Example: a join of
                    // weight 0.5 from label 0 to a label-3 neighbour costs 0.5 × 0.06 now. Moving
                    // to 3 removes that (-0.03), and moving to the unpainted label lowers it to
                    // 0.5 × 0.03 (-0.015).
                    float w = s.Weight[at];
                    for (int i = 0; i < Labels; i++)
                        marginal[i] += w * (SeamPrice(i, beyond) - SeamPrice(current, beyond));
                }
            }

            int best = -1;
            // bestGain starts just below zero, so a move needs a strict drop in cost. Among
            // several moves the largest drop wins, and on a tie the lower label wins.
            double bestGain = -1e-9;
            for (int i = 0; i < Labels; i++)
            {
                if (i == current || !adjacent[i]) continue;
                if (marginal[i] >= bestGain) continue;

                bestGain = marginal[i];
                best = i;
            }

            if (best < 0) continue;

            foreach (int t in Tris) labels[t] = (byte)best;
            changed = true;
        }

        return changed;
    }

    /// <summary>What a seam between two labels costs: less where one of them is the unpainted one.</summary>
    private static float SeamPrice(int a, int b) => a == b ? 0f : a == Views || b == Views ? 0.03f : SeamCost;

    /// <summary>The connected regions of one label among the unlocked triangles, with their areas.</summary>
    private static List<(List<int> Tris, float Area)> Regions(Surface s, byte[] labels, bool[] locked)
    {
        // A depth-first flood fill from each unlocked, unvisited triangle across neighbours with
        // the same label. parent holds the region index of each reached triangle, with -1 meaning
        // not reached yet; locked triangles never start or join a region.
        int count = s.Count;
        var parent = new int[count];
        Array.Fill(parent, -1);
        var regions = new List<(List<int> Tris, float Area)>();
        var stack = new Stack<int>();

        for (int seed = 0; seed < count; seed++)
        {
            if (locked[seed] || parent[seed] >= 0) continue;

            int current = regions.Count;
            var tris = new List<int>();
            float area = 0;
            parent[seed] = current;
            stack.Push(seed);
            while (stack.Count > 0)
            {
                int t = stack.Pop();
                tris.Add(t);
                area += s.Areas[t];
                for (int at = s.Start[t]; at < s.Start[t + 1]; at++)
                {
                    int u = s.Neighbor[at];
                    if (parent[u] >= 0 || locked[u] || labels[u] != labels[t]) continue;
                    parent[u] = current;
                    stack.Push(u);
                }
            }

            regions.Add((tris, area));
        }

        return regions;
    }

    #endregion

    #region Laid flat

    /// <summary>
    /// Folds small or thin regions into the neighbouring side they share the most edge with,
    /// as long as little of them is hidden from that side and they face it enough.
    /// </summary>
    private static void MergeStrips(Surface s, float[] cost, byte[] labels, bool[] locked)
    {
        // Up to Labels rounds. Regions are recomputed each round because a merge can join regions,
        // and the loop stops early once a round moves nothing.
        Span<double> fed = stackalloc double[Labels];
        for (int round = 0; round < Labels; round++)
        {
            bool changed = false;
            foreach ((List<int> Tris, float Area) region in Regions(s, labels, locked).OrderBy(r => r.Area))
            {
                int current = labels[region.Tris[0]];
                // Unpainted regions are left alone, as are regions of StripArea or more.
                if (current == Views) continue;
                if (region.Area >= StripArea) continue;
                if (region.Tris.Any(t => labels[t] != current)) continue;

                // own starts as the sum of the triangles' perimeters, and each join to a
                // same-label neighbour removes the shared edge once from each side, leaving the
                // region's outer outline. fed[l] collects the part of that outline shared with
                // label l.
                double own = 0;
                fed.Clear();
                foreach (int t in region.Tris)
                {
                    own += s.Perimeter[t];
                    for (int at = s.Start[t]; at < s.Start[t + 1]; at++)
                    {
                        byte beyond = labels[s.Neighbor[at]];
                        if (beyond == current) own -= s.Length[at];
                        else fed[beyond] += s.Length[at];
                    }
                }

                double aspect = own > 0 ? 2 * region.Area / own : 0;
                // Larger regions stay unless they are thin, and a region under IslandArea is
                // merged whatever its shape. Example: area 0.1 with outline 1.0 gives 0.2 and is
                // kept; area 0.02 with outline 2.0 gives 0.02 and is merged.
                if (region.Area >= IslandArea && aspect >= StripWidth) continue;

                int best = -1;
                for (int i = 0; i < Views; i++)
                {
                    // Candidates are the painted sides the region borders. Among those where at
                    // most StripAway of the area is hidden (infinite cost), the one sharing the
                    // longest outline wins.
                    if (i == current || fed[i] <= 0) continue;

                    float away = 0;
                    foreach (int t in region.Tris)
                        if (float.IsPositiveInfinity(cost[t * Labels + i])) away += s.Areas[t];

                    if (away > region.Area * StripAway) continue;
                    if (best < 0 || fed[i] > fed[best]) best = i;
                }

                if (best < 0) continue;

                // A strip only moves to a side it faces with enough of its area.
                float lost = 0;
                // lost sums area × facing toward the chosen side and must reach SlideAccept (0.4)
                // of the region's area. A strip of area 0.1 facing the side at 0.5 gives 0.05,
                // which is enough; at 0.3 it gives 0.03, which is not.
                foreach (int t in region.Tris) lost += s.Areas[t] * MathF.Max(0f, Vector3.Dot(s.Normals[t], Axes[best]));
                if (lost < region.Area * SlideAccept) continue;

                // Triangles the chosen side cannot see at all go to the unpainted label instead.
                foreach (int t in region.Tris)
                    labels[t] = float.IsPositiveInfinity(cost[t * Labels + best]) ? (byte)Views : (byte)best;

                changed = true;
            }

            if (!changed) break;
        }
    }

    /// <summary>
    /// Gives every triangle the side it faces most among the sides that see it, then lets
    /// loose triangles follow smoothly joined firm neighbours onto their side when they face
    /// it nearly as well.
    /// </summary>
    private static void SeatCuts(Surface s, byte[] labels, bool[] locked)
    {
        int count = s.Count;
        // hard marks triangles whose label is settled: locked ones, ones that clearly face one
        // side, and ones that have already followed a neighbour.
        bool[] hard = new bool[count];

        for (int t = 0; t < count; t++)
        {
            if (locked[t])
            {
                hard[t] = true;
                continue;
            }

            // visible 0 means no side sees the triangle, and the triangle then chooses among all
            // five sides rather than none.
            byte visible = s.Seen[t];
            int second = -1;
            float best = -1f, runnerUp = -1f;
            for (int i = 0; i < Views; i++)
            {
                // second ends up as the index of the highest facing, best holds that facing and
                // runnerUp the next highest.
                if (visible != 0 && (visible & (1 << i)) == 0) continue;

                float value = Vector3.Dot(s.Normals[t], Axes[i]);
                if (value > best)
                {
                    runnerUp = best;
                    best = value;
                    second = i;
                }
                else if (value > runnerUp)
                {
                    runnerUp = value;
                }
            }

            // A triangle that faces every allowed side below SlideAccept is left unpainted.
            // Example: a normal 60 degrees from the nearest usable axis gives best 0.5 and keeps
            // that side; at 70 degrees it gives about 0.34 and goes to Views.
            if (second < 0 || best < SlideAccept)
            {
                labels[t] = Views;
                continue;
            }

            labels[t] = (byte)second;
            // The label is firm when the triangle faces its side at 0.8 or more and beats the next
            // side by PanelSeam (0.35): facings 0.9 and 0.4 make it firm, while 0.9 and 0.6 do
            // not.
            if (best >= 0.8f && best >= runnerUp + PanelSeam) hard[t] = true;
        }

        var moved = new byte[count];
        // Up to 32 rounds of following. Moves found in a round are only recorded in moved (as
        // label + 1, so 0 means no move) and applied after the scan, so no triangle follows
        // another that moved in the same round. Each round spreads the firm area one ring outward.
        for (int round = 0; round < 32; round++)
        {
            Array.Clear(moved);
            bool changed = false;

            for (int t = 0; t < count; t++)
            {
                if (hard[t] || labels[t] >= Views) continue;

                int target = -1;
                float best = 0f;
                for (int at = s.Start[t]; at < s.Start[t + 1]; at++)
                {
                    int u = s.Neighbor[at];
                    // Only firm, painted neighbours are followed, and only when joined smoothly
                    // (normal dot at least SlideSmooth) and on a side that sees this triangle, if
                    // any side does.
                    if (!hard[u] || labels[u] >= Views) continue;
                    if (Vector3.Dot(s.Normals[t], s.Normals[u]) < SlideSmooth) continue;

                    byte beyond = labels[u];
                    if (s.Seen[t] != 0 && (s.Seen[t] & (1 << beyond)) == 0) continue;

                    float value = Vector3.Dot(s.Normals[t], Axes[beyond]);
                    if (value < SlideAccept || value <= best) continue;

                    best = value;
                    target = beyond;
                }

                if (target < 0 || target == labels[t]) continue;

                // A triangle only follows a neighbour when it faces that side nearly as
                // well as the side it is on.
                float own = Vector3.Dot(s.Normals[t], Axes[labels[t]]);
                if (best + SlideSlack < own) continue;

                moved[t] = (byte)(target + 1);
                changed = true;
            }

            if (!changed) break;

            for (int t = 0; t < count; t++)
            {
                if (moved[t] == 0) continue;
                labels[t] = (byte)(moved[t] - 1);
                // A triangle that has followed becomes firm and can lead its own neighbours in the
                // next round.
                hard[t] = true;
            }
        }
    }

    /// <summary>
    /// A small part is drawn whole, as its own sheet, from the one side that clearly sees
    /// it most.  Small pieces that touch are taken together, as long as the piece they make
    /// is still small.
    /// </summary>
    private static void WholeParts(Surface s, byte[] labels, bool[] locked, bool[] whole)
    {
        // Small means area under PartArea and a bounding box whose longest side is under PartSpan:
        // area 0.2 with extent 1.0 is small, while area 0.2 with extent 2.0 is not.
        bool Small(float area, Vector3 lo, Vector3 hi)
        {
            var span = hi - lo;
            return area < PartArea && MathF.Max(span.X, MathF.Max(span.Y, span.Z)) < PartSpan;
        }

        int count = s.Count;

        // A part here is a connected piece of the mesh.
        var parent = new int[count];
        for (int i = 0; i < count; i++) parent[i] = i;
        // Union-find over the neighbour joins with path halving; each root stands for one
        // connected piece.
        int Find(int i) { while (parent[i] != i) parent[i] = i = parent[parent[i]]; return i; }
        for (int t = 0; t < count; t++)
            for (int at = s.Start[t]; at < s.Start[t + 1]; at++)
            {
                int u = Find(t), v = Find(s.Neighbor[at]);
                if (u != v) parent[u] = v;
            }

        // group numbers the pieces densely from 0 in order of their first triangle and collects
        // each piece's area and bounding box.
        int[] group = new int[count];
        var regions = new Dictionary<int, int>();
        var areas = new List<float>();
        var lows = new List<Vector3>();
        var highs = new List<Vector3>();
        for (int t = 0; t < count; t++)
        {
            int p = Find(t);
            if (!regions.TryGetValue(p, out int g))
            {
                g = areas.Count;
                regions[p] = g;
                areas.Add(0);
                lows.Add(new Vector3(float.MaxValue));
                highs.Add(new Vector3(float.MinValue));
            }

            group[t] = g;
            areas[g] += s.Areas[t];
            for (int i = 0; i < 3; i++)
            {
                var corner = s.Points[s.Corners[t * 3 + i]];
                lows[g] = Vector3.Min(lows[g], corner);
                highs[g] = Vector3.Max(highs[g], corner);
            }
        }

        int groups = areas.Count;
        // A second union-find over pieces, so touching small pieces can be joined without
        // renumbering group.
        var representative = new int[groups];
        for (int i = 0; i < groups; i++) representative[i] = i;
        int Root(int g) { while (representative[g] != g) g = representative[g] = representative[representative[g]]; return g; }

        var area = areas.ToArray();
        var low = lows.ToArray();
        var high = highs.ToArray();

        // Small pieces whose points lie within touching distance of each other are joined,
        // found through a grid of cells as wide as that distance.
        var point = new int[s.Points.Length];
        // point maps each welded point to a piece it belongs to, and only points of small pieces
        // are placed in the grid.
        Array.Fill(point, -1);
        for (int t = 0; t < count; t++)
            for (int i = 0; i < 3; i++) point[s.Corners[t * 3 + i]] = group[t];

        var run = new Dictionary<(int, int, int), List<int>>();
        for (int p = 0; p < s.Points.Length; p++)
        {
            int g = point[p];
            if (g < 0 || !Small(area[g], low[g], high[g])) continue;

            var at = s.Points[p];
            // Cells are PartTouch wide, so any two points within PartTouch of each other lie in
            // the same or neighbouring cells, which the 27-cell search below covers.
            var cell = ((int)MathF.Floor(at.X / PartTouch), (int)MathF.Floor(at.Y / PartTouch), (int)MathF.Floor(at.Z / PartTouch));
            if (!run.TryGetValue(cell, out List<int>? pts)) run[cell] = pts = [];
            pts.Add(p);
        }

        foreach (var ((x, y, z), mine) in run)
        {
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!run.TryGetValue((x + dx, y + dy, z + dz), out List<int>? theirs)) continue;
                foreach (int p in mine)
                foreach (int q in theirs)
                {
                    int g = Root(point[p]), h = Root(point[q]);
                    // Pieces that are already joined, and points farther apart than PartTouch, are
                    // skipped. The joined piece must itself still be small, so a chain of small
                    // pieces stops growing once it would pass the limits.
                    if (g == h || Vector3.DistanceSquared(s.Points[p], s.Points[q]) > PartTouch * PartTouch) continue;

                    var lo = Vector3.Min(low[g], low[h]);
                    var hi = Vector3.Max(high[g], high[h]);
                    if (!Small(area[g] + area[h], lo, hi)) continue;

                    // g is folded into h, and h takes the summed area and the combined bounding
                    // box.
                    representative[g] = h;
                    area[h] += area[g];
                    low[h] = lo;
                    high[h] = hi;
                }
            }
        }

        // seen[g * Views + i] sums, over the triangles side i sees, area × facing toward side i
        // for each small piece g.
        var seen = new double[groups * Views];
        for (int t = 0; t < count; t++)
        {
            int g = Root(group[t]);
            if (!Small(area[g], low[g], high[g])) continue;

            for (int i = 0; i < Views; i++)
                if ((s.Seen[t] & (1 << i)) != 0)
                    seen[g * Views + i] += s.Areas[t] * MathF.Max(0f, Vector3.Dot(s.Normals[t], Axes[i]));
        }

        // What each side sees of a piece, weighed by how squarely it faces that side.
        for (int t = 0; t < count; t++)
        {
            int g = Root(group[t]);
            if (!Small(area[g], low[g], high[g])) continue;

            int chosen = -1;
            double first = 0, second = 0;
            for (int i = 0; i < Views; i++)
            {
                double value = seen[g * Views + i];
                if (value <= second) continue;
                if (value > first)
                {
                    second = first;
                    first = value;
                    chosen = i;
                }
                else second = value;
            }

            // A piece with no clear side is left to the normal labelling, which happens when the
            // second-best side has more than 40% of the best side's weight. Example: 0.10 against
            // 0.05 is not clear, but 0.10 against 0.03 is. A piece no side sees (chosen -1) is not
            // skipped here but locked as unpainted.
            if (chosen >= 0 && second > first * 0.4) continue;

            // A small piece that clearly faces one side is painted whole from it; one no
            // side sees keeps the car's own colour.
            locked[t] = true;
            whole[t] = true;
            // Per triangle: a triangle that no side sees goes unpainted even when its piece as a
            // whole has a side.
            labels[t] = chosen >= 0 && s.Seen[t] != 0 ? (byte)chosen : (byte)Views;
        }
    }

    #endregion

    #region Unwrapping

    /// <summary>
    /// Lays out each triangle's coordinates on the side it is labelled for: whole parts
    /// straight from the projection, the rest as connected sheets flattened one at a time.
    /// </summary>
    private static float[] Unwrap(Surface s, byte[] labels, bool[] whole)
    {
        // coords starts at zero, so triangles that are on no sheet keep 0 for all six values.
        int count = s.Count;
        var coords = new float[count * 6];
        var sheetOf = new int[count];
        Array.Fill(sheetOf, -1);

        var sheets = new List<List<int>>();
        var stack = new Stack<int>();

        for (int seed = 0; seed < count; seed++)
        {
            // Only a triangle whose label is a sheet can start one, and a triangle already in a
            // sheet is skipped.
            if (!OnSheet(labels[seed]) || sheetOf[seed] >= 0) continue;

            // A whole-part triangle is projected corner by corner and gets no sheet, so it never
            // joins its neighbours' flattening.
            if (whole[seed])
            {
                var view = (LiveryView)labels[seed];
                for (int i = 0; i < 3; i++)
                {
                    var pos = s.Points[s.Corners[seed * 3 + i]];
                    (float u, float v) = Project(view, pos.X, pos.Y, pos.Z);
                    coords[seed * 6 + i * 2] = u;
                    coords[seed * 6 + i * 2 + 1] = v;
                }

                continue;
            }

            // Otherwise a depth-first fill collects every connected non-whole triangle with the
            // same label into one sheet; panel and geometry boundaries do not split a sheet, only
            // labels and whole parts do.
            int current = sheets.Count;
            var tris = new List<int>();
            sheetOf[seed] = current;
            stack.Push(seed);
            while (stack.Count > 0)
            {
                int t = stack.Pop();
                tris.Add(t);
                for (int at = s.Start[t]; at < s.Start[t + 1]; at++)
                {
                    int u = s.Neighbor[at];
                    if (sheetOf[u] >= 0 || whole[u] || labels[u] != labels[t]) continue;

                    sheetOf[u] = current;
                    stack.Push(u);
                }
            }

            // Sheets share no triangles, and Relax writes only its own triangles' six coords each,
            // so the parallel flattening below never writes the same entry twice; the Surface is
            // only read there.
            sheets.Add(tris);
        }

        // Each sheet is flattened on its own onto the side it is labelled for.
        Parallel.ForEach(sheets, chart => Relax(s, chart, (LiveryView)labels[chart[0]], coords));
        return coords;
    }

    /// <summary>
    /// Lays one sheet out flat: each point starts at its projection onto the side, and the
    /// sheet is then relaxed towards the triangles' own shapes; if that fails the projection
    /// is kept.
    /// </summary>
    private static void Relax(Surface s, List<int> tris, LiveryView view, float[] coords)
    {
        // Gives the sheet's welded points local indices 0 to count - 1 in order of first use, so
        // the solver works on a small dense system; corner holds the local index of each triangle
        // corner.
        var remap = new Dictionary<int, int>();
        var handles = new List<int>();
        var corner = new int[tris.Count * 3];
        for (int t = 0; t < tris.Count; t++)
            for (int i = 0; i < 3; i++)
            {
                int point = s.Corners[tris[t] * 3 + i];
                if (!remap.TryGetValue(point, out int at))
                {
                    at = handles.Count;
                    remap[point] = at;
                    handles.Add(point);
                }
                corner[t * 3 + i] = at;
            }

        int count = handles.Count;
        // anchor is each point's projection onto the view; it is both the solve's starting layout
        // and the position each point is pulled back towards.
        var anchor = new double[count * 2];
        for (int i = 0; i < count; i++)
        {
            var pos = s.Points[handles[i]];
            (float au, float av) = Project(view, pos.X, pos.Y, pos.Z);
            anchor[i * 2] = au;
            anchor[i * 2 + 1] = av;
        }

        // Sheets of one or two triangles keep their projection as is. Larger sheets fall back to
        // the projection when Arap finds no layout without extra flips.
        var result = tris.Count >= 3 ? Arap(s, tris, view, corner, count, anchor) : null;

        result ??= anchor;

        for (int t = 0; t < tris.Count; t++)
        {
            int tri = tris[t];
            for (int i = 0; i < 3; i++)
            {
                int at = corner[t * 3 + i];
                coords[tri * 6 + i * 2] = (float)result[at * 2];
                coords[tri * 6 + i * 2 + 1] = (float)result[at * 2 + 1];
            }
        }
    }

    /// <summary>
    /// Flattens a sheet so each triangle keeps its own shape as far as it can while every
    /// point is held to its projection, trying ever stronger holds until no more triangles
    /// come out flipped than the projection had.  Null when none of them does.
    /// </summary>
    private static double[]? Arap(
        Surface s, List<int> tris, LiveryView view, int[] corner, int count, double[] anchor)
    {
        // flat holds each triangle in its own 2D frame: the first corner at (0,0), the second at
        // (edge length, 0), the third at its position along and across that edge. weld holds one
        // weight per corner, and rigidity gets a third of each touching triangle's area per point.
        int m = tris.Count;
        var flat = new double[m * 6];
        var weld = new double[m * 3];
        var rigidity = new double[count];
        // The bonnet, boot and bottom use the top's handedness, and any view past the end of
        // Handed uses entry 4.
        var handedView = view is LiveryView.Hood or LiveryView.Trunk ? LiveryView.Top :
            (view == LiveryView.Bottom ? LiveryView.Top : view);
        float handed = Handed[(byte)handedView < Handed.Length ? (byte)handedView : 4];

        for (int t = 0; t < m; t++)
        {
            int tri = tris[t];
            var pa = s.Points[s.Corners[tri * 3]];
            var pb = s.Points[s.Corners[tri * 3 + 1]];
            var pc = s.Points[s.Corners[tri * 3 + 2]];
            var n = s.Normals[tri];
            var ab = pb - pa;
            float eab = ab.Length();
            // A triangle with no face or no edge to it is left out of the weights.
            if (n == Vector3.Zero || eab < 1e-9f) continue;

            ab /= eab;
            var side = Vector3.Cross(n, ab);
            var ac = pc - pa;

            // The across coordinate is multiplied by handed so the frame's winding matches the
            // picture's. Example: a right triangle with legs 2 along ab and 1 across gives (0,0),
            // (2,0) and (0, ±1).
            flat[t * 6 + 2] = eab;
            flat[t * 6 + 4] = Vector3.Dot(ac, ab);
            flat[t * 6 + 5] = Vector3.Dot(ac, side) * handed;

            for (int i = 0; i < 3; i++)
            {
                double x0 = flat[t * 6 + i * 2], y0 = flat[t * 6 + i * 2 + 1];
                double x1 = flat[t * 6 + ((i + 1) % 3) * 2], y1 = flat[t * 6 + ((i + 1) % 3) * 2 + 1];
                double x2 = flat[t * 6 + ((i + 2) % 3) * 2], y2 = flat[t * 6 + ((i + 2) % 3) * 2 + 1];
                var e = x1 - x0; var f = y1 - y0;
                var g = x2 - x0; var h = y2 - y0;
                double det = Math.Abs(e * h - f * g);
                double cot = det > 1e-14 ? (e * g + f * h) / det : 0;
                // Each corner's weight is the cotangent of its angle, clamped to 0.001..50 and
                // halved, and it weights the edge opposite that corner. A 90-degree corner gives
                // 0, clamped to 0.001; a 45-degree corner gives 1, so a weight of 0.5.
                weld[t * 3 + i] = Math.Clamp(cot, 0.001, 50) * 0.5;
            }

            double share = s.Areas[tri] / 3;
            for (int i = 0; i < 3; i++) rigidity[corner[t * 3 + i]] += share;
        }

        // The cotangent Laplacian: laplace holds each point's diagonal, the sum of the weights on
        // its edges, and lapRow holds the negated weight of each point pair, summed over the
        // triangles on that edge.
        var lapRow = new Dictionary<long, double>();
        var laplace = new double[count];
        for (int t = 0; t < m; t++)
            for (int i = 0; i < 3; i++)
            {
                double w = weld[t * 3 + i];
                int c1 = corner[t * 3 + (i + 1) % 3], c2 = corner[t * 3 + (i + 2) % 3];
                if (c1 == c2) continue;
                laplace[c1] += w; laplace[c2] += w;
                long key = (long)Math.Min(c1, c2) << 32 | (uint)Math.Max(c1, c2);
                lapRow[key] = lapRow.GetValueOrDefault(key) - w;
            }

        // lapRow is turned into compressed rows the same way Surface.Build stores neighbours, with
        // each pair stored from both ends.
        var rowStart = new int[count + 1];
        foreach (long key in lapRow.Keys)
        {
            rowStart[(int)(key >> 32) + 1]++;
            rowStart[(int)(key & 0xFFFFFFFFL) + 1]++;
        }
        for (int i = 0; i < count; i++) rowStart[i + 1] += rowStart[i];
        var fill = (int[])rowStart.Clone();
        var cols = new int[lapRow.Count * 2];
        var vals = new double[lapRow.Count * 2];
        foreach ((long key, double w) in lapRow)
        {
            int c1 = (int)(key >> 32), c2 = (int)(key & 0xFFFFFFFFL);
            cols[fill[c1]] = c2; vals[fill[c1]++] = w;
            cols[fill[c2]] = c1; vals[fill[c2]++] = w;
        }

        // flipsBefore counts how many triangles the plain projection already has turned over; this
        // is the bar each solved layout must meet.
        int flipsBefore = Flips(tris, corner, flat, anchor);
        // Hold strengths are tried in turn: k = 1, 6, 36 times the point's area over RelaxLength
        // squared. A point with an area share of 0.009 gets 0.009 / 0.09 = 0.1 × k, so each try
        // keeps the layout closer to the projection.
        foreach (double k in stackalloc double[] { 1, 6, 36 })
        {
            var mu = new double[count];
            for (int i = 0; i < count; i++) mu[i] = Math.Max(rigidity[i], 1e-8) / (RelaxLength * RelaxLength) * k;
            var result = Solve(m, corner, flat, weld, count, anchor, mu, laplace, rowStart, cols, vals);
            // The first layout with no more flips than the projection is returned; if none
            // qualifies the result is null.
            if (result != null && Flips(tris, corner, flat, result) <= flipsBefore) return result;
        }

        return null;
    }

    /// <summary>
    /// Alternates a local step, which finds the rotation that best lines each triangle's flat shape
    /// up with the current layout, and a global step. The global step solves (Laplacian + diag(mu))
    /// u = mu × anchor + rotated flat edges for u and v separately. Returns null when any
    /// coordinate comes out infinite or NaN.
    /// </summary>
    private static double[]? Solve(
        int m, int[] corner, double[] flat, double[] cot, int count, double[] anchor,
        double[] mu, double[] laplace, int[] rowStart, int[] cols, double[] vals)
    {
        var u = (double[])anchor.Clone();
        var diag = new double[count];
        // mu is above zero for every point, so each diagonal entry exceeds the total of its
        // negative off-diagonal weights. That keeps the symmetric matrix positive definite, which
        // the conjugate gradient step needs.
        for (int i = 0; i < count; i++) diag[i] = laplace[i] + mu[i];

        var best = new double[m * 2];
        var rhsX = new double[count];
        var rhsY = new double[count];
        var ux0 = new double[count];
        var uy0 = new double[count];
        // ux0 and uy0 carry the layout from pass to pass and warm-start each solve.
        for (int i = 0; i < count; i++) { ux0[i] = u[i * 2]; uy0[i] = u[i * 2 + 1]; }

        for (int pass = 0; pass < RelaxPasses; pass++)
        {
            for (int t = 0; t < m; t++)
            {
                double accX = 0, accY = 0, accS = 0, accV = 0;
                for (int i = 0; i < 3; i++)
                {
                    double w = cot[t * 3 + i];
                    int l = (i + 1) % 3, r = (i + 2) % 3;
                    int cL = corner[t * 3 + l], cR = corner[t * 3 + r];
                    double dux = ux0[cL] - ux0[cR], duy = uy0[cL] - uy0[cR];
                    double flx = flat[t * 6 + l * 2] - flat[t * 6 + r * 2];
                    double fly = flat[t * 6 + l * 2 + 1] - flat[t * 6 + r * 2 + 1];
                    accX += w * dux * flx; accY += w * dux * fly;
                    accS += w * duy * flx; accV += w * duy * fly;
                }
                // The acc terms sum weighted products of current and flat edge components. atan2(S
                // - Y, X + V) is the angle of the rotation that best maps flat edges onto current
                // ones, and only a rotation, never a reflection, can come out.
                double theta = Math.Atan2(accS - accY, accX + accV);
                best[t * 2] = Math.Cos(theta); best[t * 2 + 1] = Math.Sin(theta);
            }

            // The right-hand side starts as each point's hold times its anchor. Each rotated flat
            // edge is then added at one end and subtracted at the other, weighted by its cotangent
            // weight.
            for (int i = 0; i < count; i++)
            { rhsX[i] = mu[i] * anchor[i * 2]; rhsY[i] = mu[i] * anchor[i * 2 + 1]; }
            for (int t = 0; t < m; t++)
            {
                double rx = best[t * 2], ry = best[t * 2 + 1];
                for (int i = 0; i < 3; i++)
                {
                    double w = cot[t * 3 + i];
                    int l = (i + 1) % 3, r = (i + 2) % 3;
                    int cL = corner[t * 3 + l], cR = corner[t * 3 + r];
                    if (cL == cR) continue;
                    double flx = flat[t * 6 + l * 2] - flat[t * 6 + r * 2];
                    double fly = flat[t * 6 + l * 2 + 1] - flat[t * 6 + r * 2 + 1];
                    double wx = rx * flx - ry * fly, wy = ry * flx + rx * fly;
                    rhsX[cL] += w * wx; rhsY[cL] += w * wy;
                    rhsX[cR] -= w * wx; rhsY[cR] -= w * wy;
                }
            }

            // Given the rotations, u and v do not depend on each other, so they are solved one
            // after the other with the same matrix.
            Conjugate(diag, rowStart, cols, vals, rhsX, ux0);
            Conjugate(diag, rowStart, cols, vals, rhsY, uy0);
        }

        for (int i = 0; i < count; i++)
        {
            if (!double.IsFinite(ux0[i]) || !double.IsFinite(uy0[i])) return null;
            u[i * 2] = ux0[i]; u[i * 2 + 1] = uy0[i];
        }
        return u;
    }

    /// <summary>
    /// Preconditioned conjugate gradient for the matrix with diagonal diag and off-diagonals in
    /// rows rowStart, cols and vals, with residuals divided by the diagonal as the preconditioner.
    /// x comes in as the starting guess and is updated in place.
    /// </summary>
    private static void Conjugate(double[] diag, int[] rowStart, int[] cols, double[] vals, double[] b, double[] x)
    {
        int n = b.Length;
        void Multiply(double[] input, double[] output)
        {
            for (int row = 0; row < n; row++)
            {
                double acc = diag[row] * input[row];
                for (int at = rowStart[row]; at < rowStart[row + 1]; at++)
                    acc += vals[at] * input[cols[at]];
                output[row] = acc;
            }
        }

        var r = new double[n];
        var z = new double[n];
        var dir = new double[n];
        var ad = new double[n];
        Multiply(x, ad);
        double norm2 = 0;
        for (int i = 0; i < n; i++)
        {
            r[i] = b[i] - ad[i];
            z[i] = r[i] / diag[i];
            dir[i] = z[i];
            norm2 += b[i] * b[i];
        }
        // Stops once the squared residual falls below 1e-12 times the squared right-hand side, a
        // relative residual of 1e-6, or after 400 steps. The 1e-30 floor keeps the limit above
        // zero when the right-hand side is all zero.
        double tol = Math.Max(norm2, 1e-30) * 1e-12;
        double rz = 0;
        for (int i = 0; i < n; i++) rz += r[i] * z[i];

        for (int iter = 0; iter < 400; iter++)
        {
            double r2 = 0;
            for (int i = 0; i < n; i++) r2 += r[i] * r[i];
            if (r2 <= tol) break;
            Multiply(dir, ad);
            double dAd = 0;
            for (int i = 0; i < n; i++) dAd += dir[i] * ad[i];
            // A direction with no positive curvature ends the loop instead of being divided by.
            if (dAd <= 0) break;
            double alpha = rz / dAd;
            for (int i = 0; i < n; i++)
            {
                x[i] += alpha * dir[i];
                r[i] -= alpha * ad[i];
                z[i] = r[i] / diag[i];
            }
            double rzNew = 0;
            for (int i = 0; i < n; i++) rzNew += r[i] * z[i];
            double beta = rzNew / rz; rz = rzNew;
            for (int i = 0; i < n; i++) dir[i] = z[i] + beta * dir[i];
        }
    }

    /// <summary>How many triangles come out with the opposite winding to their flattened shape.</summary>
    private static int Flips(List<int> tris, int[] corner, double[] flat, double[] u)
    {
        int flips = 0;
        for (int t = 0; t < tris.Count; t++)
        {
            // flat[2] × flat[5] is twice the flat triangle's signed area, since the first corner
            // is at the origin and the second on the x axis; its sign is the winding the layout
            // should keep. Degenerate flat triangles are not counted.
            double reference = flat[t * 6 + 2] * flat[t * 6 + 5];
            if (Math.Abs(reference) < 1e-14) continue;
            int c0 = corner[t * 3], c1 = corner[t * 3 + 1], c2 = corner[t * 3 + 2];
            double area = (u[c1 * 2] - u[c0 * 2]) * (u[c2 * 2 + 1] - u[c0 * 2 + 1])
                        - (u[c1 * 2 + 1] - u[c0 * 2 + 1]) * (u[c2 * 2] - u[c0 * 2]);
            // A layout area of zero counts as a flip too.
            if (area * reference <= 0) flips++;
        }
        return flips;
    }

    /// <summary>
    /// Labels 0-4 and 6-8 are sheets to lay out; Views (5) is unpainted, and anything above 8 is
    /// not a side.
    /// </summary>
    private static bool OnSheet(byte view) => view != Views && view <= 8;

    #endregion

    #region Rules

    /// <summary>
    /// Labels triangles by position and facing instead of by cost. Top triangles go to label 4,
    /// SplitTop then splits bonnet and boot off them, and SmoothSheet evens out the borders. Here Y
    /// runs along the car and Z upward.
    /// </summary>
    private static void ManualStyle(Surface s, byte[] labels, bool[] locked)
    {
        // The bounds cover only triangles that have an area and a normal.
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
        for (int t = 0; t < s.Count; t++)
        {
            if (s.Areas[t] <= 0 || s.Normals[t] == Vector3.Zero) continue;
            for (int i = 0; i < 3; i++)
            {
                var p = s.Points[s.Corners[t * 3 + i]];
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
        }

        float spanY = hi.Y - lo.Y, spanZ = hi.Z - lo.Z;
        // A surface shorter than 0.4 along Y or lower than 0.3 along Z keeps the labels it came
        // with.
        if (spanY < SlideAccept || spanZ < RelaxLength) return;

        // The front and back bands are the last and first 16% of the length, and the upper zone
        // starts 42% of the way up. Example: Y from -2 to 2 puts the front band beyond 1.36 and
        // the back band below -1.36.
        float geomFrontY = hi.Y - spanY * 0.16f;
        float geomRearY = lo.Y + spanY * 0.16f;
        float geomUpper = lo.Z + spanZ * 0.42f;

        // Each triangle goes to the side it faces most, by where it sits on the car: the top
        // high up, the front and the back near the ends, the sides otherwise.
        var top = new List<int>();
        for (int t = 0; t < s.Count; t++)
        {
            // A side may take the triangle when that side sees it, when no side sees it, or when
            // the triangle faces it at more than 0.82 anyway.
            bool Shows(LiveryView view, float dot) =>
                s.Seen[t] == 0 || (s.Seen[t] & (1 << (byte)view)) != 0 || dot > 0.82f;

            if (locked[t] || s.Areas[t] <= 0 || s.Normals[t] == Vector3.Zero) continue;

            var n = s.Normals[t];
            var centre = (s.Points[s.Corners[t * 3]] + s.Points[s.Corners[t * 3 + 1]] + s.Points[s.Corners[t * 3 + 2]]) * (1f / 3f);
            float left = Vector3.Dot(n, -Vector3.UnitX);
            float right = Vector3.Dot(n, Vector3.UnitX);
            float front = Vector3.Dot(n, Vector3.UnitY);
            float back = Vector3.Dot(n, -Vector3.UnitY);
            float level = Vector3.Dot(n, Vector3.UnitZ);
            float across = MathF.Max(left, right);
            // Left or right is whichever of -X and +X the normal leans toward.
            var side = left >= right ? LiveryView.Left : LiveryView.Right;

            // The order settles ties. High, mostly level triangles go to the top first, then the
            // front and back ends, then the sides at a facing above 0.28, then any remaining
            // fairly level triangle to the top; the rest are left unpainted.
            if (level > 0.55f && centre.Z > geomUpper && level >= across && level >= front && level >= back && Shows(LiveryView.Top, level))
            {
                labels[t] = (byte)LiveryView.Top;
                top.Add(t);
            }
            else if (front > 0.68f && centre.Y > geomFrontY && front > across && Shows(LiveryView.Front, front))
                labels[t] = (byte)LiveryView.Front;
            else if (back > 0.68f && centre.Y < geomRearY && back > across && Shows(LiveryView.Back, back))
                labels[t] = (byte)LiveryView.Back;
            else if (across > 0.28f && Shows(side, across))
                labels[t] = (byte)side;
            else if (level > 0.45f && Shows(LiveryView.Top, level))
            {
                labels[t] = (byte)LiveryView.Top;
                top.Add(t);
            }
            else
            {
                labels[t] = Views;
            }
        }

        SplitTop(s, labels, top);
        SmoothSheet(s, labels, locked);
    }

    /// <summary>
    /// Splits the top into bonnet, roof and boot.  The top triangles are binned along the
    /// car's length; where the binned area has a clear gap towards the front or the back,
    /// what lies beyond the front gap goes to the bonnet and what lies beyond the back gap
    /// goes to the boot.
    /// </summary>
    private static void SplitTop(Surface s, byte[] labels, List<int> top)
    {
        if (top.Count == 0) return;

        float low = float.MaxValue, high = float.MinValue;
        // height holds each top triangle's centre along Y, the car's length, indexed by surface
        // triangle.
        var height = new float[s.Count];
        foreach (int t in top)
        {
            float h = (s.Points[s.Corners[t * 3]].Y + s.Points[s.Corners[t * 3 + 1]].Y + s.Points[s.Corners[t * 3 + 2]].Y) * (1f / 3f);
            height[t] = h;
            low = Math.Min(low, h);
            high = Math.Max(high, h);
        }

        float span = high - low;
        // A top shorter than PanelSeam (0.35) along the car is not split.
        if (span < PanelSeam) return;

        const int Bins = 72;
        var area = new float[Bins];
        float peak = 0;
        foreach (int t in top)
        {
            // Bin index from 0 to 71 along the length. Example: a span of 4 and a centre 2 past
            // low give 2 / 4 × 71 = 35.5, which is bin 35.
            int bin = (int)((height[t] - low) / span * (Bins - 1));
            bin = Math.Clamp(bin, 0, Bins - 1);
            area[bin] += s.Areas[t];
            peak = Math.Max(peak, area[bin]);
        }
        if (peak <= 0) return;

        // Runs of nearly empty bins are the gaps the glass leaves between bonnet, roof and boot.
        var gap = new List<(int From, int To)>();
        int open = -1;
        // Runs up to and including Bins, so a gap reaching the last bin is still closed and
        // recorded. A run counts as a gap only when four or more bins in a row hold less than 8%
        // of the fullest bin.
        for (int bin = 0; bin <= Bins; bin++)
        {
            bool empty = bin < Bins && area[bin] < peak * 0.08f;
            if (empty && open < 0) open = bin;
            if (empty) continue;
            if (open >= 0 && bin - open >= 4) gap.Add((open, bin - 1));
            open = -1;
        }

        float glassEarliest = high + 1f, glassLatest = low - 1f;
        (int From, int To)? LargestGap(int from, int to)
        {
            (int, int)? found = null;
            // Picks the widest gap that overlaps bins from..to; on a tie the first gap found is
            // kept.
            foreach (var split in gap)
                if (split.To >= from && split.From <= to && (found is null || split.To - split.From > found.Value.Item2 - found.Value.Item1))
                    found = split;
            return found;
        }

        // Converts a gap to a length position at its middle bin: bins 40 to 47 with a span of 4
        // give low + 43.5 / 71 × 4 ≈ low + 2.45.
        float Height((int From, int To) bins) => low + (bins.From + bins.To) * 0.5f / (Bins - 1) * span;

        // The front gap is searched in the upper half of the bins and the back gap in the lower
        // half. Both ranges include bin 36, so one gap can be found for both, and then only its
        // front use is kept.
        var front = LargestGap(36, Bins - 1);
        var rear = LargestGap(0, 36);
        if (front is not null) glassEarliest = Height(front.Value);
        if (rear is not null && (front is null || rear.Value.From != front.Value.From)) glassLatest = Height(rear.Value);

        foreach (int t in top)
        {
            // Triangles beyond the front gap go to label 6 and those behind the back gap to label
            // 7. With no gap the defaults lie outside the top's range, so nothing changes.
            if (height[t] >= glassEarliest)
                labels[t] = (byte)LiveryView.Hood;
            else if (height[t] <= glassLatest)
                labels[t] = (byte)LiveryView.Trunk;
        }
    }

    /// <summary>
    /// Evens out the labels: a triangle whose smoothly joined neighbours are mostly on another
    /// sheet goes over to it, unless it faces that sheet much worse than its own.
    /// </summary>
    private static void SmoothSheet(Surface s, byte[] labels, bool[] locked)
    {
        // New labels are written to backup and copied back after each round, so every triangle in
        // a round decides from the same labels.
        var backup = new byte[s.Count];
        var area = new float[8];

        for (int round = 0; round < 8; round++)
        {
            bool changed = false;
            Array.Copy(labels, backup, s.Count);

            for (int t = 0; t < s.Count; t++)
            {
                if (locked[t] || !OnSheet(labels[t])) continue;

                Array.Clear(area);
                float total = 0;
                for (int at = s.Start[t]; at < s.Start[t + 1]; at++)
                {
                    int u = s.Neighbor[at];
                    if (!OnSheet(labels[u])) continue;
                    // Only neighbours on a sheet that are joined smoothly (normal dot at least
                    // 0.94, about 20 degrees) vote, each weighted by the length of the shared
                    // edge.
                    if (Vector3.Dot(s.Normals[t], s.Normals[u]) < 0.94f) continue;

                    area[labels[u]] += s.Length[at];
                    total += s.Length[at];
                }
                if (total <= 0) continue;

                byte best = labels[t];
                float bestArea = area[best];
                for (int i = 0; i < area.Length; i++)
                    if (area[i] > bestArea) { bestArea = area[i]; best = (byte)i; }

                // The winning label needs at least 65% of the voting edge length. Example: 0.7 out
                // of 1.0 on label 6 moves a label-4 triangle, but 0.6 does not.
                if (best == labels[t] || bestArea < total * 0.65f) continue;

                float from = Vector3.Dot(s.Normals[t], Axes[AxisOf(labels[t])]);
                // The move is refused when the triangle faces the new label's axis more than 0.18
                // worse than its own. The bonnet and boot use the top's axis, so moves between
                // them and the top always pass this check.
                if (Vector3.Dot(s.Normals[t], Axes[AxisOf(best)]) + 0.18f < from) continue;

                backup[t] = best;
                changed = true;
            }

            if (!changed) break;
            Array.Copy(backup, labels, s.Count);
        }
    }

    /// <summary>
    /// The side whose axis a label uses: the bonnet and the boot use the top's.
    /// </summary>
    private static int AxisOf(byte view) => view is 6 or 7 ? 4 : view;

    /// <summary>
    /// For each side, whether its flattened triangles keep their winding or have to be mirrored.
    /// </summary>
    private static float[] BuildHanded()
    {
        var result = new float[Views];
        for (int i = 0; i < Views; i++)
        {
            var axis = Axes[i];
            // aside is perpendicular to the axis, built from X for the top and from Z for the
            // other sides so the cross product never vanishes; up completes the frame as axis ×
            // aside.
            var aside = Vector3.Normalize(Vector3.Cross(MathF.Abs(axis.Z) > 0.9f ? Vector3.UnitX : Vector3.UnitZ, axis));
            var up = Vector3.Cross(axis, aside);

            (float du, float dv) = Project((LiveryView)(byte)i, aside.X, aside.Y, aside.Z);
            (float uu, float uv) = Project((LiveryView)(byte)i, up.X, up.Y, up.Z);
            // If projecting aside and up keeps their turn (2D cross of 0 or more), the side's
            // handedness is +1, otherwise -1.
            result[i] = du * uv - dv * uu >= 0 ? 1 : -1;
        }
        return result;
    }

    #endregion

    #region Opening

    /// <summary>
    /// Reads the model and returns what an editor needs: materials with labels and selection,
    /// panels with triangle counts, per-geometry counts, the bounding box, one packed buffer of the
    /// display geometry, and a LiveryModel for Layout. Only main geometries of the display band are
    /// included.
    /// </summary>
    public static LiveryScene Open(byte[] data, string fileName)
    {
        lock (Gate)
        {
            YftFile yft = Load(data, fileName);
            Analysis analysis = Analyze(yft);
            string model = ModelName(fileName);

            var panelIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var panelTris = new List<int>();
            var geometry = new List<LiveryGeometry>();
            // bounds holds the minimum X, Y, Z and then the maximum X, Y, Z over all written
            // positions.
            float[] bounds = [float.MaxValue, float.MaxValue, float.MaxValue, float.MinValue, float.MinValue, float.MinValue];

            // Geometries that Read cannot use (too few vertices or indices) are dropped here, so
            // geometry, geoms and the buffer all follow the same order.
            var slots = analysis.Slots.Where(s => s.Main && s.Band == analysis.DisplayBand)
                .Select(s => (Slot: s, Geom: Read(s)))
                .Where(r => r.Geom != null)
                .Select(r => (r.Slot, Geom: r.Geom!)).ToList();

            using var buffer = new MemoryStream();
            using var writer = new BinaryWriter(buffer);

            // Per geometry, the buffer holds positions (3 floats each), unit normals (3 floats
            // each), the first and second texture coordinates (2 floats each), the indices as
            // 32-bit values, then one 16-bit panel id per triangle padded to 4 bytes. BinaryWriter
            // writes all of them little-endian.
            foreach ((Slot sl, GeomData geom) in slots)
            {
                Vector3[] realNormals = ReadNormals(sl);
                Material? owner = sl.Material >= 0 ? analysis.Materials[sl.Material] : null;

                // owner?.Id ?? -1 marks a geometry that has no shader.
                geometry.Add(new LiveryGeometry(owner?.Id ?? -1, geom.Positions.Length, geom.Indices.Length));

                foreach (Vector3 p in geom.Positions)
                {
                    writer.Write(p.X); writer.Write(p.Y); writer.Write(p.Z);
                    bounds[0] = Math.Min(bounds[0], p.X); bounds[1] = Math.Min(bounds[1], p.Y); bounds[2] = Math.Min(bounds[2], p.Z);
                    bounds[3] = Math.Max(bounds[3], p.X); bounds[4] = Math.Max(bounds[4], p.Y); bounds[5] = Math.Max(bounds[5], p.Z);
                }
                foreach (Vector3 n in realNormals) { writer.Write(n.X); writer.Write(n.Y); writer.Write(n.Z); }
                foreach (float u in geom.Uv0) writer.Write(u);
                foreach (float u in geom.Uv1) writer.Write(u);
                foreach (ushort i in geom.Indices) writer.Write((uint)i);

                int triangles = geom.Indices.Length / 3;
                for (int t = 0; t < triangles; t++)
                {
                    string name = geom.Panels[t];
                    if (!panelIds.TryGetValue(name, out int panel))
                    {
                        panel = panelIds.Count;
                        panelIds[name] = panel;
                        panelTris.Add(0);
                    }

                    // Panel ids are shared by all geometries, but a panel's triangle count only
                    // includes triangles of paintable materials (those with a Mode).
                    if (owner?.Mode != null) panelTris[panel]++;
                    writer.Write((ushort)panel);
                }
                Pad(writer, triangles * 2);
            }
            writer.Flush();

            // Fails with InvalidDataException when no display geometry could be read.
            if (geometry.Count == 0) throw new InvalidDataException("الملف ما فيه مجسم نقدر نقرأه.");

            var materials = analysis.Materials.Select(m => new LiveryMaterial(
                m.Id, m.Shader, Label(m), m.Mode, IsDefault(m), m.Triangles)).ToList();
            // When no material qualifies as default, every bind material starts out selected
            // instead.
            if (materials.All(m => !m.Selected))
                materials = materials.Select(m => m.Mode == "bind" ? m with { Selected = true } : m).ToList();

            var panels = panelIds.OrderBy(p => p.Value)
                .Select(p => new LiveryPanel(p.Value, p.Key, panelTris[p.Value])).ToList();

            GeomData[] geoms = [.. slots.Select(r => r.Geom)];
            // The LiveryModel keeps the geometries, each one's material id (-1 if none), the ids
            // of paintable materials, and depth maps built from all display geometries, which
            // Layout later passes to Chart.
            var scene = new LiveryModel(
                geoms,
                [.. slots.Select(r => r.Slot.Material)],
                analysis.Materials.Where(m => m.Mode != null).Select(m => m.Id).ToHashSet(),
                DepthMap.Build([.. geoms]));

            return new LiveryScene(model, materials, panels, geometry, bounds, buffer.ToArray(), scene);
        }
    }

    #endregion

    #region Building

    /// <summary>
    /// Runs a full livery build: it collects the signatures of the chosen paintable materials,
    /// rewrites the main model and the detailed model when one is given, and encodes the sign
    /// pictures. It then merges the signs into a texture dictionary and updates the car variation
    /// and vehicles data files. Each output is a named file in the result, and notes tell the user
    /// what was missing.
    /// </summary>
    public static LiveryBuildResult Build(LiveryBuildInput input)
    {
        lock (Gate)
        {
            string model = ModelName(input.YftName);
            // The name of the first sign texture, which Apply passes to LiveryShader.Prepare for
            // every chosen shader.
            string sign = model + "_sign_1";
            var notes = new List<string>();
            var changed = new List<LiveryFile>();

            YftFile yft = Load(input.Yft, input.YftName);
            Analysis analysis = Analyze(yft);
            // Materials are matched by signature rather than Id, because Analyze numbers each
            // model's materials on its own; the same signatures then select the same materials in
            // the detailed model.
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (int id in input.Plan.Materials)
                if (id >= 0 && id < analysis.Materials.Count)
                    if (analysis.Materials[id].Mode != null) wanted.Add(analysis.Materials[id].Signature);
            if (wanted.Count == 0) throw new InvalidOperationException("اختر مادة صبغ وحدة على الأقل.");

            LiveryPlacement[] views = ResolveViews(input.Plan);

            (int rebuilt, int added) = Apply(analysis, wanted, input.Plan, views, sign, input.Manual);
            // Fails when no geometry of the main model uses a chosen material.
            if (rebuilt == 0) throw new InvalidOperationException("ما لقينا أجزاء بالمواد المختارة.");
            changed.Add(new LiveryFile(Path.GetFileName(input.YftName), yft.Save()));

            if (input.HiYft != null)
            {
                string name = input.HiYftName ?? model + "_hi.yft";
                YftFile hi = Load(input.HiYft, name);
                (int hiRebuilt, int hiAdded) = Apply(Analyze(hi), wanted, input.Plan, views, sign, null);
                added += hiAdded;
                if (hiRebuilt == 0) notes.Add(name + ": no matching paint materials, saved unchanged.");
                changed.Add(new LiveryFile(Path.GetFileName(name), hi.Save()));
            }
            else
            {
                notes.Add("No " + model + "_hi.yft added. Add it so the livery shows up close too.");
            }

            List<CodeWalker.GameFiles.Texture> signs = BuildSigns(input.Signs, input.Size, input.Mipmaps, model);
            changed.Add(MergeYtd(input, model, signs, notes));

            changed.Add(LiveryMeta.CarVariations(input.CarVariations, model, signs.Count, notes));
            LiveryFile? vehicles = LiveryMeta.Vehicles(input.Vehicles, model, notes);
            if (vehicles is not null) changed.Add(vehicles);

            return new LiveryBuildResult([.. changed], notes, rebuilt, added, signs.Count);
        }
    }

    #endregion

    #region Views

    /// <summary>
    /// Turns a car-space point into its position on a view's picture; an unknown view gives the origin.
    /// </summary>
    public static (float U, float V) Project(LiveryView view, float x, float y, float z) =>
        view switch
        {
            LiveryView.Right => (y, -z),
            LiveryView.Left => (-y, -z),
            LiveryView.Front => (-x, -z),
            LiveryView.Back => (x, -z),
            LiveryView.Top or LiveryView.Hood or LiveryView.Trunk => (y, x),
            LiveryView.Bottom => (y, -x),
            _ => (0, 0)
        };

    #endregion

    #region Sources

    /// <summary>
    /// Returns the base model name with the directory, the extension and a trailing "_hi" (in any
    /// case) removed, so "car_hi.yft" and "car.yft" both give "car"; a null or blank name gives
    /// "vehicle".
    /// </summary>
    public static string ModelName(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName ?? "");
        if (name.EndsWith("_hi", StringComparison.OrdinalIgnoreCase))
            name = name[..^3];
        return string.IsNullOrWhiteSpace(name) ? "vehicle" : name;
    }

    /// <summary>
    /// Checks the four-byte resource header before loading, turns the library's Gen9 mode off, and
    /// turns any library failure into InvalidDataException. A file without a fragment drawable is
    /// refused.
    /// </summary>
    internal static YftFile Load(byte[] data, string name)
    {
        if (data.Length < 16 || BitConverter.ToUInt32(data, 0) != 0x37435352) // "RSC7"
            throw new InvalidDataException("الملف مو بصيغة مورد اللعبة.");

        RpfManager.IsGen9 = false;
        var yft = new YftFile { Name = Path.GetFileName(name) };
        try { yft.Load(data); }
        catch { throw new InvalidDataException("ما انفتح ملف YFT. تأكد أنه سليم ومو مشفر."); }
        if (yft.Fragment?.Drawable is null) throw new InvalidDataException("ملف YFT ما فيه مجسم.");
        return yft;
    }

    #endregion

    #region Shaders and geometry

    /// <summary>
    /// One drawable geometry found in the fragment, with where it came from. Band is the detail
    /// level (0 High to 3 VLow), Main marks the fragment's own drawable, and Placement, Bone and
    /// BoneLabel are set only for parts that hang from a bone. Analyze fills in Material.
    /// </summary>
    internal sealed class Slot
    {
        public required DrawableGeometry Geometry { get; init; }
        public required DrawableModel Model { get; init; }
        public required Skeleton? Skeleton { get; init; }
        public required int Band { get; init; }
        public required bool Main { get; init; }
        public Matrix? Placement { get; init; }
        public string? BoneLabel { get; init; }
        public bool Damaged { get; init; }
        public int Material { get; set; } = -1;
        public int Bone { get; init; } = -1;
    }

    /// <summary>
    /// A group of shaders with the same Signature. Mode is "bind", "convert" or null (not
    /// paintable), Index is the shader's place in the main drawable's shader group or -1, and
    /// Triangles counts only main display-band triangles.
    /// </summary>
    internal sealed class Material
    {
        public required int Id { get; init; }
        public required string Shader { get; init; }
        public required string Signature { get; init; }
        public required string? Mode { get; init; }
        public int Triangles { get; set; }
        public int Index { get; set; }
        public List<ShaderFX> Shaders { get; } = new();
    }

    /// <summary>
    /// Result of Analyze; DisplayBand is the band that Open and the hand-drawn chart work on.
    /// </summary>
    internal sealed class Analysis
    {
        public required List<Slot> Slots { get; init; }
        public required List<Material> Materials { get; init; }
        public required int DisplayBand { get; init; }
    }

    /// <summary>
    /// One geometry in car space: per vertex, positions, normals and two coordinate pairs of two
    /// floats each; indices checked against the vertex count; and per triangle, a panel name and a
    /// bone index.
    /// </summary>
    internal sealed class GeomData
    {
        public required Vector3[] Positions { get; init; }
        public required Vector3[] Normals { get; init; }
        public required float[] Uv0 { get; init; }
        public required float[] Uv1 { get; init; }
        public required ushort[] Indices { get; init; }
        public required string[] Panels { get; init; }
        public required int[] Bones { get; init; }
    }

    /// <summary>
    /// How far out the car reaches at each cell of a side's picture, so a point can be
    /// checked for whether anything else stands in front of it from that side.
    /// </summary>
    internal sealed class DepthMap
    {
        /// <summary>
        /// Number of cells across a view's wider extent. A cell is never smaller than 0.002, so a
        /// car 4 units long gives cells of 4 / 1200 ≈ 0.0033.
        /// </summary>
        private const int Resolution = 1200;

        public required float MinU { get; init; }
        public required float MinV { get; init; }
        public required float Cell { get; init; }
        public required int Width { get; init; }
        public required int Height { get; init; }
        public required float[] Depth { get; init; }

        public static DepthMap[] Build(List<GeomData> geoms)
        {
            var maps = new DepthMap[Views];
            for (int i = 0; i < Views; i++)
            {
                var view = (LiveryView)(byte)i;
                float minU = float.MaxValue, minV = float.MaxValue;
                float maxU = float.MinValue, maxV = float.MinValue;
                foreach (GeomData geom in geoms)
                    foreach (Vector3 p in geom.Positions)
                    {
                        (float u, float v) = Project(view, p.X, p.Y, p.Z);
                        minU = MathF.Min(minU, u);
                        minV = MathF.Min(minV, v);
                        maxU = MathF.Max(maxU, u);
                        maxV = MathF.Max(maxV, v);
                    }

                // A view with no positions at all leaves its map null, and Visibility then treats
                // that side as seeing nothing.
                if (minU > maxU) continue;

                float cell = MathF.Max(MathF.Max(maxU - minU, maxV - minV) / Resolution, 0.002f);
                // Two extra cells keep the largest position inside the grid after truncation.
                int width = (int)((maxU - minU) / cell) + 2;
                int height = (int)((maxV - minV) / cell) + 2;
                var depth = new float[width * height];
                // Cells start at negative infinity, so an empty cell never covers anything.
                Array.Fill(depth, float.NegativeInfinity);

                var map = new DepthMap { MinU = minU, MinV = minV, Cell = cell, Width = width, Height = height, Depth = depth };
                foreach (GeomData geom in geoms)
                    for (int t = 0; t + 2 < geom.Indices.Length; t += 3)
                        map.Raster(view, geom.Positions[geom.Indices[t]], geom.Positions[geom.Indices[t + 1]], geom.Positions[geom.Indices[t + 2]]);

                maps[i] = map;
            }
            return maps;
        }

        private (float X, float Y, float Depth) Locate(LiveryView view, Vector3 p)
        {
            (float u, float v) = Project(view, p.X, p.Y, p.Z);
            // The depth is the distance along the side's viewing axis, so a larger depth is nearer
            // the viewer of that side.
            return ((u - MinU) / Cell, (v - MinV) / Cell, Vector3.Dot(p, Axes[(byte)view]));
        }

        private void Plot(int x, int y, float d)
        {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return;
            ref float at = ref Depth[y * Width + x];
            // Each cell keeps the nearest depth drawn into it.
            if (d > at) at = d;
        }

        private void Raster(LiveryView view, Vector3 pa, Vector3 pb, Vector3 pc)
        {
            var a = Locate(view, pa);
            var b = Locate(view, pb);
            var c = Locate(view, pc);
            // The corners are plotted first, so triangles thinner than a cell still mark their
            // corner cells.
            Plot((int)a.X, (int)a.Y, a.Depth);
            Plot((int)b.X, (int)b.Y, b.Depth);
            Plot((int)c.X, (int)c.Y, c.Depth);

            float area = Edge(a.X, a.Y, b.X, b.Y, c.X, c.Y);
            if (MathF.Abs(area) < 1e-6f) return;

            int x0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, MathF.Min(b.X, c.X))));
            int x1 = Math.Min(Width - 1, (int)MathF.Floor(MathF.Max(a.X, MathF.Max(b.X, c.X))));
            int y0 = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, MathF.Min(b.Y, c.Y))));
            int y1 = Math.Min(Height - 1, (int)MathF.Floor(MathF.Max(a.Y, MathF.Max(b.Y, c.Y))));
            for (int y = y0; y <= y1; y++)
            {
                float py = y + 0.5f;
                for (int x = x0; x <= x1; x++)
                {
                    float px = x + 0.5f;
                    // Barycentric weights are taken at the cell centre, and a small slack of
                    // -0.0001 keeps cells on shared edges from falling between two triangles.
                    float wa = Edge(b.X, b.Y, c.X, c.Y, px, py) / area;
                    float wb = Edge(c.X, c.Y, a.X, a.Y, px, py) / area;
                    float wc = 1f - wa - wb;
                    if (wa < -0.0001f || wb < -0.0001f || wc < -0.0001f) continue;
                    Plot(x, y, wa * a.Depth + wb * b.Depth + wc * c.Depth);
                }
            }
        }

        private static float Edge(float x0, float y0, float x1, float y1, float px, float py) =>
            (x1 - x0) * (py - y0) - (y1 - y0) * (px - x0);

        /// <summary>
        /// A point is covered when the surface drawn in its cell lies more than tolerance nearer
        /// the viewer than the point does; points off the grid are never covered.
        /// </summary>
        public bool Covered(LiveryView view, Vector3 p, float tolerance)
        {
            (float x, float y, float depth) = Locate(view, p);
            int cx = (int)x, cy = (int)y;
            if (cx < 0 || cy < 0 || cx >= Width || cy >= Height) return false;
            return Depth[cy * Width + cx] > depth + tolerance;
        }
    }

    /// <summary>
    /// Collects every geometry of the fragment into slots, groups their shaders into materials by
    /// signature, and finds the display band. Each geometry and each vertex data block is taken
    /// only once, compared by reference.
    /// </summary>
    internal static Analysis Analyze(YftFile yft)
    {
        var slots = new List<Slot>();
        var seen = new HashSet<DrawableGeometry>(ReferenceEqualityComparer.Instance);
        // A vertex data block shared by two geometries goes only to the first one, so it is never
        // rewritten twice.
        var data = new HashSet<VertexData>(ReferenceEqualityComparer.Instance);

        Skeleton? skeleton = yft.Fragment!.Drawable!.Skeleton;
        Collect(slots, seen, data, yft.Fragment.Drawable, skeleton, main: true);

        foreach (FragDrawable child in yft.Fragment.DrawableArray?.data_items ?? [])
            Collect(slots, seen, data, child, child?.Skeleton ?? skeleton, main: false);

        // The parts that can break off, each with its intact and its damaged drawable,
        // placed at the bone they hang from.
        foreach (FragPhysTypeChild child in yft.Fragment.PhysicsLODGroup?.PhysicsLOD1?.Children?.data_items ?? [])
        {
            if (child is null) continue;
            Bone? owner = null;
            skeleton?.BonesMap?.TryGetValue(child.BoneTag, out owner);
            Collect(slots, seen, data, child.Drawable1, child.Drawable1?.Skeleton ?? skeleton, false, owner);
            Collect(slots, seen, data, child.Drawable2, child.Drawable2?.Skeleton ?? skeleton, false, owner, damaged: true);
        }

        var materials = new List<Material>();
        var bySignature = new Dictionary<string, Material>(StringComparer.Ordinal);
        // Returns the material for a shader's signature, making one the first time a signature is
        // seen. The main drawable's shaders are attached before any slot's, so their materials get
        // the lowest Ids, in group order.
        Material Attach(ShaderFX shader)
        {
            string signature = Signature(shader);
            if (!bySignature.TryGetValue(signature, out Material? material))
            {
                string name = ShaderName(shader);
                material = new Material
                {
                    Id = materials.Count,
                    Shader = name,
                    Signature = signature,
                    Mode = BindShaders.Contains(name) ? "bind" : ConvertShaders.Contains(name) ? "convert" : null,
                    Index = Array.IndexOf(yft.Fragment.Drawable.ShaderGroup?.Shaders?.data_items ?? [], shader)
                };
                materials.Add(material);
                bySignature[signature] = material;
            }
            if (!material.Shaders.Contains(shader)) material.Shaders.Add(shader);
            return material;
        }
        foreach (ShaderFX shader in yft.Fragment.Drawable.ShaderGroup?.Shaders?.data_items ?? [])
            if (shader is not null) Attach(shader);

        // The display band is the most detailed level of the main drawable that has any
        // undamaged triangles.
        var bodies = new int[4];
        foreach (Slot s in slots)
            if (!s.Damaged)
            {
                int triangles = (s.Geometry.IndexBuffer?.Indices?.Length ?? 0) / 3;
                if (s.Main) bodies[s.Band] += triangles;
            }
        int displayBand = 0;
        // Picks the lowest band index that has any undamaged main triangles, or band 0 if none
        // does.
        for (int b = 0; b < bodies.Length; b++) if (bodies[b] > 0) { displayBand = b; break; }

        foreach (Slot s in slots)
            if (s.Geometry.Shader is not null)
            {
                Material material = Attach(s.Geometry.Shader);
                s.Material = material.Id;
                if (s.Main && s.Band == displayBand)
                    material.Triangles += (s.Geometry.IndexBuffer?.Indices?.Length ?? 0) / 3;
            }

        return new Analysis { Slots = slots, Materials = materials, DisplayBand = displayBand };
    }

    private static void Collect(List<Slot> slots, HashSet<DrawableGeometry> seen, HashSet<VertexData> data,
        FragDrawable drawable, Skeleton? skeleton, bool main, Bone? owner = null, bool damaged = false)
    {
        // Parts attached to a bone are moved by the bone's absolute transform, unless that
        // transform is the identity.
        Matrix? parent =
            owner is not null && !owner.AbsTransform.IsIdentity ? owner.AbsTransform : null;

        DrawableModelsBlock? block = ((DrawableBase?)drawable)?.DrawableModels;
        if (block is null) return;

        // Band numbers follow this array: 0 High, 1 Med, 2 Low, 3 VLow.
        var groups = new[] { block.High, block.Med, block.Low, block.VLow };
        for (int band = 0; band < groups.Length; band++)
            foreach (DrawableModel model in groups[band] ?? [])
                foreach (DrawableGeometry geom in model?.Geometries ?? [])
                {
                    if (geom is null || !seen.Add(geom)) continue;

                    VertexData? vd = VertexDataOf(geom);
                    if (vd?.VertexBytes is null || vd.Info is null) continue;
                    // Geometries without vertex bytes, a declaration or indices are skipped, as
                    // are those whose vertex data another slot already holds.
                    if (geom.IndexBuffer?.Indices is null || !data.Add(vd)) continue;

                    slots.Add(new Slot { Geometry = geom, Model = model!, Skeleton = skeleton, Band = band, Main = main, Placement = parent, Bone = owner?.Index ?? -1, BoneLabel = owner?.Name, Damaged = damaged });
                }
    }

    /// <summary>
    /// Prefers the geometry's own vertex data, then the buffer's first and then its second data
    /// block. When that data has no declaration it is given the buffer's, so later reads can find
    /// its components.
    /// </summary>
    internal static VertexData? VertexDataOf(DrawableGeometry geom)
    {
        VertexData? vd = geom.VertexData ?? geom.VertexBuffer?.Data1 ?? geom.VertexBuffer?.Data2;
        if (vd is not null && vd.Info is null && geom.VertexBuffer?.Info is not null)
            vd.Info = geom.VertexBuffer.Info;
        return vd;
    }

    /// <summary>
    /// Reads one geometry into car space. Positions and normals go through Transform, positions
    /// that come out non-finite become the origin, and indices past the last vertex become 0, so
    /// every later lookup stays in range.
    /// </summary>
    internal static GeomData? Read(Slot slot)
    {
        VertexData? vd = VertexDataOf(slot.Geometry);
        ushort[]? triangles = slot.Geometry.IndexBuffer?.Indices;
        if (vd is null || triangles is null || vd.VertexCount < 3 || triangles.Length < 3) return null;

        int vertexCount = vd.VertexCount;
        var positions = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uv0 = new float[vertexCount * 2];
        var uv1 = new float[vertexCount * 2];

        Matrix? local = Transform(slot);
        for (int i = 0; i < vertexCount; i++)
        {
            Vector3 pos = ReadVec3(vd, i, VertexSemantics.Position);
            Vector3 normal = ReadVec3(vd, i, VertexSemantics.Normal);
            if (local.HasValue)
            {
                pos = Vector3.TransformCoordinate(pos, local.Value);
                normal = Vector3.TransformNormal(normal, local.Value);
            }

            if (!float.IsFinite(pos.X) || !float.IsFinite(pos.Y) || !float.IsFinite(pos.Z)) pos = Vector3.Zero;
            positions[i] = pos;
            normals[i] = normal;

            Vector2 u0 = ReadUv(vd, i, VertexSemantics.TexCoord0);
            uv0[i * 2] = u0.X; uv0[i * 2 + 1] = u0.Y;
            Vector2 u1 = ReadUv(vd, i, VertexSemantics.TexCoord1);
            uv1[i * 2] = u1.X; uv1[i * 2 + 1] = u1.Y;
        }

        int triCount = triangles.Length / 3;
        var indices = new ushort[triCount * 3];
        for (int i = 0; i < indices.Length; i++)
            indices[i] = triangles[i] < vertexCount ? triangles[i] : (ushort)0;

        // Bones are worked out once per vertex, not once per triangle corner.
        int[] perVertex = VertexBones(slot, vd);
        Bone[]? bones = slot.Skeleton?.Bones?.Items;
        var panels = new string[triCount];
        var bind = new int[triCount];
        // A bone-attached part gives all its triangles its own bone and label, or "chassis"
        // without a label. Otherwise a triangle takes the bone of its first corner, with that
        // bone's name as its panel.
        for (int t = 0; t < triCount; t++)
        {
            if (slot.Bone >= 0)
            {
                bind[t] = slot.Bone;
                panels[t] = slot.BoneLabel ?? "chassis";
            }
            else
            {
                bind[t] = perVertex[indices[t * 3]];
                panels[t] = BoneName(bones, bind[t]);
            }
        }

        return new GeomData { Positions = positions, Normals = normals, Uv0 = uv0, Uv1 = uv1, Indices = indices, Panels = panels, Bones = bind };
    }

    /// <summary>
    /// Reads two components of a coordinate channel whatever its stored width; a channel the
    /// declaration lacks reads as (0, 0).
    /// </summary>
    internal static Vector2 ReadUv(VertexData vd, int vertex, VertexSemantics semantic)
    {
        int channel = (int)semantic;
        if (!Has(vd.Info!, semantic)) return default;

        switch (vd.Info!.GetComponentType(channel))
        {
            case VertexComponentType.Half2:
            {
                var h = vd.GetHalf2(vertex, channel);
                return new Vector2((float)h.X, (float)h.Y);
            }
            case VertexComponentType.Half4:
            {
                var h = vd.GetHalf4(vertex, channel);
                return new Vector2((float)h.X, (float)h.Y);
            }
            case VertexComponentType.Float4:
            {
                var v = vd.GetVector4(vertex, channel);
                return new Vector2(v.X, v.Y);
            }
            default:
            {
                var v = vd.GetVector2(vertex, channel);
                return new Vector2(v.X, v.Y);
            }
        }
    }

    /// <summary>
    /// Unlike Read, this normalises each normal and replaces a near-zero one with +Z; these are the
    /// normals Open writes to its buffer.
    /// </summary>
    internal static Vector3[] ReadNormals(Slot slot)
    {
        VertexData vd = VertexDataOf(slot.Geometry)!;
        Matrix? local = Transform(slot);
        var result = new Vector3[vd.VertexCount];
        for (int i = 0; i < result.Length; i++)
        {
            Vector3 n = ReadVec3(vd, i, VertexSemantics.Normal);
            if (local.HasValue) n = Vector3.TransformNormal(n, local.Value);
            if (n.LengthSquared() > 1e-8f) n = Vector3.Normalize(n);
            else n = Vector3.UnitZ;
            result[i] = n;
        }
        return result;
    }

    /// <summary>
    /// Bone-attached parts use their placement. Any other part uses the pose transform of its bone
    /// when it is rigid, and otherwise null, which leaves its vertices untransformed.
    /// </summary>
    internal static Matrix? Transform(Slot slot) =>
        slot.Bone >= 0 && slot.Placement.HasValue ? slot.Placement :
            RigidTransform(slot) ?? slot.Placement;

    /// <summary>
    /// A part that is not skinned takes the pose transform of the bone it is attached to.
    /// </summary>
    private static Matrix? RigidTransform(Slot slot)
    {
        // A skinned model (HasSkin 1) takes no single transform, and an identity pose also gives
        // null, so callers skip transforming.
        if (slot.Model.HasSkin == 1) return null;

        Bone[]? bones = slot.Skeleton?.Bones?.Items;
        byte bone = slot.Model.BoneIndex;
        if (bones is null || bone >= bones.Length || bones[bone] is null) return null;

        Matrix anim = bones[bone].AnimTransform;
        return anim.IsIdentity ? null : anim;
    }

    /// <summary>
    /// Works out which bone each vertex is carried by: the heaviest weight's joint, taken
    /// through BoneIds into the fragment's own skeleton.
    /// </summary>
    internal static int[] VertexBones(Slot slot, VertexData vd)
    {
        Bone[]? bones = slot.Skeleton?.Bones?.Items;
        var result = new int[vd.VertexCount];
        int fallback = slot.Model.BoneIndex;

        VertexDeclaration? info = vd.Info;
        // Without skinning or blend channels, every vertex gets the model's own bone index.
        if (slot.Model.HasSkin != 1 || !Has(info!, VertexSemantics.BlendWeights) || !Has(info!, VertexSemantics.BlendIndices))
        {
            Array.Fill(result, fallback);
            return result;
        }

        int weightOffset = info!.GetComponentOffset((int)VertexSemantics.BlendWeights);
        int indexOffset = info.GetComponentOffset((int)VertexSemantics.BlendIndices);
        int stride = vd.VertexStride;
        byte[] bytes = vd.VertexBytes!;
        ushort[]? map = slot.Geometry.BoneIds;

        for (int v = 0; v < vd.VertexCount; v++)
        {
            int at = v * stride;
            int best = 0;
            // The four weight bytes are compared and the heaviest wins, the first on a tie; its
            // index byte is then mapped through BoneIds when present. Example: weights 10, 200,
            // 40, 5 pick slot 1.
            for (int w = 1; w < 4; w++)
                if (bytes[at + weightOffset + w] > bytes[at + weightOffset + best]) best = w;

            int joint = bytes[at + indexOffset + best];
            if (map is not null && joint < map.Length) joint = map[joint];
            // An index past the end of the skeleton's bones falls back to the model's bone.
            result[v] = bones is not null && joint < bones.Length ? joint : fallback;
        }
        return result;
    }

    /// <summary>
    /// An index out of range gives "chassis", and an unnamed bone gives "bone_" plus its index.
    /// </summary>
    private static string BoneName(Bone[]? bones, int index)
    {
        if (bones is null || index < 0 || index >= bones.Length) return "chassis";
        string? name = bones[index]?.Name;
        return !string.IsNullOrWhiteSpace(name) ? name : "bone_" + index;
    }

    /// <summary>
    /// Builds a table of nine placements indexed by label. Entries for the unpainted label, for
    /// labels out of range or with non-finite numbers are ignored, a later entry for a label
    /// replaces an earlier one, and an entry switched off clears it. Throws when no label ends up
    /// with a placement.
    /// </summary>
    private static LiveryPlacement[] ResolveViews(LiveryPlan plan)
    {
        var supplied = new LiveryPlacement[9];
        foreach (LiveryPlacement p in plan.Views)
            if (p.View is >= 0 and <= 8 && p.View != Views &&
                float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.S) && float.IsFinite(p.Cx) && float.IsFinite(p.Cy))
                supplied[p.View] = p.On ? p : null;

        // The bonnet and the boot take the top's placement until they are given their own.
        if (supplied[(int)LiveryView.Hood] is null) supplied[(int)LiveryView.Hood] = supplied[(int)LiveryView.Top];
        if (supplied[(int)LiveryView.Trunk] is null) supplied[(int)LiveryView.Trunk] = supplied[(int)LiveryView.Top];

        bool any = false;
        for (int i = 0; i < supplied.Length; i++) if (i != Views && supplied[i] is not null) any = true;
        if (!any) throw new InvalidOperationException("فعّل جهة وحدة على الأقل.");
        return supplied;
    }

    /// <summary>
    /// Rewrites every geometry that uses a chosen shader, and returns how many were rewritten and
    /// how many vertices were added.
    /// </summary>
    private static (int Rebuilt, int Added) Apply(Analysis analysis, HashSet<string> chosen, LiveryPlan plan, LiveryPlacement[] views, string sign, byte[]? manual)
    {
        var shaders = new HashSet<ShaderFX>(ReferenceEqualityComparer.Instance);
        foreach (Material material in analysis.Materials)
            if (chosen.Contains(material.Signature))
                foreach (ShaderFX shader in material.Shaders) shaders.Add(shader);
        foreach (ShaderFX shader in shaders) LiveryShader.Prepare(shader, sign);

        // A chart drawn by hand is decoded once and used for the display parts; one that does
        // not match this car's parts is refused, since its sides would land on the wrong
        // triangles.
        byte[][]? imported = DecodeManual(manual);
        int rebuilt = 0, added = 0;
        bool usedImported = false;

        // Slots are charted per (main, band) group, so each detail level is laid out on its own.
        // Each group's depth maps are built from all its geometries, chosen or not, so any part
        // can hide another.
        foreach (IGrouping<(bool, int), Slot> group in analysis.Slots.GroupBy(s => (s.Main, s.Band)))
        {
            var all = group.Select(s => (Slot: s, Geom: Read(s))).Where(r => r.Geom != null).ToList();
            var targets = all.Where(r => r.Slot.Geometry.Shader is not null && shaders.Contains(r.Slot.Geometry.Shader!)).ToList();
            if (targets.Count == 0) continue;

            LiveryChartPart[] charts;
            // The hand-drawn chart applies only to the main drawable's display band. Its parts are
            // indexed over all readable geometries of that band, so a target's place in all picks
            // its chart.
            if (group.Key.Item1 && group.Key.Item2 == analysis.DisplayBand && imported is not null)
            {
                if (!ManualFits(all!, imported)) throw new InvalidOperationException("التخطيط اليدوي ما طابق المجسم.");
                usedImported = true;
                charts = new LiveryChartPart[targets.Count];
                for (int i = 0; i < targets.Count; i++)
                {
                    int at = -1;
                    for (int t = 0; t < all.Count; t++)
                        if (ReferenceEquals(all[t].Slot, targets[i].Slot)) { at = t; break; }
                    if (at < 0) throw new InvalidOperationException("التخطيط اليدوي ما طابق المجسم.");
                    charts[i] = ManualChart(targets[i].Geom!, imported[at]);
                }
            }
            else
            {
                DepthMap[] maps = DepthMap.Build([.. all.Select(r => r.Geom!)]);
                charts = Chart([.. targets.Select(r => r.Geom!)], maps, plan.Overrides);
            }

            for (int i = 0; i < targets.Count; i++)
            {
                added += Write(targets[i].Slot, targets[i].Geom!, charts[i], views);
                rebuilt++;
            }
        }

        // A hand-drawn chart that reached no group, for example when no chosen shader is on the
        // display band, is refused rather than ignored.
        if (imported is not null && !usedImported)
            throw new InvalidOperationException("التخطيط اليدوي ما طابق المجسم.");

        return (rebuilt, added);
    }

    #endregion

    #region Manual charts

    /// <summary>
    /// Format: a little-endian 32-bit part count from 1 to 4096, then per part a 32-bit length and
    /// that many bytes. Any size that does not fit gives null, the same as no chart. Example: count
    /// 2, then length 3 with 3 bytes, then length 1 with 1 byte, gives parts of 3 and 1 bytes.
    /// </summary>
    private static byte[][]? DecodeManual(byte[]? data)
    {
        if (data is null || data.Length < 4) return null;
        int parts = BinaryPrimitives.ReadInt32LittleEndian(data);
        if (parts <= 0 || parts > 4096) return null;

        var result = new byte[parts][];
        int at = 4;
        for (int i = 0; i < parts; i++)
        {
            if (at + 4 > data.Length) return null;
            int length = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
            at += 4;
            if (length < 0 || at + length > data.Length) return null;
            result[i] = data.AsSpan(at, length).ToArray();
            at += length;
        }
        return result;
    }

    /// <summary>
    /// A chart only goes with the car it was made for, so every part has to have the number
    /// of triangles it was written with.
    /// </summary>
    private static bool ManualFits(List<(Slot Slot, GeomData Geom)> all, byte[][] manual)
    {
        // The part count must match all the readable geometries of the group, and each part must
        // hold one byte per triangle.
        if (manual.Length != all.Count) return false;
        for (int i = 0; i < all.Count; i++)
            if (manual[i].Length != all[i].Geom.Indices.Length / 3) return false;
        return true;
    }

    /// <summary>
    /// Builds a part's chart from the sides the editor gave each triangle, each triangle
    /// projected straight onto its side.  A triangle with no usable side keeps the car's
    /// own paint.
    /// </summary>
    private static LiveryChartPart ManualChart(GeomData geom, byte[] views)
    {
        // A triangle with no byte, or whose byte names no sheet, goes unpainted and keeps zero
        // coordinates.
        int count = geom.Indices.Length / 3;
        var labels = new byte[count];
        var coords = new float[count * 6];
        for (int t = 0; t < count; t++)
        {
            byte v = t < views.Length ? views[t] : (byte)Views;
            if (!OnSheetView(v)) v = Views;
            labels[t] = v;
            if (v == Views) continue;
            for (int i = 0; i < 3; i++)
            {
                var p = geom.Positions[geom.Indices[t * 3 + i]];
                (float u, float w) = Project((LiveryView)v, p.X, p.Y, p.Z);
                coords[t * 6 + i * 2] = u;
                coords[t * 6 + i * 2 + 1] = w;
            }
        }
        return new LiveryChartPart(labels, coords);
    }

    /// <summary>
    /// The same test as OnSheet: labels 0-4 and 6-8.
    /// </summary>
    private static bool OnSheetView(byte view) => view != Views && view <= 8;

    /// <summary>
    /// Rebuilds one geometry's vertex and index buffers so every vertex carries the second
    /// coordinate of the sheet it is drawn on. A vertex used by triangles with different sheets or
    /// coordinates is copied, the copy is appended after the existing vertices, and the triangle's
    /// index points at it. Returns the number of copies.
    /// </summary>
    private static int Write(Slot slot, GeomData geom, LiveryChartPart chart, LiveryPlacement[] views)
    {
        int vertexCount = geom.Positions.Length;
        var setCoord = new (byte Sheet, float U, float V)?[vertexCount];
        var split = new Dictionary<(int Point, byte Sheet, float U, float V), int>();
        var vertices = new List<int>(vertexCount);
        var vertexSheet = new List<(byte Sheet, float U, float V)>(vertexCount);
        // vertexSheet starts every vertex as unpainted at (0, 0), so vertices that no triangle
        // uses still get Reserved.
        for (int i = 0; i < vertexCount; i++) { vertices.Add(i); vertexSheet.Add(((byte)Views, 0, 0)); }

        int triangles = geom.Indices.Length / 3;
        var indices = new ushort[geom.Indices.Length];
        for (int t = 0; t < triangles; t++)
        {
            byte sheet = chart.Views[t];
            // A sheet with no placement, or a label out of range, is drawn unpainted.
            if (!OnSheetView(sheet) || sheet >= views.Length || views[sheet] is null) sheet = Views;

            for (int i = 0; i < 3; i++)
            {
                int point = geom.Indices[t * 3 + i];
                (byte Sheet, float U, float V) want = sheet == Views
                    ? (sheet, 0f, 0f)
                    : (sheet, chart.Coords[t * 3 * 2 + i * 2], chart.Coords[t * 3 * 2 + i * 2 + 1]);

                int handle;
                // The first triangle to use a vertex claims the original. Example: vertex 10 first
                // used on sheet 0 at (1.2, 0.3) keeps index 10; a later triangle wanting sheet 4
                // at (0.5, 0.1) gets a copy at the end, and any further triangle wanting that same
                // sheet and coordinate reuses the copy.
                if (setCoord[point] is null)
                {
                    setCoord[point] = want;
                    vertexSheet[point] = want;
                    handle = point;
                }
                else
                {
                    var had = setCoord[point];
                    if (had is { } h && h.Sheet == want.Sheet && h.U == want.U && h.V == want.V)
                    {
                        handle = point;
                    }
                    else if (!split.TryGetValue((point, want.Sheet, want.U, want.V), out handle))
                    {
                        handle = vertices.Count;
                        vertices.Add(point);
                        vertexSheet.Add(want);
                        split[(point, want.Sheet, want.U, want.V)] = handle;
                    }
                }

                // Indices are 16-bit, so a handle past 65535 stops the build with an error.
                if (handle > ushort.MaxValue)
                    throw new InvalidOperationException("جزء من السيارة صار فيه نقاط أكثر من حد اللعبة (65535). خفف الجهات أو اختر مواد أقل.");
                indices[t * 3 + i] = (ushort)handle;
            }
        }

        VertexData vd = VertexDataOf(slot.Geometry)!;
        VertexDeclaration info = vd.Info!;
        VertexDeclaration rebuilt = info;
        // The declaration is kept when it already has a second coordinate in a writable type.
        // Otherwise a new one turns that channel on and, if its type cannot hold two numbers, sets
        // it to Float2. Types packs four bits per channel, so the mask clears that channel's
        // nibble before the new type is or-ed in.
        if (!Has(info, VertexSemantics.TexCoord1) || !CanWriteUv(info.GetComponentType((int)VertexSemantics.TexCoord1)))
        {
            rebuilt = new VertexDeclaration
            {
                Flags = info.Flags | (1u << (int)VertexSemantics.TexCoord1),
                Types = info.Types,
                Unknown_6h = info.Unknown_6h
            };
            if (!CanWriteUv(rebuilt.GetComponentType((int)VertexSemantics.TexCoord1)))
                rebuilt.Types = (VertexDeclarationTypes)(((ulong)rebuilt.Types & ~(0xFUL << ((int)VertexSemantics.TexCoord1 * 4))) |
                    ((ulong)VertexComponentType.Float2 << ((int)VertexSemantics.TexCoord1 * 4)));
            rebuilt.UpdateCountAndStride();
        }

        int srcStride = vd.VertexStride;
        ushort dstStride = rebuilt.Stride;
        var bytes = new byte[vertices.Count * dstStride];
        for (int i = 0; i < vertices.Count; i++)
        {
            int src = vertices[i] * srcStride, dst = i * dstStride;
            // With the same declaration, the whole source vertex is copied. With a new one, each
            // present channel is copied to its new offset, and the added channel is written below.
            if (ReferenceEquals(rebuilt, info))
            {
                Buffer.BlockCopy(vd.VertexBytes!, src, bytes, dst, srcStride);
            }
            else
            {
                for (int c = 0; c < 16; c++)
                    if ((info.Flags & (1u << c)) != 0)
                    {
                        int size = VertexComponentTypes.GetSizeInBytes(info.GetComponentType(c));
                        Buffer.BlockCopy(vd.VertexBytes!, src + info.GetComponentOffset(c), bytes, dst + rebuilt.GetComponentOffset(c), size);
                    }
            }

            (byte sheet, float u, float v) = vertexSheet[i];
            // A vertex on a sheet other than Views that has a placement gets its coordinates
            // through that placement; every other vertex gets Reserved for both.
            float outU = Reserved, outV = Reserved;
            if (sheet != Views && sheet < views.Length && views[sheet] is { } placement)
            {
                (outU, outV) = placement.Apply(u, v);
            }
            WriteUv(bytes, dst + rebuilt.GetComponentOffset((int)VertexSemantics.TexCoord1),
                rebuilt.GetComponentType((int)VertexSemantics.TexCoord1), outU, outV);
        }

        // The vertex data, the vertex buffer and the geometry each keep their own count, stride
        // and declaration, so all of them are updated together; a separate second data block on
        // the buffer is replaced as well.
        vd.VertexBytes = bytes;
        vd.VertexCount = vertices.Count;
        vd.VertexStride = dstStride;
        vd.Info = rebuilt;
        vd.VertexType = (VertexType)(int)rebuilt.Flags;

        VertexBuffer? vb = slot.Geometry.VertexBuffer;
        if (vb is not null)
        {
            vb.VertexStride = dstStride;
            vb.Info = rebuilt;
            vb.VertexCount = (uint)vertices.Count;
            if (vb.Data2 is not null && !ReferenceEquals(vb.Data2, vb.Data1)) vb.Data2 = vd;
            vb.Data1 = vd;
        }
        slot.Geometry.VertexData = vd;
        slot.Geometry.VerticesCount = (ushort)vertices.Count;
        slot.Geometry.VertexStride = dstStride;
        slot.Geometry.IndexBuffer!.Indices = indices;
        slot.Geometry.IndexBuffer.IndicesCount = (uint)indices.Length;

        return vertices.Count - vertexCount;
    }

    /// <summary>
    /// Only 2- or 4-wide half or float channels can take two numbers.
    /// </summary>
    private static bool CanWriteUv(VertexComponentType type) =>
        type is VertexComponentType.Half2 or VertexComponentType.Half4 or VertexComponentType.Float2 or VertexComponentType.Float4;

    /// <summary>
    /// Writes u and then v at the channel offset, as halves (2 bytes each) or floats (4 bytes
    /// each); any further components are left as they were.
    /// </summary>
    private static void WriteUv(byte[] bytes, int at, VertexComponentType type, float u, float v)
    {
        if (type is VertexComponentType.Half2 or VertexComponentType.Half4)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(at), (System.Half)u);
            BitConverter.TryWriteBytes(bytes.AsSpan(at + 2), (System.Half)v);
        }
        else
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(at), u);
            BitConverter.TryWriteBytes(bytes.AsSpan(at + 4), v);
        }
    }

    #endregion

    #region Output

    /// <summary>
    /// Decodes each picture, stretches it to a square of the requested size clamped to 256..4096,
    /// and encodes it through TextureCodec in D3DFMT_DXT5 format with optional mipmaps. Each
    /// texture is named model_sign_N, counting from 1, registered with JenkIndex, and hashed in
    /// lower case.
    /// </summary>
    private static List<CodeWalker.GameFiles.Texture> BuildSigns(IReadOnlyList<byte[]> images, int size, bool mipmaps, string model)
    {
        if (images.Count == 0) throw new InvalidOperationException("ما وصلت صورة الليفري.");
        size = Math.Clamp(size, 256, 4096);

        var result = new List<CodeWalker.GameFiles.Texture>();
        for (int i = 0; i < images.Count; i++)
        {
            Image<Rgba32> bitmap;
            try { bitmap = Image.Load<Rgba32>(images[i]); }
            catch { throw new InvalidDataException($"صورة الليفري رقم {i + 1} ما انفتحت."); }

            using (bitmap)
            {
                if (bitmap.Width != size || bitmap.Height != size)
                    bitmap.Mutate(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new SixLabors.ImageSharp.Size(size, size),
                        Mode = ResizeMode.Stretch,
                        Sampler = KnownResamplers.Lanczos3,
                        Compand = true,
                        PremultiplyAlpha = true
                    }));

                CodeWalker.GameFiles.Texture texture = TextureCodec.Encode(bitmap,
                    CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT5, true, mipmaps);
                string signName = $"{model}_sign_{i + 1}";
                CodeWalker.GameFiles.JenkIndex.Ensure(signName);
                texture.Name = signName;
                texture.NameHash = CodeWalker.GameFiles.JenkHash.GenHash(signName.ToLowerInvariant());
                result.Add(texture);
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps every texture of the given dictionary except this model's earlier sign textures (names
    /// starting model_sign_, in any case), adds the new signs, and saves under the given name.
    /// Without a dictionary, a new model_livery.ytd holds only the signs.
    /// </summary>
    private static LiveryFile MergeYtd(LiveryBuildInput input, string model, List<CodeWalker.GameFiles.Texture> signs, List<string> notes)
    {
        var keep = new List<CodeWalker.GameFiles.Texture>();
        string ytdName = model + "_livery.ytd";

        if (input.Ytd is not null)
        {
            YtdFile old = YtdEngine.Open(input.Ytd, input.YtdName ?? (model + ".ytd"));
            string oldSigns = model + "_sign_";
            int replaced = 0;
            foreach (CodeWalker.GameFiles.Texture texture in old.TextureDict.Textures.data_items)
            {
                if (texture is null) continue;
                if (texture.Name is not null && texture.Name.StartsWith(oldSigns, StringComparison.OrdinalIgnoreCase))
                {
                    replaced++;
                    continue;
                }
                keep.Add(texture);
            }
            if (replaced > 0) notes.Add($"Replaced {replaced} old sign texture{(replaced > 1 ? "s" : "")} in the YTD.");
            ytdName = Path.GetFileName(input.YtdName ?? (model + ".ytd"));
        }
        else
        {
            notes.Add($"No {model}.ytd added, so the sign textures are in {ytdName}. Copy them into {model}.ytd.");
        }

        keep.AddRange(signs);

        RpfManager.IsGen9 = false;
        var ytd = new YtdFile { Name = ytdName };
        ytd.TextureDict = new CodeWalker.GameFiles.TextureDictionary();
        ytd.TextureDict.BuildFromTextureList(keep);
        return new LiveryFile(ytdName, ytd.Save());
    }

    #endregion

    #region Names

    /// <summary>
    /// Preselects a paintable material that has display triangles when its shader is one of
    /// DefaultShaders, or when any of its shaders already uses a texture whose name contains
    /// "_sign_".
    /// </summary>
    private static bool IsDefault(Material material)
    {
        if (material.Mode is null || material.Triangles == 0) return false;
        if (DefaultShaders.Contains(material.Shader)) return true;

        foreach (ShaderFX shader in material.Shaders)
        {
            ShaderParameter[]? parameters = shader.ParametersList?.Parameters;
            if (parameters is null) continue;
            foreach (ShaderParameter p in parameters)
                if (p.Data is CodeWalker.GameFiles.TextureBase texture && texture.Name is not null &&
                    texture.Name.Contains("_sign_", StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        return false;
    }

    /// <summary>
    /// Names a material for the list: "#" and its shader group index ("part" when it is not in the
    /// main group), followed by the name of a texture read from one of two parameters when one is
    /// set. Example: index 3 with texture "body" gives "#3 · body".
    /// </summary>
    internal static string Label(Material material)
    {
        ShaderFX? shader = material.Shaders.FirstOrDefault();
        string name = "";
        if (shader is not null)
        {
            name = TextureName(shader, 0x0AD3A268u);
            if (string.IsNullOrEmpty(name)) name = TextureName(shader, 0xF1FE2B71u);
        }

        string index = material.Index >= 0 ? $"#{material.Index}" : "part";
        return string.IsNullOrEmpty(name) ? index : index + " · " + name;
    }

    /// <summary>
    /// Finds the picture to start editing from: model_sign_1, model_sign_01 or model_sign, then any
    /// texture with "_sign_" in its name, then the first diffuse hint present. It returns that
    /// picture as a square PNG of the clamped size. An empty or unreadable dictionary, or no match,
    /// gives null.
    /// </summary>
    public static byte[]? ExistingSheetPng(byte[]? ytdData, string? ytdName, string model, IEnumerable<string> diffuseHints, int size)
    {
        if (ytdData is null || ytdData.Length == 0) return null;
        lock (Gate)
        {
            YtdFile ytd;
            try { ytd = YtdEngine.Open(ytdData, ytdName ?? (model + ".ytd")); }
            catch { return null; }

            CodeWalker.GameFiles.Texture[]? items = ytd.TextureDict?.Textures?.data_items;
            if (items is null || items.Length == 0) return null;

            static CodeWalker.GameFiles.Texture? Find(CodeWalker.GameFiles.Texture[] items, string name) =>
                items.FirstOrDefault(t => t?.Name is not null && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

            CodeWalker.GameFiles.Texture? texture = null;
            foreach (string name in new[] { model + "_sign_1", model + "_sign_01", model + "_sign" })
            {
                texture = Find(items, name);
                if (texture is not null) break;
            }
            // Failing the usual names, any sign texture in the YTD.
            texture ??= items.FirstOrDefault(t => t?.Name is not null && t.Name.Contains("_sign_", StringComparison.OrdinalIgnoreCase));
            // Last, the model's own diffuse textures.
            if (texture is null)
                foreach (string hint in diffuseHints)
                {
                    if (string.IsNullOrWhiteSpace(hint)) continue;
                    texture = Find(items, hint.Trim());
                    if (texture is not null) break;
                }
            if (texture is null) return null;

            using Image<Rgba32> decoded = TextureCodec.Decode(texture);
            int edge = Math.Clamp(size, 256, 4096);
            if (decoded.Width != edge || decoded.Height != edge)
                decoded.Mutate(ctx => ctx.Resize(edge, edge));

            using var stream = new MemoryStream();
            decoded.SaveAsPng(stream);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Saves work done on a livery that is already on the car.  Only the sheet the editor drew
    /// is changed: the chart, the vehicles.meta entry and every colour already pointed at the
    /// sheet all stay the way they are.
    /// </summary>
    public static LiveryBuildResult SavePaint(byte[] ytdData, string? ytdName, string model, byte[] sheetPng, int size, bool mipmaps, IEnumerable<string> diffuseHints)
    {
        // Encodes one picture and stores it under the name PickPaintName finds, or model_sign_1,
        // replacing any texture of that name. The result lists only the dictionary, with no parts
        // rebuilt, no vertices added and one sign.
        lock (Gate)
        {
            if (ytdData is null || ytdData.Length == 0) throw new InvalidOperationException("أضف ملف YTD للسيارة قبل الحفظ.");
            var notes = new List<string>();
            var signs = BuildSigns([sheetPng], size, mipmaps, model);

            string target = PickPaintName(ytdData, ytdName, model, diffuseHints) ?? (model + "_sign_1");
            CodeWalker.GameFiles.JenkIndex.Ensure(target);
            signs[0].Name = target;
            signs[0].NameHash = CodeWalker.GameFiles.JenkHash.GenHash(target.ToLowerInvariant());

            return new LiveryBuildResult([MergePaintYtd(ytdData, ytdName ?? (model + ".ytd"), model, signs[0], notes)], notes, 0, 0, 1);
        }
    }

    /// <summary>
    /// The YTD's own sheet is the one to paint over.  Failing that the model's own diffuse.
    /// Null when nothing fits or the YTD cannot be read, and then <c>model_sign_1</c> is made afresh.
    /// </summary>
    private static string? PickPaintName(byte[] ytdData, string? ytdName, string model, IEnumerable<string> diffuseHints)
    {
        // Uses the same search order as ExistingSheetPng, so the sheet that is saved is the one
        // that was loaded for editing; any failure to read the dictionary gives null.
        try
        {
            YtdFile ytd = YtdEngine.Open(ytdData, ytdName ?? (model + ".ytd"));
            CodeWalker.GameFiles.Texture[]? items = ytd.TextureDict?.Textures?.data_items;
            static bool Has(CodeWalker.GameFiles.Texture[]? items, string name) =>
                items?.Any(t => t?.Name is not null && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) == true;

            if (items is null) return null;
            foreach (string name in new[] { model + "_sign_1", model + "_sign_01", model + "_sign" })
                if (Has(items, name)) return name;

            CodeWalker.GameFiles.Texture? any = items.FirstOrDefault(t => t?.Name is not null && t.Name.Contains("_sign_", StringComparison.OrdinalIgnoreCase));
            if (any?.Name is not null) return any.Name;

            foreach (string hint in diffuseHints)
                if (!string.IsNullOrWhiteSpace(hint) && Has(items, hint.Trim())) return hint.Trim();
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Replaces the texture whose name matches the new one (in any case) or adds it, keeps every
    /// other texture, and notes which of the two happened.
    /// </summary>
    private static LiveryFile MergePaintYtd(byte[] ytdData, string ytdName, string model, CodeWalker.GameFiles.Texture sign, List<string> notes)
    {
        var keep = new List<CodeWalker.GameFiles.Texture>();
        string outName = System.IO.Path.GetFileName(ytdName);
        YtdFile old = YtdEngine.Open(ytdData, ytdName);
        bool replaced = false;
        foreach (CodeWalker.GameFiles.Texture texture in old.TextureDict.Textures.data_items)
        {
            if (texture is null) continue;
            if (texture.Name is not null && string.Equals(texture.Name, sign.Name, StringComparison.OrdinalIgnoreCase)) { replaced = true; continue; }
            keep.Add(texture);
        }
        keep.Add(sign);
        notes.Add(replaced ? $"Updated {sign.Name} in the YTD." : $"Added {sign.Name} to the YTD.");

        RpfManager.IsGen9 = false;
        var ytd = new YtdFile { Name = outName };
        ytd.TextureDict = new CodeWalker.GameFiles.TextureDictionary();
        ytd.TextureDict.BuildFromTextureList(keep);
        return new LiveryFile(outName, ytd.Save());
    }

    /// <summary>
    /// Returns the name of the texture bound to the parameter whose hash matches, or "" when there
    /// is no such parameter or its data is not a texture.
    /// </summary>
    internal static string TextureName(ShaderFX shader, uint param)
    {
        ShaderParametersBlock? block = shader.ParametersList;
        if (block?.Parameters is null || block.Hashes is null) return "";
        for (int i = 0; i < Math.Min(block.Parameters.Length, block.Hashes.Length); i++)
        {
            if ((uint)block.Hashes[i] != param) continue;
            if (block.Parameters[i].Data is CodeWalker.GameFiles.TextureBase texture) return texture.Name ?? "";
        }
        return "";
    }

    /// <summary>
    /// Builds a text key from the shader's name hash, file hash and render bucket, then each
    /// parameter as hash=value, with texture names in lower case and vectors to four decimals;
    /// other data counts as empty. Shaders with equal keys share one Material, and the key is how
    /// Build matches materials between the main and detailed models.
    /// </summary>
    private static string Signature(ShaderFX shader)
    {
        var parts = new List<string> { shader.Name.ToString(), shader.FileName.ToString(), shader.RenderBucket.ToString() };
        ShaderParametersBlock? block = shader.ParametersList;
        if (block?.Parameters is not null && block.Hashes is not null)
        {
            for (int i = 0; i < Math.Min(block.Parameters.Length, block.Hashes.Length); i++)
            {
                string value = block.Parameters[i].Data switch
                {
                    CodeWalker.GameFiles.TextureBase texture => (texture.Name ?? texture.NameHash.ToString()).ToLowerInvariant(),
                    SharpDX.Vector4 v => $"{v.X:0.####},{v.Y:0.####},{v.Z:0.####},{v.W:0.####}",
                    SharpDX.Vector4[] vs => string.Join(";", vs.Select(v => $"{v.X:0.####},{v.Y:0.####},{v.Z:0.####},{v.W:0.####}")),
                    _ => ""
                };
                parts.Add($"{(uint)block.Hashes[i]}={value}");
            }
        }
        return string.Join("|", parts);
    }

    /// <summary>
    /// Looks the shader's name hash and then its file hash up in Names, then the name hash in
    /// JenkIndex, and falls back to "shader_" plus the hash.
    /// </summary>
    internal static string ShaderName(ShaderFX shader)
    {
        if (Names.TryGetValue((uint)shader.Name, out string? name)) return name;
        if (Names.TryGetValue((uint)shader.FileName, out name)) return name;
        string known = CodeWalker.GameFiles.JenkIndex.TryGetString((uint)shader.Name);
        return !string.IsNullOrEmpty(known) ? known : "shader_" + shader.Name;
    }

    private static Dictionary<uint, string> BuildNames()
    {
        var dictionary = new Dictionary<uint, string>();
        foreach (string name in BindShaders.Concat(ConvertShaders).Concat(OtherShaders))
        {
            dictionary[Hash(name)] = name;
            dictionary[Hash(name + ".sps")] = name;
        }
        return dictionary;
    }

    /// <summary>
    /// Registers the name with JenkIndex before hashing, so the hash can later be turned back into
    /// the name.
    /// </summary>
    internal static uint Hash(string name)
    {
        CodeWalker.GameFiles.JenkIndex.Ensure(name);
        return CodeWalker.GameFiles.JenkHash.GenHash(name);
    }

    #endregion

    #region Vertices

    /// <summary>
    /// True when the declaration's flag bit for that channel is set.
    /// </summary>
    internal static bool Has(VertexDeclaration info, VertexSemantics semantic) => ((info.Flags >> (int)semantic) & 1) == 1;

    internal static Vector3 ReadVec3(VertexData vd, int vertex, VertexSemantics semantic)
    {
        int channel = (int)semantic;
        if (!Has(vd.Info!, semantic)) return default;

        switch (vd.Info!.GetComponentType(channel))
        {
            case VertexComponentType.Float3:
                return vd.GetVector3(vertex, channel);
            case VertexComponentType.Float4:
            {
                var v = vd.GetVector4(vertex, channel);
                return new Vector3(v.X, v.Y, v.Z);
            }
            case VertexComponentType.Half4:
            {
                var h = vd.GetHalf4(vertex, channel);
                return new Vector3((float)h.X, (float)h.Y, (float)h.Z);
            }
            case VertexComponentType.RGBA8SNorm:
            {
                var v = vd.GetRGBA8SNorm(vertex, channel);
                return new Vector3(v.X, v.Y, v.Z);
            }
            case VertexComponentType.UByte4 or VertexComponentType.Colour:
            {
                var c = vd.GetColour(vertex, channel);
                // Byte channels map 0..255 to -1..1: 255 gives 1, 0 gives -1, and 128 gives about
                // 0.004.
                return new Vector3(c.R / 127.5f - 1f, c.G / 127.5f - 1f, c.B / 127.5f - 1f);
            }
            default:
                return vd.GetVector3(vertex, channel);
        }
    }

    /// <summary>
    /// Writes zero bytes until the count is a multiple of four: 3 triangles write 6 bytes of panel
    /// ids, so 2 more bytes follow.
    /// </summary>
    private static void Pad(BinaryWriter writer, int written)
    {
        while (written % 4 != 0) { writer.Write((byte)0); written++; }
    }

    #endregion
}
