using Belvonia.Tools.Core.Livery;
using SharpDX;
using Xunit;

namespace Belvonia.Tools.Tests;

// The livery jobs, and the labelling rules the layout rests on, run through LiveryEngine.Chart the
// way Layout calls it: the charted geometries and their depth maps.
public class LiveryTests
{
    // Quads of a model built in the test, each face cut into a grid of 0.2 cells and named as a panel.
    sealed class Mesh
    {
        readonly List<Vector3> points = [];
        readonly List<Vector3> normals = [];
        readonly List<ushort> indices = [];
        readonly List<string> panels = [];

        // A flat patch from corner o along a (cut in cells of 0.2 or less) and b, facing n.
        public Mesh Patch(string panel, Vector3 o, Vector3 a, Vector3 b, Vector3 n)
        {
            int na = Math.Max(1, (int)MathF.Round(a.Length() / 0.2f)), nb = Math.Max(1, (int)MathF.Round(b.Length() / 0.2f));
            int first = points.Count;
            for (int j = 0; j <= nb; j++)
                for (int i = 0; i <= na; i++)
                {
                    points.Add(o + a * (i / (float)na) + b * (j / (float)nb));
                    normals.Add(n);
                }
            for (int j = 0; j < nb; j++)
                for (int i = 0; i < na; i++)
                {
                    int p = first + j * (na + 1) + i;
                    indices.AddRange([(ushort)p, (ushort)(p + 1), (ushort)(p + na + 2), (ushort)p, (ushort)(p + na + 2), (ushort)(p + na + 1)]);
                    panels.AddRange([panel, panel]);
                }
            return this;
        }

        public LiveryEngine.GeomData Geom() => new()
        {
            Positions = [.. points], Normals = [.. normals], Uv0 = new float[points.Count * 2], Uv1 = new float[points.Count * 2],
            Indices = [.. indices], Panels = [.. panels], Bones = new int[panels.Count],
        };
    }

    // A box car 1.8 wide (X), 4 long (Y, the front at +Y) and 1.4 high, open where the glass would
    // be: the top is a bonnet, a roof and a boot with gaps between them. Beside it a small step
    // tilted mostly upward, low on the left.
    static LiveryEngine.GeomData Car()
    {
        var mesh = new Mesh()
            .Patch("left", new(-0.9f, -2, 0), new(0, 4, 0), new(0, 0, 1.4f), -Vector3.UnitX)
            .Patch("right", new(0.9f, -2, 0), new(0, 4, 0), new(0, 0, 1.4f), Vector3.UnitX)
            .Patch("front", new(-0.9f, 2, 0), new(1.8f, 0, 0), new(0, 0, 1.4f), Vector3.UnitY)
            .Patch("back", new(-0.9f, -2, 0), new(1.8f, 0, 0), new(0, 0, 1.4f), -Vector3.UnitY)
            .Patch("floor", new(-0.9f, -2, 0), new(1.8f, 0, 0), new(0, 4, 0), -Vector3.UnitZ)
            .Patch("bonnet", new(-0.9f, 1, 1.4f), new(1.8f, 0, 0), new(0, 1, 0), Vector3.UnitZ)
            .Patch("roof", new(-0.9f, -1, 1.4f), new(1.8f, 0, 0), new(0, 1.6f, 0), Vector3.UnitZ)
            .Patch("boot", new(-0.9f, -2, 1.4f), new(1.8f, 0, 0), new(0, 0.6f, 0), Vector3.UnitZ);
        var tilt = Vector3.Normalize(new Vector3(-0.3f, 0, 0.954f));
        return mesh.Patch("step", new(-1.25f, -0.2f, 0.3f), new Vector3(0.954f, 0, 0.3f) * 0.2f, new(0, 0.4f, 0), tilt).Geom();
    }

    static Dictionary<string, byte> Sides(LiveryEngine.GeomData geom, byte[] views) =>
        geom.Panels.Zip(views).GroupBy(p => p.First).ToDictionary(g => g.Key, g => g.Select(p => p.Second).Distinct().Single());

    static LiveryChartPart Chart(LiveryEngine.GeomData geom, Dictionary<string, int> overrides) =>
        LiveryEngine.Chart([geom], LiveryEngine.DepthMap.Build([geom]), overrides).Single();

    [Fact]
    public void Segment_PutsEachPanelOfACarOnTheSideItFaces()
    {
        var car = Car();
        var part = Chart(car, new());
        var sides = Sides(car, part.Views!);

        Assert.Equal((byte)LiveryView.Left, sides["left"]);
        Assert.Equal((byte)LiveryView.Right, sides["right"]);
        Assert.Equal((byte)LiveryView.Front, sides["front"]);
        Assert.Equal((byte)LiveryView.Back, sides["back"]);
        Assert.Equal((byte)LiveryView.Top, sides["roof"]);
        // The gaps the glass leaves split the bonnet and the boot off the top.
        Assert.Equal((byte)LiveryView.Hood, sides["bonnet"]);
        Assert.Equal((byte)LiveryView.Trunk, sides["boot"]);
        // Nothing sees the floor, so it stays unpainted.
        Assert.Equal(5, sides["floor"]);
        // The small step faces the top far more than the left, so it is drawn whole from the top
        // (straight from the projection) although the car's rules would put it on the left.
        Assert.Equal((byte)LiveryView.Top, sides["step"]);
        int t = Array.IndexOf(car.Panels, "step");
        var corner = car.Positions[car.Indices[t * 3]];
        var (u, v) = LiveryEngine.Project(LiveryView.Top, corner.X, corner.Y, corner.Z);
        Assert.Equal(u, part.Coords![t * 6], 4);
        Assert.Equal(v, part.Coords![t * 6 + 1], 4);
    }

    [Fact]
    public void Segment_OverrideMovesAPanelWhateverItFaces()
    {
        var car = Car();
        var sides = Sides(car, Chart(car, new(StringComparer.OrdinalIgnoreCase) { ["FLOOR"] = 8, ["left"] = 5, ["roof"] = 2 }).Views!);

        Assert.Equal((byte)LiveryView.Bottom, sides["floor"]);
        Assert.Equal(5, sides["left"]);
        Assert.Equal((byte)LiveryView.Front, sides["roof"]);
        Assert.Equal((byte)LiveryView.Right, sides["right"]);
    }

    [Fact]
    public void Segment_PartTooSmallForTheCarRulesIsLabelledByFacing()
    {
        // A half-pipe 0.3 long (under the 0.4 the car rules need) and 1.6 across: its flanks face
        // the sides, its crown the top.
        var mesh = new Mesh();
        for (int k = 0; k < 12; k++)
        {
            float a0 = MathF.PI * k / 12, a1 = MathF.PI * (k + 1) / 12, mid = (a0 + a1) / 2;
            Vector3 At(float a) => new(-0.8f * MathF.Cos(a), -0.15f, 0.8f * MathF.Sin(a));
            mesh.Patch("p" + k, At(a0), At(a1) - At(a0), new(0, 0.3f, 0), new(-MathF.Cos(mid), 0, MathF.Sin(mid)));
        }
        var geom = mesh.Geom();
        var sides = Sides(geom, Chart(geom, new()).Views!);

        Assert.Equal((byte)LiveryView.Left, sides["p0"]);
        Assert.Equal((byte)LiveryView.Top, sides["p6"]);
        Assert.Equal((byte)LiveryView.Right, sides["p11"]);
    }
}
