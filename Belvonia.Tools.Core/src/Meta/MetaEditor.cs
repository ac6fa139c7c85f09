/*
 * Applies a batch of edit operations to a set of vehicle data documents: vehicle entries,
 * variations, carcols kits, wheels and sirens, handling entries and the manifest. Apply sends each
 * op, by its Op string, to one handler. The handler finds or creates its document and element,
 * edits the live XML tree or manifest text in place, and records the document in a shared touched
 * set. Later ops in the same batch therefore see earlier edits, and each touched document is
 * committed and re-parsed only once, after the last op. Several handlers build on each other:
 * SetKit, SetColors and AddSiren go through EnsureVariation and EnsureDoc, and EnsureDoc may in
 * turn add manifest lines. Raw ops address elements by the line or path seen at the last parse,
 * and they throw a reopen message when the file no longer matches.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Security;

namespace Belvonia.Tools.Core.Meta;

/// <summary>
/// Applies a list of <see cref="MetaOp"/> to a <see cref="MetaSet"/>.
/// </summary>
public static class MetaEditor
{
    /// <summary>The game data the editor keys off.</summary>
    private static GameKnowledge Kb => GameKnowledge.Instance;

    /// <summary>
    /// Child order of a variation Item; Xml.Ensure and Xml.PreviousInOrder use it to decide where a
    /// missing child is placed, so created children follow this sequence instead of landing
    /// wherever the list ends.
    /// </summary>
    private static readonly string[] VariationOrder = ["modelName", "colors", "kits", "windowsWithExposedEdges", "plateProbabilities", "lightSettings", "sirenSettings"];

    /// <summary>The suspension values that live under SubHandlingData in handling.meta.</summary>
    private static readonly HashSet<string> CarHandlingFields = new(StringComparer.Ordinal) { "fCamberFront", "fCamberRear", "fToeFront", "fToeRear", "fCastor" };

    /// <summary>Where those go inside the CCarHandlingData item.</summary>
    private static readonly string[] CarHandlingOrder = ["fBackEndPopUpCarImpulseMult", "fBackEndPopUpBuildingImpulseMult", "fBackEndPopUpMaxDeltaSpeed", "fToeFront", "fToeRear", "fCamberFront", "fCamberRear", "fCastor", "fEngineResistance", "fMaxDriveBiasTransfer", "fJumpForceScale", "fIncreasedRammingForceScale"];

    /// <summary>path[index] in a <see cref="MetaOp.Path"/>.</summary>
    private static readonly Regex PathPart = new(@"^(?<name>[A-Za-z_][\w.\-]*)(\[(?<index>\d+)\])?$");

    // ----- apply ------------------------------------------------------------

    /// <summary>Runs every op, then re-parses each document it touched once.</summary>
    public static void Apply(MetaSet set, IEnumerable<MetaOp> ops)
    {
        // A set, so a document hit by many ops is committed and parsed once rather than once per
        // op.
        var touched = new HashSet<MetaDoc>();
        foreach (MetaOp op in ops)
        {
            // Ops run in sequence against the same live trees; an exception from any op leaves
            // this loop before the commit pass below runs.
            Apply(set, op, touched);
        }

        foreach (MetaDoc doc in touched)
        {
            // a manifest the op created or spliced has no editor tree yet and Commit() no-ops on it
            if (doc.Doc is not null && doc.Kind != MetaKind.Manifest)
            {
                // Only documents whose tree loaded are committed; a touched manifest's edits
                // already live in its Text, because AddManifestLines and AddManifestHeader write
                // text directly.
                doc.Commit();
            }

            // Every touched document is flagged as changed, committed or not, and Parse rebuilds
            // its state from the current text.
            doc.Changed = true;
            doc.Parse();
        }
    }

    private static void Apply(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // Dispatch is by exact, case-sensitive op name; any name not listed throws and stops the
        // batch.
        switch (op.Op)
        {
            case "set": SetVehicleField(set, op, touched); break;
            case "unset": UnsetVehicleField(set, op, touched); break;
            case "flags": SetFlags(set, op, touched); break;
            case "txd": SetTxdParent(set, op, touched); break;
            case "colors": SetColors(set, op, touched); break;
            case "variation": SetVariationValue(set, op, touched); break;
            case "kit": SetKit(set, op, touched); break;
            case "kitPrune": PruneKit(set, op, touched); break;

            case "rename": Rename(set, op, touched); break;
            case "attr": SetAttribute(set, op, touched); break;
            case "text": SetText(set, op, touched); break;
            case "repair": RepairFile(set, op, touched); break;
            case "raw": ReplaceFile(set, op, touched); break;
            case "manifest": AddManifestLines(set, op.Values ?? [], touched); break;
            case "manifestHeader": AddManifestHeader(set, touched); break;
            case "nodeSet": NodeSet(set, op, touched); break;
            case "nodeAdd": NodeAdd(set, op, touched); break;
            // The path is walked without create, so removing a path that isn't there throws
            // instead of first building the elements it would delete.
            case "nodeRemove": Xml.Remove(Node(set, op, touched)); break;
            case "nodeMove": NodeMove(set, op, touched, copy: false); break;
            case "nodeCopy": NodeMove(set, op, touched, copy: true); break;

            case "sirenAdd": AddSiren(set, op, touched); break;

            // carcols <Wheels>
            case "wheel": AddWheel(set, op, touched); break;
            case "wheelRemove": RemoveWheel(set, op, touched); break;
            // Only pads the Wheels list of the file named by op.File, without adding any wheel.
            case "wheelSlots": EnsureWheels(DocOf(set, op, touched)); break;

            case "handling": SetHandlingField(set, op, touched); break;
            default: throw new InvalidOperationException("Unknown edit: " + op.Op);
        }
    }

    // ----- vehicles / variations / kits -------------------------------------

    private static (MetaDoc Doc, XElement Item) VehicleOf(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        (MetaDoc Doc, XElement Item) = set.Vehicle(op.Model ?? "")
            ?? throw new InvalidOperationException(op.Model + " isn't in vehicles.meta");

        // The vehicles document is recorded as soon as the model resolves, so every vehicle op
        // gets that file committed and re-parsed.
        touched.Add(Doc);
        return (Doc, Item);
    }

    /// <summary>
    /// Fixed six decimals with the invariant culture, so 0.35 is always written as "0.350000", even
    /// under a locale that uses a decimal comma.
    /// </summary>
    private static string Number(double value) => value.ToString("0.000000", CultureInfo.InvariantCulture);

    /// <summary>Writes a field's value in its existing Kind shape (vector3, float_array, item list, or bare text), so a value edit never changes the tag's shape.</summary>
    private static void SetValue(XElement el, string kind, string value)
    {
        // The kind comes either from the element's existing shape via MetaSet.Field or, for a new
        // field, from KindFor.
        switch (kind)
        {
            case "value":
                el.SetAttributeValue("value", value);
                break;
            case "vector" or "vector2" or "vector3" or "vector4":
            {
                // Components may be separated by commas, spaces or both: "1, 2 3" fills x=1, y=2,
                // z=3; attributes past the given parts are left as they were, and parts past the
                // fourth are ignored.
                string[] parts = Regex.Split(value.Trim(), @"[\s,]+");

                string[] comps = ["x", "y", "z", "w"];
                for (int j = 0; j < parts.Length && j < 4; j++)
                {
                    el.SetAttributeValue(comps[j], parts[j]);
                }

                break;
            }
            case "array":
                // Each number goes on its own line, one indent unit deeper than the element, and
                // the closing tag returns to the element's own indent; with indent "    " and unit
                // "  ", "1 2" becomes "\n      1\n      2\n    ".
                string indent = Xml.IndentOf(el), unit = Xml.Unit(el.Parent ?? el);
                string[] numbers = MetaSet.Tokens(value);
                el.RemoveNodes();
                el.Add(new XText(string.Concat(numbers.Select(n => "\n" + indent + unit + n)) + "\n" + indent));
                break;
            case "list":
                // Comma-separated, with entries trimmed and blanks dropped: "a, ,b" hands
                // Xml.SetItems just ["a", "b"].
                Xml.SetItems(el, value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                break;
            default:
                // Plain text replaces all content; an empty value leaves the element with no nodes
                // at all.
                el.RemoveNodes();
                if (value.Length > 0)
                {
                    el.Add(new XText(value));
                }

                break;
        }
    }

    /// <summary>A fresh element for a field that doesn't exist yet, shaped like every other field of its kind.</summary>
    private static XElement Create(string name, string kind, string value)
    {
        // Only value and vector shapes are complete when this returns; text, list and array shapes
        // come back empty and SetField fills them after insertion.
        XElement el = new(name);
        if (kind == "value")
        {
            el.SetAttributeValue("value", value);
        }
        else if (kind.StartsWith("vector"))
        {
            SetValue(el, "vector", value);
        }
        else if (kind.StartsWith("array"))
        {
            // For an array kind, whatever follows its first six characters becomes the content
            // attribute, so a kind of just "array" gets float_array.
            el.SetAttributeValue("content", kind.Length > 6 ? kind[6..] : "float_array");
        }

        return el;
    }

    /// <summary>The shape a field has to be created in. flags/empty stay plain text, attrs is a none-value element.</summary>
    private static string KindFor(string key)
    {
        // A key the game data doesn't know is treated as plain text.
        string shape = Kb.FieldKinds.GetValueOrDefault(key) ?? "text";
        // The array arm and the default arm return the same thing: only attrs, empty and flags are
        // remapped, and every other shape passes through unchanged.
        return shape switch
        {
            "attrs" => "value",
            "empty" or "flags" => "text",
            _ when shape.StartsWith("array") => shape,
            _ => shape,
        };
    }

    private static void SetField(XElement item, string field, string value, IReadOnlyList<string> order, string kbKey)
    {
        // An existing element keeps its current shape because its kind is read from the element
        // itself, not from the game data.
        XElement? el = item.Element(field);
        if (el is null)
        {
            string kind = KindFor(kbKey);
            el = Create(field, kind, value);
            // The new field is placed after the nearest field that comes before it in the given
            // order.
            Xml.Insert(item, el, Xml.PreviousInOrder(item, field, order));

            // Array, list and text values are written only after insertion, because SetValue reads
            // the element's indent and its parent's indent unit, and a detached element has
            // neither.
            if (kind.StartsWith("array") || kind is "list" or "text")
            {
                SetValue(el, kind.StartsWith("array") ? "array" : kind, value);
            }

            return;
        }

        SetValue(el, MetaSet.Field(el).Kind, value);
    }

    private static void SetVehicleField(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        XElement item = VehicleOf(set, op, touched).Item;
        string field = op.Field ?? throw new InvalidOperationException("Pick a field");

        // a new modelName is a rename
        if (field == "modelName")
        {
            // modelName is handled by Rename so that handling, variation, kit and texture
            // references follow the new name.
            Rename(set, op with { Value = op.Value }, touched);
            return;
        }

        // For vehicles the game-data key is the field name itself; SetHandlingField passes a
        // "handling."-prefixed key instead.
        SetField(item, field, op.Value ?? "", Kb.VehicleOrder, field);
    }

    private static void UnsetVehicleField(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // Unsetting a field the vehicle doesn't have changes nothing.
        XElement? el = VehicleOf(set, op, touched).Item.Element(op.Field ?? "");
        if (el is not null)
        {
            Xml.Remove(el);
        }
    }

    private static void SetFlags(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        XElement item = VehicleOf(set, op, touched).Item;
        // Flags are trimmed, blanks are dropped and duplicates are removed case-sensitively,
        // keeping first-seen order: [" A", "B", "A", ""] becomes "A B".
        string[] flags = (op.Values ?? []).Select(f => f.Trim()).Where(f => f.Length > 0).Distinct(StringComparer.Ordinal).ToArray();

        XElement? el = item.Element("flags");
        if (el is null)
        {
            el = new XElement("flags");
            Xml.Insert(item, el, Xml.PreviousInOrder(item, "flags", Kb.VehicleOrder));
        }

        // The whole content is replaced; an empty flag list leaves an empty <flags> element rather
        // than removing it.
        el.RemoveNodes();
        if (flags.Length != 0)
        {
            el.Add(new XText(string.Join(" ", flags)));
        }
    }

    /// <summary>Registers the model under a texture dictionary it doesn't own, or removes that registration.</summary>
    private static void SetTxdParent(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        (MetaDoc doc, XElement item) = VehicleOf(set, op, touched);

        // The parent dictionary name is required, and a trailing ".ytd" in any letter case is cut
        // off, so "shared.YTD" becomes "shared".
        string parent = (op.Name ?? "").Trim();
        if (parent.Length == 0)
        {
            throw new InvalidOperationException("Type the texture dictionary name");
        }

        if (parent.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase))
        {
            parent = parent[..^4];
        }

        // The child defaults to op.Value, then txdName, then modelName; an empty op.Value also
        // falls through to modelName.
        string child = op.Value ?? Xml.Text(item, "txdName");
        if (child.Length == 0)
        {
            child = Xml.Text(item, "modelName");
        }

        // Texture borrowing lives on the vehicles document's root, next to the vehicle entries.
        XElement root = doc.Doc!.Root!;
        XElement? list = root.Element("txdRelationships");

        // A null Add counts as adding; only an explicit false removes the pair.
        if (op.Add != false)
        {
            if (list is null)
            {
                list = new XElement("txdRelationships");
                // A missing txdRelationships list is created and placed relative to InitDatas.
                Xml.Insert(root, list, root.Element("InitDatas"));
            }

            // A pair that is already listed is not added a second time, so repeating the op leaves
            // one entry.
            bool already = list.Elements("Item").Any(i => MetaSet.Same(Xml.Text(i, "parent"), parent) && MetaSet.Same(Xml.Text(i, "child"), child));
            if (!already)
            {
                // Names are escaped before being spliced into XML text, so a name containing & or
                // < still parses.
                Xml.Insert(list, Xml.Parse($"<Item>\n  <parent>{Escape(parent)}</parent>\n  <child>{Escape(child)}</child>\n</Item>"));
            }
        }
        else if (list is not null)
        {
            // Every matching pair is removed, and the matches are gathered with ToList before any
            // removal; with no list, removal does nothing.
            foreach (XElement remove in list.Elements("Item").Where(i => MetaSet.Same(Xml.Text(i, "parent"), parent) && MetaSet.Same(Xml.Text(i, "child"), child)).ToList())
            {
                Xml.Remove(remove);
            }
        }
    }

    /// <summary>
    /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into entities; the input is returned
    /// unchanged when that call yields null.
    /// </summary>
    private static string Escape(string value) => SecurityElement.Escape(value) ?? value;

    /// <summary>The document of a kind, creating a minimal one when the set doesn't have it (carcols, variations and handling only) and listing it in the manifest.</summary>
    private static MetaDoc EnsureDoc(MetaSet set, MetaKind kind, HashSet<MetaDoc> touched)
    {
        // The first document of the kind wins; any further documents of that kind are ignored
        // here.
        MetaDoc? existing = set.Of(kind).FirstOrDefault();
        if (existing is not null)
        {
            touched.Add(existing);
            return existing;
        }

        // Only carcols, variations and handling files can be created, each with the minimal root
        // that later ops expect to find.
        string body = kind switch
        {
            MetaKind.Carcols => "<CVehicleModelInfoVarGlobal>\n  <Kits />\n  <Lights />\n</CVehicleModelInfoVarGlobal>",
            MetaKind.Variations => "<CVehicleModelInfoVariation>\n  <variationData />\n</CVehicleModelInfoVariation>",
            MetaKind.Handling => "<CHandlingDataMgr>\n  <HandlingData />\n</CHandlingDataMgr>",
            _ => throw new InvalidOperationException($"Can't create a {kind} file"),
        };

        // new files live in the same place the existing ones do
        MetaDoc? anchor = set.Of(MetaKind.Vehicles).FirstOrDefault() ?? set.Docs.FirstOrDefault(d => d.Kind != MetaKind.Manifest);
        // A new file goes next to the vehicles file, else next to any non-manifest file, else at
        // the set root; backslashes become forward slashes.
        string folder = anchor is null ? "" : Path.GetDirectoryName(anchor.Path)?.Replace('\\', '/') ?? "";
        string path = (folder.Length > 0 ? folder + "/" : "") + MetaSet.DefaultName[kind];

        // If the anchor file contains any CRLF, the whole new file is written with CRLF line
        // endings.
        bool crlf = anchor?.Text.Contains("\r\n") == true;
        string text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + body + "\n";

        var doc = MetaDoc.Read(new MetaFileText(path, crlf ? text.Replace("\n", "\r\n") : text), true);
        set.Docs.Add(doc);
        touched.Add(doc);

        // The new file is registered as a "TYPE|path" entry, which AddManifestLines splits at the
        // first bar; without a manifest, nothing is registered.
        if (set.Manifest is not null)
        {
            AddManifestLines(set, [MetaSet.DataFileType[kind] + "|" + set.ResourcePath(doc)], touched);
        }

        return doc;
    }

    /// <summary>A <c>&lt;Item&gt;</c> in variation.meta for a vehicle that doesn't have one yet.</summary>
    private static (MetaDoc Doc, XElement Item) EnsureVariation(MetaSet set, string model, HashSet<MetaDoc> touched)
    {
        // An existing variation entry is reused, and its document is still recorded as touched.
        if (set.Variation(model) is { } existing)
        {
            touched.Add(existing.Doc);
            return existing;
        }

        MetaDoc doc = EnsureDoc(set, MetaKind.Variations, touched);
        XElement root = doc.Doc!.Root!;
        XElement list = root.Element("variationData") ?? Xml.Ensure(root, "variationData");

        // The template carries every child named in VariationOrder, so later ops find these
        // children instead of creating them.
        XElement item = Xml.Parse(
            $@"<Item>
  <modelName>{Escape(model)}</modelName>
  <colors />
  <kits />
  <windowsWithExposedEdges />
  <plateProbabilities>
    <Probabilities>
      <Item>
        <Name>Standard White</Name>
        <Value value=""100"" />
      </Item>
    </Probabilities>
  </plateProbabilities>
  <lightSettings value=""1"" />
  <sirenSettings value=""0"" />
</Item>");
        Xml.Insert(list, item);
        return (doc, item);
    }

    /// <summary>
    /// Replaces a vehicle's colour combinations. Each combination keeps the livery bits the first one had, or eight off bits when there were none.
    /// </summary>
    private static void SetColors(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // Colours need a vehicle; without a variation entry, one is made first.
        string model = op.Model ?? throw new InvalidOperationException("Pick a vehicle");
        XElement item = EnsureVariation(set, model, touched).Item;
        XElement colors = item.Element("colors") ?? Xml.Ensure(item, "colors", VariationOrder);

        // Livery bits come from the first existing combination; a missing value attribute reads as
        // "false", and no combination or an empty liveries list gives eight "false" bits. If the
        // first combination has true, false, false, every new combination gets those three bits.
        string[] keep = colors.Elements("Item").FirstOrDefault()?.Element("liveries")?.Elements("Item").Select(l => l.Attribute("value")?.Value ?? "false").ToArray() is { Length: > 0 } given ? given : Enumerable.Repeat("false", 8).ToArray();
        // Old combinations are removed only after their livery bits have been read.
        foreach (XElement old in colors.Elements("Item").ToList())
        {
            Xml.Remove(old);
        }

        // Each op.Colors entry becomes one combination, with every index clamped to 0..255: [-3,
        // 300, 12] is written as 0, 255, 12; a null list just clears all combinations.
        foreach (int[] indices in op.Colors ?? [])
        {
            string ints = string.Concat(indices.Select(c => $"\n    {Math.Clamp(c, 0, 255)}"));
            string bits = string.Concat(keep.Select(v => "\n    <Item value=\"" + v + "\" />"));
            Xml.Insert(colors, Xml.Parse($"<Item>\n  <indices content=\"char_array\">{ints}\n  </indices>\n  <liveries>{bits}\n  </liveries>\n</Item>"));
        }
    }

    private static void SetVariationValue(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        XElement item = EnsureVariation(set, op.Model ?? "", touched).Item;
        // Only these two keys are accepted; any other field throws before anything is edited.
        string key = op.Field is "lightSettings" or "sirenSettings" ? op.Field! : throw new InvalidOperationException("Only light and siren settings live here");

        XElement? el = item.Element(key);
        if (el is null)
        {
            // A missing value is written as "0", whether the element is being created or updated.
            Xml.Insert(item, new XElement(key, new XAttribute("value", op.Value ?? "0")), Xml.PreviousInOrder(item, key, VariationOrder));
            return;
        }

        el.SetAttributeValue("value", op.Value ?? "0");
    }

    private static void SetKit(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        string model = op.Model ?? throw new InvalidOperationException("Pick a vehicle");
        int id = op.Id ?? throw new InvalidOperationException("Type the kit id");
        // A negative id is refused; a missing id has already thrown above.
        if (id < 0)
        {
            throw new InvalidOperationException("Kit id can't be negative");
        }

        // Without a name, the kit is named from its id and the lower-cased model: id 3 and model
        // "Mycar" give "3_mycar_modkit".
        string name = string.IsNullOrWhiteSpace(op.Name) ? $"{id}_{model.ToLowerInvariant()}_modkit" : op.Name.Trim();

        XElement variation = EnsureVariation(set, model, touched).Item;
        XElement kits = variation.Element("kits") ?? Xml.Ensure(variation, "kits", VariationOrder);

        // Kit names the vehicle already lists; the first carcols kit matching any of them is the
        // one edited.
        List<string> oldNames = kits.Elements("Item").Select(i => i.Value.Trim()).Where(n => n.Length > 0).ToList();

        (MetaDoc doc, XElement item) found = set.KitItems().FirstOrDefault(k => oldNames.Any(n => MetaSet.Same(n, Xml.Text(k.Item, "kitName"))));

        // a lone kit that no vehicle lists yet is taken as this vehicle's
        if (found.item is null)
        {
            // Fallback: when the whole set defines exactly one kit and no variation lists it, that
            // kit is taken; with two unlisted kits, none is taken and a new kit is defined.
            List<(MetaDoc doc, XElement item)> all = set.KitItems().ToList();
            HashSet<string> referenced = set.VariationItems().SelectMany(v => v.Item.Element("kits")?.Elements("Item").Select(i => i.Value.Trim()) ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (all.Count == 1 && !referenced.Contains(Xml.Text(all[0].item, "kitName")))
            {
                found = all[0];
            }
        }

        // an existing kit is retuned, an unlisted one is defined.
        if (found.item is not null)
        {
            touched.Add(found.doc);

            string previous = Xml.Text(found.item, "kitName");
            // The kit's old name is kept so that the variation entries pointing at it can be
            // renamed below.
            SetChildText(found.item, "kitName", name);

            if (found.item.Element("id") is null)
            {
                // A missing id element is added relative to kitName; an existing one is updated
                // with an invariant-culture number.
                Xml.Insert(found.item, new XElement("id", new XAttribute("value", id)), found.item.Element("kitName"));
            }
            else
            {
                found.item.Element("id")!.SetAttributeValue("value", id.ToString(CultureInfo.InvariantCulture));
            }

            if (!string.IsNullOrWhiteSpace(op.Value))
            {
                // kitType changes only when a type is given; otherwise the kit keeps its type.
                SetChildText(found.item, "kitType", op.Value);
            }

            bool listed = false;
            // Every variation entry naming the old kit is renamed; if none matched, as with an
            // adopted lone kit, the new name is appended.
            foreach (XElement item in kits.Elements("Item"))
            {
                if (MetaSet.Same(item.Value.Trim(), previous))
                {
                    item.Value = name;
                    listed = true;
                }
            }

            if (!listed)
            {
                Xml.Insert(kits, new XElement("Item", name));
            }

            foreach ((MetaDoc varDoc, XElement varItem) in set.VariationItems().ToList())
            {
                foreach (XElement other in varItem.Element("kits")?.Elements("Item").ToList() ?? [])
                {
                    if (other.Parent != kits && MetaSet.Same(other.Value.Trim(), previous))
                    {
                        touched.Add(varDoc);
                        other.Value = name;
                    }
                }
            }
        }
        else
        {
            // A brand-new kit goes into the first carcols file, which is created and listed in the
            // manifest if the set has none.
            MetaDoc carcols = EnsureDoc(set, MetaKind.Carcols, touched);
            XElement root = carcols.Doc!.Root!;
            XElement list = root.Element("Kits") ?? new XElement("Kits");
            if (root.Element("Kits") is null)
            {
                Xml.Insert(root, list, null, true);
            }

            // With no type given, the kit is created as MKT_SPECIAL.
            string type = string.IsNullOrWhiteSpace(op.Value) ? "MKT_SPECIAL" : op.Value.Trim();

            // The stat-mod block is normalised to LF, and each of its lines is indented two spaces
            // so it sits inside the new Item's body.
            string mods = string.Join("\n", Kb.StatMods.Replace("\r\n", "\n").Split('\n').Select(l => "  " + l));
            XElement kitItem = Xml.Parse(
$@"<Item>
  <kitName>{Escape(name)}</kitName>
  <id value=""{id}"" />
  <kitType>{Escape(type)}</kitType>
  <visibleMods />
  <linkMods />
{mods}
  <slotNames />
  <liveryNames />
  <livery2Names />
</Item>");
            Xml.Insert(list, kitItem);

            // the new kit goes first; of the old ones only the game's kits and kits defined here stay listed
            HashSet<string> localKits = set.KitItems().Select(k => Xml.Text(k.Item, "kitName")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // localKits is read after the insert, so it includes the new kit. The new name comes
            // first, followed by old names that differ from it and are either game kits or defined
            // in this set: with old ["a", "b"] where only "a" is defined here, the list becomes
            // [new, "a"].
            Xml.SetItems(kits, [name, .. oldNames.Where(n => !MetaSet.Same(n, name) && (MetaDoctor.IsGameKit(n) || localKits.Contains(n)))]);
        }
    }

    /// <summary>Removes the named models from a kit's visible and linked mods without deleting the kit.</summary>
    private static void PruneKit(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // Pruning works on the file named by op.File, and the kit is matched by kitName; an
        // unknown kit throws.
        MetaDoc doc = DocOf(set, op, touched);
        XElement kit = doc.Doc?.Root?.Element("Kits")?.Elements("Item").FirstOrDefault(k => MetaSet.Same(Xml.Text(k, "kitName"), op.Name ?? ""))
            ?? throw new InvalidOperationException("Kit " + op.Name + " isn't in " + doc.Name);

        // Model names to drop are compared without regard to letter case.
        HashSet<string> drop = (op.Values ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Both mod lists are pruned, and a kit that lacks either list is simply skipped for that
        // list.
        foreach (XElement? groups in new[] { kit.Element("visibleMods"), kit.Element("linkMods") })
        {
            foreach (XElement item in groups?.Elements("Item").Where(p => drop.Contains(Xml.Text(p, "modelName"))).ToList() ?? [])
            {
                Xml.Remove(item);
            }
        }
    }

    /// <summary>A named child element, added next to the first child when it's missing.</summary>
    private static void SetChildText(XElement parent, string name, string value)
    {
        XElement? el = parent.Element(name);
        if (el is null)
        {
            // A missing child is placed relative to the parent's first child element, or with a
            // null anchor when the parent has no elements.
            Xml.Insert(parent, new XElement(name, value), parent.Elements().FirstOrDefault());
        }
        else
        {
            // Setting Value replaces all of the child's content, including any nested elements,
            // with plain text.
            el.Value = value;
        }
    }


    // ----- wheels (carcols.meta <Wheels>) ------------------------------------

    /// <summary>The <c>&lt;Wheels&gt;</c> list, with one <c>&lt;Item&gt;</c> per wheel type the game declares so the slot indices line up.</summary>
    private static XElement EnsureWheels(MetaDoc doc)
    {
        // Wheel lists can only be edited in a document whose tree loaded.
        XElement root = doc.Doc?.Root ?? throw new InvalidOperationException(doc.Name + " doesn't load yet");
        XElement wheels = root.Element("Wheels") ?? new XElement("Wheels");
        if (root.Element("Wheels") is null)
        {
            Xml.Insert(root, wheels);
        }

        // Padding only ever adds Item elements and never trims: with three items and eight
        // declared types, items for types 3 to 7 are appended, so index n always means wheel type
        // n.
        for (int type = wheels.Elements("Item").Count(); type < GameKnowledge.WheelTypes.Length; type++)
        {
            XElement standing = new("Item");
            Xml.Insert(wheels, standing);
            // Each padding Item is followed by a comment naming its wheel type, so the positional
            // slots stay readable in the file.
            standing.AddAfterSelf(new XText(" "), new XComment(" " + GameKnowledge.WheelTypes[type] + " "));
        }

        return wheels;
    }

    /// <summary>A wheel option under one of the wheel types. Without a label the model name, upper-cased, is shown.</summary>
    private static void AddWheel(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // ".yft" is stripped before the emptiness check, so a name of just ".yft" is refused.
        string name = (op.Name ?? "").Trim();
        if (name.EndsWith(".yft", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^4];
        }

        if (name.Length == 0)
        {
            throw new InvalidOperationException("Type the wheel model name");
        }

        // The slot defaults to 0 and must index one of the declared wheel types.
        int slot = op.Slot ?? 0;
        if (slot < 0 || slot >= GameKnowledge.WheelTypes.Length)
        {
            throw new InvalidOperationException("Pick a wheel type");
        }

        string label = string.IsNullOrWhiteSpace(op.Label) ? name.ToUpperInvariant() : op.Label.Trim();
        // A radius that is zero, negative or missing falls back to the slot's default rim radius
        // from the game data.
        double radius = op.Radius is > 0 ? op.Radius.Value : Kb.RimRadius[slot];
        bool rear = op.Rear == true;

        // ElementAt cannot run past the end here, because EnsureWheels has just padded the list to
        // one Item per wheel type.
        XElement item = EnsureWheels(EnsureDoc(set, MetaKind.Carcols, touched)).Elements("Item").ElementAt(slot);

        // adding the same wheel again updates it instead of listing it twice
        XElement? existing = item.Elements("Item").FirstOrDefault(w => MetaSet.Same(Xml.Text(w, "wheelName"), name) && (w.Element("rear")?.Attribute("value")?.Value == "true") == rear);
        // A wheel matches only on the same name and the same rear flag, so a front and a rear
        // wheel of one model are separate entries; a wheel without a rear element counts as a
        // front wheel.
        if (existing is not null)
        {
            SetChildText(existing, "modShopLabel", label);
            if (existing.Element("rimRadius") is null)
            {
                // When updating, only the label and the rim radius change; a missing rimRadius is
                // added relative to the label.
                Xml.Insert(existing, new XElement("rimRadius", new XAttribute("value", Number(radius))), existing.Element("modShopLabel"));
            }
            else
            {
                existing.Element("rimRadius")!.SetAttributeValue("value", Number(radius));
            }

            return;
        }

        Xml.Insert(item, Xml.Parse(
            $@"<Item>
  <wheelName>{Escape(name)}</wheelName>
  <wheelVariation />
  <modShopLabel>{Escape(label)}</modShopLabel>
  <rimRadius value=""{Number(radius)}"" />
  <rear value=""{(rear ? "true" : "false")}"" />
</Item>"));
    }

    /// <summary>Removes a wheel by model name from one wheel type, in the given carcols file or in all of them.</summary>
    private static void RemoveWheel(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // With no File given, the wheel is removed from every carcols document; paths are compared
        // without regard to case.
        foreach (MetaDoc doc in set.Of(MetaKind.Carcols).Where(d => op.File is null || string.Equals(d.Path, op.File, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            List<XElement>? slots = doc.Doc!.Root!.Element("Wheels")?.Elements("Item").ToList();
            if (slots is null)
            {
                continue;
            }

            // A slot is required: a null slot, or one past the end of a file's list, removes
            // nothing from that file.
            if (op.Slot is int s && s < slots.Count)
            {
                foreach (XElement cut in slots[s].Elements("Item").Where(w => MetaSet.Same(Xml.Text(w, "wheelName"), op.Name ?? "")).ToList())
                {
                    // A document is marked touched only when a wheel is actually removed from it.
                    touched.Add(doc);
                    Xml.Remove(cut);
                }
            }
        }
    }

    private static void SetCarHandlingField(XElement handling, string field, string value)
    {
        // The suspension values live in the CCarHandlingData item under SubHandlingData; each
        // missing level is created here on first use.
        XElement? sub = handling.Element("SubHandlingData");
        if (sub is null)
        {
            sub = new XElement("SubHandlingData");
            handling.Add(sub);
        }

        // Only an Item whose type attribute is exactly CCarHandlingData is used; other
        // sub-handling items are left alone.
        XElement? item = sub.Elements("Item").FirstOrDefault(i => i.Attribute("type")?.Value == "CCarHandlingData");
        if (item is null)
        {
            item = new XElement("Item", new XAttribute("type", "CCarHandlingData"));
            Xml.Insert(sub, item);
        }

        XElement? el = item.Element(field);
        if (el is null)
        {
            el = new XElement(field, new XAttribute("value", value));
            // A new field is placed by CarHandlingOrder, so toe comes before camber, which comes
            // before castor; with no earlier field there, it goes first.
            XElement? after = Xml.PreviousInOrder(item, field, CarHandlingOrder);
            Xml.Insert(item, el, after, after is null);
        }
        else
        {
            el.SetAttributeValue("value", value);
        }
    }

    private static void SetHandlingField(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // The handling entry is found through the vehicle's handlingId, not its model name.
        string handlingId = Xml.Text(VehicleOf(set, op, touched).Item, "handlingId");
        (MetaDoc doc, XElement item) = set.Handling(handlingId) ?? throw new InvalidOperationException("No handling named " + handlingId);

        touched.Add(doc);

        string field = op.Field ?? throw new InvalidOperationException("Pick a field");
        // The five camber, toe and castor fields are diverted to the sub-handling item; a missing
        // value becomes "0.000000".
        if (CarHandlingFields.Contains(field))
        {
            SetCarHandlingField(item, field, op.Value ?? "0.000000");
            return;
        }

        // Any other field is edited on the main handling item, looked up in the game data under a
        // "handling." prefix.
        SetField(item, field, op.Value ?? "", Kb.HandlingOrder, "handling." + field);
    }

    // ----- rename -----------------------------------------------------------

    /// <summary>
    /// Renames a vehicle everywhere its old name appears:
    /// its <c>&lt;Item&gt;</c>, its handling data, its variation entry, every
    /// kit, and every <c>txdRelationships</c> borrow.
    /// </summary>
    private static void Rename(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        (MetaDoc doc, XElement item) = VehicleOf(set, op, touched);

        // The old name is read before anything changes, because every later step matches against
        // it.
        string oldName = Xml.Text(item, "modelName");
        string newName = (op.Value ?? "").Trim();

        if (newName.Length == 0)
        {
            throw new InvalidOperationException("Type the new name");
        }

        // Renaming to the same name is a no-op, so the existence check below never trips on the
        // vehicle itself.
        if (MetaSet.Same(oldName, newName))
        {
            return;
        }

        // A rename onto an existing vehicle is refused before any edit is made.
        if (set.Vehicle(newName) is not null)
        {
            throw new InvalidOperationException(newName + " already exists");
        }

        SetChildText(item, "modelName", newName);

        // the texture dictionary follows only when it was named after the model
        if (MetaSet.Same(Xml.Text(item, "txdName"), oldName))
        {
            // The texture dictionary name follows only when it matched the old model name; a
            // borrowed or custom dictionary is kept.
            SetChildText(item, "txdName", newName);
        }

        string handlingId = Xml.Text(item, "handlingId");
        // handlingId follows only when it matched the old name. With a handling entry, both
        // handlingName and handlingId take the upper-cased new name, so "car1" renamed to "car2"
        // gives "CAR2"; without one, handlingId takes the new name as typed.
        if (MetaSet.Same(handlingId, oldName))
        {
            if (set.Handling(handlingId) is { } h)
            {
                touched.Add(h.Doc);
                SetChildText(h.Item, "handlingName", newName.ToUpperInvariant());
                SetChildText(item, "handlingId", newName.ToUpperInvariant());
            }
            else
            {
                SetChildText(item, "handlingId", newName);
            }
        }

        XElement root = doc.Doc!.Root!;

        // Only texture-borrowing pairs in the vehicle's own document have their child renamed;
        // parent names are left alone.
        foreach (XElement pair in root.Element("txdRelationships")?.Elements("Item") ?? [])
        {
            if (MetaSet.Same(Xml.Text(pair, "child"), oldName))
            {
                SetChildText(pair, "child", newName);
            }
        }

        if (set.Variation(oldName) is { } variation)
        {
            touched.Add(variation.Doc);
            SetChildText(variation.Item, "modelName", newName);

            foreach (XElement member in variation.Item.Element("kits")?.Elements("Item").ToList() ?? [])
            {
                string kitName = member.Value.Trim();

                // a kit named after the old model (_oldname_) is renamed along with it
                string renamed = System.Text.RegularExpressions.Regex.Replace(kitName, "_" + System.Text.RegularExpressions.Regex.Escape(oldName) + "_", "_" + newName.ToLowerInvariant() + "_", RegexOptions.IgnoreCase);
                if (renamed != kitName)
                {
                    // The kit definitions in every carcols file are renamed before the variation
                    // entry is, so list and definition stay in step.
                    foreach ((MetaDoc kitDoc, XElement kitItem) in set.KitItems().Where(k => MetaSet.Same(Xml.Text(k.Item, "kitName"), kitName)))
                    {
                        touched.Add(kitDoc);
                        SetChildText(kitItem, "kitName", renamed);
                    }

                    member.Value = renamed;
                }
            }
        }
    }

    // ----- raw attribute and text edits (the main editor) --------------------

    private static MetaDoc DocOf(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // The file is matched by path without regard to case; a null File matches nothing and
        // throws.
        MetaDoc doc = set.Docs.FirstOrDefault(d => string.Equals(d.Path, op.File, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException(op.File + " isn't open");
        touched.Add(doc);
        return doc;
    }

    /// <summary>The element a raw op points at, by line and, when given, by element name.</summary>
    private static XElement ElementAt(MetaDoc doc, MetaOp op)
    {
        if (doc.Doc is null)
        {
            throw new InvalidOperationException(doc.Name + " doesn't load yet");
        }

        // The first element in document order on that line is used, optionally filtered by its tag
        // name; if the text has shifted since the last parse, nothing matches and the user is told
        // to reopen.
        return doc.Doc.Root!.DescendantsAndSelf().FirstOrDefault(e => Xml.Line(e) == op.Line && (op.Field is null || e.Name.LocalName == op.Field))
            ?? throw new InvalidOperationException($"Line {op.Line} changed. Reopen the file");
    }

    /// <summary>
    /// The attribute defaults to "value", and a null op.Value removes the attribute instead of
    /// setting it.
    /// </summary>
    private static void SetAttribute(MetaSet set, MetaOp op, HashSet<MetaDoc> touched) => ElementAt(DocOf(set, op, touched), op).SetAttributeValue(op.Attr ?? "value", op.Value);

    private static void SetText(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        XElement el = ElementAt(DocOf(set, op, touched), op);
        // All content is replaced, child elements included, and an empty or null value leaves the
        // element empty.
        el.RemoveNodes();
        if (!string.IsNullOrEmpty(op.Value))
        {
            el.Add(new XText(op.Value));
        }
    }

    /// <summary>Puts a file's recoverable paired-tag name mismatches back, and refuses a file that needs a hand fix.</summary>
    private static void RepairFile(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        MetaDoc doc = DocOf(set, op, touched);

        // A file that MetaDoc.Repair can't fix throws, with the line where its parse error sits.
        string repaired = MetaDoc.Repair(doc.Text) ?? throw new InvalidOperationException($"{doc.Name} needs a hand fix at line {doc.ErrorLine}");
        doc.Text = repaired;
        // The file is parsed right away, so later ops in the same batch work on the repaired tree.
        doc.Parse();
    }

    /// <summary>Writes the whole file as typed.</summary>
    private static void ReplaceFile(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        MetaDoc doc = DocOf(set, op, touched);
        // The typed text becomes the file as it is, and a null text empties the file; it is parsed
        // immediately for later ops in the batch.
        doc.Text = op.Text ?? "";
        doc.Parse();
    }

    // ----- XML view ---------------------------------------------------------

    /// <summary>Walks to the element a <see cref="MetaOp.Path"/> names, creating missing steps when asked.</summary>
    private static XElement Node(MetaSet set, MetaOp op, HashSet<MetaDoc> touched, bool create = false)
    {
        MetaDoc doc = DocOf(set, op, touched);

        XElement root = doc.Doc?.Root ?? throw new InvalidOperationException(doc.Name + " doesn't load yet. Fix it in Files first");
        XElement node = root;

        // Empty segments are dropped, so "/a//b/" walks the same as "a/b", and an empty path stops
        // at the root.
        string[] parts = (op.Path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int depth = 0; depth < parts.Length; depth++)
        {
            Match match = PathPart.Match(parts[depth]);
            if (!match.Success)
            {
                throw new InvalidOperationException("Bad path " + op.Path);
            }

            string name = match.Groups["name"].Value;
            // A segment without an index means its first element of that name.
            int index = match.Groups["index"].Success ? int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture) : 0;

            XElement? next = node.Elements(name).ElementAtOrDefault(index);

            // a missing element is made only as the next one of its name, placed by the op's order on the last step
            if (next is not null)
            {
                node = next;
            }
            else if (create && index == node.Elements(name).Count())
            {
                XElement made = new(name);
                // The op's order is applied only to the last step; intermediate elements that are
                // created are appended to their parent.
                string[]? order = depth == parts.Length - 1 ? op.Order : null;
                if (order is not null && order.Contains(name))
                {
                    XElement? slot = Xml.PreviousInOrder(node, name, order);
                    // When no earlier sibling from the order exists but the parent already has
                    // elements, Insert is called with its fourth argument set instead of the plain
                    // null-anchor form.
                    if (slot is null && node.Elements().Any())
                    {
                        Xml.Insert(node, made, null, true);
                    }
                    else
                    {
                        Xml.Insert(node, made, slot);
                    }
                }
                else
                {
                    Xml.Insert(node, made);
                }

                node = made;
            }
            else
            {
                throw new InvalidOperationException(string.Join('/', parts.Take(depth + 1)) + " isn't in " + doc.Name + " any more. Reopen the file");
            }
        }

        return node;
    }

    private static void NodeSet(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // Missing path steps are created, so a value can be set on a field that doesn't exist yet.
        XElement node = Node(set, op, touched, create: true);
        string value = op.Value ?? "";

        // Without a kind, the value is written to the value attribute.
        switch (op.Kind ?? "value")
        {
            case "value":
                node.SetAttributeValue("value", value);
                break;
            case "attr":
                // An empty value removes the attribute rather than leaving it blank.
                node.SetAttributeValue(op.Attr ?? throw new InvalidOperationException("Pick an attribute"), value.Length == 0 ? null : value);
                break;
            case "vector":
                SetValue(node, "vector", value);
                break;
            case "array":
                // An existing content attribute is kept; only a missing one is set, from op.Attr
                // or as float_array.
                if (node.Attribute("content") is null)
                {
                    node.SetAttributeValue("content", op.Attr ?? "float_array");
                }

                SetValue(node, "array", value);
                break;
            case "items":
                // Items may be split by newlines or commas, with each entry trimmed and blanks
                // dropped.
                Xml.SetItems(node, value.Split(['\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                break;
            // Text is written only into an element that has no child elements; otherwise the next
            // arm throws, so child entries are never wiped by a text edit.
            case "text" when !node.HasElements:
                node.RemoveNodes();
                if (value.Length > 0)
                {
                    node.Add(new XText(value));
                }

                break;
            case "text":
                throw new InvalidOperationException("<" + node.Name.LocalName + "> holds other entries, edit those instead");
            default:
                throw new InvalidOperationException("Unknown value kind " + op.Kind);
        }
    }

    /// <summary>Parses the text the user wrote and puts it under the path.</summary>
    private static void NodeAdd(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        XElement node = Node(set, op, touched, create: true);

        XElement child;
        try
        {
            // The user's text is trimmed and its CRLFs are folded to LF before parsing, and a
            // parse failure is reported as an edit error.
            child = Xml.Parse((op.Text ?? "").Trim().Replace("\r\n", "\n"));
        }
        catch (XmlException ex)
        {
            throw new InvalidOperationException("The new entry isn't valid XML: " + ex.Message);
        }

        InsertAt(node, child, op.Index);
    }

    /// <summary>Places a new child at a position among the parent's elements, at the end when none is given.</summary>
    private static void InsertAt(XElement parent, XElement child, int? index)
    {
        List<XElement> kids = parent.Elements().ToList();
        // Index 0 or below places the child before the first element, and an index inside the list
        // places it after kids[at - 1]: with three children, index 1 lands after the first. A null
        // index, or one at or past the end, appends.
        if (index is int at && at < kids.Count)
        {
            Xml.Insert(parent, child, at <= 0 ? null : kids[at - 1], at <= 0);
            return;
        }

        Xml.Insert(parent, child);
    }

    private static void NodeMove(MetaSet set, MetaOp op, HashSet<MetaDoc> touched, bool copy)
    {
        XElement node = Node(set, op, touched);
        XElement parent = node.Parent ?? throw new InvalidOperationException("The root can't move");

        // The position counts element siblings only, so text and comments don't shift it.
        int from = parent.Elements().ToList().IndexOf(node);

        // Clone first, it keeps its own inner indent because Detach works
        // from the text before the element.
        XElement clone = Detach(node);

        // A copy lands right after the original unless an index is given.
        if (copy)
        {
            InsertAt(parent, clone, op.Index ?? from + 1);
        }
        else
        {
            // For a move, the original is removed first, so the index refers to the list without
            // it. With [A, B, C], moving B to index 0 gives [B, A, C], and the default index puts
            // B back after A.
            Xml.Remove(node);
            InsertAt(parent, clone, op.Index ?? from);
        }
    }

    /// <summary>Copies an element out of its text around, so it can sit somewhere else without dragging its old indent along.</summary>
    private static XElement Detach(XElement el)
    {
        // Indent and unit are read from the original while it still sits in the tree.
        string indent = Xml.IndentOf(el), unit = Xml.Unit(el.Parent ?? el);

        XElement copy = new(el);
        // Only whitespace-only text nodes are rewritten; CDATA and whitespace with no newline are
        // left as they are.
        foreach (XText t in copy.DescendantNodes().OfType<XText>().Where(t => t is not XCData && string.IsNullOrWhiteSpace(t.Value)).ToList())
        {
            string spaces = t.Value;
            int lastNewline = spaces.LastIndexOf('\n');
            if (lastNewline < 0)
            {
                continue;
            }

            // Whatever follows the last newline loses the element's own indent, and the rest is
            // counted in indent units. With indent "    " and unit "  ", "\n        " is two
            // levels deep and becomes "\n    "; an empty unit counts as depth 0.
            string after = spaces[(lastNewline + 1)..];
            if (after.StartsWith(indent, StringComparison.Ordinal))
            {
                after = after[indent.Length..];
            }

            int depth = unit.Length == 0 ? 0 : after.Length / unit.Length;
            t.Value = "\n" + new string(' ', depth * 2);
        }

        return copy;
    }

    /// <summary>
    /// Adds a siren entry to the <c>&lt;Sirens&gt;</c> list and, when a vehicle is given, points its sirenSettings at the new entry's id.
    /// </summary>
    private static void AddSiren(MetaSet set, MetaOp op, HashSet<MetaDoc> touched)
    {
        // A named file is used as given; otherwise the siren goes into the first carcols file,
        // which is created if the set has none.
        MetaDoc doc = op.File is not null ? DocOf(set, op, touched)
            : EnsureDoc(set, MetaKind.Carcols, touched);

        XElement root = doc.Doc?.Root ?? throw new InvalidOperationException(doc.Name + " doesn't load yet. Fix it in Files first");

        // A missing Sirens list is placed by the usual carcols order: after Kits and Lights,
        // before Wheels.
        XElement list = root.Element("Sirens") ?? Xml.Ensure(root, "Sirens", ["Kits", "Lights", "Sirens", "Wheels"]);

        XElement item;
        try
        {
            item = Xml.Parse((op.Text ?? "").Trim().Replace("\r\n", "\n"));
        }
        catch (XmlException ex)
        {
            throw new InvalidOperationException("The siren entry isn't valid XML: " + ex.Message);
        }

        // The entry is inserted before its id is checked, so a missing id throws only after the
        // siren is already in the list.
        Xml.Insert(list, item);

        if (string.IsNullOrWhiteSpace(op.Model))
        {
            return;
        }

        string id = item.Element("id")?.Attribute("value")?.Value ?? throw new InvalidOperationException("The siren entry needs an id");

        // Nothing more is done when the vehicle already points at this siren id.
        if (set.Variation(op.Model) is { } existing && existing.Item.Element("sirenSettings")?.Attribute("value")?.Value == id)
        {
            return;
        }

        // SetVariationValue creates the vehicle's variation entry if it doesn't have one yet.
        SetVariationValue(set, op with { Field = "sirenSettings", Value = id }, touched);
    }

    /// <summary>
    /// Puts the fx_version and game lines the manifest lacks at its top.
    /// </summary>
    private static void AddManifestHeader(MetaSet set, HashSet<MetaDoc> touched)
    {
        // The header can only be added to an existing manifest.
        MetaDoc doc = set.Manifest ?? throw new InvalidOperationException("No fxmanifest.lua"); touched.Add(doc);
        ManifestView info = set.ManifestInfo();

        // Only the missing lines are written, followed by a blank line when anything was added; a
        // manifest that already has both lines is left unchanged.
        string nl = doc.Text.Contains("\r\n") ? "\r\n" : "\n";
        string header = (info.HasFxVersion ? "" : "fx_version 'cerulean'" + nl) + (info.HasGame ? "" : "game 'gta5'" + nl);
        doc.Text = header + (header.Length > 0 ? nl : "") + doc.Text;
    }

    // ----- manifest ---------------------------------------------------------

    private static void AddManifestLines(MetaSet set, IReadOnlyList<string> entries, HashSet<MetaDoc> touched)
    {
        // An empty entry list returns before any manifest is created.
        if (entries.Count == 0)
        {
            return;
        }

        MetaDoc? doc = set.Manifest;
        if (doc is null)
        {
            // Without a manifest, one is placed in the first folder of the shortest document
            // folder, such as "pack" for "pack/data/vehicles.meta". If any document lies outside
            // that folder, the manifest goes to the set root instead.
            string shortest = set.Docs.Select(d => Path.GetDirectoryName(d.Path)?.Replace('\\', '/') ?? "").OrderBy(f => f.Length).FirstOrDefault() ?? "";
            string root = shortest.Contains('/') ? shortest[..shortest.IndexOf('/')] : shortest;
            if (root.Length > 0 && set.Docs.Any(d => !d.Path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase)))
            {
                root = "";
            }

            // The new manifest starts with its header and an empty files block, which the code
            // below fills.
            doc = MetaDoc.Read(new MetaFileText((root.Length > 0 ? root + "/" : "") + "fxmanifest.lua", "fx_version 'cerulean'\ngame 'gta5'\n\nfiles {\n}\n"), true);
            set.Docs.Add(doc);
        }

        touched.Add(doc);
        // The manifest's parsed state supplies its globs and registrations, so entries already
        // present are not written again.
        ManifestView info = set.ManifestInfo();

        // Editing happens in LF, and CRLF is restored at the end if the original text contained
        // any.
        string text = doc.Text.Replace("\r\n", "\n");
        bool crlf = doc.Text.Contains("\r\n");

        // manifest paths are relative to the manifest's own folder
        string folder = Path.GetDirectoryName(doc.Path)?.Replace('\\', '/') ?? "";
        // Paths under the manifest's folder are made relative to it: with folder "pack",
        // "pack/data/handling.meta" becomes "data/handling.meta"; a path outside the folder is
        // kept as it is.
        string Relative(string path) => folder.Length > 0 && path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase) ? path[(folder.Length + 1)..] : path;

        // Each entry is split at its first bar into type and path; an entry without a bar is
        // dropped.
        var lines = entries.Select(e => e.Split('|', 2)).Where(p => p.Length == 2).Select(p => (p[0], Relative(p[1]))).ToList();

        // a file the manifest already globs is already shipped, listing it again gives a duplicate-file build warning that hides the real ones
        List<string> files = lines.Select(p => p.Item2).Where(p => !info.Files.Any(f => MetaSet.Glob(f, p))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count > 0)
        {
            // The first files block is used; its body is everything up to the first closing brace.
            Match block = Regex.Match(text, @"files\s*\{(?<body>[^}]*)\}");
            if (block.Success)
            {
                string body = block.Groups["body"].Value.TrimEnd();
                // New entries copy the indent of the first quoted entry in the block, or use four
                // spaces when the block is empty.
                string indent = Regex.Match(body, @"\n([ \t]+)['""]").Groups[1].Value is { Length: > 0 } heuristic ? heuristic : "    ";

                // the last entry may not have its comma yet
                string comma = body.Trim().Length > 0 && !body.TrimEnd().EndsWith(',') ? "," : "";
                // Each new file is quoted, and the last one also gets a trailing comma, so a later
                // append doesn't have to add one.
                string added = string.Join(",", files.Select(f => $"\n{indent}'{f}'"));
                // The block is rebuilt as old body, any missing comma, new entries and a newline
                // before the closing brace, for example "\n    'a.meta',\n    'b.meta',\n}".
                text = text[..block.Groups["body"].Index] + body + comma + added + ",\n" + text[(block.Groups["body"].Index + block.Groups["body"].Length)..];
            }
            else
            {
                // Without a files block, one is appended at the end of the manifest.
                text = text.TrimEnd() + "\n\nfiles {\n" + string.Join("\n", files.Select(f => "    '" + f + "',")) + "\n}\n";
            }
        }

        // a registration the manifest already has is not written again
        var regs = lines.Where(p => !info.DataFiles.Any(d => d.Type == p.Item1 && MetaSet.Glob(d.Pattern, p.Item2))).ToList();

        // vehicle layouts go before the first data_file line
        List<(string type, string path)> layouts = regs.Where(p => p.Item1 == "VEHICLE_LAYOUTS_FILE").ToList();

        // Layout registrations are inserted just before the first line that begins with data_file;
        // if there is no such line, they stay in the remaining list and are appended with the
        // rest.
        Match dataFile = Regex.Match(text, @"^[ \t]*data_file\b", RegexOptions.Multiline);
        if (layouts.Count > 0 && dataFile.Success)
        {
            text = text[..dataFile.Index] + string.Join("", layouts.Select(d => $"data_file '{d.type}' '{d.path}'\n")) + text[dataFile.Index..];
            regs = regs.Except(layouts).ToList();
        }

        if (regs.Count > 0)
        {
            // The remaining registrations are appended after a blank line, one data_file line
            // each.
            text = text.TrimEnd() + "\n\n" + string.Join("\n", regs.Select(d => $"data_file '{d.Item1}' '{d.Item2}'")) + "\n";
        }

        doc.Text = crlf ? text.Replace("\n", "\r\n") : text;
        // Parsing right away lets a later manifest op in the same batch see these lines as already
        // present.
        doc.Parse();
    }
}
