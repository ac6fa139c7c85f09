using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Core.Importing;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using SharpDX;
using Xunit;

namespace Belvonia.Tools.Tests;

// The jobs that edit a car's model (exhaust, doors, seats, pose, remove, rename), over the
// converter's test car, each checked in the numbers of the file they send back.
public class ModelTests
{
    // testcar.yft built by the converter from ConvertTests.CarObj with its default dummies: a
    // chassis root at the origin and 37 bones under it (doors, windows, exhaust, seats, wheels...).
    internal static readonly Lazy<byte[]> Car = new(() =>
    {
        var draft = ConvertEngine.Read(new Dictionary<string, byte[]> { ["testcar.obj"] = ConvertTests.CarObj() });
        using var zip = new ZipArchive(new MemoryStream(ConvertEngine.Export(draft, new ConvertJob("testcar", 1f, [], []))));
        using var data = new MemoryStream();
        zip.Entries.Single(e => e.FullName == "stream/testcar.yft").Open().CopyTo(data);
        return data.ToArray();
    });

    static async Task<(TestHost Host, Guid Id)> Session(Action<WebApplication> map)
    {
        var host = await TestHost.Start(map);
        var session = host.Get<SirenSessionStore>().Open([("testcar.yft", Car.Value)], [], host.Get<SharedTextureStore>().Textures);
        return (host, session.Id);
    }

    static byte[] Entry(byte[] zip, string name)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var data = new MemoryStream();
        archive.Entries.Single(e => e.FullName == name).Open().CopyTo(data);
        return data.ToArray();
    }

    static Bone[] Bones(byte[] yft) => LiveryEngine.Load(yft, "testcar.yft").Fragment.Drawable.Skeleton.Bones.Items;

    static Vector3 At(byte[] yft, string bone) => Bones(yft).Single(b => b.Name == bone).AbsTransform.TranslationVector;

    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"{actual} is not {expected}");

    static string Header(HttpResponseMessage response, string name) => Uri.UnescapeDataString(response.Headers.GetValues(name).Single());

    [Fact]
    public async Task ExhaustSave_MovesOneBoneAndAddsAnother_WhereTheyWereAsked()
    {
        var (host, id) = await Session(app => app.MapExhaust());
        await using var _ = host;
        var turned = Quaternion.RotationAxis(Vector3.UnitZ, 0.3f);
        var response = await host.Client.PostAsJsonAsync($"/api/exhaust/{id}/save", new
        {
            edits = new object[]
            {
                new { name = "exhaust", position = new[] { -0.3f, -2.25f, 0.2f }, rotation = new[] { 0f, 0f, 0f, 1f } },
                new { name = "exhaust_3", position = new[] { 0f, -2.3f, 0.25f }, rotation = new[] { turned.X, turned.Y, turned.Z, turned.W } },
            },
            paths = new Dictionary<string, string> { ["testcar.yft"] = "stream/testcar.yft" },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(("1", "1"), (Header(response, "X-Belvonia-Moved"), Header(response, "X-Belvonia-Added")));

        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "stream/testcar.yft");
        Near(new Vector3(-0.3f, -2.25f, 0.2f), At(saved, "exhaust"));
        var added = Bones(saved).Single(b => b.Name == "exhaust_3");
        Near(new Vector3(0f, -2.3f, 0.25f), added.AbsTransform.TranslationVector);
        Assert.Equal("chassis", added.Parent.Name);
        // The engine's read-back finds both in place and unturned; the added bone carries the tag of its name.
        var checks = JsonDocument.Parse(Header(response, "X-Belvonia-Checks")).RootElement.EnumerateArray().ToList();
        Assert.All(checks, c => Assert.True(c.GetProperty("off").GetSingle() < 1e-3f && c.GetProperty("turn").GetSingle() < 0.5f, c.ToString()));
        Assert.True(checks.Single(c => c.GetProperty("name").GetString() == "exhaust_3").GetProperty("tag").GetBoolean());
    }

    [Fact]
    public async Task DoorSave_WritesTheOpeningAngleIntoTheJointLimits()
    {
        var (host, id) = await Session(app => app.MapDoors());
        await using var _ = host;
        var response = await host.Client.PostAsJsonAsync($"/api/doors/{id}/save", new { edits = new[] { new { name = "door_dside_f", degrees = 70f } } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "testcar.yft");
        var drawable = LiveryEngine.Load(saved, "testcar.yft").Fragment.Drawable;
        // The car had no limits, so the new one names the door by its bone index (1) and swings from 0 to 70 degrees.
        var limit = Assert.Single(drawable.Joints.RotationLimits);
        Assert.Equal(1, limit.BoneId);
        var ends = new[] { limit.Min.X, limit.Min.Y, limit.Min.Z, limit.Max.X, limit.Max.Y, limit.Max.Z };
        Assert.Equal(70f * MathF.PI / 180f, ends.Max(MathF.Abs), 3);
        Assert.True(drawable.Skeleton.Bones.Items[1].Flags.HasFlag(EBoneFlags.LimitRotation));
        var check = JsonDocument.Parse(Header(response, "X-Belvonia-Checks")).RootElement[0];
        Assert.Equal(70f, MathF.Abs(check.GetProperty("degrees").GetSingle()), 1);
    }

    [Fact]
    public async Task SeatSave_MovesTheSeatBoneByTheOffset()
    {
        var (host, id) = await Session(app => app.MapSeat());
        await using var _ = host;
        var response = await host.Client.PostAsJsonAsync($"/api/seat/{id}/save", new { offsets = new Dictionary<string, float[]> { ["seat_dside_f"] = [0f, -0.1f, 0.05f] } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var saved = await response.Content.ReadAsByteArrayAsync();
        Near(At(Car.Value, "seat_dside_f") + new Vector3(0f, -0.1f, 0.05f), At(saved, "seat_dside_f"));
        Near(At(Car.Value, "seat_pside_f"), At(saved, "seat_pside_f"));
    }

    static MultipartFormDataContent Form(object edits)
    {
        return new MultipartFormDataContent
        {
            { new ByteArrayContent(Car.Value), "files", "testcar.yft" },
            { new StringContent(JsonSerializer.Serialize(edits)), "edits" },
        };
    }

    [Fact]
    public async Task Pose_MovesTheBoneAndLeavesTheOthers()
    {
        await using var host = await TestHost.Start(app => app.MapModel());
        // Every bone keeps its pose but three: wheel_lf is lifted 10 cm, the bonnet tilts 0.4 rad
        // about X, and window_lf moves under door_dside_f, 10 cm out and 20 cm up from it.
        var tilt = Quaternion.RotationAxis(Vector3.UnitX, 0.4f);
        var poses = Bones(Car.Value).Select(b => new
        {
            index = (int)b.Index, name = b.Name, parent = b.Name == "window_lf" ? 1 : (int)b.ParentIndex,
            position = b.Name == "window_lf" ? [0.1f, 0f, 0.2f] : new[] { b.Translation.X, b.Translation.Y, b.Translation.Z + (b.Name == "wheel_lf" ? 0.1f : 0f) },
            rotation = b.Name == "bonnet" ? [tilt.X, tilt.Y, tilt.Z, tilt.W] : new[] { 0f, 0f, 0f, 1f }, scale = new[] { 1f, 1f, 1f },
        }).ToArray();
        var response = await host.Client.PostAsync("/api/model/pose", Form(new { shown = "testcar.yft", bones = poses }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "testcar.yft");
        Near(new Vector3(-0.85f, 1.5f, 0.4f), At(saved, "wheel_lf"));
        Near(At(Car.Value, "wheel_rf"), At(saved, "wheel_rf"));
        Near(At(Car.Value, "door_dside_f") + new Vector3(0.1f, 0f, 0.2f), At(saved, "window_lf"));
        Assert.Equal("door_dside_f", Bones(saved).Single(b => b.Name == "window_lf").Parent.Name);
        var bonnet = Bones(saved).Single(b => b.Name == "bonnet");
        Near(At(Car.Value, "bonnet"), bonnet.AbsTransform.TranslationVector);
        Near(Vector3.Transform(Vector3.UnitY, tilt), Vector3.TransformNormal(Vector3.UnitY, bonnet.AbsTransform));
    }

    [Fact]
    public async Task Pose_WithBonesThatDontMatchTheFile_IsRefused()
    {
        await using var host = await TestHost.Start(app => app.MapModel());
        var response = await host.Client.PostAsync("/api/model/pose", Form(new
        {
            shown = "testcar.yft",
            bones = new[] { new { index = 0, name = "chassis", parent = -1, position = new[] { 0f, 0f, 0f }, rotation = new[] { 0f, 0f, 0f, 1f } } },
        }));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("العظام ما طابقت الملف.", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Remove_DeletesTheTrianglesOfThePickedBone()
    {
        await using var host = await TestHost.Start(app => app.MapModel());
        var wheel = Bones(Car.Value).Single(b => b.Name == "wheel_lf").Index;
        var response = await host.Client.PostAsync("/api/model/remove", Form(new { shown = "testcar.yft", bones = new[] { (int)wheel } }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "testcar.yft");
        var geometries = LiveryEngine.Load(saved, "testcar.yft").Fragment.Drawable.DrawableModels.High.SelectMany(m => m.Geometries).ToList();
        // The wheel box's 12 triangles are gone from the car's 60 (an emptied geometry keeps one degenerate triangle).
        var triangles = geometries.SelectMany(g => g.IndexBuffer.Indices.Chunk(3)).Where(t => t.Distinct().Count() == 3).Count();
        Assert.Equal((48, "12"), (triangles, Header(response, "X-Belvonia-Removed")));
    }

    [Fact]
    public async Task RenameYft_RenamesTheFragmentInsideTheFile()
    {
        await using var host = await TestHost.Start(app => app.MapRename());
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Car.Value), "files", "testcar.yft" },
            { new StringContent("mycar.yft"), "names" },
            { new StringContent("[{\"from\":\"testcar\",\"to\":\"mycar\"}]"), "tokens" },
        };
        var response = await host.Client.PostAsync("/api/rename/yft", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "mycar.yft");
        Assert.Equal("pack:/mycar", LiveryEngine.Load(saved, "mycar.yft").Fragment.Name);
    }
}
