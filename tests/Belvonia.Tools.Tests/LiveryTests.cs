using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Core;
using Belvonia.Tools.Core.Importing;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Server;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Belvonia.Tools.Tests;

// The livery jobs, and the labelling rules the layout rests on, run through LiveryEngine.Chart the
// way Layout calls it: the charted geometries and their depth maps.
public class LiveryTests
{
    // ConvertTests' car (a body box and four wheel boxes) made by the program's own converter,
    // with the body on body paint, packed as testcar.yft.
    internal static readonly Lazy<byte[]> Converted = new(() =>
    {
        var draft = ConvertEngine.Read(new Dictionary<string, byte[]> { ["testcar.obj"] = ConvertTests.CarObj() });
        using var zip = new ZipArchive(new MemoryStream(ConvertEngine.Export(draft, new ConvertJob("testcar", 1f, [], ["paint"]))));
        using var data = new MemoryStream();
        zip.GetEntry("stream/testcar.yft")!.Open().CopyTo(data);
        return data.ToArray();
    });

    static byte[] Png(int edge, Rgba32 colour)
    {
        using var image = new Image<Rgba32>(edge, edge, colour);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    // The car's texture dictionary, holding a red livery sheet testcar_sign_1.
    static byte[] Ytd()
    {
        var file = YtdEngine.Create("testcar.ytd");
        YtdEngine.Add(file, Png(64, new Rgba32(220, 20, 20, 255)), "testcar_sign_1.png", "", "DXT5", "", true, false);
        return YtdEngine.Commit(file);
    }

    static MultipartFormDataContent Files(params (string Name, byte[] Data)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, data) in files) form.Add(new ByteArrayContent(data), "files", name);
        return form;
    }

    static async Task<(TestHost Host, string Id, JsonElement Opened)> Open(params (string Name, byte[] Data)[] extras)
    {
        var host = await TestHost.Start(app => app.MapLivery());
        var response = await host.Client.PostAsync("/api/livery", Files([("testcar.yft", Converted.Value), .. extras]));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var opened = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        return (host, opened.GetProperty("id").GetString()!, opened);
    }

    [Fact]
    public async Task OpenFilesAndClose_ShowTheCarAndKeepItsExtras()
    {
        var (host, id, opened) = await Open(("readme.txt", [1, 2, 3]));
        await using var _ = host;
        Assert.Equal("testcar", opened.GetProperty("model").GetString());
        Assert.Contains(opened.GetProperty("materials").EnumerateArray(), m => m.GetProperty("shader").GetString() == "vehicle_paint1");
        Assert.Equal("readme.txt", opened.GetProperty("skipped")[0].GetString());
        Assert.NotEmpty(await host.Client.GetByteArrayAsync($"/api/livery/{id}/mesh"));

        // An extra .ytd joins the session; a second main .yft is refused with a note.
        var added = JsonDocument.Parse(await (await host.Client.PostAsync($"/api/livery/{id}/files",
            Files(("testcar.ytd", Ytd()), ("other.yft", Converted.Value)))).Content.ReadAsStringAsync()).RootElement;
        Assert.Contains(added.GetProperty("files").EnumerateArray(), f => f.GetProperty("name").GetString() == "testcar.ytd");
        Assert.Contains("already open", added.GetProperty("skipped")[0].GetString());
        Assert.DoesNotContain(added.GetProperty("files").EnumerateArray(), f => f.GetProperty("name").GetString() == "other.yft");
        var removed = await host.Client.DeleteAsync($"/api/livery/{id}/files?name=testcar.ytd");
        Assert.DoesNotContain("testcar.ytd", await removed.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.DeleteAsync($"/api/livery/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/livery/{id}/mesh")).StatusCode);
    }

    [Fact]
    public async Task Open_WithoutAYft_IsRefused()
    {
        await using var host = await TestHost.Start(app => app.MapLivery());
        var response = await host.Client.PostAsync("/api/livery", Files(("car.ytd", Ytd())));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("YFT", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Layout_GivesEveryPaintedGeometryViewsAndCoordinates()
    {
        var (host, id, opened) = await Open();
        await using var _ = host;
        var paint = opened.GetProperty("materials").EnumerateArray().First(m => m.GetProperty("shader").GetString() == "vehicle_paint1").GetProperty("id").GetInt32();
        var response = await host.Client.PostAsJsonAsync($"/api/livery/{id}/layout", new { materials = new[] { paint }, overrides = new Dictionary<string, int>() });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var layout = await response.Content.ReadAsByteArrayAsync();
        // The body comes first: flag 1, one view per triangle, then six coordinates per triangle;
        // the four wheels after it are not painted (flag 0).
        Assert.Equal(1u, BitConverter.ToUInt32(layout, 0));
        Assert.Equal(4 + 12 + 12 * 6 * 4 + 4 * 4, layout.Length);
        var views = layout[4..16];
        Assert.Equal(2, views.Count(v => v == 5));
        Assert.Superset(new HashSet<byte> { 0, 1, 2, 3 }, views.ToHashSet());
    }

    [Fact]
    public async Task BaseSheet_IsTheLiverySheetOfTheSessionsYtd()
    {
        var (host, id, _) = await Open(("testcar.ytd", Ytd()));
        await using var __ = host;
        var response = await host.Client.GetAsync($"/api/livery/{id}/base-sheet?size=256");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        using var sheet = Image.Load<Rgba32>(await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(256, sheet.Width);
        Assert.True(sheet[128, 128].R > 180 && sheet[128, 128].G < 80);

        // Without a .ytd there is no sheet to start from.
        await host.Client.DeleteAsync($"/api/livery/{id}/files?name=testcar.ytd");
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/livery/{id}/base-sheet")).StatusCode);
    }

    static async Task<byte[]> Entry(HttpResponseMessage response, string name)
    {
        using var zip = new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        using var data = new MemoryStream();
        zip.GetEntry(name)!.Open().CopyTo(data);
        return data.ToArray();
    }

    [Fact]
    public async Task Paint_ReplacesTheLiverySheetInTheYtd()
    {
        var (host, id, _) = await Open(("testcar.ytd", Ytd()));
        await using var __ = host;
        var form = new MultipartFormDataContent { { new ByteArrayContent(Png(64, new Rgba32(20, 20, 220, 255))), "sheet", "sheet.png" }, { new StringContent("256"), "size" } };
        var response = await host.Client.PostAsync($"/api/livery/{id}/paint", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        using var sheet = Image.Load<Rgba32>(LiveryEngine.ExistingSheetPng(await Entry(response, "testcar.ytd"), "testcar.ytd", "testcar", [], 256)!);
        Assert.True(sheet[128, 128].B > 180 && sheet[128, 128].R < 80);
    }

    [Fact]
    public async Task Build_RewritesThePaintedPartsAndAddsTheSign()
    {
        var (host, id, opened) = await Open(("testcar.ytd", Ytd()));
        await using var __ = host;
        var paint = opened.GetProperty("materials").EnumerateArray().First(m => m.GetProperty("shader").GetString() == "vehicle_paint1").GetProperty("id").GetInt32();
        var plan = JsonSerializer.Serialize(new { materials = new[] { paint }, views = new[] { new { view = 0, s = 0.01f } } });
        var form = new MultipartFormDataContent
        {
            { new StringContent(plan), "plan" }, { new ByteArrayContent(Png(64, new Rgba32(20, 200, 20, 255))), "sign", "sign.png" }, { new StringContent("256"), "size" },
        };
        var response = await host.Client.PostAsync($"/api/livery/{id}/build", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("1", response.Headers.GetValues("X-Belvonia-Liveries").Single());

        // The body now wears the livery shader with the sign, and the dictionary's old red sheet
        // gave way to the green sign.
        var body = LiveryEngine.Open(await Entry(response, "testcar.yft"), "testcar.yft").Materials[paint];
        Assert.Equal(("vehicle_paint3", "bind"), (body.Shader, body.Mode));
        using var sheet = Image.Load<Rgba32>(LiveryEngine.ExistingSheetPng(await Entry(response, "testcar.ytd"), "testcar.ytd", "testcar", [], 256)!);
        Assert.True(sheet[128, 128].G > 150 && sheet[128, 128].R < 80);

        // A plan that picks no paint material is refused.
        var none = await host.Client.PostAsync($"/api/livery/{id}/build", new MultipartFormDataContent { { new StringContent("{\"materials\":[]}"), "plan" } });
        Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
    }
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

    [Fact]
    public void Segment_FoldsAThinStripIntoTheSideItBorders()
    {
        // A 2 m tall plate facing the left, its front edge bent 50 degrees towards the front as a
        // strip 4 cm wide. The strip faces the front more (0.77 against 0.64), but it is too thin
        // for a side of its own.
        var bend = new Vector3(MathF.Sin(0.87f), MathF.Cos(0.87f), 0);
        var geom = new Mesh()
            .Patch("plate", new(0, -0.15f, 0), new(0, 0.3f, 0), new(0, 0, 2), -Vector3.UnitX)
            .Patch("strip", new(0, 0.15f, 0), bend * 0.04f, new(0, 0, 2), new(-bend.Y, bend.X, 0)).Geom();
        var sides = Sides(geom, Chart(geom, new()).Views!);

        Assert.Equal((byte)LiveryView.Left, sides["plate"]);
        Assert.Equal((byte)LiveryView.Left, sides["strip"]);
    }
}
