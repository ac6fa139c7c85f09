/*
 * Swaps name fragments as whole words while keeping each match's letter case, and applies that to
 * a .yft's fragment name and its physics archetype names. Yft loads the bytes through LiveryEngine
 * under its shared Gate and sends each name through Replace, recording only names that actually
 * change. It saves only if something changed, then reloads the saved bytes to confirm the fragment
 * name held.
 */
using System.Text.RegularExpressions;
using Belvonia.Tools.Core.Livery;
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Core.Rename;

/// <summary>
/// Renames a model and the names inside its .yft.
/// </summary>
public static class RenameEngine
{
    /// <summary>
    /// Change every From to its To, on its own word only.
    /// Case is something renaming keeps, so the new text takes the case the old one had.
    /// </summary>
    /// <param name="text">The text to change.</param>
    /// <param name="tokens">The renameables to change.</param>
    /// <returns>The text, with every match changed.</returns>
    public static string Replace(string text, IReadOnlyList<RenameToken> tokens)
    {
        foreach (var token in tokens)
        {
            if (string.IsNullOrEmpty(token.From))
            {
                continue;
            }

            // Lookarounds are used rather than \b so underscores count as separators: From "adder"
            // matches inside "adder_hi", which \b would reject. Escape makes From literal.
            var word = "(?<![A-Za-z0-9])" + Regex.Escape(token.From) + "(?![A-Za-z0-9])";
            // Tokens run in order on the running text, so a later From also matches text that an
            // earlier To produced.
            text = Regex.Replace(
                text,
                word,
                m => Cased(m.Value, token.To),
                RegexOptions.IgnoreCase);
        }

        return text;
    }

    // The To in the case the found text had: all caps, all lower, or as it is.
    private static string Cased(string found, string to)
    {
        var letters = found.Where(char.IsLetter).ToArray();

        // Examples: "ADDER" gives To in upper case, "adder" gives lower case, and "Adder" keeps To
        // as written. A match with no letters, such as "123", has an empty letters array, which
        // counts as all lower, so To comes back in lower case.
        if (!found.Any(char.IsLetter) || !letters.All(char.IsUpper))
        {
            return letters.All(char.IsLower) ? to.ToLowerInvariant() : to;
        }

        return to.ToUpperInvariant();
    }

    /// <summary>
    /// Rename a .yft's fragment and its physics archetypes, wherever a name appears.
    /// </summary>
    /// <param name="data">The .yft's bytes.</param>
    /// <param name="fileName">Its name now, to say what failed.</param>
    /// <param name="newName">Its new name.</param>
    /// <param name="tokens">The renameables.</param>
    public static (byte[] Data, RenamedYft Report) Yft(
        byte[] data,
        string fileName,
        string newName,
        IReadOnlyList<RenameToken> tokens)
    {
        // Load, edits, save and the check all run under the one Gate.
        lock (LiveryEngine.Gate)
        {
            var yft = LiveryEngine.Load(data, fileName);
            var frag = yft.Fragment ?? throw new InvalidDataException($"{fileName} has no fragment.");

            var before = new List<string>();
            var after = new List<string>();

            void Set(string? name, Action<string> set)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return;
                }

                var renamed = Replace(name, tokens);
                // Unchanged names are not recorded, so before only counts real renames.
                if (renamed == name)
                {
                    return;
                }

                before.Add(name);
                after.Add(renamed);
                set(renamed);
            }

            Set(frag.Name, v => frag.Name = v);

            foreach (var item in new[] {
                frag.PhysicsLODGroup?.PhysicsLOD1,
                frag.PhysicsLODGroup?.PhysicsLOD2,
                frag.PhysicsLODGroup?.PhysicsLOD3 })
            {
                if (item is null)
                {
                    continue;
                }

                if (item.Archetype1 is { } a1)
                {
                    Set(a1.Name, v => a1.Name = v);
                }
                if (item.Archetype2 is { } a2)
                {
                    Set(a2.Name, v => a2.Name = v);
                }
            }

            var renamedYft = new RenamedYft(newName, before.ToArray(), after.ToArray());

            // With nothing renamed, the original bytes come back unsaved.
            if (before.Count == 0)
            {
                return (data, renamedYft);
            }

            var saved = yft.Save();
            // frag.Name is now the renamed value, or the old one if only archetypes changed.
            if (LiveryEngine.Load(saved, newName).Fragment?.Name != frag.Name)
            {
                throw new InvalidDataException($"{fileName} didn't keep its new name after saving.");
            }

            return (saved, renamedYft);
        }
    }
}
