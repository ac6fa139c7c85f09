/*
 * Resolves both paths to absolute form and accepts the candidate only if it equals the root or
 * lies beneath it, comparing case-insensitively; malformed paths count as outside.
 */
namespace Belvonia.Tools.Core;

public static class SafePath {
	public static bool Inside(string root, string candidate) {
		try {
			string fullRoot = Path.GetFullPath(root);
			string fullCandidate = Path.GetFullPath(candidate);
			// The added separator stops a sibling such as C:\games2 from passing as inside
			// C:\games.
			string normalizedRoot = fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return fullCandidate.Equals(fullRoot, StringComparison.OrdinalIgnoreCase)
				|| fullCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
		} catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) {
			return false;
		}
	}
}
