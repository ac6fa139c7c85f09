/*
 * Exercises the server's model-editing routes against a car yft that the converter builds
 * in-process from .obj text. Each test starts a TestHost with one route group mapped. It then
 * either opens a siren session holding the car or posts a multipart form carrying it. The returned
 * zip entry is reloaded through LiveryEngine to check bone transforms, joint limits, vertex colour
 * bytes, collision bounds or index buffers. Car and LitCar are static Lazy values, so each is
 * built at most once and shared by every test here. Counts and JSON read-back checks come back in
 * URL-escaped X-Belvonia response headers.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Belvonia.Tools.Core.Doors;
using Belvonia.Tools.Core.Importing;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using SharpDX;
using Xunit;

namespace Belvonia.Tools.Tests;

// The jobs that edit a car's model (exhaust, doors, lights, windows, pose, remove, rename), over the
// converter's test car, each checked in the numbers of the file they send back.
public class ModelTests
{
    // testcar.yft built by the converter from a .obj with its default dummies: a chassis root at
    // the origin and 37 bones under it (doors, windows, exhaust, seats, wheels...).
    static byte[] Convert(string obj, string[] finishes)
    {
        // Read takes a file-name-to-bytes map, so the .obj text is UTF-8 encoded under
        // testcar.obj. Export returns a whole zip, of which only the stream/testcar.yft entry is
        // kept. Single throws if the zip holds no such entry or more than one.
        var draft = ConvertEngine.Read(new Dictionary<string, byte[]> { ["testcar.obj"] = Encoding.UTF8.GetBytes(obj) });
        using var zip = new ZipArchive(new MemoryStream(ConvertEngine.Export(draft, new ConvertJob("testcar", 1f, [], finishes))));
        using var data = new MemoryStream();
        zip.Entries.Single(e => e.FullName == "stream/testcar.yft").Open().CopyTo(data);
        return data.ToArray();
    }

    // ConvertTests.CarObj: a body box and four wheel boxes.
    static readonly Lazy<byte[]> Car = new(() => Convert(Encoding.UTF8.GetString(ConvertTests.CarObj()), []));

    // The same car with a one-sided glass pane on window_lf and a lamp box on headlight_l (light
    // ID 255, as the converter writes every vertex colour white).
    static readonly Lazy<byte[]> LitCar = new(() =>
    {
        // The counter starts at 40, the vertex count of the base car's five eight-corner boxes.
        // This is needed because .obj face indices are 1-based and count every vertex already in
        // the file.
        var text = new StringBuilder(Encoding.UTF8.GetString(ConvertTests.CarObj()));
        var vertices = 40;
        void Box(string name, float x0, float y0, float z0, float x1, float y1, float z1, bool pane = false)
        {
            text.Append("o ").Append(name).Append('\n');
            // Bit 0 of the corner number picks x, bit 1 picks y and bit 2 picks z. For example,
            // corner 5 (binary 101) is (x1, y0, z1).
            for (var i = 0; i < 8; i++)
                text.Append(FormattableString.Invariant($"v {((i & 1) == 0 ? x0 : x1)} {((i & 2) == 0 ? y0 : y1)} {((i & 4) == 0 ? z0 : z1)}\n"));
            // The pane's one quad, corners 0, 4, 6 and 2, uses only corners with bit 0 clear, so
            // it is the x0 face alone. The window therefore lies flat in the plane x = -0.92.
            foreach (var f in pane ? [[0, 4, 6, 2]] : new[] { new[] { 0, 2, 3, 1 }, [4, 5, 7, 6], [0, 1, 5, 4], [2, 6, 7, 3], [0, 4, 6, 2], [1, 3, 7, 5] })
                text.Append("f ").Append(string.Join(' ', f.Select(v => v + 1 + vertices))).Append('\n');
            // Without this step, the next box's faces would point at this box's corners.
            vertices += 8;
        }
        Box("window_lf", -0.92f, 0.2f, 0.9f, -0.9f, 0.9f, 1.3f, pane: true);
        Box("headlight_l", -0.6f, 2.2f, 0.6f, -0.3f, 2.25f, 0.75f);
        // The seven finishes follow the order of the seven objects in the text: body, four wheels,
        // window_lf and headlight_l.
        return Convert(text.ToString(), ["paint", "tire", "tire", "tire", "tire", "glass", "light"]);
    });

    /// <summary>
    /// Returns the host so that the caller disposes it with await using. The session holds only
    /// testcar.yft, the plain car unless another yft is given.
    /// </summary>
    static async Task<(TestHost Host, Guid Id)> Session(Action<WebApplication> map, byte[]? car = null)
    {
        var host = await TestHost.Start(map);
        var session = host.Get<SirenSessionStore>().Open([("testcar.yft", car ?? Car.Value)], [], host.Get<SharedTextureStore>().Textures);
        return (host, session.Id);
    }

    /// <summary>
    /// Single throws when the name is absent, so each test also checks which entry path the route
    /// wrote.
    /// </summary>
    static byte[] Entry(byte[] zip, string name)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var data = new MemoryStream();
        archive.Entries.Single(e => e.FullName == name).Open().CopyTo(data);
        return data.ToArray();
    }

    static Bone[] Bones(byte[] yft) => LiveryEngine.Load(yft, "testcar.yft").Fragment.Drawable.Skeleton.Bones.Items;

    /// <summary>
    /// AbsTransform gives the bone's model-space position. Bone.Translation, by contrast, is
    /// relative to its parent.
    /// </summary>
    static Vector3 At(byte[] yft, string bone) => Bones(yft).Single(b => b.Name == bone).AbsTransform.TranslationVector;

    /// <summary>
    /// The tolerance is 1e-3, which is a millimetre at the scale the pose test uses (0.1 is 10 cm).
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"{actual} is not {expected}");

    /// <summary>
    /// Header values arrive URL-escaped and must be unescaped before they are compared or parsed as
    /// JSON.
    /// </summary>
    static string Header(HttpResponseMessage response, string name) => Uri.UnescapeDataString(response.Headers.GetValues(name).Single());

    [Fact]
    public async Task ExhaustSave_MovesOneBoneAndAddsAnother_WhereTheyWereAsked()
    {
        // The first edit moves the existing exhaust bone. The second names exhaust_3, which the
        // car lacks, turned 0.3 rad about Z. The paths map sends testcar.yft to
        // stream/testcar.yft, which is why the entry is read under that name below.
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
        // Exactly one bone is reported moved and one added.
        Assert.Equal(("1", "1"), (Header(response, "X-Belvonia-Moved"), Header(response, "X-Belvonia-Added")));

        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "stream/testcar.yft");
        Near(new Vector3(-0.3f, -2.25f, 0.2f), At(saved, "exhaust"));
        var added = Bones(saved).Single(b => b.Name == "exhaust_3");
        Near(new Vector3(0f, -2.3f, 0.25f), added.AbsTransform.TranslationVector);
        // The new bone is attached under the chassis root.
        Assert.Equal("chassis", added.Parent.Name);
        // The engine's read-back finds both in place and unturned; the added bone carries the tag of its name.
        var checks = JsonDocument.Parse(Header(response, "X-Belvonia-Checks")).RootElement.EnumerateArray().ToList();
        // Every read-back check must show an offset under 1e-3 and a turn under 0.5.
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
        // The test does not fix which axis or sign holds the swing, only that the largest absolute
        // end is 70° in radians, about 1.2217, to three places.
        Assert.Equal(70f * MathF.PI / 180f, ends.Max(MathF.Abs), 3);
        Assert.True(drawable.Skeleton.Bones.Items[1].Flags.HasFlag(EBoneFlags.LimitRotation));
        var check = JsonDocument.Parse(Header(response, "X-Belvonia-Checks")).RootElement[0];
        // The check's degrees are compared without sign, to one place.
        Assert.Equal(70f, MathF.Abs(check.GetProperty("degrees").GetSingle()), 1);

        // A second save rewrites that limit in place rather than adding one.
        var again = DoorEngine.Apply([("testcar.yft", saved)], [new DoorEdit("door_dside_f", 40f)]);
        var rewritten = Assert.Single(LiveryEngine.Load(again.Files[0].Data, "testcar.yft").Fragment.Drawable.Joints.RotationLimits);
        Assert.Equal(40f * MathF.PI / 180f, new[] { rewritten.Min.X, rewritten.Min.Y, rewritten.Min.Z, rewritten.Max.X, rewritten.Max.Y, rewritten.Max.Z }.Max(MathF.Abs), 3);
    }

    /// <summary>
    /// One case refuses a bone that is not a panel. The other refuses an angle beyond the ±160°
    /// range the error states.
    /// </summary>
    [Theory]
    [InlineData("wheel_lf", 30f, "wheel_lf is not a door, hood or trunk bone.")]
    [InlineData("bonnet", 170f, "bonnet needs an angle between -160° and 160°.")]
    public async Task DoorSave_RefusesWhatIsNotAPanelOrAnAngle(string name, float degrees, string error)
    {
        var (host, id) = await Session(app => app.MapDoors());
        await using var _ = host;
        var response = await host.Client.PostAsJsonAsync($"/api/doors/{id}/save", new { edits = new[] { new { name, degrees } } });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(error, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    // The fourth byte of each vertex's first colour in the geometries drawn with the shader.
    static IEnumerable<byte> ColourMarks(byte[] yft, string shader) =>
        LiveryEngine.Load(yft, "testcar.yft").Fragment.Drawable.DrawableModels.High.SelectMany(m => m.Geometries)
            .Where(g => g.Shader.Name.ToString() == shader)
            .SelectMany(g => Enumerable.Range(0, g.VertexData.VertexCount).Select(v => g.VertexData.GetColour(v, (int)VertexSemantics.Colour0).A));

    [Fact]
    public async Task LightsSave_RepaintsTheLampsIdInItsVertexColours()
    {
        // The lit car is used here because the plain car has no lamp geometry.
        var (host, id) = await Session(app => app.MapLights(), LitCar.Value);
        await using var _ = host;
        // This precondition shows the lamp starts at 255, so finding 1 after the save proves a
        // change.
        Assert.All(ColourMarks(LitCar.Value, "vehicle_lightsemissive"), b => Assert.Equal(255, b));
        var response = await host.Client.PostAsJsonAsync($"/api/lights/{id}/save", new
        {
            edits = new[] { new { from = 255, to = 1, min = new[] { -1f, -1f, -1f }, max = new[] { 1f, 1f, 1f } } },
            paths = new Dictionary<string, string>(),
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        // With an empty paths map, the entry keeps the plain file name.
        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "testcar.yft");
        // Every lamp vertex now carries ID 1 (headlight left); the glass keeps its white.
        Assert.All(ColourMarks(saved, "vehicle_lightsemissive"), b => Assert.Equal(1, b));
        Assert.All(ColourMarks(saved, "vehicle_vehglass"), b => Assert.Equal(255, b));
    }

    [Fact]
    public async Task WindowsSave_WritesTheTintIntoTheGlass()
    {
        var (host, id) = await Session(app => app.MapWindows(), LitCar.Value);
        await using var _ = host;
        // The tint key is written in upper case while the bone is window_lf.
        var response = await host.Client.PostAsJsonAsync($"/api/windows/{id}/save", new { tint = new Dictionary<string, float> { ["WINDOW_LF"] = 0.4f } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "testcar.yft");
        // 0.4 of 255, in the fourth colour byte of the pane's four vertices; the lamp is untouched.
        Assert.Equal(Enumerable.Repeat((byte)102, 4), ColourMarks(saved, "vehicle_vehglass"));
        Assert.All(ColourMarks(saved, "vehicle_lightsemissive"), b => Assert.Equal(255, b));
    }

    // With a physics part on window_lf (a one-triangle stand-in shape), the glass pane becomes
    // its collision: a weak-glass mesh of the pane's two triangles, linked along their shared edge,
    // inside the rebuilt composite box.
    [Fact]
    public async Task WindowsSave_RebuildsTheWindowsCollisionFromItsGlass()
    {
        // The test adds a physics child with BoneTag 5 to the loaded fragment. It also appends a
        // one-triangle geometry bound, centred where the pane is, to the composite. The centre
        // (-0.91, 0.55, 1.1) is the midpoint of the window box in x, y and z.
        var yft = LiveryEngine.Load(LitCar.Value, "testcar.yft");
        var lod = yft.Fragment.PhysicsLODGroup.PhysicsLOD1;
        lod.Children.data_items = [.. lod.Children.data_items, new FragPhysTypeChild { BoneTag = 5 }];
        var old = new BoundGeometry
        {
            Type = BoundsType.Geometry, Vertices = [new(-0.1f, -0.1f, -0.1f), new(0.1f, 0.1f, 0.1f), new(0.1f, -0.1f, 0.1f)],
            Polygons = [new BoundPolygonTriangle { vertIndex1 = 0, vertIndex2 = 1, vertIndex3 = 2 }], Materials = [default], PolygonMaterialIndices = [0],
            Position = new Vector3(-0.91f, 0.55f, 1.1f),
        };
        var composite = (BoundComposite)lod.Bound;
        composite.Children.data_items = [.. composite.Children.data_items, old];
        // The edited fragment is saved to bytes and opened as the session's car, while the shared
        // LitCar bytes are passed only to Load.
        var (host, id) = await Session(app => app.MapWindows(), yft.Save());
        await using var _ = host;

        var response = await host.Client.PostAsJsonAsync($"/api/windows/{id}/save", new { rebuildCollision = true });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var saved = LiveryEngine.Load(Entry(await response.Content.ReadAsByteArrayAsync(), "testcar.yft"), "testcar.yft");
        var hull = (BoundComposite)saved.Fragment.PhysicsLODGroup.PhysicsLOD1.Bound;
        // The rebuilt window shape is expected as the composite's last child.
        var shape = Assert.IsType<BoundGeometry>(hull.Children.data_items[^1]);
        // The pane quad becomes four vertices and two triangles.
        Assert.Equal((4, 2), (shape.Vertices.Length, shape.Polygons.Length));
        var material = Assert.Single(shape.Materials);
        Assert.Equal((120, EBoundMaterialFlags.FLAG_SEE_THROUGH | EBoundMaterialFlags.FLAG_SHOOT_THROUGH_FX), (material.Type.Index, material.Flags));
        var (a, b) = (Assert.IsType<BoundPolygonTriangle>(shape.Polygons[0]), Assert.IsType<BoundPolygonTriangle>(shape.Polygons[1]));
        // Each triangle has exactly one edge index that is not 0xFFFF. In a it names polygon 1 and
        // in b polygon 0, so the two triangles point at each other across the diagonal.
        Assert.Equal((1, 0), (new[] { a.edgeIndex1, a.edgeIndex2, a.edgeIndex3 }.Single(e => e != 0xFFFF), new[] { b.edgeIndex1, b.edgeIndex2, b.edgeIndex3 }.Single(e => e != 0xFFFF)));
        foreach (var corner in new[] { shape.BoxMin, shape.BoxMax })
        {
            // A box corner is shifted by CenterGeom and then placed by the shape's transform into
            // composite space. Clamping leaves it unchanged only if it already lies inside the
            // hull box.
            var placed = Vector3.TransformCoordinate(corner + shape.CenterGeom, shape.Transform);
            Assert.True(placed == Vector3.Clamp(placed, hull.BoxMin, hull.BoxMax), $"{placed} is outside {hull.BoxMin} {hull.BoxMax}");
        }
    }

    /// <summary>
    /// The model routes take the car as an uploaded file rather than a session, with the edits as a
    /// JSON form field.
    /// </summary>
    static MultipartFormDataContent Form(object edits)
    {
        return new MultipartFormDataContent
        {
            { new ByteArrayContent(Car.Value), "files", "testcar.yft" },
            { new StringContent(JsonSerializer.Serialize(edits)), "edits" },
        };
    }

    [Fact]
    public async Task Pose_PlacesTheEditedBonesAndLeavesTheOthers()
    {
        await using var host = await TestHost.Start(app => app.MapModel());
        // Every bone keeps its pose but three: wheel_lf is lifted 10 cm, the bonnet tilts 0.4 rad
        // about X, and window_lf moves under door_dside_f to (-0.8, 0.5, 1) in the car (ModelEdit
        // places each bone at its pose position in model space).
        var tilt = Quaternion.RotationAxis(Vector3.UnitX, 0.4f);
        // Every bone is posted, since the refusal test below shows that a partial bone list is
        // rejected. window_lf is given parent index 1, which the assertions confirm is
        // door_dside_f.
        var poses = Bones(Car.Value).Select(b => new
        {
            index = (int)b.Index, name = b.Name, parent = b.Name == "window_lf" ? 1 : (int)b.ParentIndex,
            position = b.Name == "window_lf" ? [-0.8f, 0.5f, 1f] : new[] { b.Translation.X, b.Translation.Y, b.Translation.Z + (b.Name == "wheel_lf" ? 0.1f : 0f) },
            rotation = b.Name == "bonnet" ? [tilt.X, tilt.Y, tilt.Z, tilt.W] : new[] { 0f, 0f, 0f, 1f }, scale = new[] { 1f, 1f, 1f },
        }).ToArray();
        var response = await host.Client.PostAsync("/api/model/pose", Form(new { shown = "testcar.yft", bones = poses }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "testcar.yft");
        // The expected z of 0.4 means that the wheel's pose at z 0.3 was raised by the 0.1 added
        // above.
        Near(new Vector3(-0.85f, 1.5f, 0.4f), At(saved, "wheel_lf"));
        Near(At(Car.Value, "wheel_rf"), At(saved, "wheel_rf"));
        var window = Bones(saved).Single(b => b.Name == "window_lf");
        Near(new Vector3(-0.8f, 0.5f, 1f), window.AbsTransform.TranslationVector);
        Assert.Equal("door_dside_f", window.Parent.Name);
        // The door is posted unrotated, so the window's local offset is just its target minus the
        // door's model-space position.
        Near(new Vector3(-0.8f, 0.5f, 1f) - At(Car.Value, "door_dside_f"), window.Translation);
        var bonnet = Bones(saved).Single(b => b.Name == "bonnet");
        Near(At(Car.Value, "bonnet"), bonnet.AbsTransform.TranslationVector);
        // The bonnet stays at its original position, but its Y axis now matches UnitY rotated 0.4
        // rad about X.
        Near(Vector3.Transform(Vector3.UnitY, tilt), Vector3.TransformNormal(Vector3.UnitY, bonnet.AbsTransform));
    }

    [Fact]
    public async Task Pose_WithBonesThatDontMatchTheFile_IsRefused()
    {
        await using var host = await TestHost.Start(app => app.MapModel());
        // Only the chassis root is sent, far fewer bones than the file holds.
        var response = await host.Client.PostAsync("/api/model/pose", Form(new
        {
            shown = "testcar.yft",
            bones = new[] { new { index = 0, name = "chassis", parent = -1, position = new[] { 0f, 0f, 0f }, rotation = new[] { 0f, 0f, 0f, 1f } } },
        }));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The message is compared exactly as the route returns it.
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
        // Triangles are counted only when their three indices differ, so the degenerate filler is
        // excluded. That gives 60 - 12 = 48, and the header reports the same 12.
        Assert.Equal((48, "12"), (triangles, Header(response, "X-Belvonia-Removed")));
    }

    [Fact]
    public async Task RenameYft_RenamesTheFragmentInsideTheFile()
    {
        await using var host = await TestHost.Start(app => app.MapRename());
        // The names field gives the output entry name. The tokens field swaps testcar for mycar in
        // the file.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Car.Value), "files", "testcar.yft" },
            { new StringContent("mycar.yft"), "names" },
            { new StringContent("[{\"from\":\"testcar\",\"to\":\"mycar\"}]"), "tokens" },
        };
        var response = await host.Client.PostAsync("/api/rename/yft", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var saved = Entry(await response.Content.ReadAsByteArrayAsync(), "mycar.yft");
        // The fragment name inside the file carries the new token.
        Assert.Equal("pack:/mycar", LiveryEngine.Load(saved, "mycar.yft").Fragment.Name);
    }
}
