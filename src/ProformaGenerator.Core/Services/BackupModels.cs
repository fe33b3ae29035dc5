/*
 * Holds the backup settings and the result records that the backup service returns to its callers.
 * BackupPreferences is immutable, so callers derive changed copies with `with`. Normalize gives
 * the bounded form that the service works from.
 */
namespace ProformaGenerator.Core.Services;

public sealed record BackupPreferences
{
    public const int DefaultKeepLast = 10;
    public const string BackupExtension = ".pgbak";

    public BackupPreferences(
        string FolderPath,
        BackupSchedule Schedule,
        int KeepLast,
        DateTimeOffset? LastAutomaticBackupUtc)
    {
        this.FolderPath = FolderPath;
        this.Schedule = Schedule;
        this.KeepLast = KeepLast;
        this.LastAutomaticBackupUtc = LastAutomaticBackupUtc;
    }

    public string FolderPath { get; init; }
    public BackupSchedule Schedule { get; init; }
    public int KeepLast { get; init; }
    public DateTimeOffset? LastAutomaticBackupUtc { get; init; }

    /// <summary>
    /// Recomputed on each access from the current user's Documents folder, with two subfolders
    /// appended.
    /// </summary>
    public static string DefaultFolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "ProformaGenerator",
        "Backups");

    public static BackupPreferences CreateDefault()
        => new(
            FolderPath: DefaultFolderPath,
            Schedule: BackupSchedule.Off,
            KeepLast: DefaultKeepLast,
            LastAutomaticBackupUtc: null);

    /// <summary>
    /// Returns a copy with a usable folder and retention count. A blank path falls back to the
    /// default; any other path is trimmed and made absolute against the current directory. KeepLast
    /// of 0 or below becomes 10 and values above 100 are capped, so 250 gives 100 and 5 stays 5.
    /// </summary>
    public BackupPreferences Normalize()
    {
        var path = string.IsNullOrWhiteSpace(FolderPath)
            ? DefaultFolderPath
            : Path.GetFullPath(FolderPath.Trim());
        var keepLast = KeepLast < 1 ? DefaultKeepLast : Math.Min(KeepLast, 100);
        return this with { FolderPath = path, KeepLast = keepLast };
    }

    /// <summary>
    /// Lets callers unpack the four values by position, as in var (folder, schedule, keep, last) =
    /// preferences.
    /// </summary>
    public void Deconstruct(
        out string FolderPath,
        out BackupSchedule Schedule,
        out int KeepLast,
        out DateTimeOffset? LastAutomaticBackupUtc)
    {
        FolderPath = this.FolderPath;
        Schedule = this.Schedule;
        KeepLast = this.KeepLast;
        LastAutomaticBackupUtc = this.LastAutomaticBackupUtc;
    }
}

public sealed record BackupValidationResult(bool IsValid, string Message);

/// <summary>
/// SafetyBackupPath can be set even when Succeeded is false, if the pre-restore copy was written
/// before the failure.
/// </summary>
public sealed record RestoreBackupResult(
    bool Succeeded,
    string Message,
    string? SafetyBackupPath,
    bool RequiresRestart);

public sealed record AutomaticBackupResult(bool Ran, string Message, string? BackupPath);
