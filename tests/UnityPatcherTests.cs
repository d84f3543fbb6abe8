/*
 * Tests for UnityPatcher's Install and Uninstall. Each test builds a pack folder and a game folder
 * inside its own TempFolder, parses the config from snake_case JSON, and then checks the files
 * left on disk. Install tests cover copying with backups, refusal of paths that leave the pack or
 * data folder, language and XML registration patches, and CRC zeroing in JSON and binary catalogs.
 * Uninstall tests cover deletion, restoring backups and sweeping away leftover .backup files.
 * Every call passes t.Log.Add as the log sink and a callback that ignores its argument.
 */
using System.Text;
using GameFriend.Unity;

namespace GameFriend.Tests;

public class UnityPatcherTests
{
    [Fact]
    public async Task Install_CopiesFilesWithBackup_AndRefusesPathsOutside()
    {
        using var t = new TempFolder();
        t.Write("pack/a.txt", "český text");
        t.Write("pack/b.txt", "nový soubor");
        t.Write("outside.txt", "mimo balíček");
        t.Write("game/Game_Data/a.txt", "original");
        // Only the first two entries stay inside both folders. The third dest climbs two levels
        // out of Game_Data, and the fourth source leaves the pack.
        var config = TempFolder.Config("""
            {"game":{"engine":"unity","data_folder":"Game_Data"},
             "install":{"files":[{"source":"a.txt","dest":"a.txt"},{"source":"b.txt","dest":"Sub/b.txt"},
                                 {"source":"b.txt","dest":"../../evil.txt"},{"source":"../outside.txt","dest":"c.txt"}]}}
            """);
        var patcher = new UnityPatcher();

        var result = await patcher.Install(config, t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });
        // The second run must not replace a.txt.backup with the already translated text, because
        // the assertion below still expects "original".
        await patcher.Install(config, t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        // The result comes from the first run only, and records compare by value, so the success
        // flag and both counts must match exactly.
        Assert.Equal(new(true, 2, 2), result);
        Assert.Equal("český text", t.Read("game/Game_Data/a.txt"));
        Assert.Equal("original", t.Read("game/Game_Data/a.txt.backup"));
        Assert.Equal("nový soubor", t.Read("game/Game_Data/Sub/b.txt"));
        // Resolved from game/Game_Data, "../../evil.txt" would land directly in the temp root.
        Assert.False(File.Exists(t.PathOf("evil.txt")));
        // Nothing named c.txt appears, so the entry whose source escapes the pack is skipped
        // rather than copied.
        Assert.False(File.Exists(t.PathOf("game/Game_Data/c.txt")));
    }

    [Fact]
    public async Task Install_AppliesLanguageAndXmlRegistration()
    {
        using var t = new TempFolder();
        t.Write("pack/a.txt", "text");
        t.Write("game/Game_Data/Language.txt", "en;de\n");
        t.Write("game/Game_Data/StreamingAssets/Config/CommonSet.xml",
            "<Langs>\n  <Lang>\n    <LangType>en</LangType>\n    <SteamLangType>english</SteamLangType>\n    <LangValue>Menu_en</LangValue>\n  </Lang>\n</Langs>");
        var config = TempFolder.Config("""
            {"game":{"data_folder":"Game_Data"},"install":{"files":[{"source":"a.txt","dest":"a.txt"}]},
             "patches":[{"type":"language_register","file":"Language.txt","language":"cs"},
                        {"type":"xml_register","file":"CommonSet.xml","language":"CS"}]}
            """);

        await new UnityPatcher().Install(config, t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        // The language is appended to the separator list and the trailing newline is dropped,
        // while the backup keeps the original text; any leading byte order mark is tolerated.
        Assert.Equal("en;de;cs", t.Read("game/Game_Data/Language.txt").TrimStart('\uFEFF'));
        Assert.Equal("en;de\n", t.Read("game/Game_Data/Language.txt.backup"));
        string xml = t.Read("game/Game_Data/StreamingAssets/Config/CommonSet.xml");
        // The new entry uses CRLF line ends and deeper indentation. Its SteamLangType is the
        // configured "CS" lowercased, and its LangValue is "Menu_" plus the language.
        Assert.Contains("<LangType>CS</LangType>\r\n          <SteamLangType>cs</SteamLangType>\r\n          <LangValue>Menu_CS</LangValue>", xml);
        Assert.True(xml.IndexOf("<LangType>CS") > xml.IndexOf("<LangType>en"));
        Assert.Contains("CommonSet.xml: CS registrován", t.Log);
    }

    [Fact]
    public async Task Install_ZeroesBundleCrcInJsonAndBinaryCatalogs()
    {
        using var t = new TempFolder();
        t.Write("pack/a.txt", "text");
        // Each bundle's .backup has a different size from the current bundle: cz shrank from 1000
        // to 900 bytes and dd grew from 99 to 100.
        t.Write("game/Game_Data/aa/cz.bundle.backup", new byte[1000]);
        t.Write("game/Game_Data/aa/cz.bundle", new byte[900]);
        t.Write("game/Game_Data/aa/dd.bundle.backup", new byte[99]);
        t.Write("game/Game_Data/aa/dd.bundle", new byte[100]);
        string inner = """{"m_Hash":"ab","m_Crc":3141592653,"m_Timeout":0,"m_BundleName":"cz","m_BundleSize":1000,"m_ClearCache":false}"""
            + """{"m_Hash":"cd","m_Crc":271828,"m_BundleName":"dd","m_BundleSize":99,"m_ClearCache":false}""";
        string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(inner));
        t.Write("game/Game_Data/aa/catalog.json", $$"""{"m_LocatorId":"x","m_ExtraDataString":"{{b64}}"}""");
        // The binary catalog holds a nonzero CRC at offset 8, the value 1000 at offset 12 and a
        // marker byte 7 at offset 20.
        var bin = new byte[32];
        BitConverter.GetBytes(0xDEADBEEFu).CopyTo(bin, 8);
        BitConverter.GetBytes(1000u).CopyTo(bin, 12);
        bin[20] = 7;
        t.Write("game/Game_Data/aa/catalog.bin", bin);
        var config = TempFolder.Config("""
            {"game":{"data_folder":"Game_Data"},"install":{"files":[{"source":"a.txt","dest":"a.txt"}]},
             "patches":[{"type":"crc_zero","catalog":"aa/catalog.json"},{"type":"crc_zero","catalog":"aa/catalog.bin"}]}
            """);

        await new UnityPatcher().Install(config, t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        string catalog = t.Read("game/Game_Data/aa/catalog.json");
        string newB64 = System.Text.RegularExpressions.Regex.Match(catalog, "\"m_ExtraDataString\":\"([^\"]+)\"").Groups[1].Value;
        string json = Encoding.Unicode.GetString(Convert.FromBase64String(newB64));
        // The rewritten text must keep its exact length, so numbers are padded with spaces. For
        // cz, the ten digits of 3141592653 become "0" plus nine spaces, and 1000 becomes "900 ".
        Assert.Equal(inner.Length, json.Length);
        Assert.Contains("\"m_Crc\":0         ,", json);
        Assert.Contains("\"m_BundleSize\":900 ,", json);
        // For dd, the CRC's slack pays for the size growth: 271828 (six characters) becomes "0"
        // plus four spaces, and 99 becomes 100.
        Assert.Contains("\"m_Crc\":0    ,\"m_BundleName\":\"dd\",\"m_BundleSize\":100,", json);
        var expected = new byte[32];
        expected[20] = 7;
        // Offsets 8 and 12 are both zeroed, while byte 20 is left untouched.
        Assert.Equal(expected, File.ReadAllBytes(t.PathOf("game/Game_Data/aa/catalog.bin")));
        Assert.Equal(bin, File.ReadAllBytes(t.PathOf("game/Game_Data/aa/catalog.bin.backup")));
    }

    [Fact]
    public async Task Uninstall_WorksInTheDataFolderThatInstallUsed()
    {
        using var t = new TempFolder();
        t.Write("pack/cz.txt", "přidaný");
        // install.data is relative to the game root, and the delete entry "cz.txt" must resolve
        // inside that same folder on uninstall.
        var config = TempFolder.Config("""
            {"game":{"data_folder":"Game_Data"},"install":{"data":"Game_Data/StreamingAssets","files":[{"source":"cz.txt","dest":"cz.txt"}]},
             "uninstall":{"delete":["cz.txt"]}}
            """);
        var patcher = new UnityPatcher();
        await patcher.Install(config, t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        var result = await patcher.Uninstall(config, t.PathOf("game"), t.Log.Add);

        Assert.Equal(new(true, 1), result);
        Assert.False(File.Exists(t.PathOf("game/Game_Data/StreamingAssets/cz.txt")));
    }

    [Fact]
    public async Task Uninstall_DeletesRestoresAndSweepsLeftoverBackups()
    {
        using var t = new TempFolder();
        t.Write("game/Game_Data/cz.txt", "přidaný");
        t.Write("game/Game_Data/a.txt", "český");
        t.Write("game/Game_Data/a.txt.backup", "original");
        t.Write("game/Game_Data/Sub/Language.txt", "en;cs");
        t.Write("game/Game_Data/Sub/Language.txt.backup", "en");
        t.Write("game/keep.txt", "mimo data");
        // Only game_folder is given, yet the files under game/Game_Data are found.
        var config = TempFolder.Config("""
            {"game":{"game_folder":"Game"},
             "uninstall":{"delete":["cz.txt","../../keep.txt"],"restore_backup":["a.txt"]}}
            """);
        var patcher = new UnityPatcher();

        var result = await patcher.Uninstall(config, t.PathOf("game"), t.Log.Add);

        Assert.Equal(new(true, 3), result);
        Assert.False(File.Exists(t.PathOf("game/Game_Data/cz.txt")));
        Assert.Equal("original", t.Read("game/Game_Data/a.txt"));
        Assert.Equal("en", t.Read("game/Game_Data/Sub/Language.txt"));
        // Sub/Language.txt is not listed in restore_backup, yet it is restored from its leftover
        // backup, and no .backup file remains anywhere under game.
        Assert.Empty(Directory.GetFiles(t.PathOf("game"), "*.backup", SearchOption.AllDirectories));
        Assert.True(File.Exists(t.PathOf("game/keep.txt")));

        // A config with no uninstall section fails with an error message and a zero count.
        var nothing = await patcher.Uninstall(TempFolder.Config("""{"game":{"game_folder":"Game"}}"""), t.PathOf("game"), t.Log.Add);
        Assert.Equal(new(false, 0, "No uninstall info"), nothing);
    }
}
