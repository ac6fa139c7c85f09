/*
 * Drives the parts-library HTTP routes through a TestHost. A wing part, made of an .obj, its .mtl
 * and an 8-pixel PNG, is uploaded as a multipart form. The tests then list, scale, thumbnail,
 * preview and delete it, and build it into a car opened in a siren session. Each test starts its
 * own host and expects to see only the parts it added itself. Every part id is taken from the add
 * response. Png, Wing, Add and AddWing are internal so that other test classes can reuse them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Server;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Belvonia.Tools.Tests;

// The parts library routes, hosted through MapParts on a TestServer whose Parts:Folder is a temp
// folder; the part is a .obj written here with its .mtl and a picture.
public class PartsLibraryTests
{
    // A 2 x 1 x 0.5 spoiler box with UVs, its material naming wing.png.
    static byte[] Obj()
    {
        // usemtl puts every face on material carbon, whose map_Kd the .mtl points at wing.png.
        var text = new StringBuilder("mtllib wing.mtl\nusemtl carbon\no wing\n");
        for (var i = 0; i < 8; i++)
            text.Append(FormattableString.Invariant($"v {((i & 1) == 0 ? -1 : 1)} {((i & 2) == 0 ? 0 : 0.5)} {((i & 4) == 0 ? -0.5 : 0.5)}\nvt {i & 1} {(i >> 1) & 1}\n"));
        // There are six 1-based quads, each vertex paired with the UV of the same number. They
        // make 12 triangles, or 36 indices.
        int[][] faces = [[1, 3, 4, 2], [5, 6, 8, 7], [1, 2, 6, 5], [3, 7, 8, 4], [1, 5, 7, 3], [2, 4, 8, 6]];
        foreach (var f in faces) text.Append("f ").Append(string.Join(' ', f.Select(v => $"{v}/{v}"))).Append('\n');
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    /// <summary>
    /// The image is a square filled with one colour.
    /// </summary>
    internal static byte[] Png(int size, Rgba32 colour)
    {
        using var image = new Image<Rgba32>(size, size, colour);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    internal static readonly (string, byte[])[] Wing =
        [("wing.obj", Obj()), ("wing.mtl", "newmtl carbon\nmap_Kd wing.png\n"u8.ToArray()), ("wing.png", Png(8, new Rgba32(30, 200, 90, 255)))];

    /// <summary>
    /// Every file goes under the same form field, files, whatever its name.
    /// </summary>
    internal static async Task<HttpResponseMessage> Add(HttpClient client, params (string Name, byte[] Data)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, data) in files) form.Add(new ByteArrayContent(data), "files", name);
        return await client.PostAsync("/api/parts", form);
    }

    internal static async Task<string> AddWing(HttpClient client)
    {
        var added = await Add(client, Wing);
        Assert.Equal(HttpStatusCode.OK, added.StatusCode);
        using var json = JsonDocument.Parse(await added.Content.ReadAsStringAsync());
        // Exactly one part is expected from this upload. Its id is returned for the later routes.
        return Assert.Single(json.RootElement.GetProperty("parts").EnumerateArray()).GetProperty("id").GetString()!;
    }

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    // parts-add, then parts-browse: the part is listed with its size, objects and no thumbnail yet.
    [Fact]
    public async Task AddedObjIsListedInTheLibraryFolder()
    {
        await using var host = await TestHost.Start(app => app.MapParts());
        var id = await AddWing(host.Client);
        Assert.StartsWith("wing-", id);

        var list = Json(await host.Client.GetStringAsync("/api/parts"));
        // The reported folder is the parts subfolder of the host's temp folder.
        Assert.Equal(Path.Combine(host.Folder, "parts"), list.GetProperty("folder").GetString());
        var part = Assert.Single(list.GetProperty("parts").EnumerateArray());
        Assert.Equal("wing", part.GetProperty("name").GetString());
        Assert.Equal(new[] { 2f, 1f, 0.5f }, part.GetProperty("size").EnumerateArray().Select(v => v.GetSingle()));
        Assert.Equal(12, Assert.Single(part.GetProperty("objects").EnumerateArray()).GetProperty("triangles").GetInt32());
        // The part is stored as a single zip named after its id.
        Assert.True(File.Exists(Path.Combine(host.Folder, "parts", id + ".zip")));
        // No thumbnail has been set yet, so it is not found.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/parts/{id}/thumb")).StatusCode);
    }

    // An upload with no model is refused; a model without faces is reported by name beside the good one.
    [Fact]
    public async Task AddRefusesUploadsWithoutAModelAndReportsBadFiles()
    {
        await using var host = await TestHost.Start(app => app.MapParts());
        // A text file alone has no model, so the whole upload is refused.
        var none = await Add(host.Client, ("readme.txt", "no part"u8.ToArray()));
        Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
        Assert.Equal("Add a .z3d, .obj or .zip part.", Json(await none.Content.ReadAsStringAsync()).GetProperty("error").GetString());

        // A bad .obj beside the wing does not block the good part. empty.obj has a vertex but no
        // face.
        var mixed = Json(await (await Add(host.Client, [.. Wing, ("empty.obj", "v 0 0 0\n"u8.ToArray())])).Content.ReadAsStringAsync());
        Assert.Single(mixed.GetProperty("parts").EnumerateArray());
        // Errors are reported as the file name, a colon, then the message.
        Assert.Equal("empty.obj: empty.obj has no faces in it.", Assert.Single(mixed.GetProperty("errors").EnumerateArray()).GetString());
    }

    // parts-scale: the recorded size follows, and the preview geometry is read again at the new scale.
    [Fact]
    public async Task ScaleResizesThePartAndItsGeometry()
    {
        await using var host = await TestHost.Start(app => app.MapParts());
        var id = await AddWing(host.Client);
        var before = await host.Client.GetByteArrayAsync($"/api/parts/{id}/mesh");

        var scaled = await host.Client.PutAsJsonAsync($"/api/parts/{id}/scale", new { scale = 2f });
        Assert.Equal(new[] { 4f, 2f, 1f }, Json(await scaled.Content.ReadAsStringAsync()).GetProperty("size").EnumerateArray().Select(v => v.GetSingle()));
        var after = await host.Client.GetByteArrayAsync($"/api/parts/{id}/mesh");
        // With scale 2, the first float of the packed mesh doubles.
        Assert.Equal(2 * BitConverter.ToSingle(before, 0), BitConverter.ToSingle(after, 0));

        // Zero falls below the stated lower bound of 0.0001.
        var zero = await host.Client.PutAsJsonAsync($"/api/parts/{id}/scale", new { scale = 0f });
        Assert.Equal("The scale has to be between 0.0001 and 1000.", Json(await zero.Content.ReadAsStringAsync()).GetProperty("error").GetString());
        var unknown = await host.Client.PutAsJsonAsync("/api/parts/nothing-here/scale", new { scale = 2f });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("That part isn't in the library.", Json(await unknown.Content.ReadAsStringAsync()).GetProperty("error").GetString());
    }

    // parts-thumb-set: a PNG becomes the thumbnail; other data, unknown parts and black pictures are not kept.
    [Fact]
    public async Task ThumbnailTakesAPngForAKnownPart()
    {
        await using var host = await TestHost.Start(app => app.MapParts());
        var id = await AddWing(host.Client);
        var png = Png(4, new Rgba32(200, 40, 40, 255));

        // The upload returns 204, and the same PNG bytes come back with an image/png type.
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.PutAsync($"/api/parts/{id}/thumb", new ByteArrayContent(png))).StatusCode);
        var thumb = await host.Client.GetAsync($"/api/parts/{id}/thumb");
        Assert.Equal("image/png", thumb.Content.Headers.ContentType!.MediaType);
        Assert.Equal(png, await thumb.Content.ReadAsByteArrayAsync());

        // These bytes are not a PNG, so they are refused with an error.
        var jpeg = await host.Client.PutAsync($"/api/parts/{id}/thumb", new ByteArrayContent([0xFF, 0xD8, 0xFF, 0xE0, 0, 0, 0, 0]));
        Assert.Equal("The thumbnail has to be a PNG.", Json(await jpeg.Content.ReadAsStringAsync()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PutAsync("/api/parts/nothing-here/thumb", new ByteArrayContent(png))).StatusCode);

        // A black picture counts as no picture: it is dropped when next asked for.
        await host.Client.PutAsync($"/api/parts/{id}/thumb", new ByteArrayContent(Png(4, new Rgba32(0, 0, 0, 255))));
        // The black thumbnail was accepted, but the next read finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/parts/{id}/thumb")).StatusCode);
    }

    // parts-preview: the model's names and counts, its packed vertex data and its texture as PNG.
    [Fact]
    public async Task PreviewServesModelMeshAndTexture()
    {
        await using var host = await TestHost.Start(app => app.MapParts());
        var id = await AddWing(host.Client);

        var model = Json(await host.Client.GetStringAsync($"/api/parts/{id}/model"));
        var mesh = Assert.Single(model.GetProperty("meshes").EnumerateArray());
        var (vertices, indices) = (mesh.GetProperty("vertices").GetInt32(), mesh.GetProperty("indices").GetInt32());
        // 12 triangles times 3 gives 36 indices.
        Assert.Equal(36, indices);
        Assert.Equal("wing_wing", Assert.Single(model.GetProperty("materials").EnumerateArray()).GetProperty("textures").GetProperty("DiffuseSampler").GetString());
        // Per vertex 3 + 3 + 2 floats, then the u32 indices.
        Assert.Equal(vertices * 32 + indices * 4, (await host.Client.GetByteArrayAsync($"/api/parts/{id}/mesh")).Length);

        using var texture = Image.Load<Rgba32>(await host.Client.GetByteArrayAsync($"/api/parts/{id}/texture?name=wing_wing"));
        // The texture keeps its 8-pixel size and the uploaded colour at an inner pixel.
        Assert.Equal((8, new Rgba32(30, 200, 90, 255)), (texture.Width, texture[3, 3]));
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/parts/{id}/texture?name=other")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/parts/nothing-here/model")).StatusCode);
    }

    // parts-delete: the files go, the list empties and a second delete finds nothing.
    [Fact]
    public async Task DeleteRemovesThePart()
    {
        await using var host = await TestHost.Start(app => app.MapParts());
        var id = await AddWing(host.Client);
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.DeleteAsync($"/api/parts/{id}")).StatusCode);
        Assert.Empty(Json(await host.Client.GetStringAsync("/api/parts")).GetProperty("parts").EnumerateArray());
        // Deleting leaves no files at all in the parts folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(host.Folder, "parts")));
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.DeleteAsync($"/api/parts/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/parts/{id}/mesh")).StatusCode);
    }
    // parts-kit-save: the wing placed on the car opened in the car session comes back built into
    // the car's yft and ytd, beside the request's meta, in one zip.
    [Fact]
    public async Task KitSaveBuildsThePlacedPartIntoTheCar()
    {
        // Both route groups are mapped so that a part from the library can be placed on a car from
        // a siren session. The car's yft and ytd come from StripJobsTests.
        await using var host = await TestHost.Start(app => { app.MapParts(); app.MapSiren(); });
        var id = await AddWing(host.Client);
        var opened = await host.Client.PostAsync("/api/siren", StripJobsTests.Form(("car.yft", StripJobsTests.Car.Yft), ("car.ytd", StripJobsTests.Car.Ytd)));
        var session = Json(await opened.Content.ReadAsStringAsync()).GetProperty("id").GetString();

        // There is one placement under chassis at (0, -2, 1.6). The paths map moves car.yft to
        // stream/car/car.yft, and the meta text is passed through as its own zip entry.
        object Body(string part) => new
        {
            placements = new[] { new { part, position = new[] { 0f, -2f, 1.6f }, rotation = new[] { 0f, 0f, 0f, 1f }, scale = 1f, bone = "chassis" } },
            ytd = "car", paths = new Dictionary<string, string> { ["car.yft"] = "stream/car/car.yft" },
            metas = new[] { new { path = "data/carcols.meta", text = "<CVehicleModelInfoVarGlobal />" } },
        };
        var saved = await host.Client.PostAsJsonAsync($"/api/parts/{session}/save", Body(id));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        using var zip = new System.IO.Compression.ZipArchive(new MemoryStream(await saved.Content.ReadAsByteArrayAsync()));
        // Entry names are sorted before comparison, so the zip's order does not matter.
        Assert.Equal(new[] { "data/carcols.meta", "stream/car/car.yft", "stream/car/car.ytd" }, zip.Entries.Select(e => e.FullName).Order());
        // The header lists the texture added for the wing.
        Assert.Equal("wing_wing", Uri.UnescapeDataString(saved.Headers.GetValues("X-Belvonia-Textures").Single()));
        using var yft = new MemoryStream();
        zip.GetEntry("stream/car/car.yft")!.Open().CopyTo(yft);
        var drawable = Belvonia.Tools.Core.Livery.LiveryEngine.Load(yft.ToArray(), "car.yft").Fragment.Drawable;
        // The car's 60 triangles and the wing's 12.
        Assert.Equal(72, drawable.DrawableModels.High.SelectMany(m => m.Geometries).Sum(g => g.IndexBuffer.Indices.Length / 3));

        // A well-formed id that the library never held is refused with its name in the error.
        var gone = await host.Client.PostAsJsonAsync($"/api/parts/{session}/save", Body("wing-00000000"));
        Assert.Equal("wing-00000000 isn't in the parts library any more.", Json(await gone.Content.ReadAsStringAsync()).GetProperty("error").GetString());
        // A placement without a whole position is dropped, which leaves nothing to build.
        var unplaced = await host.Client.PostAsJsonAsync($"/api/parts/{session}/save", new { placements = new[] { new { part = id, position = new[] { 0f, 0f }, rotation = new[] { 0f, 0f, 0f, 1f }, scale = 1f } }, ytd = "car" });
        Assert.Equal("Place a part on the car first.", Json(await unplaced.Content.ReadAsStringAsync()).GetProperty("error").GetString());
        // A random session id has no open car, so the route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsJsonAsync($"/api/parts/{Guid.NewGuid()}/save", Body(id))).StatusCode);
    }
}
