/*
 * Tells the launcher whether a debugger is attached to this process, managed or native.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Belvonia.Tools.Core.License;

public static class RuntimeGuard
{
    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsDebuggerPresent();

    /// <summary>True when a managed debugger, or on Windows a native one, is attached.</summary>
    public static bool DebuggerAttached()
    {
        if (Debugger.IsAttached)
        {
            return true;
        }

        // The managed flag misses a native-only debugger, which Windows reports itself.
        return OperatingSystem.IsWindows() && IsDebuggerPresent();
    }
}
