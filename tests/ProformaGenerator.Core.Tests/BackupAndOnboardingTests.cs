/*
 * Checks the backup service and onboarding store against real folders. Backups are created,
 * validated, pruned to the kept count and refused on restore when the file is not a database, and
 * automatic backups run only when the schedule says they are due. Setup is pending only on a first
 * install, until it is marked completed. Each test instance owns a fresh temporary folder, which
 * Dispose deletes after releasing pooled SQLite connections.
 */
using ProformaGenerator.Core.Persistence;
using ProformaGenerator.Core.Services;

namespace ProformaGenerator.Core.Tests;

public sealed class BackupAndOnboardingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pg-backup-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, and the recursive delete
        // below would then fail.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task BackupsAreValidatedAndKeptToTheNewest()
    {
        var services = ProformaAppServices.Create(null, ProformaAppDataPaths.ForRoot(Path.Combine(_folder, "data")));
        await services.Workspace.InitializeAsync();
        var backupFolder = Path.Combine(_folder, "backups");
        // The third argument is the number of backups kept, which the count of two after three
        // backups confirms; the null last-run time is what makes an automatic backup due later in
        // this test.
        services.Backup.SavePreferences(new BackupPreferences(backupFolder, BackupSchedule.Daily, 2, null));

        var first = await services.Backup.CreateBackupAsync();
        Assert.True((await services.Backup.ValidateBackupAsync(first)).IsValid);
        await services.Backup.CreateBackupAsync();
        // Backdating the first file by a day makes it clearly the oldest, so the pruning after the
        // third backup is expected to remove exactly that file.
        File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddDays(-1));
        await services.Backup.CreateBackupAsync();
        Assert.Equal(2, Directory.GetFiles(backupFolder, "*.pgbak").Length);
        Assert.False(File.Exists(first));

        var junk = Path.Combine(_folder, "junk.pgbak");
        File.WriteAllText(junk, "not a database");
        Assert.False((await services.Backup.ValidateBackupAsync(junk)).IsValid);
        // Restoring an invalid file must neither report success nor ask for a restart.
        var restore = await services.Backup.RestoreBackupAsync(junk);
        Assert.False(restore.Succeeded || restore.RequiresRestart);

        // The daily schedule with no earlier automatic run makes this call due; it records its
        // time, so an immediate second call is not due.
        var automatic = await services.Backup.RunAutomaticBackupIfDueAsync();
        Assert.True(automatic.Ran);
        Assert.NotNull(services.Backup.GetPreferences().LastAutomaticBackupUtc);
        Assert.False((await services.Backup.RunAutomaticBackupIfDueAsync()).Ran);
    }

    [Fact]
    public void AutomaticBackupFollowsTheSchedule()
    {
        // A fixed clock keeps the day arithmetic exact: for Daily, 0.5 days ago is not due but
        // exactly 1 day is, and for Weekly, 6 days is not due but 7 days is.
        var now = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeSpan.Zero);
        BackupPreferences Preferences(BackupSchedule schedule, double daysAgo) => new("backups", schedule, 5, now.AddDays(-daysAgo));

        // Off is never due, even 30 days after the last run.
        Assert.False(BackupService.IsAutomaticBackupDue(Preferences(BackupSchedule.Off, 30), now));
        Assert.False(BackupService.IsAutomaticBackupDue(Preferences(BackupSchedule.Daily, 0.5), now));
        Assert.True(BackupService.IsAutomaticBackupDue(Preferences(BackupSchedule.Daily, 1), now));
        Assert.False(BackupService.IsAutomaticBackupDue(Preferences(BackupSchedule.Weekly, 6), now));
        Assert.True(BackupService.IsAutomaticBackupDue(Preferences(BackupSchedule.Weekly, 7), now));
        // With no recorded run, a Weekly schedule is due at once.
        Assert.True(BackupService.IsAutomaticBackupDue(new BackupPreferences("backups", BackupSchedule.Weekly, 5, null), now));
    }

    [Fact]
    public void OnboardingIsPendingUntilMarkedCompleted()
    {
        var fresh = ProformaAppDataPaths.ForRoot(Path.Combine(_folder, "fresh"));
        var upgraded = ProformaAppDataPaths.ForRoot(Path.Combine(_folder, "upgraded"));

        // The flag given at first initialization decides whether setup is pending: a fresh install
        // needs it, while an upgrade skips it.
        OnboardingStateStore.EnsureInitialized(fresh, isFirstInstall: true);
        OnboardingStateStore.EnsureInitialized(upgraded, isFirstInstall: false);
        Assert.True(OnboardingStateStore.NeedsSetup(fresh));
        Assert.False(OnboardingStateStore.NeedsSetup(upgraded));

        OnboardingStateStore.MarkCompleted(fresh);
        // Initializing again after completion does not bring the setup back.
        OnboardingStateStore.EnsureInitialized(fresh, isFirstInstall: true);
        Assert.False(OnboardingStateStore.NeedsSetup(fresh));
    }
}
