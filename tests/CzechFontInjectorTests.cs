/*
 * Tests CzechFontInjector.Inject on a version 17 fonts.assets whose font is a MonoBehaviour with
 * only a root node in its type tree, so the tests write and read the font's fields at fixed byte
 * offsets. Setup builds the file, its atlas pages streamed from fonts.assets.resS, a glyphs folder
 * of czech_glyphs.json and raw bitmaps, and an empty classdata.tpk. ReadFont and AssertDrawn then
 * check the char and glyph tables and the atlas pixels. The cases cover glyphs drawn into free
 * rows, glyphs already present left alone, other pages untouched, base letters cloned when no page
 * has room, and a zero result with one log line when an input is missing.
 */
using System.Text.Json;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using GameFriend.Unity;
using static GameFriend.Tests.AssetsFileBuilder;

namespace GameFriend.Tests;

public class CzechFontInjectorTests
{
    private const int AtlasWidth = 64;
    private const long AtlasPathId = 1, FontPathId = 2, SecondPagePathId = 3;
    /// <summary>
    /// 28 + "Test SDF" (12) + 20 + two empty strings (4 each) + 20 + "Test" (8) + "Regular" (12
    /// with its pad) + point size (4) + 68 = 180.
    /// </summary>
    private const int GlyphTable = 180; // where Font's glyph count stands, after its names and point size

    /// <summary>A Czech glyph of czech_glyphs.json, its bitmap filled with Value.</summary>
    private record Glyph(int Unicode, int W, int H, byte Value);

    /// <summary>
    /// Each bitmap is filled with its own value, so AssetDrawn can tell whose pixels sit in a rect.
    /// </summary>
    private static readonly Glyph Aacute = new(225, 6, 5, 0xA1), Ccaron = new(269, 5, 7, 0xC2), Rcaron = new(345, 4, 4, 0xD3);

    /// <summary>
    /// Font "Test SDF": a glyph in rows 0 to 19 of its atlas and a char for each code point. With two
    /// pages, every second glyph is on the second page.
    /// </summary>
    private static byte[] Font(int pages, uint[] unicodes) => Data(w =>
    {
        w.Write(new byte[28]);
        WriteString(w, "Test SDF");
        w.Write(new byte[20]);
        WriteString(w, "");
        WriteString(w, "");
        w.Write(new byte[20]);
        WriteString(w, "Test");
        WriteString(w, "Regular");
        w.Write(74);
        w.Write(new byte[68]);
        w.Write(unicodes.Length);
        for (int i = 0; i < unicodes.Length; i++)
        {
            // Each glyph record takes 52 bytes, the step ReadFont uses: an index, five metric
            // floats, the rect as x, y, w, h, a scale, the atlas page and one more int.
            w.Write(i + 1);
            foreach (float metric in new[] { 8f, 10f, 0f, 10f, 9f }) w.Write(metric);
            // Glyph i sits at x 4 + 12i, y 0, 8 wide and 20 high, so the glyphs use rows 0 to 19;
            // glyph 2 starts at x 28.
            foreach (int r in new[] { 4 + 12 * i, 0, 8, 20 }) w.Write(r);
            w.Write(1f);
            // With two pages, glyphs 0 and 2 go on the first page and glyph 1 on the second.
            w.Write(i % pages);
            w.Write(0);
        }
        w.Write(unicodes.Length);
        for (int i = 0; i < unicodes.Length; i++)
        {
            // Each char record takes 16 bytes: a zero, the code point, the glyph index (i + 1, the
            // same as its glyph's) and a scale.
            w.Write(0);
            w.Write(unicodes[i]);
            w.Write(i + 1);
            w.Write(1f);
        }
        w.Write(pages);
        // References the first `pages` atlas textures by path id, each after a zero file id.
        foreach (long pathId in new[] { AtlasPathId, SecondPagePathId }[..pages])
        {
            w.Write(0);
            w.Write(pathId);
        }
        w.Write(new byte[3000]);
    });

    /// <summary>
    /// Writes fonts.assets (its atlas Texture2D pages streamed from fonts.assets.resS, and the font),
    /// the glyphs folder and classdata.tpk. The rows in use on the second page hold 0x55.
    /// </summary>
    private static string Setup(TempFolder t, int atlasHeight, uint[] fontChars, Glyph[] glyphs, int pages = 1)
    {
        var builder = new AssetsFileBuilder();
        int texture = builder.AddType((int)AssetClassID.Texture2D, new Node[] { new(0, "Texture2D", "Base") }
            .Concat(StringNode(1, "m_Name"))
            .Append(new(1, "int", "m_Width", 4)).Append(new(1, "int", "m_Height", 4))
            .Append(new(1, "StreamingInfo", "m_StreamData")).Append(new(2, "unsigned int", "offset", 4))
            .Append(new(2, "unsigned int", "size", 4)).Concat(StringNode(2, "path")));
        int behaviour = builder.AddType((int)AssetClassID.MonoBehaviour, new Node[] { new(0, "MonoBehaviour", "Base") });
        // Page p starts at p × pageSize in the .resS file; with 256 rows that is 64 × 256 = 16384
        // bytes per page.
        int pageSize = AtlasWidth * atlasHeight;
        foreach (var (pathId, name, page) in new[] { (AtlasPathId, "Test SDF Atlas", 0), (SecondPagePathId, "Test SDF Atlas 2", 1) }[..pages])
            builder.Add(pathId, texture, Data(w =>
            {
                WriteString(w, name);
                w.Write(AtlasWidth);
                w.Write(atlasHeight);
                w.Write((uint)(page * pageSize));
                w.Write((uint)pageSize);
                WriteString(w, "fonts.assets.resS");
            }));
        builder.Add(FontPathId, behaviour, Font(pages, fontChars));
        var resS = new byte[pages * pageSize];
        // Only the second page's rows 0 to 19, the rows its glyph uses, hold 0x55. The first page
        // stays all zero, so drawn pixels are its only nonzero bytes.
        if (pages == 2) resS.AsSpan(pageSize, AtlasWidth * 20).Fill(0x55);
        t.Write("fonts.assets.resS", resS);
        // The stub AssetsManager ignores class packages, but the missing-input case for
        // classdata.tpk expects the file to be present.
        t.Write("classdata.tpk", "");
        var meta = glyphs.Select(g => new Dictionary<string, object>
        {
            ["unicode"] = g.Unicode, ["metrics_w"] = g.W, ["metrics_h"] = g.H, ["bearingX"] = 0.5, ["bearingY"] = g.H,
            ["advance"] = g.W + 1, ["scale"] = 1.0, ["rect_w"] = g.W, ["rect_h"] = g.H, ["bitmap_file"] = $"{g.Unicode}.bin",
        });
        t.Write("glyphs/czech_glyphs.json", JsonSerializer.Serialize(new { glyphs = meta }));
        // Each bitmap is W × H raw bytes, one per pixel.
        foreach (var g in glyphs) t.Write($"glyphs/{g.Unicode}.bin", Enumerable.Repeat(g.Value, g.W * g.H).ToArray());
        return t.Write("fonts.assets", builder.Build(17));
    }

    private static int Inject(TempFolder t) =>
        CzechFontInjector.Inject(t.PathOf("fonts.assets"), t.PathOf("glyphs"), t.PathOf("classdata.tpk"), t.Log.Add);

    /// <summary>The patched font's char table (unicode to glyph index) and glyph rects (by glyph index).</summary>
    private static (Dictionary<uint, uint> chars, Dictionary<uint, int[]> rects) ReadFont(string assetsPath)
    {
        // Reads the raw object bytes, since the font's type tree has only its root node. UnloadAll
        // closes the file before the bytes are parsed.
        var am = new AssetsManager();
        var file = am.LoadAssetsFile(assetsPath, false).file;
        var info = file.AssetInfos.Single(i => i.PathId == FontPathId);
        file.Reader.Position = info.GetAbsoluteByteOffset(file);
        var raw = file.Reader.ReadBytes((int)info.ByteSize);
        am.UnloadAll();

        int p = GlyphTable;
        var rects = new Dictionary<uint, int[]>();
        int glyphCount = BitConverter.ToInt32(raw, p);
        // p starts on the glyph count, so a record's index is at p + 4 and its rect at p + 28.
        for (int i = 0; i < glyphCount; i++, p += 52)
            rects[BitConverter.ToUInt32(raw, p + 4)] = Enumerable.Range(0, 4).Select(k => BitConverter.ToInt32(raw, p + 28 + 4 * k)).ToArray();
        // After n glyphs, p is 180 + 52n; adding 4 lands on the char count, which sits after the
        // 4-byte glyph count and the records.
        p += 4;
        var chars = new Dictionary<uint, uint>();
        int charCount = BitConverter.ToInt32(raw, p);
        // Counted from the char count, a record's code point is at p + 8 and its glyph index at p
        // + 12.
        for (int i = 0; i < charCount; i++, p += 16)
            chars[BitConverter.ToUInt32(raw, p + 8)] = BitConverter.ToUInt32(raw, p + 12);
        return (chars, rects);
    }

    /// <summary>
    /// Asserts that each glyph's char points at a rect of the atlas that holds its own bitmap, and
    /// returns the font as ReadFont reads it.
    /// </summary>
    private static (Dictionary<uint, uint> chars, Dictionary<uint, int[]> rects) AssertDrawn(TempFolder t, params Glyph[] glyphs)
    {
        var (chars, rects) = ReadFont(t.PathOf("fonts.assets"));
        byte[] atlas = File.ReadAllBytes(t.PathOf("fonts.assets.resS"));
        foreach (var g in glyphs)
        {
            // Goes through the char's glyph index, so a char pointing at the wrong glyph fails
            // here. It then checks the rect's w and h and every pixel inside it, with pixels taken
            // from the first page at y × 64 + x.
            int[] rect = rects[chars[(uint)g.Unicode]];
            Assert.Equal(new[] { g.W, g.H }, rect[2..]);
            for (int y = rect[1]; y < rect[1] + g.H; y++)
                for (int x = rect[0]; x < rect[0] + g.W; x++)
                    Assert.Equal(g.Value, atlas[y * AtlasWidth + x]);
        }
        return (chars, rects);
    }

    [Fact]
    public void Inject_DrawsMissingGlyphsBelowUsedRows_AndAddsTheirRecords()
    {
        using var t = new TempFolder();
        // The font's a, c and s use rows 0 to 19 of a 256-row atlas.
        Setup(t, 256, new uint[] { 97, 99, 115 }, new[] { Aacute, Ccaron });

        Assert.Equal(1, Inject(t));

        var (chars, rects) = AssertDrawn(t, Aacute, Ccaron);
        // ReadFont adds chars in file order, so the new code points are expected after the old
        // ones.
        Assert.Equal(new uint[] { 97, 99, 115, 225, 269 }, chars.Keys);
        // á is expected at x 4, y 24, below the used rows 0 to 19.
        Assert.Equal(new[] { 4, 24 }, rects[chars[225]][..2]);
        Assert.Contains("FontInject: 1 injected + 0 cloned = 1 fonts patched", t.Log);
    }

    [Fact]
    public void Inject_GivesEachGlyphTheRectOfItsOwnBitmap_WhenAnEarlierGlyphIsPresent()
    {
        using var t = new TempFolder();
        // The font already has á, so only Č is drawn, and its char must still point at a rect
        // holding Č's own bitmap.
        Setup(t, 256, new uint[] { 97, 225, 99 }, new[] { Aacute, Ccaron });

        Assert.Equal(1, Inject(t));

        AssertDrawn(t, Ccaron);
    }

    [Fact]
    public void Inject_MeasuresEachAtlasPageByTheGlyphsOnIt()
    {
        using var t = new TempFolder();
        // With two pages, glyph 1 (c) lies on the second page, whose used rows hold 0x55.
        Setup(t, 256, new uint[] { 97, 99, 115 }, new[] { Aacute }, pages: 2);
        byte[] secondPage = File.ReadAllBytes(t.PathOf("fonts.assets.resS"))[(AtlasWidth * 256)..];

        Assert.Equal(1, Inject(t));

        AssertDrawn(t, Aacute);
        // The second page is expected to be unchanged byte for byte, so á has to land on the first
        // page.
        Assert.Equal(secondPage, File.ReadAllBytes(t.PathOf("fonts.assets.resS"))[(AtlasWidth * 256)..]);
    }

    [Fact]
    public void Inject_ClonesBaseLetters_WhenNoAtlasPageHasRoom()
    {
        using var t = new TempFolder();
        // With 128 rows, the test expects no page to have room, so nothing is drawn.
        Setup(t, 128, new uint[] { 97, 99, 115 }, new[] { Ccaron, Rcaron });

        Assert.Equal(1, Inject(t));

        var (chars, _) = ReadFont(t.PathOf("fonts.assets"));
        // Č is expected to share c's glyph. Ř gets no char, since the font has no r among a, c and
        // s.
        Assert.Equal(chars[99], chars[269]);
        Assert.False(chars.ContainsKey(345));
        Assert.All(File.ReadAllBytes(t.PathOf("fonts.assets.resS")), b => Assert.Equal(0, b));
        Assert.Contains("FontInject: 0 injected + 1 cloned = 1 fonts patched", t.Log);
    }

    [Theory]
    [InlineData("fonts.assets", "FontInject: assets file not found")]
    [InlineData("glyphs", "FontInject: glyphs dir not found, skipping")]
    [InlineData("glyphs/czech_glyphs.json", "FontInject: czech_glyphs.json not found, skipping")]
    [InlineData("classdata.tpk", "FontInject: classdata.tpk not found")]
    public void Inject_ReturnsZero_WhenAnInputIsMissing(string missing, string message)
    {
        using var t = new TempFolder();
        byte[] assets = File.ReadAllBytes(Setup(t, 256, new uint[] { 97 }, new[] { Ccaron }));
        // Removes the named input, a folder or a file, after Setup has written everything.
        if (Directory.Exists(t.PathOf(missing))) Directory.Delete(t.PathOf(missing), true);
        else File.Delete(t.PathOf(missing));

        Assert.Equal(0, Inject(t));

        // Exactly one log line is expected, and the assets file must be unchanged wherever it
        // still exists.
        Assert.Equal(new[] { message }, t.Log);
        if (File.Exists(t.PathOf("fonts.assets"))) Assert.Equal(assets, File.ReadAllBytes(t.PathOf("fonts.assets")));
    }
}
