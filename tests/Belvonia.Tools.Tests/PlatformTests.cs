/*
 * Drives the server side of the program end to end. It starts the built program as a real process
 * to check its two refusals, then starts the real AppHost on a loopback port to check the gate
 * header and the activation check. It also checks that a previewed script's page assets are found.
 * The remaining tests host a single route group through TestHost and check graphics mode, the
 * update feed, what's-new, script previews and the car sessions' upload rule.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Server;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Belvonia.Tools.Tests;

// The start, the gate, and the platform routes that stay open before activation.
public class PlatformTests
{
    /// <summary>
    /// Reads the whole body as text and parses it, so a test can pick JSON properties by name.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Each row runs the built program with those arguments and expects exactly that standard-error
    /// line and exit code 1.
    /// </summary>
    [Theory]
    [InlineData("--server", "This copy of Belvonia Tools was changed.")]
    [InlineData("", "The Belvonia Tools window needs Windows. Start it with --server.")]
    public async Task TheStartStopsAtTheSealOrAsksForTheServer(string args, string said)
    {
        // The program itself, as a user starts it: the stamped Guard dll isn't here, so the seal
        // refuses the headless start, and the window needs Windows.
        var start = new System.Diagnostics.ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
            $"\"{Path.Combine(AppContext.BaseDirectory, "Belvonia.Tools.dll")}\" {args}") { RedirectStandardError = true, RedirectStandardOutput = true };
        using var program = System.Diagnostics.Process.Start(start)!;
        // Standard error is read to its end before the wait, so the child can't stall on a full
        // pipe while the test waits for it to exit.
        var error = await program.StandardError.ReadToEndAsync();
        await program.WaitForExitAsync();
        Assert.Equal(said, error.Trim());
        Assert.Equal(1, program.ExitCode);
    }

    [Fact]
    public async Task HeadlessStartAnswersHealthBehindTheGateAndRefusesToolsUntilActivated()
    {
        // Port 0 lets the system pick a free port, and the address actually bound is read back
        // from the server's address feature once it has started.
        await using var app = AppHost.Create("http://127.0.0.1:0");
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        using var client = new HttpClient { BaseAddress = new Uri(address) };

        // Without the gate header even the health route answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/health")).StatusCode);

        // The token comes from the host's own LocalGate, and every later request sends it as
        // X-Belvonia-Gate.
        client.DefaultRequestHeaders.Add("X-Belvonia-Gate", app.Services.GetRequiredService<LocalGate>().Token);
        var health = await client.GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.OK, health.StatusCode);
        Assert.Equal("Belvonia Tools", (await Json(health)).GetProperty("name").GetString());

        // A tool route passes the gate but still answers 403 with a JSON error before activation,
        // while what's-new stays open.
        var tool = await client.GetAsync("/api/parts");
        Assert.Equal(HttpStatusCode.Forbidden, tool.StatusCode);
        Assert.Equal("Activate this device first.", (await Json(tool)).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/whats-new")).StatusCode);

        // A previewed script's /assets request is answered from the preview its page names.
        var previews = app.Services.GetRequiredService<ScriptsPreviewStore>();
        // The asset path is stored as html/assets/app.js. The request asks only for
        // /assets/app.js, and the Referer's /script-preview/{id}/html/ part is what leads to that
        // stored file.
        var id = previews.Put([("html/assets/app.js", "let a = 1;"u8.ToArray())]);
        var asset = new HttpRequestMessage(HttpMethod.Get, "/assets/app.js");
        asset.Headers.Referrer = new Uri($"{address}/script-preview/{id}/html/index.html");
        var served = await client.SendAsync(asset);
        Assert.Equal("let a = 1;", await served.Content.ReadAsStringAsync());
        Assert.Equal("text/javascript", served.Content.Headers.ContentType!.MediaType);
        await app.StopAsync();
    }

    [Fact]
    public async Task GraphicsModeIsStoredAndAChangeAsksForARestart()
    {
        await using var host = await TestHost.Start(GraphicsEndpoints.MapGraphics);
        // The graphics choice is stored outside the test host, so it is read first and written
        // back in the finally block.
        var before = GraphicsChoice.Read();
        try
        {
            // Setting gpu first makes the next post a real change. "CPU" comes back lower-cased, a
            // change asks for a restart, and posting the same mode again doesn't.
            await host.Client.PostAsJsonAsync("/api/graphics", new { mode = "gpu" });
            var change = await Json(await host.Client.PostAsJsonAsync("/api/graphics", new { mode = "CPU" }));
            Assert.Equal("cpu", change.GetProperty("mode").GetString());
            Assert.True(change.GetProperty("restart").GetBoolean());
            Assert.False((await Json(await host.Client.PostAsJsonAsync("/api/graphics", new { mode = "cpu" }))).GetProperty("restart").GetBoolean());
            Assert.Equal("cpu", (await Json(await host.Client.GetAsync("/api/graphics"))).GetProperty("mode").GetString());
            // An unknown mode is taken as gpu.
            Assert.Equal("gpu", (await Json(await host.Client.PostAsJsonAsync("/api/graphics", new { mode = "fast" }))).GetProperty("mode").GetString());
        }
        finally { GraphicsChoice.Save(before); }
    }

    [Theory]
    [InlineData(null, "no-feed")]
    [InlineData("folder", "dev")]
    public async Task UpdatesReportTheFeedState(string? feed, string state)
    {
        // The program's start sets up Velopack before anything else.
        Velopack.VelopackApp.Build().Run();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // A null entry leaves Updates:Feed without a value and reports no-feed. A local folder
        // reports dev. The GET and the check POST must agree.
        await using var host = await TestHost.Start(UpdateEndpoints.MapUpdates,
            new() { ["Updates:Feed"] = feed is null ? null : folder });
        Assert.Equal(state, (await Json(await host.Client.GetAsync("/api/updates"))).GetProperty("state").GetString());
        Assert.Equal(state, (await Json(await host.Client.PostAsync("/api/updates/check", null))).GetProperty("state").GetString());
    }

    [Fact]
    public async Task UpdatesRefuseAFeedThatIsNeitherHttpsNorAFolder()
    {
        // A plain http address is refused with 400.
        await using var host = await TestHost.Start(UpdateEndpoints.MapUpdates, new() { ["Updates:Feed"] = "http://127.0.0.1/feed" });
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.GetAsync("/api/updates")).StatusCode);
    }

    [Fact]
    public async Task WhatsNewAnswersThisVersionsNotes()
    {
        await using var host = await TestHost.Start(WhatsNewEndpoints.MapWhatsNew);
        var body = await Json(await host.Client.GetAsync("/api/whats-new"));
        Assert.Equal(typeof(AppHost).Assembly.GetName().Version!.ToString(3), body.GetProperty("version").GetString());
        Assert.Contains("What's new", body.GetProperty("notes").GetString());
    }

    [Fact]
    public async Task ScriptPreviewServesUpdatesAndDropsItsFiles()
    {
        await using var host = await TestHost.Start(ScriptsPreviewEndpoints.MapScriptsPreview);
        // Every part uses the field name "files", and its file name carries the path inside the
        // preview, such as html/index.html.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent("<p>one</p>"u8.ToArray()), "files", "html/index.html" },
            { new ByteArrayContent("body{}"u8.ToArray()), "files", "html/style.css" },
        };
        var opened = await Json(await host.Client.PostAsync("/api/scripts/preview", form));
        var id = opened.GetProperty("id").GetString();
        var url = opened.GetProperty("url").GetString()!;
        Assert.Equal($"/script-preview/{id}/html/index.html", url);
        var page = await host.Client.GetAsync(url);
        Assert.Equal("<p>one</p>", await page.Content.ReadAsStringAsync());
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);

        // A PUT to the same id replaces index.html, and the same URL then serves the new content.
        var update = new MultipartFormDataContent { { new ByteArrayContent("<p>two</p>"u8.ToArray()), "files", "html/index.html" } };
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PutAsync($"/api/scripts/preview/{id}", update)).StatusCode);
        Assert.Equal("<p>two</p>", await host.Client.GetStringAsync(url));

        // Deleting answers 204, after which the page is 404.
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.DeleteAsync($"/api/scripts/preview/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync(url)).StatusCode);
        // Updating a preview that is gone answers its expiry.
        var late = new MultipartFormDataContent { { new ByteArrayContent([1]), "files", "a.js" } };
        var expired = await host.Client.PutAsync($"/api/scripts/preview/{id}", late);
        Assert.Equal(HttpStatusCode.NotFound, expired.StatusCode);
        Assert.Equal("Preview session expired.", (await Json(expired)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task CarAndStripSessionsRefuseAnUploadWithoutTheCarsYft()
    {
        // Both route groups share one host. An upload holding only a .ytd is refused by each:
        // siren names the missing yft, and strip answers 400.
        await using var host = await TestHost.Start(app => { app.MapSiren(); app.MapStrip(); });
        var siren = await host.Client.PostAsync("/api/siren", new MultipartFormDataContent { { new ByteArrayContent([1]), "files", "car.ytd" } });
        Assert.Equal("Add the car's yft.", (await Json(siren)).GetProperty("error").GetString());
        var strip = await host.Client.PostAsync("/api/strip", new MultipartFormDataContent { { new ByteArrayContent([1]), "files", "car.ytd" } });
        Assert.Equal(HttpStatusCode.BadRequest, strip.StatusCode);
        // An unknown session id gives 404 for the mesh route.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"/api/siren/{Guid.NewGuid()}/mesh")).StatusCode);
    }
}
