/*
 * Reads this machine's identity: the machine GUID Windows keeps in the registry, or the
 * machine-id file elsewhere. The value never leaves the process as is; LicenseEngine.Code turns
 * it into the platform id shown to the user.
 */
using Microsoft.Win32;

namespace Belvonia.Tools.Core.License;

public static class MachineStamp
{
    /// <summary>
    /// The machine GUID on Windows, /etc/machine-id elsewhere, falling back to the machine name
    /// when neither can be read.
    /// </summary>
    public static string Read()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // The 64-bit view, so a 32-bit process reads the same value as a 64-bit one.
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Trim().Length > 0)
                {
                    return guid.Trim().ToLowerInvariant();
                }
            }
            else
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim();
                        if (id.Length > 0)
                        {
                            return id.ToLowerInvariant();
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        // No stored identity: the machine name still tells one device from another.
        return "name:" + Environment.MachineName.ToLowerInvariant();
    }
}
