// A short example that does the part of the program that loads the plug-ins: it reads a pack's
// config, picks the plug-in that can handle it and installs or uninstalls the pack.
using System.Text.Json;
using GameFriend.Core.Models;
using GameFriend.Core.Plugins;
using GameFriend.Unity;
using GameFriend.Unreal;

const string Usage = "usage: install <config.json> <pack folder> <game folder> | uninstall <config.json> <game folder> | fontinject <file.assets> <glyphs folder> <classdata.tpk>";

if (args is ["fontinject", var assets, var glyphs, var classdata])
{
    int fonts = CzechFontInjector.Inject(assets, glyphs, classdata, Console.WriteLine);
    Console.WriteLine($"Fonts patched: {fonts}");
    return 0;
}
if (args is not (["install", _, _, _] or ["uninstall", _, _]))
{
    Console.Error.WriteLine(Usage);
    return 2;
}

var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var config = JsonSerializer.Deserialize<DatConfig>(File.ReadAllText(args[1]), options)!;
IEnginePatcher[] patchers = { new UnrealPatcher(), new UnityPatcher() };
var patcher = patchers.FirstOrDefault(p => p.CanHandle(config));
if (patcher == null)
{
    Console.Error.WriteLine("No plug-in can handle this config");
    return 1;
}
Console.WriteLine($"Engine: {patcher.EngineName}");

if (args[0] == "install")
{
    var result = await patcher.Install(config, args[2], args[3], Console.WriteLine, p => Console.WriteLine($"[{p}%]"));
    Console.WriteLine(result);
    return result.Success ? 0 : 1;
}
var removed = await patcher.Uninstall(config, args[2], Console.WriteLine);
Console.WriteLine(removed);
return removed.Success ? 0 : 1;
