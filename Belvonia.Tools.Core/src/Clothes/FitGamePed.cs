/*
 * Builds an on-disk cache of the freemode multiplayer body for one gender and answers later calls
 * from that cache. Ensure is the entry point: it returns the cached folder when a marker file and
 * all four core body slots are present. Otherwise it resolves the game folder and runs
 * ExtractViaCodeWalker. That step picks one drawable per body slot, matches textures to the picked
 * slots, aliases missing diff textures, fills gaps from a sit-ped folder and copies walk
 * animations. Ensure then writes the marker. All work runs under one static lock, because every
 * call writes into the same shared cache folders.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using CodeWalker.GameFiles;
using Belvonia.Tools.Core.Dlc;

namespace Belvonia.Tools.Core.Clothes;

/// <summary>
/// Extracts freemode body (ydd + ytd) from the user's GTA V install on demand.
/// </summary>
public static class FitGamePed
{
    /// <summary>
    /// Serializes every Ensure call, so two callers never wipe and rewrite the same model folder at
    /// the same time.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Used both to write and to read the marker, so its settings must stay in step with the Marker
    /// record's shape.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Animation dictionary names tried in this order. Each one becomes a .ycd lookup, and a miss
    /// only adds a note; it never stops extraction.
    /// </summary>
    static readonly string[] MaleWalkDicts =
    [
        "move_m@generic",
        "move_m@multiplayer",
        "move_m@confident",
        "move_m@casual@a",
        "amb@world_human_stand_impatient@male@no_sign@base",
    ];

    /// <summary>
    /// Female counterpart of MaleWalkDicts, chosen when the requested gender is "female".
    /// </summary>
    static readonly string[] FemaleWalkDicts =
    [
        "move_f@generic",
        "move_f@multiplayer",
        "move_f@heels@c",
        "move_f@casual@a",
        "amb@world_human_stand_impatient@female@no_sign@base",
    ];

    /// <summary>Preferred drawable prefixes, tried in order.</summary>
    static readonly string[] PreferSlots =
    [
        "head_000", "uppr_015", "lowr_021", "lowr_014", "lowr_018", "lowr_061", "lowr_054",
        "lowr_001", "feet_001",
    ];

    /// <summary>
    /// Second pass for PickSlotFiles. It only adds a slot that no PreferSlots entry filled, because
    /// TryPick skips any slot already used.
    /// </summary>
    static readonly string[] FallbackSlots =
    [
        "head_000", "uppr_000", "lowr_000", "feet_000",
    ];

    /// <summary>
    /// Slots that take the "_r, then _u" preference in PickSlotFiles. These four cover every slot
    /// named in PreferSlots and FallbackSlots.
    /// </summary>
    static readonly HashSet<string> PreferReveal = new(StringComparer.OrdinalIgnoreCase) { "head", "uppr", "lowr", "feet" };

    /// <summary>
    /// Recomputed on every access: it walks up from the app directory each time and creates the
    /// folder if it is missing, so callers always get an existing directory.
    /// </summary>
    public static string CacheRoot
    {
        get
        {
            // The repo-relative folder wins whenever an ancestor looks like the repo root. Only
            // otherwise does the cache sit next to the binaries.
            var repo = FindRepoAssetsFitPed();
            if (repo is not null)
            {
                Directory.CreateDirectory(repo);
                return repo;
            }
            // Fallback used when no ancestor within ten levels has an "assets" folder or the
            // solution file.
            var root = Path.Combine(AppContext.BaseDirectory, "fit-ped");
            Directory.CreateDirectory(root);
            return root;
        }
    }

    /// <summary>
    /// Walks at most ten levels up from the app directory and returns "&lt;dir&gt;/assets/fit-ped"
    /// for the first ancestor that matches. Any I/O exception during the walk yields null, not an
    /// error.
    /// </summary>
    static string? FindRepoAssetsFitPed()
    {
        try
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            for (var i = 0; i < 10 && d is not null; i++, d = d.Parent)
            {
                var assets = Path.Combine(d.FullName, "assets");
                var slnx = Path.Combine(d.FullName, "Belvonia.Tools.slnx");
                // Either marker is enough, so a folder with only the solution file still returns a
                // path under "assets". CacheRoot then creates that path.
                if (!Directory.Exists(assets) && !File.Exists(slnx)) continue;
                return Path.Combine(assets, "fit-ped");
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Any gender other than "female" (case-insensitive), including null-free typos such as "Female
    /// " with a space, maps to the male model folder.
    /// </summary>
    public static string ModelFolder(string gender) =>
        Path.Combine(CacheRoot, gender.Equals("female", StringComparison.OrdinalIgnoreCase)
            ? "mp_f_freemode_01"
            : "mp_m_freemode_01");

    /// <summary>
    /// The cache-hit path never touches the game files. For a miss, gameFolder is optional: blank
    /// or whitespace is passed as null, and surrounding quotes are stripped. force=true always
    /// re-extracts. It throws when no game is found or when extraction yields zero drawables.
    /// </summary>
    public static FitPedEnsureResult Ensure(string? gameFolder, string gender = "male", bool force = false,
        Action<string>? log = null)
    {
        // The lock spans both the readiness check and the extraction. A second caller waiting here
        // will then see the marker written by the first and take the cache-hit path.
        lock (Gate)
        {
            var isFemale = gender.Equals("female", StringComparison.OrdinalIgnoreCase);
            var model = isFemale ? "mp_f_freemode_01" : "mp_m_freemode_01";
            var outDir = Path.Combine(CacheRoot, model);
            var marker = Path.Combine(outDir, "fit-ped.json");
            var notes = new List<string>();

            // The marker alone is not trusted. LooksReady also requires a drawable of at least
            // 4096 bytes for each of head, uppr, lowr and feet.
            if (!force && LooksReady(outDir, marker))
            {
                var m = ReadMarker(marker);
                log?.Invoke($"Using cached {model} ({m?.Drawables ?? 0} drawables).");
                // Counts fall back to scanning the folder when the marker cannot be parsed. Anims
                // are counted in the "anims" subfolder, because CountExt is recursive but rooted
                // where it is given.
                return new FitPedEnsureResult(outDir, model, isFemale ? "female" : "male", true,
                    m?.Drawables ?? CountExt(outDir, ".ydd"),
                    m?.Textures ?? CountExt(outDir, ".ytd"),
                    m?.Anims ?? CountExt(Path.Combine(outDir, "anims"), ".ycd"),
                    m?.Notes ?? new List<string>(["cache hit"]),
                    m?.GameFolder ?? GameKeys.Folder ?? "");
            }

            // Example: an input of "  \"D:\\Games\"  " is trimmed to D:\Games before it is handed
            // on. GameKeys.Folder is read only after this returns true.
            if (!GameKeys.Ensure(string.IsNullOrWhiteSpace(gameFolder) ? null : gameFolder.Trim().Trim('"')))
                throw new InvalidOperationException(
                    "GTA V wasn't found on this PC. Install the game once — Fit pulls the ped + walk into the project automatically (no path needed).");

            var gf = GameKeys.Folder;
            log?.Invoke($"Reading freemode from {gf}…");
            // Extraction deletes the old marker along with the other top-level files. If it
            // throws, no new marker is written and the next call retries.
            ExtractViaCodeWalker(gf!, outDir, isFemale ? "female" : "male", notes, log, out var drawables, out var textures, out var anims);

            var result = new FitPedEnsureResult(outDir, model, isFemale ? "female" : "male", false, drawables, textures, anims,
                notes, gf ?? "");
            // The marker is written only after a successful extraction. Its counts and notes are
            // what later cache hits report.
            File.WriteAllText(marker, JsonSerializer.Serialize(new Marker(
                    model,
                    isFemale ? "female" : "male",
                    gf ?? "",
                    drawables,
                    textures,
                    anims,
                    notes,
                    DateTimeOffset.Now),
                Json));
            log?.Invoke($"Extracted {drawables} ydd · {textures} ytd · {anims} ycd → {outDir}");
            return result;
        }
    }

    /// <summary>
    /// Control runs in this order: open the archives, clear the output, pick and save drawables,
    /// save matching textures, fill from sit-ped, alias diffs, copy animations, and finally seed
    /// the body from sit-ped. The out counters grow as files are written. The sit-ped steps may
    /// raise them further or recount them.
    /// </summary>
    static void ExtractViaCodeWalker(string gameFolder, string outDir, string gender, List<string> notes,
        Action<string>? log, out int drawables, out int textures, out int anims)
    {
        drawables = textures = anims = 0;
        var isFemale = gender.Equals("female", StringComparison.OrdinalIgnoreCase);
        var model = isFemale ? "mp_f_freemode_01" : "mp_m_freemode_01";

        // This static flag is set before the manager is constructed, so every RpfManager created
        // afterwards in the process sees the same value.
        CodeWalker.GameFiles.RpfManager.IsGen9 = false;
        var rpf = new CodeWalker.GameFiles.RpfManager();
        // Only progress messages containing "complete" or "Loading" reach the caller's log. Error
        // callbacks are discarded.
        rpf.Init(gameFolder, false, s =>
        {
            if (s.Contains("complete", StringComparison.OrdinalIgnoreCase) || s.Contains("Loading", StringComparison.OrdinalIgnoreCase))
                log?.Invoke(s);
        }, _ => { }, false, false);

        Directory.CreateDirectory(outDir);
        var animDir = Path.Combine(outDir, "anims");
        Directory.CreateDirectory(animDir);
        // Clears every top-level file, including fit-ped.json, and every .ycd in anims. That way
        // files from an earlier extraction or the other slot choices cannot mix into this one.
        // Deletion failures are ignored.
        foreach (var f in Directory.EnumerateFiles(outDir, "*.*", SearchOption.TopDirectoryOnly))
        {
            try { File.Delete(f); }
            catch { }
        }
        foreach (var f in Directory.EnumerateFiles(animDir, "*.ycd"))
        {
            try { File.Delete(f); }
            catch { }
        }

        // An entry qualifies when the model name appears in its path or its name. Entries whose
        // name is null are dropped by the extension filter.
        var allYdds = rpf.EntryDict.Values
            .OfType<RpfFileEntry>()
            .Where(e =>
            {
                var path = e.Path ?? "";
                var name = e.Name ?? "";
                return path.Contains(model, StringComparison.OrdinalIgnoreCase)
                       || name.Contains(model, StringComparison.OrdinalIgnoreCase);
            })
            .Where(e => e.Name?.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase) == true)
            .ToList();
        var allYtds = rpf.EntryDict.Values
            .OfType<RpfFileEntry>()
            .Where(e =>
            {
                var path = e.Path ?? "";
                var name = e.Name ?? "";
                return path.Contains(model, StringComparison.OrdinalIgnoreCase)
                       || name.Contains(model, StringComparison.OrdinalIgnoreCase);
            })
            .Where(e => e.Name?.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase) == true)
            .ToList();

        // fallback fuzzy freemode paths if pack layout differs
        if (allYdds.Count == 0)
        {
            // Runs only when the model-name match found no drawables. It then accepts any freemode
            // or mp streamed or component ped path and appends both .ydd and .ytd entries.
            foreach (var e in rpf.EntryDict.Values.OfType<RpfFileEntry>())
            {
                var path = e.Path ?? "";
                var name = e.Name ?? "";
                if (!path.Contains("freemode", StringComparison.OrdinalIgnoreCase)
                    && !path.Contains("streamedpeds_mp", StringComparison.OrdinalIgnoreCase)
                    && !path.Contains("componentpeds_mp", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A path naming only the other gender's prefix is skipped. A path that mentions
                // both prefixes is kept for either gender.
                if (isFemale && path.Contains("mp_m_", StringComparison.OrdinalIgnoreCase) && !path.Contains("mp_f_", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!isFemale && path.Contains("mp_f_", StringComparison.OrdinalIgnoreCase) && !path.Contains("mp_m_", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (name.EndsWith(".ydd", StringComparison.OrdinalIgnoreCase)) allYdds.Add(e);
                else if (name.EndsWith(".ytd", StringComparison.OrdinalIgnoreCase)) allYtds.Add(e);
            }
        }

        log?.Invoke($"Found {allYdds.Count} ydd · {allYtds.Count} ytd candidates for {model}");

        // PickSlotFiles chooses by name and size. PreferBoxerLowr then replaces whatever lowr it
        // chose with the _r lowr of smallest measured height.
        var pickedFiles = PickSlotFiles(allYdds);
        // Every picked entry is parsed and re-saved through CodeWalker, not copied raw. An empty
        // or failed save skips that file and counts nothing.
        pickedFiles = PreferBoxerLowr(rpf, allYdds, pickedFiles, notes, log);

        foreach (var e in pickedFiles)
        {
            try
            {
                // The output file takes the archive entry name without any "prefix^" part, so
                // the slot name patterns used later match it.
                var ydd = rpf.GetFile<YddFile>(e);
                var raw = ydd?.Save();
                if (raw is null || raw.Length == 0) continue;
                File.WriteAllBytes(Path.Combine(outDir, LodBase(e.Name) + Path.GetExtension(e.Name)), raw);
                drawables++;
            }
            catch (Exception ex)
            {
                notes.Add($"ydd skip {e.Name}: {ex.Message}");
            }
        }

        // Match YTDs for slots we actually shipped as YDDs (not unlisted _000 decoys).
        var allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in pickedFiles)
        {
            // Example: "mp_m_freemode_01^lowr_021_r.ydd" gives the stem "lowr_021_r", which adds
            // the key "lowr_021".
            var stem = LodBase(e.Name);
            var parts = stem.Split('_');
            if (parts.Length >= 2) allowedKeys.Add($"{parts[0]}_{parts[1]}");
        }

        // Example: with the key "lowr_021", the stems "lowr_diff_021_a", "lowr_021_x" and
        // "lowr_021" match. "lowr_diff_000_a" does not match unless "lowr_000" was also picked.
        bool MatchesPickedSlot(string stem)
        {
            foreach (var key in allowedKeys)
            {
                var kp = key.Split('_');
                if (kp.Length < 2) continue;
                var slot = kp[0];
                var num = kp[1];
                if (stem.StartsWith($"{slot}_diff_{num}", StringComparison.OrdinalIgnoreCase)) return true;
                if (stem.StartsWith($"{key}_", StringComparison.OrdinalIgnoreCase)) return true;
                if (stem.Equals(key, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        var seenTex = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Shortest stems are tried first, then alphabetical order, so the most basic texture
        // variants fill the 48-file cap before longer-named ones.
        foreach (var e in allYtds.OrderBy(e => Path.GetFileNameWithoutExtension(e.Name).Length).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Caps the textures taken from the game at 48. Sit-ped copies made later are not
            // limited by this.
            if (textures >= 48) break;
            var stem = LodBase(e.Name);
            if (!MatchesPickedSlot(stem)) continue;

            var fileName = Path.GetFileName(stem) + ".ytd";
            // Entries whose stems are equal after stripping "prefix^" would write the same file.
            // Only the first one, in sorted order, is kept.
            if (!seenTex.Add(fileName)) continue;

            try
            {
                var ytd = rpf.GetFile<YtdFile>(e);
                var raw = ytd?.Save();
                // Saved textures shorter than 64 bytes are skipped. The same 64-byte floor decides
                // elsewhere whether an existing .ytd counts as present.
                if (raw is null || raw.Length < 64) continue;
                File.WriteAllBytes(Path.Combine(outDir, fileName), raw);
                textures++;
            }
            catch (Exception ex)
            {
                notes.Add($"ytd skip {e.Name}: {ex.Message}");
            }
        }

        // Runs before aliasing, so a diff texture copied from sit-ped counts as present and is not
        // replaced by an alias.
        TryCopySitPedTextures(outDir, ref textures, notes);
        // Takes allowedKeys so it aliases only the slot numbers actually shipped as drawables.
        AliasMissingDiffs(outDir, allowedKeys, notes);

        // Each dictionary is looked up first by exact file name or path suffix, then by a path
        // built from its '@'-separated parts.
        var walkDicts = isFemale ? FemaleWalkDicts : MaleWalkDicts;
        foreach (var dict in walkDicts)
        {
            var fileName = dict + ".ycd";
            var entry = rpf.EntryDict.Values.OfType<RpfFileEntry>()
                .FirstOrDefault(e => e.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                                     || (e.Path?.EndsWith(fileName, StringComparison.OrdinalIgnoreCase) ?? false));
            if (entry is null)
            {
                // Example: "move_m@generic" becomes "move_m\generic.ycd" on Windows. The lookup
                // then also accepts an entry with that name whose path contains "move_m".
                var alt = dict.Replace('@', Path.DirectorySeparatorChar) + ".ycd";
                entry = rpf.EntryDict.Values.OfType<RpfFileEntry>()
                    .FirstOrDefault(e => (e.Path ?? "").Replace('/', '\\')
                        .EndsWith(alt.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)
                        || (e.Name.Equals(Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase)
                            && (e.Path ?? "").Contains(dict.Split('@')[0],
                                StringComparison.OrdinalIgnoreCase)));
            }
            if (entry is null)
            {
                notes.Add($"anim missing: {dict}");
                continue;
            }
            try
            {
                var ycd = rpf.GetFile<YcdFile>(entry);
                var raw = ycd?.Save();
                if (raw is null || raw.Length == 0) continue;
                var outName = entry.Name.EndsWith(".ycd", StringComparison.OrdinalIgnoreCase)
                    ? entry.Name
                    : dict.Replace('@', '-') + ".ycd";
                File.WriteAllBytes(Path.Combine(animDir, outName), raw);
                anims++;
            }
            catch (Exception ex)
            {
                notes.Add($"anim skip {dict}: {ex.Message}");
            }
        }

        // The check comes after textures and animations are written. A failed run still leaves
        // those files on disk but no marker, so the cache is not reused.
        if (drawables == 0)
            throw new InvalidDataException($"No freemode drawables found for {model} in {gameFolder}. Is this a complete GTA V install?");

        // Reached only with at least one drawable. This step may delete undersized drawables and
        // recount drawables from disk.
        SeedBodyFromSitPed(outDir, ref drawables, ref textures, notes);
    }

    /// <summary>
    /// Chooses the single lowr drawable for the result. Every non-lowr pick is kept as it is, and
    /// the lowr _r entry with the smallest vertical extent wins. The current pick is the baseline,
    /// so a candidate must be strictly shorter to replace it. If no lowr is found at all, the list
    /// is returned without any lowr.
    /// </summary>
    static List<RpfFileEntry> PreferBoxerLowr(RpfManager rpf, List<RpfFileEntry> allYdds, List<RpfFileEntry> picked,
        List<string> notes, Action<string>? log)
    {
        // Matching uses LodBase, so "prefix^lowr_…" names count as lowr just like bare ones.
        var nonLowr = picked.Where(e => !LodBase(e.Name).StartsWith("lowr_", StringComparison.OrdinalIgnoreCase)).ToList();
        var current = picked.FirstOrDefault(e => LodBase(e.Name).StartsWith("lowr_", StringComparison.OrdinalIgnoreCase) &&
                                                 HasSuffix(e.Name, "_r"));
        log?.Invoke("Scanning for short _r lowr (full legs, not _u)…");

        // Candidates are filtered by size (0 or at least 4096 bytes) and by an _r lowr base name.
        // The code keeps the largest entry per base name, sorts these smallest-first, and measures
        // at most 80 of them.
        var candidates = allYdds
            .Where(e => e.FileSize is 0 or >= 4096)
            .Where(e =>
            {
                var b = LodBase(e.Name);
                return b.StartsWith("lowr_", StringComparison.OrdinalIgnoreCase)
                       && b.EndsWith("_r", StringComparison.OrdinalIgnoreCase);
            })
            .GroupBy(e => LodBase(e.Name), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.FileSize).First())
            .OrderBy(e => e.FileSize)
            .Take(80)
            .ToList();

        // bestHeight holds the smallest height found so far. It starts at float.MaxValue
        // so that any measurable candidate beats a missing or unreadable current pick.
        RpfFileEntry? best = current;
        var bestHeight = float.MaxValue;
        if (current is not null)
        {
            try { bestHeight = BodyHeight(rpf.GetFile<YddFile>(current)); }
            catch { bestHeight = float.MaxValue; }
        }

        foreach (var e in candidates)
        {
            try
            {
                var z = BodyHeight(rpf.GetFile<YddFile>(e));
                if (z < bestHeight)
                {
                    bestHeight = z;
                    best = e;
                }

                // Stops scanning once a height of 0.55 or less has been found. Candidates after
                // that point are never loaded.
                if (bestHeight <= 0.55f) break; // full leg component — stop hunting
            }
            catch
            {
            }
        }

        // best is null only when no lowr _r was already picked and no candidate had measurable
        // geometry.
        if (best is null)
        {
            notes.Add("No lowr_r found — legs may be incomplete. Drop lowr_*_r.ydd into fit-ped.");
            return nonLowr;
        }

        notes.Add($"lowr full-leg pick {LodBase(best.Name)} h={bestHeight:0.00}m (_r only; _u cuts shins)");
        // The chosen lowr is always appended last, after the non-lowr picks.
        return new List<RpfFileEntry>(nonLowr) { best };
    }

    /// <summary>
    /// Picks at most one drawable per slot prefix, walking PreferSlots and then FallbackSlots in
    /// order. When no head was picked, it adds the largest head_ drawable of any size at the front.
    /// </summary>
    static List<RpfFileEntry> PickSlotFiles(List<RpfFileEntry> ydds)
    {
        var picked = new List<RpfFileEntry>();
        var usedSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryPick(string prefer)
        {
            // Example: "lowr_021" has the slot "lowr". Once any lowr is picked, the later
            // lowr_014, lowr_018 and lowr_000 tries return here at once.
            var slot = prefer.Split('_')[0];
            if (usedSlots.Contains(slot)) return;

            var reveal = PreferReveal.Contains(slot);
            // The prefix test runs on the stem without stripping a "prefix^" part. Entries of
            // unknown size (0) pass the size filter.
            var candidates = ydds.Where(e =>
                {
                    var stem = Path.GetFileNameWithoutExtension(e.Name);
                    // Skip tiny placeholder drawables
                    if (e.FileSize > 0 && e.FileSize < 4096) return false;
                    return stem.StartsWith(prefer, StringComparison.OrdinalIgnoreCase);
                })
                // Short names first
                .OrderBy(e => e.Name.Length).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            RpfFileEntry? chosen;
            if (reveal)
            {
                // Body slots prefer _r, then _u, then anything.
                chosen = candidates.FirstOrDefault(e => HasSuffix(e.Name, "_r"))
                         ?? candidates.FirstOrDefault(e => HasSuffix(e.Name, "_u"))
                         ?? candidates.FirstOrDefault();
            }
            else
            {
                chosen = candidates.FirstOrDefault(e => HasSuffix(e.Name, "_u"))
                         ?? candidates.FirstOrDefault(e => HasSuffix(e.Name, "_r"))
                         ?? candidates.FirstOrDefault();
            }
            if (chosen is null) return;

            // The slot key comes from the chosen file's own stem. The first pick for a slot is
            // recorded, and any duplicate is dropped.
            var slotKey = SlotKey(Path.GetFileNameWithoutExtension(chosen.Name));
            if (!usedSlots.Add(slotKey)) return;
            picked.Add(chosen);
        }

        foreach (var p in PreferSlots) TryPick(p);
        foreach (var p in FallbackSlots) TryPick(p);

        // Unlike TryPick, this fallback ignores the size floor and ranks only by file size,
        // largest first.
        if (!picked.Any(e => e.Name.StartsWith("head_", StringComparison.OrdinalIgnoreCase)))
        {
            var head = ydds.Where(e => e.Name.StartsWith("head_", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.FileSize)
                .FirstOrDefault();
            if (head is not null) picked.Insert(0, head);
        }

        return picked;
    }

    /// <summary>
    /// Example with the suffix "_r": "lowr_021_r" and "lowr_021_r_1" match, and so does any stem
    /// containing "_r_" anywhere. "lowr_021_u" does not match.
    /// </summary>
    static bool HasSuffix(string fileName, string suffix)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
               || stem.Contains($"{suffix}_", StringComparison.OrdinalIgnoreCase)
               || Regex.IsMatch(stem, Regex.Escape(suffix) + "$|" + Regex.Escape(suffix) + @"_\d+$",
                   RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Example: "uppr_015_u" gives "uppr". A stem without '_' is returned whole.
    /// </summary>
    static string SlotKey(string stem)
    {
        var parts = stem.Split('_');
        return parts.Length == 0 ? stem : parts[0];
    }

    /// <summary>
    /// For each shipped slot number other than 000 that lacks a diff texture, the code clones that
    /// slot's largest "_diff_000" .ytd. It renames the file and every texture name inside from
    /// "_diff_000" to the wanted number. Example: for the key "uppr_015", "uppr_diff_000_a.ytd"
    /// becomes "uppr_diff_015_a.ytd". Failures are recorded as notes.
    /// </summary>
    static void AliasMissingDiffs(string outDir, HashSet<string> allowedKeys, List<string> notes)
    {
        foreach (var key in allowedKeys)
        {
            var parts = key.Split('_');
            if (parts.Length < 2) continue;
            var slot = parts[0];
            var num = parts[1];
            // Number 000 is the alias source itself, so it is never aliased.
            if (num.Equals("000", StringComparison.OrdinalIgnoreCase)) continue;

            var want = $"{slot}_diff_{num}";
            if (HasDiffTextureNamed(outDir, want)) continue;

            // Only 000 diff files of at least 64 bytes qualify, largest first. A slot with none is
            // left without a diff texture.
            var candidates = Directory.EnumerateFiles(outDir, $"{slot}_diff_000*.ytd")
                .Select(f => new FileInfo(f))
                .Where(f => f.Length >= 64)
                .OrderByDescending(f => f.Length)
                .ToList();
            if (candidates.Count == 0) continue;

            var src = candidates[0];
            var dest = Path.Combine(outDir, src.Name.Replace("_diff_000", $"_diff_{num}", StringComparison.OrdinalIgnoreCase));
            try
            {
                // The file is reparsed so the texture names inside match the new file name. A
                // renamed file whose internal names still say 000 would not satisfy
                // HasDiffTextureNamed.
                var ytd = RpfFile.GetResourceFile<YtdFile>(File.ReadAllBytes(src.FullName));
                var from = $"{slot}_diff_000";
                var to = $"{slot}_diff_{num}";
                var renamed = 0;
                foreach (var t in ytd?.TextureDict?.Textures?.data_items ?? [])
                {
                    if (t?.Name is null || !t.Name.Contains(from, StringComparison.OrdinalIgnoreCase)) continue;
                    t.Name = t.Name.Replace(from, to, StringComparison.OrdinalIgnoreCase);
                    renamed++;
                }
                var raw = ytd?.Save();
                if (raw is null || raw.Length < 64) continue;
                File.WriteAllBytes(dest, raw);
                notes.Add($"Aliased {Path.GetFileName(dest)} ({renamed} tex rename {from}→{to})");
            }
            catch (Exception ex)
            {
                notes.Add($"alias {key}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// True only when some .ytd file named with the prefix, of at least 64 bytes, parses and holds
    /// a texture whose internal name starts with the same prefix. Unreadable files are treated as
    /// absent.
    /// </summary>
    static bool HasDiffTextureNamed(string outDir, string wantPrefix)
    {
        foreach (var path in Directory.EnumerateFiles(outDir, wantPrefix + "*.ytd"))
        {
            try
            {
                if (new FileInfo(path).Length < 64) continue;
                var ytd = RpfFile.GetResourceFile<YtdFile>(File.ReadAllBytes(path));
                foreach (var t in ytd?.TextureDict?.Textures?.data_items ?? [])
                {
                    if (t?.Name is null) continue;
                    if (t.Name.StartsWith(wantPrefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch
            {
            }
        }
        return false;
    }

    /// <summary>
    /// Copies sit-ped .ytd files that are missing or under 64 bytes in the output, and raises the
    /// texture count per copy. It stops at the first source folder that contributed at least one
    /// file. Later candidate folders are tried only when nothing was copied.
    /// </summary>
    static void TryCopySitPedTextures(string outDir, ref int textures, List<string> notes)
    {
        foreach (var sit in SitPedCandidates())
        {
            var candidate = Path.Combine(sit, Path.GetFileName(outDir));
            // The per-model subfolder (for example "mp_f_freemode_01") is preferred. Otherwise the
            // sit-ped folder's own top-level .ytd files are used.
            var source = Directory.Exists(candidate) ? candidate : sit;
            if (!Directory.Exists(source)) continue;

            var copied = 0;
            foreach (var file in Directory.EnumerateFiles(source, "*.ytd"))
            {
                var name = Path.GetFileName(file);
                var dest = Path.Combine(outDir, name);
                // Existing textures of at least 64 bytes are never overwritten, so textures taken
                // from the game take precedence.
                if (File.Exists(dest) && new FileInfo(dest).Length >= 64) continue;
                try
                {
                    File.Copy(file, dest, overwrite: true);
                    textures++;
                    copied++;
                }
                catch (Exception ex)
                {
                    notes.Add($"sit-ped tex {name}: {ex.Message}");
                }
            }

            // A folder that exists but contributes nothing lets the search move on to the next
            // candidate.
            if (copied > 0)
            {
                notes.Add($"Filled {copied} textures from sit-ped.");
                return;
            }
        }
    }

    /// <summary>
    /// The folder beside the binaries is yielded first. Then "assets/sit-ped" is yielded for each
    /// ancestor within ten levels where it exists, and the walk stops at the first ancestor holding
    /// the solution file. That ancestor's folder may be yielded twice.
    /// </summary>
    static IEnumerable<string> SitPedCandidates()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "sit-ped");
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        for (var i = 0; i < 10 && d is not null; i++, d = d.Parent)
        {
            var a = Path.Combine(d.FullName, "assets", "sit-ped");
            if (Directory.Exists(a)) yield return a;
            // The solution file ends the upward walk, so folders above the repo root are never
            // considered.
            if (File.Exists(Path.Combine(d.FullName, "Belvonia.Tools.slnx")))
            {
                var r = Path.Combine(d.FullName, "assets", "sit-ped");
                if (Directory.Exists(r)) yield return r;
                break;
            }
        }
    }

    /// <summary>
    /// Both the folder and the marker must exist. Each of head, uppr, lowr and feet must then have
    /// a .ydd of at least 4096 bytes. Unreadable files count as missing.
    /// </summary>
    static bool LooksReady(string dir, string marker)
    {
        if (!Directory.Exists(dir) || !File.Exists(marker)) return false;
        bool HasSlot(string prefix) =>
            Directory.EnumerateFiles(dir, prefix + "*.ydd").Any(f =>
            {
                try { return new FileInfo(f).Length >= 4096; }
                catch { return false; }
            });
        return HasSlot("head_") && HasSlot("uppr_") && HasSlot("lowr_") && HasSlot("feet_");
    }

    /// <summary>Fills missing core body slots and their diff textures from sit-ped.</summary>
    static void SeedBodyFromSitPed(string outDir, ref int drawables, ref int textures, List<string> notes)
    {
        // Only the first candidate whose source folder exists is used, because the method returns
        // after it even if nothing was seeded.
        foreach (var sit in SitPedCandidates())
        {
            var candidate = Path.Combine(sit, Path.GetFileName(outDir));
            var source = Directory.Exists(candidate) ? candidate : sit;
            if (!Directory.Exists(source)) continue;

            // The two feet names are tried in order. If feet_000_u is copied and is large enough,
            // feet_000_r is skipped, because the slot is no longer empty.
            foreach (var coreName in new[] { "head_000_r.ydd", "uppr_000_r.ydd", "lowr_000_r.ydd", "feet_000_u.ydd", "feet_000_r.ydd" })
            {
                var src = Path.Combine(source, coreName);
                if (!File.Exists(src)) continue;
                var slot = coreName.Split('_')[0];
                // A slot counts as filled when any of its drawables reaches 4096 bytes. Only empty
                // or undersized slots are seeded.
                var already = Directory.EnumerateFiles(outDir, slot + "_*.ydd")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.Length)
                    .FirstOrDefault(f => f.Length >= 4096);
                if (already is not null) continue;
                var dst = Path.Combine(outDir, coreName);
                try
                {
                    // Purge stub drawables of this slot so sit-ped's real body can replace them.
                    foreach (var f in Directory.EnumerateFiles(outDir, slot + "_*.ydd"))
                    {
                        // Only undersized drawables of this slot reach this point, because a full
                        // one would have skipped the slot above.
                        if (!string.Equals(Path.GetFileName(f), coreName, StringComparison.OrdinalIgnoreCase))
                        {
                            try { File.Delete(f); }
                            catch { }
                        }
                    }

                    File.Copy(src, dst, overwrite: true);
                    // drawables is recounted from disk, not incremented, because the deletions
                    // above may have removed files.
                    drawables = CountExt(outDir, ".ydd");
                    notes.Add($"Seeded body {coreName} from sit-ped.");
                }
                catch (Exception ex)
                {
                    notes.Add($"seed {coreName}: {ex.Message}");
                }
            }

            foreach (var file in Directory.EnumerateFiles(source, "*.ytd"))
            {
                var name = Path.GetFileName(file);
                if (!(name.StartsWith("head_diff", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("uppr_diff", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("lowr_diff", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("feet_diff", StringComparison.OrdinalIgnoreCase)))
                    continue;
                var dest = Path.Combine(outDir, name);
                if (File.Exists(dest) && new FileInfo(dest).Length >= 64) continue;
                try
                {
                    File.Copy(file, dest, overwrite: true);
                    textures++;
                }
                catch
                {
                }
            }
            // Diff textures are copied from the same source folder, and then the search ends
            // whatever the outcome.
            return;
        }
    }

    /// <summary>
    /// Any read or parse error returns null. Ensure then counts files instead of failing the cache
    /// hit.
    /// </summary>
    static FitGamePed.Marker? ReadMarker(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<FitGamePed.Marker>(File.ReadAllText(path), Json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counts recursively and returns 0 for a missing folder. This lets Ensure count animations in
    /// a subfolder that may not exist.
    /// </summary>
    static int CountExt(string dir, string ext)
    {
        if (!Directory.Exists(dir)) return 0;
        return Directory.EnumerateFiles(dir, "*" + ext, SearchOption.AllDirectories).Count();
    }

    /// <summary>File stem without extension and without any "prefix^" part.</summary>
    internal static string LodBase(string name)
    {
        // Example: "mp_m_freemode_01^lowr_021_r.ydd" gives "lowr_021_r". A trailing '^' leaves the
        // stem unchanged.
        var stem = Path.GetFileNameWithoutExtension(name);
        var i = stem.LastIndexOf('^');
        return i < 0 || i + 1 >= stem.Length ? stem : stem[(i + 1)..];
    }

    /// <summary>Vertical extent of the high-detail geometry, or float.MaxValue if there is none.</summary>
    internal static float BodyHeight(YddFile? ydd)
    {
        // min and max start at opposite extremes, so the first vertex read sets both of them.
        var min = float.MaxValue;
        var max = float.MinValue;
        var any = false;
        foreach (var drawable in ydd?.Drawables ?? [])
        {
            foreach (var model in drawable.DrawableModels?.High ?? [])
            {
                foreach (var geometry in model?.Geometries ?? [])
                {
                    // The vertex source comes from the geometry's own data first, then from the
                    // buffer's first data block, then from its second. Geometry with no bytes or
                    // no layout info is skipped.
                    var data = geometry.VertexData ?? geometry.VertexBuffer?.Data1 ?? geometry.VertexBuffer?.Data2;
                    if (data?.VertexBytes is null || data.Info is null) continue;
                    var stride = data.Info.Stride;
                    for (var n = 0; n < data.VertexCount; n++)
                    {
                        // Reads the float at byte 8 of each vertex, using the layout's stride to
                        // step from one vertex to the next.
                        var z = BitConverter.ToSingle(data.VertexBytes, n * stride + 8);
                        if (z < min) min = z;
                        if (z > max) max = z;
                        any = true;
                    }
                }
            }
        }

        // A drawable with no readable vertices returns float.MaxValue, so PreferBoxerLowr never
        // chooses it over a measured one.
        return any ? max - min : float.MaxValue;
    }

    /// <summary>
    /// Serialized with property names as declared, because the shared options set no naming policy.
    /// Renaming a property would leave old markers unreadable, and the cache hit would fall back to
    /// file counts.
    /// </summary>
    sealed record Marker(
        string Model,
        string Gender,
        string GameFolder,
        int Drawables,
        int Textures,
        int Anims,
        List<string> Notes,
        DateTimeOffset At);
}
