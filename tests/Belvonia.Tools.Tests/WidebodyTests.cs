using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Core.Importing;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Server;
using Xunit;

namespace Belvonia.Tools.Tests;

// The widebody job on a car session (/api/widebody), over a car made by the program's own converter
// whose side panels have real wheel arches.
public class WidebodyTests
{
    // Wheel centres at Y ±1.5, Z 0.33 and X ±0.8, tyres of radius 0.33; arches of radius 0.42.
    const float Hub = 0.33f, Arch = 0.42f;

    // The car as a .obj: each side panel a strip of quads from its lower edge (the sill, with a
    // half circle cut above each wheel) up to Z 1.2, a roof across, and four 16-sided tyres. The
    // tyres hang on the chassis and the wheel dummies are placed by the job: a piece named for a
    // wheel would be written relative to its wheel bone, which Arches reads as car space.
    static byte[] CarObj()
    {
        var text = new StringBuilder("mtllib testcar.mtl\nusemtl paint\no body\n");
        var count = 0;
        int V(float x, float y, float z) { text.Append(FormattableString.Invariant($"v {x} {y} {z}\n")); return ++count; }
        void F(params int[] f) => text.Append("f ").Append(string.Join(' ', f)).Append('\n');
        var edge = new List<(float Y, float Z)> { (-2.2f, Hub) };
        foreach (var cy in new[] { -1.5f, 1.5f })
            for (var k = 0; k <= 36; k++)
            {
                var a = MathF.PI * (k / 36f - 0.5f);
                edge.Add((cy + Arch * MathF.Sin(a), Hub + Arch * MathF.Cos(a)));
            }
        edge.Add((2.2f, Hub));
        foreach (var x in new[] { -0.9f, 0.9f })
        {
            int low = 0, high = 0;
            for (var i = 0; i < edge.Count; i++)
            {
                int l = V(x, edge[i].Y, edge[i].Z), h = V(x, edge[i].Y, 1.2f);
                if (i > 0) F(low, l, h, high);
                (low, high) = (l, h);
            }
        }
        F(V(-0.9f, -2.2f, 1.2f), V(0.9f, -2.2f, 1.2f), V(0.9f, 2.2f, 1.2f), V(-0.9f, 2.2f, 1.2f));
        foreach (var (x, y) in Wheels.Select(w => (w.X, w.Y)))
        {
            text.Append("o tyre").Append(count).Append('\n');
            var rim = new int[16, 2];
            for (var k = 0; k < 16; k++)
                for (var s = 0; s < 2; s++)
                    rim[k, s] = V(x - 0.1f + 0.2f * s, y + Hub * MathF.Sin(k * MathF.PI / 8), Hub + Hub * MathF.Cos(k * MathF.PI / 8));
            for (var k = 0; k < 16; k++) F(rim[k, 0], rim[(k + 1) % 16, 0], rim[(k + 1) % 16, 1], rim[k, 1]);
            F([.. Enumerable.Range(0, 16).Select(k => rim[k, 0])]);
            F([.. Enumerable.Range(0, 16).Reverse().Select(k => rim[k, 1])]);
        }
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    static readonly ConvertDummyIn[] Wheels = [new("wheel_lf", -0.8f, 1.5f, Hub), new("wheel_rf", 0.8f, 1.5f, Hub), new("wheel_lr", -0.8f, -1.5f, Hub), new("wheel_rr", 0.8f, -1.5f, Hub)];

    static readonly Lazy<byte[]> Converted = new(() =>
    {
        var draft = ConvertEngine.Read(new Dictionary<string, byte[]> { ["testcar.obj"] = CarObj() });
        using var zip = new ZipArchive(new MemoryStream(ConvertEngine.Export(draft, new ConvertJob("testcar", 1f, Wheels, ["paint"]))));
        using var data = new MemoryStream();
        zip.GetEntry("stream/testcar.yft")!.Open().CopyTo(data);
        return data.ToArray();
    });

    // Every vertex of the display models, in car space.
    static List<SharpDX.Vector3> Vertices(byte[] yft)
    {
        var analysis = LiveryEngine.Analyze(LiveryEngine.Load(yft, "testcar.yft"));
        return analysis.Slots.Where(s => s.Band == analysis.DisplayBand).SelectMany(s => LiveryEngine.Read(s)?.Positions ?? []).ToList();
    }

    [Fact]
    public async Task ArchesAndSave_WidenTheFrontArchOnly()
    {
        await using var host = await TestHost.Start(app => { app.MapSiren(); app.MapWidebody(); });
        var form = new MultipartFormDataContent { { new ByteArrayContent(Converted.Value), "files", "testcar.yft" } };
        var opened = await host.Client.PostAsync("/api/siren", form);
        Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        var id = JsonDocument.Parse(await opened.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString();

        var response = await host.Client.GetAsync($"/api/widebody/{id}/arches");
        var found = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.True(response.StatusCode == HttpStatusCode.OK, found.ToString());
        // The body collision is the body's box, 1.8 wide.
        Assert.Equal(0.9f, found.GetProperty("body")[3].GetSingle(), 2);
        var arches = found.GetProperty("arches").EnumerateArray().ToList();
        Assert.Equal(["front", "rear"], arches.Select(a => a.GetProperty("axle").GetString()));
        Assert.All(arches, a => Assert.True(a.GetProperty("points").GetArrayLength() >= 6));
        var front = arches[0];
        // The traced points lie on the cut-out, about an arch radius from the wheel centre.
        Assert.All(front.GetProperty("points").EnumerateArray(), p =>
            Assert.InRange(MathF.Sqrt(MathF.Pow(p[1].GetSingle() - 1.5f, 2) + MathF.Pow(p[2].GetSingle() - Hub, 2)), Arch - 0.03f, Arch + 0.03f));
        Assert.Equal(0.9f, front.GetProperty("outer").GetSingle(), 2);

        var saved = await host.Client.PostAsJsonAsync($"/api/widebody/{id}/save", new
        {
            flares = new[] { new { points = front.GetProperty("points"), outer = front.GetProperty("outer").GetSingle(), width = 0.1f, spread = 0.3f, wheels = 0f, wheelBones = Array.Empty<string>() } },
            shape = "smooth", depth = 0.3f,
        });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.NotEqual("0", saved.Headers.GetValues("X-Belvonia-Moved").Single());
        using var zip = new ZipArchive(new MemoryStream(await saved.Content.ReadAsByteArrayAsync()));
        using var data = new MemoryStream();
        zip.GetEntry("testcar.yft")!.Open().CopyTo(data);

        // Pairs the body's vertices before and after: the ones on the front cut-out moved 10 cm
        // out on both sides, the ones round the rear arch stayed put.
        var pairs = Vertices(Converted.Value).Zip(Vertices(data.ToArray())).ToList();
        bool Near(SharpDX.Vector3 v, float y) => MathF.Abs(MathF.Sqrt((v.Y - y) * (v.Y - y) + (v.Z - Hub) * (v.Z - Hub)) - Arch) < 0.01f && MathF.Abs(v.X) > 0.85f;
        Assert.All(pairs.Where(p => Near(p.First, 1.5f)), p => Assert.Equal(MathF.Abs(p.First.X) + 0.1f, MathF.Abs(p.Second.X), 2));
        Assert.Contains(pairs, p => Near(p.First, 1.5f));
        Assert.All(pairs.Where(p => Near(p.First, -1.5f)), p => Assert.Equal(p.First, p.Second));
        Assert.Contains(pairs, p => Near(p.First, -1.5f));
    }
}
