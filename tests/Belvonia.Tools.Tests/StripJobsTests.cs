/*
 * Exercises the strip session routes against a car built by the converter from the OBJ test car
 * and a material pointing at a 16-pixel orange PNG. Each test gets a fresh host from
 * InitializeAsync, which also points the static BadgeCatalog.Folder at a new temporary folder;
 * DisposeAsync puts the old folder back and deletes the temporary one. Open posts the car and
 * returns the session id that the mesh, texture, files, patch and export routes take in their
 * path. Groups decodes the patch response, and Logo writes a badge file into the temporary folder
 * before an export reads it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Core.Importing;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Strip;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Belvonia.Tools.Tests;

// The strip session routes (open, hi files, close, patch, export), hosted through MapStrip on a
// TestServer, over a car made by the program's own converter. The logo library is process-wide,
// so these tests share the collection of the other tests that point it somewhere.
[Collection("GameKeys")]
public sealed class StripJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Built on first use and shared through Car, with this class and other test classes. The job
    /// is named car, so the exported zip holds car.yft and car.ytd.
    /// </summary>
    static readonly Lazy<(byte[] Yft, byte[] Ytd)> Made = new(() =>
    {
        var draft = ConvertEngine.Read(new Dictionary<string, byte[]>
        {
            ["car.obj"] = ConvertTests.CarObj(),
            ["testcar.mtl"] = "newmtl paint\nmap_Kd body.png\n"u8.ToArray(),
            ["body.png"] = PartsLibraryTests.Png(16, new Rgba32(240, 120, 10, 255)),
        });
        using var zip = new ZipArchive(new MemoryStream(ConvertEngine.Export(draft, new ConvertJob("car", 1f, [], []))));
        // Entry copies the single zip entry with that file name (not its full path) into bytes; it
        // throws if none or several match.
        byte[] Entry(string name)
        {
            using var bytes = new MemoryStream();
            zip.Entries.Single(e => e.Name == name).Open().CopyTo(bytes);
            return bytes.ToArray();
        }
        return (Entry("car.yft"), Entry("car.ytd"));
    });

    // The converter's car: five boxes (a body and four wheels) and its ytd holding "car_body".
    internal static (byte[] Yft, byte[] Ytd) Car => Made.Value;

    /// <summary>
    /// Form puts every file under the form field "files", the field these upload routes read.
    /// </summary>
    internal static MultipartFormDataContent Form(params (string Name, byte[] Data)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, data) in files) form.Add(new ByteArrayContent(data), "files", name);
        return form;
    }

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    static async Task<string> Error(HttpResponseMessage response) =>
        Json(await response.Content.ReadAsStringAsync()).GetProperty("error").GetString()!;

    /// <summary>
    /// Each test instance gets its own temporary logo folder. folder keeps the previous static
    /// value so DisposeAsync can restore it.
    /// </summary>
    private readonly string badges = Directory.CreateTempSubdirectory("belvonia-logos-").FullName;
    private readonly string folder = BadgeCatalog.Folder;
    private TestHost host = null!;

    public async Task InitializeAsync()
    {
        // The folder is set before the host starts, so the export reads logos from it.
        BadgeCatalog.Folder = badges;
        host = await TestHost.Start(app => app.MapStrip());
    }

    public async Task DisposeAsync()
    {
        // The host goes first, then the static folder is restored and the temporary one deleted
        // recursively.
        await host.DisposeAsync();
        BadgeCatalog.Folder = folder;
        Directory.Delete(badges, true);
    }

    async Task<string> Open()
    {
        var opened = await host.Client.PostAsync("/api/strip", Form(("car.yft", Car.Yft), ("car.ytd", Car.Ytd)));
        Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        return Json(await opened.Content.ReadAsStringAsync()).GetProperty("id").GetString()!;
    }

    // strip-open: the car's parts, its found texture, the files and what was skipped; then its mesh and texture.
    [Fact]
    public async Task OpenDescribesTheCarAndServesItsMeshAndTexture()
    {
        var opened = await host.Client.PostAsync("/api/strip", Form(("car.yft", Car.Yft), ("car.ytd", Car.Ytd), ("notes.txt", "x"u8.ToArray())));
        var json = Json(await opened.Content.ReadAsStringAsync());
        var id = json.GetProperty("id").GetString();
        Assert.Equal("car", json.GetProperty("model").GetString());
        // Summing index counts over all geometries and dividing by 3 gives 60 triangles, five
        // boxes of 12.
        Assert.Equal(60, json.GetProperty("geometries").EnumerateArray().Sum(g => g.GetProperty("indices").GetInt32()) / 3);
        Assert.Contains(json.GetProperty("textures").EnumerateArray(), t => t.GetProperty("name").GetString() == "car_body");
        // notes.txt is neither a yft nor a ytd, so it appears under skipped rather than under
        // files.
        Assert.Equal(new[] { "car.yft", "car.ytd" }, json.GetProperty("files").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
        Assert.Equal("notes.txt", Assert.Single(json.GetProperty("skipped").EnumerateArray()).GetString());

        Assert.NotEmpty(await host.Client.GetByteArrayAsync($"/api/strip/{id}/mesh"));
        using var texture = Image.Load<Rgba32>(await host.Client.GetByteArrayAsync($"/api/strip/{id}/texture?name=car_body"));
        Assert.Equal(16, texture.Width);
        // A texture name the session doesn't hold gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/strip/{id}/texture?name=nothing")).StatusCode);

        // With only a ytd and no yft, the open is refused with the error text checked next.
        var none = await host.Client.PostAsync("/api/strip", Form(("car.ytd", Car.Ytd)));
        Assert.Equal("أضف ملف YFT للسيارة.", await Error(none));
    }

    // strip-hi-files: a _hi yft joins the session and leaves it by name; a second main yft is refused with a note.
    [Fact]
    public async Task HiFileIsAttachedAndDetached()
    {
        var id = await Open();
        // car_hi.yft joins as the hi file. other.yft would be a second main yft, so it goes to
        // skipped with the note.
        var added = Json(await (await host.Client.PostAsync($"/api/strip/{id}/files", Form(("car_hi.yft", Car.Yft), ("other.yft", Car.Yft)))).Content.ReadAsStringAsync());
        Assert.Contains(added.GetProperty("files").EnumerateArray(), f => f.GetProperty("name").GetString() == "car_hi.yft");
        Assert.Equal("Main YFT is already open. Clear it to start a new car.", Assert.Single(added.GetProperty("skipped").EnumerateArray()).GetString());

        // Removal ignores case: CAR_HI.yft removes car_hi.yft.
        var removed = Json(await (await host.Client.DeleteAsync($"/api/strip/{id}/files?name=CAR_HI.yft")).Content.ReadAsStringAsync());
        Assert.DoesNotContain(removed.GetProperty("files").EnumerateArray(), f => f.GetProperty("name").GetString() == "car_hi.yft");
        // An unknown session id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsync($"/api/strip/{Guid.NewGuid()}/files", Form(("car_hi.yft", Car.Yft)))).StatusCode);
    }

    // strip-close: the session goes, and its routes answer as for an ended session.
    [Fact]
    public async Task CloseEndsTheSession()
    {
        var id = await Open();
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.DeleteAsync($"/api/strip/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/strip/{id}/mesh")).StatusCode);
        var patch = await host.Client.PostAsJsonAsync($"/api/strip/{id}/patch", new { cuts = Array.Empty<object>() });
        Assert.Equal(HttpStatusCode.NotFound, patch.StatusCode);
        Assert.Equal("الجلسة انتهت. افتح السيارة مرة ثانية.", await Error(patch));
        // Closing an already closed session still gives 204.
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.DeleteAsync($"/api/strip/{id}")).StatusCode);
    }

    /// <summary>
    /// The patch body is a run of groups, each a uint32 count followed by that many uint32 values,
    /// read until the bytes run out. The test reads them as one group per geometry, in order.
    /// </summary>
    static IEnumerable<int[]> Groups(byte[] bytes)
    {
        var reader = new BinaryReader(new MemoryStream(bytes));
        while (reader.BaseStream.Position < bytes.Length)
            yield return Enumerable.Range(0, (int)reader.ReadUInt32()).Select(_ => (int)reader.ReadUInt32()).ToArray();
    }

    // strip-patch: cutting one face of a box leaves a four-edge hole, closed by two triangles in that geometry only.
    [Fact]
    public async Task PatchFillsTheHoleACutLeaves()
    {
        var id = await Open();
        // Cuts triangles 0 and 1 of geometry 0, one face of the first box.
        var patch = await host.Client.PostAsJsonAsync($"/api/strip/{id}/patch", new { cuts = new[] { new { geometry = 0, triangles = new[] { 0, 1 } } } });
        var groups = Groups(await patch.Content.ReadAsByteArrayAsync()).ToList();
        // Six indices make the two triangles that close the four-edge hole.
        Assert.Equal(6, groups[0].Length);
        Assert.All(groups.Skip(1), g => Assert.Empty(g));
    }

    // A 0.4 x 0.2 logo plate facing -Y, written into the library as a harvest would.
    void Logo(string id)
    {
        // Size gives the 0.4 x 0.2 extents with no depth. The quad spans x from -0.2 to 0.2 and z
        // from -0.1 to 0.1 at y 0, and all its normals point to -Y.
        var logo = new BadgeMesh
        {
            Id = id, TextureName = id + "_tex", TexturePng = PartsLibraryTests.Png(8, new Rgba32(255, 255, 255, 255)),
            Size = [0.4f, 0, 0.2f], Positions = [-0.2f, 0, -0.1f, 0.2f, 0, -0.1f, 0.2f, 0, 0.1f, -0.2f, 0, 0.1f],
            Normals = [0, -1, 0, 0, -1, 0, 0, -1, 0, 0, -1, 0], Uvs = [0, 1, 1, 1, 1, 0, 0, 0], Indices = [0, 1, 2, 0, 2, 3],
        };
        // Web defaults write camelCase JSON, saved as <id>.json in the logo folder.
        File.WriteAllBytes(Path.Combine(badges, id + ".json"), JsonSerializer.SerializeToUtf8Bytes(logo, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }

    // strip-export: the cut car keeps two triangles fewer, gains the logo, and its ytd gains the logo's textures.
    [Fact]
    public async Task ExportSavesTheCutCarWithThePlacedLogo()
    {
        Logo("belv");
        var id = await Open();
        // With fill false the hole stays open, so exactly the 2 cut triangles are reported as
        // removed.
        var export = await host.Client.PostAsJsonAsync($"/api/strip/{id}/export", new
        {
            cuts = new[] { new { geometry = 0, triangles = new[] { 0, 1 } } },
            fill = false,
            emblems = new[] { new { badge = "belv", position = new[] { 0f, -2.2f, 1f }, facing = new[] { 0f, -1f, 0f }, axis = new[] { 1f, 0f, 0f } } },
        });
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        Assert.Equal("2", export.Headers.GetValues("X-Belvonia-Removed").Single());
        using var zip = new ZipArchive(new MemoryStream(await export.Content.ReadAsByteArrayAsync()));
        Assert.Equal(new[] { "car.yft", "car.ytd" }, zip.Entries.Select(e => e.FullName).Order());

        byte[] Entry(string name)
        {
            using var bytes = new MemoryStream();
            zip.GetEntry(name)!.Open().CopyTo(bytes);
            return bytes.ToArray();
        }
        var ytd = RpfFile.GetResourceFile<YtdFile>(Entry("car.ytd"));
        // The ytd now holds the logo's texture and blank_normal beside the car's own car_body.
        Assert.Equal(new[] { "belv_tex", "blank_normal", "car_body" }, ytd.TextureDict.Textures.data_items.Select(t => t.Name).Order());
        var yft = LiveryEngine.Load(Entry("car.yft"), "car.yft");
        var geometries = yft.Fragment.Drawable.DrawableModels.High.SelectMany(m => m.Geometries).ToList();
        // The cut box keeps 10 of its 12 triangles, and the logo comes as a geometry of its own.
        var triangles = geometries.Select(g => g.IndexBuffer.Indices.Length / 3).ToList();
        // The car starts at 60 triangles (5 * 12). The cut leaves 58 and the logo adds 2, back to
        // 60. One geometry has 10 triangles, the cut box, and the last geometry is the 2-triangle
        // logo.
        Assert.Equal((1, 2), (triangles.Count(t => t == 10), triangles.Last()));
        Assert.Equal(60, triangles.Sum());
    }

    // The export's refusals: a logo not in the library, and no cut at all.
    [Fact]
    public async Task ExportRefusesAnUnknownLogoAndAnEmptyCut()
    {
        var id = await Open();
        var unknown = await host.Client.PostAsJsonAsync($"/api/strip/{id}/export", new
        {
            cuts = new[] { new { geometry = 0, triangles = new[] { 0 } } },
            emblems = new[] { new { badge = "nowhere", position = new[] { 0f, 0f, 1f }, facing = new[] { 0f, -1f, 0f }, axis = new[] { 1f, 0f, 0f } } },
        });
        // A badge that isn't in the library refuses the export even though the cut is valid.
        Assert.Equal("Logo 'nowhere' isn't in the library. Refresh the logos from the game.", await Error(unknown));
        // An empty cut list is refused with the error text checked next.
        var empty = await host.Client.PostAsJsonAsync($"/api/strip/{id}/export", new { cuts = Array.Empty<object>() });
        Assert.Equal("حدد شي تحذفه أول.", await Error(empty));
    }
}
