/*
 * Persists backup preferences as an indented camelCase JSON file in a settings directory,
 * converting between the BackupPreferences value and a private mutable DTO. Load returns
 * normalized defaults when the file is missing, when it deserializes to null, or when it holds
 * malformed JSON. It also repairs single bad fields: an unrecognized schedule becomes Off, and a
 * missing folder or a non-positive KeepLast takes its default. Save normalizes first and writes
 * the schedule as its enum name, which Load's case-insensitive parse reads back.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ProformaGenerator.Core.Services;

/// <summary>
/// JSON-backed <see cref="IBackupPreferencesStore"/> under the resolved AppData root (<c>settings/backup-preferences.json</c>).
/// </summary>
public sealed class JsonBackupPreferencesStore : IBackupPreferencesStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _filePath;

    public JsonBackupPreferencesStore(string settingsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);

        // Creating the folder here lets Save write without the caller preparing it; an existing
        // directory is left as it is.
        Directory.CreateDirectory(settingsDirectory);
        _filePath = Path.Combine(settingsDirectory, "backup-preferences.json");
    }

    public static JsonBackupPreferencesStore ForAppDataRoot(string appDataRoot)
        => new(Path.Combine(appDataRoot, "settings"));

    public BackupPreferences Load()
    {
        if (!File.Exists(_filePath))
        {
            return BackupPreferences.CreateDefault().Normalize();
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            var dto = JsonSerializer.Deserialize<BackupPreferencesDto>(json, JsonOptions);
            if (dto is null)
            {
                return BackupPreferences.CreateDefault().Normalize();
            }

            // Matching ignores case, so "daily" and "Daily" parse alike; a null or unrecognized
            // name falls back to Off instead of failing the whole load.
            var schedule = Enum.TryParse<BackupSchedule>(dto.Schedule, true, out var parsed) ? parsed : BackupSchedule.Off;

            // KeepLast is an int, so an omitted value reads as 0 and, like any negative value, is
            // replaced by DefaultKeepLast.
            return new BackupPreferences(
                dto.FolderPath ?? BackupPreferences.DefaultFolderPath,
                schedule,
                dto.KeepLast <= 0 ? BackupPreferences.DefaultKeepLast : dto.KeepLast,
                dto.LastAutomaticBackupUtc).Normalize();
        }
        catch (JsonException)
        {
            // Only JsonException is caught here; I/O errors from reading the file reach the
            // caller.
            return BackupPreferences.CreateDefault().Normalize();
        }
    }

    public void Save(BackupPreferences preferences)
    {
        var n = preferences.Normalize();
        var dto = new BackupPreferencesDto
        {
            FolderPath = n.FolderPath,
            Schedule = n.Schedule.ToString(),
            KeepLast = n.KeepLast,
            LastAutomaticBackupUtc = n.LastAutomaticBackupUtc
        };

        // The directory is created again so a save still succeeds if the folder was removed after
        // construction.
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(dto, JsonOptions);
        File.WriteAllText(_filePath, json);
    }

    private sealed class BackupPreferencesDto
    {
        public string? FolderPath { get; set; }

        public string? Schedule { get; set; }

        public int KeepLast { get; set; }

        public DateTimeOffset? LastAutomaticBackupUtc { get; set; }
    }
}
