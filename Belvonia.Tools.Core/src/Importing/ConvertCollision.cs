/*
 * Builds the vehicle's physics XML section from a converted draft. Body meshes, minus those on
 * trusted wheel dummies, are gathered into a Soup and welded on a grid until small enough, then
 * written as one geometry child. If no triangle survives, a box from the draft's bounds stands in.
 * Each trusted wheel with a plausible radius adds a disc child and widens the shared composite
 * box. Masses are summed into one chassis archetype, written twice with the same bounds, and every
 * number passes through F so the text does not depend on culture.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using Belvonia.Tools.Core.Parts;
using SharpDX;

namespace Belvonia.Tools.Core.Importing;

/// <summary>
/// Builds the fragment physics XML for a converted model: one welded collision geometry for the
/// body, or a box when there is none, plus a disc for every wheel whose pose can be trusted.
/// </summary>
internal static class ConvertCollision
{
    /// <summary>
    /// Material type bytes for the geometry's two material entries: polygon material 0 picks the
    /// first entry (Metal) and 1 the second (Glass). Box children also write Metal as their
    /// material index.
    /// </summary>
    private const byte Metal = 0x74;
    private const byte Glass = 0x78;
    /// <summary>
    /// Upper bound on body triangles that Soup.Simplify reaches, by coarser welding first and by
    /// striding last.
    /// </summary>
    private const int MaxTriangles = 4_500;

    /// <summary>
    /// The physics section: a 1200 kg chassis child and a 40 kg disc child per trusted wheel.
    /// </summary>
    public static string Xml(ConvertDraft draft, ConvertDummy[] dummies, string[] finishes, float scale)
    {
        // tyre marks dummies whose name starts with wheel_, matched case-sensitively. draft.Bone
        // values index this same array, so a mesh's bone tells whether the mesh belongs to a
        // wheel.
        bool[] tyre = new bool[dummies.Length];
        for (int i = 0; i < dummies.Length; i++)
        {
            tyre[i] = dummies[i].Name.StartsWith("wheel_", StringComparison.Ordinal);
        }

        Soup soup = new();
        for (int i = 0; i < draft.Scene.Meshes.Count; i++)
        {
            int bone = draft.Bone[i];
            // Meshes on a wheel with a trusted pose are left out of the body, because that wheel
            // gets its own disc below. Meshes on an untrusted wheel, or with a bone outside the
            // dummy range, stay in the body collision.
            bool taken = bone >= 0 && bone < tyre.Length && tyre[bone] && dummies[bone].Sure;
            if (taken)
            {
                continue;
            }

            // Material 1 selects the second entry Geometry writes, the glass one. A mesh with no
            // finish entry defaults to metal (0).
            bool glass = i < finishes.Length && finishes[i] == "glass";
            soup.Add(draft.Scene.Meshes[i], glass ? 1 : 0, scale);
        }

        // Triangles stays empty until Simplify runs, so this call must come before the count check
        // below.
        soup.Simplify();

        List<string> items = [];
        List<int> bones = [];
        List<float> masses = [];

        float bx, by, bz, tx, ty, tz;
        // The chassis child is always items[0] on bone 0 with 1200 kg, which lets the children
        // loop pick its inertia by index 0. The box fallback reads draft.Bounds as min x, y, z,
        // then max x, y, z, scaled like the meshes.
        if (soup.Triangles.Count >= 1)
        {
            soup.Measure(out bx, out by, out bz, out tx, out ty, out tz);
            items.Add(Geometry(soup, bx, by, bz, tx, ty, tz));
            bones.Add(0);
            masses.Add(1200f);
        }
        else
        {
            bx = draft.Bounds[0] * scale; by = draft.Bounds[1] * scale; bz = draft.Bounds[2] * scale;
            tx = draft.Bounds[3] * scale; ty = draft.Bounds[4] * scale; tz = draft.Bounds[5] * scale;
            items.Add(Box(bx, by, bz, tx, ty, tz));
            bones.Add(0);
            masses.Add(1200f);
        }

        // Only wheels with a trusted pose and a plausible size get a disc.
        for (int d = 0; d < dummies.Length; d++)
        {
            // WheelOf runs only for trusted wheel dummies. A wheel with no meshes, or with a
            // radius outside 0.18 to 0.75, gets no disc, and its meshes were already left out of
            // the body above.
            if (!tyre[d] || !dummies[d].Sure || !WheelOf(draft, d, scale, out float radius, out float halfWidth))
            {
                continue;
            }

            // Dummy positions are scaled like the mesh vertices, so the discs and the body share
            // one space.
            float x = dummies[d].X * scale, y = dummies[d].Y * scale, z = dummies[d].Z * scale;
            items.Add(Disc(x, y, z, radius, halfWidth));
            bones.Add(d);
            masses.Add(40f);

            // Grows the composite box to enclose each disc, which spans the half width along X and
            // the radius along Y and Z. For a wheel at x = 0.8 with half width 0.12, tx becomes at
            // least 0.92.
            bx = MathF.Min(bx, x - halfWidth);
            by = MathF.Min(by, y - radius);
            bz = MathF.Min(bz, z - radius);
            tx = MathF.Max(tx, x + halfWidth);
            ty = MathF.Max(ty, y + radius);
            tz = MathF.Max(tz, z + radius);
        }

        // Total mass, for example 1200 + 4 × 40 = 1360 for a body with four discs. It feeds the
        // archetype, the group and the whole-body inertia.
        float mass = masses.Sum();
        string bounds = Composite(items, bx, by, bz, tx, ty, tz);

        StringBuilder children = new();
        for (int i = 0; i < items.Count; i++)
        {
            // The chassis child's inertia comes from the draft's box, not the welded soup, and
            // every disc child uses the fixed tensor 0.4 0.4 0.2. Splitting the string on spaces
            // into three attributes relies on F never emitting spaces.
            string inertia = i == 0 ? BoxInertia(masses[i], draft, scale) : "0.4 0.4 0.2";
            children.Append("   <Item>\r\n")
                .Append("    <GroupIndex value=\"0\" />\r\n")
                .Append($"    <BoneTag value=\"{bones[i]}\" />\r\n")
                .Append($"    <PristineMass value=\"{F(masses[i])}\" />\r\n")
                .Append($"    <DamagedMass value=\"{F(masses[i])}\" />\r\n")
                .Append("    <UnkFloat value=\"0\" />\r\n")
                .Append("    <UnkVec x=\"0\" y=\"0\" z=\"0\" w=\"0\" />\r\n")
                .Append($"    <InertiaTensor x=\"{inertia.Split(' ')[0]}\" y=\"{inertia.Split(' ')[1]}\" z=\"{inertia.Split(' ')[2]}\" w=\"0\" />\r\n")
                .Append("   </Item>");
        }

        StringBuilder transforms = new();
        for (int i = 0; i < items.Count; i++)
        {
            // One identity transform per child, in the same count and order as the children; disc
            // positions are carried by their own composite transforms instead.
            transforms.Append("   <Item>\r\n    1 0 0 0\r\n    0 1 0 0\r\n    0 0 1 0\r\n    0 0 0 1\r\n   </Item>");
        }

        // Whole-body inertia uses the draft's scaled extents, each floored at 0.2 so that a flat
        // or empty model still gets a positive tensor, together with the summed mass.
        float halfX = MathF.Max((draft.Bounds[3] - draft.Bounds[0]) * scale, 0.2f);
        float halfY = MathF.Max((draft.Bounds[4] - draft.Bounds[1]) * scale, 0.2f);
        float halfZ = MathF.Max((draft.Bounds[5] - draft.Bounds[2]) * scale, 0.2f);
        (float ix, float iy, float iz) = BoxInertia(mass, halfX, halfY, halfZ);
        // Each inverse divides by at least 0.01, which caps it at 100 even for a near-zero inertia
        // component.
        string inv = $"{F(1f / Math.Max(ix, 0.01f))} {F(1f / Math.Max(iy, 0.01f))} {F(1f / Math.Max(iz, 0.01f))}";
        string tensorText = $"{F(ix)} {F(iy)} {F(iz)}";

        // Writes the chassis archetype, emitted under both tags with identical mass, inertia and
        // bounds text. MassInv never divides by zero, because mass always includes the 1200 kg
        // chassis.
        string Archetype(string tag, string boundsXml) =>
            $"  <{tag}>\r\n"
            + "   <Name>chassis</Name>\r\n"
            + $"   <Mass value=\"{F(mass)}\" />\r\n"
            + $"   <MassInv value=\"{F(1f / mass)}\" />\r\n"
            + "   <Unknown48 value=\"1\" />\r\n"
            + "   <Unknown4C value=\"150\" />\r\n"
            + "   <Unknown50 value=\"6.2831855\" />\r\n"
            + "   <Unknown54 value=\"1\" />\r\n"
            + $"   <InertiaTensor x=\"{tensorText.Split(' ')[0]}\" y=\"{tensorText.Split(' ')[1]}\" z=\"{tensorText.Split(' ')[2]}\" />\r\n"
            + $"   <InertiaTensorInv x=\"{inv.Split(' ')[0]}\" y=\"{inv.Split(' ')[1]}\" z=\"{inv.Split(' ')[2]}\" />\r\n"
            + $"{boundsXml}"
            + $"  </{tag}>";

        // The damping, group strength and damage values are the same constants for every model;
        // only masses, inertia, bounds and children vary.
        return " <Physics>\r\n"
            + "  <LOD1>\r\n"
            + "   <Unknown14 value=\"0\" />\r\n"
            + "   <Unknown18 value=\"0\" />\r\n"
            + "   <Unknown1C value=\"0\" />\r\n"
            + "   <PositionOffset x=\"0\" y=\"0\" z=\"0\" />\r\n"
            + "   <Unknown40 x=\"0\" y=\"0\" z=\"0\" />\r\n"
            + "   <Unknown50 x=\"0\" y=\"0\" z=\"0\" />\r\n"
            + "   <DampingLinearC x=\"0.02\" y=\"0.02\" z=\"0.02\" />\r\n"
            + "   <DampingLinearV x=\"0.02\" y=\"0.02\" z=\"0.02\" />\r\n"
            + "   <DampingLinearV2 x=\"0.01\" y=\"0.01\" z=\"0.01\" />\r\n"
            + "   <DampingAngularC x=\"0.02\" y=\"0.02\" z=\"0.02\" />\r\n"
            + "   <DampingAngularV x=\"0.02\" y=\"0.02\" z=\"0.02\" />\r\n"
            + "   <DampingAngularV2 x=\"0.01\" y=\"0.01\" z=\"0.01\" />\r\n"
            + Archetype("Archetype", bounds) + Archetype("Archetype2", bounds)
            + "   <Transforms>\r\n" + transforms + "   </Transforms>\r\n"
            + "   <Groups>\r\n"
            + "    <Item>\r\n"
            + "     <Name>chassis</Name>\r\n"
            + "     <ParentIndex value=\"255\" />\r\n"
            + "     <GlassWindowIndex value=\"255\" />\r\n"
            + "     <GlassFlags value=\"0\" />\r\n"
            + "     <Strength value=\"100\" />\r\n"
            + "     <ForceTransmissionScaleUp value=\"0.5\" />\r\n"
            + "     <ForceTransmissionScaleDown value=\"0.5\" />\r\n"
            + "     <JointStiffness value=\"0\" />\r\n"
            + "     <MinSoftAngle1 value=\"0\" />\r\n"
            + "     <MaxSoftAngle1 value=\"0\" />\r\n"
            + "     <MaxSoftAngle2 value=\"0\" />\r\n"
            + "     <MaxSoftAngle3 value=\"0\" />\r\n"
            + "     <RotationSpeed value=\"0\" />\r\n"
            + "     <RotationStrength value=\"0\" />\r\n"
            + "     <RestoringStrength value=\"0\" />\r\n"
            + "     <RestoringMaxTorque value=\"0\" />\r\n"
            + "     <LatchStrength value=\"0\" />\r\n"
            + $"     <Mass value=\"{F(mass)}\" />\r\n"
            + "     <MinDamageForce value=\"100\" />\r\n"
            + "     <DamageHealth value=\"1000\" />\r\n"
            + "     <UnkFloat5C value=\"0\" />\r\n"
            + "     <UnkFloat60 value=\"0\" />\r\n"
            + "     <UnkFloat64 value=\"0\" />\r\n"
            + "     <UnkFloat68 value=\"0\" />\r\n"
            + "     <UnkFloat6C value=\"0\" />\r\n"
            + "     <UnkFloat70 value=\"0\" />\r\n"
            + "     <UnkFloat74 value=\"0\" />\r\n"
            + "     <UnkFloat78 value=\"1\" />\r\n"
            + "     <UnkFloatA8 value=\"1\" />\r\n"
            + "    </Item>\r\n"
            + "   </Groups>\r\n"
            + "   <Children>\r\n" + children
            + "   </Children>\r\n"
            + "  </LOD1>\r\n"
            + " </Physics>";
    }

    /// <summary>
    /// Chassis-child tensor as text, from the draft's scaled extents with each side floored at 0.2.
    /// </summary>
    private static string BoxInertia(float mass, ConvertDraft draft, float scale)
    {
        float w = MathF.Max((draft.Bounds[3] - draft.Bounds[0]) * scale, 0.2f);
        float l = MathF.Max((draft.Bounds[4] - draft.Bounds[1]) * scale, 0.2f);
        float h = MathF.Max((draft.Bounds[5] - draft.Bounds[2]) * scale, 0.2f);
        (float ix, float iy, float iz) = BoxInertia(mass, w, l, h);
        return $"{F(ix)} {F(iy)} {F(iz)}";
    }

    /// <summary>
    /// Solid cuboid inertia about its centre: mass / 12 times the sum of the squares of the other
    /// two sides. For mass 1200 with w = 2, l = 4.5 and h = 1.5, k is 100, giving 2250, 625 and
    /// 2425.
    /// </summary>
    private static (float, float, float) BoxInertia(float mass, float w, float l, float h)
    {
        float k = mass / 12f;
        return (k * (l * l + h * h), k * (w * w + h * h), k * (w * w + l * l));
    }

    /// <summary>
    /// Measures a wheel's radius and half width from the meshes on its bone; false when it has
    /// none or the radius is implausible.
    /// </summary>
    private static bool WheelOf(ConvertDraft draft, int bone, float scale, out float radius, out float halfWidth)
    {
        // Bounds of every vertex on the meshes bound to this bone, in unscaled mesh units; scale
        // is applied only to the final sizes.
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        bool any = false;
        for (int i = 0; i < draft.Scene.Meshes.Count; i++)
        {
            if (draft.Bone[i] != bone)
            {
                continue;
            }

            float[] p = draft.Scene.Meshes[i].Positions;
            any = true;
            for (int v = 0; v < p.Length; v += 3)
            {
                minX = MathF.Min(minX, p[v]);
                minY = MathF.Min(minY, p[v + 1]);
                minZ = MathF.Min(minZ, p[v + 2]);
                maxX = MathF.Max(maxX, p[v]);
                maxY = MathF.Max(maxY, p[v + 1]);
                maxZ = MathF.Max(maxZ, p[v + 2]);
            }
        }

        radius = 0f;
        halfWidth = 0f;
        if (!any)
        {
            return false;
        }

        // The wheel is taken to roll about X, so its radius is half the larger of the Y and Z
        // extents and its width comes from X. With scale 1 and extents X 0.5, Y 0.66 and Z 0.64,
        // the radius is 0.33 and the half width 0.25 is clamped to 0.22.
        radius = MathF.Max(maxY - minY, maxZ - minZ) * scale * 0.5f;
        halfWidth = Math.Clamp((maxX - minX) * scale * 0.5f, 0.06f, 0.22f);

        // The width is always clamped into range, so only the radius decides whether the wheel
        // gets a disc at all.
        return radius is >= 0.18f and <= 0.75f;
    }

    /// <summary>
    /// Wraps all children in one composite bound whose box is the given extents. The sphere is
    /// centred on the box, with half the box diagonal as its radius, floored at 0.05.
    /// </summary>
    private static string Composite(List<string> parts, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        StringBuilder children = new();
        foreach (string part in parts)
        {
            children.Append(part);
        }

        float cx = (minX + maxX) / 2f, cy = (minY + maxY) / 2f, cz = (minZ + maxZ) / 2f;
        float radius = MathF.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)
                                  + (maxZ - minZ) * (maxZ - minZ)) / 2f;

        return $"   <Bounds type=\"Composite\">\r\n"
            + $"    <BoxMin x=\"{F(minX)}\" y=\"{F(minY)}\" z=\"{F(minZ)}\" />\r\n"
            + $"    <BoxMax x=\"{F(maxX)}\" y=\"{F(maxY)}\" z=\"{F(maxZ)}\" />\r\n"
            + $"    <BoxCenter x=\"{F(cx)}\" y=\"{F(cy)}\" z=\"{F(cz)}\" />\r\n"
            + $"    <SphereCenter x=\"{F(cx)}\" y=\"{F(cy)}\" z=\"{F(cz)}\" />\r\n"
            + $"    <SphereRadius value=\"{F(Math.Max(radius, 0.05f))}\" />\r\n"
            + $"    <Margin value=\"0.04\" />\r\n"
            + $"    <Volume value=\"1\" />\r\n"
            + $"    <Inertia x=\"1\" y=\"1\" z=\"1\" />\r\n"
            + $"    <MaterialIndex value=\"0\" />\r\n"
            + $"    <MaterialColourIndex value=\"0\" />\r\n"
            + $"    <ProceduralID value=\"0\" />\r\n"
            + $"    <RoomID value=\"0\" />\r\n"
            + $"    <PedDensity value=\"0\" />\r\n"
            + $"    <UnkFlags value=\"0\" />\r\n"
            + $"    <PolyFlags value=\"0\" />\r\n"
            + $"    <UnkType value=\"0\" />\r\n"
            + $"    <Children>\r\n{children}    </Children>\r\n"
            + $"   </Bounds>";
    }

    /// <summary>
    /// One geometry bound from the welded soup, with a metal and a glass material.
    /// </summary>
    private static string Geometry(Soup soup, float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
    {
        // Vertex lines are numbered only by their order, and the triangles' v1, v2 and v3 refer to
        // that order.
        StringBuilder vertices = new();
        for (int v = 0; v < soup.Vertices.Count; v += 3)
        {
            float x = soup.Vertices[v], y = soup.Vertices[v + 1], z = soup.Vertices[v + 2];
            vertices.Append("      ").Append(F(x)).Append(", ").Append(F(y)).Append(", ").Append(F(z)).Append('\n');
        }

        StringBuilder polygons = new();
        for (int t = 0; t < soup.Triangles.Count; t++)
        {
            (int a, int b, int c) = soup.Triangles[t];
            // m is the soup's material, 0 or 1, an index into the two-entry Materials list written
            // below.
            polygons.Append($"      <Triangle m=\"{soup.Materials[t]}\" v1=\"{a}\" v2=\"{b}\" v3=\"{c}\" f1=\"0\" f2=\"0\" f3=\"0\" />\n");
        }

        float cx = (minX + maxX) / 2f, cy = (minY + maxY) / 2f, cz = (minZ + maxZ) / 2f;
        float radius = MathF.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY)
                                  + (maxZ - minZ) * (maxZ - minZ)) / 2f;
        // Volume and inertia are for a unit-mass box of the soup's extents, with each side floored
        // at 0.05.
        float w = Math.Max(maxX - minX, 0.05f), l = Math.Max(maxY - minY, 0.05f), h = Math.Max(maxZ - minZ, 0.05f);
        float volume = w * l * h;
        (float ix, float iy, float iz) = BoxInertia(1f, w, l, h);

        return $"     <Item type=\"Geometry\">\r\n"
            + $"      <BoxMin x=\"{F(minX)}\" y=\"{F(minY)}\" z=\"{F(minZ)}\" />\r\n"
            + $"      <BoxMax x=\"{F(maxX)}\" y=\"{F(maxY)}\" z=\"{F(maxZ)}\" />\r\n"
            + $"      <BoxCenter x=\"{F(cx)}\" y=\"{F(cy)}\" z=\"{F(cz)}\" />\r\n"
            + $"      <SphereCenter x=\"{F(cx)}\" y=\"{F(cy)}\" z=\"{F(cz)}\" />\r\n"
            + $"      <SphereRadius value=\"{F(Math.Max(radius, 0.05f))}\" />\r\n"
            + $"      <Margin value=\"0.025\" />\r\n"
            + $"      <Volume value=\"{F(volume)}\" />\r\n"
            + $"      <Inertia x=\"{F(ix)}\" y=\"{F(iy)}\" z=\"{F(iz)}\" />\r\n"
            + $"      <MaterialIndex value=\"0\" />\r\n"
            + $"      <MaterialColourIndex value=\"0\" />\r\n"
            + $"      <ProceduralID value=\"0\" />\r\n"
            + $"      <RoomID value=\"0\" />\r\n"
            + $"      <PedDensity value=\"0\" />\r\n"
            + $"      <UnkFlags value=\"0\" />\r\n"
            + $"      <PolyFlags value=\"0\" />\r\n"
            + $"      <UnkType value=\"0\" />\r\n"
            + $"      <GeometryCenter x=\"0\" y=\"0\" z=\"0\" />\r\n"
            + $"      <UnkFloat1 value=\"0\" />\r\n"
            + $"      <UnkFloat2 value=\"0\" />\r\n"
            + $"      <Materials>\r\n"
            + $"       <Item>\r\n        <Type value=\"{Metal}\" />\r\n        <ProceduralID value=\"0\" />\r\n        <RoomID value=\"0\" />\r\n        <PedDensity value=\"0\" />\r\n        <Flags>NONE</Flags>\r\n        <MaterialColourIndex value=\"0\" />\r\n        <Unk value=\"0\" />\r\n       </Item>\r\n"
            + $"       <Item>\r\n        <Type value=\"{Glass}\" />\r\n        <ProceduralID value=\"0\" />\r\n        <RoomID value=\"0\" />\r\n        <PedDensity value=\"0\" />\r\n        <Flags>FLAG_SEE_THROUGH, FLAG_SHOOT_THROUGH_FX</Flags>\r\n        <MaterialColourIndex value=\"0\" />\r\n        <Unk value=\"0\" />\r\n       </Item>\r\n"
            + $"      </Materials>\r\n"
            + $"      <Vertices>\r\n{vertices}      </Vertices>\r\n"
            + $"      <Polygons>\r\n{polygons}      </Polygons>\r\n"
            + $"      <CompositeTransform>\r\n       1 0 0 0\r\n       0 1 0 0\r\n       0 0 1 0\r\n       0 0 0 1\r\n      </CompositeTransform>\r\n"
            + $"     </Item>";
    }

    /// <summary>
    /// Fallback for a body with no surviving triangles: an axis-aligned box of the given extents
    /// with an identity transform.
    /// </summary>
    private static string Box(float minX, float minY, float minZ, float maxX, float maxY, float maxZ) =>
        Solid("Box", minX, minY, minZ, maxX, maxY, maxZ, Metal, 0.025f,
              "      <CompositeTransform>\r\n       1 0 0 0\r\n       0 1 0 0\r\n       0 0 1 0\r\n       0 0 0 1\r\n      </CompositeTransform>");

    /// <summary>
    /// A wheel disc centred on the wheel's position, with its half width as margin.
    /// </summary>
    private static string Disc(float x, float y, float z, float radius, float halfWidth) =>
        Solid("Disc", -halfWidth, -radius, -radius, halfWidth, radius, radius, 0, halfWidth,
              $"      <CompositeTransform>\r\n       1 0 0 0\r\n       0 1 0 0\r\n       0 0 1 0\r\n       {F(x)} {F(y)} {F(z)} 1\r\n      </CompositeTransform>");

    private static string Solid(string type, float minX, float minY, float minZ, float maxX, float maxY, float maxZ,
        byte material, float margin, string transform)
    {
        // Sides are floored at 0.01 so that volume and inertia stay positive for flat shapes. A
        // disc's sphere radius is half its Y span, which equals the wheel radius, while other
        // solids use half the box diagonal. A disc is built around the origin and placed by the
        // translation row of its transform.
        float w = Math.Max(maxX - minX, 0.01f), l = Math.Max(maxY - minY, 0.01f), h = Math.Max(maxZ - minZ, 0.01f);
        float radius = MathF.Sqrt(w * w + l * l + h * h) / 2f;
        float volume = w * l * h;
        (float ix, float iy, float iz) = BoxInertia(1f, w, l, h);
        float cx = (minX + maxX) / 2f, cy = (minY + maxY) / 2f, cz = (minZ + maxZ) / 2f;

        return $"     <Item type=\"{type}\">\r\n"
            + $"      <BoxMin x=\"{F(minX)}\" y=\"{F(minY)}\" z=\"{F(minZ)}\" />\r\n"
            + $"      <BoxMax x=\"{F(maxX)}\" y=\"{F(maxY)}\" z=\"{F(maxZ)}\" />\r\n"
            + $"      <BoxCenter x=\"{F(cx)}\" y=\"{F(cy)}\" z=\"{F(cz)}\" />\r\n"
            + $"      <SphereCenter x=\"{F(cx)}\" y=\"{F(cy)}\" z=\"{F(cz)}\" />\r\n"
            + $"      <SphereRadius value=\"{F(type == "Disc" ? (maxY - minY) / 2f : radius)}\" />\r\n"
            + $"      <Margin value=\"{F(margin)}\" />\r\n"
            + $"      <Volume value=\"{F(volume)}\" />\r\n"
            + $"      <Inertia x=\"{F(ix)}\" y=\"{F(iy)}\" z=\"{F(iz)}\" />\r\n"
            + $"      <MaterialIndex value=\"{material}\" />\r\n"
            + $"      <MaterialColourIndex value=\"0\" />\r\n"
            + $"      <ProceduralID value=\"0\" />\r\n"
            + $"      <RoomID value=\"0\" />\r\n"
            + $"      <PedDensity value=\"0\" />\r\n"
            + $"      <UnkFlags value=\"0\" />\r\n"
            + $"      <PolyFlags value=\"0\" />\r\n"
            + $"      <UnkType value=\"0\" />\r\n"
            + $"{transform}     </Item>";
    }

    /// <summary>
    /// Invariant culture with up to five decimals and trailing zeros dropped: 1200 stays 1200 and
    /// 0.333333 becomes 0.33333, so the XML never gets a comma decimal separator.
    /// </summary>
    private static string F(float value) => value.ToString("0.#####", CultureInfo.InvariantCulture);

    /// <summary>The triangle soup gathered from the body meshes.</summary>
    private sealed class Soup
    {
        /// <summary>
        /// Welded output. Vertices holds flat x, y, z triples, Triangles indexes those triples, and
        /// Materials runs parallel to Triangles.
        /// </summary>
        public List<float> Vertices { get; } = [];
        public List<(int, int, int)> Triangles { get; } = [];
        public List<int> Materials { get; } = [];

        /// <summary>
        /// Unwelded input: three entries per triangle, each a scaled position plus the triangle's
        /// material, with no shared vertices. Simplify rebuilds the welded lists from it on every
        /// pass.
        /// </summary>
        private readonly List<(float, float, float, int)> _raw = [];

        public void Add(Z3dMesh mesh, int material, float scale)
        {
            int vertexCount = mesh.Positions.Length / 3;
            int[] index = mesh.Indices;
            void Push(int v)
            {
                _raw.Add(new(
                    mesh.Positions[v * 3] * scale,
                    mesh.Positions[v * 3 + 1] * scale,
                    mesh.Positions[v * 3 + 2] * scale, material));
            }

            // Reads whole index triples only, so a trailing partial triple is ignored. A triangle
            // with any index outside the vertex array is dropped whole.
            for (int t = 0; t + 2 < index.Length; t += 3)
            {
                int a = index[t], b = index[t + 1], c = index[t + 2];
                if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount)
                {
                    continue;
                }

                Push(a);
                Push(b);
                Push(c);
            }
        }

        /// <summary>
        /// Welds the soup on a grid so edges are shared, widening the cell and welding again
        /// until there are at most <see cref="MaxTriangles"/> triangles and few enough vertices.
        /// </summary>
        public void Simplify()
        {
            // The grid cell grows through 0.05, 0.08, 0.128, 0.2048, 0.32768 and 0.524288 over six
            // passes, and each pass rebuilds from _raw.
            float cell = 0.05f;
            for (int widen = 0; widen < 6; widen++)
            {
                Vertices.Clear();
                Triangles.Clear();
                Materials.Clear();
                Dictionary<(int, int, int), int> map = [];
                // Snaps a point to its nearest grid node and reuses that node's index. The written
                // vertex is the node itself, up to half a cell away from the original point on
                // each axis.
                int Weld(float x, float y, float z)
                {
                    (int, int, int) key = ((int)MathF.Round(x / cell), (int)MathF.Round(y / cell),
                        (int)MathF.Round(z / cell));
                    if (map.TryGetValue(key, out int at))
                    {
                        return at;
                    }

                    at = Vertices.Count / 3;
                    map[key] = at;
                    Vertices.Add(key.Item1 * cell);
                    Vertices.Add(key.Item2 * cell);
                    Vertices.Add(key.Item3 * cell);
                    return at;
                }

                for (int t = 0; t + 2 < _raw.Count; t += 3)
                {
                    int a = Weld(_raw[t].Item1, _raw[t].Item2, _raw[t].Item3);
                    int b = Weld(_raw[t + 1].Item1, _raw[t + 1].Item2, _raw[t + 1].Item3);
                    int c = Weld(_raw[t + 2].Item1, _raw[t + 2].Item2, _raw[t + 2].Item3);
                    // Triangles whose corners collapse onto shared nodes are dropped, so coarser
                    // cells shed small triangles.
                    if (a == b || b == c || a == c)
                    {
                        continue;
                    }

                    Triangles.Add((a, b, c));
                    Materials.Add(_raw[t].Item4);
                }

                // Stops at the first cell size that gives at most MaxTriangles triangles and at
                // most 65535 vertices.
                if (Triangles.Count <= MaxTriangles && Vertices.Count / 3 <= ushort.MaxValue)
                {
                    return;
                }

                cell *= 1.6f;
            }

            // Last resort: keep an evenly strided subset of the welded triangles.
            if (Triangles.Count <= MaxTriangles)
            {
                return;
            }

            // Ceiling division gives the stride: 10000 triangles give a stride of 3 and keep 3334.
            // Materials is strided in step, so the two lists stay parallel.
            int stride = (Triangles.Count + MaxTriangles - 1) / MaxTriangles;
            List<(int, int, int)> kept = [];
            List<int> materials = [];
            for (int t = 0; t < Triangles.Count; t += stride)
            {
                kept.Add(Triangles[t]);
                materials.Add(Materials[t]);
            }

            Triangles.Clear();
            Materials.Clear();
            Triangles.AddRange(kept);
            Materials.AddRange(materials);
        }

        /// <summary>
        /// Extents over all welded vertices. With no vertices the outputs stay at MaxValue and
        /// MinValue, and Xml calls this only when triangles exist.
        /// </summary>
        public void Measure(out float minX, out float minY, out float minZ, out float maxX, out float maxY, out float maxZ)
        {
            minX = minY = minZ = float.MaxValue;
            maxX = maxY = maxZ = float.MinValue;
            for (int v = 0; v < Vertices.Count; v += 3)
            {
                minX = MathF.Min(minX, Vertices[v]);
                minY = MathF.Min(minY, Vertices[v + 1]);
                minZ = MathF.Min(minZ, Vertices[v + 2]);
                maxX = MathF.Max(maxX, Vertices[v]);
                maxY = MathF.Max(maxY, Vertices[v + 1]);
                maxZ = MathF.Max(maxZ, Vertices[v + 2]);
            }
        }
    }
}
