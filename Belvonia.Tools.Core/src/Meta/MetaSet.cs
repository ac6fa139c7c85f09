/*
 * Loads a set of meta documents plus asset paths and answers lookups over them: raw XML items per
 * kind, single items by model or handling name, and assembled views of vehicles, kits, wheels and
 * the manifest. Vehicles() is the main join: for each vehicles item it gathers txd links from the
 * same doc, the variation with the same modelName, the handling item named by handlingId, and the
 * carcols kits that the variation lists. Every lookup reads Docs afresh on each call and nothing
 * is cached. Docs whose Doc is null are skipped by Of but still reported by FileInfos.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Belvonia.Tools.Core.Meta;

/// Loaded meta files + any art assets (.yft/.dds) from the same folders.
public sealed class MetaSet
{
    /// <summary>
    /// HasAsset compares only the file-name part of these paths.
    /// </summary>
    public string[] Assets { get; }
    public List<MetaDoc> Docs { get; } = [];

    /// assets: asset paths, stored with forward slashes
    public MetaSet(IEnumerable<MetaFileText> files, IEnumerable<string> assets = null)
    {
        // File order is preserved, so the first-match lookups below favour earlier files.
        foreach (var f in files) Docs.Add(MetaDoc.Read(f, false));
        // A null assets sequence gives an empty array, so HasAsset returns false.
        Assets = (assets ?? []).Select(a => a.Replace('\\', '/')).ToArray();
    }

    /// <summary>
    /// Dropping docs without an XML tree is what lets the item enumerators below dereference Doc
    /// with !.
    /// </summary>
    public IEnumerable<MetaDoc> Of(MetaKind kind) => Docs.Where(d => d.Kind == kind && d.Doc != null);

    /// <summary>
    /// Unlike Of, this does not require Doc, because ManifestInfo parses the raw Text; with several
    /// manifest docs the first loaded wins.
    /// </summary>
    public MetaDoc? Manifest => Docs.FirstOrDefault(d => d.Kind == MetaKind.Manifest);

    /// <summary>
    /// Each item is paired with its source doc so callers keep the path; a doc lacking the
    /// container element contributes nothing through the ?? [] fallback.
    /// </summary>
    public IEnumerable<(MetaDoc Doc, XElement Item)> VehicleItems() =>
        Of(MetaKind.Vehicles).SelectMany(d => d.Doc!.Root!.Element("InitDatas")?.Elements("Item")
            .Select(i => (d, i)) ?? []);

    public IEnumerable<(MetaDoc Doc, XElement Item)> VariationItems() =>
        Of(MetaKind.Variations).SelectMany(d => d.Doc!.Root!.Element("variationData")?.Elements("Item")
            .Select(i => (d, i)) ?? []);

    public IEnumerable<(MetaDoc Doc, XElement Item)> HandlingItems() =>
        Of(MetaKind.Handling).SelectMany(d => d.Doc!.Root!.Element("HandlingData")?.Elements("Item")
            .Select(i => (d, i)) ?? []);

    public IEnumerable<(MetaDoc Doc, XElement Item)> KitItems() =>
        Of(MetaKind.Carcols).SelectMany(d => d.Doc!.Root!.Element("Kits")?.Elements("Item")
            .Select(i => (d, i)) ?? []);

    /// <summary>
    /// The cast to a nullable tuple makes FirstOrDefault return null instead of a default tuple
    /// when no model matches.
    /// </summary>
    public (MetaDoc Doc, XElement Item)? Vehicle(string model) =>
        VehicleItems().Where(v => Same(Xml.Text(v.Item, "modelName"), model)).Select(v => ((MetaDoc, XElement)?)v).FirstOrDefault();

    public (MetaDoc Doc, XElement Item)? Variation(string model) =>
        VariationItems().Where(v => Same(Xml.Text(v.Item, "modelName"), model)).Select(v => ((MetaDoc, XElement)?)v).FirstOrDefault();

    public (MetaDoc Doc, XElement Item)? Handling(string name) =>
        HandlingItems().Where(v => Same(Xml.Text(v.Item, "handlingName"), name)).Select(v => ((MetaDoc, XElement)?)v).FirstOrDefault();

    /// <summary>
    /// When a is null it never equals a non-null b.
    /// </summary>
    public static bool Same(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public bool HasAsset(string fileName) =>
        Assets.Any(a => string.Equals(Path.GetFileName(a), fileName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splitting leaves empty strings at leading or trailing whitespace, which the filter drops: "
    /// a  b " gives ["a","b"], and blank text gives an empty array.
    /// </summary>
    public static string[] Tokens(string text) => Regex.Split(text, @"\s+").Where(t => t.Length > 0).ToArray();

    /// Canonical data model for any element, whatever shape.
    /// single attribute value="x" -> value; an x attribute -> vector of the x y z w values;
    /// content attribute -> space list; type="NULL" -> null; element children:
    /// all Item (no attributes/children) -> list of the trimmed text; otherwise struct;
    /// no element children -> the tokens for flags, otherwise a plain text value
    public static MetaField Field(XElement el)
    {
        var name = el.Name.LocalName;
        var line = Xml.Line(el);
        var value = el.Attribute("value");
        // The order of checks decides the kind: an element with value plus any other attribute
        // falls through, so value together with x becomes a vector.
        if (value != null && el.Attributes().Count() == 1)
            return new MetaField(name, "value", value.Value, line);
        if (el.Attribute("x") != null)
        {
            // Missing components are skipped rather than padded, so x="1" y="2" gives "1 2".
            var parts = new[] { "x", "y", "z", "w" }.Select(a => el.Attribute(a)?.Value).Where(v => v != null);
            return new MetaField(name, "vector", string.Join(" ", parts), line);
        }
        if (el.Attribute("content") != null)
            return new MetaField(name, "array", string.Join(" ", Tokens(el.Value)), line);
        if (el.Attribute("type")?.Value == "NULL")
            return new MetaField(name, "null", "", line);
        if (el.HasElements)
        {
            var items = el.Elements().ToList();
            // Any child that is not a bare Item makes the whole element a struct with an empty
            // value; children are not walked here.
            if (items.All(i => i.Name.LocalName == "Item" && !i.HasElements && !i.HasAttributes))
                return new MetaField(name, "list", string.Join(", ", items.Select(i => i.Value.Trim())), line);
            return new MetaField(name, "struct", "", line);
        }
        // Only an element named exactly flags is tokenised, and its tokens are rejoined with
        // single spaces, so "A   B" becomes "A B".
        return name == "flags"
            ? new MetaField(name, "flags", string.Join(" ", Tokens(el.Value)), line)
            : new MetaField(name, "text", el.Value.Trim(), line);
    }

    /// Friendly view of vehicles.meta InitDatas: editable fields, flags, handling.meta link, carcols kits.
    public VehicleView[] Vehicles()
    {
        // Kits are built once here and reused for every vehicle.
        var kits = Kits();
        return VehicleItems().Select(v =>
        {
            var model = Xml.Text(v.Item, "modelName");
            var txd = Xml.Text(v.Item, "txdName");
            // txd relationships are searched only in the vehicle's own doc and kept when the child
            // equals either the txdName or the modelName.
            var txds = (v.Doc.Doc!.Root!.Element("txdRelationships")?.Elements("Item")
                    .Select(i => new TxdLink(Xml.Text(i, "parent"), Xml.Text(i, "child"), Xml.Line(i))) ?? [])
                .Where(l => Same(l.Child, txd) || Same(l.Child, model)).ToArray();
            // The is var pattern captures the lookup once so the null test and VariationOf use the
            // same result.
            var variation = Variation(model) is var vt && vt != null ? VariationOf(vt.Value.Doc, vt.Value.Item) : null;
            var handlingId = Xml.Text(v.Item, "handlingId");
            var handling = Handling(handlingId) is var h && h != null
                ? new HandlingView(h.Value.Doc.Path, Xml.Line(h.Value.Item), Xml.Text(h.Value.Item, "handlingName"), FieldsOf(h.Value.Item))
                : null;
            // A vehicle without a variation gets no kits; kits with the same name in several
            // carcols docs all match.
            var match = variation == null ? [] : kits.Where(k => variation.Kits.Any(n => Same(n, k.Name))).ToArray();
            return new VehicleView(
                model,
                v.Doc.Path,
                Xml.Line(v.Item),
                v.Item.Elements().Select(Field).ToArray(),
                Tokens(Xml.Text(v.Item, "flags")), txds, variation, match, handling);
        }).ToArray();
    }

    /// Handling item fields (without handlingName and SubHandlingData) followed by the
    /// value fields of the CCarHandlingData sub-item.
    static MetaField[] FieldsOf(XElement handling)
    {
        // handlingName is left out here because HandlingView receives it separately.
        var own = handling.Elements().Where(e => e.Name.LocalName is not "handlingName" and not "SubHandlingData")
            .Select(Field);
        // Only the first CCarHandlingData item is used, and only its value-kind fields survive, so
        // vectors, lists and structs inside it are dropped.
        var sub = handling.Element("SubHandlingData")
            ?.Elements("Item").FirstOrDefault(i => i.Attribute("type")?.Value == "CCarHandlingData")
            ?.Elements().Select(Field).Where(f => f.Kind == "value") ?? [];
        return own.Concat(sub).ToArray();
    }

    static VariationView VariationOf(MetaDoc doc, XElement item)
    {
        // Each colour Item becomes an array of its indices, with -1 for a token that does not
        // parse: "0 x 5" gives [0, -1, 5].
        var colors = item.Element("colors")?.Elements("Item")
            .Select(c => Tokens(c.Element("indices")?.Value ?? "")
                .Select(t => int.TryParse(t, out var n) ? n : -1).ToArray()).ToArray() ?? [];
        // The livery count comes from the first colour Item only, and is 0 when there is none.
        var livery = item.Element("colors")?.Elements("Item").FirstOrDefault()
            ?.Element("liveries")?.Elements("Item").Count() ?? 0;
        var kits = item.Element("kits")?.Elements("Item").Select(k => k.Value.Trim())
            .Where(k => k.Length > 0).ToArray() ?? [];
        // A missing or unparsable Value gives a chance of 0.
        var chances = item.Element("plateProbabilities")?.Element("Probabilities")?.Elements("Item")
            .Select(p => new PlateChance(Xml.Text(p, "Name"),
                int.TryParse(p.Element("Value")?.Attribute("value")?.Value, out var n) ? n : 0)).ToArray() ?? [];
        return new VariationView(
            doc.Path, Xml.Line(item), colors, livery, kits,
            item.Element("lightSettings")?.Attribute("value")?.Value ?? "",
            item.Element("sirenSettings")?.Attribute("value")?.Value ?? "", chances);
    }

    /// Kits live in carcols.meta. Each carries the numeric id, kitType, visibleMods and statMods counts,
    /// and the distinct visibleMods modelName list.
    public KitView[] Kits() =>
        KitItems().Select(k =>
        {
            var path = k.Doc.Path;
            var line = Xml.Line(k.Item);
            var name = Xml.Text(k.Item, "kitName");
            // A missing or non-integer id becomes -1.
            var id = long.TryParse(
                k.Item.Element("id")?.Attribute("value")?.Value,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var kitId)
                ? kitId
                : -1L;
            var type = Xml.Text(k.Item, "kitType");
            // These counts include items without a modelName, while mods drops empty names and
            // duplicates, so mods can be shorter than visibleCount.
            var visibleCount = k.Item.Element("visibleMods")?.Elements("Item").Count() ?? 0;
            var statCount = k.Item.Element("statMods")?.Elements("Item").Count() ?? 0;
            var mods = k.Item.Element("visibleMods")?.Elements("Item")
                .Select(m => Xml.Text(m, "modelName")).Where(m => m.Length > 0)
                .Distinct().ToArray() ?? [];
            return new KitView(path, line, name, id, type, visibleCount, statCount, mods);
        }).ToArray();

    /// All wheel definitions from carcols.meta Wheels/Item[kitIndex]/Item; rimRadius is null when missing,
    /// rear distinguishes real rear wheels.
    public WheelView[] Wheels()
    {
        var result = new List<WheelView>();
        foreach (var d in Of(MetaKind.Carcols))
        {
            // Carcols docs without a Wheels element are skipped.
            if (d.Doc!.Root!.Element("Wheels") is not { } outer) continue;
            // kitIndex is the position of the outer Item within this doc's Wheels and restarts at
            // 0 for each doc; the second outer Item gives 1.
            var kitIndex = 0;
            foreach (var kit in outer.Elements("Item"))
            {
                foreach (var brand in kit.Elements("Item"))
                {
                    // Invariant parsing means "0.5" reads the same under any culture; a missing or
                    // unparsable radius stays null.
                    var radius = double.TryParse(
                        brand.Element("rimRadius")?.Attribute("value")?.Value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                        ? (double?)r : null;
                    // rear is true only for the exact lowercase string "true".
                    result.Add(new WheelView(d.Path, Xml.Line(brand), kitIndex,
                        Xml.Text(brand, "wheelName"), Xml.Text(brand, "modShopLabel"), radius,
                        brand.Element("rear")?.Attribute("value")?.Value == "true"));
                }
                kitIndex++;
            }
        }
        return result.ToArray();
    }

    /// fxmanifest.lua: files, data_file entries, whether fx_version and game(s) are declared.
    public ManifestView? ManifestInfo()
    {
        var m = Manifest;
        if (m == null) return null;
        // CRLF is normalised first so splitting on \n leaves no stray \r at line ends.
        var lines = m.Text.Replace("\r\n", "\n").Split('\n');
        var data = new List<DataFileLine>();
        var files = new List<string>();
        var inFiles = false;
        for (var i = 0; i < lines.Length; i++)
        {
            // strip trailing comments
            var code = Regex.Replace(lines[i], @"--.*$", "");
            // data_file 'TYPE' 'path' also appears as data_file('TYPE')('path') and data_file ('TYPE') 'path'
            var d = Regex.Match(code, @"data_file\s*\(?\s*['""]([^'""]+)['""]\s*\)?\s*\(?\s*['""]([^'""]+)['""]");
            // Line numbers are 1-based.
            if (d.Success) data.Add(new DataFileLine(d.Groups[1].Value, d.Groups[2].Value, i + 1));
            // Once a line starts with files {, every quoted string is collected until a line
            // containing } is reached.
            if (Regex.IsMatch(code, @"^\s*files\s*\{")) inFiles = true;
            // Every quoted string on a matching line is taken, so file('a', 'b') yields both a and
            // b.
            if (inFiles || Regex.IsMatch(code, @"^\s*file\s*\(?\s*['""]"))
                foreach (Match f in Regex.Matches(code, @"['""]([^'""]+)['""]"))
                    files.Add(f.Groups[1].Value);
            // The block is closed only after collecting, so entries on the closing line are still
            // kept.
            if (inFiles && code.Contains('}')) inFiles = false;
        }
        // Both checks run on the whole text with ^ matching each line start; game 'x', games { and
        // games( all count as declared.
        return new ManifestView(
            m.Path, files.ToArray(), data.ToArray(),
            Regex.IsMatch(m.Text, @"^\s*fx_version", RegexOptions.Multiline),
            Regex.IsMatch(m.Text, @"^\s*games?\s*[\{'""(]", RegexOptions.Multiline));
    }

    /// file path relative to the resource root (as data_file / manifest files expect it)
    public string ResourcePath(MetaDoc doc)
    {
        // The root is the manifest's folder with forward slashes; when it is empty or the doc lies
        // outside it, the path is returned unchanged. Manifest "res/fxmanifest.lua" and doc
        // "res/data/vehicles.meta" give "data/vehicles.meta".
        var root = Manifest is { } m ? (Path.GetDirectoryName(m.Path)?.Replace('\\', '/') ?? "") : "";
        return root.Length > 0 && doc.Path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)
            ? doc.Path[(root.Length + 1)..]
            : doc.Path;
    }

    /// FiveM pattern (supports ** anywhere, * within a segment, ? char), case-insensitive
    /// without the leading ./
    public static bool Glob(string pattern, string path)
    {
        var escaped = Regex.Escape(pattern.Replace('\\', '/').TrimStart('.', '/'))
            .Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", ".");
        return Regex.IsMatch(path.Replace('\\', '/'), "^" + escaped + "$", RegexOptions.IgnoreCase);
    }

    /// every loaded meta file with its size + baseline status
    public MetaFileInfo[] FileInfos() => Docs.Select(d =>
        new MetaFileInfo(d.Path, d.Kind.ToString().ToLowerInvariant(),
            Encoding.UTF8.GetByteCount(d.Text), d.Changed, d.Created, d.Error, d.ErrorLine)).ToArray();

    /// data_file type for a meta kind
    public static readonly Dictionary<MetaKind, string> DataFileType = new()
    {
        [MetaKind.Vehicles] = "VEHICLE_METADATA_FILE",
        [MetaKind.Carcols] = "CARCOLS_FILE",
        [MetaKind.Variations] = "VEHICLE_VARIATION_FILE",
        [MetaKind.Handling] = "HANDLING_FILE",
        [MetaKind.Layouts] = "VEHICLE_LAYOUTS_FILE"
    };

    /// conventional file name per meta kind (used when creating missing ones)
    public static readonly Dictionary<MetaKind, string> DefaultName = new()
    {
        [MetaKind.Vehicles] = "vehicles.meta",
        [MetaKind.Carcols] = "carcols.meta",
        [MetaKind.Variations] = "carvariations.meta",
        [MetaKind.Handling] = "handling.meta",
        [MetaKind.Layouts] = "vehiclelayouts.meta"
    };
}
