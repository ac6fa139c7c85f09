/*
 * Keeps the embedded browser's render mode as a one-word file under local app data. gpu is the
 * default when the file is missing, unreadable or holds anything but cpu. The stored mode picks
 * the browser flag string and whether PreferGpu acts. Save does not raise Changed; RaiseChanged
 * must be called separately.
 */
using System.Runtime.InteropServices;

namespace Belvonia.Tools.Server;

public static class GraphicsChoice
{
    public const string Gpu = "gpu";
    public const string Cpu = "cpu";

    public static event Action? Changed;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Belvonia", "Tools", "graphics");

    /// <summary>
    /// Only IOException falls back to gpu; other exceptions propagate.
    /// </summary>
    public static string Read()
    {
        try { return File.Exists(FilePath) ? Normalize(File.ReadAllText(FilePath)) : Gpu; }
        catch (IOException) { return Gpu; }
    }

    public static string Normalize(string? text)
        => string.Equals(text?.Trim(), Cpu, StringComparison.OrdinalIgnoreCase) ? Cpu : Gpu;

    /// <summary>
    /// Save(" CPU ") normalizes to cpu. If the file already holds cpu, it returns false without
    /// writing.
    /// </summary>
    public static bool Save(string mode)
    {
        var next = Normalize(mode);
        if (next == Read()) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, next);
        return true;
    }

    public static void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// An explicit mode overrides the stored choice. cpu disables GPU compositing and uses software
    /// ANGLE; both strings enable the same feature flag.
    /// </summary>
    public static string BrowserArguments(string? mode = null)
        => Normalize(mode ?? Read()) == Cpu
            ? "--disable-gpu --disable-gpu-compositing --use-angle=swiftshader --enable-features=msWebView2EnableDownloadContentInWebResourceResponseReceived"
            : "--use-angle=d3d11 --enable-gpu-rasterization --enable-features=msWebView2EnableDownloadContentInWebResourceResponseReceived";

    [DllImport("user32.dll")]
    private static extern int SetProcessDefaultGpuPreference(int preference);

    /// <summary>
    /// Acts only when the stored choice is gpu. A missing entry point in user32 is ignored.
    /// </summary>
    public static void PreferGpu()
    {
        if (Read() != Gpu) return;
        try { SetProcessDefaultGpuPreference(2); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
