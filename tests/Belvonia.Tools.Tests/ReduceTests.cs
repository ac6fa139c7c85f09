/*
 * Tests the reduce routes on a car built by the program's own converter and opened straight into a
 * strip session. Open builds the car, opens the session and finds the roof as the geometry with
 * the most indices. Request picks the first triangles of that geometry. Kept and Passes read the
 * preview count and the binary /shown reply, and Triangles counts triangles in an exported yft.
 * Each test builds a fresh host and session.
 */
using System.Globalization;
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

// The reduce routes (stats, preview, shown, export), hosted through MapReduce on a TestServer over a
// car opened in a strip session; the simplifier is the native stand-in built from stubs/meshoptimizer.
public class ReduceTests
{
    // A car made by the program's own converter from a .obj: a finely split roof sheet with a UV
    // that runs with it (flat unless bulged, so thinning it costs no error), and a front bumper box.
    static byte[] Car(float bulge = 0)
    {
        // The roof grid is 12 by 24 quads, which gives 13 × 25 = 325 vertices and 288 quads, or
        // 576 triangles once they are split.
        var text = new StringBuilder("o body\n");
        const int nx = 12, ny = 24;
        for (var y = 0; y <= ny; y++)
            for (var x = 0; x <= nx; x++)
            {
                // px runs from -0.9 to 0.9 and py from -2.2 to 2.2. The height is 1.2 plus
                // bulge·cos(px)·cos(py/2), so bulge 0 leaves the sheet flat at 1.2.
                float px = -0.9f + 1.8f * x / nx, py = -2.2f + 4.4f * y / ny;
                // The invariant culture writes decimals with a dot whatever the machine's culture,
                // which the .obj reader needs.
                text.Append(string.Create(CultureInfo.InvariantCulture, $"v {px} {py} {1.2f + bulge * MathF.Cos(px) * MathF.Cos(py / 2)}\nvt {x / (float)nx} {y / (float)ny}\n"));
            }
        for (var y = 0; y < ny; y++)
            for (var x = 0; x < nx; x++)
            {
                // OBJ indices start at 1. a is vertex (x, y), b is the one to its right, c is the
                // one a row up and d is the one diagonal from a. At x = 0, y = 0 this gives a = 1,
                // b = 2, c = 14, d = 15, and the face a b d c goes around the quad.
                int a = y * (nx + 1) + x + 1, b = a + 1, c = a + nx + 1, d = c + 1;
                text.Append($"f {a}/{a} {b}/{b} {d}/{d} {c}/{c}\n");
            }
        text.Append("o bumper_f\n");
        // The bumper's vertices follow the roof's 325, so the corner numbers in faces shift by 1 +
        // 325: corner 0 becomes OBJ index 326.
        var first = (nx + 1) * (ny + 1);
        for (var i = 0; i < 8; i++)
            text.Append(string.Create(CultureInfo.InvariantCulture, $"v {((i & 1) == 0 ? -0.9f : 0.9f)} {((i & 2) == 0 ? 2.2f : 2.4f)} {((i & 4) == 0 ? 0.2f : 0.6f)}\n"));
        int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
        foreach (var f in faces)
            text.Append("f ").Append(string.Join(' ', f.Select(v => v + 1 + first))).Append('\n');
        var draft = ConvertEngine.Read(new Dictionary<string, byte[]> { ["car.obj"] = Encoding.UTF8.GetBytes(text.ToString()) });
        // The export is a zip, and exactly one entry must end in car.yft; its bytes are the car.
        using var zip = new ZipArchive(new MemoryStream(ConvertEngine.Export(draft, new ConvertJob("car", 1f, [], []))));
        using var yft = new MemoryStream();
        zip.Entries.Single(e => e.FullName.EndsWith("car.yft")).Open().CopyTo(yft);
        return yft.ToArray();
    }

    // Opens the car (and, when asked, the same bytes as its _hi) in a strip session.
    static async Task<(TestHost Host, StripSession Session, int Body)> Open(bool hi, float bulge = 0)
    {
        var host = await TestHost.Start(app => app.MapReduce());
        var bytes = Car(bulge);
        // The session is opened on the store directly instead of through an upload route. When hi
        // is asked for, the same bytes serve as car_hi.yft.
        var session = host.Get<StripSessionStore>().Open(new LiveryUpload("car.yft", LiveryFileKind.Yft, bytes),
            hi ? new LiveryUpload("car_hi.yft", LiveryFileKind.HiYft, bytes) : null, [], host.Get<SharedTextureStore>().Textures);
        var geometries = session.Scene.Geometries;
        // The roof's 576 triangles outnumber the bumper's 12, so the geometry with the most
        // indices is the roof.
        var body = Enumerable.Range(0, geometries.Count).MaxBy(g => geometries[g].Indices);
        return (host, session, body);
    }

    // Picks the first so many triangles of one geometry; by default a quarter of them is kept.
    static object Request(int geometry, int triangles, float keep = 0.25f, float error = 0.003f) =>
        new { picks = new[] { new { geometry, triangles = Enumerable.Range(0, triangles).ToArray() } }, keep, error };

    static async Task<int> Kept(TestHost host, StripSession session, object request)
    {
        // Asks for a preview and returns how many of the picked triangles were kept, failing on
        // any status but 200.
        var reply = await host.Client.PostAsJsonAsync($"/api/reduce/{session.Id}/preview", request);
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        return JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("kept").GetInt32();
    }

    /// <summary>
    /// The /shown reply is read as repeated blocks, each a uint count followed by that many uint
    /// indices, giving one array per geometry.
    /// </summary>
    static int[][] Passes(byte[] bytes)
    {
        var reader = new BinaryReader(new MemoryStream(bytes));
        var passes = new List<int[]>();
        while (reader.BaseStream.Position < bytes.Length)
            passes.Add(Enumerable.Range(0, (int)reader.ReadUInt32()).Select(_ => (int)reader.ReadUInt32()).ToArray());
        return passes.ToArray();
    }

    /// <summary>
    /// Loads the yft through LiveryEngine and sums index count / 3 over its slots; a slot without
    /// an index buffer counts 0.
    /// </summary>
    static int Triangles(byte[] yft, string name) =>
        LiveryEngine.Analyze(LiveryEngine.Load(yft, name)).Slots.Sum(s => s.Geometry.IndexBuffer?.Indices?.Length / 3 ?? 0);

    [Fact]
    public async Task Stats_ReportTheCarsSizeAndTriangles()
    {
        var (host, session, body) = await Open(hi: false);
        await using var _ = host;
        var reply = await host.Client.GetAsync($"/api/reduce/{session.Id}/stats");
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        var root = JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
        var file = root.GetProperty("files").EnumerateArray().Single();
        Assert.Equal("car.yft", file.GetProperty("name").GetString());
        Assert.Equal(session.Yft.Data.Length, file.GetProperty("bytes").GetInt64());
        // The roof's 576 triangles and the bumper's 12 are all counted in one band.
        Assert.Contains(file.GetProperty("triangles").EnumerateArray(), t => t.GetInt32() >= 588);
        Assert.Equal(16777216L, root.GetProperty("oversized").GetInt64());
        // An unknown session id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/reduce/{Guid.NewGuid()}/stats")).StatusCode);
    }

    [Fact]
    public async Task Preview_ThinsOnlyThePickedTriangles()
    {
        var (host, session, body) = await Open(hi: false);
        await using var _ = host;
        var original = session.Scene.Cache.Indices;
        // Length / 6 is half the triangles: the roof's 1728 indices make 576 triangles, so the
        // first 288 are picked.
        var half = original[body].Length / 6;
        var reply = await host.Client.PostAsJsonAsync($"/api/reduce/{session.Id}/preview", Request(body, half));
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        var root = JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(half, root.GetProperty("picked").GetInt32());
        var kept = root.GetProperty("kept").GetInt32();
        // With keep at 0.25, 288 picked aim at 72 kept. Anything from 1 to 144 passes.
        Assert.InRange(kept, 1, half / 2);

        var shown = Passes(await host.Client.GetByteArrayAsync($"/api/reduce/{session.Id}/shown"));
        Assert.Equal(original.Length, shown.Length);
        // Picked triangles are thinned to about a quarter; the unpicked half of the roof and every
        // other part come back exactly as they were.
        Assert.Equal(original[body].Length - 3 * (half - kept), shown[body].Length);
        // Triangles are compared as ordered tuples, so each unpicked triangle must survive with
        // its vertices in the same order.
        var triangles = shown[body].Chunk(3).Select(t => (t[0], t[1], t[2])).ToHashSet();
        foreach (var t in original[body].Skip(half * 3).Chunk(3))
            Assert.Contains((t[0], t[1], t[2]), triangles);
        for (var g = 0; g < original.Length; g++)
            if (g != body) Assert.Equal(original[g].Select(i => (int)i), shown[g]);
    }

    [Fact]
    public async Task Export_GivesTheReducedYftAlone_OrAZipWithItsHi()
    {
        var (host, session, body) = await Open(hi: true);
        await using var _ = host;
        // Every roof triangle is picked, while before counts every triangle in the whole file.
        var triangles = session.Scene.Cache.Indices[body].Length / 3;
        var before = Triangles(session.Yft.Data, "car.yft");

        var zipped = await host.Client.PostAsJsonAsync($"/api/reduce/{session.Id}/export", Request(body, triangles));
        Assert.Equal(HttpStatusCode.OK, zipped.StatusCode);
        Assert.Equal("application/zip", zipped.Content.Headers.ContentType?.MediaType);
        // The reply echoes the number of picked triangles in X-Belvonia-Picked.
        Assert.Equal(triangles.ToString(), zipped.Headers.GetValues("X-Belvonia-Picked").Single());
        using var zip = new ZipArchive(new MemoryStream(await zipped.Content.ReadAsByteArrayAsync()));
        Assert.Equal(["car.yft", "car_hi.yft"], zip.Entries.Select(e => e.FullName));
        foreach (var entry in zip.Entries)
        {
            using var data = new MemoryStream();
            entry.Open().CopyTo(data);
            // Each file must lose more than half the roof: with 588 triangles before and 576
            // picked, fewer than 300 may remain.
            Assert.True(Triangles(data.ToArray(), entry.FullName) < before - triangles / 2);
        }

        // Without the _hi the reduced .yft comes back on its own.
        lock (session.Gate) session.Hi = null;
        var single = await host.Client.PostAsJsonAsync($"/api/reduce/{session.Id}/export", Request(body, triangles));
        Assert.Equal(HttpStatusCode.OK, single.StatusCode);
        Assert.Equal("car.yft", single.Content.Headers.ContentDisposition?.FileName);
        // The notes header arrives URL-escaped, so it is unescaped before the text is searched.
        Assert.Contains("No car_hi.yft added", Uri.UnescapeDataString(single.Headers.GetValues("X-Belvonia-Notes").Single()));
        Assert.True(Triangles(await single.Content.ReadAsByteArrayAsync(), "car.yft") < before - triangles / 2);
    }

    [Fact]
    public async Task NothingPicked_IsRefusedBeforeTheFileIsTouched()
    {
        var (host, session, _) = await Open(hi: false);
        await using var __ = host;
        // An empty pick list is refused with 400 and a fixed error text. Reduced stays null, so
        // /shown has nothing to serve and answers 404.
        var reply = await host.Client.PostAsJsonAsync($"/api/reduce/{session.Id}/preview", new { picks = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.BadRequest, reply.StatusCode);
        Assert.Equal("حدد الأجزاء اللي تبي تخففها أول.",
            JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
        Assert.Null(session.Reduced);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/reduce/{session.Id}/shown")).StatusCode);
    }

    [Fact]
    public async Task ErrorLimit_StopsTheThinningOfACurvedRoofBeforeItsTarget()
    {
        var (host, session, body) = await Open(hi: false, bulge: 0.3f);
        await using var _ = host;
        var triangles = session.Scene.Cache.Indices[body].Length / 3;
        // Keep asks for 2% of the roof; only a loose error lets it get close.
        var tight = await Kept(host, session, Request(body, triangles, 0.02f, 0.0001f));
        var loose = await Kept(host, session, Request(body, triangles, 0.02f, 0.05f));
        Assert.True(tight > triangles / 2, $"tight kept {tight}");
        Assert.InRange(loose, 1, triangles / 4);
    }

    [Fact]
    public async Task FewerThanEightPicked_LeavesTheMeshAsItWas()
    {
        var (host, session, body) = await Open(hi: false);
        await using var _ = host;
        // Seven picked triangles come back untouched, so all 7 are kept.
        Assert.Equal(7, await Kept(host, session, Request(body, 7)));
    }
}
