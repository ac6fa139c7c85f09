/*
 * hashes the Guard dll beside the app with SHA-256 and compares the hex digest to the stamped
 * value. The check passes on a match or an empty stamp and fails on any mismatch or a missing
 * file.
 */
using System.Security.Cryptography;

namespace Belvonia.Tools.Server;

/// <summary>
/// checks that <c>Belvonia.Tools.Guard.dll</c> in the output folder is exactly the file the build stamped
/// in - so a copy that's been patched, recompiled from changed source, or handed to a different build
/// no longer matches.
///
/// the stamped hash isn't a secret. what the check catches isn't someone working out the number; it's
/// changing the delivered Guard: change any byte in the dll and its hash changes, so a hash that this
/// file doesn't already carry means the file was altered.
/// </summary>
internal static class GuardSeal
{
    /// <summary>true when the Guard on disk is the one this build carried, or when no stamp is set.</summary>
    public static bool Ok()
    {
        var expected = "535D6D4359927746839A8087E2B7B7796581EF7FAA8E4F86E786F8CD6EA49E91";
        if (string.IsNullOrEmpty(expected)) return true;
        // the path comes from AppContext.BaseDirectory, the app's own folder, so the result
        // doesn't depend on the working directory.
        var dll = Path.Combine(AppContext.BaseDirectory, "Belvonia.Tools.Guard.dll");
        // an absent dll fails the check rather than being skipped.
        if (!File.Exists(dll)) return false;
        // Convert.ToHexString gives uppercase hex, and the comparison ignores case as well, so a
        // stamp written in either case matches.
        var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(dll)));
        return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
    }
}
