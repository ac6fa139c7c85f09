/*
 * Runs the app as a single desktop instance. It takes a named mutex, starts the web host on a
 * fixed loopback port, and shows a ShellForm pointed at the host's address with the update feed,
 * icon path and local access token. A second launch only brings the existing window forward. The
 * host stays up while the message loop runs and is stopped and disposed after the window closes.
 * When the graphics choice changes, the app starts a new copy of itself and exits.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Belvonia.Tools.Core;

namespace Belvonia.Tools.Server.Desktop;

/// <summary>
/// The server moves into the .exe and a WebView2 window takes the place of a
/// browser tab.
/// </summary>
internal static class DesktopShell
{
    const string WindowTitle = "Belvonia Tools";

    public static void Run()
    {
        using var gate = new Mutex(true, @"Local\Belvonia.Tools.Single", out var owner);
        // The Local\ prefix scopes the mutex to the current Windows session. If another process
        // already owns it, this one focuses that window and returns.
        if (!owner)
        {
            Focus();
            return;
        }

        var app = AppHost.Create("http://127.0.0.1:5088");
        try
        {
            // A port that is already taken surfaces here as IOException, before any window exists.
            app.StartAsync().GetAwaiter().GetResult();
        }
        catch (IOException)
        {
            MessageBox.Show(
                "Port 5088 is already in use. Close the other Belvonia Tools or whatever "
                    + "is on that port, then open again.",
                WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            var address = Address(app);
            var feed = app.Configuration["Updates:Feed"];
            var web = app.Environment.WebRootPath ?? "";
            var icon = Path.Combine(web, "app-icon.png");
            // Falls back to brand.png when app-icon.png is absent.
            if (!File.Exists(icon)) icon = Path.Combine(web, "brand.png");
            var token = app.Services.GetRequiredService<LocalGate>().Token;

            SetCurrentProcessExplicitAppUserModelID("Belvonia.Tools");
            GraphicsChoice.Changed += () =>
            {
                // BeginInvoke runs the relaunch on the first open form's thread, the same thread
                // that created the mutex. If no live form exists, the change is ignored, and any
                // ReleaseMutex failure is swallowed.
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (form is null || form.IsDisposed) return;
                form.BeginInvoke(new Action(() =>
                {
                    app.StopAsync().GetAwaiter().GetResult();
                    // Release the single-instance mutex before the new process starts so
                    // the relaunched copy is not mistaken for a second instance and dropped.
                    try { gate.ReleaseMutex(); } catch (ApplicationException) { }
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Application.ExecutablePath) { UseShellExecute = true });
                    Application.Exit();
                }));
            };

            // Blocks until the main window closes, and only then does the finally block stop the
            // host.
            Application.Run(new ShellForm(WindowTitle, address, feed, icon, token));
        }
        finally
        {
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
    }

    static string Address(WebApplication app)
    {
        var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
            ?.Addresses;
        // The server is started on 127.0.0.1, so the first such entry is the right one.
        var url = addresses?.FirstOrDefault(a => a.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase));
        // Throws if no loopback address is reported, rather than opening the window on an empty
        // URL.
        return string.IsNullOrWhiteSpace(url) ? throw new InvalidOperationException("The local server did not start.") : url;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint FindWindow(string? lpClassName, string lpWindowName);

    static void Focus()
    {
        // Matches the window by its exact title. If none is found, the second launch exits without
        // doing anything else.
        var hwnd = FindWindow(null, WindowTitle);
        if (hwnd == nint.Zero) return;
        ShowWindow(hwnd, 9); // SW_RESTORE
        SetForegroundWindow(hwnd);
    }
}
