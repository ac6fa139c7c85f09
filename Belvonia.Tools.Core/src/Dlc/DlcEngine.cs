/*
 * Turns one or more GTA V pack archives into FiveM resources in two phases. Plan opens every
 * source and sorts each archive entry into stream, data, audio, names or skip, recording a reason.
 * It then groups the packs into resources, reads the cars, checks for problems and renders each
 * fxmanifest.lua and vehicle_names.lua, all without writing any bytes. Inspect returns only that
 * plan's report, while Build runs the same plan and then extracts every kept entry into a zip
 * under its resource folder. The Planned records made in Classify are shared by the dedupe, car
 * reading, check, manifest and report steps, so those steps must run in the order Plan calls them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CodeWalker.GameFiles;

namespace Belvonia.Tools.Core.Dlc;

/// <summary>Turns raw DLC pack files into a FiveM streamed resource: a zip holding a resource folder with fxmanifest.lua.</summary>
public static class DlcEngine
{
    /// <summary>
    /// Compared with the first four header bytes in Open; a file shorter than 16 bytes, or one that
    /// starts differently, is reported as not an archive and dropped.
    /// </summary>
    private const uint Magic = 0x52504637; // RPF7

    /// <summary>Content types a pack won't need in FiveM: single-player registration and the like.</summary>
    private static readonly HashSet<string> Unneeded = new(StringComparer.OrdinalIgnoreCase)
    {
        "TEXTFILE_METAFILE", "VEHICLE_SHOP_DLC_FILE", "CONTENT_UNLOCKING_META_FILE", "DLC_SCRIPT_METAFILE", "RPF_FILE", "DLC_WEAPON_PICKUPS", "GENERIC_TEXTFILE_METAFILE",
    };

    /// <summary>Load order FiveM documents: layouts, then handling, then cars, then colours, then tuning options, then audio.</summary>
    private static readonly string[] Order =
    [
        "VEHICLE_LAYOUTS_FILE", "HANDLING_FILE", "VEHICLE_METADATA_FILE", "CARCOLS_FILE", "VEHICLE_VARIATION_FILE",
        "AUDIO_GAMEDATA", "AUDIO_SOUNDDATA", "AUDIO_SYNTHDATA", "AUDIO_DYNAMIXDATA", "AUDIO_SPEECHDATA", "AUDIO_WAVEPACK",
    ];

    /// <summary>
    /// Cuts vehicles.meta into one chunk per car in Cars: the text before the first tag is dropped
    /// with Skip(1), and each later chunk begins with that car's model name.
    /// </summary>
    private static readonly Regex ItemSplit = new("<modelName>", RegexOptions.IgnoreCase);

    /// <summary>Guess a data type from the name alone, for packs without a register entry.</summary>
    private static string? TypeByName(string name)
    {
        // Only a prefix is tested, so a name like handling_extra.meta still counts as
        // HANDLING_FILE. Classify falls back to this only when content.xml gives no type for the
        // path.
        string n = name.ToLowerInvariant();
        return n.StartsWith("vehiclelayouts") ? "VEHICLE_LAYOUTS_FILE"
            : n.StartsWith("handling") ? "HANDLING_FILE"
            : n.StartsWith("vehicles") ? "VEHICLE_METADATA_FILE"
            : n.StartsWith("carcols") ? "CARCOLS_FILE"
            : n.StartsWith("carvariations") ? "VEHICLE_VARIATION_FILE"
            : null;
    }

    /// <summary>The audio data type encoded in a per-bank name like dlcpack.dat54.rel.</summary>
    private static string? AudioType(string name)
    {
        // The number between .dat and .rel picks the type: dlcpack.dat54.rel gives 54 and so
        // AUDIO_SOUNDDATA. A number not in the table, or a name without the pattern, gives null,
        // and the manifest then gets no data_file line for that file.
        Match m = Regex.Match(name, @"\.dat(\d+)\.rel$", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value switch { "151" => "AUDIO_GAMEDATA", "54" => "AUDIO_SOUNDDATA", "10" => "AUDIO_SYNTHDATA", "15" => "AUDIO_DYNAMIXDATA", _ => null } : null;
    }

    /// <summary>Scan the sources without writing anything. Same checks as Build.</summary>
    public static DlcReport Inspect(IReadOnlyList<DlcSource> sources, DlcOptions options, string gameFolder) => Plan(sources, options, gameFolder).Report;

    /// <summary>Convert the sources and zip the result. The zip holds one folder per resource, each with its fxmanifest.lua.</summary>
    public static (byte[] Zip, DlcReport Report) Build(IReadOnlyList<DlcSource> sources, DlcOptions options, string gameFolder)
    {
        (DlcReport report, List<Opened> _, List<Resource> resources) = Plan(sources, options, gameFolder);
        // Plan does all the deciding; Build only copies bytes to the targets Plan chose.
        using var mem = new MemoryStream();
        // leaveOpen is true so the memory stream survives the archive's disposal; the archive
        // writes its central directory when this using block ends, so ToArray must come after it.
        using (var zip = new ZipArchive(mem, ZipArchiveMode.Create, true))
        {
            foreach (Resource r in resources)
            {
                foreach (Planned f in r.Files)
                {
                    // An entry that can't be extracted is left out of the zip without an issue
                    // being added.
                    byte[]? data = Extract(f);
                    if (data == null) continue;
                    // Models and audio are stored: the zip's deflate pass on them ate tens of seconds on big packs.
                    using Stream s = zip.CreateEntry(r.Name + "/" + f.Target, f.Kind == "stream" || f.Kind == "audio" ? CompressionLevel.NoCompression : CompressionLevel.Optimal).Open();
                    s.Write(data);
                }
                // Written after the resource's own files; each resource gets exactly one
                // fxmanifest.lua, and a vehicle_names.lua only when NamesLua produced at least one
                // line.
                Write(zip, r.Name + "/fxmanifest.lua", r.Manifest);
                if (r.Names.Length > 0) Write(zip, r.Name + "/vehicle_names.lua", r.Names);
            }
        }
        return (mem.ToArray(), report);
    }

    private static void Write(ZipArchive zip, string path, string text)
    {
        using Stream s = zip.CreateEntry(path, CompressionLevel.Optimal).Open();
        // UTF8Encoding(false) writes no byte-order mark, so each Lua file begins directly with its
        // first statement.
        s.Write(new UTF8Encoding(false).GetBytes(text));
    }

    /// <summary>Get a file's bytes as FiveM expects them on disk: RSC7 for a resource, the raw bytes otherwise.</summary>
    private static byte[]? Extract(Planned pf)
    {
        // For a resource entry the extracted bytes are compressed and wrapped in a resource header
        // built from the entry; binary entries such as meta files go out unchanged.
        byte[]? data = pf.File.ExtractFile(pf.Entry);
        if (data == null) return null;
        return pf.Entry is RpfResourceFileEntry res ? ResourceBuilder.AddResourceHeader(res, ResourceBuilder.Compress(data)) : data;
    }

    /// <summary>Works out where everything goes and every problem, without writing anything.</summary>
    private static (DlcReport Report, List<Opened> Packs, List<Resource> Resources) Plan(IReadOnlyList<DlcSource> sources, DlcOptions options, string gameFolder)
    {
        // Inspect and Build both go through here, so an empty source list fails before any file is
        // opened.
        if (sources.Count == 0) throw new InvalidDataException("Add a dlc.rpf.");
        var issues = new List<DlcIssue>();
        var packs = new List<Opened>();
        // Set to the key folder as soon as any pack is AES or NG encrypted, so the report can show
        // that game keys were used; it stays null when every pack is open.
        string? usedKeys = null;
        foreach (DlcSource s in sources)
        {
            Opened? p = Open(s, gameFolder, issues);
            // Open has already recorded why a source was rejected, so it is simply passed over;
            // the run fails below only if no pack opened at all.
            if (p == null) continue;
            if (p.Encryption is nameof(RpfEncryption.AES) or nameof(RpfEncryption.NG)) usedKeys = GameKeys.Folder;
            packs.Add(p);
        }
        // With nothing opened, the first recorded issue becomes the exception message; the generic
        // text is used only when Open recorded nothing.
        if (packs.Count == 0) throw new InvalidDataException(issues.FirstOrDefault()?.Text ?? "None of the files opened as a GTA V RPF.");
        // Two packs can end up with the same name; number the later ones so each resource name stays unique.
        foreach (var dup in packs.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            // Example: three packs all named cars become cars, cars_2 and cars_3. This runs before
            // Classify because merged packs use the name as their subfolder, every Planned copies
            // it into Pack, and Cars finds a pack by that name.
            int n = 2;
            foreach (Opened p in dup.Skip(1)) p.Name = $"{p.Name}_{n++}";
        }
        // Merging only matters with two or more packs; a single pack always makes exactly one
        // resource.
        bool merge = options.Merge && packs.Count > 1;
        // Merged packs each get their own subfolder so files of the same name don't collide.
        foreach (Opened pack in packs) Classify(pack, merge && packs.Count > 1 ? pack.Name : null, issues);

        var cars = new List<DlcCar>();
        var resources = new List<Resource>();
        // Merged: one group holding every pack. Not merged: one group per pack, so each becomes
        // its own resource folder in the zip.
        List<List<Opened>> groups = merge || packs.Count == 1
            ? [packs]
            : packs.Select(p => new List<Opened> { p }).ToList();
        foreach (var group in groups)
        {
            // options.Name is used only when there is exactly one resource. Otherwise a
            // single-pack group takes the pack's name, and a merged group of several packs without
            // a given name falls back to vehicles. Clean makes any of these a usable folder name.
            string folder = Clean(groups.Count == 1 && !string.IsNullOrWhiteSpace(options.Name) ? options.Name : group.Count == 1 ? group[0].Name : "vehicles");
            // Entries of kind names and skip never reach a resource; they appear only in the
            // report.
            var files = group.SelectMany(p => p.Files).Where(f => f.Kind is "stream" or "data" or "audio").ToList();
            // Dedupe runs before RemoveAll because it marks losing duplicates as skip. It also
            // runs before Cars, so renamed data copies are read under their final targets.
            Dedupe(files, folder, issues);
            files.RemoveAll(f => f.Kind == "skip");
            List<DlcCar> carsOne = Cars(group, files, options, issues);
            cars.AddRange(carsOne);
            // Check needs the cars just read for this group, so it must follow Cars.
            Check(group, files, carsOne, issues, folder);
            resources.Add(new Resource(folder, files, Manifest(folder, group, files, carsOne), NamesLua(carsOne)));
        }

        // Every file of every pack is listed, kept or not, and skipped and names entries get an
        // empty target. With several resources, each manifest and names text in the report is
        // headed by a Lua comment naming its path, so the joined text stays readable.
        var report = new DlcReport(
            packs.Select(p => new DlcPack(p.Source.Hint, p.Name, p.Device, p.Encryption, p.Files.Count)).ToArray(),
            packs.SelectMany(p => p.Files).Select(f => new DlcFile(f.Pack, f.Source, f.Kind is "skip" or "names" ? "" : ResourceOf(resources, f) + "/" + f.Target, f.Kind, Size(f.Entry), f.DataType, f.Reason)).ToArray(),
            cars.ToArray(), issues.ToArray(),
            resources.Count == 1 ? resources[0].Name : string.Join(", ", resources.Select(r => r.Name)),
            string.Join("\n\n", resources.Select(r => resources.Count == 1 ? r.Manifest : $"-- {r.Name}/fxmanifest.lua\n{r.Manifest}")),
            string.Join("\n\n", resources.Where(r => r.Names.Length > 0).Select(r => resources.Count == 1 ? r.Names : $"-- {r.Name}/vehicle_names.lua\n{r.Names}")),
            usedKeys);
        return (report, packs, resources);
    }

    /// <summary>
    /// Found by reference, since Planned doesn't override equality; a file that sits in no resource
    /// gives an empty name.
    /// </summary>
    private static string ResourceOf(List<Resource> resources, Planned pf) => resources.FirstOrDefault(r => r.Files.Contains(pf))?.Name ?? "";

    /// <summary>
    /// Binary entries report their uncompressed size when it is set and their stored size
    /// otherwise; other entries report FileSize.
    /// </summary>
    private static long Size(RpfFileEntry entry) => entry is RpfBinaryFileEntry b ? (b.FileUncompressedSize > 0 ? b.FileUncompressedSize : b.FileSize) : entry.FileSize;

    private static string Clean(string name)
    {
        // Each character other than a letter, digit, dash or underscore becomes an underscore, and
        // outer underscores are then removed. Example: ' my car! ' trims to 'my car!', maps to
        // 'my_car_' and ends as 'my_car'. A name of only symbols, such as '***', ends empty and
        // falls back to vehicles.
        string c = new(name.Trim().Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
        return c.Trim('_') is { Length: > 0 } t ? t : "vehicles";
    }

    /// <summary>One pack opened and read: identity from setup2.xml, content listing from content.xml.</summary>
    private sealed class Opened
    {
        public required DlcSource Source;
        public required RpfFile Rpf;
        /// <summary>
        /// Cleaned, and unique across the run once Plan numbers duplicates; used as the resource
        /// folder, as the merge subfolder and as each Planned's Pack.
        /// </summary>
        public required string Name;
        /// <summary>
        /// deviceName from setup2.xml, or empty when there is none.
        /// </summary>
        public required string Device;
        /// <summary>
        /// The enum name read from the header, or NG for a value the enum doesn't define.
        /// </summary>
        public required string Encryption;
        /// <summary>
        /// Every entry Classify saw, kept or skipped, in archive walk order.
        /// </summary>
        public List<Planned> Files = new();
        /// <summary>
        /// content.xml's type and normalised path pairs, in the order they are listed.
        /// </summary>
        public List<(string Type, string Path)> Content = new();
        /// <summary>
        /// Label text keyed by hash, read from the American gxt2 files; the first text seen for a
        /// hash wins.
        /// </summary>
        public Dictionary<uint, string> Texts = new();
    }

    /// <summary>One file inside a pack and where it will end up.</summary>
    private sealed class Planned
    {
        /// <summary>
        /// The owning pack's Name at Classify time, which Cars uses to find the pack for label
        /// lookups.
        /// </summary>
        public required string Pack;
        /// <summary>
        /// The archive the entry lives in, which may be a nested one; extraction always goes
        /// through it.
        /// </summary>
        public required RpfFile File;
        public required RpfFileEntry Entry;
        /// <summary>
        /// Path inside the pack without the archive's own name, in the form content.xml writes.
        /// </summary>
        public required string Source;
        /// <summary>
        /// Path inside the resource folder; it stays empty for entries that aren't copied.
        /// </summary>
        public string Target = "";
        /// <summary>
        /// One of skip, stream, data, audio or names; only stream, data and audio reach the zip.
        /// </summary>
        public string Kind = "skip";
        /// <summary>
        /// Together with DataPath, the pair that becomes a data_file line; null means no line.
        /// </summary>
        public string? DataType;
        public string? DataPath;
        /// <summary>
        /// Shown in the report; set for skipped files and for kept ones placed by a fallback.
        /// </summary>
        public string? Reason;
    }

    /// <summary>One resource folder of the zip: its files, fxmanifest.lua and vehicle_names.lua.</summary>
    private sealed record Resource(string Name, List<Planned> Files, string Manifest, string Names);

    /// <summary>Open one source as a GTA V RPF, loading keys if it's encrypted, and report why if it isn't one.</summary>
    private static Opened? Open(DlcSource source, string gameFolder, List<DlcIssue> issues)
    {
        // The hint is what messages show; when none is given, the file name is used.
        string hint = string.IsNullOrEmpty(source.Hint) ? Path.GetFileName(source.Path) : source.Hint;
        uint raw;
        using (FileStream fs = File.OpenRead(source.Path))
        {
            // The first 16 bytes hold the magic at offset 0 and the encryption value at offset 12;
            // the file is closed again before CodeWalker opens it.
            byte[] head = new byte[16];
            if (fs.Read(head, 0, 16) < 16 || BitConverter.ToUInt32(head, 0) != Magic)
            {
                issues.Add(new DlcIssue("bad", hint + " isn't a GTA V RPF archive."));
                return null;
            }
            raw = BitConverter.ToUInt32(head, 12);
        }
        // A value RpfEncryption doesn't define is treated as NG, so it still goes through the key
        // check.
        string encryption = Enum.IsDefined(typeof(RpfEncryption), raw) ? ((RpfEncryption)raw).ToString() : "NG";
        // OPEN and NONE need no keys; any other encryption stops here when GameKeys.Ensure can't
        // load keys from the game folder.
        if (encryption is not ("OPEN" or "NONE") && !GameKeys.Ensure(gameFolder))
        {
            issues.Add(new DlcIssue("bad", hint + " is encrypted (" + encryption + ") and GTA V wasn't found to read its keys. Set the game folder and try again, or re-save the archive as OPEN in OpenIV."));
            return null;
        }

        (RpfFile? root, List<string> errors) = Scan(source.Path);
        // If reading failed and the keys aren't loaded yet, load them and read once more.
        if (errors.Count > 0 && !GameKeys.Loaded && GameKeys.Ensure(gameFolder)) (root, errors) = Scan(source.Path);
        // A scan with no entries, even after the retry, means the pack can't be used; the first
        // error, shortened, explains why.
        if (root?.AllEntries == null)
        {
            issues.Add(new DlcIssue("bad", hint + " couldn't be read" + (errors.Count > 0 ? ": " + Short(errors[0]) : ".")));
            return null;
        }
        // Partial read errors still let the pack through, but at most three of them are reported
        // for each pack.
        foreach (string e in errors.Take(3)) issues.Add(new DlcIssue("warn", "Part of " + hint + " couldn't be read: " + Short(e)));

        // Name and Device must be set to satisfy required, so they start empty and are filled just
        // below.
        var pack = new Opened { Source = source, Rpf = root, Name = "", Device = "", Encryption = encryption };
        string? setup = Text(root, "setup2.xml");
        string? devName = setup != null ? Tag(setup, "deviceName") : null;
        string? nameHash = setup != null ? Tag(setup, "nameHash") : null;
        pack.Device = devName ?? "";
        // Name from nameHash, else deviceName without its dlc_ prefix, else the folder inside dlcpacks, else the file name.
        string[] parts = source.Hint.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Example: a hint of dlcpacks/mycar/dlc.rpf gives mycar as the folder fallback; a hint
        // without a folder gives null.
        string? folder = parts.Length >= 2 ? parts[^2] : null;
        // Example: with no nameHash and a deviceName of dlc_mycar, the name is mycar. Without a
        // setup2.xml it falls back to the folder and then to the file name without its extension.
        pack.Name = Clean(nameHash ?? (devName?.StartsWith("dlc_", StringComparison.OrdinalIgnoreCase) == true ? devName[4..] : devName) ?? folder ?? Path.GetFileNameWithoutExtension(source.Path));
        if (setup == null) issues.Add(new DlcIssue("warn", hint + " has no setup2.xml: is it a DLC pack?"));

        string? content = Text(root, "content.xml");
        if (content == null)
        {
            issues.Add(new DlcIssue("warn", hint + " has no content.xml, so every file is placed by its name and folder."));
        }
        else
        {
            // Only Items whose filename is followed directly by fileType are picked up; group 1 is
            // the path and group 2 the type.
            foreach (Match it in Regex.Matches(content, @"<Item>\s*<filename>\s*([^<]+?)\s*</filename>\s*<fileType>\s*([^<]+?)\s*</fileType>", RegexOptions.IgnoreCase))
            {
                // Some packs record the .i form or a %PLATFORM% path; what's extracted is the .y form on the actual platform.
                string path = it.Groups[1].Value.Replace('\\', '/');
                // Example: dlc_pack:/%PLATFORM%/data/a.ityp loses everything up to ':/', turns
                // into x64/data/a.ityp, and the .i to .y rewrite makes it x64/data/a.ytyp. That
                // matches the lower-cased Relative form of the entry, so Classify's lookup finds
                // it.
                int colon = path.IndexOf(":/", StringComparison.Ordinal);
                if (colon >= 0) path = path[(colon + 2)..];
                path = path.Replace("%PLATFORM%", "x64", StringComparison.OrdinalIgnoreCase).Trim('/').ToLowerInvariant();
                path = Regex.Replace(path, @"\.i(typ|ft|td|dr|dd|map|bn|cd|pt|nv|nd)$", ".y$1");
                pack.Content.Add((it.Groups[2].Value.Trim(), path));
            }
        }
        return pack;
    }

    /// <summary>The first line of an error, without the prefix before its first ": ".</summary>
    private static string Short(string error)
    {
        // Example: 'Error in block 3: bad header' followed by more lines gives 'bad header'. A
        // colon at the very start, or one with nothing after it, leaves the whole first line.
        string line = error.Split('\n')[0].Trim();
        int colon = line.IndexOf(": ", StringComparison.Ordinal);
        return colon <= 0 || colon >= line.Length - 2 ? line : line[(colon + 2)..];
    }

    /// <summary>Scan a pack's structure, collecting the errors CodeWalker reports.</summary>
    private static (RpfFile? Root, List<string> Errors) Scan(string path)
    {
        var errors = new List<string>();
        var root = new RpfFile(path, Path.GetFileName(path));
        // Errors are collected rather than thrown, so Open can choose between a retry, a warning
        // and rejection.
        root.ScanStructure(null, e => errors.Add(e));
        return (root, errors);
    }

    /// <summary>Every archive from a pack file down, nested ones included.</summary>
    private static IEnumerable<RpfFile> All(RpfFile file) => new[] { file }.Concat((file.Children ?? new()).SelectMany(All));

    /// <summary>Read a small text file out of a pack by its bare name, BOM and all.</summary>
    private static string? Text(RpfFile rpf, string name)
    {
        // Only the top directory of the outer archive is searched, and NameLower must match
        // exactly, so callers pass the name in lower case.
        RpfFileEntry? fe = rpf.Root?.Files.FirstOrDefault(f => f.NameLower == name);
        byte[]? data = fe == null ? null : rpf.ExtractFile(fe);
        return data == null ? null : Decode(data);
    }

    /// <summary>UTF-8. Byte-order marks always go: CodeWalker's own reader ignores the marker and leaves it in the document, where System.Xml rejects "Content is not allowed in prolog".</summary>
    public static string Decode(byte[] data)
    {
        // Both steps are needed: the byte test removes a leading marker before decoding, and
        // TrimStart catches any U+FEFF that still decodes into the start of the text.
        string s = data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? Encoding.UTF8.GetString(data, 3, data.Length - 3)
            : Encoding.UTF8.GetString(data);
        return s.TrimStart('\uFEFF');
    }

    /// <summary>One simple element's text, for setup2.xml's deviceName and nameHash.</summary>
    private static string? Tag(string xml, string tag)
    {
        // Case-insensitive and lazy, so the first element of that name wins; surrounding
        // whitespace is dropped, and an empty element returns null rather than an empty string.
        Match m = Regex.Match(xml, $@"<{tag}>\s*([^<]*?)\s*</{tag}>", RegexOptions.IgnoreCase);
        return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
    }

    /// <summary>An entry's path without its archive's name: what content.xml writes.</summary>
    private static string Relative(RpfFileEntry entry)
    {
        // Example: dlc.rpf\x64\data\handling.meta becomes x64/data/handling.meta; a path without
        // any slash is returned whole.
        string p = entry.Path.Replace('\\', '/');
        int i = p.IndexOf('/');
        return i < 0 ? p : p[(i + 1)..];
    }

    /// <summary>Put every pack file where FiveM loads it, using content.xml where the pack says, and record the decision.</summary>
    private static void Classify(Opened pack, string? sub, List<DlcIssue> issues)
    {
        // Keys are the normalised content.xml paths; when the same path is listed twice, the
        // first listing's type is kept.
        var types = pack.Content.GroupBy(c => c.Path).ToDictionary(g => g.Key, g => g.First().Type);
        // Only merged packs get a subfolder, so their stream, data and audio targets can't collide
        // with another pack's.
        string prefix = sub == null ? "" : sub + "/";
        foreach (RpfFile archive in All(pack.Rpf))
        {
            foreach (RpfFileEntry fe in archive.AllEntries.OfType<RpfFileEntry>())
            {
                // Nested archives are walked through All, so the .rpf entry itself is never
                // planned.
                if (fe is RpfBinaryFileEntry && fe.NameLower.EndsWith(".rpf")) continue;
                string rel = Relative(fe);
                var pf = new Planned { Pack = pack.Name, File = archive, Entry = fe, Source = rel };
                pack.Files.Add(pf);
                // Files inside a nested archive are treated as streamed content below, whatever
                // their type.
                bool nested = archive != pack.Rpf;
                string name = fe.Name;
                string path = rel.ToLowerInvariant();

                // Skip only records the reason; Kind stays at its default of skip unless a later
                // line sets it.
                void Skip(string why) => pf.Reason = why;
                // Language folders: only gxt2 files whose path contains american are read, for car
                // names; every other language file is skipped.
                if (path.Contains("/data/lang/"))
                {
                    if (!fe.NameLower.EndsWith(".gxt2")) { Skip("Language file the game doesn't need here"); continue; }
                    bool american = path.Contains("american");
                    pf.Kind = american ? "names" : "skip";
                    pf.Reason = american ? "Car names, written to vehicle_names.lua" : "Another language: FiveM uses the American text";
                    if (american) ReadNames(pack, archive, fe);
                    continue;
                }
                // Everything outside an audio folder ends up streamed, as data, or skipped.
                if (!(path.Contains("x64/audio/") || path.StartsWith("audio/")))
                {
                    if (fe.NameLower == "_manifest.ymf") { Skip("Archive manifest; FiveM builds its own"); continue; }
                    // Resource entries and every file of a nested archive go to stream/ under
                    // their bare name, which is why Dedupe later compares stream names.
                    if (fe is RpfResourceFileEntry || nested)
                    {
                        pf.Kind = "stream"; pf.Target = "stream/" + prefix + name;
                        // Streamed area entities file: without the data_file line the map loads, but its custom ytyps stay invisible.
                        if (fe.NameLower.EndsWith(".ytyp")) { pf.DataType = "DLC_ITYP_REQUEST"; pf.DataPath = pf.Target; }
                        continue;
                    }
                    if (fe.NameLower is "content.xml" or "setup2.xml") { Skip("Pack setup; FiveM uses fxmanifest.lua instead"); continue; }
                    if (!(fe.NameLower.EndsWith(".meta") || fe.NameLower.EndsWith(".xml") || fe.NameLower.EndsWith(".dat"))) { Skip("Not a game file FiveM loads"); continue; }
                    // The type from content.xml comes first; a listed single-player type is
                    // skipped even if TypeByName would match the name.
                    string? type = types.TryGetValue(path, out string? t) ? t : null;
                    if (type != null && Unneeded.Contains(type))
                    {
                        Skip(type switch { "VEHICLE_SHOP_DLC_FILE" => "Single-player shop list", "TEXTFILE_METAFILE" => "Single-player text setup; names go in vehicle_names.lua", _ => type + ": single player only" });
                        continue;
                    }
                    type ??= TypeByName(name);
                    // Here the reason is only a note: the next line still keeps the file as data,
                    // with its type guessed from the name.
                    if (type != null && !types.ContainsKey(path)) Skip("Not in content.xml; loaded as " + type + " by its name");
                    pf.Kind = "data"; pf.Target = "data/" + prefix + name; pf.DataType = type; pf.DataPath = pf.Target;
                    // A meta, xml or dat file of no known type is still copied and listed under
                    // files, but it gets no data_file line.
                    if (type == null) pf.Reason = "Not in content.xml; copied without a data_file line";
                    continue;
                }
                if (fe.NameLower.EndsWith(".awc"))
                {
                    string[] parts = path.Split('/');
                    int si = Array.IndexOf(parts, "sfx");
                    // Example: x64/audio/sfx/dlc_pack/engine.awc has sfx at index 2, so the bank
                    // is dlc_pack, the target is audio/sfx/dlc_pack/engine.awc and the wave pack
                    // path is audio/sfx/dlc_pack. An awc directly inside sfx, or one with no sfx
                    // folder, falls back to dlc_ plus the pack name.
                    string bank = si >= 0 && si + 2 < parts.Length ? parts[si + 1] : "dlc_" + pack.Name;
                    pf.Kind = "audio"; pf.Target = "audio/" + prefix + "sfx/" + bank + "/" + name;
                    // Only used to see whether content.xml names a wave bank ending in this
                    // folder; when there is no match, the default tuple has a null Path.
                    var wb = pack.Content.FirstOrDefault(c => c.Type.Equals("AUDIO_WAVEPACK", StringComparison.OrdinalIgnoreCase) && c.Path.EndsWith("/" + bank));
                    // Every awc of one bank gets the same type and path, and Manifest's Distinct
                    // folds them into a single data_file line.
                    pf.DataType = "AUDIO_WAVEPACK"; pf.DataPath = "audio/" + prefix + "sfx/" + bank;
                    if (wb.Path == null) pf.Reason = "Wave bank not in content.xml; added anyway";
                    continue;
                }
                if (fe.NameLower.EndsWith(".rel"))
                {
                    // content.xml lists each relation file without its number and .rel ending.
                    string stem = Regex.Replace(path, @"\d+\.rel$", "");
                    // Example: x64/audio/dlcpack_sounds.dat54.rel has the stem
                    // x64/audio/dlcpack_sounds.dat, which is how content.xml lists it. Without
                    // that entry, the number in the name decides the type through AudioType.
                    string? type = types.TryGetValue(stem, out string? ut) ? ut : AudioType(name);
                    pf.Kind = "audio"; pf.Target = "audio/" + prefix + name;
                    pf.DataType = type;
                    // The data_file path drops the number and .rel the same way, so
                    // dlcpack_sounds.dat54.rel is registered as audio/dlcpack_sounds.dat while the
                    // file keeps its full name.
                    pf.DataPath = "audio/" + prefix + Regex.Replace(name, @"\d+\.rel$", "", RegexOptions.IgnoreCase);
                    if (type == null) pf.Reason = "Audio data of a kind FiveM is told about by hand";
                    continue;
                }
                // Anything else in an audio folder is left out of the build.
                Skip(name.EndsWith(".nametable", StringComparison.OrdinalIgnoreCase) ? "Name table, only used by audio tools" : "Not used by FiveM");
            }
        }
        // Second pass: every content.xml entry must match some file of the pack, or a warning is
        // added.
        foreach ((string type, string path) in pack.Content)
        {
            // Single-player types are ignored here, except RPF_FILE, whose listed archive is still
            // expected to be present.
            if (Unneeded.Contains(type) && !type.Equals("RPF_FILE", StringComparison.OrdinalIgnoreCase)) continue;
            int cut = path.LastIndexOf('/') + 1;
            string file = path[cut..];
            // A match is the exact path, a folder holding files (wave banks), a .rel file starting
            // with the path (numbered relation files), or any file with the same bare name when
            // that name has a dot. Example: x64/audio/sfx/dlc_pack matches
            // x64/audio/sfx/dlc_pack/engine.awc by the folder rule.
            bool present = pack.Files.Any(f => f.Source.Equals(path, StringComparison.OrdinalIgnoreCase) || f.Source.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)
                || (f.Source.StartsWith(path, StringComparison.OrdinalIgnoreCase) && f.Source.EndsWith(".rel", StringComparison.OrdinalIgnoreCase))
                || (f.Entry.NameLower == file && file.Contains('.')));
            if (!present) issues.Add(new DlcIssue("warn", $"{pack.Name}: content.xml lists {path} ({type}) but the pack doesn't have it."));
        }
    }

    /// <summary>Pull car names out of a pack's GTA V text file for vehicle_names.lua.</summary>
    private static void ReadNames(Opened pack, RpfFile file, RpfFileEntry entry)
    {
        // Called during Classify, so the labels are in place before Cars looks them up.
        byte[]? data = file.ExtractFile(entry);
        if (data == null) return;
        try
        {
            var gxt = new Gxt2File();
            gxt.Load(data, entry);
            // TryAdd keeps the first text for a hash when several American files define it.
            foreach (Gxt2Entry t in gxt.TextEntries ?? Array.Empty<Gxt2Entry>()) pack.Texts.TryAdd(t.Hash, t.Text);
        }
        catch { /* a broken text table just leaves the listing names out */ }
    }

    /// <summary>First-wins on identical target paths; a deliberate second copy under another name is left alone. Duplicate data definitions are the dangerous kind: both load and the vehicle list doubles up.</summary>
    private static void Dedupe(List<Planned> files, string resource, List<DlcIssue> issues)
    {
        // Counts groups of non-data duplicates, so only the first three get their own warning and
        // the rest share one summary.
        int extra = 0;
        // Targets are compared ignoring case, and entries with no target are never grouped.
        foreach (var g in files.Where(f => !string.IsNullOrEmpty(f.Target)).GroupBy(f => f.Target, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            List<Planned> all = g.ToList();
            // The group's first entry decides how the whole group is handled.
            if (all[0].Kind == "data")
            {
                // A second copy of meta data may define a different car: keep it, with its folder's name as a prefix.
                foreach (Planned f in all.Skip(1))
                {
                    // Example: a second data/vehicles.meta taken from x64/b/vehicles.meta becomes
                    // data/b_vehicles.meta, and its data_file path follows the new name.
                    string folder = Path.GetFileName(Path.GetDirectoryName(f.Source.Replace('/', Path.DirectorySeparatorChar)) ?? "");
                    f.Target = Path.Combine(Path.GetDirectoryName(f.Target)!, folder + "_" + f.Entry.Name).Replace('\\', '/');
                    if (f.DataPath != null) f.DataPath = f.Target;
                }
                continue;
            }
            // Later copies become skip with a reason, and Plan's RemoveAll then takes them out of
            // the resource.
            foreach (Planned f in all.Skip(1)) { f.Kind = "skip"; f.Reason = "Same name as " + all[0].Source + "; the game would load only one"; }
            if (++extra <= 3) issues.Add(new DlcIssue("warn", $"{resource}: {all[0].Entry.Name} is in the pack {all.Count} times ({string.Join(", ", all.Select(f => f.Source))}). Kept the first."));
        }
        if (extra > 3) issues.Add(new DlcIssue("warn", $"{resource}: {extra - 3} more file names are in the pack more than once. Kept the first of each."));
        // Streamed models are keyed by name alone, so packs sharing one would fight no matter what the files are called.
        foreach (var g in files.Where(f => f.Kind == "stream").GroupBy(f => f.Entry.NameLower).Where(g => g.Count() > 1))
            issues.Add(new DlcIssue("bad", resource + ": two packs both stream " + g.First().Entry.Name + "; the game uses only one of them."));
    }

    /// <summary>A planned file's bytes from its archive, for reading meta content.</summary>
    private static string? Read(Planned pf)
    {
        // Null when extraction fails; callers use empty text instead, so that file just yields no
        // matches.
        byte[]? data = pf.File.ExtractFile(pf.Entry);
        return data == null ? null : Decode(data);
    }

    /// <summary>Read the cars out of a pack's meta files.</summary>
    private static List<DlcCar> Cars(List<Opened> group, List<Planned> files, DlcOptions options, List<DlcIssue> issues)
    {
        // Lower-cased names of this resource's streamed files, used to test for model.yft,
        // model_hi.yft, txd.ytd and each tuning part's yft.
        HashSet<string> stream = files.Where(f => f.Kind == "stream").Select(f => f.Entry.NameLower).ToHashSet();
        // Every handlingName in this resource's handling files; a car's handlingId must appear
        // here.
        HashSet<string> handling = new(StringComparer.OrdinalIgnoreCase);
        foreach (Planned f in files.Where(f => f.DataType == "HANDLING_FILE"))
            foreach (Match m in Regex.Matches(Read(f) ?? "", @"<handlingName>\s*([^<\s]+)\s*</handlingName>", RegexOptions.IgnoreCase))
                handling.Add(m.Groups[1].Value);
        // Kit name to the model names listed before its visibleMods closes. Example: a kit holding
        // foo_spoiler and foo_bumper maps to those two names. A later kit with the same name
        // replaces the earlier one.
        Dictionary<string, string[]> kits = new(StringComparer.OrdinalIgnoreCase);
        foreach (Planned f in files.Where(f => f.DataType == "CARCOLS_FILE"))
            foreach (Match k in Regex.Matches(Read(f) ?? "", @"<kitName>\s*([^<\s]+)\s*</kitName>(.*?)</visibleMods>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                kits[k.Groups[1].Value] = Regex.Matches(k.Groups[2].Value, @"<modelName>\s*([^<\s]+)\s*</modelName>", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value).ToArray();
        // Model name to the kit names listed in carvariations; a model listed again replaces its
        // earlier kits.
        Dictionary<string, List<string>> variation = new(StringComparer.OrdinalIgnoreCase);
        foreach (Planned f in files.Where(f => f.DataType == "VEHICLE_VARIATION_FILE"))
            foreach (string part in Regex.Split(Read(f) ?? "", @"<modelName>", RegexOptions.IgnoreCase).Skip(1))
            {
                // The chunk starts right after <modelName>, so the text before the first '<' is
                // the model name.
                string name = part[..Math.Max(0, part.IndexOf('<'))].Trim();
                Match k = Regex.Match(part, @"<kits>(.*?)</kits>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (name.Length > 0 && k.Success) variation[name] = Regex.Matches(k.Groups[1].Value, @"<Item>\s*([^<\s]+)\s*</Item>", RegexOptions.IgnoreCase).Select(m => m.Groups[1].Value).ToList();
            }

        var cars = new List<DlcCar>();
        foreach (Planned meta in files.Where(f => f.DataType == "VEHICLE_METADATA_FILE"))
        {
            // The car's pack is found by Name, which is why pack names are made unique before
            // Classify.
            Opened pack = group.First(p => p.Name == meta.Pack);
            string xml = Read(meta) ?? "";
            // Only the InitDatas section is split when it exists; otherwise the whole file is
            // split.
            Match sec = Regex.Match(xml, @"<InitDatas>(.*)</InitDatas>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (string part in ItemSplit.Split(sec.Success ? sec.Groups[1].Value : xml).Skip(1))
            {
                // Example: a chunk starting 'adder</modelName><txdName>' gives adder. A chunk that
                // starts with '<', or has no '<' at all, gives an empty name and is skipped.
                string modelName = part[..Math.Max(0, part.IndexOf('<'))].Trim();
                if (modelName.Length == 0) continue;
                // A missing txdName or gameName falls back to the model name; a missing handlingId
                // counts as found.
                string txd = Tag(part, "txdName") ?? modelName;
                string handle = Tag(part, "handlingId") ?? "";
                string game = Tag(part, "gameName") ?? modelName;
                string make = Tag(part, "vehicleMakeName") ?? "";
                // Labels come from the pack's gxt2 texts first. options.Texts overrides them,
                // keyed by gameName for the car and by make: plus the make for the maker.
                string? label = Label(pack, game);
                string? makeLabel = make.Length > 0 ? Label(pack, make) : null;
                if (options.Texts != null && options.Texts.TryGetValue(game, out string? customLabel)) label = customLabel;
                if (options.Texts != null && make.Length > 0 && options.Texts.TryGetValue("make:" + make, out string? customMakeLabel)) makeLabel = customMakeLabel;
                // Example: a car whose kit 123_foo_modkit lists foo_spoiler and foo_bumper in
                // carcols gets the tuning parts foo_spoiler and foo_bumper. Kits not defined in
                // carcols add nothing, and a part repeated across kits is kept once.
                string[] tuning = variation.TryGetValue(modelName, out List<string>? k) ? k.SelectMany(kit => kits.TryGetValue(kit, out string[]? m) ? m : Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() : Array.Empty<string>();
                // The flags record whether model.yft, model_hi.yft and txd.ytd are streamed and
                // whether the handling was found; Check turns them into issues.
                cars.Add(new DlcCar(meta.Pack, modelName, game, make, label, makeLabel, stream.Contains(modelName.ToLowerInvariant() + ".yft"), stream.Contains(modelName.ToLowerInvariant() + "_hi.yft"), stream.Contains(txd.ToLowerInvariant() + ".ytd"), handle.Length == 0 || handling.Contains(handle), tuning));
                // 0_default_modkit may be used without a carcols definition; any other undefined
                // kit earns a warning.
                foreach (string kitname in variation.TryGetValue(modelName, out List<string>? kitnames) ? kitnames : new List<string>())
                    if (!kits.ContainsKey(kitname) && !kitname.Equals("0_default_modkit", StringComparison.OrdinalIgnoreCase))
                        issues.Add(new DlcIssue("warn", modelName + ": carvariations uses kit " + kitname + ", which no carcols.meta in the pack defines."));
                foreach (string p in tuning.Where(p => !stream.Contains(p.ToLowerInvariant() + ".yft")))
                    issues.Add(new DlcIssue("warn", modelName + ": the tuning part " + p + " is in carcols.meta but its yft isn't in the pack."));
                if (handle.Length > 0 && !handling.Contains(handle))
                    issues.Add(new DlcIssue("bad", modelName + ": handlingId " + handle + " isn't in any handling.meta of the pack, so the car won't spawn right."));
                if (game.Length > 11) issues.Add(new DlcIssue("warn", modelName + ": gameName " + game + " is longer than 11 letters; the game cuts it."));
            }
        }
        return cars;
    }

    private static string? Label(Opened pack, string key)
    {
        if (key.Length == 0) return null;
        // Texts are keyed by hash: the lower-case key is tried first, then the key as written. An
        // empty key returns null without hashing.
        return pack.Texts.TryGetValue(JenkHash.GenHash(key.ToLowerInvariant()), out string? t) || pack.Texts.TryGetValue(JenkHash.GenHash(key), out t) ? t : null;
    }

    /// <summary>The same model name in two packs, a model missing its stream files, or nothing for FiveM to load at all.</summary>
    private static void Check(List<Opened> group, List<Planned> files, List<DlcCar> cars, List<DlcIssue> issues, string resource)
    {
        // These first two checks look at the whole resource; the loop below looks at each car.
        if (!files.Any(f => f.Kind == "stream")) issues.Add(new DlcIssue("bad", resource + ": no models or textures in the pack, so there's nothing to stream."));
        // Raised only when a yft exists, so a map or texture pack without vehicles.meta isn't
        // flagged.
        if (!files.Any(f => f.DataType == "VEHICLE_METADATA_FILE") && files.Any(f => f.Entry.NameLower.EndsWith(".yft")))
            issues.Add(new DlcIssue("bad", resource + ": no vehicles.meta, so FiveM won't know the cars."));
        foreach (DlcCar c in cars)
        {
            if (!c.Yft) issues.Add(new DlcIssue("bad", c.Model + ": " + c.Model + ".yft isn't in the pack."));
            if (!c.Ytd) issues.Add(new DlcIssue("warn", c.Model + ": its texture dictionary isn't in the pack (fine if it uses shared textures)."));
            if (c.Yft && !c.Hi) issues.Add(new DlcIssue("info", c.Model + ": no " + c.Model + "_hi.yft; the game uses the normal model up close too."));
        }
        // Model names are compared ignoring case across every pack of the resource.
        foreach (var dup in cars.GroupBy(c => c.Model, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            issues.Add(new DlcIssue("bad", $"{dup.Key} is defined {dup.Count()} times: rename one of them (Rename car tool)."));
        // Merged packs share one vehicle_modkit id space: two of them using the same id swap each others' tuning mid-game.
        if (group.Count > 1)
        {
            // Maps each kit id to the pack that last used it; a clash counts only when the id
            // comes from a different pack, so one pack repeating an id isn't flagged here.
            Dictionary<string, string> seen = new();
            foreach (Planned f in files.Where(f => f.DataType == "CARCOLS_FILE"))
                foreach (Match m in Regex.Matches(Read(f) ?? "", @"<kitName>\s*([^<\s]+)\s*</kitName>\s*<id value=""(\d+)""", RegexOptions.IgnoreCase))
                {
                    // Example: a kit with id 500 in pack a and another with id 500 in pack b give
                    // one bad issue naming both packs.
                    if (seen.TryGetValue(m.Groups[2].Value, out string? pk) && pk != f.Pack)
                        issues.Add(new DlcIssue("bad", $"Kit id {m.Groups[2].Value} is used by {pk} and {f.Pack}: tuning will mix up between them."));
                    seen[m.Groups[2].Value] = f.Pack;
                }
        }
    }

    /// <summary>The fxmanifest that makes the folder a FiveM resource. One resource per merged set, one per pack otherwise.</summary>
    private static string Manifest(string name, List<Opened> group, List<Planned> files, List<DlcCar> cars)
    {
        var sb = new StringBuilder();
        // Fixed header that every resource gets.
        sb.Append("fx_version 'cerulean'\ngame 'gta5'\nlua54 'yes'\n\n");
        // The description lists the distinct model names, or the resource name when no car was
        // read, followed by the pack names.
        var mods = cars.Select(c => c.Model).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        sb.Append($"description '{Lua(mods.Count > 0 ? string.Join(", ", mods) : name)} (from {string.Join(", ", group.Select(p => p.Name))} dlc.rpf)'\n\n");
        // Only data and audio files need a files entry, since FiveM picks up a resource's stream
        // folder by itself. Each target is listed once, sorted ignoring case.
        List<string> paths = files.Where(f => f.Kind == "data" || f.Kind == "audio").Select(f => f.Target).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        if (paths.Count > 0)
        {
            sb.Append("files {\n");
            foreach (string p in paths) sb.Append($"  '{Lua(p)}',\n");
            sb.Append("}\n\n");
        }
        // Lines follow each type's position in Order. Types not in Order, such as
        // DLC_ITYP_REQUEST, come after all of them, and ties are sorted by path. Distinct on the
        // pair turns many awc files of one bank into a single AUDIO_WAVEPACK line.
        foreach ((string type, string path) in files.Where(f => f.DataType != null && f.DataPath != null).Select(f => (f.DataType!, f.DataPath!)).Distinct().OrderBy(l => Array.IndexOf(Order, l.Item1) is < 0 ? Order.Length : Array.IndexOf(Order, l.Item1)).ThenBy(l => l.Item2, StringComparer.OrdinalIgnoreCase))
            sb.Append($"data_file '{type}' '{Lua(path)}'\n");
        // Any ymap in the resource marks it as a map.
        if (files.Any(f => f.Entry.NameLower.EndsWith(".ymap"))) sb.Append("\nthis_is_a_map 'yes'\n");
        // vehicle_names.lua is referenced only when some car has a car or maker label.
        if (cars.Any(c => !string.IsNullOrEmpty(c.Text) || !string.IsNullOrEmpty(c.MakeText))) sb.Append("\nclient_script 'vehicle_names.lua'\n");
        return sb.ToString();
    }

    private static string NamesLua(List<DlcCar> cars)
    {
        var lines = new List<string>();
        // Keys already written are skipped, so a gameName shared by two cars gets only the first
        // car's label.
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DlcCar c in cars)
        {
            if (!string.IsNullOrWhiteSpace(c.Text) && added.Add(c.GameName)) lines.Add($"AddTextEntry('{Lua(c.GameName)}', '{Lua(c.Text)}')");
            if (!string.IsNullOrWhiteSpace(c.MakeText) && c.Make.Length > 0 && added.Add(c.Make)) lines.Add($"AddTextEntry('{Lua(c.Make)}', '{Lua(c.MakeText)}')");
        }
        // Empty when there are no labels, which is how Build and the report know to leave
        // vehicle_names.lua out.
        return lines.Count == 0 ? "" : string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Escapes backslashes first and then single quotes, for use inside single-quoted Lua strings;
    /// O'Neil becomes O\'Neil.
    /// </summary>
    private static string Lua(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");
}
