using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Belvonia.Tools.Core.Clothes;
using Belvonia.Tools.Core.Dlc;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using Xunit;

namespace Belvonia.Tools.Tests;

/// <summary>
/// A game folder made here: a placeholder executable (keys can't be read, only found) and OPEN
/// archives holding the freemode ped's drawables, textures and a walk clip. The ped is extracted
/// once through the fit-ped-ensure route; the cache it leaves is removed again afterwards. GameKeys
/// is process-wide, so it is emptied first and put back afterwards.
/// </summary>
public sealed class FitPedGame : IAsyncLifetime
{
    public string Game = Path.Combine(Path.GetTempPath(), "belvonia-fitped-" + Guid.NewGuid().ToString("N"));
    private TestHost host = null!;
    public HttpClient Client = null!;
    public JsonElement Extracted;
    private string cacheRoot = "", model = "";
    private bool rootWasEmpty, modelExisted;
    private readonly (bool, string?) keys = (GameKeys.Loaded, GameKeys.Folder);

    internal static void Keys(bool loaded, string? at)
    {
        typeof(GameKeys).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, loaded);
        typeof(GameKeys).GetProperty(nameof(GameKeys.Folder))!.SetValue(null, at);
    }

    /// <summary>A rigid drawable baked by the fit tools, its height spread over the given span.</summary>
    private static byte[] Ydd(string name, float height)
    {
        var rnd = new Random(name.Length);
        const int n = 300;
        float[] pos = Enumerable.Range(0, n * 3).Select(i => i % 3 == 2 ? height * (i / 3) / (n - 1) : (float)rnd.NextDouble()).ToArray();
        float[] normals = Enumerable.Repeat(new[] { 0f, 0f, 1f }, n).SelectMany(v => v).ToArray();
        float[] uvs = Enumerable.Range(0, n * 2).Select(_ => (float)rnd.NextDouble()).ToArray();
        int[] idx = Enumerable.Range(0, n - 2).SelectMany(i => new[] { i, i + 1, i + 2 }).ToArray();
        return FitYddBake.BakeRigid(new FitYddBake.MeshData(name, pos, normals, uvs, idx, 0, name + "_diff"));
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Game);
        await File.WriteAllBytesAsync(Path.Combine(Game, "GTA5.exe"), "placeholder, not the game"u8.ToArray());
        const string ped = "models/cdimages/streamedpeds_mp.rpf";
        var peds = new RpfWriter()
            .Resource("mp_m_freemode_01/head_000_r.ydd", Ydd("head_000_r", 0.3f))
            .Resource("mp_m_freemode_01/uppr_015_r.ydd", Ydd("uppr_015_r", 0.6f))
            .Resource("mp_m_freemode_01/lowr_021_r.ydd", Ydd("lowr_021_r", 1.0f))
            .Resource("mp_m_freemode_01/lowr_054_r.ydd", Ydd("lowr_054_r", 0.4f))
            .Resource("mp_m_freemode_01/feet_000_u.ydd", Ydd("feet_000_u", 0.1f))
            .Resource("mp_m_freemode_01/head_diff_000_a_whi.ytd", FitYtdBake.BakeDiffuse("head_diff_000_a_whi", FitYtdBake.PlaceholderPng()))
            .Resource("mp_m_freemode_01/lowr_diff_054_a_uni.ytd", FitYtdBake.BakeDiffuse("lowr_diff_054_a_uni", FitYtdBake.PlaceholderPng()))
            .Resource("mp_m_freemode_01/lowr_diff_021_a_uni.ytd", FitYtdBake.BakeDiffuse("lowr_diff_021_a_uni", FitYtdBake.PlaceholderPng()))
            .Resource("mp_f_freemode_01/head_000_r.ydd", Ydd("f_head_000_r", 0.3f));
        new RpfWriter().Archive(ped, peds).Save(Path.Combine(Game, "x64v.rpf"));
        new RpfWriter().Resource("x64/anim/move_m@generic.ycd", new YcdFile { ClipMapEntries = [] }.Save())
            .Save(Path.Combine(Game, "update", "update.rpf"));

        cacheRoot = FitGamePed.CacheRoot;
        model = FitGamePed.ModelFolder("male");
        rootWasEmpty = !Directory.EnumerateFileSystemEntries(cacheRoot).Any();
        modelExisted = Directory.Exists(model);

        Keys(false, null);
        host = await TestHost.Start(app => app.MapFit());
        Client = host.Client;
        var res = await Client.PostAsJsonAsync("/api/fit/ped/ensure", new { gameFolder = Game, gender = "male", force = true });
        Extracted = await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task DisposeAsync()
    {
        await host.DisposeAsync();
        Keys(keys.Item1, keys.Item2);
        Directory.Delete(Game, true);
        // Leaves the cache folder as it was found: the repo's assets/fit-ped when built in place.
        if (!modelExisted && Directory.Exists(model)) Directory.Delete(model, true);
        if (rootWasEmpty && !Directory.EnumerateFileSystemEntries(cacheRoot).Any())
        {
            Directory.Delete(cacheRoot);
            string parent = Path.GetDirectoryName(cacheRoot)!;
            if (Path.GetFileName(parent) == "assets" && !Directory.EnumerateFileSystemEntries(parent).Any()) Directory.Delete(parent);
        }
    }
}

/// <summary>fit-ped-ensure and fit-ped-status through FitEndpoints.MapFit on a test server.</summary>
[Collection("GameKeys")]
public sealed class FitPedTests(FitPedGame game) : IClassFixture<FitPedGame>
{
    [Fact]
    public async Task FitPedEnsure_ExtractsTheBodyFromTheGame()
    {
        JsonElement r = game.Extracted;
        Assert.True(r.TryGetProperty("folder", out _), r.ToString());
        Assert.False(r.GetProperty("cached").GetBoolean());
        Assert.Equal(game.Game, r.GetProperty("gameFolder").GetString());
        // One drawable a slot; of the two full-leg lowr, the shorter one wins.
        string folder = r.GetProperty("folder").GetString()!;
        Assert.Equal(new[] { "feet_000_u.ydd", "head_000_r.ydd", "lowr_054_r.ydd", "uppr_015_r.ydd" },
            Directory.EnumerateFiles(folder, "*.ydd").Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Only textures of the picked slots come along.
        Assert.Equal(new[] { "head_diff_000_a_whi.ytd", "lowr_diff_054_a_uni.ytd" },
            Directory.EnumerateFiles(folder, "*.ytd").Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal((4, 2, 1), (r.GetProperty("drawables").GetInt32(), r.GetProperty("textures").GetInt32(), r.GetProperty("anims").GetInt32()));
        Assert.True(File.Exists(Path.Combine(folder, "anims", "move_m@generic.ycd")));
        var notes = r.GetProperty("notes").EnumerateArray().Select(n => n.GetString()).ToList();
        Assert.Contains("anim missing: move_m@multiplayer", notes);
        Assert.Contains(notes, n => n!.StartsWith("lowr full-leg pick lowr_054_r h=0.40m"));

        // A second call is answered from the cache without the game.
        var again = await (await game.Client.PostAsJsonAsync("/api/fit/ped/ensure", new { gender = "male" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(again.GetProperty("cached").GetBoolean());
        Assert.Equal(4, again.GetProperty("drawables").GetInt32());
    }

    [Fact]
    public async Task FitPedStatus_ReportsTheCache()
    {
        var male = await game.Client.GetFromJsonAsync<JsonElement>("/api/fit/ped/status?gender=male");
        Assert.True(male.GetProperty("ready").GetBoolean());
        Assert.Equal((4, 2, 1), (male.GetProperty("drawables").GetInt32(), male.GetProperty("textures").GetInt32(), male.GetProperty("anims").GetInt32()));
        Assert.Equal(game.Extracted.GetProperty("folder").GetString(), male.GetProperty("folder").GetString());
    }

    [Fact]
    public async Task FitPedEnsure_WithoutAGame_Is400()
    {
        var keys = (GameKeys.Loaded, GameKeys.Folder);
        FitPedGame.Keys(false, null);
        try
        {
            var res = await game.Client.PostAsJsonAsync("/api/fit/ped/ensure", new { gender = "female", force = true });
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, res.StatusCode);
            Assert.StartsWith("GTA V wasn't found on this PC.", (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }
        finally
        {
            FitPedGame.Keys(keys.Item1, keys.Item2);
        }
    }
}
