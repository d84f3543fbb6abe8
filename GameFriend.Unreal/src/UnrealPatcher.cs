/*
 * Installs and removes patch files for Unreal games by copying files from an extracted temp
 * directory into the game's pak directory and, optionally, extra files relative to the game root.
 * Install and Uninstall resolve the pak directory the same way: the configured relative path
 * (default Content/Paks), then a fallback search if that directory is missing. Install overwrites
 * main files, backs up an existing extra-file target once as ".backup", and reports progress up to
 * 90 over the main files and then 100 at the end. Uninstall deletes either an explicit list or the
 * install targets, then restores the listed backups.
 */
using GameFriend.Core.Models;
using GameFriend.Core.Plugins;

namespace GameFriend.Unreal;

/// <summary>
/// Engine plugin for Unreal Engine games.
/// Installs .pak files.
/// Target: Content/Paks/ inside game directory.
/// </summary>
public class UnrealPatcher : IEnginePatcher
{
    public string EngineName => "Unreal Engine";

    public string[] SupportedFormats => new[] { "pak", "utoc", "prebuilt" };

    /// <summary>
    /// A set PaksPath alone is enough to claim the config, whatever Engine says.
    /// </summary>
    public bool CanHandle(DatConfig config)
    {
        if (string.Equals(config.Game.Engine, "unreal", StringComparison.OrdinalIgnoreCase))
            return true;

        // Auto-detect by paks_path field
        if (!string.IsNullOrEmpty(config.Game.PaksPath))
            return true;

        return false;
    }

    public Task<InstallResult> Install(DatConfig config, string tempDir, string gamePath,
        Action<string> log, Action<int> progress)
    {
        // Config paths use forward slashes, which are turned into the platform separator, so
        // "Content/Paks" becomes Content\Paks on Windows before being joined to gamePath.
        string paksRelative = config.Game.PaksPath ?? "Content/Paks";
        string paksDir = Path.Combine(gamePath, paksRelative.Replace('/', Path.DirectorySeparatorChar));

        // When the configured directory is missing, a directory found by the search replaces it
        // for every mapping below.
        if (!Directory.Exists(paksDir))
        {
            // Try to find Paks directory automatically
            string? found = FindPaksDirectory(gamePath);
            if (found != null)
            {
                paksDir = found;
                log($"Paks nalezeny: {found}");
            }
            else
            {
                log($"ERROR: Paks adresář nenalezen: {paksDir}");
                // The install fails before any file is touched, reporting 0 installed and 1
                // failed.
                return Task.FromResult(new InstallResult(false, 0, 1, "Paks directory not found"));
            }
        }

        var files = config.Install.Files;
        // Only main files are counted here; extras are added later so the summary line covers
        // both.
        int total = files.Count;
        int installed = 0;
        int failed = 0;

        log($"Instaluji {total} souborů do Paks...");
        log($"Cíl: {paksDir}");
        log("");

        for (int i = 0; i < files.Count; i++)
        {
            var mapping = files[i];
            string sourcePath = Path.Combine(tempDir,
                mapping.Source.Replace('/', Path.DirectorySeparatorChar));
            string destPath = Path.Combine(paksDir,
                mapping.Dest.Replace('/', Path.DirectorySeparatorChar));

            try
            {
                // A missing source counts as a failure, and continue skips the progress call for
                // this item, so the next reported value jumps.
                if (!File.Exists(sourcePath))
                {
                    log($"WARNING: Zdrojový soubor chybí: {mapping.Source}");
                    failed++;
                    continue;
                }

                string? destDir = Path.GetDirectoryName(destPath);
                // Creating parent folders lets a Dest mapping contain subfolders under the pak
                // directory.
                if (destDir != null) Directory.CreateDirectory(destDir);

                // Copy pak file — overwrite existing
                File.Copy(sourcePath, destPath, overwrite: true);

                long size = new FileInfo(destPath).Length;
                log($"OK: {mapping.Dest} ({FormatSize(size)})");
                installed++;
            }
            catch (Exception ex)
            {
                log($"ERROR [{mapping.Dest}]: {ex.Message}");
                failed++;
            }

            // Main files share 0–90 percent: with 4 files this reports 22, 45, 67, 90. The loop
            // body runs only when total is above zero, so the division never sees zero.
            progress((int)(((i + 1) * 90.0) / total));
        }

        // Install extra files (subtitles, etc.)
        var extras = config.Install.ExtraFiles;
        if (extras != null && extras.Count > 0)
        {
            log("");
            log($"Instaluji {extras.Count} extra souborů (titulky, data)...");
            // Extra files report no progress of their own; the bar jumps from 90 to 100 after
            // them.
            total += extras.Count;

            // Extra files are relative to game path, not paks dir
            foreach (var mapping in extras)
            {
                string sourcePath = Path.Combine(tempDir,
                    mapping.Source.Replace('/', Path.DirectorySeparatorChar));
                string destPath = Path.Combine(gamePath,
                    mapping.Dest.Replace('/', Path.DirectorySeparatorChar));

                try
                {
                    if (!File.Exists(sourcePath))
                    {
                        log($"WARNING: Zdrojový soubor chybí: {mapping.Source}");
                        failed++;
                        continue;
                    }

                    string? destDir = Path.GetDirectoryName(destPath);
                    if (destDir != null) Directory.CreateDirectory(destDir);

                    // Backup original before overwriting (first time only)
                    if (File.Exists(destPath))
                    {
                        // A backup is made only when none exists yet, so a reinstall keeps the
                        // first original rather than backing up an already patched file.
                        var backupPath = destPath + ".backup";
                        if (!File.Exists(backupPath))
                        {
                            File.Copy(destPath, backupPath, overwrite: false);
                            log($"Záloha: {mapping.Dest} → .backup");
                        }
                    }

                    File.Copy(sourcePath, destPath, overwrite: true);
                    long size = new FileInfo(destPath).Length;
                    log($"OK: {mapping.Dest} ({FormatSize(size)})");
                    installed++;
                }
                catch (Exception ex)
                {
                    log($"ERROR [{mapping.Dest}]: {ex.Message}");
                    failed++;
                }
            }
        }

        progress(100);
        log("");
        log($"Nainstalováno: {installed}/{total} souborů");

        // Success needs only one installed file, even if others failed; failed carries the count
        // of problems.
        return Task.FromResult(new InstallResult(installed > 0, installed, failed, null));
    }

    public Task<UninstallResult> Uninstall(DatConfig config, string gamePath, Action<string> log)
    {
        string paksRelative = config.Game.PaksPath ?? "Content/Paks";
        string paksDir = Path.Combine(gamePath, paksRelative.Replace('/', Path.DirectorySeparatorChar));

        if (!Directory.Exists(paksDir))
        {
            string? found = FindPaksDirectory(gamePath);
            if (found != null) paksDir = found;
            else
            {
                log("ERROR: Paks adresář nenalezen");
                return Task.FromResult(new UninstallResult(false, 0, "Paks directory not found"));
            }
        }

        int removed = 0;

        // An explicit Delete list takes precedence; otherwise the main install targets are
        // removed. Both are resolved against the pak directory, and extra files are not deleted by
        // either branch.
        if (config.Uninstall?.Delete != null)
        {
            foreach (string filePath in config.Uninstall.Delete)
            {
                string fullPath = Path.Combine(paksDir, filePath.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                    log($"Smazáno: {filePath}");
                    removed++;
                }
            }
        }
        else
        {
            foreach (var mapping in config.Install.Files)
            {
                string fullPath = Path.Combine(paksDir, mapping.Dest.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                    log($"Smazáno: {mapping.Dest}");
                    removed++;
                }
            }
        }

        // Restore backed-up originals (relative to game path)
        int restored = 0;
        if (config.Uninstall?.RestoreBackup != null)
        {
            foreach (string filePath in config.Uninstall.RestoreBackup)
            {
                string fullPath = Path.Combine(gamePath, filePath.Replace('/', Path.DirectorySeparatorChar));
                string backupPath = fullPath + ".backup";
                if (File.Exists(backupPath))
                {
                    // The backup is copied back and then deleted, so a later install can take a
                    // fresh backup of the restored original.
                    File.Copy(backupPath, fullPath, overwrite: true);
                    File.Delete(backupPath);
                    log($"Obnoveno: {filePath}");
                    restored++;
                }
            }
        }

        // With nothing deleted and nothing restored, the patch is treated as not installed and a
        // failure with count 0 is returned.
        if (removed == 0 && restored == 0)
        {
            log("Žádné patch soubory nenalezeny — překlad není nainstalován.");
            return Task.FromResult(new UninstallResult(false, 0, null));
        }

        log($"Odinstalace dokončena ({removed} smazáno, {restored} obnoveno).");
        return Task.FromResult(new UninstallResult(true, removed + restored, null));
    }

    /// <summary>
    /// Search order is gamePath/Content/Paks, gamePath/Paks, then Content/Paks under each direct
    /// subdirectory; the first existing one wins. Any exception, such as an unreadable gamePath, is
    /// swallowed and yields null.
    /// </summary>
    private string? FindPaksDirectory(string gamePath)
    {
        try
        {
            // Check common Unreal layout: Game/Content/Paks
            string[] candidates = new[]
            {
                Path.Combine(gamePath, "Content", "Paks"),
                Path.Combine(gamePath, "Paks"),
            };
            foreach (string c in candidates)
                if (Directory.Exists(c)) return c;

            // Scan one level deep
            foreach (string sub in Directory.GetDirectories(gamePath))
            {
                string candidate = Path.Combine(sub, "Content", "Paks");
                if (Directory.Exists(candidate)) return candidate;
            }
        }
        catch { }
        return null;
    }

    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        // The F1 format follows the current culture, so 1536 bytes prints as "1.5 KB" or "1,5 KB",
        // and 1023 prints as "1023 B".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
