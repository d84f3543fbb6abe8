namespace GameFriend.Core.Models;

/// <summary>
/// A translation pack's config, read from JSON with snake_case names (paks_path, data_folder, ...).
/// </summary>
public class DatConfig
{
    public GameInfo Game { get; set; } = new();
    public InstallInfo Install { get; set; } = new();
    public UninstallInfo? Uninstall { get; set; }
    public List<PatchAction>? Patches { get; set; }
}

public class GameInfo
{
    public string? Engine { get; set; }
    public string? PaksPath { get; set; }
    public string? DataFolder { get; set; }
    public string? GameFolder { get; set; }
}

public class InstallInfo
{
    public List<FileMapping> Files { get; set; } = new();
    public List<FileMapping>? ExtraFiles { get; set; }
    public string? Data { get; set; }
    public string? Format { get; set; }
    public string? Target { get; set; }
    public string? TextAsset { get; set; }
    public bool Backup { get; set; }
}

/// <summary>A file of the pack (Source) and where it goes in the game (Dest).</summary>
public class FileMapping
{
    public string Source { get; set; } = "";
    public string Dest { get; set; } = "";
}

public class UninstallInfo
{
    public List<string>? Delete { get; set; }
    public List<string>? RestoreBackup { get; set; }
}

/// <summary>A patch applied after the copy: language_register, xml_register or crc_zero.</summary>
public class PatchAction
{
    public string Type { get; set; } = "";
    public string? File { get; set; }
    public string? Language { get; set; }
    public string? Catalog { get; set; }
}
