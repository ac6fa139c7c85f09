/*
 * Calls the texture-dictionary store and engine directly: most tests open a lazily built fixture
 * into a fresh YtdSessionStore, pass an engine edit on session.File.File through store.Apply, then
 * read session.Textures, the Working bytes or a preview. Rule violations come back as
 * InvalidOperationException, while unreadable input and missing texture indexes come back as
 * InvalidDataException, and their messages are compared exactly. Png paints images whose colour
 * varies only by column, so a pixel check can tell the left edge from the right.
 */
using Belvonia.Tools.Core;
using Belvonia.Tools.Core.Clothes;
using Belvonia.Tools.Server;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Belvonia.Tools.Tests;

// The texture-dictionary jobs, called the way the /api/sessions handlers call the store and engine.
public class YtdTests
{
    // A dictionary made by the program itself: a 128x64 red ramp "body_diff" and a 32x32 blue "keep_me".
    static readonly Lazy<byte[]> Fixture = new(() =>
    {
        // The stem "Body_Diff" becomes "body_diff" in the dictionary; the red channel is x * 2, so
        // column 0 has R 0 and column 127 has R 254.
        var file = YtdEngine.Create("car.ytd");
        YtdEngine.Add(file, Png(128, 64, x => new Rgba32((byte)(x * 2), 12, 12, 255)), "Body_Diff.png", "", "DXT5", "", true, false);
        YtdEngine.Add(file, Png(32, 32, _ => new Rgba32(12, 18, 230, 255)), "keep_me.png", "", "", "", true, false);
        return YtdEngine.Commit(file);
    });

    /// <summary>
    /// Every row repeats the same column colours, so the image varies only along x.
    /// </summary>
    static byte[] Png(int width, int height, Func<int, Rgba32> column)
    {
        using var image = new Image<Rgba32>(width, height);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) image[x, y] = column(x);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    static (YtdSessionStore Store, YtdSession Session) OpenFixture()
    {
        var store = new YtdSessionStore();
        return (store, store.Open(Fixture.Value, "car.ytd"));
    }

    /// <summary>
    /// Single throws if the name is absent or appears twice, which also checks that names stay
    /// unique after an edit.
    /// </summary>
    static int IndexOf(YtdSession session, string name) => session.Textures.Single(t => t.Name == name).Index;

    static Rgba32 PixelAt(byte[] png, int x, int y)
    {
        using var image = Image.Load<Rgba32>(png);
        return image[x, y];
    }

    [Fact]
    public void New_StartsAnEmptyDictionaryThatSavesAndReopens()
    {
        var store = new YtdSessionStore();
        var session = store.Create("textures.ytd");

        Assert.Equal("textures.ytd", session.Name);
        Assert.Empty(session.Textures);
        Assert.False(session.Dirty);
        Assert.Empty(YtdEngine.Inspect(YtdEngine.Open(session.Working, session.Name)));
        // A name without an extension gets ".ytd" appended.
        Assert.Equal("skin.ytd", store.Create("skin").Name);
    }

    [Fact]
    public void Open_ListsEveryTextureWithItsSizeFormatAndMips()
    {
        var (store, session) = OpenFixture();

        Assert.Same(session, store.Find(session.Id));
        Assert.Equal(new[] { "body_diff", "keep_me" }, session.Textures.Select(t => t.Name).Order());
        var body = session.Textures.Single(t => t.Name == "body_diff");
        Assert.Equal((128, 64, "DXT5", "DIFFUSE", "small"), (body.Width, body.Height, body.Format, body.Usage, body.Bucket));
        // 128x64 down to 1x1 is eight levels; DXT5 holds 16 bytes per 4x4 block, at least one block a level.
        Assert.Equal(8, body.Mips);
        // Each level's bytes are its 4x4 block count times 16: 128x64 is 32x16 blocks, giving
        // 8192; 64x32 gives 2048; 32x16 gives 512; 16x8 gives 128; 8x4 gives 32; and 4x2, 2x1 and
        // 1x1 each round up to one block, giving 16.
        Assert.Equal(8192 + 2048 + 512 + 128 + 32 + 16 + 16 + 16, body.Bytes);
    }

    [Fact]
    public void Open_RefusesWhatIsNotAGameResource()
    {
        var store = new YtdSessionStore();
        // default(Rgba32) is transparent black, so this is a valid PNG that simply isn't a game
        // resource.
        var notRsc7 = Assert.Throws<InvalidDataException>(() => store.Open(Png(8, 8, _ => default), "car.ytd"));
        Assert.Equal("الملف مو بصيغة مورد اللعبة.", notRsc7.Message);
        // An empty upload is refused the same way.
        Assert.Equal(notRsc7.Message, Assert.Throws<InvalidDataException>(() => store.Open(Array.Empty<byte>(), "empty.ytd")).Message);
        // RSC7 magic followed by junk fails in the library, still as InvalidDataException, which
        // the open handler reports per file.
        var junk = new byte[64];
        // Only the first four bytes carry the magic; the other 60 stay zero.
        BitConverter.GetBytes(0x37435352u).CopyTo(junk, 0);
        Assert.Throws<InvalidDataException>(() => store.Open(junk, "bad.ytd"));
    }

    [Fact]
    public void Browse_GivesTheSnapshotAndCachedThumbnails()
    {
        var (store, session) = OpenFixture();
        int index = IndexOf(session, "body_diff");

        // An edge of 192 exceeds both sides, and the thumbnail stays at 128x64 rather than being
        // scaled up.
        var thumb = store.Preview(session, index, 192);
        using (var image = Image.Load<Rgba32>(thumb)) Assert.Equal((128, 64), (image.Width, image.Height));
        // Thumbnails are cached per index until an edit clears them.
        Assert.Same(thumb, store.Preview(session, index, 192));
        // Apply with any edit drops the cached thumbnails, so the next Preview returns a new
        // array.
        store.Apply(session, YtdEngine.SetUsage(session.File.File, index, "SPECULAR"));
        Assert.NotSame(thumb, store.Preview(session, index, 192));
        // A smaller edge keeps the aspect ratio.
        using (var small = Image.Load<Rgba32>(YtdEngine.PreviewPng(session.File.File, index, 32))) Assert.Equal((32, 16), (small.Width, small.Height));
    }

    [Fact]
    public void TextureExport_GivesAFullSizePngAndADdsOfTheTexture()
    {
        var (store, session) = OpenFixture();
        int index = IndexOf(session, "body_diff");

        // An edge of 0 asks for the full-size image.
        var png = store.Preview(session, index, 0);
        var left = PixelAt(png, 0, 10);
        var right = PixelAt(png, 127, 10);
        // The red ramp puts R near 254 on the right edge and near 0 on the left; after DXT5
        // compression, loose bounds stand in for exact values.
        Assert.True(right.R > 200 && left.R < 40 && right.B < 60, $"{left} {right}");

        var dds = YtdEngine.ExportDds(session.File.File, index);
        Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(dds, 0, 4));
        // The file opens in another DDS reader with the whole mip chain.
        using var stream = new MemoryStream(dds);
        using var read = Pfim.Dds.Create(stream, new Pfim.PfimConfig());
        // The assertion expects seven entries in MipMaps where Inspect reported eight levels for
        // the same texture.
        Assert.Equal((128, 64, 7), (read.Width, read.Height, read.MipMaps.Length));

        // The fixture has two textures, so index 7 does not exist; a missing index raises
        // InvalidDataException, not the InvalidOperationException used for rule violations.
        Assert.Equal("الصورة مو موجودة.", Assert.Throws<InvalidDataException>(() => YtdEngine.ExportDds(session.File.File, 7)).Message);
    }

    [Fact]
    public void Rename_LowersTheNameAndRefusesTakenOrBadNames()
    {
        var (store, session) = OpenFixture();
        int index = IndexOf(session, "body_diff");

        // The padding and capitals of " Paint_Main " are removed before the new name is checked
        // and stored.
        store.Apply(session, YtdEngine.Rename(session.File.File, index, " Paint_Main "));
        Assert.True(session.Dirty);
        Assert.Equal(new[] { "keep_me", "paint_main" }, session.Textures.Select(t => t.Name).Order());
        Assert.Contains(YtdEngine.Inspect(YtdEngine.Open(session.Working, "car.ytd")), t => t.Name == "paint_main");

        int renamed = IndexOf(session, "paint_main");
        // "KEEP_ME" clashes with "keep_me", so the clash is checked on the lowered name.
        Assert.Equal("فيه صورة بنفس الاسم.", Assert.Throws<InvalidOperationException>(() => YtdEngine.Rename(session.File.File, renamed, "KEEP_ME")).Message);
        Assert.Equal("الاسم يقبل حروف إنجليزية وأرقام و _ و - فقط.", Assert.Throws<InvalidOperationException>(() => YtdEngine.Rename(session.File.File, renamed, "paint main")).Message);
        // Renaming a texture to its own name is no conflict.
        YtdEngine.Rename(session.File.File, renamed, "paint_main");
    }

    [Fact]
    public void Usage_SetsTheFlagAndRefusesUnknownOnes()
    {
        var (store, session) = OpenFixture();
        int index = IndexOf(session, "keep_me");

        // Usage is matched regardless of case and stored upper-case.
        store.Apply(session, YtdEngine.SetUsage(session.File.File, index, "normal"));
        Assert.Equal("NORMAL", session.Textures.Single(t => t.Name == "keep_me").Usage);
        Assert.Equal("نوع الاستخدام مو معروف.", Assert.Throws<InvalidOperationException>(() => YtdEngine.SetUsage(session.File.File, index, "glossy")).Message);
    }

    [Fact]
    public void Delete_RemovesTheChosenTexturesAndNeedsAChoice()
    {
        var (store, session) = OpenFixture();

        // Index 9 does not exist and is passed over while the valid index is deleted; a list
        // holding only an out-of-range index, as below, is refused.
        store.Apply(session, YtdEngine.Delete(session.File.File, new[] { IndexOf(session, "body_diff"), 9 }));
        Assert.Equal("keep_me", Assert.Single(session.Textures).Name);
        Assert.Equal("حدد صور أول.", Assert.Throws<InvalidOperationException>(() => YtdEngine.Delete(session.File.File, new[] { -1 })).Message);
    }

    [Fact]
    public void Add_EncodesAnImageOrTakesADdsAsItIs()
    {
        var (store, session) = OpenFixture();

        // No name: the file stem, lower-cased. NORMAL without a format defaults to ATI2.
        store.Apply(session, YtdEngine.Add(session.File.File, Png(64, 64, _ => new Rgba32(128, 128, 255, 255)), "Rust_Cap.png", "", "", "NORMAL", true, false));
        var added = session.Textures.Single(t => t.Name == "rust_cap");
        Assert.Equal(("ATI2", "NORMAL", 7), (added.Format, added.Usage, added.Mips));

        // A DDS with no format asked for keeps its own format and levels.
        var dds = YtdEngine.ExportDds(session.File.File, IndexOf(session, "keep_me"));
        // A 32x32 source carries six levels, 32 down to 1, and the copy keeps them.
        store.Apply(session, YtdEngine.Add(session.File.File, dds, "copy.dds", "", "", "", true, false));
        var copy = session.Textures.Single(t => t.Name == "copy");
        Assert.Equal(("DXT5", 32, 6), (copy.Format, copy.Width, copy.Mips));

        // The name comes from the file stem, lowered, so "Keep_Me.dds" clashes with the existing
        // keep_me.
        Assert.Equal("فيه صورة بنفس الاسم.", Assert.Throws<InvalidOperationException>(() => YtdEngine.Add(session.File.File, dds, "Keep_Me.dds", "", "", "", true, false)).Message);
        // The name "other" is accepted, but "PNG" is no texture format the engine will encode.
        Assert.Equal("صيغة الصورة مو مدعومة.", Assert.Throws<InvalidOperationException>(() => YtdEngine.Add(session.File.File, dds, "x.dds", "other", "PNG", "", true, false)).Message);
        Assert.Equal(4, session.Textures.Count);
    }

    [Fact]
    public void Replace_SwapsThePixelsAndKeepsNameFormatAndUsage()
    {
        var (store, session) = OpenFixture();
        int index = IndexOf(session, "keep_me");
        // Usage is set first so the test can check that Replace keeps it.
        store.Apply(session, YtdEngine.SetUsage(session.File.File, index, "SPECULAR"));

        // With the first flag false, the 16x16 replacement keeps a single level, and the texture's
        // DXT5 format and SPECULAR usage stay.
        store.Apply(session, YtdEngine.Replace(session.File.File, index, Png(16, 16, _ => new Rgba32(20, 220, 20, 255)), "green.png", "", "", false, false));
        var info = session.Textures.Single(t => t.Name == "keep_me");
        Assert.Equal((16, "DXT5", "SPECULAR", 1), (info.Width, info.Format, info.Usage, info.Mips));
        var pixel = PixelAt(store.Preview(session, info.Index, 0), 8, 8);
        Assert.True(pixel.G > 200 && pixel.B < 40, pixel.ToString());

        Assert.Equal("الصورة مو موجودة.", Assert.Throws<InvalidDataException>(() => YtdEngine.Replace(session.File.File, 5, Png(4, 4, _ => default), "a.png", "", "", true, false)).Message);
    }

    [Fact]
    public void Save_GivesBytesThatReopenWithTheEdits()
    {
        var (store, session) = OpenFixture();
        store.Apply(session, YtdEngine.Rename(session.File.File, IndexOf(session, "keep_me"), "roof"));
        store.Apply(session, YtdEngine.SetUsage(session.File.File, IndexOf(session, "roof"), "NORMAL"));
        // With the first flag false the 8x8 decal also gets one level; DXT1 is asked for
        // explicitly and must survive the save.
        store.Apply(session, YtdEngine.Add(session.File.File, Png(8, 8, _ => new Rgba32(250, 250, 0, 255)), "decal.png", "", "DXT1", "", false, false));

        // What the save handler does under the session's lock.
        byte[] saved;
        // Original takes the Working bytes and Dirty is cleared together under Gate, so no edit
        // lands between the two.
        lock (session.Gate) { saved = session.Working; session.Original = saved; session.Dirty = false; }

        var reopened = store.Open(saved, "car.ytd");
        Assert.Equal(new[] { "body_diff", "decal", "roof" }, reopened.Textures.Select(t => t.Name).Order());
        Assert.Equal("NORMAL", reopened.Textures.Single(t => t.Name == "roof").Usage);
        var decal = reopened.Textures.Single(t => t.Name == "decal");
        Assert.Equal("DXT1", decal.Format);
        var pixel = PixelAt(store.Preview(reopened, decal.Index, 0), 3, 3);
        Assert.True(pixel.R > 230 && pixel.G > 230 && pixel.B < 30, pixel.ToString());
    }

    [Fact]
    public void Shrink_ExportsACopyWithTheBigTexturesDownsized()
    {
        var (_, session) = OpenFixture();
        var steps = new List<ExportProgress>();
        var all = session.Textures.Select(t => t.Index).ToArray();

        // Only textures wider or taller than 64 are resized: body_diff at 128x64 becomes 64x32,
        // and keep_me at 32x32 is kept, giving one of each.
        var result = YtdEngine.Export(session.Original, session.Name, all, 64, false, steps.Add);

        Assert.Equal(("car_64.ytd", 1, 1), (result.FileName, result.Resized, result.Kept));
        Assert.Empty(result.FailedNames);
        Assert.True(result.After < result.Before);
        // Progress counts only the textures that need resizing: one step before any work with an
        // empty name, then one per finished texture.
        Assert.Equal(new[] { new ExportProgress(0, 1, ""), new ExportProgress(1, 1, "body_diff") }, steps);
        var shrunk = YtdEngine.Inspect(YtdEngine.Open(result.Data, result.FileName));
        var body = shrunk.Single(t => t.Name == "body_diff");
        // The resized texture keeps DXT5, and its mips are rebuilt: 64x32 down to 1x1 is seven
        // levels.
        Assert.Equal((64, 32, "DXT5", 7), (body.Width, body.Height, body.Format, body.Mips));
        Assert.Equal(32, shrunk.Single(t => t.Name == "keep_me").Width);

        // At 256 neither texture exceeds the limit, so nothing would change and the export is
        // refused.
        Assert.Equal("الصور المحددة أصغر من الحجم الجديد، ما تحتاج تصغير.",
            Assert.Throws<InvalidOperationException>(() => YtdEngine.Export(session.Original, session.Name, all, 256, false, null)).Message);
        // Index 40 matches no texture, which gets the same message as Delete given only -1.
        Assert.Equal("حدد صور أول.", Assert.Throws<InvalidOperationException>(() => YtdEngine.Export(session.Original, session.Name, new[] { 40 }, 64, false, null)).Message);
    }

    [Fact]
    public void Close_AndEviction_EndTheSession()
    {
        var (store, session) = OpenFixture();
        store.Remove(session.Id);
        // Every edit handler answers 404 "الجلسة انتهت…" when Find comes back empty.
        Assert.Null(store.Find(session.Id));

        // Past 16 open dictionaries the oldest is dropped.
        var first = store.Create("a");
        // The pause sets first's open time apart from the sixteen that follow, so it is the oldest
        // when the store passes its limit.
        Thread.Sleep(5);
        for (int i = 0; i < 16; i++) store.Create("n" + i);
        Assert.Null(store.Find(first.Id));
    }

    [Fact]
    public void FitBakeYtd_BakesOneDiffuseNamedAfterTheStem()
    {
        // The surrounding spaces are trimmed from the stem before it becomes the texture name.
        var ytd = FitYtdBake.BakeDiffuse(" p_head_diff_000_a ", Png(32, 32, _ => new Rgba32(200, 40, 40, 255)));

        var texture = Assert.Single(YtdEngine.Inspect(YtdEngine.Open(ytd, "p_head_diff_000_a.ytd")));
        Assert.Equal(("p_head_diff_000_a", "DXT5", "DIFFUSE", 32), (texture.Name, texture.Format, texture.Usage, texture.Width));
        Assert.Single(YtdEngine.Inspect(YtdEngine.Open(FitYtdBake.BakeDiffuse("hat_diff", FitYtdBake.PlaceholderPng()), "hat_diff.ytd")));
        // Four zero bytes decode as no image, and the bake raises InvalidDataException rather than
        // writing an empty dictionary.
        Assert.Throws<InvalidDataException>(() => FitYtdBake.BakeDiffuse("hat_diff", new byte[4]));
    }
}
