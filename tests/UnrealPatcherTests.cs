/*
 * Tests for UnrealPatcher's Install and Uninstall, plus a table showing how the Unreal and Unity
 * patchers' CanHandle split configs between them. PakConfig is shared by the install and uninstall
 * tests: pak and utoc files go into the game's Paks folder, and extra_files go to paths relative
 * to the game root, with a backup of what they replace.
 */
using GameFriend.Unreal;

namespace GameFriend.Tests;

public class UnrealPatcherTests
{
    private const string PakConfig = """
        {"game":{"engine":"unreal"},
         "install":{"files":[{"source":"cz.pak","dest":"cz.pak"},{"source":"cz.utoc","dest":"cz.utoc"}],
                    "extra_files":[{"source":"subs.txt","dest":"Game/Subtitles/subs.txt"}]},
         "uninstall":{"restore_backup":["Game/Subtitles/subs.txt"]}}
        """;

    [Fact]
    public async Task Install_CopiesPaksIntoFoundPaksFolder_AndExtraFilesWithBackup()
    {
        using var t = new TempFolder();
        t.Write("pack/cz.pak", "pak");
        t.Write("pack/cz.utoc", "utoc");
        t.Write("pack/subs.txt", "české titulky");
        // PakConfig gives no paks_path, so Install must locate this empty Game/Content/Paks folder
        // itself.
        Directory.CreateDirectory(t.PathOf("game/Game/Content/Paks"));
        t.Write("game/Game/Subtitles/subs.txt", "english subtitles");

        var result = await new UnrealPatcher().Install(TempFolder.Config(PakConfig), t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        // Three files are counted here: the two paks and the extra subtitle file.
        Assert.Equal(new(true, 3, 0), result);
        Assert.Equal("pak", t.Read("game/Game/Content/Paks/cz.pak"));
        Assert.Equal("utoc", t.Read("game/Game/Content/Paks/cz.utoc"));
        Assert.Equal("české titulky", t.Read("game/Game/Subtitles/subs.txt"));
        Assert.Equal("english subtitles", t.Read("game/Game/Subtitles/subs.txt.backup"));
    }

    [Fact]
    public async Task Install_WithoutPaksFolder_Fails()
    {
        using var t = new TempFolder();
        t.Write("pack/cz.pak", "pak");
        Directory.CreateDirectory(t.PathOf("game"));

        // Only an empty game folder exists, so no Paks folder can be found.
        var result = await new UnrealPatcher().Install(TempFolder.Config(PakConfig), t.PathOf("pack"), t.PathOf("game"), t.Log.Add, _ => { });

        Assert.False(result.Success);
        Assert.Equal("Paks directory not found", result.Error);
    }

    [Fact]
    public async Task Uninstall_DeletesInstalledPaks_AndRestoresBackups()
    {
        using var t = new TempFolder();
        t.Write("game/MyGame/Paks/cz.pak", "pak");
        t.Write("game/MyGame/Paks/base.pak", "base");
        t.Write("game/Game/Subtitles/subs.txt", "české titulky");
        t.Write("game/Game/Subtitles/subs.txt.backup", "english subtitles");
        var config = TempFolder.Config(PakConfig);
        // paks_path is set after parsing, which makes uninstall look in MyGame/Paks. Only the
        // files named in install.files are removed there, so base.pak stays.
        config.Game.PaksPath = "MyGame/Paks";
        var patcher = new UnrealPatcher();

        var result = await patcher.Uninstall(config, t.PathOf("game"), t.Log.Add);

        Assert.Equal(new(true, 2), result);
        Assert.False(File.Exists(t.PathOf("game/MyGame/Paks/cz.pak")));
        Assert.True(File.Exists(t.PathOf("game/MyGame/Paks/base.pak")));
        Assert.Equal("english subtitles", t.Read("game/Game/Subtitles/subs.txt"));
        Assert.False(File.Exists(t.PathOf("game/Game/Subtitles/subs.txt.backup")));

        // A second uninstall has nothing to delete or restore, so it reports no success and a zero
        // count.
        var again = await patcher.Uninstall(config, t.PathOf("game"), t.Log.Add);
        Assert.Equal(new(false, 0), again);
    }

    /// <summary>
    /// An engine value decides on its own, and "Unity" matches regardless of case. Without an
    /// engine, paks_path selects Unreal even alongside data_folder, while data_folder or
    /// game_folder alone selects Unity. An unknown engine is rejected by both patchers.
    /// </summary>
    [Theory]
    [InlineData("""{"game":{"engine":"unreal"}}""", true, false)]
    [InlineData("""{"game":{"paks_path":"Game/Content/Paks"}}""", true, false)]
    [InlineData("""{"game":{"engine":"Unity"}}""", false, true)]
    [InlineData("""{"game":{"data_folder":"Game_Data"}}""", false, true)]
    [InlineData("""{"game":{"data_folder":"Game_Data","paks_path":"Paks"}}""", true, false)]
    [InlineData("""{"game":{"game_folder":"Game"}}""", false, true)]
    [InlineData("""{"game":{"game_folder":"Game","engine":"other"}}""", false, false)]
    public void CanHandle_ChoosesThePluginByEngineAndLayout(string json, bool unreal, bool unity)
    {
        var config = TempFolder.Config(json);
        Assert.Equal(unreal, new UnrealPatcher().CanHandle(config));
        Assert.Equal(unity, new GameFriend.Unity.UnityPatcher().CanHandle(config));
    }
}
