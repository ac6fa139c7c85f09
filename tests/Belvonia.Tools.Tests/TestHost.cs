// Hosts a route family through its own Map method on a TestServer, with the stores AppHost
// registers and without the gate and activation middleware.
using Belvonia.Tools.Server;
using Microsoft.AspNetCore.TestHost;

namespace Belvonia.Tools.Tests;

/// <summary>
/// Starts a WebApplication on the in-memory TestServer with only the routes the map callback adds,
/// and owns a temp folder of its own that is deleted on dispose.
/// </summary>
internal sealed class TestHost : IAsyncDisposable
{
    public WebApplication App { get; }
    public HttpClient Client { get; }
    public string Folder { get; }

    private TestHost(WebApplication app, string folder)
    {
        App = app;
        Folder = folder;
        Client = app.GetTestClient();
    }

    /// <summary>
    /// GetRequiredService throws when T was never registered, so a test asking for a store missing
    /// from Start fails at once.
    /// </summary>
    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public static async Task<TestHost> Start(Action<WebApplication> map, Dictionary<string, string?>? settings = null)
    {
        // A fresh folder per host keeps the parts, backups and license files of parallel tests
        // apart.
        var folder = Directory.CreateTempSubdirectory("belvonia-test-").FullName;
        // A fixed environment name keeps the host's settings from depending on the machine's
        // ASPNETCORE_ENVIRONMENT.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Production" });
        builder.WebHost.UseTestServer();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Parts:Folder"] = Path.Combine(folder, "parts"),
            ["Workspace:BackupFolder"] = Path.Combine(folder, "backups"),
        });
        // Added after the defaults, so a caller's key such as Parts:Folder overrides the one
        // above.
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        builder.Services.AddSingleton<YtdSessionStore>();
        builder.Services.AddSingleton<LiverySessionStore>();
        builder.Services.AddSingleton<StripSessionStore>();
        builder.Services.AddSingleton<SirenSessionStore>();
        builder.Services.AddSingleton<SeatPedStore>();
        builder.Services.AddSingleton<SharedTextureStore>();
        builder.Services.AddSingleton<PartLibraryStore>();
        builder.Services.AddSingleton<DlcSessionStore>();
        builder.Services.AddSingleton(new LicenseStore(Path.Combine(folder, "license")));
        builder.Services.AddSingleton<WhatsNewStore>();
        builder.Services.AddSingleton<ScriptsPreviewStore>();
        builder.Services.AddSingleton<LocalGate>();
        var app = builder.Build();
        // Routes are mapped before StartAsync, so the server has them from the first request.
        map(app);
        await app.StartAsync();
        return new TestHost(app, folder);
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await App.DisposeAsync();
        // An IOException, such as a file still held open, is swallowed so cleanup cannot fail the
        // test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
