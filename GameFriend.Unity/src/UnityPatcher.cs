using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using GameFriend.Core.Models;
using GameFriend.Core.Plugins;
using System;
using AssetsTools.NET;
using AssetsTools.NET.Extra;


namespace GameFriend.Unity;

/// <summary>
/// Unity engine patcher.
/// Supports standard file_copy and .dat specific patches:
/// - CRC zeroing in catalog.json (Language packs)
/// - Language.txt registration (Language packs)
/// - CommonSet.xml registration (Language packs)
/// </summary>
public class UnityPatcher : IEnginePatcher
{
    public string EngineName => "Unity";
    public string[] SupportedFormats => new[] { "file_copy", "i2", "tsv", "csv", "json", "unity_bundle", "csv_textasset" };

    public bool CanHandle(DatConfig config)
    {
        if (string.Equals(config.Game.Engine, "unity", StringComparison.OrdinalIgnoreCase))
            return true;

        // Without an engine name, a data folder and no Paks path are taken to mean a Unity layout.
        if (!string.IsNullOrEmpty(config.Game.DataFolder) && config.Game.PaksPath == null && config.Game.Engine == null)
            return true;

        if (!string.IsNullOrEmpty(config.Game.GameFolder) && config.Game.PaksPath == null && config.Game.Engine == null)
            return true;

        return false;
    }

    public Task<InstallResult> Install(DatConfig config, string tempDir, string gamePath,
        Action<string> log, Action<int> progress)
    {
        string dataFolder = DataFolder(config);
        string basePath = Path.Combine(gamePath, dataFolder);

        // === CSV TextAsset patching (AssetsTools.NET) ===
        if (string.Equals(config.Install.Format, "csv_textasset", StringComparison.OrdinalIgnoreCase))
        {
            return PatchCsvTextAsset(config, tempDir, gamePath, basePath, log, progress);
        }

        // === FILE COPY ===
        var files = config.Install.Files;
        int total = files.Count;
        int copied = 0, errors = 0;

        log($"Instaluji {total} souborů...");
        log($"Cíl: {basePath}");
        log("");

        for (int i = 0; i < total; i++)
        {
            var file = files[i];
            string src = Path.Combine(tempDir, file.Source.Replace('/', Path.DirectorySeparatorChar));
            string dst = Path.Combine(basePath, file.Dest.Replace('/', Path.DirectorySeparatorChar));

            try
            {
                // The destination is checked against the game root, not basePath, so a Dest may
                // point anywhere inside the game folder.
                if (!IsWithin(tempDir, src) || !IsWithin(gamePath, dst))
                {
                    log($"ERROR [{file.Dest}]: cesta mimo složku hry");
                    errors++;
                    continue;
                }

                if (!File.Exists(src))
                {
                    log($"WARNING: Zdrojový soubor chybí: {file.Source}");
                    errors++;
                    continue;
                }

                string? dir = Path.GetDirectoryName(dst);
                if (dir != null) Directory.CreateDirectory(dir);

                if (File.Exists(dst))
                {
                    // A backup is made only when none exists yet. This keeps the true original
                    // after the pack is installed again, because the backup is never overwritten
                    // with modded files.
                    string backup = dst + ".backup";
                    if (!File.Exists(backup))
                    {
                        File.Copy(dst, backup);
                        log($"Záloha: {Path.GetFileName(dst)}");
                    }
                }

                File.Copy(src, dst, overwrite: true);
                long size = new FileInfo(dst).Length;
                log($"OK: {file.Dest} ({FormatSize(size)})");
                copied++;
            }
            catch (Exception ex)
            {
                log($"ERROR [{file.Dest}]: {ex.Message}");
                errors++;
            }

            // The copy phase takes 0–70%, and patches and completion use the rest. An empty list
            // skips the loop, so there is no division by zero.
            progress((int)((i + 1) * 70.0 / total));
        }

        // Apply patches
        if (config.Patches != null && config.Patches.Count > 0)
        {
            log("");
            log("Aplikuji patche...");
            ApplyPatches(config.Patches, basePath, log);
        }

        progress(100);
        log("");
        log($"Nainstalováno: {copied}/{total} souborů");

        // A run counts as a success if at least one file was copied, even when others failed.
        return Task.FromResult(new InstallResult(copied > 0, copied, errors));
    }

    public Task<UninstallResult> Uninstall(DatConfig config, string gamePath, Action<string> log)
    {
        string dataFolder = DataFolder(config);
        string basePath = Path.Combine(gamePath, dataFolder);
        int removed = 0;

        if (config.Uninstall == null)
        {
            log("Žádné informace pro odinstalaci");
            return Task.FromResult(new UninstallResult(false, 0, "No uninstall info"));
        }

        // Delete installed files
        if (config.Uninstall.Delete != null)
        {
            foreach (string file in config.Uninstall.Delete)
            {
                string path = Path.Combine(basePath, file.Replace('/', Path.DirectorySeparatorChar));
                if (!IsWithin(gamePath, path))
                {
                    log($"Přeskočeno (mimo složku hry): {file}");
                    continue;
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                    log($"Smazáno: {file}");
                    removed++;
                }
            }
        }

        // Restore backups
        if (config.Uninstall.RestoreBackup != null)
        {
            foreach (string file in config.Uninstall.RestoreBackup)
            {
                string path = Path.Combine(basePath, file.Replace('/', Path.DirectorySeparatorChar));
                if (!IsWithin(gamePath, path))
                {
                    log($"Přeskočeno (mimo složku hry): {file}");
                    continue;
                }
                string backup = path + ".backup";
                if (File.Exists(backup))
                {
                    File.Copy(backup, path, overwrite: true);
                    File.Delete(backup);
                    log($"Obnoveno: {file}");
                    removed++;
                }
            }
        }

        // Restore backups from patches (e.g., Language.txt.backup, CommonSet.xml.backup)
        try
        {
            // The sweep runs after the explicit restores, which have already deleted their
            // backups, so each file is restored only once.
            foreach (string backup in Directory.GetFiles(basePath, "*.backup", SearchOption.AllDirectories))
            {
                // Strips the seven characters of ".backup", so "Language.txt.backup" restores to
                // "Language.txt". This sweep finds every leftover backup under the data folder,
                // not only the ones made by patches. A backup that fails is logged and the sweep
                // goes on.
                string original = backup[..^7]; // Remove .backup
                string rel = Path.GetRelativePath(basePath, original);
                try
                {
                    File.Copy(backup, original, overwrite: true);
                    File.Delete(backup);
                    log($"Obnoveno (patch): {rel}");
                    removed++;
                }
                catch (Exception ex)
                {
                    log($"ERROR [{rel}]: {ex.Message}");
                }
            }
        }
        catch { }

        log($"Odinstalace: {removed} akcí provedeno");
        return Task.FromResult(new UninstallResult(removed > 0, removed));
    }

    // =====================================================================
    // CSV TextAsset patching via AssetsTools.NET
    // =====================================================================

    private Task<InstallResult> PatchCsvTextAsset(DatConfig config, string tempDir, string gamePath,
        string basePath, Action<string> log, Action<int> progress)
    {
        string targetFile = config.Install.Target ?? "resources.assets";
        // Target m_Name is in config.Install.TextAsset (e.g. "enUS")
        string targetName = config.Install.TextAsset ?? "enUS";
        string targetPath = Path.Combine(basePath, targetFile);

        log($"CSV TextAsset patching: {targetFile}");
        log($"TextAsset: {targetName}");
        log($"Cíl: {targetPath}");
        log("");

        if (!IsWithin(gamePath, targetPath))
        {
            log($"ERROR: Cíl mimo složku hry: {targetFile}");
            return Task.FromResult(new InstallResult(false, 0, 1));
        }

        if (!File.Exists(targetPath))
        {
            log($"ERROR: Soubor nenalezen: {targetPath}");
            return Task.FromResult(new InstallResult(false, 0, 1));
        }

        // Find CSV source from install.files
        string? csvSourcePath = null;
        // Only the first .csv entry is used; any other files are ignored.
        foreach (var file in config.Install.Files)
        {
            if (file.Source.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            {
                csvSourcePath = Path.Combine(tempDir, file.Source.Replace('/', Path.DirectorySeparatorChar));
                break;
            }
        }

        if (csvSourcePath == null || !IsWithin(tempDir, csvSourcePath) || !File.Exists(csvSourcePath))
        {
            log("ERROR: CSV soubor nenalezen v .dat balíčku");
            return Task.FromResult(new InstallResult(false, 0, 1));
        }

        string newCsvData = File.ReadAllText(csvSourcePath, Encoding.UTF8);
        log($"CSV data: {newCsvData.Length} znaků");

        progress(10);

        // Backup original file
        if (config.Install.Backup)
        {
            string backupPath = targetPath + ".backup";
            if (!File.Exists(backupPath))
            {
                File.Copy(targetPath, backupPath);
                log($"Záloha: {Path.GetFileName(targetPath)} → .backup");
            }
            else
            {
                log($"Záloha již existuje");
            }
        }

        progress(20);

        // === Do the actual patching with AssetsTools.NET ===
        var am = new AssetsManager();
        try
        {
            // Load class package from embedded resource
            var asm = Assembly.GetExecutingAssembly();
            string? tpkResource = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("classdata.tpk", StringComparison.OrdinalIgnoreCase));

            if (tpkResource != null)
            {
                using var stream = asm.GetManifestResourceStream(tpkResource)!;
                am.LoadClassPackage(stream);
                log("Class database loaded");
            }

            // The class database can only be loaded after the file is opened, because it needs
            // that file's Unity version. Without the embedded tpk, reading relies on the file's
            // own type tree.
            var afile = am.LoadAssetsFile(targetPath, false);
            var assetsFile = afile.file;

            log($"TypeTree: {assetsFile.Metadata.TypeTreeEnabled}, Unity: {assetsFile.Metadata.UnityVersion}");

            if (tpkResource != null)
            {
                am.LoadClassDatabaseFromPackage(assetsFile.Metadata.UnityVersion);
                log($"Class DB for {assetsFile.Metadata.UnityVersion}");
            }

            progress(40);

            // Find TextAsset by m_Name
            bool patched = false;
            foreach (var assetInfo in assetsFile.GetAssetsOfType(AssetClassID.TextAsset))
            {
                // Read each TextAsset and check m_Name
                AssetTypeValueField? baseField = null;
                try
                {
                    baseField = am.GetBaseField(afile, assetInfo, AssetReadFlags.None);
                }
                catch (Exception ex)
                {
                    log($"  Skip PathID={assetInfo.PathId}: {ex.Message}");
                    continue;
                }

                if (baseField == null) continue;

                var nameField = baseField["m_Name"];
                if (nameField == null || nameField.IsDummy) continue;

                string name = nameField.AsString;

                // The name match ignores case, and only the first matching TextAsset is replaced.
                if (string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    // Found the target TextAsset!
                    log($"TextAsset '{name}' nalezen (size: {assetInfo.ByteSize} B)");

                    // Set new m_Script
                    baseField["m_Script"].AsString = newCsvData;

                    // Replace asset data
                    assetInfo.SetNewData(baseField);

                    patched = true;
                    log($"TextAsset '{name}' patchován ({newCsvData.Length} znaků)");
                    break;
                }
            }

            if (!patched)
            {
                log($"ERROR: TextAsset '{targetName}' nenalezen v {targetFile}");
                am.UnloadAll();
                return Task.FromResult(new InstallResult(false, 0, 1));
            }

            progress(60);

            // Write patched file
            string tempPath = targetPath + ".tmp";
            using (var writer = new AssetsFileWriter(tempPath))
            {
                assetsFile.Write(writer);
            }

            am.UnloadAll();

            progress(80);

            // Replace original with patched
            File.Delete(targetPath);
            File.Move(tempPath, targetPath);

            log("");
            log($"=== HOTOVO: {targetFile} patchován ===");

            progress(100);
            return Task.FromResult(new InstallResult(true, 1, 0));
        }
        catch (Exception ex)
        {
            log($"ERROR při patchování: {ex.Message}");
            am.UnloadAll();

            // Restore from backup
            string backupPath = targetPath + ".backup";
            if (File.Exists(backupPath))
            {
                // Restoring on error depends on a backup being there. If Backup is off and no
                // older backup exists, a partly replaced target is left as it is.
                try { File.Copy(backupPath, targetPath, true); log("Záloha obnovena po chybě"); } catch { }
            }

            return Task.FromResult(new InstallResult(false, 0, 1));
        }
    }

    // =====================================================================
    // Patches
    // =====================================================================

    private void ApplyPatches(List<PatchAction> patches, string basePath, Action<string> log)
    {
        foreach (var patch in patches)
        {
            try
            {
                switch (patch.Type)
                {
                    case "language_register":
                        PatchLanguageRegister(basePath, patch, log);
                        break;
                    case "xml_register":
                        PatchXmlRegister(basePath, patch, log);
                        break;
                    case "crc_zero":
                        PatchCrcZero(basePath, patch, log);
                        break;
                    default:
                        log($"Neznámý patch typ: {patch.Type}");
                        break;
                }
            }
            catch (Exception ex)
            {
                log($"Patch ERROR [{patch.Type}]: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Registers a new language in Language.txt.
    /// Format: single line with languages separated by ';'
    /// </summary>
    private void PatchLanguageRegister(string basePath, PatchAction patch, Action<string> log)
    {
        if (patch.File == null || patch.Language == null) return;

        string filePath = Path.Combine(basePath, patch.File.Replace('/', Path.DirectorySeparatorChar));
        if (!IsWithin(basePath, filePath))
        {
            log($"Language.txt: cesta mimo složku dat, přeskakuji");
            return;
        }
        if (!File.Exists(filePath))
        {
            log($"Language.txt: soubor nenalezen, přeskakuji");
            return;
        }

        // The trimmed content is written back, so trailing whitespace and newlines in the original
        // are lost.
        string content = File.ReadAllText(filePath, new UTF8Encoding(true)).Trim();

        // Check if language already registered
        if (content.Contains(patch.Language, StringComparison.OrdinalIgnoreCase))
        {
            log($"Language.txt: {patch.Language} již přítomen");
            return;
        }

        // Detect separator: semicolon (single-line) or newline (multi-line)
        string separator = content.Contains(';') && !content.Contains('\n') ? ";" : "\n";
        content = content + separator + patch.Language;

        // Backup
        string backup = filePath + ".backup";
        if (!File.Exists(backup))
            File.Copy(filePath, backup);

        File.WriteAllText(filePath, content, new UTF8Encoding(true));
        log($"Language.txt: {patch.Language} přidán");
    }

    /// <summary>
    /// Registers a new language in CommonSet.xml.
    /// Inserts a new &lt;Lang&gt; element after the last existing one.
    /// Code comes from patch action (stored in dat config), NOT from detection.
    /// </summary>
    private void PatchXmlRegister(string basePath, PatchAction patch, Action<string> log)
    {
        if (patch.File == null || patch.Language == null) return;

        string filePath = Path.Combine(basePath, patch.File.Replace('/', Path.DirectorySeparatorChar));

        if (!IsWithin(basePath, filePath))
        {
            log($"CommonSet.xml: cesta mimo složku dat, přeskakuji");
            return;
        }

        if (!File.Exists(filePath))
        {
            // If the configured path is missing, the first CommonSet.xml found anywhere under the
            // data folder is used. That file is not checked to lie inside the folder again.
            foreach (var dir in Directory.GetDirectories(basePath, "*", SearchOption.AllDirectories))
            {
                string candidate = Path.Combine(dir, "CommonSet.xml");
                if (File.Exists(candidate)) { filePath = candidate; break; }
            }
        }

        if (!File.Exists(filePath))
        {
            log($"CommonSet.xml: nenalezen, přeskakuji");
            return;
        }

        string content = File.ReadAllText(filePath, Encoding.UTF8);

        if (content.Contains($"<LangType>{patch.Language}</LangType>", StringComparison.OrdinalIgnoreCase))
        {
            log($"CommonSet.xml: {patch.Language} již registrován");
            return;
        }

        // Insert new <Lang> after the LAST existing one (indentation-agnostic)
        // Pattern: <Lang> ... <LangType>X</LangType> ... <SteamLangType>Y</SteamLangType> ... <LangValue>Z</LangValue> ... </Lang>
        string pattern = @"<Lang>\s*<LangType>[^<]+</LangType>\s*<SteamLangType>[^<]+</SteamLangType>\s*<LangValue>[^<]+</LangValue>\s*</Lang>";
        var matches = System.Text.RegularExpressions.Regex.Matches(content, pattern);

        if (matches.Count > 0)
        {
            // Inserting after the last match keeps the existing order and appends the new language
            // at the end of the list.
            var lastMatch = matches[^1];
            int insertPos = lastMatch.Index + lastMatch.Length;

            // Use code from patch action (set in dat config), NOT from detection
            string steamLang = patch.Language.ToLower();
            // The indentation and CRLF line breaks are fixed here. The value follows the
            // Menu_<code> pattern, and the Steam code is the code in lower case.
            string newLang = $"\r\n        <Lang>\r\n          <LangType>{patch.Language}</LangType>\r\n          <SteamLangType>{steamLang}</SteamLangType>\r\n          <LangValue>Menu_{patch.Language}</LangValue>\r\n        </Lang>";

            string backup = filePath + ".backup";
            if (!File.Exists(backup))
                File.Copy(filePath, backup);

            content = content.Insert(insertPos, newLang);
            File.WriteAllText(filePath, content, new UTF8Encoding(false));
            log($"CommonSet.xml: {patch.Language} registrován");
        }
        else
        {
            log($"CommonSet.xml: nepodařilo se najít místo pro vložení");
        }
    }

    /// <summary>
    /// Zeros CRC values in catalog.json (Addressables).
    /// m_ExtraDataString is Base64 of UTF-16LE string containing JSON.
    /// Each bundle has m_Crc and m_BundleSize values that must be patched.
    /// </summary>
    private void PatchCrcZero(string basePath, PatchAction patch, Action<string> log)
    {
        if (patch.Catalog == null) return;

        string catalogPath = Path.Combine(basePath, patch.Catalog.Replace('/', Path.DirectorySeparatorChar));
        if (!IsWithin(basePath, catalogPath))
        {
            log($"CRC patch: catalog mimo složku dat: {patch.Catalog}");
            return;
        }
        if (!File.Exists(catalogPath))
        {
            log($"CRC patch: catalog nenalezen: {patch.Catalog}");
            return;
        }

        // Backup
        string backup = catalogPath + ".backup";
        if (!File.Exists(backup))
        {
            File.Copy(catalogPath, backup);
            log($"CRC patch: záloha vytvořena");
        }

        // Collect ORIGINAL bundle sizes from .bundle.backup files (before modded versions replaced them)
        var origSizes = new Dictionary<string, long>();
        var moddedSizes = new Dictionary<string, long>(); // actual size of modded bundles
        try
        {
            foreach (var f in Directory.GetFiles(basePath, "*.bundle.backup", SearchOption.AllDirectories))
            {
                // Replace removes every ".backup" in the name, while the path on the next line
                // only drops the last seven characters.
                string name = Path.GetFileName(f).Replace(".backup", "");
                origSizes[name] = new FileInfo(f).Length;
                string modded = f[..^7];
                if (File.Exists(modded))
                    moddedSizes[name] = new FileInfo(modded).Length;
            }
        }
        catch { }

        // Without original sizes there is nothing to find the entries by, so the catalog is left
        // as it is. The backup made above stays in place anyway.
        if (origSizes.Count == 0)
        {
            log($"CRC patch: žádné .bundle.backup soubory - nelze určit originální velikosti");
            return;
        }

        // Detect catalog format
        if (catalogPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            PatchCrcZeroJson(catalogPath, backup, origSizes, moddedSizes, log);
        }
        else
        {
            // Binary catalog.bin - zero uint32 CRC values near bundle names
            PatchCrcZeroBin(catalogPath, origSizes, log);
        }
    }

    /// <summary>
    /// Patch catalog.json: decode Base64 → UTF-16LE → JSON → find m_Crc/m_BundleSize → re-encode.
    /// Sets m_Crc=0 and m_BundleSize to the modded bundle file size.
    /// </summary>
    private void PatchCrcZeroJson(string catalogPath, string backupPath,
        Dictionary<string, long> originalSizes, Dictionary<string, long> newSizes, Action<string> log)
    {
        // Always reads from the backup, so running this again starts from the untouched catalog
        // and the same values are matched. The copy made in PatchCrcZero must exist before this is
        // called.
        string backupContent = File.ReadAllText(backupPath, Encoding.UTF8);

        // Find m_ExtraDataString Base64 value
        var base64Match = System.Text.RegularExpressions.Regex.Match(
            backupContent, @"""m_ExtraDataString""\s*:\s*""([^""]+)""");

        if (!base64Match.Success)
        {
            log("CRC patch: m_ExtraDataString nenalezen v catalog.json");
            return;
        }

        string b64 = base64Match.Groups[1].Value;
        byte[] jsonBytes = Convert.FromBase64String(b64);

        // Decode UTF-16LE to string
        string json = Encoding.Unicode.GetString(jsonBytes);
        int patched = 0;

        // For each bundle, zero CRC and set size to the modded bundle size
        foreach (var (bundleName, originalSize) in originalSizes)
        {
            long newSize = newSizes.GetValueOrDefault(bundleName, originalSize);

            // Strategy: keep total JSON length constant using space padding (NO re-serialization!)
            // m_BundleSize appears right after m_Crc in the JSON
            // Pattern near a bundle entry: "m_Crc":<number>,...,"m_BundleSize":<number>,...

            // Find bundle size string (e.g., "m_BundleSize":7917086)
            string sizeStr = $"\"m_BundleSize\":{originalSize}";
            // A longer number that starts with the same digits is not this size.
            var sizeMatch = System.Text.RegularExpressions.Regex.Match(json, sizeStr + @"(?!\d)");
            int sizeIdx = sizeMatch.Success ? sizeMatch.Index : -1;

            if (sizeIdx >= 0)
            {
                // Find preceding m_Crc
                string crcBase = "\"m_Crc\":";
                // m_Crc is looked for only in the 200 characters before the size entry, and the
                // last hit before it is taken, so an earlier bundle's m_Crc is not chosen.
                int searchStart = Math.Max(0, sizeIdx - 200);
                int crcIdx = json.LastIndexOf(crcBase, sizeIdx, sizeIdx - searchStart + 1, StringComparison.Ordinal);

                if (crcIdx >= 0)
                {
                    int valStart = crcIdx + crcBase.Length;
                    int valEnd = json.IndexOf(',', valStart);

                    if (valEnd >= 0)
                    {
                        string crcValue = json.Substring(valStart, valEnd - valStart).Trim();
                        string oldCrcEntry = $"\"m_Crc\":{crcValue}";

                        // The zeroed CRC frees all but one of its digits for a new size that has
                        // more digits than the old one. A size that needs more room than that
                        // would change the JSON length, so the original size stays.
                        if ($"{newSize}".Length - $"{originalSize}".Length > crcValue.Length - 1) newSize = originalSize;
                        int grow = Math.Max(0, $"{newSize}".Length - $"{originalSize}".Length);

                        // Zero CRC with space padding (keeps total length constant)
                        string newCrcEntry = $"\"m_Crc\":0".PadRight(oldCrcEntry.Length - grow);
                        // Only the entry found near sizeIdx is changed, in place. Padding with
                        // spaces keeps the entry as long as before, less any digits the size
                        // takes, so the total decoded JSON length stays the same; for example
                        // "m_Crc":3141592653 (18 chars) becomes "m_Crc":0 followed by nine spaces.
                        json = json.Remove(crcIdx, oldCrcEntry.Length).Insert(crcIdx, newCrcEntry);
                        sizeIdx -= grow;

                        // Set size in-place with space padding (NO separate replace to avoid collision)
                        // Use original string for replacement, then pad result back to original length
                        string oldSizeEntry = $"\"m_BundleSize\":{originalSize}";
                        string newSizeEntry = $"\"m_BundleSize\":{newSize}".PadRight(oldSizeEntry.Length);
                        json = json.Remove(sizeIdx, oldSizeEntry.Length).Insert(sizeIdx, newSizeEntry);

                        log($"CRC patch: {bundleName} CRC={crcValue}→0 (padded), Size={originalSize}→{newSize}");
                        patched++;
                    }
                }
            }
        }

        if (patched > 0)
        {
            var newBytes = Encoding.Unicode.GetBytes(json);
            string newB64 = Convert.ToBase64String(newBytes);

            // Replace in original (non-backup) catalog
            string content = backupContent.Replace(b64, newB64);
            File.WriteAllText(catalogPath, content, new UTF8Encoding(false));
            log($"CRC patch: {patched} záznamů patchováno v catalog.json");
        }
        else
        {
            log("CRC patch: žádné CRC záznamy nenalezeny v catalog.json");
        }
    }

    /// <summary>
    /// Patch catalog.bin (binary format): find uint32 CRC values near bundle names, zero them.
    /// </summary>
    private void PatchCrcZeroBin(string catalogPath, Dictionary<string, long> originalSizes, Action<string> log)
    {
        byte[] data = File.ReadAllBytes(catalogPath);
        int patched = 0;

        // For each bundle size, find uint32 LE matching that size in binary, zero preceding CRC
        foreach (var (bundleName, size) in originalSizes)
        {
            // Sizes that don't fit in 32 bits can't match a uint32 field, so they are skipped.
            if (size > int.MaxValue) continue;
            byte[] sizeBytes = BitConverter.GetBytes((uint)size);

            int searchPos = 0;
            while (searchPos < data.Length - 4)
            {
                int idx = FindBytes(data, sizeBytes, searchPos);
                if (idx == -1) break;

                if (idx >= 4)
                {
                    uint prevVal = BitConverter.ToUInt32(data, idx - 4);
                    bool isPlaintext = true;
                    for (int i = 0; i < 4; i++)
                    {
                        var b = data[idx - 4 + i];
                        if (b < 32 || b > 126) { isPlaintext = false; break; }
                    }

                    // Needs a preceding value above 0x10000 whose four bytes are not all printable
                    // ASCII (32..126). This keeps small counters and name text from being taken
                    // for a CRC.
                    if (prevVal > 0x10000 && !isPlaintext)
                    {
                        // Zeroes both the CRC and the size field itself, eight bytes in all. Every
                        // match in the file counts, so equal sizes in unrelated places can be hit
                        // too.
                        data[idx - 4] = 0; data[idx - 3] = 0; data[idx - 2] = 0; data[idx - 1] = 0;
                        data[idx] = 0; data[idx + 1] = 0; data[idx + 2] = 0; data[idx + 3] = 0;
                        patched++;
                        log($"CRC patch: {bundleName} (CRC=0x{prevVal:X8}, size={size}) → zeroed");
                    }
                }

                // Moves forward one byte so overlapping matches are found as well.
                searchPos = idx + 1;
            }
        }

        if (patched > 0)
        {
            File.WriteAllBytes(catalogPath, data);
            log($"CRC patch: {patched} záznamů vynulováno");
        }
        else
        {
            log("CRC patch: žádné CRC záznamy nenalezeny");
        }
    }

    private static int FindBytes(byte[] data, byte[] pattern, int startIndex = 0)
    {
        if (pattern.Length == 0 || data.Length < pattern.Length) return -1;
        // A plain forward scan. The first index at or after startIndex is returned, or -1 if there
        // is none.
        for (int i = startIndex; i <= data.Length - pattern.Length; i++)
        {
            bool found = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (data[i + j] != pattern[j]) { found = false; break; }
            }
            if (found) return i;
        }
        return -1;
    }

    /// <summary>The data folder that Install writes to and Uninstall cleans: Install.Data first.</summary>
    private static string DataFolder(DatConfig config) =>
        config.Install.Data ?? config.Game.DataFolder ?? (config.Game.GameFolder + "_Data");

    private static bool IsWithin(string root, string path)
    {
        string fullRoot = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        string fullPath = Path.GetFullPath(path);
        string rel = Path.GetRelativePath(fullRoot, fullPath);
        // Returns false for any path that resolves to the root's parent or above, or to another
        // drive (a rooted relative path). The root itself counts as within.
        return rel != ".."
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(rel);
    }

    private static string FormatSize(long bytes)
    {
        // Uses binary units, so 1536 bytes shows as 1.5 KB.
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
