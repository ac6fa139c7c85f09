/*
 * Checks SeatEngine.CustomLayout, both directly and through POST /api/seat/layout. A base layout
 * is copied under a new name, a steering wheel offset is written into it, and seats and entry
 * points are added for seat bones the base lacks. Layout and Refs read the returned meta back into
 * its first layout item and the ref attributes of one list.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using Belvonia.Tools.Core.Seat;
using Belvonia.Tools.Server;
using Xunit;

namespace Belvonia.Tools.Tests;

public class SeatTests
{
    /// <summary>
    /// Layout takes the first Item under VehicleLayoutInfos; each ! throws if that level is
    /// missing.
    /// </summary>
    static XElement Layout(string meta) =>
        XDocument.Parse(meta).Root!.Element("VehicleLayoutInfos")!.Element("Item")!;

    /// <summary>
    /// Refs gives one entry per Item in the list, null where the item lacks the info element or its
    /// ref.
    /// </summary>
    static List<string?> Refs(XElement layout, string list, string info) =>
        layout.Element(list)!.Elements("Item").Select(i => i.Element(info)?.Attribute("ref")?.Value).ToList();

    // POST /api/seat/layout: a two-seat base gets the rear seats its extra bones ask for.
    [Fact]
    public async Task SeatLayoutAddsTheSeatsOfExtraBones()
    {
        await using var host = await TestHost.Start(app => app.MapSeat());
        var response = await host.Client.PostAsJsonAsync("/api/seat/layout",
            new { layout = "layout_low", name = "MY_COUPE", wheel = new[] { 0, 0.4f, 0.3f }, bones = new[] { "seat_dside_r", "", "seat_pside_r" } });
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var layout = Layout(json.RootElement.GetProperty("meta").GetString()!);
        Assert.Equal("MY_COUPE", layout.Element("Name")!.Value);
        Assert.Equal(4, Refs(layout, "Seats", "SeatInfo").Distinct().Count());
        Assert.Equal(4, Refs(layout, "EntryPoints", "EntryPointInfo").Distinct().Count());
        var wheel = layout.Element("SteeringWheelOffset")!;
        // The offset is written with six decimals.
        Assert.Equal(("0.000000", "0.400000", "0.300000"), (wheel.Attribute("x")!.Value, wheel.Attribute("y")!.Value, wheel.Attribute("z")!.Value));
    }

    /// <summary>
    /// The refused cases are an empty name, a name with a space, an unknown base layout, and the
    /// seat_roof bone. Each gives 400 with an error field.
    /// </summary>
    [Theory]
    [InlineData("LAYOUT_STANDARD", "", "seat_dside_r")]
    [InlineData("LAYOUT_STANDARD", "my layout", "seat_dside_r")]
    [InlineData("LAYOUT_NOPE", "A", "seat_dside_r")]
    [InlineData("LAYOUT_STANDARD", "A", "seat_roof")]
    public async Task SeatLayoutRefusesMissingBadAndUnknownNames(string layout, string name, string bone)
    {
        await using var host = await TestHost.Start(app => app.MapSeat());
        var response = await host.Client.PostAsJsonAsync("/api/seat/layout", new { layout, name, wheel = new[] { 0f, 0, 0 }, bones = new[] { bone } });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("error", await response.Content.ReadAsStringAsync());
    }

    // A bone whose seat the base already has adds nothing; a bone whose donor seat has no entry
    // point adds a seat only.
    [Fact]
    public void CustomLayoutSkipsSeatsTheBaseHas()
    {
        var standard = Layout(SeatEngine.CustomLayout("LAYOUT_STANDARD", "A", [0, 0, 0], ["seat_dside_f", "seat_pside_r"]));
        Assert.Equal(4, Refs(standard, "Seats", "SeatInfo").Count);
        var third = Layout(SeatEngine.CustomLayout("LAYOUT_STANDARD", "B", [0, 0, 0], ["seat_dside_r1"]));
        Assert.Equal((5, 4), (Refs(third, "Seats", "SeatInfo").Count, Refs(third, "EntryPoints", "EntryPointInfo").Count));
        // A NaN in the wheel offset throws InvalidOperationException, even with no bones passed.
        Assert.Throws<InvalidOperationException>(() => SeatEngine.CustomLayout("LAYOUT_STANDARD", "C", [0, float.NaN, 0]));
    }
}
