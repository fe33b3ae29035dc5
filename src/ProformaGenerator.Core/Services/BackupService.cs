/*
 * Copies one SQLite database file to and from backup files in a configured folder, and validates,
 * schedules and prunes those copies. Operations that need the folder, count or schedule reload the
 * preferences from the store and normalize them, so settings saved between calls take effect at
 * once. Before any copy, the SQLite connection pools are cleared so idle pooled connections
 * release the file, and then the bytes are streamed directly. Restore validates the chosen file,
 * takes a safety copy of the live database, overwrites it and reports that a restart is needed.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ProformaGenerator.Core.Persistence;

namespace ProformaGenerator.Core.Services;

public sealed class BackupService : IBackupService
{
    public const string FilePrefix = "ProformaGenerator_Backup_";
    public const string SafetyPrefix = "ProformaGenerator_Safety_";

    /// <summary>
    /// Resolved to an absolute path once in the constructor, so later changes of the current
    /// directory do not move the target.
    /// </summary>
    private readonly string _databasePath;
    private readonly IBackupPreferencesStore _preferencesStore;

    public BackupService(string databasePath, IBackupPreferencesStore preferencesStore)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _databasePath = Path.GetFullPath(databasePath);
        _preferencesStore = preferencesStore ?? throw new ArgumentNullException(nameof(preferencesStore));
    }

    public BackupPreferences GetPreferences() => _preferencesStore.Load();

    public void SavePreferences(BackupPreferences preferences) => _preferencesStore.Save(preferences);

    public async Task<string> CreateBackupAsync(CancellationToken cancellationToken = default)
    {
        // Retention runs after the copy so the new file counts toward KeepLast. With KeepLast 10
        // and ten older backups, the oldest one is deleted.
        var preferences = GetPreferences().Normalize();
        Directory.CreateDirectory(preferences.FolderPath);

        var destinationPath = AllocateBackupPath(preferences.FolderPath, FilePrefix, DateTime.Now);
        await BackupAsync(destinationPath, cancellationToken).ConfigureAwait(false);
        EnforceRetention(preferences.FolderPath);
        return destinationPath;
    }

    public async Task<string> BackupToAppFolderAsync(CancellationToken cancellationToken = default)
        => await CreateBackupAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Overwrites destinationPath if it exists. Throws FileNotFoundException when there is no live
    /// database yet; RestoreBackupAsync checks for that first.
    /// </summary>
    public async Task BackupAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        if (!File.Exists(_databasePath))
            throw new FileNotFoundException("Proforma database was not found.", _databasePath);

        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
            Directory.CreateDirectory(destinationDirectory);

        await ReleaseDatabaseLocksAsync(cancellationToken).ConfigureAwait(false);
        await CopyFileAsync(_databasePath, destinationPath, overwrite: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks that the file exists, then its extension (.pgbak or .db, case-insensitive), then
    /// opens it and counts how many of four known tables exist. At least two are required, so a
    /// file with only invoices and customers passes while one with only products fails. Only
    /// SQLite, invalid-operation and I/O errors become an invalid result; cancellation and other
    /// exceptions propagate.
    /// </summary>
    public async Task<BackupValidationResult> ValidateBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backupPath);
        cancellationToken.ThrowIfCancellationRequested();

        if (!File.Exists(backupPath))
            return new BackupValidationResult(false, "Backup file was not found.");

        if (!string.Equals(Path.GetExtension(backupPath), ".pgbak", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Path.GetExtension(backupPath), ".db", StringComparison.OrdinalIgnoreCase))
        {
            return new BackupValidationResult(false, "Backup file must be a .pgbak (or legacy .db) file.");
        }

        try
        {
            // Read-only mode keeps the check from writing to the candidate file.
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = backupPath,
                Mode = SqliteOpenMode.ReadOnly,
                Cache = SqliteCacheMode.Shared,
            };

            await using var connection = new SqliteConnection(csb.ToString());
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT COUNT(1)
                FROM sqlite_master
                WHERE type = 'table' AND name IN ('company_profile', 'invoices', 'customers', 'products');
                """;
            var tableCount = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));

            if (tableCount < 2)
                return new BackupValidationResult(false, "Backup file is not a valid Proforma Generator database.");

            return new BackupValidationResult(true, "Backup file is valid.");
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            return new BackupValidationResult(false, "Backup validation failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The order matters. Validation comes first so a bad file never replaces the live database;
    /// then the current database is copied under the safety prefix, then overwritten, then the
    /// folder is pruned. Any exception after validation, cancellation included, is caught and
    /// reported as a failure that still carries the safety path if one was written.
    /// </summary>
    public async Task<RestoreBackupResult> RestoreBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        var validation = await ValidateBackupAsync(backupPath, cancellationToken).ConfigureAwait(false);
        if (!validation.IsValid)
            return new RestoreBackupResult(false, validation.Message, null, RequiresRestart: false);

        var preferences = GetPreferences().Normalize();
        Directory.CreateDirectory(preferences.FolderPath);

        string? safetyPath = null;
        try
        {
            // With no live database yet, no safety copy is made and SafetyBackupPath stays null.
            if (File.Exists(_databasePath))
            {
                safetyPath = AllocateBackupPath(preferences.FolderPath, SafetyPrefix, DateTime.Now);
                await BackupAsync(safetyPath, cancellationToken).ConfigureAwait(false);
            }

            await RestoreAsync(backupPath, cancellationToken).ConfigureAwait(false);
            // Pruning after the safety copy keeps the folder within KeepLast once the extra file
            // is added.
            EnforceRetention(preferences.FolderPath);

            return new RestoreBackupResult(
                true,
                "Backup restored successfully. The application will restart.",
                safetyPath,
                RequiresRestart: true);
        }
        catch (Exception ex)
        {
            return new RestoreBackupResult(false, "Restore failed: " + ex.Message, safetyPath, RequiresRestart: false);
        }
    }

    /// <summary>
    /// Overwrites the live database with the source bytes without validating them;
    /// RestoreBackupAsync is the route that validates and keeps a safety copy first.
    /// </summary>
    public async Task RestoreAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Backup file was not found.", sourcePath);

        var databaseDirectory = Path.GetDirectoryName(_databasePath);
        if (!string.IsNullOrWhiteSpace(databaseDirectory))
            Directory.CreateDirectory(databaseDirectory);

        await ReleaseDatabaseLocksAsync(cancellationToken).ConfigureAwait(false);
        await CopyFileAsync(sourcePath, _databasePath, overwrite: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The timestamp is saved only after CreateBackupAsync returns. If the backup throws, the time
    /// is not saved and the next call tries again. The saved preferences are the normalized ones,
    /// so a blank folder or out-of-range KeepLast is stored in corrected form.
    /// </summary>
    public async Task<AutomaticBackupResult> RunAutomaticBackupIfDueAsync(CancellationToken cancellationToken = default)
    {
        var preferences = GetPreferences().Normalize();
        if (preferences.Schedule == BackupSchedule.Off)
            return new AutomaticBackupResult(false, "Automatic backup is off.", null);

        if (!IsAutomaticBackupDue(preferences))
            return new AutomaticBackupResult(false, "Automatic backup is not due yet.", null);

        var backupPath = await CreateBackupAsync(cancellationToken).ConfigureAwait(false);
        var updated = preferences with { LastAutomaticBackupUtc = DateTimeOffset.UtcNow };
        SavePreferences(updated);
        return new AutomaticBackupResult(true, "Automatic backup created: " + Path.GetFileName(backupPath), backupPath);
    }

    /// <summary>
    /// Uses the preferred folder when folderPath is blank, but always uses the preferred KeepLast.
    /// </summary>
    public void EnforceRetention(string? folderPath = null)
    {
        var preferences = GetPreferences().Normalize();
        var retentionFolder = string.IsNullOrWhiteSpace(folderPath)
            ? preferences.FolderPath
            : Path.GetFullPath(folderPath);

        if (!Directory.Exists(retentionFolder))
            return;

        // Only files ending in .pgbak are counted, newest write time first, so legacy .db files
        // are never removed here. Safety copies share the extension and are pruned along with
        // ordinary backups.
        var files = Directory.EnumerateFiles(retentionFolder, "*.pgbak")
            .Select(path => new FileInfo(path))
            .OrderByDescending(info => info.LastWriteTimeUtc)
            .ToArray();

        // Delete errors from locked or protected files are ignored, which leaves those files for a
        // later pass.
        foreach (var obsolete in files.Skip(preferences.KeepLast))
        {
            try { obsolete.Delete(); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Pure schedule logic for automatic backups.</summary>
    public static bool IsAutomaticBackupDue(BackupPreferences preferences, DateTimeOffset? nowUtc = null)
    {
        // Normalizes again so callers may pass raw preferences. With no recorded time, a backup is
        // due at once.
        var prefs = preferences.Normalize();
        if (prefs.Schedule == BackupSchedule.Off)
            return false;

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        if (prefs.LastAutomaticBackupUtc is null)
            return true;

        // Daily needs at least 24 hours since the last run and Weekly at least 7 days, so a run at
        // 09:00 is not due again until 09:00 the next day. A last time later than now gives a
        // negative span, which counts as not due.
        var elapsed = now - prefs.LastAutomaticBackupUtc.Value;
        return prefs.Schedule switch
        {
            BackupSchedule.Daily => elapsed >= TimeSpan.FromDays(1),
            BackupSchedule.Weekly => elapsed >= TimeSpan.FromDays(7),
            _ => false,
        };
    }

    /// <summary>
    /// Picks a free name in three steps: the prefix plus the local date and .pgbak, then with
    /// _HHmmss added, then also with a 32-digit hex GUID. A second backup on the same day gets the
    /// time suffix, and a third within the same second gets the GUID.
    /// </summary>
    private static string AllocateBackupPath(string folderPath, string prefix, DateTime stamp)
    {
        var datePart = stamp.ToString("yyyy-MM-dd");
        var primary = Path.Combine(folderPath, prefix + datePart + ".pgbak");
        if (!File.Exists(primary))
            return primary;
        var secondary = Path.Combine(folderPath, prefix + datePart + "_" + stamp.ToString("HHmmss") + ".pgbak");
        if (!File.Exists(secondary))
            return secondary;
        return Path.Combine(folderPath, prefix + datePart + "_" + stamp.ToString("HHmmss") + "_" + Guid.NewGuid().ToString("N") + ".pgbak");
    }

    /// <summary>
    /// Completes synchronously; it checks for cancellation only before the pools are cleared.
    /// </summary>
    private static Task ReleaseDatabaseLocksAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SqliteConnection.ClearAllPools();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The source is shared for read, write and delete so it can be opened while other handles have
    /// the file open. The destination is opened exclusively and, with overwrite, truncated first.
    /// The explicit flush writes any buffered bytes to the file before the streams are disposed.
    /// </summary>
    private static async Task CopyFileAsync(string sourcePath, string destinationPath, bool overwrite, CancellationToken cancellationToken)
    {
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);

        await using var destination = new FileStream(
            destinationPath,
            overwrite ? FileMode.Create : FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);

        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
        await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
