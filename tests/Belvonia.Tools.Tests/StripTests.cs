using System.Net;
using System.Reflection;
using System.Text.Json;
using Belvonia.Tools.Core.Clothes;
using Belvonia.Tools.Core.Dlc;
using Belvonia.Tools.Core.Strip;
using Belvonia.Tools.Server;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Belvonia.Tools.Tests;

/// <summary>
/// The logo library through StripEndpoints.MapStrip, harvested from a game folder made here: a
/// placeholder executable and an OPEN archive with one badge drawable, its texture dictionary and
/// a drawable that is no badge. GameKeys is process-wide, so it is emptied for these tests and
/// put back afterwards.
/// </summary>
[Collection("GameKeys")]
public sealed class StripTests : IAsyncLifetime
{
    private readonly string game = Directory.CreateTempSubdirectory("belvonia-badges-").FullName;
    private readonly string folder = BadgeCatalog.Folder;
    private readonly (bool, string?) keys = (GameKeys.Loaded, GameKeys.Folder);
    private TestHost host = null!;

    private static void Keys(bool loaded, string? at)
    {
        typeof(GameKeys).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, loaded);
        typeof(GameKeys).GetProperty(nameof(GameKeys.Folder))!.SetValue(null, at);
    }

    /// <summary>A 1 x 0.5 plate in the XZ plane facing -Y, with its UVs on the left half of a 64x32 texture.</summary>
    private static byte[] Ydd(string name, string texture) => FitYddBake.BakeRigid(new FitYddBake.MeshData(name,
        [1, 2, 3, 2, 2, 3, 2, 2, 3.5f, 1, 2, 3.5f], [0, -1, 0, 0, -1, 0, 0, -1, 0, 0, -1, 0],
        [0, 0, 0.5f, 0, 0.5f, 1, 0, 1], [0, 1, 2, 0, 2, 3], 0, texture));

    public async Task InitializeAsync()
    {
        using var image = new Image<Rgba32>(64, 32, new Rgba32(255, 255, 255, 255));
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        File.WriteAllBytes(Path.Combine(game, "GTA5.exe"), "placeholder, not the game"u8.ToArray());
        var vehicles = new RpfWriter()
            .Resource("badge_belv.ydd", Ydd("badge_belv", "belv_logo"))
            .Resource("badge_belv.ytd", FitYtdBake.BakeDiffuse("belv_logo", png.ToArray()))
            .Resource("wheel_belv.ydd", Ydd("wheel_belv", "belv_logo"));
        new RpfWriter().Archive("x64/levels/gta5/vehicles.rpf", vehicles).Save(Path.Combine(game, "x64e.rpf"));
        BadgeCatalog.Folder = Path.Combine(game, "library");
        Keys(false, null);
        host = await TestHost.Start(app => app.MapStrip());
    }

    public async Task DisposeAsync()
    {
        await host.DisposeAsync();
        BadgeCatalog.Folder = folder;
        Keys(keys.Item1, keys.Item2);
        Directory.Delete(game, true);
    }

    // badge-refresh, then badge-list: the library lists the badge and previews it.
    [Fact]
    public async Task RefreshHarvestsTheGamesBadgesIntoTheLibrary()
    {
        // No game anywhere: the user is told so.
        var none = await host.Client.PostAsync("/api/strip/badges/refresh", null);
        Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
        Assert.Contains("wasn't found", await none.Content.ReadAsStringAsync());

        // The game found the way another tool would have found it.
        Assert.True(GameKeys.Ensure(game));
        var refreshed = await host.Client.PostAsync("/api/strip/badges/refresh", null);
        using (var json = JsonDocument.Parse(await refreshed.Content.ReadAsStringAsync()))
            Assert.Equal(1, json.RootElement.GetProperty("count").GetInt32());
        using (var json = JsonDocument.Parse(await host.Client.GetStringAsync("/api/strip/badges")))
            Assert.Equal("badge_belv", Assert.Single(json.RootElement.GetProperty("badges").EnumerateArray()).GetString());

        var preview = Image.Identify(await host.Client.GetByteArrayAsync("/api/strip/badges/badge_belv/preview"));
        Assert.Equal((60, 60), (preview.Width, preview.Height));
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/api/strip/badges/wheel_belv/preview")).StatusCode);

        // The mesh is centred, faces where its normals point and runs along X.
        var mesh = BadgeCatalog.Get("badge_belv")!;
        Assert.Equal("belv_logo", mesh.TextureName);
        Assert.Equal([1, 0, 0.5f], mesh.Size);
        Assert.Equal([-0.5f, 0, -0.25f], mesh.Positions[..3]);
        Assert.Equal([0, -1, 0], mesh.Facing);
        Assert.Equal([1, 0, 0], mesh.Axis);
        Assert.Equal((64, 32), (Image.Identify(mesh.TexturePng).Width, Image.Identify(mesh.TexturePng).Height));
    }
}
