/*
 * Edits XML parsed with whitespace kept, treating the whitespace text between elements as the
 * file's layout. Ensure finds or creates a child, with PreviousInOrder choosing the sibling it
 * follows. Insert measures the indent with IndentOf and Unit, re-bases the new element with
 * Reindent, and adds newline text around it. Remove and SetItems take elements out together with
 * the whitespace before them.
 */
using System.Xml;
using System.Xml.Linq;

namespace Belvonia.Tools.Core.Meta;

/// <summary>
/// The layout conventions this game's files use, read from the files themselves: the
/// indent of every element, the indent unit, where a missing element belongs.
/// </summary>
/// <remarks>
/// The parser keeps the spacing between elements as text nodes (LoadOptions.PreserveWhitespace)
/// and serialises it back unchanged, so changing one element's content leaves the rest of
/// the file exactly as the user wrote it. New or moved elements take their position from
/// the file they join: the level their neighbours sit at, in the unit the file itself uses.
/// </remarks>
public static class Xml
{
    /// <summary>0 for nodes the parser gave no line information (created, not read).</summary>
    public static int Line(XObject node) => node is IXmlLineInfo info && info.HasLineInfo() ? info.LineNumber : 0;

    /// <summary>A child's text, trimmed; "" if absent.</summary>
    public static string Text(XElement parent, string name) =>
        parent?.Element(name)?.Value.Trim() ?? "";

    /// <summary>The whitespace run before a node's own line, or "" if it starts one.</summary>
    public static string IndentOf(XElement element) =>
        element.PreviousNode is XText text && text.Value.LastIndexOf('\n') is >= 0 and var nl
            ? text.Value[(nl + 1)..]
            : element.Parent is { } parent ? IndentOf(parent) + "  " : "";

    /// <summary>The indent unit the file is built from.</summary>
    public static string Unit(XElement element)
    {
        // The unit is the child's indent minus the parent's: "  " and "    " give "  ", "\t" and
        // "\t\t" give "\t". Otherwise the indent of the root's second descendant decides: a tab if
        // it starts with one, else two spaces.
        if (element.Elements().FirstOrDefault() is { } child && child.PreviousNode is XText lead && lead.Value.Contains('\n'))
        {
            var childIndent = IndentOf(child);
            var parentIndent = IndentOf(element);
            if (childIndent.StartsWith(parentIndent) && childIndent.Length > parentIndent.Length)
                return childIndent[parentIndent.Length..];
        }
        // An element without children has nothing to read the unit from, and neither does a
        // list written flat on one line.
        return element.Document?.Root?.Descendants().Skip(1).FirstOrDefault() is { } any && IndentOf(any).StartsWith('\t')
            ? "\t"
            : "  ";
    }

    /// <summary>
    /// Re-bases the whitespace inside an element on the given indent, turning every two
    /// spaces of its own indent into one unit of the file it is about to join.
    /// </summary>
    public static void Reindent(XElement element, string indent, string unit)
    {
        // Only whitespace-only text is touched, and CDATA, itself a text node, is excluded.
        foreach (var text in element.DescendantNodes().OfType<XText>().Where(t => t is not XCData && string.IsNullOrWhiteSpace(t.Value)).ToList())
        {
            var value = text.Value;
            // Halves the spaces after the last newline, rounding down: "\n      " with indent "\t"
            // and unit "\t" becomes "\n\t\t\t\t". A template's bare "\n" before its close tag
            // becomes "\n" plus the indent, which lines that tag up with the insertion point.
            var nl = value.LastIndexOf('\n');
            // Whitespace with no newline, such as a space between tags, is left as it is.
            if (nl >= 0)
                text.Value = "\n" + indent + string.Concat(Enumerable.Repeat(unit, (value.Length - nl - 1) / 2));
        }
    }

    /// <summary>
    /// Parses a fragment authored as markup, preserving its new-lines and indent.
    /// <see cref="Reindent"/> takes it from there.
    /// </summary>
    public static XElement Parse(string template) =>
        XElement.Parse(template, LoadOptions.PreserveWhitespace);

    /// <summary>
    /// Inserts a child at the end of <paramref name="parent"/>, at its start if
    /// <paramref name="first"/> is set, or right after the sibling given. Whitespace text
    /// nodes keep the layout readable.
    /// </summary>
    public static void Insert(XElement parent, XElement child, XElement after = null, bool first = false)
    {
        var unit = Unit(parent);
        if (after is not null)
        {
            var indent = IndentOf(after);
            Reindent(child, indent, unit);
            // The newline goes before the child, so the whitespace that followed after now follows
            // the child.
            after.AddAfterSelf(new XText("\n" + indent), child);
            return;
        }
        if ((first ? parent.Elements().FirstOrDefault() : parent.Elements().LastOrDefault()) is { } sibling)
        {
            var indent = IndentOf(sibling);
            Reindent(child, indent, unit);
            // The child takes the place right after the open tag, and the old first sibling gets a
            // fresh newline at the same indent.
            if (first)
                sibling.AddBeforeSelf(child, new XText("\n" + indent));
            else
                sibling.AddAfterSelf(new XText("\n" + indent), child);
            return;
        }
        // A parent without elements: the child goes one unit in from the parent's indent,
        // and the close tag back on the parent's.
        var parentIndent = IndentOf(parent);
        // With indent "  " and unit "  ", the child sits at four spaces and the close tag returns
        // to two.
        var childIndent = parentIndent + unit;
        Reindent(child, childIndent, unit);
        // Comments in the parent are kept, each after a space; everything else goes.
        var comments = parent.Nodes().Where(n => n is XComment).ToList();
        // Text the element held, such as a value, is discarded here; only comments are put back.
        parent.RemoveNodes();
        foreach (var comment in comments)
            parent.Add(new XText(" "), comment);
        parent.Add(new XText("\n" + childIndent), child, new XText("\n" + parentIndent));
    }

    /// <summary>
    /// Removes an element together with the whitespace before it, so the layout closes up
    /// instead of leaving a blank line behind. A parent left with nothing but whitespace is
    /// emptied as well.
    /// </summary>
    public static void Remove(XElement element)
    {
        if (element.PreviousNode is XText previous && string.IsNullOrWhiteSpace(previous.Value))
            previous.Remove();

        var parent = element.Parent;
        element.Remove();

        // Removing "<B/>" from "<A>\n  <B/>\n</A>" leaves "<A>\n</A>", and that leftover
        // whitespace is then cleared.
        if (parent is not null && !parent.Elements().Any())
            if (parent.Nodes().All(n => n is XText t && string.IsNullOrWhiteSpace(t.Value)))
                parent.RemoveNodes();
    }

    /// <summary>Rewrites a list element's Items, keeping the element itself.</summary>
    public static void SetItems(XElement list, IEnumerable<string> items)
    {
        // Copied first because the loop removes the elements it walks.
        foreach (var item in list.Elements("Item").ToList())
            Remove(item);
        // Each Item goes after the parent's last element, so any non-Item children stay ahead of
        // the new Items.
        foreach (var value in items)
            Insert(list, new XElement("Item", value));
    }

    /// <summary>
    /// Finds a child element, creating it if it is absent: after the nearest earlier sibling
    /// in <paramref name="order"/> already there, first if none is, or at the end without an order.
    /// </summary>
    public static XElement Ensure(XElement parent, string name, IReadOnlyList<string> order = null)
    {
        var existing = parent.Element(name);
        if (existing is not null)
            return existing;

        var created = new XElement(name);
        // A null from PreviousInOrder puts the child first; no order at all appends at the end.
        var previous = order is null ? null : PreviousInOrder(parent, name, order);
        Insert(parent, created, previous, order is not null && previous is null);
        return created;
    }

    /// <summary>
    /// The nearest sibling present that comes before <paramref name="name"/> in
    /// <paramref name="order"/>; the last element if the name is not in the order; null if
    /// no earlier sibling is there.
    /// </summary>
    public static XElement PreviousInOrder(XElement parent, string name, IReadOnlyList<string> order)
    {
        // If the name appears twice in order, its last position is used.
        var index = -1;
        for (int i = 0; i < order.Count; i++)
            if (order[i] == name)
                index = i;
        if (index < 0)
            return parent.Elements().LastOrDefault();
        // With order A, B, C, D, name C and children A and D, B is absent, so A is returned and C
        // goes right after it.
        for (int i = index - 1; i >= 0; i--)
            if (parent.Element(order[i]) is { } found)
                return found;
        return null;
    }
}
