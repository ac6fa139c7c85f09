using System.Net;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using Xunit;

namespace Belvonia.Tools.Tests;

// The safety routes, hosted through MapSafety on a TestServer over the converter's car opened in a
// strip session with its ytd.
public class SafetyTests
{
    const string Variations = """
        <?xml version="1.0" encoding="UTF-8"?>
        <CVehicleModelInfoVariation>
          <variationData>
            <Item>
              <modelName>car</modelName>
              <colors />
              <kits />
              <windowsWithExposedEdges />
              <plateProbabilities />
              <lightSettings value="0" />
              <sirenSettings value="0" />
            </Item>
          </variationData>
        </CVehicleModelInfoVariation>
        """;

    // A 0.2 x 0.1 red lamp on the roof facing up.
    static object Lamp(int siren) => new
    {
        siren, colour = "#FF0000", sequencer = 0xAAAA0000u, direction = "up", bone = "chassis",
        positions = new[] { -0.1f, 0, 1.5f, 0.1f, 0, 1.5f, 0.1f, 0.1f, 1.5f, -0.1f, 0.1f, 1.5f },
        normals = new[] { 0, 0, 1f, 0, 0, 1f, 0, 0, 1f, 0, 0, 1f },
        indices = new[] { 0, 1, 2, 0, 2, 3 },
    };

    static async Task<(TestHost, Guid)> Open(byte[]? yft = null)
    {
        var host = await TestHost.Start(app => app.MapSafety());
        var session = host.Get<StripSessionStore>().Open(new LiveryUpload("car.yft", LiveryFileKind.Yft, yft ?? StripJobsTests.Car.Yft), null,
            [("car.ytd", StripJobsTests.Car.Ytd)], host.Get<SharedTextureStore>().Textures);
        return (host, session.Id);
    }

    static Task<HttpResponseMessage> Save(TestHost host, Guid id, string json)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(json)), "json", "save.json" } };
        return host.Client.PostAsync($"/api/safety/{id}/save", form);
    }

    static async Task<JsonElement> Json(HttpResponseMessage response) => JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    // The saved files, by path.
    static Dictionary<string, byte[]> Changed(JsonElement json) => json.GetProperty("changed").EnumerateArray()
        .ToDictionary(c => c.GetProperty("path").GetString()!, c => Convert.FromBase64String(c.GetProperty("data").GetString()!));

    [Fact]
    public async Task LimitsReportTwentySirens()
    {
        await using var host = await TestHost.Start(app => app.MapSafety());
        Assert.Equal(20, (await Json(await host.Client.GetAsync("/api/safety/limits"))).GetProperty("sirens").GetInt32());
    }

    // safety-save: the lamp lands on a siren1 bone in the yft, its colour in the ytd, and the car
    // gets siren settings of its own in a new carcols.meta.
    [Fact]
    public async Task SaveReturnsTheCarFilesWithTheLamp()
    {
        var (host, id) = await Open();
        await using var _ = host;
        var saved = await Save(host, id, JsonSerializer.Serialize(new
        {
            lights = new[] { Lamp(1) },
            metas = new[] { new { path = "data/carvariations.meta", text = Variations } },
        }));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var json = await Json(saved);
        Assert.Equal(1, json.GetProperty("lights").GetInt32());
        Assert.Contains(json.GetProperty("warnings").EnumerateArray(), w => w.GetString()!.Contains("car_hi.yft"));
        var changed = Changed(json);

        var yft = LiveryEngine.Load(changed["car.yft"], "car.yft");
        Assert.Contains(yft.Fragment.Drawable.Skeleton.Bones.Items, b => b.Name == "siren1");
        var ytd = RpfFile.GetResourceFile<YtdFile>(changed["car.ytd"]);
        Assert.Contains(ytd.TextureDict.Textures.data_items, t => t.Name == "belvonia_siren_ff0000");
        Assert.Contains("<sirenSettings value=\"100\"", Encoding.UTF8.GetString(changed["data/carvariations.meta"]));
        Assert.Contains(changed.Keys, k => k.EndsWith("carcols.meta"));
    }

    // A rigid car has no model on the new siren bone: the lamp goes into a new model that takes
    // its vertex layout from the car's other models.
    [Fact]
    public async Task SavePutsTheLampOfARigidCarInANewModel()
    {
        var rigid = LiveryEngine.Load(StripJobsTests.Car.Yft, "car.yft");
        foreach (var model in rigid.Fragment.Drawable.DrawableModels.High) model.HasSkin = 0;
        var (host, id) = await Open(rigid.Save());
        await using var _ = host;
        var saved = await Save(host, id, JsonSerializer.Serialize(new { lights = new[] { Lamp(1) } }));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var yft = LiveryEngine.Load(Changed(await Json(saved))["car.yft"], "car.yft");
        var siren = Array.FindIndex(yft.Fragment.Drawable.Skeleton.Bones.Items, b => b.Name == "siren1");
        Assert.Contains(yft.Fragment.Drawable.DrawableModels.High, m => m.BoneIndex == siren && m.Geometries.Length == 1);
    }

    // The save's refusals: an ended session, a broken payload, no lights, and a lamp the engine won't take.
    [Fact]
    public async Task SaveRefusesWhatItCannotSave()
    {
        var (host, id) = await Open();
        await using var _ = host;
        var ended = await Save(host, Guid.NewGuid(), "{}");
        Assert.Equal((HttpStatusCode.NotFound, "Strip session not found."), (ended.StatusCode, (await Json(ended)).GetProperty("error").GetString()));
        Assert.StartsWith("Invalid save payload: ", (await Json(await Save(host, id, "{lights:"))).GetProperty("error").GetString());
        Assert.Equal("No safety lights to save.", (await Json(await Save(host, id, "{\"lights\":[]}"))).GetProperty("error").GetString());
        var range = await Save(host, id, JsonSerializer.Serialize(new { lights = new[] { Lamp(21) } }));
        Assert.Equal("Siren 21 is out of range (1–20).", (await Json(range)).GetProperty("error").GetString());
    }
}
