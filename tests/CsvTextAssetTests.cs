/*
 * Tests the csv_textasset install of UnityPatcher on a version 22 resources.assets holding three
 * TextAssets, each a name string and a script string. The success case expects only the TextAsset
 * whose name matches the config's text_asset, without regard to case, to receive the pack's CSV.
 * The whole file must then equal a fresh build holding that CSV, with the original kept beside it
 * as .backup. The failure cases expect a failed result, a logged error and the game file left as
 * it was, or still absent.
 */
using AssetsTools.NET;
using GameFriend.Unity;
using static GameFriend.Tests.AssetsFileBuilder;

namespace GameFriend.Tests;

public class CsvTextAssetTests
{
    /// <summary>
    /// The Czech letters take two UTF-8 bytes each, so the stored length has to be the byte count,
    /// not the character count.
    /// </summary>
    private const string Csv = "key,cs\nhello,ahoj ěščřžýáíé\n";

    private static byte[] TextAsset(string name, string script) => Data(w =>
    {
        WriteString(w, name);
        WriteString(w, script);
    });

    private static byte[] ResourcesAssets(string english)
    {
        var builder = new AssetsFileBuilder();
        int textAsset = builder.AddType((int)AssetClassID.TextAsset, new Node[] { new(0, "TextAsset", "Base") }
            .Concat(StringNode(1, "m_Name")).Concat(StringNode(1, "m_Script")));
        return builder.Add(1, textAsset, TextAsset("deDE", "key,de\nhello,hallo\n"))
            .Add(2, textAsset, TextAsset("enUS", english))
            .Add(-5, textAsset, TextAsset("frFR", "key,fr\n"))
            .Build(22);
    }

    /// <summary>
    /// With three dollar signs, the JSON's single braces stay literal and only the triple-braced
    /// holes are filled in.
    /// </summary>
    private static string Config(string textAsset, string csvSource) => $$$"""
        {"game":{"engine":"unity","data_folder":"Game_Data"},
         "install":{"format":"csv_textasset","text_asset":"{{{textAsset}}}","backup":true,
                    "files":[{"source":"readme.txt","dest":"readme.txt"},{"source":"{{{csvSource}}}","dest":"cs.csv"}]}}
        """;

    [Fact]
    public async Task Install_ReplacesTheNamedTextAsset_AndKeepsTheOtherObjects()
    {
        using var t = new TempFolder();
        t.Write("pack/cs.csv", Csv);
        t.Write("pack/other.csv", "not this one");
        byte[] original = ResourcesAssets("key,en\nhello,hello\n");
        string target = t.Write("game/Game_Data/resources.assets", original);

        var result = await new UnityPatcher().Install(TempFolder.Config(Config("ENUS", "cs.csv")),
            t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        // One file counts as installed. readme.txt is listed but not in the pack, and it is
        // expected to count as neither installed nor failed.
        Assert.Equal(new(true, 1, 0), result);
        Assert.Equal(ResourcesAssets(Csv), File.ReadAllBytes(target));
        Assert.Equal(original, File.ReadAllBytes(target + ".backup"));
    }

    [Theory]
    [InlineData(false, "ENUS", "cs.csv", "ERROR: Soubor nenalezen")]
    [InlineData(true, "ENUS", "readme.txt", "ERROR: CSV soubor nenalezen v .dat balíčku")]
    [InlineData(true, "esES", "cs.csv", "ERROR: TextAsset 'esES' nenalezen v resources.assets")]
    public async Task Install_FailsAndLeavesTheFile_WhenTargetCsvOrTextAssetIsMissing(
        bool assetsExist, string textAsset, string csvSource, string error)
    {
        using var t = new TempFolder();
        t.Write("pack/cs.csv", Csv);
        t.Write("pack/readme.txt", "readme");
        byte[] original = ResourcesAssets("en");
        string target = t.PathOf("game/Game_Data/resources.assets");
        if (assetsExist) t.Write("game/Game_Data/resources.assets", original);

        var result = await new UnityPatcher().Install(TempFolder.Config(Config(textAsset, csvSource)),
            t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        // Each case expects one failure and nothing installed. The second case gives readme.txt as
        // the CSV's source, for which the expected error reports no CSV found.
        Assert.Equal(new(false, 0, 1), result);
        Assert.Contains(t.Log, line => line.StartsWith(error));
        if (assetsExist) Assert.Equal(original, File.ReadAllBytes(target));
        else Assert.False(File.Exists(target));
    }
}
