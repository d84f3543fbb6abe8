/*
 * Install and uninstall outcomes: success flag, file counts, optional error text.
 */
namespace GameFriend.Core.Models;

public record InstallResult(bool Success, int FilesInstalled, int FilesFailed, string? Error = null);

public record UninstallResult(bool Success, int FilesRemoved, string? Error = null);
