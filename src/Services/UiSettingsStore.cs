/*
 * Keeps the UI preferences in memory and writes them to JSON on every change. The constructor
 * loads once, from the newer of the primary and recovery files, then from the legacy file, or else
 * from defaults. Each Save method updates the in-memory object under a lock and persists it,
 * trying the primary path first and the recovery path only when that write fails. Read and write
 * failures are logged, never thrown, so in-memory values stay in effect.
 */
using System.IO;
using System.Text.Json;

namespace ElbeZo.Windows.Services;

public sealed class UiSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _directory;
    private readonly string _primaryPath;
    private readonly string _fallbackPath;
    private readonly string _legacyPath;
    private UiSettings _settings;
    private readonly object _sync = new();

    /// <summary>
    /// With an explicit directory, all three files use fixed names inside it; otherwise their paths
    /// come from AppPaths.
    /// </summary>
    public UiSettingsStore(string? settingsDirectory = null)
    {
        _directory = settingsDirectory ?? AppPaths.DataDirectory;
        _primaryPath = settingsDirectory is null ? AppPaths.UiSettingsPath : Path.Combine(_directory, "ui-settings-v2.json");
        _fallbackPath = settingsDirectory is null ? AppPaths.UiSettingsFallbackPath : Path.Combine(_directory, "ui-settings-recovery.json");
        _legacyPath = settingsDirectory is null ? AppPaths.LegacyUiSettingsPath : Path.Combine(_directory, "ui-settings.json");
        _settings = LoadInitial();
    }

    /// <summary>
    /// A missing file reports an early fixed write time, so it sorts last among the two candidates.
    /// The legacy file is always tried last, whatever its timestamp. An unreadable file, or one
    /// whose JSON is the literal null, is skipped for the next.
    /// </summary>
    private UiSettings LoadInitial()
    {
        // A save that could not reach the primary file went to the fallback, so the newer of the two wins.
        foreach (var path in new[] { _primaryPath, _fallbackPath }.OrderByDescending(File.GetLastWriteTimeUtc).Append(_legacyPath))
        {
            try
            {
                if (!File.Exists(path)) continue;
                var parsed = JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(path));
                if (parsed is not null) return parsed;
            }
            catch (Exception ex)
            {
                ClientLog.Write("Could not read UI settings; trying the next settings file.", ex);
            }
        }
        return new UiSettings();
    }

    /// <summary>
    /// Callers already hold _sync, so the serialized snapshot cannot change mid-write.
    /// </summary>
    private void PersistNoThrow()
    {
        var json = JsonSerializer.Serialize(_settings, JsonOptions);
        if (TryWriteAtomic(_primaryPath, json)) return;
        TryWriteAtomic(_fallbackPath, json);
    }

    /// <summary>
    /// The JSON goes to a temporary file in the same directory and is then moved over the target,
    /// so a reader never sees a half-written file. Returns false instead of throwing.
    /// </summary>
    private bool TryWriteAtomic(string path, string json)
    {
        string? temp = null;
        try
        {
            Directory.CreateDirectory(_directory);
            temp = Path.Combine(_directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temp, json);
            if (File.Exists(path))
            {
                // Resetting attributes lets the move replace a target marked read-only. A failure
                // here is ignored, and the move decides the outcome.
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
            }
            File.Move(temp, path, true);
            return true;
        }
        catch (Exception ex)
        {
            ClientLog.Write("Could not persist UI settings. The in-memory preference remains active.", ex);
            return false;
        }
        finally
        {
            // The temporary file only remains when the move did not happen.
            if (!string.IsNullOrWhiteSpace(temp))
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
    }

    public string LoadLanguage()
    {
        lock (_sync)
        {
            // Anything other than "en", ignoring case and surrounding spaces, reads as "ru",
            // including null.
            return _settings.Language?.Trim().Equals("en", StringComparison.OrdinalIgnoreCase) == true
                ? "en"
                : "ru";
        }
    }

    public void SaveLanguage(string? language)
    {
        lock (_sync)
        {
            // Saving normalizes the same way, so the file only ever holds "en" or "ru".
            _settings.Language = language?.Trim().Equals("en", StringComparison.OrdinalIgnoreCase) == true
                ? "en"
                : "ru";
            PersistNoThrow();
        }
    }

    public (string ServerId, bool IsRussian) LoadServerSelection()
    {
        lock (_sync)
        {
            // A null id is returned as an empty string, never null.
            return (_settings.SelectedServerId?.Trim() ?? string.Empty, _settings.SelectedServerIsRussian);
        }
    }

    public void SaveServerSelection(string? serverId, bool isRussian)
    {
        lock (_sync)
        {
            _settings.SelectedServerId = serverId?.Trim() ?? string.Empty;
            _settings.SelectedServerIsRussian = isRussian;
            PersistNoThrow();
        }
    }

    public bool LoadRussianSitesDirect()
    {
        lock (_sync) return _settings.RussianSitesDirect;
    }

    public void SaveRussianSitesDirect(bool enabled)
    {
        lock (_sync)
        {
            _settings.RussianSitesDirect = enabled;
            PersistNoThrow();
        }
    }

    /// <summary>
    /// The property initializers supply defaults for keys missing from an older or partial JSON
    /// file.
    /// </summary>
    private sealed class UiSettings
    {
        public string Language { get; set; } = "ru";
        public string SelectedServerId { get; set; } = string.Empty;
        public bool SelectedServerIsRussian { get; set; }
        public bool RussianSitesDirect { get; set; }
    }
}
