using System.Text.Json.Serialization;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// Off turns automatic backup off. Daily and Weekly set how often one becomes due.
/// </summary>
public enum BackupSchedule
{
    Off,
    Daily,
    Weekly,
}

/// <summary>
/// Stores user choices about automatic local backup.
/// </summary>
public interface IBackupPreferencesStore
{
    BackupPreferences Load();

    void Save(BackupPreferences preferences);
}
