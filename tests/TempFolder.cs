using System.Text.Json;
using GameFriend.Core.Models;

namespace GameFriend.Tests;

/// <summary>A folder of its own for one test (a pack, a game), deleted afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public string Root { get; } = Directory.CreateTempSubdirectory("gamefriend-").FullName;
    public List<string> Log { get; } = new();

    public string PathOf(string relative) => Path.Combine(Root, relative);

    public string Write(string relative, string text) => Write(relative, System.Text.Encoding.UTF8.GetBytes(text));

    public string Write(string relative, byte[] data)
    {
        string path = PathOf(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(PathOf(relative));

    /// <summary>A pack's config, read from JSON with snake_case names as the loading program does.</summary>
    public static DatConfig Config(string json) => JsonSerializer.Deserialize<DatConfig>(json, Options)!;

    public void Dispose() => Directory.Delete(Root, true);
}
