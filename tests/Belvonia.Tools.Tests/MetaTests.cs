/*
 * Tests the meta tools on one sample car in two ways: through the HTTP routes that MapMeta serves
 * on a TestHost, and by calling MetaDoctor, MetaEditor, MetaSet and TuneEdit directly. Most tests
 * build the car's files with Car, which can edit or drop a file, then use Check to list the
 * problems or Fixed to apply one problem's fix ops and get the changed set back. Find looks up a
 * problem by its exact title, so the titles are what the checks and these tests agree on. xUnit
 * calls InitializeAsync before each test and DisposeAsync after it, so every test gets its own
 * host and client.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Core.Meta;
using Belvonia.Tools.Core.Model;
using Belvonia.Tools.Server;
using Xunit;

namespace Belvonia.Tools.Tests;

// One made-up car, "belcar", with problems planted in its files: a broken number, two flags run
// together, two lod distances, a misspelt class, a paint index past the end, a manifest without
// game, and a carcols.meta the manifest doesn't load.
public sealed class MetaTests : IAsyncLifetime
{
    /// <summary>
    /// Each path keeps the car folder as its prefix. Car finds a file by what follows the last
    /// slash, so a bare name such as carcols.meta reaches CarcolsPath.
    /// </summary>
    private const string VehiclesPath = "belcar/data/vehicles.meta";
    private const string CarcolsPath = "belcar/data/carcols.meta";

    /// <summary>
    /// Tests edit this text by replacing exact substrings. If the spacing or a value here changes,
    /// a Replace can match nothing and leave the file as it was.
    /// </summary>
    private const string Vehicles = """
        <?xml version="1.0" encoding="UTF-8"?>
        <CVehicleModelInfo__InitDataList>
          <residentTxd>vehshare</residentTxd>
          <InitDatas>
            <Item>
              <modelName>belcar</modelName>
              <txdName>belcar</txdName>
              <handlingId>BELCAR</handlingId>
              <gameName>BELCAR</gameName>
              <vehicleMakeName>BELVO</vehicleMakeName>
              <layout>LAYOUT_STANDARD</layout>
              <wheelScale value="0,5" />
              <lodDistances content="float_array">
                15.000000
                30.000000
              </lodDistances>
              <flags>FLAG_SPORTSFLAG_RICH_CAR FLAG_PARKING_SENSORS</flags>
              <type>VEHICLE_TYPE_CAR</type>
              <plateType>VPT_FRONT_AND_BACK_PLATES</plateType>
              <vehicleClass>VC_SPROT</vehicleClass>
              <wheelType>VWT_SPORT</wheelType>
            </Item>
          </InitDatas>
        </CVehicleModelInfo__InitDataList>
        """;

    /// <summary>
    /// The kit name here matches the kitName in Carcols, so the kit counts as present. One test
    /// changes the lightSettings 1 and sirenSettings 0 values to 77 and 5.
    /// </summary>
    private const string Variations = """
        <?xml version="1.0" encoding="UTF-8"?>
        <CVehicleModelInfoVariation>
          <variationData>
            <Item>
              <modelName>belcar</modelName>
              <colors>
                <Item>
                  <indices content="char_array">
                    0
                    200
                  </indices>
                  <liveries />
                </Item>
              </colors>
              <kits>
                <Item>4321_belcar_modkit</Item>
              </kits>
              <lightSettings value="1" />
              <sirenSettings value="0" />
            </Item>
          </variationData>
        </CVehicleModelInfoVariation>
        """;

    /// <summary>
    /// This single row's handlingName equals the car's handlingId, so the handling lookup succeeds
    /// until a test renames or removes the row.
    /// </summary>
    private const string Handling = """
        <?xml version="1.0" encoding="UTF-8"?>
        <CHandlingDataMgr>
          <HandlingData>
            <Item type="CHandlingData">
              <handlingName>BELCAR</handlingName>
              <fMass value="1500.000000" />
            </Item>
          </HandlingData>
        </CHandlingDataMgr>
        """;

    /// <summary>
    /// The empty Lights element and the closing Kits tag are the anchors that tests replace with
    /// their own lights, wheels and kits.
    /// </summary>
    private const string Carcols = """
        <?xml version="1.0" encoding="UTF-8"?>
        <CVehicleModelInfoVarGlobal>
          <Kits>
            <Item>
              <kitName>4321_belcar_modkit</kitName>
              <id value="4321" />
              <kitType>MKT_SPECIAL</kitType>
              <visibleMods />
              <linkMods />
              <statMods />
              <slotNames />
            </Item>
          </Kits>
          <Lights />
        </CVehicleModelInfoVarGlobal>
        """;

    /// <summary>
    /// The manifest has no game line and nothing for carcols.meta, and its data_file lines double
    /// as Replace anchors.
    /// </summary>
    private const string Manifest = """
        fx_version 'cerulean'

        files {
          'data/vehicles.meta',
          'data/handling.meta',
          'data/carvariations.meta',
        }

        data_file 'VEHICLE_METADATA_FILE' 'data/vehicles.meta'
        data_file 'HANDLING_FILE' 'data/handling.meta'
        data_file 'VEHICLE_VARIATION_FILE' 'data/carvariations.meta'
        """;

    // The car's five files; each edit swaps text in the file with that name, and a file whose
    // name is given with a null Old is left out.
    private static MetaFileText[] Car(params (string Name, string? Old, string? New)[] edits)
    {
        // The list is built fresh on every call, so one test's edits never reach another test.
        var files = new List<MetaFileText>
        {
            new(VehiclesPath, Vehicles), new("belcar/data/carvariations.meta", Variations),
            new("belcar/data/handling.meta", Handling), new(CarcolsPath, Carcols), new("belcar/fxmanifest.lua", Manifest),
        };
        // Edits run in the order given, so a later edit on the same file works on the text that an
        // earlier edit produced.
        foreach (var (name, old, replacement) in edits)
        {
            // When no path ends with the name, FindIndex returns -1 and both RemoveAt and the
            // indexer throw. A misspelt file name therefore fails the test.
            var i = files.FindIndex(f => f.Path.EndsWith("/" + name));
            // Removing a file shifts the later indices, which does no harm because each edit looks
            // up its file again.
            if (old is null) files.RemoveAt(i);
            else files[i] = files[i] with { Text = files[i].Text.Replace(old, replacement) };
        }
        return files.ToArray();
    }

    /// <summary>
    /// Each call builds a new MetaSet from the files, so a check here never sees fixes applied to
    /// another set.
    /// </summary>
    private static MetaProblem[] Check(params MetaFileText[] files) => MetaDoctor.Check(new MetaSet(files));

    /// <summary>
    /// SingleOrDefault also throws when two problems share a title, so a duplicated problem fails
    /// the test as well.
    /// </summary>
    private static MetaProblem Find(MetaProblem[] problems, string title) =>
        problems.SingleOrDefault(p => p.Title == title) ?? throw new Xunit.Sdk.XunitException($"No problem \"{title}\" in: {string.Join(" | ", problems.Select(p => p.Title))}");

    /// <summary>
    /// Checks the set, picks the problem by its title and applies its fix ops to that same set in
    /// place. A problem whose Fix is null would throw here, which is why tests read such problems
    /// through Check instead.
    /// </summary>
    private static MetaSet Fixed(MetaFileText[] files, string title)
    {
        var set = new MetaSet(files);
        MetaEditor.Apply(set, Find(MetaDoctor.Check(set), title).Fix.Ops);
        return set;
    }

    /// <summary>
    /// Looks up a document by its bare file name rather than its path, so it expects one document
    /// per name.
    /// </summary>
    private static string TextOf(MetaSet set, string name) => set.Docs.Single(d => d.Name == name).Text;

    // ----- the routes -------------------------------------------------------

    private TestHost host = null!;
    private HttpClient client = null!;

    public async Task InitializeAsync()
    {
        // The host serves only the meta routes, and the tests talk to it through its client.
        host = await TestHost.Start(app => app.MapMeta());
        client = host.Client;
    }

    public async Task DisposeAsync() => await host.DisposeAsync();

    /// <summary>
    /// Checks the status before reading the body, then parses the body as JSON. Error replies are
    /// read the same way, so they must also be JSON objects.
    /// </summary>
    private async Task<JsonElement> Post(string route, object body, HttpStatusCode status = HttpStatusCode.OK)
    {
        var response = await client.PostAsJsonAsync(route, body);
        Assert.Equal(status, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Collects each problem's title from the report part of a response.
    /// </summary>
    private static string[] Titles(JsonElement report) =>
        report.GetProperty("problems").EnumerateArray().Select(p => p.GetProperty("title").GetString()!).ToArray();

    [Fact]
    public async Task Knowledge_ServesTheGameTables()
    {
        // The knowledge table must give 13 wheel types and as many classes as
        // GameKnowledge.Classes, must include FLAG_HAS_LIVERY, must give modelName no list of
        // allowed values, and must serve the stat mods as XML text.
        var kb = await client.GetFromJsonAsync<JsonElement>("/api/meta/knowledge");
        Assert.Equal(13, kb.GetProperty("wheelTypes").GetArrayLength());
        Assert.Equal(GameKnowledge.Classes.Length, kb.GetProperty("classes").GetArrayLength());
        Assert.Contains(kb.GetProperty("flags").EnumerateArray(), f => f.GetProperty("name").GetString() == "FLAG_HAS_LIVERY");
        Assert.False(kb.GetProperty("vehicleFields").GetProperty("modelName").TryGetProperty("values", out _));
        Assert.StartsWith("<statMods>", kb.GetProperty("statMods").GetString());
    }

    [Fact]
    public async Task Analyze_FindsThePlantedProblems()
    {
        // The car goes unedited, so all the planted problems should appear in one report.
        var titles = Titles((await Post("/api/meta/analyze", new { files = Car() })).GetProperty("report"));
        Assert.Contains("Broken number in <wheelScale>", titles);
        Assert.Contains("Unknown flag FLAG_SPORTSFLAG_RICH_CAR", titles);
        Assert.Contains("lodDistances has 2 values", titles);
        Assert.Contains("Unknown class VC_SPROT", titles);
        Assert.Contains("Color index out of range", titles);
        Assert.Contains("Missing game", titles);
        Assert.Contains("carcols.meta isn't in files {} and has no data_file", titles);
    }

    [Fact]
    public async Task Apply_EditsAndFixes_AndTheFixedProblemIsGone()
    {
        var report = (await Post("/api/meta/analyze", new { files = Car() })).GetProperty("report");
        // The fix op is taken from the JSON report and sent back unchanged, which shows that apply
        // accepts a fix as analyze serializes it.
        var classFix = report.GetProperty("problems").EnumerateArray().Single(p => p.GetProperty("title").GetString() == "Unknown class VC_SPROT").GetProperty("fix").GetProperty("ops")[0];
        // The sample has no dirtLevelMax, so this op has to insert a new element.
        var edit = new { op = "set", model = "belcar", field = "dirtLevelMax", value = "0.300000" };

        var result = await Post("/api/meta/apply", new { files = Car(), ops = new object[] { edit, classFix } });

        var changed = result.GetProperty("changed").EnumerateArray().ToArray();
        // Both ops touch only vehicles.meta, so exactly one changed file is expected, carrying its
        // full new text.
        var text = Assert.Single(changed).GetProperty("text").GetString()!;
        Assert.Contains("<vehicleClass>VC_SPORT</vehicleClass>", text);
        // A new field takes the shape and the place the game tables give it.
        Assert.InRange(text.IndexOf("<dirtLevelMax value=\"0.300000\" />"), text.IndexOf("<wheelScale"), text.IndexOf("<lodDistances"));
        // The apply response carries a new report on the edited files, where the fixed class no
        // longer shows.
        Assert.DoesNotContain("Unknown class VC_SPROT", Titles(result.GetProperty("report")));
    }

    [Fact]
    public async Task Zip_PacksEachFileUnderItsPath()
    {
        var response = await client.PostAsJsonAsync("/api/meta/zip", new
        {
            files = new[] { new MetaFileText("\\belcar\\data\\vehicles.meta", Vehicles), new MetaFileText("../outside.meta", "x") },
            name = "bel/car",
        });
        // The slash in the requested name is removed from the download's file name.
        Assert.Equal("belcar.zip", response.Content.Headers.ContentDisposition!.FileName);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        var entry = Assert.Single(zip.Entries);
        Assert.Equal("belcar/data/vehicles.meta", entry.FullName);
        // The entry's content must be byte-for-byte the text that was sent.
        Assert.Equal(Vehicles, new StreamReader(entry.Open()).ReadToEnd());
    }

    [Fact]
    public async Task Routes_RefuseEmptyOversizedAndBadRequests()
    {
        // Posts to analyze, expects 400 Bad Request and returns the error message.
        async Task<string?> Error(object body) => (await Post("/api/meta/analyze", body, HttpStatusCode.BadRequest)).GetProperty("error").GetString();

        Assert.Equal("Add meta files first.", await Error(new { files = Array.Empty<MetaFileText>() }));
        // 401 files is one more than the limit the message states.
        Assert.Equal("Too many files. Up to 400.", await Error(new { files = Enumerable.Range(0, 401).Select(i => new MetaFileText($"{i}.meta", "<a />")) }));
        // The text is one character longer than 16 × 1024 × 1024.
        Assert.Equal("One of the files is too large to be meta.", await Error(new { files = new[] { new MetaFileText("big.meta", new string(' ', 16 * 1024 * 1024 + 1)) } }));
        // The ops array is read by its op field, and an unknown op name is rejected rather than
        // skipped.
        var unknown = await Post("/api/meta/apply", new { files = Car(), ops = new[] { new { op = "nope" } } }, HttpStatusCode.BadRequest);
        Assert.Equal("Unknown edit: nope", unknown.GetProperty("error").GetString());
    }

    // ----- model-tune, as ModelEndpoints calls TuneEdit ----------------------

    [Fact]
    public void Tune_AddsThePartToTheCarsKit()
    {
        // The car already has kit 4321, so only carcols.meta comes back, with the part added to
        // that kit.
        var (files, lines) = TuneEdit.Apply("belcar", "belcar_wing", "belcar_wing", "VMT_SPOILER", "chassis", null, null, Car());

        var carcols = Assert.Single(files);
        Assert.Equal(CarcolsPath, carcols.Path);
        // The returned bytes are decoded as UTF-8 and parsed again through a MetaSet, so the kit
        // is read the same way the tools read it.
        var kit = new MetaSet([new MetaFileText(carcols.Path, System.Text.Encoding.UTF8.GetString(carcols.Data))]).Kits().Single();
        Assert.Equal(["belcar_wing"], kit.Models);
        Assert.Equal(["Added belcar_wing."], lines);
    }

    [Fact]
    public void Tune_MakesAKitWithTheStatModsWhenTheCarHasNone()
    {
        // With carcols.meta dropped, TuneEdit has to create it, and the new kit is expected to
        // carry stat mods such as VMT_ENGINE along with the part.
        var (files, lines) = TuneEdit.Apply("belcar", "belcar_wing", "WING", "VMT_SPOILER", "chassis", null, null, Car(("carcols.meta", null, null)));

        var carcols = System.Text.Encoding.UTF8.GetString(files.Single(f => f.Path == CarcolsPath).Data);
        Assert.StartsWith("Made carcols.meta with kit ", lines[0]);
        Assert.Contains("<type>VMT_ENGINE</type>", carcols);
        Assert.Contains("<modelName>belcar_wing</modelName>", carcols);
        // An unknown mod type throws instead of returning files.
        Assert.Throws<InvalidOperationException>(() => TuneEdit.Apply("belcar", "belcar_wing", "WING", "VMT_NOPE", "chassis", null, null, Car()));
    }

    // ----- file pass ----------------------------------------------------------

    [Fact]
    public void Files_BrokenXmlIsRepaired()
    {
        // The unescaped ampersand stops carcols.meta from parsing, which is reported as an error.
        var broken = Car(("carcols.meta", "<slotNames />", "<slotNames>Bel & Co</slotNames>"));
        Assert.Equal("error", Find(Check(broken), "carcols.meta doesn't load").Severity);

        // The fix escapes the ampersand, so the document loads and the text is kept.
        var set = Fixed(broken, "carcols.meta doesn't load");
        Assert.Null(set.Docs.Single(d => d.Name == "carcols.meta").Error);
        Assert.Contains("Bel &amp; Co", TextOf(set, "carcols.meta"));
    }

    /// <summary>
    /// Each case gives an input and its repaired number: a comma becomes a point, a leading zero is
    /// added, only the first point is kept, a trailing point gets a zero, and text with no digits
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("1,5", "1.5")]
    [InlineData("-.5", "-0.5")]
    [InlineData("1.2.3", "1.23")]
    [InlineData("5.", "5.0")]
    [InlineData("+-", null)]
    public void Files_NumbersAreRepaired(string value, string? expected) => Assert.Equal(expected, MetaDoctor.FixNumber(value));

    [Fact]
    public void Files_BrokenNumberFixSetsTheAttribute()
    {
        // The fix writes the repaired number back into the same value attribute.
        var set = Fixed(Car(), "Broken number in <wheelScale>");
        Assert.Contains("<wheelScale value=\"0.5\" />", TextOf(set, "vehicles.meta"));
    }

    // ----- vehicle pass -------------------------------------------------------

    [Fact]
    public void Vehicles_FlagsRunTogetherAreSplitBackApart()
    {
        // The joined token is split into two known flags that stay ahead of the flag after them.
        var set = Fixed(Car(), "Unknown flag FLAG_SPORTSFLAG_RICH_CAR");
        Assert.Contains("<flags>FLAG_SPORTS FLAG_RICH_CAR FLAG_PARKING_SENSORS</flags>", TextOf(set, "vehicles.meta"));
    }

    [Fact]
    public void Vehicles_DuplicatesMissingFieldsAndUnknownNamesAreReported()
    {
        // Adds a second item whose name differs only in case and which has no other fields. The
        // checks treat it as the same car defined twice.
        var second = "<Item>\n      <modelName>BELCAR</modelName>\n    </Item>\n  </InitDatas>";
        var problems = Check(Car(("vehicles.meta", "</InitDatas>", second),
            ("vehicles.meta", "VPT_FRONT_AND_BACK_PLATES", "VPT_BACK_PLATE"), ("vehicles.meta", "LAYOUT_STANDARD", "LAYOUT_STANDRD")));

        Assert.Equal("error", Find(problems, "BELCAR is defined twice").Severity);
        // When txdName is missing, the offered value is the model name.
        Assert.Equal("Set txdName to BELCAR", Find(problems, "BELCAR has no <txdName>").Fix.Label);
        Assert.Equal("warning", Find(problems, "BELCAR has no vehicleClass").Severity);
        // A near-miss name gets a fix to the closest known value.
        Assert.Equal("Change to VPT_BACK_PLATES", Find(problems, "Unknown plateType VPT_BACK_PLATE").Fix.Label);
        Assert.Equal("Change to LAYOUT_STANDARD", Find(problems, "Layout LAYOUT_STANDRD isn't defined").Fix.Label);
    }

    [Fact]
    public void Vehicles_LocalLayoutsCount()
    {
        var layouts = new MetaFileText("belcar/data/vehiclelayouts.meta",
            "<CVehicleMetadataMgr><VehicleLayoutInfos><Item><Name>LAYOUT_BELCAR</Name></Item></VehicleLayoutInfos></CVehicleMetadataMgr>");
        // A layout defined in a local layouts file counts as defined, but that file then has to be
        // in the manifest.
        var problems = Check([.. Car(("vehicles.meta", "LAYOUT_STANDARD", "LAYOUT_BELCAR")), layouts]);
        Assert.DoesNotContain(problems, p => p.Code == "layout");
        Assert.Equal("error", Find(problems, "vehiclelayouts.meta isn't in files {} and has no data_file").Severity);

        // One that doesn't load can't show whether a car uses it, so loading it stays needed.
        var broken = layouts with { Text = layouts.Text.Replace("</Name>", "") };
        Assert.Equal("error", Find(Check([.. Car(), broken]), "vehiclelayouts.meta isn't in files {} and has no data_file").Severity);
    }

    [Fact]
    public void Vehicles_HandlingIsMatchedOrOffered()
    {
        // An unknown handlingId is offered the local handling row.
        var missing = Check(Car(("vehicles.meta", "<handlingId>BELCAR", "<handlingId>NOPE")));
        Assert.Equal("Use BELCAR", Find(missing, "No handling named NOPE").Fix.Label);

        // Without a local handling file, ADDER is reported as game handling and gets only a tip.
        var game = Check(Car(("vehicles.meta", "<handlingId>BELCAR", "<handlingId>ADDER"), ("handling.meta", null, null)));
        Assert.Equal("tip", Find(game, "Uses game handling ADDER").Severity);
    }

    [Fact]
    public void Vehicles_TextureParentsAreChecked()
    {
        // vehshare, the residentTxd named in vehicles.meta, counts as found. The parent nowhere
        // does not, and it gets only a tip.
        var links = "</InitDatas>\n  <txdRelationships>\n    <Item><parent>vehshare</parent><child>belcar</child></Item>\n    <Item><parent>nowhere</parent><child>belcar</child></Item>\n  </txdRelationships>";
        var problems = Check(Car(("vehicles.meta", "</InitDatas>", links)));
        Assert.Equal("tip", Find(problems, "Texture parent nowhere not found").Severity);
        Assert.DoesNotContain(problems, p => p.Title.Contains("vehshare"));
    }

    // ----- variation rules (run by the vehicle pass) ----------------------------

    [Fact]
    public void Variations_MissingEntryKitAndIdsAreReported()
    {
        // Severity depends on whether carvariations.meta exists: an entry missing from an existing
        // file is an error, while a missing file is only a warning.
        Assert.Equal("error", Find(Check(Car(("carvariations.meta", "<modelName>belcar", "<modelName>other"))), "belcar has no carvariations entry").Severity);
        Assert.Equal("warning", Find(Check(Car(("carvariations.meta", null, null))), "belcar has no carvariations entry").Severity);

        // Without carcols.meta, the fix offers to create the missing kit from the number at the
        // start of its name. The light and siren ids are edited to ones reported as missing.
        var problems = Check(Car(("carcols.meta", null, null), ("carvariations.meta", "value=\"1\"", "value=\"77\""), ("carvariations.meta", "value=\"0\"", "value=\"5\"")));
        Assert.Equal("Create kit 4321", Find(problems, "Mod kit 4321_belcar_modkit isn't in carcols").Fix.Label);
        Assert.Equal("warning", Find(problems, "Light settings 77 don't exist").Severity);
        Assert.Equal("warning", Find(problems, "Siren settings 5 don't exist").Severity);
    }

    [Fact]
    public void Variations_MissingEntryFixAddsOne()
    {
        // The fix adds an entry for belcar, after which no problem with the variation code
        // remains.
        var set = Fixed(Car(("carvariations.meta", "<modelName>belcar", "<modelName>other")), "belcar has no carvariations entry");
        Assert.NotNull(set.Variation("belcar"));
        Assert.DoesNotContain(MetaDoctor.Check(set), p => p.Code == "variation");
    }

    // ----- carcols pass -----------------------------------------------------------

    [Fact]
    public void Carcols_KitIdsTypesAndLightsAreChecked()
    {
        // This second kit reuses id 4321, has an unknown kit type, and no variation refers to it.
        var other = "<Item>\n      <kitName>4321_other_modkit</kitName>\n      <id value=\"4321\" />\n      <kitType>MKT_WEIRD</kitType>\n    </Item>\n  </Kits>";
        // Two lights share id 9001 but have different children. Light id 1 is expected to clash
        // with one of the game's lights.
        var lights = "<Lights>\n    <Item><id value=\"9001\" /><a /></Item>\n    <Item><id value=\"9001\" /><b /></Item>\n    <Item><id value=\"1\" /></Item>\n  </Lights>";
        var problems = Check(Car(("carcols.meta", "</Kits>", other), ("carcols.meta", "<Lights />", lights)));

        Assert.Equal("error", Find(problems, "Kit id 4321 used twice").Severity);
        Assert.Equal("warning", Find(problems, "Unknown kit type MKT_WEIRD").Severity);
        Assert.Equal("tip", Find(problems, "Kit 4321_other_modkit isn't used").Severity);
        Assert.Equal("error", Find(problems, "Light id 9001 used twice with different settings").Severity);
        Assert.Equal("warning", Find(problems, "Light id 1 replaces a game one").Severity);
    }

    [Fact]
    public void Carcols_WheelSlotsArePadded()
    {
        // One wheel slot list holds a single rim. The fix pads Wheels to 13 lists and keeps the
        // rim readable.
        var wheels = "<Lights />\n  <Wheels>\n    <Item>\n      <Item><wheelName>bel_rim</wheelName></Item>\n    </Item>\n  </Wheels>";
        var files = Car(("carcols.meta", "<Lights />", wheels));
        Assert.Equal("tip", Find(Check(files), "Wheels has 1 of 13 type slots").Severity);

        var set = Fixed(files, "Wheels has 1 of 13 type slots");
        Assert.Equal(13, set.Of(MetaKind.Carcols).Single().Doc!.Root!.Element("Wheels")!.Elements("Item").Count());
        Assert.Equal("bel_rim", set.Wheels().Single().Name);
    }

    // ----- handling pass ------------------------------------------------------------

    [Fact]
    public void Handling_TwinsAndUnusedRowsAreReported()
    {
        // The added BELCAR row duplicates the one already there. BELCAR2 is used by no car, and
        // while a BELCAR row remains, its problem carries no fix.
        var rows = "<Item type=\"CHandlingData\"><handlingName>BELCAR</handlingName></Item>\n    <Item type=\"CHandlingData\"><handlingName>BELCAR2</handlingName></Item>\n  </HandlingData>";
        var files = Car(("handling.meta", "</HandlingData>", rows));
        Assert.Equal("error", Find(Check(files), "Handling BELCAR defined twice").Severity);
        Assert.Null(Find(Check(files), "Handling BELCAR2 isn't used").Fix);

        // Renaming the only row leaves the car without a match, and the fix then points the car's
        // handlingId at BELCAR2.
        var unused = Car(("handling.meta", "BELCAR", "BELCAR2"));
        var set = Fixed(unused, "Handling BELCAR2 isn't used");
        Assert.Contains("<handlingId>BELCAR2</handlingId>", TextOf(set, "vehicles.meta"));
    }

    // ----- manifest pass ------------------------------------------------------------

    [Fact]
    public void Manifest_IsCreatedOrCompleted()
    {
        var none = Car(("fxmanifest.lua", null, null));
        // With no manifest, the fix writes one that both lists carcols.meta and loads it with a
        // data_file line.
        var created = TextOf(Fixed(none, "No fxmanifest.lua"), "fxmanifest.lua");
        Assert.Contains("data_file 'CARCOLS_FILE' 'data/carcols.meta'", created);
        Assert.Contains("'data/carcols.meta',", created);

        var set = Fixed(Car(), "carcols.meta isn't in files {} and has no data_file");
        Assert.DoesNotContain(MetaDoctor.Check(set), p => p.Title.StartsWith("carcols.meta"));
        // The fix puts the game line first in the manifest.
        Assert.StartsWith("game 'gta5'\n", TextOf(Fixed(Car(), "Missing game"), "fxmanifest.lua"));
    }

    [Fact]
    public void Manifest_DataFileForAFileNotOpenedIsATip()
    {
        // A data_file that names a path missing from the files is only a tip.
        var problems = Check(Car(("fxmanifest.lua", "data_file 'HANDLING_FILE'", "data_file 'CARCOLS_FILE' 'data/gone.meta'\ndata_file 'HANDLING_FILE'")));
        Assert.Equal("tip", Find(problems, "data/gone.meta isn't here").Severity);
    }

    // ----- editor ops -------------------------------------------------------------

    [Fact]
    public void Editor_RenameFollowsTheCarEverywhere()
    {
        var set = new MetaSet(Car());
        // The rename carries through to the upper-case handling name, the variation entry, the kit
        // name in carvariations and the kit in carcols.
        MetaEditor.Apply(set, [new MetaOp { Op = "rename", Model = "belcar", Value = "velcar" }]);
        Assert.NotNull(set.Handling("VELCAR"));
        Assert.Equal(["4321_velcar_modkit"], set.Variation("velcar")!.Value.Item.Element("kits")!.Elements("Item").Select(i => i.Value));
        Assert.Equal("4321_velcar_modkit", set.Kits().Single().Name);
    }

    [Fact]
    public void Editor_ColorsAreClampedAndWheelsTakeTheDefaultRim()
    {
        var set = new MetaSet(Car());
        // Color values outside 0 to 255 are clamped. The wheel op removes the .yft extension,
        // upper-cases the label and gives the rim a radius of 0.398.
        MetaEditor.Apply(set, [
            new MetaOp { Op = "colors", Model = "belcar", Colors = [[-3, 300, 12]] },
            new MetaOp { Op = "wheel", Name = "bel_rim.yft", Slot = 2 },
        ]);
        Assert.Equal([[0, 255, 12]], set.Vehicles().Single().Variation.Colors);
        var wheel = set.Wheels().Single();
        Assert.Equal((2, "BEL_RIM", 0.398), (wheel.Slot, wheel.Label, wheel.Radius));
    }

    [Fact]
    public void Editor_NewElementWithNoEarlierSiblingGoesFirst()
    {
        // A carcols.meta holding only Wheels takes a new Sirens list ahead of it.
        var carcols = new MetaSet([new MetaFileText(CarcolsPath, "<CVehicleModelInfoVarGlobal>\n  <Wheels />\n</CVehicleModelInfoVarGlobal>")]);
        // With no Sirens element and no earlier sibling, the new list is placed before Wheels.
        MetaEditor.Apply(carcols, [new MetaOp { Op = "sirenAdd", Text = "<Item><id value=\"77\" /></Item>" }]);
        Assert.Equal(["Sirens", "Wheels"], carcols.Docs.Single().Doc!.Root!.Elements().Select(e => e.Name.LocalName));

        // Toe set after camber still comes before it.
        var set = new MetaSet(Car());
        // Handling fields are set inside the first item of SubHandlingData, in the order of the
        // game tables rather than the order in which they were set.
        MetaEditor.Apply(set, [
            new MetaOp { Op = "handling", Model = "belcar", Field = "fCamberFront", Value = "0.1" },
            new MetaOp { Op = "handling", Model = "belcar", Field = "fToeFront", Value = "0.2" },
        ]);
        var car = set.Handling("BELCAR")!.Value.Item.Element("SubHandlingData")!.Element("Item")!;
        Assert.Equal(["fToeFront", "fCamberFront"], car.Elements().Select(e => e.Name.LocalName));
    }
}
