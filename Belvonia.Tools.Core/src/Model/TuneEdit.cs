/*
 * Checks a tuning-part spec, finds or creates the car's kit among the parsed meta documents, then
 * inserts or rewrites one visibleMods Item and mirrors its links onto the other items of that kit.
 * Every edit goes into the XML held by one MetaSet built from the given files. The kit's document
 * is committed, and a text comparison against a snapshot picks the files to return. Helpers build
 * a new Item in a fixed element order and rewrite single values or Item lists on an existing one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Belvonia.Tools.Core.Meta;

namespace Belvonia.Tools.Core.Model
{
  // Adds or updates a tuning part in the car's kit, as a pure function. It takes a small spec
  // and the meta files the caller already has. It returns only the files that changed. The
  // caller writes the files; this half only produces them.
  public static class TuneEdit
  {
    /// <summary>
    /// Data holds the UTF-8 bytes of a changed document's text, built at the end of Apply.
    /// </summary>
    public sealed record FileOut(string Path, byte[] Data);

    /// <summary>
    /// Anchored, so the whole string must be 1 to 64 ASCII letters, digits or underscores. It
    /// checks the model, part, bone, hide, label and link names.
    /// </summary>
    private static readonly Regex Token = new(@"^[A-Za-z0-9_]{1,64}$",
                                       RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Ordinal comparison, so a type such as "vmt_spoiler" in lower case is rejected at the type
    /// check.
    /// </summary>
    public static readonly HashSet<string> Types = new(StringComparer.Ordinal)
    {
      "VMT_SPOILER",  "VMT_BUMPER_F", "VMT_BUMPER_R", "VMT_SKIRT",    "VMT_EXHAUST",
      "VMT_GRILL",    "VMT_BONNET",   "VMT_WING_L",   "VMT_WING_R",   "VMT_ROOF",
      "VMT_TRUNK",    "VMT_DOOR_L",   "VMT_DOOR_R",   "VMT_LIGHTBAR", "VMT_CHASSIS",
      "VMT_CHASSIS2", "VMT_CHASSIS3", "VMT_CHASSIS4", "VMT_CHASSIS5", "VMT_INTERIOR1",
      "VMT_SEATS",    "VMT_STEERING", "VMT_LIVERY_MOD",
    };

    // The out list is what actually changed; the lines describe what was done.
    public static (IReadOnlyList<FileOut> Files, IReadOnlyList<string> Lines) Apply(
        string model, string part, string label, string type, string bone, string? hide,
        IReadOnlyList<string> with, IReadOnlyList<MetaFileText> metas)
    {
      // Only a bad model, part or type throws; a bad bone, hide or label falls back below instead.
      if (!Token.IsMatch(model))
        throw new InvalidOperationException("The car name can't be a tuning part.");
      if (!Token.IsMatch(part))
        throw new InvalidOperationException("The piece name can't be a tuning part.");
      if (!Types.Contains(type))
        throw new InvalidOperationException("That part type is not a shop part.");
      // A bone such as "front bone", with a space, becomes "chassis".
      if (!Token.IsMatch(bone))
        bone = "chassis";
      // Hide is dropped when it is missing, not a token, or the bone itself ignoring case. For
      // example, bone "chassis" with hide "CHASSIS" gives null, so turnOffBones stays empty.
      if (hide is null || !Token.IsMatch(hide) || string.Equals(hide, bone, StringComparison.OrdinalIgnoreCase))
        hide = null;
      if (!Token.IsMatch(label))
        label = part;

      var lines = new List<string>();
      var set = new MetaSet(metas);

      // Snapshot before anything is set, so only what this routine wrote goes on the list.
      var original = set.Docs.ToDictionary(d => d.Path, d => d.Text, StringComparer.OrdinalIgnoreCase);

      // Item2 is null when no kit could be tied to the model.
      var kit = FindKit(set, model);
      if (kit.Item2 is null)
      {
        // Not every layout already has a kit for the car being worked on. If the name is
        // known (a variation entry or a vehicles.meta row for it), make the kit and go on
        // from there.
        var owner = set.Variation(model) ?? set.Vehicle(model);
        if (owner.HasValue)
        {
          // Read before the kit op, so the message can tell a new kit in an existing carcols.meta
          // from a newly made file.
          bool existing = set.Of(MetaKind.Carcols).Any();
          MetaEditor.Apply(set, new[]
          {
            new MetaOp { Op = "kit", Model = model,
                         Id = MetaDoctor.SuggestKitId(set, model) },
          });
          // The kit is looked up again through the set, since the op's result is not used.
          kit = FindKit(set, model);
          if (kit.Item2 is not null)
            lines.Add(existing
              ? $"Made kit {Xml.Text(kit.Item2, "kitName")} for {model}."
              : $"Made carcols.meta with kit {Xml.Text(kit.Item2, "kitName")}.");
        }
      }
      // Still no kit: the model has neither a variation entry nor a vehicles.meta row, or the made
      // kit was not found.
      if (kit.Item2 is null)
        throw new InvalidOperationException(
          "Open the folder that has vehicles.meta or carvariations.meta.");

      var visible = kit.Item2.Element("visibleMods");
      if (visible is null)
      {
        visible = new XElement("visibleMods");
        // A missing visibleMods is placed relative to the first of kitType, id or kitName that
        // exists.
        var anchor = kit.Item2.Element("kitType") ?? kit.Item2.Element("id")
                    ?? kit.Item2.Element("kitName");
        Xml.Insert(kit.Item2, visible, anchor);
      }

      // Links may only name pieces already in this kit. For example, with ["door_a", "DOOR_A",
      // "ghost", part] and door_a known, links becomes ["door_a"].
      var known = visible.Elements("Item").Select(i => Xml.Text(i, "modelName"))
        .Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
      var links = (with ?? System.Array.Empty<string>())
        .Where(n => Token.IsMatch(n) && known.Contains(n)
                    && !string.Equals(n, part, StringComparison.OrdinalIgnoreCase))
        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

      var entry = visible.Elements("Item").FirstOrDefault(
        i => MetaSet.Same(Xml.Text(i, "modelName"), part));
      if (entry is null)
      {
        Xml.Insert(visible, Item(part, label, type, bone, links, hide));
        lines.Add("Added " + part + ".");
      }
      else
      {
        // The update path rewrites only these fields; weight, cameraPos and the other defaults of
        // a new Item keep their current values.
        SetText(entry, "modShopLabel", label);
        SetText(entry, "type", type);
        SetText(entry, "bone", bone);
        SetText(entry, "collisionBone", bone);
        PutItems(entry, "linkedModels", links);
        // Passing an empty list clears turnOffBones when hide fell back to null.
        PutItems(entry, "turnOffBones", hide is null ? System.Array.Empty<string>() : [hide]);
        lines.Add("Updated " + part + ".");
      }

      // Links are kept on both sides: a new link is added to the other piece, a dropped one
      // is removed from it.
      foreach (var item in visible.Elements("Item").ToList())
      {
        string name = Xml.Text(item, "modelName");
        if (name.Length == 0 || MetaSet.Same(name, part)) continue;
        var theirs = Items(item, "linkedModels");
        // An item is rewritten only when its back-link disagrees with links. For example, if A now
        // links [B] and C used to list A, then B gains A and C loses it; every other item keeps
        // its text.
        bool wants = links.Any(n => MetaSet.Same(n, name));
        bool has = theirs.Any(n => MetaSet.Same(n, part));
        if (wants == has) continue;
        if (wants) theirs.Add(part);
        else theirs.RemoveAll(n => MetaSet.Same(n, part));
        PutItems(item, "linkedModels", theirs);
      }

      // Committed before the comparison, so the kit's document is compared in its edited state.
      kit.Item1.Commit();
      // A file is returned when its path was not in the snapshot, such as a newly made
      // carcols.meta, or when its text differs. Paths are matched ignoring case.
      var files = set.Docs.Where(d => !original.TryGetValue(d.Path, out var text) || text != d.Text).ToList();
      // Nothing differs when the same spec is applied twice, and that is reported as an error.
      if (files.Count == 0)
        throw new InvalidOperationException("That piece is already saved this way.");

      // Encoding.UTF8.GetBytes writes no byte-order mark.
      return (files.Select(d => new FileOut(d.Path,
                System.Text.Encoding.UTF8.GetBytes(d.Text))).ToList(), lines);
    }

    // The car's kit is the one named in its own carvariations.meta entry's `kits`. Failing
    // that, a kit is used only when exactly one exists and no variation names it.
    private static (MetaDoc, XElement?) FindKit(MetaSet set, string model)
    {
      // The lambda below calls this for each kit, so the car's variation is looked up again for
      // every candidate.
      List<string> VariationKits()
      {
        var variation = set.Variation(model);
        if (!variation.HasValue)
          return new List<string>();
        return variation.Value.Item2.Element("kits")?.Elements("Item").Select(i => i.Value.Trim())
                 .Where(n => n.Length > 0).ToList() ?? new List<string>();
      }

      var direct = set.KitItems().FirstOrDefault(k =>
        VariationKits().Any(n => MetaSet.Same(n, Xml.Text(k.Item2, "kitName"))));
      if (direct.Item2 is not null)
        return direct;
      var kits = set.KitItems().ToList();
      // Holds every kit name that any variation lists, compared ignoring case.
      var claimed = set.VariationItems().SelectMany(v =>
        v.Item2.Element("kits")?.Elements("Item").Select(i => i.Value.Trim()) ?? System.Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
      // For example, a single kit "k1" that another car's variation names is not taken, and the
      // empty result is returned.
      if (kits.Count == 1 && !claimed.Contains(Xml.Text(kits[0].Item2, "kitName")))
        return kits[0];
      // This is the default tuple here, whose Item2 is null, meaning no kit.
      return direct;
    }

    // Element order is the game's order.
    private static XElement Item(string model, string label, string type, string bone,
      IReadOnlyList<string> links, string? hide) => new("Item",
      new XElement("modelName", model),
      new XElement("modShopLabel", label),
      Names("linkedModels", links),
      Names("turnOffBones", hide is null ? System.Array.Empty<string>() : new[] { hide }),
      new XElement("type", type),
      new XElement("bone", bone), new XElement("collisionBone", bone),
      new XElement("cameraPos", "VMCP_DEFAULT"),
      new XElement("audioApply", new XAttribute("value", "1.000000")),
      new XElement("weight", new XAttribute("value", "20")),
      new XElement("turnOffExtra", new XAttribute("value", "false")),
      new XElement("disableBonnetCamera", new XAttribute("value", "false")),
      new XElement("allowBonnetSlide", new XAttribute("value", "true")));

    /// <summary>
    /// With no values it yields an empty element, as turnOffBones gets when hide is null.
    /// </summary>
    private static XElement Names(string name, IReadOnlyList<string> values)
    {
      var e = new XElement(name);
      foreach (var v in values) e.Add(new XElement("Item", v));
      return e;
    }

    // A single text element whichever shape it is -- attribute `value` or element text.
    private static void SetText(XElement parent, string name, string value)
    {
      // A missing element is inserted. An element with a value attribute and no children gets that
      // attribute set; any other element has its text replaced.
      var e = parent.Element(name);
      if (e is null)
        Xml.Insert(parent, new XElement(name, value));
      else if (e.Attribute("value") is not null && !e.HasElements)
        e.SetAttributeValue("value", value);
      else
        e.Value = value;
    }

    /// <summary>
    /// Trimmed, non-empty values in a fresh list, which Apply changes and writes back through
    /// PutItems.
    /// </summary>
    private static List<string> Items(XElement parent, string name)
      => parent.Element(name)?.Elements("Item").Select(i => i.Value.Trim())
           .Where(s => s.Length > 0).ToList() ?? new List<string>();

    /// <summary>
    /// Creates the list element if it is absent, then hands it to Xml.SetItems with the values.
    /// </summary>
    private static void PutItems(XElement parent, string name, IReadOnlyList<string> values)
    {
      var e = parent.Element(name);
      if (e is null)
      {
        e = new XElement(name);
        Xml.Insert(parent, e);
      }
      Xml.SetItems(e, values);
    }
  }
}
