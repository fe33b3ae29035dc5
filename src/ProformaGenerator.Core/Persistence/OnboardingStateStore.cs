/*
 * Persists whether first-run setup has finished, as an indented camelCase JSON file named
 * onboarding.json in the settings folder. Every public method resolves the path through
 * GetFilePath, which calls EnsureCreated first. That call creates the data folders and may move a
 * legacy database before any file is touched. A missing, unreadable or malformed file reads as
 * setup not completed.
 */
using System.Text.Json;

namespace ProformaGenerator.Core.Persistence;

public sealed record OnboardingState(
    bool SetupCompleted,
    DateTimeOffset? CompletedAtUtc = null);

public static class OnboardingStateStore
{
    private const string FileName = "onboarding.json";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static string GetFilePath(ProformaAppDataPaths appData)
    {
        ArgumentNullException.ThrowIfNull(appData);
        appData.EnsureCreated();
        return Path.Combine(appData.SettingsDirectory, FileName);
    }

    public static bool Exists(ProformaAppDataPaths appData)
    {
        return File.Exists(GetFilePath(appData));
    }

    public static OnboardingState Load(ProformaAppDataPaths appData)
    {
        var path = GetFilePath(appData);
        if (!File.Exists(path))
        {
            return new OnboardingState(false);
        }

        try
        {
            var json = File.ReadAllText(path);
            // A JSON null deserializes to null, which is also read as not completed.
            return JsonSerializer.Deserialize<OnboardingState>(json, JsonOptions) ?? new OnboardingState(false);
        }
        catch
        {
            return new OnboardingState(false);
        }
    }

    public static void Save(ProformaAppDataPaths appData, OnboardingState state)
    {
        ArgumentNullException.ThrowIfNull(appData);
        ArgumentNullException.ThrowIfNull(state);

        var path = GetFilePath(appData);
        var json = JsonSerializer.Serialize(state, JsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// An existing file always wins. Only when none exists does isFirstInstall choose between not
    /// completed and completed now, and the choice is saved so later calls load it.
    /// </summary>
    public static OnboardingState EnsureInitialized(ProformaAppDataPaths appData, bool isFirstInstall)
    {
        if (Exists(appData))
        {
            return Load(appData);
        }

        var state = isFirstInstall
            ? new OnboardingState(false)
            : new OnboardingState(true, DateTimeOffset.UtcNow);

        Save(appData, state);
        return state;
    }

    public static void MarkCompleted(ProformaAppDataPaths appData)
    {
        Save(appData, new OnboardingState(true, DateTimeOffset.UtcNow));
    }

    public static bool NeedsSetup(ProformaAppDataPaths appData)
    {
        return !Load(appData).SetupCompleted;
    }
}
