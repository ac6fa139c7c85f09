/*
 * Builds a small ped on disk and checks the seat viewer's ped, mesh, texture and clip routes
 * against it, then saves seat edits on a converted car and reads its bones back. The ped is a
 * skinned drawable dictionary, a texture dictionary holding only a differently numbered texture,
 * and a one-clip animation file. The model folder and sit.ycd have to be written under sit-ped
 * before the ped route is called, and the mesh route answers 404 until that route has loaded a
 * ped. The car is converted once from the OBJ test car and cached in a Lazy. It is opened into a
 * session through POST /api/siren, and the seat save then works on that session by its id.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Xml;
using Belvonia.Tools.Core;
using Belvonia.Tools.Core.Importing;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using SharpDX;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Belvonia.Tools.Tests;

// The seat viewer's sit ped (a folder written here with the stand-in) and the seat save on a car
// opened through POST /api/siren, hosted through MapSeat and MapSiren.
public class SeatCarTests
{
    // A ped rig of three bones; one skinned drawable of 420 scattered vertices, bound to the
    // pelvis through its bone-id table, whose shader names a texture the ytd only has as _000.
    static string Ydd()
    {
        // The fixed seed 7 gives the same scattered vertices on every run, and R rounds to four
        // places so the invariant-culture text reads back exactly.
        var random = new Random(7);
        float R() => MathF.Round(random.NextSingle(), 4);
        var rows = new StringBuilder();
        for (var i = 0; i < 420; i++)
            rows.Append(FormattableString.Invariant($"{R()} {R()} {R() * 1.8f}   255 0 0 0   1 0 0 0   0 0 1   {R()} {R()}\n"));
        // One index per vertex, 0 to 419, so the drawable has 140 unshared triangles and as many
        // indices as vertices (420 each, as the ped route reports).
        var indices = string.Join(' ', Enumerable.Range(0, 420));
        // Bone writes one skeleton item with identity rotation and unit scale, offset from its
        // parent only along z.
        string Bone(string name, int tag, int index, int parent, float z) =>
            $"<Item><Name>{name}</Name><Tag value=\"{tag}\" /><Index value=\"{index}\" /><ParentIndex value=\"{parent}\" />" +
            $"<Translation x=\"0\" y=\"0\" z=\"{z}\" /><Rotation x=\"0\" y=\"0\" z=\"0\" w=\"1\" /><Scale x=\"1\" y=\"1\" z=\"1\" /></Item>";
        // The shader asks for head_diff_003_a_whi, but the ytd written by the test holds only
        // head_diff_000_a_whi, which is what produces the fallback note. BoneIDs 0, 1, 2 map local
        // blend index 1 to skeleton bone 1, the pelvis (tag 11816).
        return $"""
            <DrawableDictionary><Item>
             <ShaderGroup><Shaders><Item><Name>ped</Name><FileName>ped.sps</FileName><RenderBucket value="0" /><Parameters>
              <Item name="DiffuseSampler" type="Texture"><Name>head_diff_003_a_whi</Name></Item>
             </Parameters></Item></Shaders></ShaderGroup>
             <Skeleton><Bones>{Bone("SKEL_ROOT", 0, 0, -1, 0)}{Bone("SKEL_Pelvis", 11816, 1, 0, 1)}{Bone("SKEL_Spine0", 23553, 2, 1, 0.2f)}</Bones></Skeleton>
             <DrawableModelsHigh><Item><HasSkin value="1" /><Geometries><Item><ShaderIndex value="0" /><BoneIDs>0, 1, 2</BoneIDs>
              <VertexBuffer><Layout type="GTAV1"><Position /><BlendWeights /><BlendIndices /><Normal /><TexCoord0 /></Layout><Data>{rows}</Data></VertexBuffer>
              <IndexBuffer><Data>{indices}</Data></IndexBuffer>
             </Item></Geometries></Item></DrawableModelsHigh>
            </Item></DrawableDictionary>
            """;
    }

    /// <summary>
    /// Png is a solid-colour image of the given size, so the texture route can be checked by the 32
    /// x 16 size it returns.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        using var image = new Image<Rgba32>(width, height, new Rgba32(200, 150, 120, 255));
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    // sit.ycd: one clip turning the pelvis a quarter turn about z over a second while the root sinks 0.5.
    static byte[] Ycd()
    {
        // Two frames over one second. Track 1 (bone id 11816, the pelvis) goes from identity to
        // (0, 0, sin PI/4, cos PI/4), a PI/2 turn about z. Track 0 (bone id 0, the root) goes from
        // zero to z = -0.5.
        var animation = new Animation
        {
            Duration = 1, Frames = 2,
            BoneIds = new() { data_items = [new() { BoneId = 11816, Track = 1 }, new() { BoneId = 0, Track = 0 }] },
            Tracks = [new() { Values = [new(0, 0, 0, 1), new(0, 0, MathF.Sin(MathF.PI / 4), MathF.Cos(MathF.PI / 4))] }, new() { Values = [Vector4.Zero, new(0, 0, -0.5f, 0)] }],
        };
        // The clip's short name is sit_idle; the file is written as sit.ycd, so the route lists it
        // under the dict name "sit".
        return new YcdFile { ClipMapEntries = [new() { Clip = new ClipAnimation { ShortName = "sit_idle", Animation = animation, StartTime = 0, EndTime = 1, Rate = 1 } }] }.Save();
    }

    [Fact]
    public async Task SeatPed_ServesTheMeshTheFallbackTextureAndTheClip()
    {
        await using var host = await TestHost.Start(app => app.MapSeat());
        // The model folder player_zero sits inside host.Folder/sit-ped. The ped route is given
        // sit-ped itself and reports the subfolder's name as the model.
        var folder = Directory.CreateDirectory(Path.Combine(host.Folder, "sit-ped", "player_zero")).FullName;
        var doc = new XmlDocument();
        doc.LoadXml(Ydd());
        // XmlMeta.GetYddData turns the XML into binary ydd bytes.
        File.WriteAllBytes(Path.Combine(folder, "head_000_r.ydd"), XmlMeta.GetYddData(doc, ""));
        var ytd = YtdEngine.Create("head_000_r.ytd");
        // Stored only under the _000 name, so the _003 name the shader asks for has to fall back.
        YtdEngine.Add(ytd, Png(32, 16), "head_diff_000_a_whi.png", "", "", "", true, false);
        File.WriteAllBytes(Path.Combine(folder, "head_000_r.ytd"), YtdEngine.Commit(ytd));
        // sit.ycd sits beside the model folder, not inside it; its file name becomes the clip dict
        // name.
        File.WriteAllBytes(Path.Combine(host.Folder, "sit-ped", "sit.ycd"), Ycd());

        // No ped has been loaded on this host yet, so there is no mesh to serve.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/seat/ped/mesh")).StatusCode);
        var ped = JsonDocument.Parse(await host.Client.GetStringAsync("/api/seat/ped?folder=" + Uri.EscapeDataString(Path.GetDirectoryName(folder)!))).RootElement;
        Assert.Equal("player_zero", ped.GetProperty("model").GetString());
        Assert.Equal(["SKEL_ROOT", "SKEL_Pelvis", "SKEL_Spine0"], ped.GetProperty("bones").EnumerateArray().Select(b => b.GetProperty("name").GetString()));
        var part = Assert.Single(ped.GetProperty("parts").EnumerateArray());
        Assert.Equal(("head_000_r", "head_diff_003_a_whi", 420, 420), (part.GetProperty("name").GetString(), part.GetProperty("texture").GetString(),
            part.GetProperty("vertices").GetInt32(), part.GetProperty("indices").GetInt32()));
        Assert.Equal(["sit_idle"], ped.GetProperty("dicts").GetProperty("sit").EnumerateArray().Select(c => c.GetString()));
        // The single note records the swap from the requested texture to the _000 one found in the
        // ytd.
        Assert.Equal(["التكستشر head_diff_003_a_whi ← head_diff_000_a_whi"], ped.GetProperty("notes").EnumerateArray().Select(n => n.GetString()));

        // Positions, normals, UVs, weights, then the bone remaps: vertex 0's local bone 1 is the pelvis.
        var mesh = await host.Client.GetByteArrayAsync("/api/seat/ped/mesh");
        // Each vertex takes 56 bytes: position 12, normal 12, UV 8, four weight floats 16, and
        // four ushort remaps 8. Each index then takes 4 bytes, so 420 * 56 + 420 * 4 = 25200.
        Assert.Equal(420 * 56 + 420 * 4, mesh.Length);
        // At byte 420 * 32 (after positions, normals and UVs) is vertex 0's first weight, 255 read
        // as 1. At 420 * 48 is its first remap, local 1 through BoneIDs to skeleton bone 1.
        Assert.Equal((1f, (ushort)1), (BitConverter.ToSingle(mesh, 420 * 32), BitConverter.ToUInt16(mesh, 420 * 48)));

        // Image.Identify reads only the header. Asking by the requested _003 name still returns
        // the 32 x 16 image stored as _000.
        var png = Image.Identify(await host.Client.GetByteArrayAsync("/api/seat/ped/texture?name=head_diff_003_a_whi"));
        Assert.Equal((32, 16), (png.Width, png.Height));

        // SIT_IDLE finds sit_idle, so the clip name is matched without regard to case.
        var clip = JsonDocument.Parse(await host.Client.GetStringAsync("/api/seat/clip?dict=sit&clip=SIT_IDLE")).RootElement;
        // The clip comes back resampled to 31 frames (0 to 30) over its one second. The first
        // rotated bone is 1 and the first moved bone is 0, the pelvis's and root's skeleton
        // indices.
        Assert.Equal((31, 1, 0), (clip.GetProperty("frames").GetInt32(), clip.GetProperty("rotationBones")[0].GetInt32(), clip.GetProperty("positionBones")[0].GetInt32()));
        // Rotations are four floats per frame, so skipping 30 * 4 leaves the last frame's
        // quaternion, whose z must be sin(PI/4) to three places.
        var last = clip.GetProperty("rotations").EnumerateArray().Skip(30 * 4).Select(v => v.GetSingle()).ToArray();
        Assert.Equal(MathF.Sin(MathF.PI / 4), last[2], 3);
        // Positions are three floats per frame; index 30 * 3 + 2 is the last frame's z, the root's
        // full -0.5 sink.
        Assert.Equal(-0.5f, clip.GetProperty("positions")[30 * 3 + 2].GetSingle(), 3);
        // A clip name the dict doesn't hold gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/seat/clip?dict=sit&clip=stand")).StatusCode);
    }

    // A folder whose only ydd is under 4 KB has no ped in it.
    [Fact]
    public async Task SeatPed_RefusesAFolderWithoutAPed()
    {
        await using var host = await TestHost.Start(app => app.MapSeat());
        var folder = Directory.CreateDirectory(Path.Combine(host.Folder, "empty")).FullName;
        // A 100-byte file of zeros is the folder's only ydd. The route answers 400 and puts its
        // text in the error field.
        File.WriteAllBytes(Path.Combine(folder, "head_000_r.ydd"), new byte[100]);
        var response = await host.Client.GetAsync("/api/seat/ped?folder=" + Uri.EscapeDataString(folder));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("المجلد ما فيه ملفات YDD للبد.", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    /// <summary>
    /// Car converts the OBJ test car, takes stream/testcar.yft out of the exported zip, and keeps
    /// the bytes for every test here. The same bytes are both the upload and the unedited reference
    /// the save is compared with.
    /// </summary>
    static readonly Lazy<byte[]> Car = new(() =>
    {
        var draft = ConvertEngine.Read(new Dictionary<string, byte[]> { ["testcar.obj"] = ConvertTests.CarObj() });
        using var zip = new ZipArchive(new MemoryStream(ConvertEngine.Export(draft, new ConvertJob("testcar", 1f, [], []))));
        using var data = new MemoryStream();
        zip.Entries.Single(e => e.FullName == "stream/testcar.yft").Open().CopyTo(data);
        return data.ToArray();
    });

    /// <summary>
    /// Seat loads a yft and returns its one bone of that name; Single throws if the name is missing
    /// or appears twice.
    /// </summary>
    static Bone Seat(byte[] yft, string name) => LiveryEngine.Load(yft, "testcar.yft").Fragment.Drawable.Skeleton.Bones.Items.Single(b => b.Name == name);

    // seat-save on a car opened through /api/siren: one seat moved and turned, one added under the
    // chassis; near-zero offsets alone are no edit.
    [Fact]
    public async Task SeatSave_MovesTurnsAndAddsSeatsOnTheOpenCar()
    {
        // Both route sets share one host: siren opens the car into a session, and the seat save
        // edits that session by id.
        await using var host = await TestHost.Start(app => { app.MapSiren(); app.MapSeat(); });
        var open = await host.Client.PostAsync("/api/siren", new MultipartFormDataContent { { new ByteArrayContent(Car.Value), "files", "testcar.yft" } });
        var id = JsonDocument.Parse(await open.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetGuid();

        // A lone 1e-6 offset counts as no change, so the save is refused with 400.
        var none = await host.Client.PostAsJsonAsync($"/api/seat/{id}/save", new { offsets = new Dictionary<string, float[]> { ["seat_pside_f"] = [0, 0, 1e-6f] } });
        Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
        Assert.Contains("ما في تعديل على أي مقعد.", await none.Content.ReadAsStringAsync());

        // A turn of 0.4 radians about z, sent below as x, y, z, w.
        var turn = Quaternion.RotationAxis(Vector3.UnitZ, 0.4f);
        var response = await host.Client.PostAsJsonAsync($"/api/seat/{id}/save", new
        {
            offsets = new Dictionary<string, float[]> { ["seat_pside_f"] = [0.1f, -0.2f, 0], ["seat_roof"] = [0, 0, 1] },
            rotations = new Dictionary<string, float[]> { ["seat_pside_f"] = [turn.X, turn.Y, turn.Z, turn.W] },
            additions = new Dictionary<string, object> { ["seat_dside_r1"] = new { position = new[] { -0.4f, -1.2f, 0.5f }, rotation = new[] { 0f, 0, 0, 1 }, parent = "chassis" } },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The notes header is URL-escaped and carries exactly one entry, for seat_roof. The moved
        // and added seats aren't listed.
        Assert.Equal("testcar.yft: seat_roof", Uri.UnescapeDataString(response.Headers.GetValues("X-Belvonia-Notes").Single()));

        var saved = await response.Content.ReadAsByteArrayAsync();
        // AbsTransform is the bone's full transform; Decompose splits out its rotation and
        // translation.
        var seat = Seat(saved, "seat_pside_f").AbsTransform;
        seat.Decompose(out _, out Quaternion rotation, out Vector3 position);
        // The saved position must equal the original seat position plus (0.1, -0.2, 0) within 1
        // mm, so the offset is added to the seat's place rather than replacing it.
        Assert.True(Vector3.Distance(Seat(Car.Value, "seat_pside_f").AbsTransform.TranslationVector + new Vector3(0.1f, -0.2f, 0), position) < 1e-3f, position.ToString());
        // An absolute dot product near 1 accepts both q and -q, which are the same rotation.
        Assert.True(Math.Abs(Quaternion.Dot(turn, rotation)) > 0.9999f, rotation.ToString());
        var added = Seat(saved, "seat_dside_r1");
        // The added seat hangs under chassis, and its world position must equal the requested one
        // within 1 mm.
        Assert.Equal("chassis", added.Parent.Name);
        Assert.True(Vector3.Distance(new Vector3(-0.4f, -1.2f, 0.5f), added.AbsTransform.TranslationVector) < 1e-3f);
    }
}
