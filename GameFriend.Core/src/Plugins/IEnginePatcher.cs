using GameFriend.Core.Models;

namespace GameFriend.Core.Plugins;

/// <summary>
/// An engine plug-in: the loading program asks each one whether it can handle a pack's config,
/// then installs or uninstalls the pack through the first that can.
/// </summary>
public interface IEnginePatcher
{
    string EngineName { get; }
    string[] SupportedFormats { get; }
    bool CanHandle(DatConfig config);
    Task<InstallResult> Install(DatConfig config, string tempDir, string gamePath,
        Action<string> log, Action<int> progress);
    Task<UninstallResult> Uninstall(DatConfig config, string gamePath, Action<string> log);
}
