/*
 * Loads, edits and saves texture dictionaries held in game resource files, and renders single
 * textures as DDS bytes or PNG previews. Every public entry point runs under one shared lock
 * because they all set or read process-wide library state, such as RpfManager.IsGen9 and the
 * JenkIndex name table. The edit methods change the texture list on an open file, rebuild the
 * dictionary from it, and return a fresh listing from Inspect. Commit must be called afterwards to
 * turn the edited file into bytes. Export instead reopens the original bytes, shrinks the selected
 * textures that exceed the target, and returns a new saved file with counts and failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CodeWalker.GameFiles;
using CodeWalker.Utils;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Belvonia.Tools.Core;

// List/Rename/SetUsage/Delete/Add/Replace/Export/Preview, rebuilt from TextureDict.
public static class YtdEngine
{
    /// <summary>
    /// Serializes every public operation; nested work goes through the Unlocked and private helpers
    /// so the lock is never taken twice.
    /// </summary>
    static readonly object Gate = new();

    /// <summary>
    /// Throws InvalidDataException when the bytes are not a readable resource, and never returns a
    /// file with a null TextureDict.
    /// </summary>
    public static CodeWalker.GameFiles.YtdFile Open(byte[] data, string name)
    { lock (Gate) return OpenUnlocked(data, name); }

    public static IReadOnlyList<TextureInfo> Inspect(CodeWalker.GameFiles.YtdFile file)
    {
        // A missing dictionary or texture array yields an empty listing rather than an error.
        var items = file.TextureDict?.Textures?.data_items ?? Array.Empty<CodeWalker.GameFiles.Texture>();
        var infos = new List<TextureInfo>(items.Length);
        // Null slots are skipped, but each entry keeps its raw slot position as Index, which is
        // the index TextureAt expects.
        for (int i = 0; i < items.Length; i++)
        {
            var texture = items[i];
            if (texture is null) continue;
            infos.Add(InfoAt(i, texture));
        }
        return infos;
    }

    public static CodeWalker.GameFiles.YtdFile Create(string name)
    {
        lock (Gate)
        {
            // Forces the non-Gen9 layout before building, matching what OpenUnlocked sets.
            RpfManager.IsGen9 = false;
            var file = new CodeWalker.GameFiles.YtdFile { Name = string.IsNullOrWhiteSpace(name) ? "textures.ytd" : Path.GetFileName(name) };
            file.TextureDict = new CodeWalker.GameFiles.TextureDictionary();
            // Building from an empty list gives a valid dictionary with no textures, so Add can
            // append to it straight away.
            file.TextureDict.BuildFromTextureList(new List<CodeWalker.GameFiles.Texture>());
            return file;
        }
    }

    /// <summary>
    /// Edits exist only on the in-memory file until this serializes it.
    /// </summary>
    public static byte[] Commit(CodeWalker.GameFiles.YtdFile file) { lock (Gate) return file.Save(); }

    public static byte[] ExportDds(CodeWalker.GameFiles.YtdFile file, int index)
    { lock (Gate) return DDSIO.GetDDSFile(TextureAt(file, index)); }

    /// <summary>
    /// Order matters: validate and check uniqueness before mutating, so a rejected name leaves the
    /// texture untouched.
    /// </summary>
    public static IReadOnlyList<TextureInfo> Rename(CodeWalker.GameFiles.YtdFile file, int index, string newName)
    {
        lock (Gate)
        {
            string name = CleanName(newName);
            var texture = TextureAt(file, index);
            // Passing its own index lets a texture be "renamed" to its current name without a
            // conflict.
            EnsureUnique(file, name, index);
            JenkIndex.Ensure(name);
            texture.Name = name;
            // The stored hash must be recomputed with the name, or lookups by hash would still
            // find the old name.
            texture.NameHash = JenkHash.GenHash(name);
            Rebuild(file);
            return Inspect(file);
        }
    }

    public static IReadOnlyList<TextureInfo> SetUsage(CodeWalker.GameFiles.YtdFile file, int index, string usageName)
    {
        lock (Gate)
        {
            // Usage comes from ParseUsage, so a blank value resets it to DIFFUSE.
            var texture = TextureAt(file, index);
            texture.Usage = ParseUsage(usageName);
            Rebuild(file);
            return Inspect(file);
        }
    }

    public static IReadOnlyList<TextureInfo> Delete(CodeWalker.GameFiles.YtdFile file, IReadOnlyList<int> indices)
    {
        lock (Gate)
        {
            // Negative indices are dropped here, and out-of-range ones simply never match below;
            // duplicates collapse, e.g. [2, 2, -1] removes only slot 2.
            var remove = indices.Where(i => i >= 0).Distinct().ToHashSet();
            if (remove.Count == 0) throw new InvalidOperationException("حدد صور أول.");
            // Positions are raw slot indices, counted before null slots are dropped.
            var kept = (file.TextureDict?.Textures?.data_items ?? Array.Empty<CodeWalker.GameFiles.Texture>()).Where((texture, i) => texture is not null && !remove.Contains(i)).ToList();
            (file.TextureDict ??= new CodeWalker.GameFiles.TextureDictionary()).BuildFromTextureList(kept);
            return Inspect(file);
        }
    }

    public static IReadOnlyList<TextureInfo> Add(
        CodeWalker.GameFiles.YtdFile file, byte[] imageData, string fileName, string textureName,
        string formatName, string usageName, bool mipmaps, bool highQuality)
    {
        lock (Gate)
        {
            file.TextureDict ??= new CodeWalker.GameFiles.TextureDictionary();
            // With no explicit name, the file stem is used and cleaned, e.g. "Rust_Cap.png"
            // becomes "rust_cap", while "rust cap.png" is rejected for its space.
            string name = CleanName(string.IsNullOrWhiteSpace(textureName) ? Path.GetFileNameWithoutExtension(fileName) : textureName);
            // A skip index of -1 matches no slot, so every existing texture is checked.
            EnsureUnique(file, name, skipIndex: -1);
            var usage = ParseUsage(usageName);
            // Import runs before the list is touched, so a failed decode or encode leaves the
            // dictionary unchanged.
            var texture = ImportTexture(imageData, fileName, formatName, usage, mipmaps, highQuality);
            Named(texture, name, usage);
            var textures = TexturesOf(file);
            textures.Add(texture);
            file.TextureDict.BuildFromTextureList(textures);
            return Inspect(file);
        }
    }

    public static IReadOnlyList<TextureInfo> Replace(
        CodeWalker.GameFiles.YtdFile file, int index, byte[] imageData, string fileName,
        string formatName, string usageName, bool mipmaps, bool highQuality)
    {
        lock (Gate)
        {
            var current = TextureAt(file, index);
            // Blank usage or format keeps the current texture's values, so a plain image swap
            // preserves how the slot was set up.
            var usage = string.IsNullOrWhiteSpace(usageName) ? current.Usage : ParseUsage(usageName);
            string format = string.IsNullOrWhiteSpace(formatName) ? TextureCodec.FormatName(current.Format) : formatName;
            var replacement = ImportTexture(imageData, fileName, format, usage, mipmaps, highQuality);
            // Identity is copied first; usage and name are then set explicitly so they win over
            // whatever was copied.
            TextureCodec.CopyIdentity(current, replacement);
            replacement.Usage = usage;
            // An unnamed original falls back to tex_<index>, the same label InfoAt shows.
            Named(replacement, current.Name ?? $"tex_{index}", usage);
            var textures = file.TextureDict!.Textures!.data_items.ToList();
            textures[index] = replacement;
            file.TextureDict.BuildFromTextureList(textures.Where(texture => texture is not null).ToList());
            return Inspect(file);
        }
    }

    public static byte[] PreviewPng(CodeWalker.GameFiles.YtdFile file, int index, int maxEdge)
    {
        lock (Gate)
        {
            var texture = TextureAt(file, index);
            using var image = TextureCodec.Decode(texture);
            // Only shrinks; a maxEdge of zero or less, or an image already within it, is saved at
            // full size.
            if (maxEdge > 0 && Math.Max(image.Width, image.Height) > maxEdge)
            {
                // Keeps the aspect ratio, e.g. 128x64 with maxEdge 32 gives scale 0.25 and a 32x16
                // preview; each side is at least 1.
                double scale = maxEdge / (double)Math.Max(image.Width, image.Height);
                int w = Math.Max(1, (int)Math.Round(image.Width * scale));
                int h = Math.Max(1, (int)Math.Round(image.Height * scale));
                image.Mutate(ctx => ctx.Resize(w, h));
            }
            using var stream = new MemoryStream();
            image.SaveAsPng(stream);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Works on a fresh copy opened from the original bytes, so edits made on an open YtdFile are
    /// not part of the result.
    /// </summary>
    public static ExportResult Export(
        byte[] original, string fileName, IReadOnlyList<int> indices, int target,
        bool highQuality, Action<ExportProgress>? progress, bool mipmaps = true)
    {
        lock (Gate)
        {
            var file = OpenUnlocked(original, fileName);
            var items = file.TextureDict?.Textures?.data_items;
            if (items is null || items.Length == 0) throw new InvalidDataException("الملف ما فيه صور.");
            // Out-of-range and duplicate indices are discarded silently; only an empty result is
            // an error.
            var selected = indices.Where(index => index >= 0 && index < items.Length).Distinct().ToArray();
            if (selected.Length == 0) throw new InvalidOperationException("حدد صور أول.");

            // Keeps only textures for which TextureFit.Fit returns a size; the rest are counted as
            // skipped in the result.
            var pending = new List<int>();
            foreach (int index in selected)
                if (items[index] is { } candidate && TextureFit.Fit(candidate.Width, candidate.Height, target).HasValue)
                    pending.Add(index);
            if (pending.Count == 0) throw new InvalidOperationException("الصور المحددة أصغر من الحجم الجديد، ما تحتاج تصغير.");

            // Step 0 is reported before any work, then each texture reports its 1-based step and
            // name before processing.
            progress?.Invoke(new ExportProgress(0, pending.Count, ""));
            var textures = items.ToList();
            var failed = new List<string>();
            int resized = 0;
            for (int step = 0; step < pending.Count; step++)
            {
                int index = pending[step];
                var texture = textures[index] ?? throw new InvalidDataException("الصورة فاضية.");
                progress?.Invoke(new ExportProgress(step + 1, pending.Count, texture.Name ?? ""));
                // Fit is taken again per texture, and a null size skips it without counting it as
                // a failure.
                var size = TextureFit.Fit(texture.Width, texture.Height, target);
                if (!size.HasValue) continue;
                try
                {
                    using Image<Rgba32> image = TextureCodec.Decode(texture);
                    // The original texture is passed along with the target size, giving Resize
                    // access to its source properties.
                    TextureCodec.Resize(image, size.Value.Width, size.Value.Height, texture);
                    var encoded = TextureCodec.Encode(image, texture.Format, highQuality, mipmaps);
                    TextureCodec.CopyIdentity(texture, encoded);
                    textures[index] = encoded;
                    resized++;
                }
                catch
                {
                    failed.Add(string.IsNullOrWhiteSpace(texture.Name) ? $"tex_{index}" : texture.Name);
                }
            }
            // The call fails as a whole only if not a single texture could be shrunk.
            if (resized == 0) throw new InvalidOperationException("ما قدرنا نصغّر الصور المحددة.");

            // Null slots are dropped when the dictionary is rebuilt.
            file.TextureDict!.BuildFromTextureList(textures.Where(texture => texture is not null).ToList());
            byte[] saved = file.Save();
            string stem = Path.GetFileNameWithoutExtension(fileName);
            if (string.IsNullOrWhiteSpace(stem)) stem = "textures";
            // The name is the source stem plus the aligned target, with "textures" standing in for
            // an empty stem; skipped is selected minus pending.
            return new ExportResult(saved, $"{stem}_{TextureFit.Align(target)}.ytd", original.Length, saved.Length, resized, selected.Length - pending.Count, failed);
        }
    }

    /// <summary>
    /// Builds a two-texture DXT5 dictionary with known pixels: a 128x64 red ramp named body_diff
    /// and a 32x32 flat blue square named keep_me.
    /// </summary>
    internal static byte[] CreateFixture()
    {
        lock (Gate)
        {
            RpfManager.IsGen9 = false;
            using Image<Rgba32> first = Fill(128, 64, (x, width) => new Rgba32((byte)Math.Round(x / (double)(width - 1) * 255), 12, 12, 255));
            using Image<Rgba32> second = Fill(32, 32, (_, _) => new Rgba32(12, 18, 230, 255));
            var textures = new List<CodeWalker.GameFiles.Texture>(2) { TextureCodec.Encode(first, CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT5, highQuality: false, mipmaps: true), TextureCodec.Encode(second, CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT5, highQuality: false, mipmaps: true) };
            textures[0].Name = "body_diff"; textures[0].NameHash = JenkHash.GenHash("body_diff");
            textures[1].Name = "keep_me"; textures[1].NameHash = JenkHash.GenHash("keep_me");
            var file = new CodeWalker.GameFiles.YtdFile { Name = "fixture.ytd", TextureDict = new CodeWalker.GameFiles.TextureDictionary() };
            file.TextureDict.BuildFromTextureList(textures);
            return file.Save();
        }
    }

    // Opens a YTD and reads one pixel of the named texture.
    internal static (byte R, byte G, byte B, byte A) Sample(byte[] ytd, string name, int x, int y)
    {
        lock (Gate)
        {
            // Name matching is case-insensitive, and a missing dictionary or name gives the same
            // error; out-of-range x or y is left to the image indexer.
            var dictionary = OpenUnlocked(ytd, "sample.ytd").TextureDict
                ?? throw new InvalidDataException("الصورة مو موجودة.");
            var texture = dictionary.Textures?.data_items?.FirstOrDefault(item => item is not null && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("الصورة مو موجودة.");
            using Image<Rgba32> image = TextureCodec.Decode(texture);
            var p = image[x, y];
            return (p.R, p.G, p.B, p.A);
        }
    }

    /// <summary>
    /// The callback receives the column and the row width, not the row index, so every row of the
    /// image is identical.
    /// </summary>
    static Image<Rgba32> Fill(int width, int height, Func<int, int, Rgba32> pixel)
    {
        var image = new Image<Rgba32>(width, height);
        image.ProcessPixelRows(access =>
        {
            for (int y = 0; y < access.Height; y++)
            {
                var row = access.GetRowSpan(y);
                for (int x = 0; x < row.Length; x++) row[x] = pixel(x, row.Length);
            }
        });
        return image;
    }

    /// <summary>
    /// Every index-based operation resolves its target here and fails the same way on a missing
    /// dictionary, an out-of-range index or an empty slot.
    /// </summary>
    static CodeWalker.GameFiles.Texture TextureAt(CodeWalker.GameFiles.YtdFile file, int index)
    {
        var items = file.TextureDict?.Textures?.data_items;
        if (items is null || index < 0 || index >= items.Length || items[index] is null)
            throw new InvalidDataException("الصورة مو موجودة.");
        return items[index];
    }

    /// <summary>
    /// Returns a new list without null slots, so callers can modify and rebuild from it without
    /// affecting the current array.
    /// </summary>
    static List<CodeWalker.GameFiles.Texture> TexturesOf(CodeWalker.GameFiles.YtdFile file) =>
        (file.TextureDict?.Textures?.data_items ?? Array.Empty<CodeWalker.GameFiles.Texture>()).Where(texture => texture is not null).ToList();

    /// <summary>
    /// Unnamed textures are labelled tex_&lt;index&gt;, and Bytes is 0 when a texture has no
    /// pixel data.
    /// </summary>
    static TextureInfo InfoAt(int index, CodeWalker.GameFiles.Texture texture) => new(
        Index: index,
        Name: string.IsNullOrWhiteSpace(texture.Name) ? $"tex_{index}" : texture.Name!,
        Width: texture.Width,
        Height: texture.Height,
        Format: TextureCodec.FormatName(texture.Format),
        Mips: texture.Levels,
        Bytes: texture.Data?.FullData?.Length ?? 0,
        Bucket: TextureFit.Bucket(texture.Width, texture.Height),
        Usage: texture.Usage.ToString());

    /// <summary>
    /// Recreates the dictionary from its own non-null textures, so in-place changes to name or
    /// usage are carried into the rebuilt structure.
    /// </summary>
    static void Rebuild(CodeWalker.GameFiles.YtdFile file)
    {
        (file.TextureDict ??= new CodeWalker.GameFiles.TextureDictionary()).BuildFromTextureList(TexturesOf(file));
    }

    /// <summary>
    /// The comparison ignores case, which matches CleanName lowering every name before it is
    /// stored.
    /// </summary>
    static void EnsureUnique(CodeWalker.GameFiles.YtdFile file, string name, int skipIndex)
    {
        var items = file.TextureDict?.Textures?.data_items ?? Array.Empty<CodeWalker.GameFiles.Texture>();
        for (int i = 0; i < items.Length; i++)
            if (i != skipIndex && items[i] is { } existing && string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("فيه صورة بنفس الاسم.");
    }

    static string CleanName(string raw)
    {
        // A null input is treated as empty and rejected on the next line.
        string name = (raw ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("اكتب اسم للصورة.");
        // Truncation happens before the character check, so only the first 64 characters are
        // validated and kept.
        if (name.Length > 64) name = name[..64];
        foreach (char c in name)
            if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-'))
                throw new InvalidOperationException("الاسم يقبل حروف إنجليزية وأرقام و _ و - فقط.");
        return name;
    }

    static CodeWalker.GameFiles.Texture Named(CodeWalker.GameFiles.Texture texture, string name, CodeWalker.GameFiles.TextureUsage usage)
    {
        JenkIndex.Ensure(name);
        texture.Name = name;
        texture.NameHash = JenkHash.GenHash(name);
        texture.Usage = usage;
        return texture;
    }

    /// <summary>
    /// Blank means DIFFUSE; any other text must match a TextureUsage member name, ignoring case.
    /// </summary>
    static CodeWalker.GameFiles.TextureUsage ParseUsage(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return CodeWalker.GameFiles.TextureUsage.DIFFUSE;
        return Enum.TryParse(raw.Trim(), ignoreCase: true, out CodeWalker.GameFiles.TextureUsage usage) ? usage : throw new InvalidOperationException("نوع الاستخدام مو معروف.");
    }

    /// <summary>
    /// With no format given, NORMAL textures default to ATI2 and everything else to DXT5; names are
    /// matched case-insensitively after trimming.
    /// </summary>
    static CodeWalker.GameFiles.TextureFormat ParseFormat(string? raw, CodeWalker.GameFiles.TextureUsage usage)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return usage == CodeWalker.GameFiles.TextureUsage.NORMAL ? CodeWalker.GameFiles.TextureFormat.D3DFMT_ATI2 : CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT5;
        return raw.Trim().ToUpperInvariant() switch
        {
            "DXT1" => CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT1,
            "DXT3" => CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT3,
            "DXT5" => CodeWalker.GameFiles.TextureFormat.D3DFMT_DXT5,
            "ATI1" or "BC4" => CodeWalker.GameFiles.TextureFormat.D3DFMT_ATI1,
            "ATI2" or "BC5" => CodeWalker.GameFiles.TextureFormat.D3DFMT_ATI2,
            "BC7" => CodeWalker.GameFiles.TextureFormat.D3DFMT_BC7,
            "ARGB" or "A8R8G8B8" => CodeWalker.GameFiles.TextureFormat.D3DFMT_A8R8G8B8,
            "RGBA" or "A8B8G8R8" => CodeWalker.GameFiles.TextureFormat.D3DFMT_A8B8G8R8,
            _ => throw new InvalidOperationException("صيغة الصورة مو مدعومة.")
        };
    }

    /// <summary>
    /// Either the extension or the four-byte "DDS " signature is enough to treat the data as DDS.
    /// </summary>
    static bool LooksLikeDds(byte[] data, string fileName) =>
        fileName.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)
        || (data.Length >= 4 && data[0] == 'D' && data[1] == 'D' && data[2] == 'S' && data[3] == ' ');

    /// <summary>
    /// A DDS with a requested format is decoded to pixels and re-encoded like any other image, and
    /// non-DDS data goes through ImageSharp's format detection.
    /// </summary>
    static CodeWalker.GameFiles.Texture ImportTexture(
        byte[] imageData, string fileName, string formatName, CodeWalker.GameFiles.TextureUsage usage, bool mipmaps, bool highQuality)
    {
        // A DDS source with no requested format is taken over as-is.
        if (LooksLikeDds(imageData, fileName) && string.IsNullOrWhiteSpace(formatName))
        {
            var texture = DDSIO.GetTexture(imageData) ?? throw new InvalidDataException("ملف DDS ما انفتح.");
            texture.Usage = usage;
            return texture;
        }
        using Image<Rgba32> image = LooksLikeDds(imageData, fileName)
            ? TextureCodec.Decode(DDSIO.GetTexture(imageData) ?? throw new InvalidDataException("ملف DDS ما انفتح."))
            : Image.Load<Rgba32>(imageData);
        // Parsed only on the re-encode paths, so a bad format name never blocks a DDS taken over
        // as-is.
        var format = ParseFormat(formatName, usage);
        return TextureCodec.Encode(image, format, highQuality, mipmaps);
    }

    static CodeWalker.GameFiles.YtdFile OpenUnlocked(byte[] data, string name)
    {
        // Anything under 16 bytes or without this header value is rejected before the library ever
        // sees it.
        if (data.Length < 16 || BitConverter.ToUInt32(data, 0) != 0x37435352) // RSC7
            throw new InvalidDataException("الملف مو بصيغة مورد اللعبة.");
        RpfManager.IsGen9 = false;
        var file = new CodeWalker.GameFiles.YtdFile { Name = string.IsNullOrWhiteSpace(name) ? "textures.ytd" : Path.GetFileName(name) };
        // Library errors that are already InvalidDataException pass through unchanged, and all
        // others are wrapped so that callers only need to handle one exception type.
        try { file.Load(data); }
        catch (InvalidDataException) { throw; }
        catch { throw new InvalidDataException("ما انفتح الملف. تأكد أنه سليم."); }
        // Guarantees a dictionary exists even for a resource that loaded without one, so later
        // edits can rebuild into it.
        file.TextureDict ??= new CodeWalker.GameFiles.TextureDictionary();
        return file;
    }
}
