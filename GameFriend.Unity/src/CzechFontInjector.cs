/*
 * Adds a fixed set of extra glyphs to font assets inside a Unity assets file by editing the raw
 * bytes of each font MonoBehaviour and the texture pages in the companion .resS file. Inject
 * checks its inputs and loads glyph metrics and bitmaps from a JSON list. InjectInternal then
 * finds atlas textures, parses candidate fonts with ParseFont, measures the rows already used on
 * each atlas, and copies the bitmaps below that area on one page per name group. Each font gets
 * new glyph and character entries pointing at those rects through Rebuild; when no page is usable
 * or the rebuild fails, DoClone maps missing code points onto glyphs the font already has. Changed
 * fonts are written to a temporary file that replaces the original.
 */
using System.Text; using System.Text.Json;
using AssetsTools.NET; using AssetsTools.NET.Extra;

namespace GameFriend.Unity;

/// <summary>Inject/clone Czech glyphs into Unity TMP font assets. Patches resS atlas pages + font glyph_table + char_table + atlas tail.</summary>
public static class CzechFontInjector
{
    /// <summary>
    /// Keys are code points that may be missing from a font; values are code points whose existing
    /// glyph index DoClone reuses for the key. A missing code point with no key here, or whose
    /// value the font lacks, gets no entry.
    /// </summary>
    static readonly Dictionary<int, int> CloneMap = new()
    {
        [225]=97,[233]=101,[237]=105,[243]=111,[250]=117,[253]=121,[269]=99,[271]=100,
        [283]=101,[328]=110,[345]=114,[353]=115,[357]=116,[367]=117,[382]=122,
        [193]=65,[201]=69,[205]=73,[211]=79,[218]=85,[221]=89,[268]=67,[270]=68,
        [282]=69,[327]=78,[344]=82,[352]=83,[356]=84,[366]=85,[381]=90,
    };

    /// <summary>
    /// Returns the number of fonts patched. A missing input, an empty glyph list, or an exception
    /// from InjectInternal gives 0 after a log line; on an exception every loaded file is unloaded
    /// first, so the assets file is released.
    /// </summary>
    public static int Inject(string assetsPath, string glyphsDir, string classdataPath,
        Action<string> log)
    {
        if (!File.Exists(assetsPath)) { log("FontInject: assets file not found"); return 0; }
        if (!Directory.Exists(glyphsDir)) { log("FontInject: glyphs dir not found, skipping"); return 0; }
        var metaPath = Path.Combine(glyphsDir, "czech_glyphs.json");
        // The metadata must sit inside glyphsDir, because LoadGlyphs resolves each bitmap path
        // relative to that directory.
        if (!File.Exists(metaPath)) { log("FontInject: czech_glyphs.json not found, skipping"); return 0; }
        if (!File.Exists(classdataPath)) { log("FontInject: classdata.tpk not found"); return 0; }

        var czGlyphs = LoadGlyphs(glyphsDir, metaPath);
        if (czGlyphs.Count == 0) return 0;

        var am = new AssetsManager();
        try
        {
            return InjectInternal(am, assetsPath, czGlyphs, classdataPath, log);
        }
        catch (Exception ex)
        {
            am.UnloadAll();
            log($"FontInject ERROR: {ex.Message}");
            return 0;
        }
    }

    static int InjectInternal(AssetsManager am, string assetsPath, List<CzGlyph> czGlyphs, string classdataPath,
        Action<string> log)
    {
        var resSPath = assetsPath + ".resS";
        bool hasResS = File.Exists(resSPath);
        log($"FontInject: {czGlyphs.Count} Czech glyphs, resS={hasResS}");

        // The class package must be loaded before the class database can be picked from the file's
        // own Unity version, and GetBaseField needs that database to read Texture2D fields.
        am.LoadClassPackage(classdataPath);
        var inst = am.LoadAssetsFile(assetsPath, false);
        var af = inst.file;
        am.LoadClassDatabaseFromPackage(af.Metadata.UnityVersion);

        // Build atlas info map
        var atlases = new Dictionary<long, AtlasInfo>();
        // Groups atlas textures by StripName so fonts and pages meet on one key, e.g. "Foo SDF
        // Atlas 2" and the font "Foo SDF" both reduce to "Foo".
        var byStripped = new Dictionary<string, List<AtlasInfo>>();

        foreach (var info in af.AssetInfos)
        {
            if (info.TypeId != (int)AssetClassID.Texture2D) continue;
            // A texture whose fields cannot be read is ignored rather than aborting the scan.
            try
            {
                var tex = am.GetBaseField(inst, info);
                string name = tex["m_Name"].AsString;
                if (!name.Contains("Atlas")) continue;
                int w = tex["m_Width"].AsInt, h = tex["m_Height"].AsInt;
                if (w == 0 || h == 0) continue;
                var ai = new AtlasInfo { PathId = info.PathId, Name = name, Width = w, Height = h };
                // Stream data is optional; without it ResSSize stays 0 and the page is never
                // chosen as a target.
                try { var sd = tex["m_StreamData"]; ai.ResSSize = sd["size"].AsUInt; ai.ResSOffset = (long)sd["offset"].AsULong; }
                catch { }
                atlases[info.PathId] = ai;
                var stripped = StripName(name);
                if (!byStripped.ContainsKey(stripped)) byStripped[stripped] = new();
                byStripped[stripped].Add(ai);
            } catch { }
        }
        // With pages sorted by PathId, a tie in free height keeps the lowest PathId, since only a
        // strictly larger value replaces the best.
        foreach (var list in byStripped.Values) list.Sort((a, b) => a.PathId.CompareTo(b.PathId));

        // Parse TMP_FontAssets
        var fonts = new List<(AssetFileInfo afi, FontData fd, byte[] raw)>();
        foreach (var info in af.AssetInfos)
        {
            if (info.TypeId != (int)AssetClassID.MonoBehaviour || info.ByteSize < 3000) continue;
            // Fonts are read as raw bytes from the file reader, not through the type tree, because
            // ParseFont and Rebuild work on fixed byte offsets.
            af.Reader.Position = info.GetAbsoluteByteOffset(af);
            var raw = af.Reader.ReadBytes((int)info.ByteSize);
            var fd = ParseFont(raw, info.PathId);
            // Fonts whose name contains NotoSans or that already hold more than 1000 glyphs are
            // left out of patching.
            if (fd == null || fd.Name.Contains("NotoSans") || fd.GlyphCount > 1000) continue;
            var existing = new HashSet<uint>(fd.Chars.Select(c => c.Uni));
            // Keeps only fonts that lack at least one of the loaded glyphs.
            if (!czGlyphs.Any(g => !existing.Contains((uint)g.Unicode))) continue;
            fonts.Add((info, fd, raw));
        }
        if (fonts.Count == 0) { am.UnloadAssetsFile(assetsPath); log("FontInject: no fonts need Czech"); return 0; }

        // Next free Y per atlas
        var nextY = new Dictionary<long, int>();
        // Scans every font, including ones skipped above, so glyphs from any font sharing an atlas
        // count as used rows. Each glyph counts on the page of its atlas index; an index outside
        // the font's page list counts on its first page.
        foreach (var info in af.AssetInfos)
        {
            if (info.TypeId != (int)AssetClassID.MonoBehaviour || info.ByteSize < 3000) continue;
            try
            {
                af.Reader.Position = info.GetAbsoluteByteOffset(af);
                var fd2 = ParseFont(af.Reader.ReadBytes((int)info.ByteSize), info.PathId);
                if (fd2 == null || fd2.AtlasPathIds.Count == 0) continue;
                foreach (var g in fd2.Glyphs)
                {
                    long atlasPid = fd2.AtlasPathIds[(uint)g.AtlasIdx < (uint)fd2.AtlasPathIds.Count ? g.AtlasIdx : 0];
                    // The bottom edge of a glyph rect marks used rows, e.g. RY 300 and RH 40 mark
                    // rows up to 340.
                    int maxY = g.RY + g.RH;
                    if (!nextY.ContainsKey(atlasPid) || maxY > nextY[atlasPid]) nextY[atlasPid] = maxY;
                }
            } catch { }
        }

        // Maps each name group to the page with the most free rows below its used area, with the
        // row where new glyphs start.
        var atlasTarget = new Dictionary<string, (long pid, int startY)>();
        foreach (var kv in byStripped)
        {
            long bestPid = 0; int bestAvail = 0;
            foreach (var ai in kv.Value)
            {
                if (ai.ResSSize == 0) continue;
                int used = nextY.ContainsKey(ai.PathId) ? nextY[ai.PathId] : 0;
                int avail = ai.Height - used;
                if (avail > bestAvail) { bestAvail = avail; bestPid = ai.PathId; }
            }
            // A page qualifies only with stream data and at least 160 free rows; the start keeps a
            // 4-pixel gap, e.g. used up to 340 gives startY 344.
            if (bestPid > 0 && bestAvail >= 160)
            {
                int startY = (nextY.ContainsKey(bestPid) ? nextY[bestPid] : 0) + 4;
                atlasTarget[kv.Key] = (bestPid, startY);
            }
        }

        // The page with the most room below its start serves as the fallback for fonts whose name
        // group got no target.
        long mainPid = 0; int mainAvail = 0;
        foreach (var kv in atlasTarget) { int a = atlases[kv.Value.pid].Height - kv.Value.startY; if (a > mainAvail) { mainAvail = a; mainPid = kv.Value.pid; } }

        // Modify resS atlas pages — patch file directly
        var atlasRects = new Dictionary<long, Dictionary<int, (int rx, int ry, int rw, int rh)>>();
        // Without a .resS file the buffer stays zero-filled and nothing is written, but rects are
        // still laid out and recorded.
        FileStream? ws = hasResS ? new FileStream(resSPath, FileMode.Open, FileAccess.ReadWrite) : null;
        try
        {
            foreach (var kv in atlasTarget)
            {
                var (pid, startY) = kv.Value;
                var ai = atlases[pid];
                var resData = new byte[ai.ResSSize];
                if (ws != null) { ws.Seek(ai.ResSOffset, SeekOrigin.Begin); ws.Read(resData, 0, resData.Length); }

                // Packs glyphs into rows left to right with 4-pixel gaps; each new row starts
                // below the tallest glyph of the previous row.
                int px = 4, py = startY, rowMaxH = 0;
                var rects = new Dictionary<int, (int, int, int, int)>();
                foreach (var g in czGlyphs)
                {
                    if (g.Bitmap == null) continue;
                    // Wraps to a new row when the glyph plus gap passes the right edge, e.g. width
                    // 512, px 490 and RectW 20 give 514, so px resets to 4.
                    if (px + g.RectW + 4 > ai.Width) { px = 4; py += rowMaxH + 4; rowMaxH = 0; }
                    // Once one glyph does not fit vertically, it and every later glyph get no rect
                    // on this page.
                    if (py + g.RectH + 4 > ai.Height) break;
                    for (int r = 0; r < g.RectH; r++)
                        for (int c = 0; c < g.RectW; c++)
                        {
                            // One byte per pixel in row-major order, e.g. width 512 at row 344,
                            // column 4 gives index 176132; writes beyond the page data or bitmap
                            // are dropped.
                            int di = (py + r) * ai.Width + (px + c), si = r * g.RectW + c;
                            if (di < resData.Length && si < g.Bitmap.Length) resData[di] = g.Bitmap[si];
                        }
                    rects[g.Unicode] = (px, py, g.RectW, g.RectH);
                    if (g.RectH > rowMaxH) rowMaxH = g.RectH;
                    px += g.RectW + 4;
                }
                // The whole page region is written back at its stream offset, and only when at
                // least one glyph was placed.
                if (ws != null && rects.Count > 0) { ws.Seek(ai.ResSOffset, SeekOrigin.Begin); ws.Write(resData, 0, resData.Length); }
                // Rects are recorded even when empty; a font targeting such a page then adds no
                // glyphs.
                atlasRects[pid] = rects;
            }
        }
        finally { ws?.Dispose(); }

        int ok = 0, cloned = 0;
        foreach (var (afi, fd, orig) in fonts)
        {
            var existing = new HashSet<uint>(fd.Chars.Select(c => c.Uni));
            var missing = czGlyphs.Where(g => !existing.Contains((uint)g.Unicode)).ToList();
            if (missing.Count == 0) continue;
            var sn = StripName(fd.Name);
            long target = 0;
            // The font's own name group is preferred; the fallback page is used only when the
            // group has no target.
            if (atlasTarget.ContainsKey(sn) && atlasRects.ContainsKey(atlasTarget[sn].pid))
                target = atlasTarget[sn].pid;
            else if (mainPid > 0 && atlasRects.ContainsKey(mainPid))
                target = mainPid;

            if (target > 0)
            {
                var rects = atlasRects[target];
                // Metrics are multiplied by PointSize / 74, e.g. PointSize 37 gives 0.5; a zero or
                // negative size keeps them as stored.
                float scale = fd.PointSize > 0 ? fd.PointSize / 74.0f : 1.0f;
                // When the target page is not in the font's page list, the glyphs use the next
                // index and Rebuild appends the page.
                int atlasIdx = fd.AtlasPathIds.IndexOf(target);
                bool newAtlas = atlasIdx < 0;
                if (newAtlas) atlasIdx = fd.AtlasTexCount;
                // New glyph indices continue after the largest existing one, e.g. max 120 gives
                // 121, 122 and so on; a font with no glyphs starts at 1.
                int ni = fd.Glyphs.Count > 0 ? fd.Glyphs.Max(g => (int)g.Idx) + 1 : 1;
                var addG = new List<GlyphEntry>(); var addC = new List<CharEntry>();
                foreach (var g in missing)
                {
                    // Each letter takes the rect that holds its own bitmap. Letters that got no
                    // rect are not added.
                    if (!rects.TryGetValue(g.Unicode, out var rect)) continue;
                    var (rx, ry, rw, rh) = rect;
                    uint gidx = (uint)ni++;
                    addG.Add(new GlyphEntry { Idx=gidx, W=g.MetricsW*scale, H=g.MetricsH*scale,
                        BX=g.BearingX*scale, BY=g.BearingY*scale, Adv=g.Advance*scale,
                        RX=rx, RY=ry, RW=rw, RH=rh, Scl=g.Scale, AtlasIdx=atlasIdx });
                    addC.Add(new CharEntry { Uni=(uint)g.Unicode, GI=gidx, Scl=1f });
                }
                // The page PathId is passed only when it must be appended; -1 leaves the page
                // table untouched.
                var nd = Rebuild(orig, fd, addG, addC, newAtlas ? target : -1);
                // On success the font skips cloning; a null result falls through to DoClone.
                if (nd != null) { afi.SetNewData(nd); ok++; continue; }
            }
            var clonedData = DoClone(orig, fd, missing);
            if (clonedData != null) { afi.SetNewData(clonedData); cloned++; }
        }

        int total = ok + cloned;
        if (total > 0)
        {
            // Write via AssetsFileWriter
            var tmpPath = assetsPath + ".fontpatch";
            // The writer emits the file with every replacement set through SetNewData.
            using (var wr = new AssetsFileWriter(tmpPath)) af.Write(wr);
            // The file is unloaded before it is deleted so its handle is released.
            am.UnloadAssetsFile(assetsPath);
            File.Delete(assetsPath);
            File.Move(tmpPath, assetsPath);
            log($"FontInject: {ok} injected + {cloned} cloned = {total} fonts patched");
        }
        else
        {
            am.UnloadAssetsFile(assetsPath);
        }
        return total;
    }

    // --- Helpers ---
    static int A4(int p) => (p + 3) & ~3;
    /// <summary>
    /// Reads an Int32 length, then that many UTF-8 bytes, and aligns the position to 4. A bad
    /// length returns "" but still advances past the claimed bytes, clamped to the data end.
    /// </summary>
    static string RStr(byte[] d, ref int p)
    {
        if (p + 4 > d.Length) return "";
        int l = BitConverter.ToInt32(d, p); p += 4;
        if (l <= 0 || l > 50000 || p + l > d.Length) { if (l > 0) p = Math.Min(p + l, d.Length); p = A4(p); return ""; }
        var s = Encoding.UTF8.GetString(d, p, l); p += l; p = A4(p); return s;
    }
    /// <summary>
    /// Removes the listed suffixes, then trailing spaces and digits, e.g. "Foo SDF Atlas 2" becomes
    /// "Foo".
    /// </summary>
    static string StripName(string s)
    {
        s = s.Replace(" SDF_Lite", "").Replace(" SDF", "").Replace(" Outline", "").Replace(" Atlas", "");
        while (s.Length > 0 && (s[^1] == ' ' || char.IsDigit(s[^1]))) s = s[..^1];
        return s.Trim();
    }

    /// <summary>
    /// A glyph whose bitmap file is absent keeps a null Bitmap, so it gets no rect and can only be
    /// added through cloning.
    /// </summary>
    static List<CzGlyph> LoadGlyphs(string dir, string metaPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
        var list = new List<CzGlyph>();
        foreach (var g in doc.RootElement.GetProperty("glyphs").EnumerateArray())
        {
            var czg = new CzGlyph {
                Unicode=g.GetProperty("unicode").GetInt32(), MetricsW=(float)g.GetProperty("metrics_w").GetDouble(),
                MetricsH=(float)g.GetProperty("metrics_h").GetDouble(), BearingX=(float)g.GetProperty("bearingX").GetDouble(),
                BearingY=(float)g.GetProperty("bearingY").GetDouble(), Advance=(float)g.GetProperty("advance").GetDouble(),
                Scale=(float)g.GetProperty("scale").GetDouble(), RectW=g.GetProperty("rect_w").GetInt32(),
                RectH=g.GetProperty("rect_h").GetInt32(),
            };
            var bmPath = Path.Combine(dir, g.GetProperty("bitmap_file").GetString()!);
            if (File.Exists(bmPath)) czg.Bitmap = File.ReadAllBytes(bmPath);
            list.Add(czg);
        }
        return list;
    }

    /// <summary>
    /// Walks the data at fixed offsets and records where the glyph table, char table and tail start
    /// so Rebuild can splice there. It returns null for short data, a name without SDF or Font, an
    /// empty family, counts out of range, or any read error.
    /// </summary>
    static FontData? ParseFont(byte[] raw, long pathId)
    {
        if (raw.Length < 200) return null;
        try
        {
            int p = 28; var name = RStr(raw, ref p);
            if (string.IsNullOrEmpty(name) || (!name.Contains("SDF") && !name.Contains("Font"))) return null;
            p += 20; RStr(raw, ref p); RStr(raw, ref p); p += 20;
            var family = RStr(raw, ref p); RStr(raw, ref p);
            if (string.IsNullOrEmpty(family)) return null;
            // After the point size, 72 bytes are skipped to reach the glyph count.
            int pointSize = BitConverter.ToInt32(raw, p); p += 72;
            int glyphOff = p; int gc = BitConverter.ToInt32(raw, p); p += 4;
            // Each glyph record is 52 bytes; twelve fields are read and the last 4 bytes are not.
            if (gc < 0 || gc > 100000 || p + gc * 52 > raw.Length) return null;
            var glyphs = new List<GlyphEntry>(gc);
            for (int i = 0; i < gc; i++) { int o = p + i * 52;
                glyphs.Add(new GlyphEntry { Idx=BitConverter.ToUInt32(raw,o), W=BitConverter.ToSingle(raw,o+4),
                    H=BitConverter.ToSingle(raw,o+8), BX=BitConverter.ToSingle(raw,o+12), BY=BitConverter.ToSingle(raw,o+16),
                    Adv=BitConverter.ToSingle(raw,o+20), RX=BitConverter.ToInt32(raw,o+24), RY=BitConverter.ToInt32(raw,o+28),
                    RW=BitConverter.ToInt32(raw,o+32), RH=BitConverter.ToInt32(raw,o+36),
                    Scl=BitConverter.ToSingle(raw,o+40), AtlasIdx=BitConverter.ToInt32(raw,o+44) });
            }
            p += gc * 52;
            int charOff = p; int cc = BitConverter.ToInt32(raw, p); p += 4;
            // Each character record is 16 bytes.
            if (cc < 0 || cc > 100000 || p + cc * 16 > raw.Length) return null;
            var chars = new List<CharEntry>(cc);
            for (int i = 0; i < cc; i++) { int o = p + i * 16;
                chars.Add(new CharEntry { ET=BitConverter.ToInt32(raw,o), Uni=BitConverter.ToUInt32(raw,o+4),
                    GI=BitConverter.ToUInt32(raw,o+8), Scl=BitConverter.ToSingle(raw,o+12) });
            }
            p += cc * 16;
            int tailOff = p, atc = 0;
            var atIds = new List<long>();
            // The tail holds up to 20 page entries of 12 bytes, each with a PathId at byte 4; any
            // other count leaves the page list empty and AtlasTexCount 0.
            if (p + 4 <= raw.Length) { int t = BitConverter.ToInt32(raw, p);
                if (t >= 0 && t <= 20 && p + 4 + t * 12 <= raw.Length) { atc = t;
                    for (int i = 0; i < t; i++) atIds.Add(BitConverter.ToInt64(raw, p + 4 + i * 12 + 4)); }
            }
            return new FontData { PathId=pathId, Name=name, Family=family, PointSize=pointSize,
                GlyphTableOffset=glyphOff, GlyphCount=gc, CharTableOffset=charOff, CharCount=cc,
                Glyphs=glyphs, Chars=chars, TailOffset=tailOff, AtlasTexCount=atc, AtlasPathIds=atIds };
        } catch { return null; }
    }

    /// <summary>
    /// Copies the data up to the glyph table, writes the new count, the original records and the
    /// added ones, then the char table and the rest of the original. Returns null on any error.
    /// </summary>
    static byte[]? Rebuild(byte[] orig, FontData fd, List<GlyphEntry> addG, List<CharEntry> addC, long addAtlasPid)
    {
        try
        {
            using var ms = new MemoryStream(); using var w = new BinaryWriter(ms);
            w.Write(orig, 0, fd.GlyphTableOffset); w.Write(fd.GlyphCount + addG.Count);
            w.Write(orig, fd.GlyphTableOffset + 4, fd.GlyphCount * 52);
            foreach (var g in addG)
            {
                w.Write(g.Idx);
                w.Write(g.W);
                w.Write(g.H);
                w.Write(g.BX);
                w.Write(g.BY);
                w.Write(g.Adv);
                w.Write(g.RX);
                w.Write(g.RY);
                w.Write(g.RW);
                w.Write(g.RH);
                w.Write(g.Scl);
                w.Write(g.AtlasIdx);
                // Pads each added record to the 52 bytes ParseFont expects.
                w.Write(0);
            }
            var newU = new HashSet<uint>(addC.Select(c => c.Uni));
            // Existing characters with a code point being added are dropped, so the written count
            // must exclude them.
            int keep = fd.Chars.Count(c => !newU.Contains(c.Uni));
            w.Write(keep + addC.Count);
            foreach (var c in fd.Chars)
            {
                if (newU.Contains(c.Uni))
                {
                    continue;
                }
                
                w.Write(c.ET);
                w.Write(c.Uni);
                w.Write(c.GI);
                w.Write(c.Scl);
            }
            
            foreach (var c in addC)
            {
                w.Write(c.ET);
                w.Write(c.Uni);
                w.Write(c.GI);
                w.Write(c.Scl);
            }
            
            // Tracks the read position in the original data so the copy after the tail resumes at
            // the right byte.
            int ta = fd.TailOffset;
            if (addAtlasPid > 0)
            {
                w.Write(fd.AtlasTexCount + 1);
                ta += 4;
                w.Write(orig, ta, fd.AtlasTexCount * 12);
                ta += fd.AtlasTexCount * 12;
                // The appended entry is a zero Int32 then the PathId, matching the 12-byte layout
                // ParseFont reads.
                w.Write(0);
                w.Write(addAtlasPid);
                // After the entry it writes the old page count and bytes 1, 0, 0, 0, and skips the
                // same 8 original bytes so they are replaced rather than repeated.
                w.Write(fd.AtlasTexCount);
                ta += 4;
                w.Write((byte)1);
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write((byte)0);
                ta += 4;
            }
            
            if (ta < orig.Length) w.Write(orig, ta, orig.Length - ta);
            return ms.ToArray();
        } catch { return null; }
    }

    /// <summary>
    /// Adds only character entries that reuse an existing glyph index; returns null when nothing
    /// maps, so the font stays unchanged.
    /// </summary>
    static byte[]? DoClone(byte[] orig, FontData fd, List<CzGlyph> missing)
    {
        var uniGi = new Dictionary<uint, uint>();
        // With duplicate code points the last entry's glyph index wins.
        foreach (var c in fd.Chars) uniGi[c.Uni] = c.GI;
        var newC = new List<CharEntry>();
        foreach (var g in missing)
        { int src = CloneMap.ContainsKey(g.Unicode) ? CloneMap[g.Unicode] : 0;
          if (src > 0 && uniGi.ContainsKey((uint)src)) newC.Add(new CharEntry { Uni=(uint)g.Unicode, GI=uniGi[(uint)src], Scl=1f }); }
        return newC.Count > 0 ? Rebuild(orig, fd, new(), newC, -1) : null;
    }

    /// <summary>
    /// The offset fields are byte positions in the font's raw data, as found by ParseFont.
    /// </summary>
    class FontData { public long PathId; public string Name="",Family=""; public int PointSize, GlyphTableOffset, GlyphCount, CharTableOffset, CharCount, TailOffset, AtlasTexCount;
        public List<GlyphEntry> Glyphs = new(); public List<CharEntry> Chars = new(); public List<long> AtlasPathIds = new(); }
    class AtlasInfo { public long PathId; public string Name=""; public int Width, Height; public long ResSOffset; public uint ResSSize; }
    class CzGlyph { public int Unicode, RectW, RectH; public float MetricsW, MetricsH, BearingX, BearingY, Advance, Scale; public byte[]? Bitmap; }
    struct CharEntry { public int ET; public uint Uni, GI; public float Scl; }
    struct GlyphEntry { public uint Idx; public float W,H,BX,BY,Adv; public int RX,RY,RW,RH; public float Scl; public int AtlasIdx; }
}
