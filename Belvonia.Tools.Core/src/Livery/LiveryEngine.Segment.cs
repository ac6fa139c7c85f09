/*
 * The segmentation step of the livery layout: one side label per surface triangle, and the
 * triangles drawn whole. Small loose parts are taken first and drawn whole, forced panels are set
 * aside, every other triangle is seated on the side it faces, strips are folded away and regions
 * moved where that lowers the cost, and a surface the size of a car is finally labelled by its
 * rules.
 */
using SharpDX;

namespace Belvonia.Tools.Core.Livery;

public static partial class LiveryEngine
{
    /// <summary>
    /// Labels every triangle of the surface with the side it is painted from (LiveryView values,
    /// 5 for unpainted) and marks the triangles drawn whole. A panel named in overrides is kept out
    /// of the labelling and ends on the side it is given, whatever the rules would pick.
    /// Example: { "door_l": 4 } puts every triangle of panel door_l on the top.
    /// </summary>
    private static byte[] Segment(Surface s, IReadOnlyDictionary<string, int> overrides, out bool[] whole)
    {
        int count = s.Count;
        var labels = new byte[count];
        var locked = new bool[count];
        whole = new bool[count];

        // Small loose parts first: WholeParts locks them on the side that clearly sees them, and
        // leaves any part without a clear side to the labelling below.
        WholeParts(s, labels, locked, whole);

        // forced holds the side given for each panel, or null. A forced triangle is locked so no
        // step moves it; until the end it carries its side only when that is a label the cost
        // steps know (0 to 5), and the unpainted label otherwise, since the bonnet, boot and
        // bottom have no cost.
        int?[] forced = [.. s.PanelNames.Select(name => overrides.TryGetValue(name, out int side) ? side : (int?)null)];
        for (int t = 0; t < count; t++)
        {
            if (forced[s.Panels[t]] is not int side) continue;
            locked[t] = true;
            labels[t] = side >= 0 && side < Labels ? (byte)side : (byte)Views;
        }

        SeatCuts(s, labels, locked);

        // cost[t * Labels + l] is what triangle t costs on label l, per unit of its area, so a
        // region's cost weighs against the seams along its outline. A side that looks at the
        // triangle's back (facing below BackFacing) cannot take it at all (infinite). Otherwise
        // the picture stretches as 1 / facing: facing 1 costs 0, 0.5 costs 1, and from about
        // 0.17 on the cost stays at StretchCap. A side that does not see the triangle while
        // another does adds OccludedCost. Leaving a triangle unpainted costs HiddenCost when a
        // side sees it, and only HiddenSeam when none does, where the edge it leaves is out of
        // sight. Example: a triangle facing the left at 0.8, seen only from there, costs 0.25 on
        // the left, 8 unpainted, and 6 plus its stretch on the top if it faces the top too.
        var cost = new float[count * Labels];
        for (int t = 0; t < count; t++)
        {
            Vector3 n = s.Normals[t];
            for (int i = 0; i < Views; i++)
            {
                float facing = Vector3.Dot(n, Axes[i]);
                if (facing < BackFacing)
                {
                    cost[t * Labels + i] = float.PositiveInfinity;
                    continue;
                }

                float price = facing > 0f ? MathF.Min(1f / facing - 1f, StretchCap) : StretchCap;
                if (s.Seen[t] != 0 && (s.Seen[t] & (1 << i)) == 0) price += OccludedCost;
                cost[t * Labels + i] = s.Areas[t] * price;
            }
            cost[t * Labels + Views] = s.Areas[t] * (s.Seen[t] != 0 ? HiddenCost : HiddenSeam);
        }

        // The small and thin strips the seating leaves are folded into their neighbours, and whole
        // regions then move while that lowers the cost, for at most Labels rounds.
        MergeStrips(s, cost, labels, locked);
        for (int round = 0; round < Labels && MoveRegions(s, cost, labels, locked); round++) { }

        // A car-sized surface is labelled again by position and facing, which also splits the
        // bonnet and the boot off the top; a smaller one keeps the labels from the cost.
        ManualStyle(s, labels, locked);

        for (int t = 0; t < count; t++)
            if (forced[s.Panels[t]] is int side) labels[t] = (byte)side;

        return labels;
    }
}
