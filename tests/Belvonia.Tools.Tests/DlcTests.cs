/*
 * Runs the DLC-pack routes on a test host. Each test builds an RPF pack in memory with RpfWriter
 * and posts it as multipart to /api/dlc. It then reads the JSON report, or uses the returned id to
 * call inspect, build or delete. Sessions opened through Open are recorded and deleted in
 * DisposeAsync before the host is disposed. Drop alone records nothing, so it is used for uploads
 * that are expected to be refused. The "GameKeys" collection keeps xUnit from running this class
 * in parallel with other classes in that collection.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using Xunit;

namespace Belvonia.Tools.Tests;

/// <summary>The dlc-* jobs through DlcEndpoints.MapDlc on a test server, on a pack written here.</summary>
[Collection("GameKeys")]
public sealed class DlcTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit calls before each test on a fresh instance.
    /// </summary>
    private TestHost host = null!;
    private HttpClient client = null!;
    private readonly List<string> opened = new();

    public async Task InitializeAsync()
    {
        host = await TestHost.Start(app => app.MapDlc());
        client = host.Client;
    }

    public async Task DisposeAsync()
    {
        // Delete replies aren't checked, so a session the test already closed can be deleted again
        // here without failing.
        foreach (string id in opened) await client.DeleteAsync($"/api/dlc/{id}");
        await host.DisposeAsync();
    }

    /// <summary>A resource payload standing in for a model: only its bytes travel, nothing parses them.</summary>
    private static byte[] Rsc(uint version, string body) =>
        ResourceBuilder.AddResourceHeader(new RpfResourceFileEntry { Version = version, SystemFlags = 1, GraphicsFlags = 2 }, ResourceBuilder.Compress(Encoding.UTF8.GetBytes(body)));

    /// <summary>A car pack: setup, content listing, metas, a nested archive with the models, and American names.</summary>
    private static RpfWriter Pack(uint encryption = (uint)RpfEncryption.OPEN)
    {
        // The inner archive holds the models. Version 162 on the .yft entries is what the build
        // test reads back in the header. belvcar_hi.yft and belvcar.ytd are what the open test
        // expects reported as hi and ytd.
        var models = new RpfWriter()
            .Resource("belvcar.yft", Rsc(162, "model"))
            .Resource("belvcar_hi.yft", Rsc(162, "model hi"))
            .Resource("belvcar.ytd", Rsc(13, "textures"));
        // deviceName dlc_belvcar is the prefix the content.xml paths use, and handlingName BELVCAR
        // matches handlingId. The gxt2 pairs belvcar with "Belvonia Cruiser" and belv with
        // "Belvonia", texts the tests expect back under BELVCAR and BELV. setup2.xml starts with a
        // byte-order mark, and it and handling.meta are stored uncompressed.
        return new RpfWriter { Encryption = encryption }
            .Text("setup2.xml", "\uFEFF<SSetupData><deviceName>dlc_belvcar</deviceName></SSetupData>", compress: false)
            .Text("content.xml", "<CDataFileMgr__ContentsOfDataFileXml><dataFiles>"
                + "<Item><filename>dlc_belvcar:/%PLATFORM%/data/vehicles.meta</filename><fileType>VEHICLE_METADATA_FILE</fileType></Item>"
                + "<Item><filename>dlc_belvcar:/%PLATFORM%/data/handling.meta</filename><fileType>HANDLING_FILE</fileType></Item>"
                + "</dataFiles></CDataFileMgr__ContentsOfDataFileXml>")
            .Text("x64/data/vehicles.meta", "<CVehicleModelInfo__InitDataList><InitDatas><Item><modelName>belvcar</modelName>"
                + "<handlingId>BELVCAR</handlingId><gameName>BELVCAR</gameName><vehicleMakeName>BELV</vehicleMakeName></Item></InitDatas></CVehicleModelInfo__InitDataList>")
            .Text("x64/data/handling.meta", "<Item><handlingName>BELVCAR</handlingName></Item>", compress: false)
            .File("x64/data/lang/american/global.gxt2", RpfWriter.Gxt2(("belvcar", "Belvonia Cruiser"), ("belv", "Belvonia")), compress: true)
            .Archive("x64/levels/gta5/vehicles/belvcar.rpf", models);
    }

    /// <summary>
    /// Adds each copy's file part and its "paths" part in turn, both copies under the same path.
    /// Returns the reply without checking its status or recording an id.
    /// </summary>
    private async Task<HttpResponseMessage> Drop(RpfWriter pack, int copies = 1, bool merge = false)
    {
        var form = new MultipartFormDataContent();
        for (int i = 0; i < copies; i++)
        {
            // ToArray is called once per copy, so each part gets its own bytes.
            form.Add(new ByteArrayContent(pack.ToArray()), "files", "dlc.rpf");
            form.Add(new StringContent("dlcpacks/belvcar/dlc.rpf"), "paths");
        }
        // The merge field is sent only when true; otherwise it is left out of the form.
        if (merge) form.Add(new StringContent("true"), "merge");
        return await client.PostAsync("/api/dlc", form);
    }

    /// <summary>Drops the pack(s); the session is closed again when the test ends.</summary>
    private async Task<JsonElement> Open(RpfWriter? pack = null, int copies = 1, bool merge = false)
    {
        // Asserts 200 before reading the id, so a refused upload fails here rather than leaving a
        // session to clean up.
        var res = await Drop(pack ?? Pack(), copies, merge);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        JsonElement body = await res.Content.ReadFromJsonAsync<JsonElement>();
        opened.Add(body.GetProperty("id").GetString()!);
        return body;
    }

    private async Task<string> OpenId() => (await Open()).GetProperty("id").GetString()!;

    [Fact]
    public async Task DlcOpen_ReadsTheOpenPack()
    {
        JsonElement report = (await Open()).GetProperty("report");

        JsonElement pack = report.GetProperty("packs")[0];
        Assert.Equal("belvcar", pack.GetProperty("name").GetString());
        Assert.Equal("OPEN", pack.GetProperty("encryption").GetString());
        // The model from the nested archive maps to belvcar/stream and the meta from x64/data maps
        // to belvcar/data.
        var targets = report.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("target").GetString()).ToList();
        Assert.Contains("belvcar/stream/belvcar.yft", targets);
        Assert.Contains("belvcar/data/vehicles.meta", targets);
        JsonElement car = Assert.Single(report.GetProperty("cars").EnumerateArray());
        Assert.Equal("Belvonia Cruiser", car.GetProperty("text").GetString());
        // All three flags must hold, from belvcar_hi.yft, belvcar.ytd and the handling entry named
        // BELVCAR.
        Assert.True(car.GetProperty("hi").GetBoolean() && car.GetProperty("ytd").GetBoolean() && car.GetProperty("handling").GetBoolean());
        // Only "bad" issues fail the test; warnings are allowed.
        Assert.DoesNotContain(report.GetProperty("issues").EnumerateArray(), i => i.GetProperty("level").GetString() == "bad");
    }

    [Fact]
    public async Task DlcInspect_AppliesNameAndTexts()
    {
        string id = await OpenId();
        // The name "belvonia cars" is expected back as belvonia_cars. The text for BELVCAR is
        // replaced, while BELV keeps the gxt2 text.
        var res = await client.PostAsJsonAsync($"/api/dlc/{id}/inspect", new { name = "belvonia cars", merge = false, texts = new Dictionary<string, string> { ["BELVCAR"] = "Cruiser GT" } });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        JsonElement report = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("belvonia_cars", report.GetProperty("name").GetString());
        // One AddTextEntry line per name, each ending in \n, with the overridden text first.
        Assert.Equal("AddTextEntry('BELVCAR', 'Cruiser GT')\nAddTextEntry('BELV', 'Belvonia')\n", report.GetProperty("names").GetString());
    }

    [Fact]
    public async Task DlcBuild_ZipsTheResource()
    {
        string id = await OpenId();
        var res = await client.PostAsJsonAsync($"/api/dlc/{id}/build", new { merge = false });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // The resource name comes back in this response header as well as being the zip's top
        // folder.
        Assert.Equal("belvcar", res.Headers.GetValues("X-Belvonia-Resource").Single());
        using var zip = new ZipArchive(new MemoryStream(await res.Content.ReadAsByteArrayAsync()));
        string Read(string name) { using var r = new StreamReader(zip.GetEntry(name)!.Open()); return r.ReadToEnd(); }

        // The model comes back as a standalone resource: header rebuilt from the entry, payload intact.
        byte[] yft = new BinaryReader(zip.GetEntry("belvcar/stream/belvcar.yft")!.Open()).ReadBytes(1 << 16);
        // The first four header words: a fixed first word, then version 162 and flags 1 and 2, as
        // Rsc wrote them.
        Assert.Equal(new uint[] { 0x37435352, 162, 1, 2 }, Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(yft, i * 4)));
        // After the 16 header bytes comes raw deflate data. It must inflate to "model", the body
        // of belvcar.yft rather than belvcar_hi.yft.
        using (var body = new StreamReader(new DeflateStream(new MemoryStream(yft, 16, yft.Length - 16), CompressionMode.Decompress)))
            Assert.Equal("model", body.ReadToEnd());
        Assert.StartsWith("<CVehicleModelInfo__InitDataList>", Read("belvcar/data/vehicles.meta"));
        string manifest = Read("belvcar/fxmanifest.lua");
        // HANDLING_FILE is listed before VEHICLE_METADATA_FILE, the reverse of the order in
        // content.xml.
        Assert.Contains("data_file 'HANDLING_FILE' 'data/handling.meta'\ndata_file 'VEHICLE_METADATA_FILE' 'data/vehicles.meta'\n", manifest);
        Assert.Contains("client_script 'vehicle_names.lua'", manifest);
        Assert.Equal("AddTextEntry('BELVCAR', 'Belvonia Cruiser')\nAddTextEntry('BELV', 'Belvonia')\n", Read("belvcar/vehicle_names.lua"));
        // The gxt2 is not shipped; its names reach the game through vehicle_names.lua instead.
        Assert.Null(zip.GetEntry("belvcar/stream/global.gxt2"));
    }

    [Fact]
    public async Task DlcClose_ForgetsTheSession()
    {
        string id = await OpenId();
        // Delete gives 204, and the same id then gets 404 from inspect.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/dlc/{id}")).StatusCode);
        var res = await client.PostAsJsonAsync($"/api/dlc/{id}/inspect", new { merge = false });
        Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
    }

    [Fact]
    public async Task DlcOpen_MergedPacks_GetOwnFoldersAndClashIssues()
    {
        // Two identical packs with the same path, merged into one resource named vehicles.
        JsonElement report = (await Open(copies: 2, merge: true)).GetProperty("report");
        Assert.Equal("vehicles", report.GetProperty("name").GetString());
        // The second pack is named with a _2 suffix, and its files go under that name's own
        // folders below.
        Assert.Equal(new[] { "belvcar", "belvcar_2" }, report.GetProperty("packs").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        var targets = report.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("target").GetString()).ToList();
        Assert.Contains("vehicles/stream/belvcar_2/belvcar.yft", targets);
        Assert.Contains("vehicles/data/belvcar_2/vehicles.meta", targets);
        var bad = report.GetProperty("issues").EnumerateArray().Where(i => i.GetProperty("level").GetString() == "bad").Select(i => i.GetProperty("text").GetString()).ToList();
        // Both packs define belvcar and stream belvcar.yft, so each clash gives a "bad" issue with
        // this exact text.
        Assert.Contains("belvcar is defined 2 times: rename one of them (Rename car tool).", bad);
        Assert.Contains("vehicles: two packs both stream belvcar.yft; the game uses only one of them.", bad);
    }

    [Fact]
    public async Task DlcOpen_UnreadableNestedArchive_IsAWarning()
    {
        // An entry named .rpf that holds plain text gives a warning naming the outer pack. The one
        // car is still read and the reply is still 200.
        JsonElement report = (await Open(Pack().File("x64/levels/gta5/broken.rpf", "not an archive"u8.ToArray()))).GetProperty("report");
        Assert.Contains(report.GetProperty("issues").EnumerateArray(), i => i.GetProperty("level").GetString() == "warn"
            && i.GetProperty("text").GetString() == "Part of dlcpacks/belvcar/dlc.rpf couldn't be read: Not an RPF7 archive.");
        Assert.Single(report.GetProperty("cars").EnumerateArray());
    }

    [Fact]
    public async Task DlcOpen_EncryptedPackWithoutGame_Is400()
    {
        // Drop is used rather than Open, so the refused upload records no id for cleanup.
        var res = await Drop(Pack((uint)RpfEncryption.AES));
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        string error = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
        // The error starts with the path sent in "paths", followed by a space, and names the
        // encryption.
        Assert.StartsWith("dlcpacks/belvcar/dlc.rpf ", error);
        Assert.Contains("encrypted (AES)", error);
    }

    [Fact]
    public async Task DlcOpen_NotAnArchive_Is400()
    {
        // No "paths" part is sent, so the error names the file by its upload name, dlc.rpf.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.ASCII.GetBytes("not an archive at all")), "files", "dlc.rpf" } };
        var res = await client.PostAsync("/api/dlc", form);
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Equal("dlc.rpf isn't a GTA V RPF archive.", (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }
}
