using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Core;
using Belvonia.Tools.Server;
using Xunit;

namespace Belvonia.Tools.Tests;

// The callsign save over a batch of cars, the unit signs' save and read, and the save routes'
// refusals, through MapCallsign and MapUnit on a TestServer. (One callsign car, its read and the
// atlases are in CallsignTests.)
public class SignSaveTests
{
    // A 0.1 x 0.1 quad facing up, its UVs over the first glyph's corner.
    static object Quad(string slot, string glyph, string atlas, string? bone = null, float x = 0) => new
    {
        slot, glyph, atlas, bone,
        positions = new[] { x, 1, 0.5f, x + 0.1f, 1, 0.5f, x + 0.1f, 1, 0.6f, x, 1, 0.6f },
        normals = new float[] { 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0 },
        uvs = new[] { 0.05f, 0.9f, 0.12f, 0.9f, 0.12f, 0.1f, 0.05f, 0.1f },
        indices = new[] { 0, 1, 2, 0, 2, 3 },
    };

    static Task<HttpResponseMessage> Save(TestHost host, string route, object body, params (string Name, byte[] Data)[] files)
    {
        var form = new MultipartFormDataContent { { new StringContent(JsonSerializer.Serialize(body)), "body" } };
        foreach (var (name, data) in files) form.Add(new ByteArrayContent(data), "files", name);
        return host.Client.PostAsync(route, form);
    }

    static Dictionary<string, byte[]> Unzip(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        return archive.Entries.ToDictionary(e => e.FullName, e =>
        {
            using var data = new MemoryStream();
            e.Open().CopyTo(data);
            return data.ToArray();
        });
    }

    static string Header(HttpResponseMessage response, string name) => Uri.UnescapeDataString(response.Headers.GetValues(name).Single());

    // Two cars in one zip: the first car's kit keeps its part when the second car's kit is made in
    // the same carcols.meta, and each car's parts land beside its own yft.
    [Fact]
    public async Task CallsignSave_TwoCarsShareTheMetasAndEachGetsItsKit()
    {
        await using var host = await TestHost.Start(app => app.MapCallsign());
        var body = new
        {
            cars = new[]
            {
                new { model = "alpha", prefix = "AL", colour = "#00ff00", paint = (int?)0, parts = new[] { Quad("m", "1", "numbers") } },
                new { model = "bravo", prefix = "BR", colour = "#ffffff", paint = (int?)null, parts = new[] { Quad("r", "2", "numbers"), Quad("l", "u", "units") } },
            },
            metas = new[]
            {
                new { path = "data/carvariations.meta", text = "<CVehicleModelInfoVariation><variationData><Item><modelName>alpha</modelName><kits><Item>901_alpha_modkit</Item></kits></Item><Item><modelName>bravo</modelName><kits /></Item></variationData></CVehicleModelInfoVariation>" },
                new { path = "data/carcols.meta", text = "<CVehicleModelInfoVarGlobal><Kits><Item><kitName>901_alpha_modkit</kitName><id value=\"901\" /><kitType>MKT_SPECIAL</kitType><visibleMods /><linkMods /><statMods /><slotNames /><liveryNames /></Item></Kits></CVehicleModelInfoVarGlobal>" },
            },
            paths = new Dictionary<string, string> { ["bravo.yft"] = "stream/bravo/bravo.yft", ["alpha.ytd"] = "stream/alpha/alpha.ytd" },
        };
        var response = await Save(host, "/api/callsign/save", body, ("alpha.ytd", YtdEngine.Commit(YtdEngine.Create("alpha.ytd"))));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("callsign.zip", response.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal(("2", "2"), (Header(response, "X-Belvonia-Cars"), Header(response, "X-Belvonia-Parts")));

        var files = Unzip(await response.Content.ReadAsByteArrayAsync());
        // l with a letter is no callsign mod, so bravo gets one part; no ytd of bravo was sent.
        Assert.Equal(["alpha/callsign/al_msign_1.yft", "data/carcols.meta", "data/carvariations.meta", "stream/alpha/alpha.ytd", "stream/bravo/callsign/br_rsign_2.yft"],
            files.Keys.Order(StringComparer.Ordinal));
        var kits = Header(response, "X-Belvonia-Kit").Split(", ");
        Assert.Equal("901_alpha_modkit", kits[0]);
        Assert.Contains($"<Item>{kits[1]}</Item>", Encoding.UTF8.GetString(files["data/carvariations.meta"]));

        var carcols = System.Xml.Linq.XDocument.Parse(Encoding.UTF8.GetString(files["data/carcols.meta"]));
        string Mods(string kit) => string.Join(",", carcols.Descendants("kitName").Single(k => k.Value == kit).Parent!
            .Element("visibleMods")!.Elements("Item").Select(i => i.Element("modelName")!.Value));
        Assert.Equal("al_msign_1", Mods(kits[0]));
        Assert.Equal("br_rsign_2", Mods(kits[1]));
        Assert.Contains("bravo: Add bravo.ytd so the numbers and units textures go into it; the parts read them from the car.",
            Header(response, "X-Belvonia-Notes").Split('\n'));
    }

    // unit-save for one car with no metas: a second bone's piece is linked to the first, the
    // tuning list goes out as unit_visibleMods.xml and a new ytd carries the names texture. Read
    // gives back the unit, not its linked piece.
    [Fact]
    public async Task UnitSave_LinksTheSecondDoorsPieceAndReadGivesBackTheUnit()
    {
        await using var host = await TestHost.Start(app => app.MapUnit());
        var body = new
        {
            cars = new[] { new { model = "belv", prefix = "PD", colour = "#2040ff", paint = 0, parts = new[] { Quad("u", "k9", "names", "door_dside_f"), Quad("u", "k9", "names", "Door_PSide_F", 0.5f) } } },
            metas = Array.Empty<object>(),
            paths = new Dictionary<string, string>(),
        };
        var response = await Save(host, "/api/unit/save", body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("belv_unit.zip", response.Content.Headers.ContentDisposition!.FileName);
        var files = Unzip(await response.Content.ReadAsByteArrayAsync());
        Assert.Equal(["belv.ytd", "belv/unit/pd_unit_k9.yft", "belv/unit/pd_unit_k9_pf.yft", "unit_visibleMods.xml"], files.Keys.Order(StringComparer.Ordinal));

        var mods = System.Xml.Linq.XDocument.Parse("<r>" + Encoding.UTF8.GetString(files["unit_visibleMods.xml"]) + "</r>").Root!;
        var unit = Assert.Single(mods.Element("visibleMods")!.Elements("Item"));
        Assert.Equal(("pd_unit_k9", "door_dside_f", "pd_unit_k9_pf"),
            (unit.Element("modelName")!.Value, unit.Element("bone")!.Value, unit.Element("linkedModels")!.Element("Item")!.Value));
        Assert.Equal("door_pside_f", mods.Element("linkMods")!.Element("Item")!.Element("bone")!.Value);
        Assert.Equal(["blank_normal", "names"], YtdEngine.Inspect(YtdEngine.Open(files["belv.ytd"], "belv.ytd")).Select(t => t.Name).Order());

        var read = new MultipartFormDataContent
        {
            { new ByteArrayContent(files["belv/unit/pd_unit_k9_pf.yft"]), "files", "pd_unit_k9_pf.yft" },
            { new ByteArrayContent(files["belv/unit/pd_unit_k9.yft"]), "files", "pd_unit_k9.yft" },
        };
        using var json = JsonDocument.Parse(await (await host.Client.PostAsync("/api/unit/read", read)).Content.ReadAsStringAsync());
        var part = Assert.Single(json.RootElement.GetProperty("parts").EnumerateArray());
        Assert.Equal(("k9", "names", 4, 6), (part.GetProperty("glyph").GetString(), part.GetProperty("atlas").GetString(),
            part.GetProperty("positions").GetArrayLength() / 3, part.GetProperty("indices").GetArrayLength()));
    }

    // A body that isn't a form has nothing to save; a form whose cars have no model has no car.
    [Theory]
    [InlineData("/api/callsign/save", false, "Nothing to save.")]
    [InlineData("/api/callsign/save", true, "Place a plate on a car first.")]
    [InlineData("/api/unit/save", false, "Nothing to save.")]
    [InlineData("/api/unit/save", true, "Place a sign on a car first.")]
    public async Task SaveRefusesNoFormAndNoCar(string route, bool form, string error)
    {
        await using var host = await TestHost.Start(app => { app.MapCallsign(); app.MapUnit(); });
        var response = form
            ? await Save(host, route, new { cars = new[] { new { model = " ", parts = new[] { Quad("m", "1", "numbers") } } } })
            : await host.Client.PostAsync(route, new StringContent("{}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(error, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }
}
