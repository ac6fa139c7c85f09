/*
 * Loads one metadata file into an XDocument that keeps its whitespace and line info, and
 * classifies it by root element or file name. Read normalises the path and calls Parse. Parse
 * resets its results each time, so it can be run again after Text changes. Commit writes the
 * edited Doc back over Text and sets Changed. Repair works on raw strings and returns text for the
 * caller to assign and parse again.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Belvonia.Tools.Core.Meta;

/// <summary>One metadata file: its text, its parsed XML where applicable, and what it is.</summary>
public sealed class MetaDoc
{
    /// <summary>Path relative to the resource, forward slashes, original case.</summary>
    public required string Path { get; init; }

    /// <summary>The text as it currently stands (original or fixed).</summary>
    public required string Text { get; set; }

    /// <summary>
    /// Set by Parse from the root element's name, or from the lower-cased file name when the root
    /// is unknown or the XML fails.
    /// </summary>
    public MetaKind Kind { get; set; }

    /// <summary>Null if the text is not well-formed XML.</summary>
    public XDocument? Doc { get; private set; }

    /// <summary>1-based line and column of the XML error; 0 if the text parsed.</summary>
    public int ErrorLine { get; private set; }

    public int ErrorColumn { get; private set; }
    public string? Error { get; private set; }

    /// <summary>A fix has been applied since the last time this was false.</summary>
    public bool Changed { get; set; }

    /// <summary>Path named the file rather than existing on disk.</summary>
    public bool Created { get; init; }

    public string Name => System.IO.Path.GetFileName(Path);

    public static MetaDoc Read(MetaFileText file, bool created = false)
    {
        // Backslashes become forward slashes, so a file gets the same Path whichever separator its
        // source used.
        var doc = new MetaDoc { Path = file.Path.Replace('\\', '/'), Text = file.Text, Created = created };
        doc.Parse();
        return doc;
    }

    public void Parse()
    {
        // Clears the last result, so a file that now fails keeps no stale Doc and one that now
        // parses keeps no stale error.
        Doc = null;
        Error = null;
        ErrorLine = ErrorColumn = 0;

        var name = Name.ToLowerInvariant();
        if (name == "fxmanifest.lua" || name == "__resource.lua") { Kind = MetaKind.Manifest; return; }
        // Files with other extensions stay unparsed, with Doc null and no Error.
        if (!name.EndsWith(".meta") && !name.EndsWith(".xml") && !name.EndsWith(".ymt")) { Kind = MetaKind.Other; return; }

        try
        {
            // Keeping whitespace lets Commit and the Xml helpers reproduce the layout, and line
            // info feeds Xml.Line.
            Doc = XDocument.Parse(StripBom(Text), LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
            Kind = KindOf(Doc.Root!.Name.LocalName, name);
        }
        catch (XmlException error)
        {
            Error = error.Message;
            ErrorLine = error.LineNumber;
            ErrorColumn = error.LinePosition;
            // A broken file is still classified by its name, so an unparseable
            // "carvariations.meta" is Variations.
            Kind = KindOf("", name);
        }
    }

    private static string StripBom(string text) =>
        text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;

    /// <summary>
    /// Root names decide first, and name tests run in order, so "vehicles_carcols.meta" with an
    /// unknown root is Carcols.
    /// </summary>
    private static MetaKind KindOf(string root, string name) => root switch
    {
        "CVehicleModelInfo__InitDataList" => MetaKind.Vehicles,
        "CVehicleModelInfoVarGlobal" => MetaKind.Carcols,
        "CVehicleModelInfoVariation" => MetaKind.Variations,
        "CHandlingDataMgr" => MetaKind.Handling,
        "CVehicleMetadataMgr" => MetaKind.Layouts,
        _ when name.Contains("carcols") => MetaKind.Carcols,
        _ when name.Contains("carvariations") => MetaKind.Variations,
        _ when name.Contains("handling") => MetaKind.Handling,
        _ when name.Contains("vehiclelayouts") => MetaKind.Layouts,
        _ when name.Contains("vehicles") => MetaKind.Vehicles,
        _ => MetaKind.Other,
    };

    /// <summary>
    /// Writes the document back to its text, keeping the original declaration, the lines
    /// above the root and their comments, the whitespace the parser kept inside the root,
    /// and whether the document ended in a newline. Line endings are the file's own.
    /// </summary>
    /// <remarks>
    /// Quote style is not reproduced - the serialiser rewrites the root; everything else
    /// is kept.
    /// </remarks>
    public void Commit()
    {
        if (Doc is not { } doc)
            return;

        // One CRLF anywhere makes the whole output CRLF, so a file mixing endings comes out all
        // CRLF.
        bool crlf = Text.Contains("\r\n");

        // The root as the serialiser writes it, with the whitespace the parser kept.
        var rootTag = doc.Root!.ToString(SaveOptions.DisableFormatting);
        var original = StripBom(Text);
        var decl = Regex.Match(original, @"^\s*<\?xml[^>]*\?>");
        // The header is the declaration if there is one and the XML one otherwise.
        var header = new StringBuilder(decl.Success ? decl.Value.Trim() : "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        var body = new StringBuilder();
        // The parser keeps the declaration apart from Nodes, so this gathers only the comments,
        // instructions and whitespace before the root, and drops a doctype.
        foreach (var node in doc.Nodes().TakeWhile(n => n != doc.Root))
            if (node is not XDocumentType)
                body.Append(node is XText text ? text.Value : node.ToString(SaveOptions.DisableFormatting));
        // Puts what follows the declaration on its own line unless its whitespace already starts
        // one.
        if (!body.ToString().StartsWith('\n') && !body.ToString().StartsWith("\r\n"))
            header.Append('\n');
        header.Append(body);

        if (!header.ToString().EndsWith('\n'))
            header.Append('\n');

        // A trailing newline is kept if the text had one, and always added for created files.
        var result = header + rootTag + (Text.EndsWith('\n') || Created ? "\n" : "");
        // Unifying to LF first stops the CRLF conversion below from turning an existing CRLF into
        // CR CR LF.
        result = result.Replace("\r\n", "\n");
        Text = crlf ? result.Replace("\n", "\r\n") : result;
        Changed = true;
    }

    /// <summary>
    /// Repairs common damage to the text, or returns null if nothing changed or the result
    /// still does not parse.
    /// </summary>
    /// <remarks>
    /// Text before the first tag, repeated declarations, bare ampersands, runs of hyphens
    /// inside comments, and everything after the last close of the root element.
    /// </remarks>
    public static string? Repair(string text)
    {
        var t = StripBom(text);

        // Drops whatever stands before the first tag.
        var first = t.IndexOf('<');
        if (first > 0)
            t = t[first..];

        // Keeps only the first declaration.
        var decls = Regex.Matches(t, @"<\?xml[^>]*\?>");
        // Removes from the last match backwards so the earlier matches' indexes stay valid.
        for (int i = decls.Count - 1; i >= 1; i--)
            t = t.Remove(decls[i].Index, decls[i].Length);

        // Escapes ampersands that start no known entity: "A & B" becomes "A &amp; B", while
        // "&amp;" and "&#38;" stay.
        t = Regex.Replace(t, @"&(?!(amp|lt|gt|quot|apos|#\d+|#x[0-9a-fA-F]+);)", "&amp;");
        // XML forbids double hyphens in comments, so "<!-- a -- b -->" becomes "<!-- a - b -->".
        t = Regex.Replace(t, @"<!--(.*?)-->", m => "<!--" + Regex.Replace(m.Groups[1].Value, "-{2,}", "-") + "-->", RegexOptions.Singleline);

        // Cuts everything after the last close tag of the root.
        var rootTag = Regex.Match(t, @"<!--.*?-->|<\?.*?\?>|<([A-Za-z_][\w.]*)[\s>]", RegexOptions.Singleline);
        while (rootTag.Success && (rootTag.Value.StartsWith("<?") || rootTag.Value.StartsWith("<!")))
            rootTag = rootTag.NextMatch();
        if (rootTag.Success)
        {
            var name = rootTag.Groups[1].Value;
            var close = t.LastIndexOf("</" + name + ">", StringComparison.Ordinal);
            var end = close + name.Length + 3;
            // Only text other than whitespace counts as damage; the cut keeps the file's line ending.
            if (close > 0 && !string.IsNullOrWhiteSpace(t[end..]))
                t = t[..end] + (t.Contains("\r\n") ? "\r\n" : "\n");
        }

        try { XDocument.Parse(t); }
        catch (XmlException) { return null; }
        // Compared with the input as given, so a text that only lost its byte order mark still
        // counts as changed.
        return t == text ? null : t;
    }
}
