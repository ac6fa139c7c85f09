using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Core.Wheels;
using Belvonia.Tools.Server;
using SharpDX;
using Xunit;

namespace Belvonia.Tools.Tests;

// The wheel jobs on a car session (/api/wheels, and the collision the widebody arches route reads),
// over the converter's test car.
public class WheelTests
{
    static async Task<(TestHost Host, Guid Id)> Open()
    {
        var host = await TestHost.Start(app => app.MapWheels());
        var session = host.Get<SirenSessionStore>().Open([("testcar.yft", LiveryTests.Converted.Value)], [], host.Get<SharedTextureStore>().Textures);
        return (host, session.Id);
    }

    static WheelInfo Wheel(WheelReport report, string name) => report.Wheels.Single(w => w.Name == name);

    [Fact]
    public async Task InspectAndSave_MoveTheEditedWheelOutAndTurnIt()
    {
        var (host, id) = await Open();
        await using var _ = host;
        var inspected = JsonDocument.Parse(await host.Client.GetStringAsync($"/api/wheels/{id}")).RootElement;
        Assert.Equal(4, inspected.GetProperty("wheels").GetArrayLength());

        var response = await host.Client.PostAsJsonAsync($"/api/wheels/{id}/save", new
        {
            wheels = new Dictionary<string, object> { ["WHEEL_LF"] = new { offset = 0.05f, camber = -4f, toe = 0f } },
            matchRadius = true, clearCollision = true, clearance = 0.01f,
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("testcar.yft", response.Content.Headers.ContentDisposition?.FileName);

        var before = WheelEngine.Inspect(LiveryTests.Converted.Value, "testcar.yft");
        var after = WheelEngine.Inspect(await response.Content.ReadAsByteArrayAsync(), "testcar.yft");
        // The left front wheel goes 5 cm further out to the left and tilts; the others stay put.
        Assert.Equal(Wheel(before, "wheel_lf").Position[0] - 0.05f, Wheel(after, "wheel_lf").Position[0], 3);
        // Negative camber tips the wheel's top in, towards +X on the left.
        var r = Wheel(after, "wheel_lf").Rotation;
        Assert.True(Vector3.Transform(Vector3.UnitZ, new Quaternion(r[0], r[1], r[2], r[3])).X > 0.05f);
        Assert.Equal(Wheel(before, "wheel_rf").Position, Wheel(after, "wheel_rf").Position);
        // Every collider now takes its tyre's radius, and the body's collision was pushed clear of the wheels.
        Assert.All(after.Wheels, w => Assert.Equal(w.VisualRadius, w.CollisionRadius, 2));
        Assert.NotEqual(before.Body, after.Body);
    }

    [Fact]
    public async Task Save_WithNothingToChange_IsRefused()
    {
        var (host, id) = await Open();
        await using var _ = host;
        var response = await host.Client.PostAsJsonAsync($"/api/wheels/{id}/save", new { wheels = new { }, matchRadius = false, clearCollision = false, clearance = 0f });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("ما في تعديل على الكفرات.", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public void Collision_IsTheBodyWithoutTheWheels()
    {
        // As the widebody arches route reads it: the body's box and its edges, the wheels left out.
        var (chassis, shell) = WheelEngine.Collision(LiveryTests.Converted.Value, "testcar.yft");
        // The test car's body box runs from Z 0.3 up, 1.8 wide; the wheels reach down to Z 0.
        Assert.Equal([-0.9f, -2.2f, 0.3f, 0.9f, 2.2f, 1.5f], chassis.Select(v => MathF.Round(v, 2)));
        Assert.NotEmpty(shell);
        Assert.Equal(0, shell.Length % 6);
        Assert.True(shell.Where((_, i) => i % 3 == 2).Min() >= 0.29f);
    }
}
