/*
 * Inspects a loaded set of vehicle data files and returns a ranked list of problems. Each problem
 * carries a code, a location, an explanation and, where one can be worked out, a fix made of edit
 * operations. Check runs the file, vehicle, carcols, handling and manifest passes in that order.
 * Every pass reports through one Adder closure, which builds a stable id from the code, file, line
 * and key and appends to a shared list; duplicate ids are then dropped and the rest sorted by
 * severity, file and line. Game-side names and ids come from the shared GameKnowledge instance,
 * some of them cached lazily in static fields, and Report bundles the problems with the set's
 * summaries and a suggested kit id.
 */
namespace Belvonia.Tools.Core.Meta;

using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

// Looks for the things that make a car spawn but behave wrong: a name nobody
// defines so the game falls back, an id taken twice, a file FiveM will skip.
public static class MetaDoctor
{
    /// <summary>
    /// Every kit name the game defines: the first element of each entry in the knowledge base's
    /// kits list, plus each model's own kits list when it has one. Built once on first use and
    /// matched ignoring case.
    /// </summary>
    private static readonly Lazy<HashSet<string>> GameKitNames = new(() =>
        Kb.Raw["kits"]!.AsArray().Select(k => k![0]!.GetValue<string>())
        .Concat(Kb.Raw["models"]!.AsArray().SelectMany(m =>
            m!["kits"] is JsonArray a ? a.Select(k => k!.GetValue<string>()) : []))
        .ToHashSet(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Maps each game handling name to the first game model that uses it, so a car borrowing game
    /// handling can be told which vehicle it will drive like. Models without a handling are
    /// skipped, and grouping keeps one model when several share a handling name.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> GameHandling = new(() =>
        Kb.Raw["models"]!.AsArray().Select(m => (handling: m!["handling"]?.GetValue<string>() ?? "", model: m["model"]!.GetValue<string>()))
        .Where(m => m.handling.Length > 0)
        .GroupBy(m => m.handling, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First().model, StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Game plate names, taken from the first element of each plateNames entry and matched ignoring
    /// case.
    /// </summary>
    private static readonly Lazy<HashSet<string>> PlateNames = new(() =>
        Kb.Raw["plateNames"]!.AsArray().Select(p => p![0]!.GetValue<string>())
        .ToHashSet(StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Matches text made only of digits, dots, commas and signs that holds at least one digit, such
    /// as "1,5", "-.5" or "1.2.3". CheckNumbers reports only values that fail to parse but match
    /// this pattern, so words in number attributes are left alone.
    /// </summary>
    private static readonly Regex NumberLike = new(@"^[-+]?[\d.,+-]*\d[\d.,+-]*$", RegexOptions.Compiled);

    // Vehicle fields checked against the values game vehicles use, with how serious an unknown one is.
    private static readonly (string Attr, string Severity)[] KnownValues =
    [
        ("type", "error"), ("wheelType", "error"),
        ("plateType", "warning"), ("dashboardType", "warning"), ("vehicleSwankness", "warning"),
        ("explosionInfo", "warning"), ("cameraName", "warning"), ("aimCameraName", "warning"),
        ("bonnetCameraName", "warning"), ("povCameraName", "warning"),
    ];

    /// <summary>
    /// Shorthand for the shared game knowledge that every check reads.
    /// </summary>
    private static GameKnowledge Kb => GameKnowledge.Instance;

    /// <summary>
    /// False for null; otherwise a case-insensitive lookup in the cached game kit names.
    /// </summary>
    public static bool IsGameKit(string? name) => name is not null && GameKitNames.Value.Contains(name);

    /// <summary>
    /// Runs the full Check and packs its problems with the set's file, vehicle, wheel, kit and
    /// manifest summaries. The kit id suggestion is seeded by the first vehicle's modelName, or by
    /// "car" when the set has no vehicles, so the same set always gets the same suggestion.
    /// </summary>
    public static MetaReport Report(MetaSet set) => new(
        set.FileInfos(), set.Vehicles(), set.Wheels(), set.Kits(), Check(set),
        set.ManifestInfo(), SuggestKitId(set, set.VehicleItems().Select(v => Xml.Text(v.Item, "modelName")).FirstOrDefault() ?? "car"));

    public static MetaProblem[] Check(MetaSet set)
    {
        // Shared by every pass through the add closure. The passes only append to it and never
        // read it.
        var list = new List<MetaProblem>();
        Adder add = (severity, code, doc, line, model, title, detail, fix, key)
            => list.Add(new MetaProblem($"{code}:{doc.Path}:{line}:{key ?? model}", severity, code, doc.Path, line, model, title, detail, fix));

        CheckFiles(set, add);
        CheckVehicles(set, add);
        CheckCarcols(set, add);
        CheckHandling(set, add);
        CheckManifest(set, add);

        // Sort order by severity. Every add in this class passes one of these three values; any
        // other value would throw on this lookup.
        var rank = new Dictionary<string, int> { ["error"] = 0, ["warning"] = 1, ["tip"] = 2 };
        // A problem found twice with the same id is kept once, and the copy added first wins.
        // Sorting puts errors first, then warnings, then tips, and within a severity orders by
        // file path ignoring case and then by line.
        return list
            .GroupBy(p => p.Id).Select(g => g.First())
            .OrderBy(p => rank[p.Severity]).ThenBy(p => p.File, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Line)
            .ToArray();
    }

    /// <summary>
    /// Wraps a label and the edit operations that together make up one proposed fix.
    /// </summary>
    private static MetaFix Fix(string label, params MetaOp[] ops) => new(label, ops);

    private static void CheckFiles(MetaSet set, Adder add)
    {
        // Loose files of other kinds that aren't .meta are often batches of unrelated
        // snippets that only get merged by the build; an error there is expected, not a defect.
        foreach (var doc in set.Docs)
        {
            // The manifest is handled by CheckManifest. A doc with neither a parsed tree nor an
            // error gives nothing to inspect.
            if (doc.Kind == MetaKind.Manifest || (doc.Doc is null && doc.Error is null)) continue;
            if (doc.Error is not null && (doc.Kind != MetaKind.Other || doc.Name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)))
            {
                // Repair is tried only to decide whether a fix can be offered; the op itself
                // carries just the file path.
                var repaired = MetaDoc.Repair(doc.Text);
                add("error", "xml", doc, doc.ErrorLine, null, $"{doc.Name} doesn't load",
                    $"Line {doc.ErrorLine}, column {doc.ErrorColumn}: {doc.Error} FiveM skips the whole file, so nothing in it works.",
                    repaired is null ? null : Fix("Repair the file", new MetaOp { Op = "repair", File = doc.Path }));
                // A file that doesn't parse has no tree, so its numbers are never checked.
                continue;
            }
            // Number checks need the parsed tree, which exists only when loading succeeded.
            if (doc.Error is null) CheckNumbers(doc, add);
        }
    }

    private static void CheckNumbers(MetaDoc doc, Adder add)
    {
        // Walks every element below the root, checking number-like attributes first and then any
        // numeric text list on the same element.
        foreach (var el in doc.Doc!.Root!.Descendants())
        {
            // Numbers held in attributes
            foreach (var a in el.Attributes())
            {
                // Only attributes named value, x, y, z or w are treated as numbers.
                if (a.Name.LocalName is not ("value" or "x" or "y" or "z" or "w")) continue;
                var v = a.Value.Trim();
                // Empty and boolean values are valid in a value attribute and are not numbers.
                if (v.Length == 0 || v is "true" or "false") continue;
                if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) continue;   // hex values
                // Invariant culture with the Float style: "1.5" and "-2e3" pass, while "1,5" fails
                // because commas are not accepted.
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) continue;
                // Text that fails parsing but isn't number-like, such as a name, is not a broken
                // number and is skipped.
                if (!NumberLike.IsMatch(v)) continue;
                // Null when no repair parses; the problem is still reported, just without a fix.
                var fixedValue = FixNumber(v);
                // The key is element.attribute, so broken x and y values on the same line become
                // separate problems.
                add("error", "number", doc, Xml.Line(el), null, $"Broken number in <{el.Name.LocalName}>",
                    $"{a.Name.LocalName}=\"{v}\" isn't a number. The game reads it as 0 or stops reading the file here.",
                    fixedValue is null ? null : Fix($"Change to {fixedValue}",
                        new MetaOp { Op = "attr", File = doc.Path, Line = Xml.Line(el), Field = el.Name.LocalName, Attr = a.Name.LocalName, Value = fixedValue }),
                    $"{el.Name.LocalName}.{a.Name.LocalName}");
            }

            // Number lists in the element text
            var content = el.Attribute("content")?.Value;
            // Only elements whose content attribute mentions float or int hold numeric text lists.
            if (content is null || !(content.Contains("float") || content.Contains("int"))) continue;
            // Collects the tokens that don't parse; the message lists at most three of them.
            var bad = MetaSet.Tokens(el.Value).Where(t => !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).ToList();
            if (bad.Count == 0) continue;
            // Rebuilds the whole list, keeping valid tokens and repairing the rest, so one text op
            // replaces the element's value in a single step.
            var fixedTokens = MetaSet.Tokens(el.Value).Select(t =>
                double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? t : FixNumber(t)).ToList();
            // If any token can't be repaired, the fix is withheld rather than writing a partial
            // list.
            add("error", "number", doc, Xml.Line(el), null, $"Broken number in <{el.Name.LocalName}>",
                $"{string.Join(", ", bad.Take(3))} isn't a number.",
                fixedTokens.Any(t => t is null) ? null : Fix("Fix the numbers",
                    new MetaOp { Op = "text", File = doc.Path, Line = Xml.Line(el), Field = el.Name.LocalName, Value = string.Join(" ", fixedTokens!) }),
                el.Name.LocalName);
        }
    }

    /// <summary>
    /// Repairs a number-like string: any minus sign makes it negative, plus signs are dropped,
    /// commas become dots and only the first dot is kept. Traces: "1,5" gives "1.5", "-.5" gives
    /// "-0.5", "1.2.3" gives "1.23" and "5." gives "5.0". Returns null when the result still
    /// doesn't parse.
    /// </summary>
    public static string? FixNumber(string value)
    {
        var negative = value.Contains('-');
        var digits = value.Replace("-", "").Replace("+", "").Replace(',', '.');
        var dot = digits.IndexOf('.');
        // Keeps the first dot as the decimal point and deletes every later dot.
        if (dot >= 0)
            digits = digits[..(dot + 1)] + digits[(dot + 1)..].Replace(".", "");
        // A bare leading or trailing dot is padded with 0 so the value reads as an ordinary
        // decimal.
        if (digits.StartsWith('.')) digits = "0" + digits;
        if (digits.EndsWith('.')) digits += "0";
        var fixedValue = (negative ? "-" : "") + digits;
        return double.TryParse(fixedValue, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? fixedValue : null;
    }

    private static void CheckVehicles(MetaSet set, Adder add)
    {
        // Materialised once because it feeds the lookups below as well as the main loop.
        var items = set.VehicleItems().ToList();
        // Holds the first definition of each model name, ignoring case; later copies are reported
        // against it.
        var seen = new Dictionary<string, (MetaDoc Doc, XElement Item)>(StringComparer.OrdinalIgnoreCase);
        // Layout names defined by layouts files in this set, so a custom layout isn't flagged as
        // unknown.
        var layouts = set.Of(MetaKind.Layouts).SelectMany(d => d.Doc!.Root!.Descendants("Name").Select(n => n.Value.Trim())).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Texture dictionaries named by vehicles here. CheckTxd accepts one of these as a parent
        // without needing a file.
        var txdUsers = items.Select(v => Xml.Text(v.Item, "txdName")).Where(t => t.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts how many vehicles here use each handlingId. A handling row already claimed by a
        // vehicle is never offered as a fix for another vehicle.
        var handlingUsers = items.GroupBy(v => Xml.Text(v.Item, "handlingId"), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        foreach (var (doc, item) in items)
        {
            var line = Xml.Line(item);
            var model = Xml.Text(item, "modelName");
            // Without a model name nothing else can be keyed or fixed, so the remaining checks are
            // skipped for this entry.
            if (model.Length == 0) { add("error", "model", doc, line, null, "Vehicle without modelName", "The game can't spawn an entry with no model name."); continue; }

            // The first occurrence stays in seen, so every later copy points back at that one.
            if (seen.TryGetValue(model, out var prev))
                add("error", "duplicate", doc, line, model, $"{model} is defined twice",
                    $"Also at {prev.Doc.Name} line {Xml.Line(prev.Item)}. Only one of them loads, and which one is random between restarts.");
            else seen[model] = (doc, item);

            // Falls back to the vehicle's own line when the field element is absent.
            int LineOf(string field) => item.Element(field) is { } e ? Xml.Line(e) : line;
            // Set ops address the vehicle by its model name, not by file and line.
            MetaOp Set(string field, string value) => new() { Op = "set", Model = model, Field = field, Value = value };

            // Fields every game vehicle sets, with the value to suggest when one is missing.
            foreach (var (field, name) in new[]
            {
                ("txdName", model),
                ("handlingId", model.ToUpperInvariant()),
                ("gameName", model.ToUpperInvariant()),
                ("type", "VEHICLE_TYPE_CAR"),
                ("layout", "LAYOUT_STANDARD"),
            })
            {
                // Only fields whose text is empty are reported.
                if (Xml.Text(item, field).Length > 0) continue;
                // A missing txdName or handlingId is an error and the rest are warnings. Passing
                // the field as the key keeps each missing field a separate problem.
                add(field is "txdName" or "handlingId" ? "error" : "warning", "missing", doc, line, model,
                    $"{model} has no <{field}>", $"Game vehicles always set it. Suggested: {name}.",
                    Fix($"Set {field} to {name}", Set(field, name)), field);
            }

            var cls = Xml.Text(item, "vehicleClass");
            // An empty class is a warning with no fix. An unrecognised class is an error, with the
            // closest class offered as the fix.
            if (cls.Length == 0) add("warning", "class", doc, line, model, $"{model} has no vehicleClass", "Without it the car sits in the wrong garage, shop and speed class. Pick one in Class.");
            else if (!Kb.IsClass(cls))
            {
                // Suggests the nearest class id by edit distance, if one is close enough.
                var closest = MetaDoctor.Closest(cls, GameKnowledge.Classes.Select(c => c.Id));
                add("error", "class", doc, LineOf("vehicleClass"), model, $"Unknown class {cls}",
                    $"The game only knows {GameKnowledge.Classes.Length} classes.{(closest is null ? "" : $" Closest: {closest}.")}",
                    closest is null ? null : Fix($"Change to {closest}", Set("vehicleClass", closest)));
            }

            // Known-but-unusual values
            foreach (var (attr, sev) in KnownValues)
            {
                var v = Xml.Text(item, attr);
                // Skipped when the value is empty, when the knowledge base has no value list for
                // this field, or when the value is one the game uses.
                if (v.Length == 0 || !Kb.FieldValues.TryGetValue(attr, out var known) || known.Contains(v)) continue;
                var closest = MetaDoctor.Closest(v, known);
                // Severity comes from KnownValues. The field name as key keeps problems from
                // different fields on the same vehicle apart.
                add(sev, "value", doc, LineOf(attr), model, $"Unknown {attr} {v}",
                    $"No game vehicle uses it.{(closest is null ? "" : $" Closest: {closest}.")}",
                    closest is null ? null : Fix($"Change to {closest}", Set(attr, closest)), attr);
            }

            var layoutName = Xml.Text(item, "layout");
            // Accepted when either the game or a layouts file in this set defines the name.
            if (layoutName.Length > 0 && !Kb.Layouts.Contains(layoutName) && !layouts.Contains(layoutName))
            {
                // The suggestion draws only on game layouts, not on local ones.
                var closest = MetaDoctor.Closest(layoutName, Kb.Layouts);
                add("error", "layout", doc, LineOf("layout"), model, $"Layout {layoutName} isn't defined",
                    $"It isn't a game layout and no vehiclelayouts.meta here defines it. Seats and entry animations break.{(closest is null ? "" : $" Closest: {closest}.")}",
                    closest is null ? null : Fix($"Change to {closest}", Set("layout", closest)));
            }

            CheckFlags(doc, item, model, add);

            // Counted only when the field is an array; the fix writes a fixed list of six
            // distances.
            if (item.Element("lodDistances") is { } lod && MetaSet.Field(lod).Kind == "array")
            {
                var count = MetaSet.Tokens(lod.Value).Length;
                if (count != 6)
                    add("warning", "lod", doc, Xml.Line(lod), model, $"lodDistances has {count} values",
                        "Every game vehicle has exactly 6. Missing ones become 0 and the car pops out of view.",
                        Fix("Use game distances", Set("lodDistances", "15.000000 30.000000 60.000000 120.000000 500.000000 500.000000")));
            }

            var handling = Xml.Text(item, "handlingId");
            // set.Handling returns null when no handling file here defines the name. A game
            // handling name then gets only a tip; any other name is a problem.
            if (handling.Length > 0 && set.Handling(handling) is null)
            {
                if (GameHandling.Value.TryGetValue(handling, out var sibling))
                    add("tip", "handling", doc, LineOf("handlingId"), model, $"Uses game handling {handling}", $"Drives like {sibling}. Fine if that's intended.");
                else
                {
                    // Folder of the vehicle file, used to guess which handling rows belong to this
                    // car.
                    var folder = Path.GetDirectoryName(doc.Path)!;
                    // Handling rows that no vehicle here uses, the only ones free to assign.
                    var fileRows = set.HandlingItems().Where(h => !handlingUsers.ContainsKey(Xml.Text(h.Item, "handlingName"))).ToList();
                    var sameName = fileRows.Where(h => MetaSet.Same(Xml.Text(h.Item, "handlingName"), model)).ToList();
                    // Prefers rows named like the model; failing that, takes rows in the same
                    // folder as the vehicle file.
                    var local = sameName.Count > 0 ? sameName
                              : fileRows.Where(h => Path.GetDirectoryName(h.Doc.Path) == folder).ToList();
                    // A fix is offered only when exactly one distinct name remains.
                    var candidates = local.Select(h => Xml.Text(h.Item, "handlingName")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // With no handling file open the name can't be confirmed, so it is only a
                    // warning.
                    var handlingOpen = set.Of(MetaKind.Handling).Any();
                    add(handlingOpen ? "error" : "warning", "handling", doc, LineOf("handlingId"), model, $"No handling named {handling}",
                        handlingOpen ? $"handling.meta has no <handlingName>{handling}</handlingName>. The car won't spawn or drives with broken physics."
                                     : "handling.meta isn't open, so it can't be checked. Add it to check.",
                        candidates.Count == 1 ? Fix($"Use {candidates[0]}", Set("handlingId", candidates[0])) : null);
                }
            }

            // Each of these reads its own fields and adds its own problems. txdUsers is passed in
            // so that local dictionaries count as valid parents.
            CheckTxd(set, doc, item, model, txdUsers, add);
            CheckVariation(set, doc, item, model, add);
            CheckAssets(set, doc, item, model, add);
        }
    }

    private static void CheckFlags(MetaDoc doc, XElement item, string model, Adder add)
    {
        // No flags element means nothing to check.
        if (item.Element("flags") is not { } element) return;
        var tokens = MetaSet.Tokens(element.Value);
        var line = Xml.Line(element);
        // Distinct, so the same unknown flag is listed only once.
        var unknown = tokens.Where(f => !Kb.IsFlagKnown(f)).Distinct().ToList();
        // Flags that appear more than once, compared exactly.
        var repeated = tokens.GroupBy(f => f).Where(g => g.Count() > 1).Select(g => g.Key).ToList();

        // Unknown flags take priority. Their fix already drops repeats through Distinct, so
        // repeats are reported on their own only when every flag is known.
        if (unknown.Count > 0)
        {
            // Maps each unknown flag to its replacement, which is empty when nothing matches.
            var suggestions = unknown.ToDictionary(f => f, FlagReplacement);
            // The detail shows "flag → replacement", or the flag alone when there is no
            // replacement.
            var detail = string.Join(", ", unknown.Select(f => suggestions[f].Length == 0 ? f : $"{f} → {string.Join(" ", suggestions[f])}"));
            // Builds the new list: unknown flags are swapped for their replacements, those with
            // none are dropped, and the result is deduplicated. For example, with FLAG_AFLAG_B
            // unknown and both halves known, FLAG_AFLAG_B FLAG_C becomes FLAG_A FLAG_B FLAG_C.
            var ok = tokens.SelectMany(f => suggestions.TryGetValue(f, out var s) ? s : [f]).Distinct().ToArray();
            // The label says "Fix" when any suggestion exists and "Remove" when every unknown flag
            // would simply be dropped.
            add("warning", "flag", doc, line, model, unknown.Count == 1 ? $"Unknown flag {unknown[0]}" : $"{unknown.Count} unknown flags",
                $"The game ignores names it doesn't know: {detail}.",
                Fix(suggestions.Values.Any(v => v.Length > 0) ? "Fix flag names" : "Remove unknown flags",
                    new MetaOp { Op = "flags", Model = model, Values = ok }));
        }
        else if (repeated.Count > 0)
            add("tip", "flag", doc, line, model, "Repeated flags", string.Join(", ", repeated),
                Fix("Remove repeats", new MetaOp { Op = "flags", Model = model, Values = tokens.Distinct().ToArray() }), "dup");
    }

    // Flags run together ("FLAG_AFLAG_B") are split back apart.
    // Anything else falls back to a fuzzy match.
    private static string[] FlagReplacement(string flag)
    {
        // Splits before each FLAG_ without consuming it. The empty piece before a leading FLAG_ is
        // dropped, so "FLAG_AFLAG_B" gives FLAG_A and FLAG_B.
        var pieces = Regex.Split(flag, "(?=FLAG_)").Where(p => p.Length > 0).ToArray();
        // When every piece is known, the run-together name is simply those flags.
        if (pieces.Length > 1 && pieces.All(Kb.IsFlagKnown)) return pieces;
        // Otherwise each piece is fixed on its own. Every piece then holds at most one FLAG_, so
        // this recursion goes only one level deep.
        if (pieces.Length > 1) return pieces.SelectMany(FlagReplacement).ToArray();
        // A single name falls back to the nearest known flag within 4 edits, or fewer for short
        // names. No match means the flag is dropped.
        var closest = MetaDoctor.Closest(flag, Kb.FlagNames, 4);
        return closest is null ? [] : [closest];
    }

    private static void CheckTxd(MetaSet set, MetaDoc doc, XElement item, string model, HashSet<string> localTxds, Adder add)
    {
        var txd = Xml.Text(item, "txdName");
        if (txd.Length == 0) return;
        // Only relationships in the same file as the vehicle are considered.
        var links = (doc.Doc!.Root!.Element("txdRelationships")?.Elements("Item") ?? []).ToList();
        // Keeps the links whose child is this vehicle's dictionary.
        var mine = links.Where(p => MetaSet.Same(Xml.Text(p, "child"), txd)).ToList();

        foreach (var link in mine)
        {
            var parent = Xml.Text(link, "parent");
            // An empty parent is skipped.
            if (parent.Length == 0) continue;
            // A parent is fine when the game has it, when a vehicle here uses it as its txdName,
            // or when its .ytd is among the assets.
            if (Kb.TxdParents.Contains(parent) || localTxds.Contains(parent) || set.HasAsset(parent + ".ytd")) continue;
            if (links.Any(p => MetaSet.Same(Xml.Text(p, "child"), parent))) continue;   // chained parents
            // When assets can be checked, a missing parent is a warning. With only loose files
            // it's a tip, since the file may simply not be opened. The parent as key keeps several
            // bad parents on one vehicle apart.
            add(CanCheckAssets(set) ? "warning" : "tip", "txd", doc, Xml.Line(link), model,
                $"Texture parent {parent} not found",
                CanCheckAssets(set)
                    ? $"There's no {parent}.ytd in the resource and the game doesn't ship one. Shared materials show as missing (white or purple)."
                    : $"It isn't a game dictionary. Make sure {parent}.ytd is in the stream folder.",
                Fix($"Remove {parent}", new MetaOp { Op = "txd", Model = model, Name = parent, Value = txd, Add = false }), parent);
        }

        // The same parent linked more than once is reported at its last link, with the parent in
        // the key.
        foreach (var dup in mine.GroupBy(p => Xml.Text(p, "parent"), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            add("tip", "txd", doc, Xml.Line(dup.Last()), model, $"{dup.Key} is linked twice", "One link is enough.", null, "dup" + dup.Key);
    }

    private static void CheckVariation(MetaSet set, MetaDoc doc, XElement item, string model, Adder add)
    {
        // With no carvariations entry, this is an error when a variations file is open and
        // otherwise a warning. Either way, the fix adds a single colour row.
        if (set.Variation(model) is null)
        {
            var severity = set.Of(MetaKind.Variations).Any() ? "error" : "warning";
            add(severity, "variation", doc, Xml.Line(item), model, $"{model} has no carvariations entry",
                severity == "error" ? "Without it the car spawns black, has no mod kit and no plate settings." : "carvariations.meta isn't open. Without an entry the car spawns black with no mod kit.",
                Fix("Add a carvariations entry", new MetaOp { Op = "colors", Model = model, Colors = [[0, 0, 0, 156]] }));
            return;
        }

        // Looked up again now that the entry is known to exist.
        var (vDoc, vItem) = set.Variation(model)!.Value;
        var colors = (vItem.Element("colors")?.Elements("Item") ?? []).ToList();
        if (colors.Count == 0)
            add("warning", "colors", vDoc, Xml.Line(vItem), model, $"{model} has no spawn colors", "Traffic and spawned cars come out black.",
                Fix("Add black", new MetaOp { Op = "colors", Model = model, Colors = [[0, 0, 0, 156]] }));

        foreach (var c in colors)
        {
            // Tokens that aren't integers become -1, so they count as out of range below.
            var indices = MetaSet.Tokens(c.Element("indices")?.Value ?? "")
                .Select(t => int.TryParse(t, out var n) ? n : -1).ToList();
            // Valid indices run from 0 to ColorCount - 1. The colour row's line is the key, so
            // each bad row is its own problem.
            if (indices.Any(v => v < 0 || v >= Kb.ColorCount))
                add("warning", "colors", vDoc, Xml.Line(c.Element("indices") ?? c), model, "Color index out of range",
                    $"Paint indices go 0–{Kb.ColorCount - 1}. Found {string.Join(" ", indices)}.", null, Xml.Line(c).ToString());
        }

        // Kit names listed for this model, with blanks dropped.
        var kits = (vItem.Element("kits")?.Elements("Item") ?? []).Select(k => k.Value.Trim()).Where(k => k.Length > 0).ToList();
        // Kits defined in carcols files of this set.
        var known = set.KitItems().Select(k => Xml.Text(k.Item, "kitName")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Computed up front because both the missing-kit fix and the undefined-kit fix use it.
        var suggested = SuggestKitId(set, model);
        if (kits.Count == 0)
            add("tip", "kit", vDoc, Xml.Line(vItem), model, $"{model} has no mod kit", "The tuning shop shows nothing, not even engine or brakes.",
                Fix($"Add {suggested}_{model.ToLowerInvariant()}_modkit", new MetaOp { Op = "kit", Model = model, Id = suggested }));

        foreach (var name in kits)
        {
            // A kit defined here or by the game needs no report.
            if (known.Contains(name) || GameKitNames.Value.Contains(name)) continue;
            // Reuses a numeric prefix when the name has one the game doesn't own:
            // "4321_mycar_modkit" gives id 4321, and anything else gets the suggested id. The name
            // is carried into the new kit only when it already starts with that id and an
            // underscore.
            var id = Regex.Match(name, @"^(\d+)_") is { Success: true } p && int.TryParse(p.Groups[1].Value, out var n) && !Kb.GameKitIds.ContainsKey(n) ? n : suggested;
            add("error", "kit", vDoc, Xml.Line(vItem.Element("kits")!), model, $"Mod kit {name} isn't in carcols",
                "carvariations points to a kit nobody defines. The car loses all its tuning parts.",
                Fix($"Create kit {id}", new MetaOp { Op = "kit", Model = model, Id = id, Name = name.StartsWith($"{id}_") ? name : null }), name);
        }

        // Light ids defined in carcols here. The vehicle's value must be one of these or a game
        // id.
        var lights = LocalIds(set, "Lights");
        // A missing or non-integer lightSettings value is not checked.
        if (int.TryParse(vItem.Element("lightSettings")?.Attribute("value")?.Value, out var light) && !lights.Contains(light) && !Kb.GameLightIds.Contains(light))
            add("warning", "lights", vDoc, Xml.Line(vItem.Element("lightSettings")!), model, $"Light settings {light} don't exist",
                "No carcols here defines that id and the game doesn't have it. Headlights and indicators may not work.",
                Fix("Use game lights 0", new MetaOp { Op = "variation", Model = model, Field = "lightSettings", Value = "0" }));

        var sirens = LocalIds(set, "Sirens");
        // Siren id 0 is accepted, since the fix itself uses 0 to mean no sirens.
        if (int.TryParse(vItem.Element("sirenSettings")?.Attribute("value")?.Value, out var siren) && siren != 0 && !sirens.Contains(siren) && !Kb.GameSirenIds.Contains(siren))
            add("warning", "sirens", vDoc, Xml.Line(vItem.Element("sirenSettings")!), model, $"Siren settings {siren} don't exist",
                "No carcols here defines that siren id. The emergency lights stay off.",
                Fix("No sirens (0)", new MetaOp { Op = "variation", Model = model, Field = "sirenSettings", Value = "0" }));

        foreach (var p in vItem.Element("plateProbabilities")?.Element("Probabilities")?.Elements("Item") ?? [])
        {
            var name = Xml.Text(p, "Name");
            // Names starting with hash_ are skipped, as are game plate names. The name is the key,
            // so each unknown plate is reported separately.
            if (name.Length > 0 && !PlateNames.Value.Contains(name) && !name.StartsWith("hash_", StringComparison.OrdinalIgnoreCase))
                add("tip", "plate", vDoc, Xml.Line(p), model, $"Unknown plate {name}", "Not a game plate name. The game falls back to Standard White.", null, name);
        }
    }

    private static void CheckAssets(MetaSet set, MetaDoc doc, XElement item, string model, Adder add)
    {
        // Skipped unless CanCheckAssets holds.
        if (!CanCheckAssets(set)) return;
        // The _hi model is checked only when the main one exists. The keys yft and hi keep the two
        // problems apart.
        if (!set.HasAsset(model + ".yft")) add("error", "asset", doc, Xml.Line(item), model, $"{model}.yft is missing", "The model file isn't in the resource, so the car can't spawn.", null, "yft");
        else if (!set.HasAsset(model + "_hi.yft")) add("tip", "asset", doc, Xml.Line(item), model, $"{model}_hi.yft is missing", "Close-up detail model. The car still works with the normal one.", null, "hi");

        var txd = Xml.Text(item, "txdName");
        // A txdName that names a game parent dictionary needs no file here.
        if (txd.Length > 0 && !set.HasAsset(txd + ".ytd") && !Kb.TxdParents.Contains(txd))
            add("warning", "asset", doc, Xml.Line(item.Element("txdName")!), model, $"{txd}.ytd is missing", "The car has no textures of its own.", null, "ytd");
    }

    // Asset checks need the rest of the resource; a single loose file can't pass.
    private static bool CanCheckAssets(MetaSet set) =>
        set.Assets.Any(a => a.EndsWith(".yft", StringComparison.OrdinalIgnoreCase))
        && !set.Assets.Any(a => a.EndsWith(".rpf", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Collects the numeric ids from one section, Lights or Sirens, of every carcols file here.
    /// Missing, non-integer and negative ids are left out.
    /// </summary>
    private static HashSet<int> LocalIds(MetaSet set, string section) =>
        set.Of(MetaKind.Carcols).SelectMany(d => d.Doc!.Root!.Element(section)?.Elements("Item") ?? [])
            .Select(i => int.TryParse(i.Element("id")?.Attribute("value")?.Value, out var n) ? n : -1).Where(n => n >= 0).ToHashSet();

    private static void CheckCarcols(MetaSet set, Adder add)
    {
        // Maps each kit name to the models whose carvariations list it, ignoring case. A kit
        // listed by no model has no entry.
        var usedBy = set.VariationItems().SelectMany(v => (v.Item.Element("kits")?.Elements("Item") ?? []).Select(k => (kit: k.Value.Trim(), model: Xml.Text(v.Item, "modelName")))).GroupBy(k => k.kit, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(x => x.model).ToList(), StringComparer.OrdinalIgnoreCase);
        // First kit name seen for each numeric id.
        var seenIds = new Dictionary<long, string>();
        // First definition of each kit name, with its file, line and canonical text.
        var defined = new Dictionary<string, (MetaDoc Doc, int Line, string Canon)>(StringComparer.OrdinalIgnoreCase);

        foreach (var (doc, kit) in set.KitItems())
        {
            var name = Xml.Text(kit, "kitName");
            // Compared without whitespace and comments, so a plain copy counts as the same kit.
            var canonical = Regex.Replace(kit.ToString(SaveOptions.DisableFormatting), @"\s+|<!--.*?-->", "");
            // For a repeated name, identical copies are a tip and differing ones an error. Either
            // way the later copy gets no further checks.
            if (defined.TryGetValue(name, out var first))
            {
                // A location in the same file gives just the line; one in another file adds that
                // file's resource path.
                var where = ReferenceEquals(first.Doc, doc) ? $"line {first.Line}" : $"{set.ResourcePath(first.Doc)} line {first.Line}";
                if (first.Canon == canonical)
                    add("tip", "kit", doc, Xml.Line(kit), null, $"Kit {name} repeated", $"Same kit as {where}. Harmless, one copy is enough.", null, name + "twice");
                else
                    add("error", "kit", doc, Xml.Line(kit), null, $"Kit {name} defined twice with different parts",
                        $"Also at {where}. Only one loads, so one car loses its tuning parts.", null, name + "twice");
                continue;
            }
            defined[name] = (doc, Xml.Line(kit), canonical);

            var idEl = kit.Element("id");
            var lineOf = Xml.Line(idEl ?? kit);
            // Ids are parsed as long in invariant culture. A missing or non-numeric id ends this
            // kit's checks.
            if (!long.TryParse(idEl?.Attribute("value")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                add("error", "kit", doc, lineOf, null, $"Kit {name} has no id", "Every kit needs a numeric id.", null, name);
                continue;
            }
            // Models using this kit. The first one becomes the problem's model and the target of
            // model-based fixes.
            var users = usedBy.GetValueOrDefault(name) ?? [];
            var firstUser = users.FirstOrDefault();

            // The later kit sharing an id gets the error. Its fix moves the first user's kit to
            // that model's suggested id; a kit with no user gets no fix.
            if (seenIds.TryGetValue(id, out var other))
                add("error", "kitid", doc, lineOf, firstUser, $"Kit id {id} used twice", $"{other} and {name} share it. Only one of them works.",
                    firstUser is null ? null : Fix($"Move {name} to {SuggestKitId(set, firstUser)}", new MetaOp { Op = "kit", Model = firstUser, Id = SuggestKitId(set, firstUser) }), name);
            else seenIds[id] = name;

            // The range check keeps the cast to int from wrapping before the game id lookup. A kit
            // that uses the game's own name for that id is not flagged.
            if (id <= int.MaxValue && Kb.GameKitIds.TryGetValue((int)id, out var gameOwner) && !MetaSet.Same(gameOwner, name))
            {
                // Seeded from the first user, or from the kit name when no model uses the kit.
                var suggested = SuggestKitId(set, firstUser ?? name);
                // Without a user, the id attribute is edited in place. With a user, the kit is
                // recreated for that model and renamed only if its name carries the old id:
                // "1234_car_modkit" moved to 5678 becomes "5678_car_modkit".
                add("warning", "kitid", doc, lineOf, firstUser, $"Kit id {id} belongs to a game car",
                    $"The game's {gameOwner} uses {id}. The two cars fight over the same tuning parts.",
                    firstUser is null
                        ? Fix($"Change id to {suggested}", new MetaOp { Op = "attr", File = doc.Path, Line = lineOf, Field = "id", Value = suggested.ToString() })
                        : Fix($"Change to {suggested}", new MetaOp { Op = "kit", Model = firstUser, Id = suggested, Name = RenameKit(name, id, suggested) }), name + "game");
            }

            // Whether a kit is unused is judged only when some variations file is open.
            if (users.Count == 0 && set.VariationItems().Any())
                add("tip", "kit", doc, Xml.Line(kit), null, $"Kit {name} isn't used", "No carvariations entry here lists it.", null, name + "unused");

            var type = Xml.Text(kit, "kitType");
            // An empty kitType passes; any value outside these four is a warning.
            if (type.Length > 0 && type is not ("MKT_STANDARD" or "MKT_SPECIAL" or "MKT_SPORT" or "MKT_SUPERMOD"))
                add("warning", "kit", doc, Xml.Line(kit.Element("kitType")!), firstUser, $"Unknown kit type {type}", "Use MKT_SPECIAL like most add-on cars.", null, name + "type");

            if (CanCheckAssets(set))
            {
                // Part models named in visibleMods whose .yft isn't among the assets, each listed
                // once.
                var missing = (kit.Element("visibleMods")?.Elements("Item") ?? []).Select(p => Xml.Text(p, "modelName")).Where(p => p.Length > 0 && !set.HasAsset(p + ".yft")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (missing.Count > 0)
                    add("warning", "parts", doc, Xml.Line(kit.Element("visibleMods")!), firstUser,
                        missing.Count == 1 ? $"Tuning part {missing[0]}.yft is missing" : $"{missing.Count} tuning parts are missing",
                        $"{name} lists parts that aren't in the resource: {string.Join(", ", missing.Take(8))}{(missing.Count > 8 ? ", …" : "")}. They show as empty options in the shop.",
                        Fix("Remove missing parts from the kit", new MetaOp { Op = "kitPrune", File = doc.Path, Name = name, Values = missing.ToArray() }), name);
            }
        }

        // Lights and Sirens are checked the same way, each with its own id table spanning all
        // carcols files.
        foreach (var section in new[] { "Lights", "Sirens" })
        {
            var ids = new Dictionary<int, (MetaDoc Doc, int Line, string Canon)>();
            // Turns "Lights" into "Light" for the messages.
            var singular = section[..^1];
            foreach (var doc in set.Of(MetaKind.Carcols))
            {
                foreach (var el in doc.Doc!.Root!.Element(section)?.Elements("Item") ?? [])
                {
                    // Items without an integer id are skipped.
                    if (!int.TryParse(el.Element("id")?.Attribute("value")?.Value, out var id)) continue;
                    var lineOf = Xml.Line(el.Element("id")!);
                    // Uses the same canonical form as kits, so identical copies are a tip and
                    // differing ones an error.
                    var canonical = Regex.Replace(el.ToString(SaveOptions.DisableFormatting), @"\s+|<!--.*?-->", "");
                    if (ids.TryGetValue(id, out var first))
                    {
                        var where = ReferenceEquals(first.Doc, doc) ? $"line {first.Line}" : $"{set.ResourcePath(first.Doc)} line {first.Line}";
                        if (first.Canon == canonical)
                            add("tip", section.ToLowerInvariant(), doc, lineOf, null, $"{singular} id {id} repeated", $"Same settings as {where}. Harmless, one copy is enough.", null, id.ToString());
                        else
                            add("error", section.ToLowerInvariant(), doc, lineOf, null, $"{singular} id {id} used twice with different settings",
                                $"Also at {where}. Only one set loads, so one of the cars gets the other's {section.ToLowerInvariant()}.", null, id.ToString());
                    }
                    else ids[id] = (doc, lineOf, canonical);

                    // Game light/siren entries replace the game's own for every vehicle
                    // that picks this id up, including cars this resource doesn't touch.
                    if (id != 0 && (section == "Lights" ? Kb.GameLightIds : Kb.GameSirenIds).Contains(id))
                        add("warning", section.ToLowerInvariant(), doc, lineOf, null, $"{singular} id {id} replaces a game one",
                            "Game vehicles using that id pick up these settings too. Use a large unique id.", null, id + "game");
                }
            }
        }

        foreach (var doc in set.Of(MetaKind.Carcols))
        {
            var wheels = doc.Doc!.Root!.Element("Wheels");
            if (wheels is null) continue;
            // Number of wheel-type slots, one outer Item each.
            int types = wheels.Elements("Item").Count();

            // Fewer slots than the game has wheel types is a tip only when some wheel is actually
            // named; more slots is an error.
            if (types < GameKnowledge.WheelTypes.Length && wheels.Descendants("wheelName").Any())
                add("tip", "wheels", doc, Xml.Line(wheels), null, $"Wheels has {types} of 13 type slots",
                    "Each slot is one wheel type in order. It works as is; the full list is needed only to add wheels to the later types.",
                    Fix("Add the missing slots", new MetaOp { Op = "wheelSlots", File = doc.Path }));
            else if (types > GameKnowledge.WheelTypes.Length)
                add("error", "wheels", doc, Xml.Line(wheels), null, $"Wheels has {types} type slots", "The game has 13 wheel types. Extra slots are ignored, so wheels in them never appear.");

            // Missing wheel models, each with the slot index it sits in, for the remove op.
            var missing = new List<(int Slot, string Name)>();
            // Counts outer Items in order, so the value matches the wheel-type index.
            int slot = 0;
            foreach (var type in wheels.Elements("Item"))
            {
                foreach (var wheel in type.Elements("Item"))
                {
                    var wheelName = Xml.Text(wheel, "wheelName");
                    // The model file is checked only when assets can be checked.
                    if (CanCheckAssets(set) && wheelName.Length > 0 && !set.HasAsset(wheelName + ".yft")) missing.Add((slot, wheelName));
                    // Keyed by wheel name plus "rim", so each wheel's note stays separate.
                    if (wheel.Element("rimRadius") is null)
                        add("tip", "wheels", doc, Xml.Line(wheel), null, $"{wheelName} has no rimRadius", "The tyre won't size to the rim.", null, wheelName + "rim");
                }
                slot++;
            }
            if (missing.Count > 0)
            {
                // The message names each model once, but the fix removes every occurrence by slot.
                var names = missing.Select(m => m.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                add("warning", "wheelfiles", doc, Xml.Line(wheels), null,
                    names.Count == 1 ? $"Wheel {names[0]}.yft is missing" : $"{names.Count} wheel models are missing",
                    $"{string.Join(", ", names.Take(8))}{(names.Count > 8 ? ", …" : "")} aren't in this resource. Fine if another resource streams them, otherwise they show as empty slots.",
                    Fix("Remove the missing wheels", missing.Select(m => new MetaOp { Op = "wheelRemove", File = doc.Path, Slot = m.Slot, Name = m.Name }).ToArray()));
            }
        }
    }

    // Keeps a kit understandable after its id changes: only the numeric prefix moves.
    private static string? RenameKit(string name, long oldId, int newId) =>
        name.StartsWith($"{oldId}_", StringComparison.Ordinal) ? $"{newId}_{name[(oldId.ToString().Length + 1)..]}" : null;

    /// <summary>
    /// Returns a kit id in 1000..9999 derived from the model name, so the same model always starts
    /// from the same id. The hash is h*31 + char over the lowercased name in uint. For "ab": 97,
    /// then 97*31+98 = 3105, giving 1000 + 3105 = 4105. It then steps forward past game kit ids and
    /// ids already used here, wrapping from 9999 back to 1000.
    /// </summary>
    public static int SuggestKitId(MetaSet set, string model)
    {
        // Ids of the kits already in this set.
        var used = set.Kits().Select(k => k.Id).ToHashSet();
        var hash = (uint)0;
        foreach (var c in model.ToLowerInvariant()) hash = hash * 31 + c;
        var id = 1000 + (int)(hash % 9000);
        while (Kb.GameKitIds.ContainsKey(id) || used.Contains(id)) id = id >= 9999 ? 1000 : id + 1;
        return id;
    }

    private static void CheckHandling(MetaSet set, Adder add)
    {
        var vehicles = set.VehicleItems().ToList();
        // Every handlingId named by a vehicle here.
        var vehicleHandling = vehicles.Select(v => Xml.Text(v.Item, "handlingId")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // First row seen for each handling name.
        var firstDefinition = new Dictionary<string, (MetaDoc Doc, int Line)>(StringComparer.OrdinalIgnoreCase);

        foreach (var (doc, item) in set.HandlingItems())
        {
            var name = Xml.Text(item, "handlingName");
            var line = Xml.Line(item);
            // Later rows with the same name are errors that point at the first row.
            if (firstDefinition.TryGetValue(name, out var first))
                add("error", "handling", doc, line, null, $"Handling {name} defined twice",
                    $"Also at {(ReferenceEquals(first.Doc, doc) ? "" : set.ResourcePath(first.Doc) + " ")}line {first.Line}. Only one loads, so one car drives with the other's tuning.", null, name + "dup");
            else firstDefinition[name] = (doc, line);

            // Without vehicles there is nothing to match, and a handling used by any vehicle is
            // fine.
            if (vehicles.Count == 0 || vehicleHandling.Contains(name)) continue;
            // The car it was most likely written for: one named like it, the only
            // car, or the cars in the same folder.
            var folder = Path.GetDirectoryName(doc.Path);
            var sameName = vehicles.Where(v => MetaSet.Same(Xml.Text(v.Item, "modelName"), name)).ToList();

            // Exactly one vehicle named like the handling wins; failing that, the only vehicle;
            // failing that, the vehicles in the handling file's folder.
            var own = sameName.Count == 1 ? sameName
                    : vehicles.Count == 1 ? vehicles
                    : vehicles.Where(v => Path.GetDirectoryName(v.Doc.Path) == folder).ToList();
            // A target is named only when the choice is a single vehicle whose handlingId no
            // handling file here defines. A car that already has local handling is never
            // redirected.
            var target = own.Count == 1 && set.Handling(Xml.Text(own[0].Item, "handlingId")) is null
                ? Xml.Text(own[0].Item, "modelName") : null;

            // Shown in the message; an empty handlingId reads as "nothing".
            var current = target is null ? "" : Xml.Text(own[0].Item, "handlingId");
            add("tip", "handling", doc, line, target,
                $"Handling {name} isn't used",
                target is null ? "No vehicle here has this handlingId."
                               : $"{target} drives on {(current.Length == 0 ? "nothing" : current)} instead, so the tuning in this file does nothing.",
                target is null ? null : Fix($"Use {name} for {target}",
                    new MetaOp { Op = "set", Model = target, Field = "handlingId", Value = name }), name + "unused");
        }
    }

    // Checks that fxmanifest loads every data file here, with the right type.
    private static void CheckManifest(MetaSet set, Adder add)
    {
        // Data files are the docs whose kind has a data_file type.
        var data = set.Docs.Where(d => MetaSet.DataFileType.ContainsKey(d.Kind)).ToList();
        // Without data files there is nothing for the manifest to load.
        if (data.Count == 0) return;

        var manifest = set.Manifest;
        if (manifest is null)
        {
            // With no manifest, one tip goes on the first data file. Its fix creates a manifest
            // that lists every data file as type|path.
            add("tip", "manifest", data[0], 0, null, "No fxmanifest.lua",
                "Open the whole resource folder to check that FiveM loads these files, or create one now.",
                Fix("Create fxmanifest.lua", new MetaOp { Op = "manifest", Values = [.. data.Select(d => $"{MetaSet.DataFileType[d.Kind]}|{d.Path}")] }));
            return;
        }

        var info = set.ManifestInfo();
        // The title names fx_version when that is missing, otherwise game; a single fix adds both.
        if (!info.HasFxVersion || !info.HasGame)
            add("error", "manifest", manifest, 1, null, $"Missing {(!info.HasFxVersion ? "fx_version" : "game")}",
                "FiveM refuses to start the resource without fx_version and game.",
                Fix("Add them", new MetaOp { Op = "manifestHeader" }));

        if (manifest.Name.Equals("__resource.lua", StringComparison.OrdinalIgnoreCase))
            add("tip", "manifest", manifest, 1, null, "__resource.lua is the old format", "It still works, but fxmanifest.lua is the current one.");

        var missing = new List<string>();
        foreach (var doc in data)
        {
            var type = MetaSet.DataFileType[doc.Kind];
            var path = set.ResourcePath(doc);
            // Listed means some files entry matches the path. Covered means a data_file of the
            // right type matches it.
            var listed = info.Files.Any(f => MetaSet.Glob(f, path));
            var covered = info.DataFiles.Any(d => d.Type == type && MetaSet.Glob(d.Pattern, path));
            // A data_file of another type that matches the path explains why the file isn't
            // covered, and gives the problem its line.
            var wrongType = info.DataFiles.FirstOrDefault(d => d.Type != type && MetaSet.Glob(d.Pattern, path));
            // Only a file that is both listed and covered passes.
            if (covered && listed) continue;
            missing.Add($"{type}|{path}");
            // The reason text depends on which of the two is missing.
            var why = !covered && !listed ? "isn't in files {} and has no data_file"
                    : !covered ? "has no data_file line"
                    : "isn't in files {}";
            // Non-layout data files are always needed. A layouts file is needed when it didn't
            // load or a vehicle here uses one of its layouts; otherwise the problem is a tip.
            var needed = doc.Kind != MetaKind.Layouts || doc.Doc is null || LayoutsInUse(set, doc);
            add(needed ? "error" : "tip", "manifest", manifest, wrongType?.Line ?? 0, null, $"{doc.Name} {why}",
                wrongType is not null
                    ? $"It is loaded as {wrongType.Type} but it is a {type}. FiveM reads it as the wrong kind."
                    : needed ? "FiveM never loads it, so its changes don't exist in game."
                             : "No vehicle here uses a layout from it, so it can stay out. Load it only if a car should use its seats.",
                Fix("Add to fxmanifest.lua", new MetaOp { Op = "manifest", Values = new[] { $"{type}|{path}" } }), doc.Path);
        }

        // Data file lines whose file isn't among the opened ones.
        foreach (var dataFile in info.DataFiles)
        {
            // Wildcard patterns and types this tool doesn't know are not checked.
            if (dataFile.Pattern.Contains('*') || !MetaSet.DataFileType.Values.Contains(dataFile.Type)) continue;
            // Counts as found when an opened doc matches the pattern, or when an asset path ends
            // with it after leading dots and slashes are removed.
            if (set.Docs.Any(d => MetaSet.Glob(dataFile.Pattern, set.ResourcePath(d))) || set.Assets.Any(a => a.EndsWith(dataFile.Pattern.TrimStart('.', '/'), StringComparison.OrdinalIgnoreCase))) continue;
            // A single loose file can't show what else the resource holds, so nothing is reported
            // then.
            if (set.Assets.Length == 0 && set.Docs.Count <= 1) continue;
            add("tip", "manifest", manifest, dataFile.Line, null, $"{dataFile.Pattern} isn't here",
                $"The {dataFile.Type} line points to a file that wasn't opened.", null, dataFile.Pattern);
        }
    }

    // A layouts file only matters when a vehicle here uses a layout it defines.
    private static bool LayoutsInUse(MetaSet set, MetaDoc layouts)
    {
        // Layout names from every Name element in the file.
        var defined = layouts.Doc!.Root!.Descendants("Name").Select(n => n.Value.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // True when any vehicle's layout is among those names.
        return set.VehicleItems().Any(v => defined.Contains(Xml.Text(v.Item, "layout")));
    }

    // Nearest known name within a small edit distance, for "did you mean".
    public static string? Closest(string value, IEnumerable<string> options, int maxDistance = 6)
    {
        // A name that starts with the other counts as a single edit away.
        string? best = null;
        // Ties keep the first option, since only a strictly smaller distance replaces the best.
        var bestDistance = int.MaxValue;
        // Distance is measured on uppercased text, so case doesn't count.
        var v = value.ToUpperInvariant();
        foreach (var option in options)
        {
            var distance = Distance(v, option.ToUpperInvariant());
            if (option.StartsWith(value, StringComparison.OrdinalIgnoreCase) || value.StartsWith(option, StringComparison.OrdinalIgnoreCase))
                distance = Math.Min(distance, 1);
            if (distance < bestDistance) { bestDistance = distance; best = option; }
        }
        // The threshold is maxDistance but no more than a third of the value's length, and never
        // below 2. "SPORT" (5 chars) allows 2 edits, while a 30-char name allows 6 by default.
        // Returns null when options is empty.
        return bestDistance <= Math.Min(maxDistance, Math.Max(2, value.Length / 3)) ? best : null;
    }

    /// <summary>
    /// Levenshtein distance kept in one row. row holds the previous row's costs and diag the value
    /// above-left; above is saved before row[j] is overwritten and becomes the next diag.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var row = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) row[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            var diag = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                var above = row[j];
                // Takes the cheapest of deletion, insertion or substitution, where a substitution
                // is free when the characters match. For example, CAT and CUT give 1.
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                diag = above;
            }
        }
        return row[b.Length];
    }

    /// <summary>
    /// The signature every check uses to report. Fix and key are optional, and a null key makes the
    /// model part of the id.
    /// </summary>
    private delegate void Adder(string severity, string code, MetaDoc doc, int line, string? model, string title, string detail, MetaFix? fix = null, string? key = null);
}
