/*
 * Runs the converter's HTTP routes end to end on a test host. A car is built in memory as .obj
 * text and uploaded as multipart files, along with its material and a PNG drawn in code. The id
 * from the reply is then used to call export. The first test unpacks the returned zip and opens
 * the .ytd and .yft with the game-file readers. It checks the texture, triangle count, vertex
 * buffers, bones and physics bound. The second test checks the exact error texts for an upload
 * with no model and for an export whose body is null.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Belvonia.Tools.Tests;

// The converter's routes (/api/convert and its export), hosted through MapConvert on a TestServer.
public class ConvertTests
{
    // A small car as a .obj: a 1.8 x 4.4 x 1.2 body box and four wheel boxes, each its own object.
    internal static byte[] CarObj()
    {
        // text collects the .obj lines and vertices counts the v lines written so far. .obj face
        // indices are 1-based and run across all objects, so each box's faces need this offset.
        var text = new StringBuilder();
        var vertices = 0;
        void Box(string name, float x0, float y0, float z0, float x1, float y1, float z1)
        {
            text.Append("o ").Append(name).Append('\n');
            // Bit 0 of i picks x0 or x1, bit 1 picks y0 or y1 and bit 2 picks z0 or z1. For
            // example i=0 is (x0,y0,z0), i=5 is (x1,y0,z1) and i=7 is (x1,y1,z1).
            for (var i = 0; i < 8; i++)
                text.Append(FormattableString.Invariant($"v {((i & 1) == 0 ? x0 : x1)} {((i & 2) == 0 ? y0 : y1)} {((i & 4) == 0 ? z0 : z1)}\n"));
            // Six quads over those corner numbers, one per side; [0,2,3,1] joins the four z0
            // corners. Each quad makes two triangles, so a box has 12 and the five boxes 60, the
            // count the first test asserts.
            int[][] faces = [[0, 2, 3, 1], [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5]];
            foreach (var f in faces)
                text.Append("f ").Append(string.Join(' ', f.Select(v => v + 1 + vertices))).Append('\n');
            // Advanced only after the faces are written, so the faces above still use this box's
            // starting offset.
            vertices += 8;
        }
        // Mtl below defines paint and points map_Kd at body.png, which is why the first test
        // uploads the files as testcar.mtl and body.png.
        text.Append("mtllib testcar.mtl\nusemtl paint\n");
        Box("body", -0.9f, -2.2f, 0.3f, 0.9f, 2.2f, 1.5f);
        // The wheel objects are named like wheel_lf; the first test expects a bone with that name
        // in the exported model.
        Box("wheel_lf", -0.95f, 1.2f, 0f, -0.75f, 1.8f, 0.6f);
        Box("wheel_rf", 0.75f, 1.2f, 0f, 0.95f, 1.8f, 0.6f);
        Box("wheel_lr", -0.95f, -1.8f, 0f, -0.75f, -1.2f, 0.6f);
        Box("wheel_rr", 0.75f, -1.8f, 0f, 0.95f, -1.2f, 0.6f);
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    // The body's material and its 16x16 orange image, drawn here.
    static byte[] Mtl() => Encoding.UTF8.GetBytes("newmtl paint\nKd 1 0.5 0\nmap_Kd body.png\n");

    static byte[] Png()
    {
        // One flat colour over 16x16 pixels; the first test expects a 16-pixel-wide texture in the
        // .ytd.
        using var image = new Image<Rgba32>(16, 16, new Rgba32(240, 120, 10, 255));
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Every file goes into one form under the field name "files", each keeping its own file name.
    /// </summary>
    static async Task<HttpResponseMessage> Upload(HttpClient client, params (string Name, byte[] Data)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, data) in files) form.Add(new ByteArrayContent(data), "files", name);
        return await client.PostAsync("/api/convert", form);
    }

    /// <summary>
    /// Throws, and so fails the test, if the reply isn't JSON or has no "error" string.
    /// </summary>
    static async Task<string> Error(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString()!;

    [Fact]
    public async Task ImportAndExport_GiveAZipWhoseModelOpensWithTheCarsMeshes()
    {
        // Each test starts its own host; await using disposes it when the test ends.
        await using var host = await TestHost.Start(app => app.MapConvert());
        var client = host.Client;
        var opened = await Upload(client, ("testcar.obj", CarObj()), ("testcar.mtl", Mtl()), ("body.png", Png()));
        Assert.Equal(HttpStatusCode.OK, opened.StatusCode);
        var id = JsonDocument.Parse(await opened.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString();

        // Sends empty dummies and finishes arrays, unlike the second test, which sends null. The
        // zip must then hold stream/testcar.yft, stream/testcar.ytd and at least one .meta entry.
        var export = await client.PostAsJsonAsync($"/api/convert/{id}/export", new { model = "testcar", scale = 1f, dummies = Array.Empty<object>(), finishes = Array.Empty<string>() });
        Assert.Equal(HttpStatusCode.OK, export.StatusCode);
        using var zip = new ZipArchive(new MemoryStream(await export.Content.ReadAsByteArrayAsync()));
        var entry = zip.Entries.Single(e => e.FullName == "stream/testcar.yft");
        Assert.Contains(zip.Entries, e => e.FullName.EndsWith(".meta"));
        using var ytdBytes = new MemoryStream();
        zip.Entries.Single(e => e.FullName == "stream/testcar.ytd").Open().CopyTo(ytdBytes);
        // The .ytd is parsed as a game resource and must hold a texture named testcar_body, 16
        // pixels wide like the drawn PNG.
        var ytd = RpfFile.GetResourceFile<YtdFile>(ytdBytes.ToArray());
        Assert.Contains(ytd.TextureDict.Textures.data_items, t => t.Name == "testcar_body" && t.Width == 16);
        using var yftBytes = new MemoryStream();
        entry.Open().CopyTo(yftBytes);

        // The .yft bytes are reloaded through the livery loader, and the checks below read its
        // high-detail models.
        var yft = LiveryEngine.Load(yftBytes.ToArray(), "testcar.yft");
        var drawable = yft.Fragment.Drawable;
        var geometries = drawable.DrawableModels.High.SelectMany(m => m.Geometries).ToList();
        // Five boxes of 12 triangles each, every vertex on the GTAV1 layout.
        Assert.Equal(60u, (uint)geometries.Sum(g => g.IndexBuffer.Indices.Length / 3));
        // Each geometry's vertex bytes must be exactly its count times its stride; a padded or
        // short buffer fails here.
        Assert.All(geometries, g => Assert.Equal(g.VertexData.VertexCount * g.VertexData.VertexStride, g.VertexData.VertexBytes.Length));
        // A chassis bone is expected besides the wheel bones, although the .obj names no object
        // chassis.
        Assert.Contains(drawable.Skeleton.Bones.Items, b => b.Name == "chassis");
        Assert.Contains(drawable.Skeleton.Bones.Items, b => b.Name == "wheel_lf");
        Assert.NotNull(yft.Fragment.PhysicsLODGroup.PhysicsLOD1.Bound);
    }

    [Fact]
    public async Task Import_WithoutAModel_AndExport_WithoutDummies_AreRefused()
    {
        await using var host = await TestHost.Start(app => app.MapConvert());
        var client = host.Client;
        var none = await Upload(client, ("readme.txt", Encoding.UTF8.GetBytes("no model here")));
        // An upload with only a .txt file gets 400 and this exact message.
        Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
        Assert.Equal("Drop a .z3d from ZModeler, or a .obj with its .mtl and images.", await Error(none));

        // Only the .obj is sent, and its status isn't checked: the id is read straight from the
        // reply.
        var opened = await Upload(client, ("testcar.obj", CarObj()));
        var id = JsonDocument.Parse(await opened.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetString();
        // The body is the JSON literal null, so the export carries no dummies field at all.
        var empty = await client.PostAsync($"/api/convert/{id}/export", new StringContent("null", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("The export didn't include the dummies.", await Error(empty));
    }
}
