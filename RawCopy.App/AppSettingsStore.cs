/*
 * Stores a small settings record as indented JSON under the user's local application data folder.
 * It records which EULA version was accepted and the last-used source, target and export
 * directories. The constructor first copies a settings file from the newest matching "v*" folder,
 * and only when the current folder does not yet exist; it then makes sure the folder exists. Each
 * public method reloads the file rather than caching, and each setter rewrites the whole record.
 * Directory values are kept only as full paths of directories that exist.
 */
using System.IO;
using System.Text.Json;

namespace RawCopy.App;

public sealed class AppSettingsStore
{
    /// <summary>
    /// Acceptance is a version comparison: a stored 0 (the default, or after ResetEula) is below 1
    /// and reads as not accepted, so raising this constant makes earlier acceptances lapse.
    /// </summary>
    private const int CurrentEulaVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string settingsPath;

    public AppSettingsStore()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var settingsDirectory = Path.Combine(localAppData, "HDD Raw Copy Tool");
        // Migration must run before CreateDirectory because it returns early once the settings
        // directory exists; swapping the two calls would mean nothing is ever copied.
        TryMigrateLegacySettings(localAppData, settingsDirectory);
        Directory.CreateDirectory(settingsDirectory);
        settingsPath = Path.Combine(settingsDirectory, "settings.json");
    }

    /// <summary>
    /// A missing, unreadable or malformed file loads as defaults with version 0, so it counts as
    /// not accepted.
    /// </summary>
    public bool IsEulaAccepted() => Load().AcceptedEulaVersion >= CurrentEulaVersion;

    public void AcceptEula()
    {
        var settings = Load();
        settings.AcceptedEulaVersion = CurrentEulaVersion;
        Save(settings);
    }

    public void ResetEula()
    {
        var settings = Load();
        settings.AcceptedEulaVersion = 0;
        Save(settings);
    }

    public string? GetLastSourceDirectory() => NormalizeExistingDirectory(Load().LastSourceDirectory);

    /// <summary>
    /// Empty, invalid or nonexistent directories are ignored without touching the file, so an
    /// earlier good value is kept.
    /// </summary>
    public void SetLastSourceDirectory(string? directory)
    {
        var normalized = NormalizeExistingDirectory(directory);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        // The with-expression copies the loaded record and replaces only this directory, so the
        // EULA version and the other directories are written back unchanged.
        var settings = Load() with { LastSourceDirectory = normalized };
        Save(settings);
    }

    public string? GetLastTargetDirectory() => NormalizeExistingDirectory(Load().LastTargetDirectory);

    public void SetLastTargetDirectory(string? directory)
    {
        var normalized = NormalizeExistingDirectory(directory);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        var settings = Load() with { LastTargetDirectory = normalized };
        Save(settings);
    }

    public string? GetLastExportDirectory() => NormalizeExistingDirectory(Load().LastExportDirectory);

    public void SetLastExportDirectory(string? directory)
    {
        var normalized = NormalizeExistingDirectory(directory);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        var settings = Load() with { LastExportDirectory = normalized };
        Save(settings);
    }

    /// <summary>
    /// Every exception is swallowed here, so a corrupt file behaves like a first run; the next Save
    /// then overwrites it.
    /// </summary>
    private AppSettings Load()
    {
        try
        {
            if (!File.Exists(settingsPath))
            {
                return new AppSettings();
            }

            var json = File.ReadAllText(settingsPath);
            // Deserialize returns null when the file holds the JSON literal null, which is mapped
            // to defaults as well.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Unlike Load, Save catches nothing, so write errors reach the callers of AcceptEula,
    /// ResetEula and the setters.
    /// </summary>
    private void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(settingsPath, json);
    }

    private static string? NormalizeExistingDirectory(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return null;
        }

        try
        {
            // Trimming comes first; GetFullPath resolves relative input against the process
            // working directory, and malformed paths throw and become null.
            var fullPath = Path.GetFullPath(directory.Trim());
            return Directory.Exists(fullPath) ? fullPath : null;
        }
        catch
        {
            return null;
        }
    }

    private static void TryMigrateLegacySettings(string localAppData, string settingsDirectory)
    {
        try
        {
            var settingsPath = Path.Combine(settingsDirectory, "settings.json");
            // Migration happens only on a first run, when neither the new file nor its folder
            // exists.
            if (File.Exists(settingsPath) || Directory.Exists(settingsDirectory))
            {
                return;
            }

            // Of all "HDD Raw Copy Tool v*" folders that contain a settings.json, the one whose
            // file was written most recently wins.
            var legacyCandidate = Directory.EnumerateDirectories(localAppData, "HDD Raw Copy Tool v*")
                .Select(path => new
                {
                    Path = path,
                    SettingsPath = Path.Combine(path, "settings.json"),
                })
                .Where(entry => File.Exists(entry.SettingsPath))
                .OrderByDescending(entry => File.GetLastWriteTimeUtc(entry.SettingsPath))
                .FirstOrDefault();

            if (legacyCandidate is null)
            {
                return;
            }

            Directory.CreateDirectory(settingsDirectory);
            File.Copy(legacyCandidate.SettingsPath, settingsPath, overwrite: false);
        }
        catch
        {
            // Ignore migration errors. Settings will be recreated on demand.
        }
    }

    /// <summary>
    /// AcceptedEulaVersion has a setter because AcceptEula and ResetEula change it in place. The
    /// directory properties are init-only and are replaced through with. JSON properties that are
    /// absent keep their defaults of 0 or null.
    /// </summary>
    private sealed record AppSettings
    {
        public int AcceptedEulaVersion { get; set; }

        public string? LastSourceDirectory { get; init; }

        public string? LastTargetDirectory { get; init; }

        public string? LastExportDirectory { get; init; }
    }
}
