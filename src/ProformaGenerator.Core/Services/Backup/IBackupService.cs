/*
 * Declares backup operations: synchronous reading and saving of preferences, and async creation,
 * validation and restore of backups. It also covers a scheduled run with its own result type,
 * retention pruning, and path-based backup and restore.
 */
using ProformaGenerator.Core.Models;

namespace ProformaGenerator.Core.Services;

public interface IBackupService
{
    BackupPreferences GetPreferences();

    void SavePreferences(BackupPreferences preferences);

    Task<string> CreateBackupAsync(CancellationToken cancellationToken = default);

    Task<BackupValidationResult> ValidateBackupAsync(
        string backupPath,
        CancellationToken cancellationToken = default);

    Task<RestoreBackupResult> RestoreBackupAsync(
        string backupPath,
        CancellationToken cancellationToken = default);

    Task<AutomaticBackupResult> RunAutomaticBackupIfDueAsync(CancellationToken cancellationToken = default);

    void EnforceRetention(string? folderPath = null);

    /// <summary>
    /// This method returns a string, while BackupAsync takes its destination path and returns
    /// nothing.
    /// </summary>
    Task<string> BackupToAppFolderAsync(CancellationToken cancellationToken = default);

    Task BackupAsync(string destinationPath, CancellationToken cancellationToken = default);

    Task RestoreAsync(string sourcePath, CancellationToken cancellationToken = default);
}
