/*
 * Starts the tool either as a headless loopback web server or as the desktop window. Before that
 * it narrows the DLL search, lets Velopack handle its own launches and stops under a debugger.
 * Both branches check the seal first and report a failure on standard error or in a message box.
 */
using System.Runtime.InteropServices;
using Belvonia.Tools.Core.License;
using Belvonia.Tools.Server.Desktop;
using Velopack;

namespace Belvonia.Tools.Server;

internal static class Program
{
    [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string? lpPathName);

    [STAThread]
    private static void Main(string[] args)
    {
        // Take the working directory out of the DLL search before anything
        // loads native code.
#if WINDOWS
        SetDllDirectory("");
#endif
        GraphicsChoice.PreferGpu();

        // Velopack's install/update/restart launches must exit before any of
        // our own startup. A no-op for any other launch.
        VelopackApp.Build().Run();

        // Refuse to start under a debugger, and say so.
        if (RuntimeGuard.DebuggerAttached())
        {
            // Under --server there is no window, so the warning goes to standard error.
            if (args.Contains("--server"))
                Console.Error.WriteLine("Close the debugger, then open Belvonia Tools.");
            else
#if !WINDOWS
                Console.Error.WriteLine("Close the debugger, then open Belvonia Tools.");
#else
                System.Windows.Forms.MessageBox.Show("Close the debugger, then open Belvonia Tools.",
                    "Belvonia Tools",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
#endif
            return;
        }

        // Headless only when the server is asked for and the app isn't.
        if (!args.Contains("--app") && args.Contains("--server"))
        {
            // A changed copy exits with code 1 before the server binds.
            if (!GuardSeal.Ok())
            {
                Console.Error.WriteLine("This copy of Belvonia Tools was changed.");
                Environment.ExitCode = 1;
                return;
            }
            // Listens on the loopback address only, at fixed port 5088.
            WebApplication app = AppHost.Create("http://127.0.0.1:5088");
            // Prints the LocalGate token to standard error, where a headless launch can read it.
            Console.Error.WriteLine("Gate: " + app.Services.GetRequiredService<LocalGate>().Token);
            app.Run();
        }
        else
        {
#if !WINDOWS
            // The window is WinForms and WebView2, which only Windows has.
            Console.Error.WriteLine("The Belvonia Tools window needs Windows. Start it with --server.");
            Environment.ExitCode = 1;
#else
            // These WinForms settings must come before the first window, so they precede even the
            // seal's message box.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (!GuardSeal.Ok())
            {
                System.Windows.Forms.MessageBox.Show("This copy of Belvonia Tools was changed. Install a new copy.",
                    "Belvonia Tools",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            DesktopShell.Run();
#endif
        }
    }
}
