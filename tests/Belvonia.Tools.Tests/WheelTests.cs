using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Core.Wheels;
using Belvonia.Tools.Server;
using Xunit;

namespace Belvonia.Tools.Tests;

// The wheel jobs on a car session (/api/wheels and the widebody arches), over the converter's test car.
public class WheelTests
{
    static async Task<(TestHost Host, Guid Id)> Open(Action<WebApplication> map)
    {
        var host = await TestHost.Start(map);
        var session = host.Get<SirenSessionStore>().Open([("testcar.yft", LiveryTests.Converted.Value)], [], host.Get<SharedTextureStore>().Textures);
        return (host, session.Id);
    }

    static WheelInfo Wheel(WheelReport report, string name) => report.Wheels.Single(w => w.Name == name);

    [Fact]
    public async Task InspectAndSave_MoveTheEditedWheelOutAndTurnIt()
    {
        var (host, id) = await Open(app => app.MapWheels());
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
        Assert.NotEqual(Wheel(before, "wheel_lf").Rotation, Wheel(after, "wheel_lf").Rotation);
        Assert.Equal(Wheel(before, "wheel_rf").Position, Wheel(after, "wheel_rf").Position);
        // Every collider now takes its tyre's radius, and the body's collision was pushed clear of the wheels.
        Assert.All(after.Wheels, w => Assert.Equal(w.VisualRadius, w.CollisionRadius, 2));
        Assert.NotEqual(before.Body, after.Body);
    }

    [Fact]
    public async Task Save_WithNothingToChange_IsRefused()
    {
        var (host, id) = await Open(app => app.MapWheels());
        await using var _ = host;
        var response = await host.Client.PostAsJsonAsync($"/api/wheels/{id}/save", new { wheels = new { }, matchRadius = false, clearCollision = false, clearance = 0f });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("ما في تعديل على الكفرات.", JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Arches_ReportTheBodyCollisionWithoutTheWheels()
    {
        var (host, id) = await Open(app => app.MapWidebody());
        await using var _ = host;
        var response = await host.Client.GetAsync($"/api/widebody/{id}/arches");
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("body");
        // The body box of the test car: 1.8 wide, from Z 0.3 up, with the wheels (down to Z 0) left out.
        var box = body.EnumerateArray().Select(e => e.GetSingle()).ToArray();
        Assert.Equal(6, box.Length);
        Assert.True(box[2] > 0.2f, "body starts at " + box[2]);
        Assert.Equal(1.8f, box[3] - box[0], 1);
    }
}
