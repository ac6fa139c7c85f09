/*
 * Checks the callsign and unit atlas routes and the callsign save and read routes on a test host
 * that maps only the route family under test. The helpers turn an atlas list response into a
 * dictionary of atlases keyed by name, then into glyph boxes and comma-joined labels that the
 * tests compare in one assertion each. The save test posts a JSON body and an empty texture
 * dictionary as a multipart form, then opens the returned zip. It passes one .yft from that zip to
 * the read route, so the part's slot, glyph, atlas and index count must come back as they were
 * sent.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Core;
using Belvonia.Tools.Server;
using SixLabors.ImageSharp;
using Xunit;

namespace Belvonia.Tools.Tests;

// The callsign and unit atlases, fetched through their own route families.
public class CallsignTests
{
    /// <summary>
    /// GetStringAsync throws on a non-success status, so a missing route fails here. Clone is
    /// needed because the JsonDocument is disposed on return and its elements would be unusable
    /// afterwards. Two atlases with the same name would make ToDictionary throw.
    /// </summary>
    static async Task<Dictionary<string, JsonElement>> Atlases(TestHost host, string route)
    {
        using var json = JsonDocument.Parse(await host.Client.GetStringAsync(route));
        return json.RootElement.GetProperty("atlases").EnumerateArray()
            .ToDictionary(a => a.GetProperty("name").GetString()!, a => a.Clone());
    }

    /// <summary>
    /// Each glyph's "box" becomes an int array; the tests read it as left, top, right, bottom.
    /// </summary>
    static List<int[]> Boxes(JsonElement atlas) =>
        atlas.GetProperty("glyphs").EnumerateArray().Select(g => g.GetProperty("box").EnumerateArray().Select(v => v.GetInt32()).ToArray()).ToList();

    /// <summary>
    /// Joining with commas lets one string comparison check both the labels and their order; a
    /// glyph without the key throws KeyNotFoundException.
    /// </summary>
    static string Labels(JsonElement atlas, string key) =>
        string.Join(",", atlas.GetProperty("glyphs").EnumerateArray().Select(g => g.GetProperty(key).GetString()));

    [Fact]
    public async Task CallsignAtlasesLabelEveryGlyphAndServeTheirPng()
    {
        await using var host = await TestHost.Start(app => app.MapCallsign());
        var atlases = await Atlases(host, "/api/callsign/atlases");
        Assert.Equal("1,2,3,4,5,6,7,8,9,0", Labels(atlases["numbers"], "glyph"));
        Assert.Equal("p,c,u,t,a,s,m,f", Labels(atlases["units"], "glyph"));
        foreach (var (name, atlas) in atlases)
        {
            // Scan order is left to right with clear space between glyphs.
            var boxes = Boxes(atlas);
            // Zip with Skip(1) yields neighbouring pairs (0,1), (1,2) and so on. The next box must
            // start at least 4 pixels after the previous one ends: a right edge of 30 allows a
            // left edge of 34 but not 33. An atlas with one glyph has no pairs and passes.
            Assert.All(boxes.Zip(boxes.Skip(1)), p => Assert.True(p.First[2] + 4 <= p.Second[0]));
            // The PNG served is the one measured, and power-of-two sides let it carry mips.
            var png = Image.Identify(await host.Client.GetByteArrayAsync($"/api/callsign/atlas/{name}.png"));
            // Comparing tuples checks width and height in one assertion.
            Assert.Equal((atlas.GetProperty("width").GetInt32(), atlas.GetProperty("height").GetInt32()), (png.Width, png.Height));
            // For example, 512 by 128 passes and 500 by 128 fails.
            Assert.True(int.IsPow2(png.Width) && int.IsPow2(png.Height));
        }
        // A name that is not one of the listed atlases, with no .png ending, must give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/callsign/atlas/font")).StatusCode);
    }

    [Fact]
    public async Task UnitAtlasHasOneBandPerNameCutToItsInk()
    {
        await using var host = await TestHost.Start(app => app.MapUnit());
        // Assert.Single requires exactly one unit atlas and returns its entry, whose Value is the
        // atlas.
        var atlas = Assert.Single(await Atlases(host, "/api/unit/atlases")).Value;
        Assert.Equal("command,k9,swat,gang,pursuit,patrol,highway,traffic,supervisor,detective,interceptor", Labels(atlas, "glyph"));
        var boxes = Boxes(atlas);
        // Bands are stacked downwards: each band's bottom plus 12 must not pass the next band's
        // top.
        Assert.All(boxes.Zip(boxes.Skip(1)), p => Assert.True(p.First[3] + 12 <= p.Second[1]));
        // "HIGHWAY PATROL" is wider than "K-9".
        Assert.True(boxes[6][2] - boxes[6][0] > boxes[1][2] - boxes[1][0]);
        // Here the PNG is requested as NAMES with no .png ending, and only its width is compared
        // with the JSON.
        var png = Image.Identify(await host.Client.GetByteArrayAsync("/api/unit/atlas/NAMES"));
        Assert.Equal(atlas.GetProperty("width").GetInt32(), png.Width);
        // "numbers" is a callsign atlas, so the unit routes must not serve it.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/unit/atlas/numbers")).StatusCode);
    }

    // callsign-save for one car, then callsign-read of the part it made.
    [Fact]
    public async Task CallsignSavePacksThePartTexturesAndKitThenReadsThePartBack()
    {
        await using var host = await TestHost.Start(app => app.MapCallsign());
        // The variations file ties model belv to kit 999_belv_modkit, and the carcols file sent
        // below defines that kit; the response header checked later must name this kit.
        const string variations = "<CVehicleModelInfoVariation><variationData><Item><modelName>belv</modelName><kits><Item>999_belv_modkit</Item></kits></Item></variationData></CVehicleModelInfoVariation>";
        var body = new
        {
            cars = new[]
            {
                new
                {
                    // Four vertices: 12 position floats, 12 normal floats and 8 UV floats, plus
                    // two triangles (0,1,2 and 0,2,3), which gives the 6 indices expected when the
                    // part is read back.
                    model = "belv", prefix = "PD", colour = "#ff0000", paint = 0,
                    parts = new[]
                    {
                        new
                        {
                            slot = "m", glyph = "1", atlas = "numbers",
                            positions = new float[] { 0, 1, 0.5f, 0.1f, 1, 0.5f, 0.1f, 1, 0.6f, 0, 1, 0.6f },
                            normals = new float[] { 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0 },
                            uvs = new float[] { 0.05f, 0.9f, 0.12f, 0.9f, 0.12f, 0.1f, 0.05f, 0.1f },
                            indices = new[] { 0, 1, 2, 0, 2, 3 },
                        },
                    },
                },
            },
            metas = new[]
            {
                new { path = "belv/carvariations.meta", text = variations },
                // The same file again under another letter case: the last copy is taken.
                new { path = "BELV/carvariations.meta", text = variations },
                new { path = "belv/carcols.meta", text = "<CVehicleModelInfoVarGlobal><Kits><Item><kitName>999_belv_modkit</kitName><id value=\"999\" /><kitType>MKT_SPECIAL</kitType><visibleMods /><linkMods /><statMods /><slotNames /><liveryNames /></Item></Kits></CVehicleModelInfoVarGlobal>" },
            },
        };
        // The JSON goes in the "body" field and the texture dictionary in "files" with its file
        // name; Create followed by Commit gives the bytes of an empty dictionary.
        var form = new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(body)), "body" },
            { new ByteArrayContent(YtdEngine.Commit(YtdEngine.Create("belv.ytd"))), "files", "belv.ytd" },
        };
        var response = await host.Client.PostAsync("/api/callsign/save", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The kit name is URL-escaped in the header, so it is unescaped before the comparison.
        Assert.Equal("999_belv_modkit", Uri.UnescapeDataString(response.Headers.GetValues("X-Belvonia-Kit").Single()));
        using var zip = new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        // The ! makes a missing entry throw a NullReferenceException, which fails the test at that
        // point.
        byte[] Entry(string name) { using var s = zip.GetEntry(name)!.Open(); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }

        // The expected model name is the same as the .yft file read back below.
        Assert.Contains("<modelName>pd_msign_1</modelName>", Encoding.UTF8.GetString(Entry("belv/carcols.meta")));
        // Order makes the comparison independent of the dictionary's storage order; exactly two
        // textures must be present.
        var textures = YtdEngine.Inspect(YtdEngine.Open(Entry("belv.ytd"), "belv.ytd")).Select(t => t.Name).Order();
        Assert.Equal(["blank_normal", "numbers"], textures);

        var read = new MultipartFormDataContent { { new ByteArrayContent(Entry("belv/callsign/pd_msign_1.yft")), "files", "pd_msign_1.yft" } };
        // The status is not checked; a failed read shows up as a parse error or a missing "parts"
        // property.
        using var json = JsonDocument.Parse(await (await host.Client.PostAsync("/api/callsign/read", read)).Content.ReadAsStringAsync());
        var part = Assert.Single(json.RootElement.GetProperty("parts").EnumerateArray());
        Assert.Equal(("m", "1", "numbers", 6), (part.GetProperty("slot").GetString(), part.GetProperty("glyph").GetString(),
            part.GetProperty("atlas").GetString(), part.GetProperty("indices").GetArrayLength()));
    }
}
