/*
 * Enables paint skins for one model by editing the game's vehicle XML text. CarVariations finds
 * the Item whose modelName matches, replaces its liveries list with one true slot per livery and
 * returns the whole document. With no source text or no matching Item, it returns a snippet for
 * the user to paste instead. Vehicles adds FLAG_HAS_LIVERY to the model's flags in the same way,
 * or returns null. Every path adds a message to notes, and both methods share Parse, FindModel and
 * Save.
 */
using System.Text;
using System.Xml.Linq;

namespace Belvonia.Tools.Core.Livery;

/// <summary>خطوات معلم الاسكنات في الملفات اللي يقرأها GTA.</summary>
internal static class LiveryMeta
{
    /// <summary>يكتب قائمة الاسكنات في carvariations.meta، أو مقطع للصق يدوي.</summary>
    public static LiveryFile CarVariations(string? source, string model,
        int liveries, List<string> notes)
    {
        if (!string.IsNullOrWhiteSpace(source))
        {
            // نعدّل ملف اللعب اللي وصلنا، ما نولّد واحد جديد.
            var doc = Parse(source, "carvariations.meta");
            var entry = FindModel(doc, model);
            if (entry is not null)
            {
                // Removing the old list first means a rerun leaves one liveries element whose slot
                // count is replaced, not added to.
                entry.Element("liveries")?.Remove();
                var list = new XElement("liveries");
                // A newline-and-indent text node goes before each slot because Save writes without
                // formatting; liveries 3 gives three Item value="true" lines, and zero or less
                // gives an empty list.
                for (var i = 0; i < liveries; i++)
                    list.Add(new XText("\n      "), new XElement("Item", new XAttribute("value", "true")));
                list.Add(new XText("\n    "));

                // The list goes just before plateProbabilities, or before lightSettings if that is
                // absent; with neither, it is appended at the end of the entry.
                var anchor = entry.Element("plateProbabilities") ?? entry.Element("lightSettings");
                if (anchor is not null)
                {
                    anchor.AddBeforeSelf(list);
                    anchor.AddBeforeSelf(new XText("\n    "));
                }
                else
                {
                    entry.Add(new XText("  "), list, new XText("\n  "));
                }

                // The message is pluralised: 1 gives "slot" and 2 gives "slots".
                notes.Add($"carvariations.meta: {model} now has {liveries} livery slot{(liveries > 1 ? "s" : "")}.");
                return new("carvariations.meta", Save(doc));
            }

            notes.Add("carvariations.meta has no entry for " + model + ". Paste the snippet into it.");
        }

        // Reached when source is blank or has no matching entry; the returned name differs from
        // carvariations.meta, and the snippet holds the same one Item per slot.
        var snippet = new StringBuilder();
        snippet.AppendLine("<!-- Put this inside the <Item> for " + model + " in carvariations.meta -->");
        snippet.AppendLine("<liveries>");
        for (var i = 0; i < liveries; i++) snippet.AppendLine("  <Item value=\"true\" />");
        snippet.AppendLine("</liveries>");
        return new("carvariations_liveries.xml", Encoding.UTF8.GetBytes(snippet.ToString()));
    }

    /// <summary>يضيف FLAG_HAS_LIVERY إلى العلامات.</summary>
    public static LiveryFile? Vehicles(string? source, string model, List<string> notes)
    {
        // With no vehicles.meta text there is nothing to edit, so only a note is added and null is
        // returned.
        if (string.IsNullOrWhiteSpace(source))
        {
            notes.Add("Add FLAG_HAS_LIVERY to <flags> of " + model + " in vehicles.meta.");
            return null;
        }

        var doc = Parse(source, "vehicles.meta");
        var entry = FindModel(doc, model);
        if (entry is null)
        {
            notes.Add("vehicles.meta has no entry for " + model + ". Add FLAG_HAS_LIVERY yourself.");
            return null;
        }

        var flags = entry.Element("flags");
        if (flags is null)
        {
            flags = new XElement("flags", "FLAG_HAS_LIVERY");
            entry.Add(new XText("  "), flags, new XText("\n    "));
        }
        else
        {
            // Splitting on null splits on any whitespace and drops empty entries, so "FLAG_A
            // FLAG_B" gives two parts that are rejoined with single spaces.
            var parts = flags.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Contains("FLAG_HAS_LIVERY", StringComparer.OrdinalIgnoreCase))
            {
                notes.Add("vehicles.meta already had FLAG_HAS_LIVERY.");
                // When the flag is already present, the document is still returned unchanged,
                // apart from Save's re-serialisation.
                return new("vehicles.meta", Save(doc));
            }

            parts.Add("FLAG_HAS_LIVERY");
            flags.Value = string.Join(" ", parts);
        }

        notes.Add("vehicles.meta: FLAG_HAS_LIVERY added to " + model + ".");
        return new("vehicles.meta", Save(doc));
    }

    private static XDocument Parse(string source, string name)
    {
        try
        {
            // A leading byte-order mark is stripped before parsing, and whitespace is kept so that
            // untouched parts keep their layout.
            return XDocument.Parse(source.TrimStart('\uFEFF'), LoadOptions.PreserveWhitespace);
        }
        catch
        {
            // Any parse failure becomes InvalidDataException naming the file, and the inner
            // exception is not kept.
            throw new InvalidDataException("ملف " + name + " فيه خطأ وما انقرا.");
        }
    }

    /// <summary>
    /// Matches the first Item at any depth whose trimmed modelName equals model, ignoring case;
    /// Items without a modelName are skipped.
    /// </summary>
    private static XElement? FindModel(XDocument doc, string model) => doc.Descendants("Item")
        .FirstOrDefault(item => string.Equals(item.Element("modelName")?.Value.Trim(), model, StringComparison.OrdinalIgnoreCase));

    private static byte[] Save(XDocument doc)
    {
        var text = new StringBuilder();
        // Writes the source declaration if there was one, otherwise a UTF-8 declaration, and then
        // each top-level node unformatted so the preserved whitespace survives.
        text.Append(doc.Declaration is not null ? doc.Declaration + "\n" : "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        foreach (var node in doc.Nodes()) text.Append(node.ToString(SaveOptions.DisableFormatting));
        // UTF8Encoding(false) writes no byte-order mark.
        return new UTF8Encoding(false).GetBytes(text.ToString());
    }
}
