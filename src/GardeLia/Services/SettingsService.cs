/*
 * Loads and saves the Settings section of appsettings.json in the application's base directory.
 * Both methods take the same static lock, so within this process no read overlaps a write.
 * GetSettings falls back to a default Settings object on any problem. SaveSettings rewrites the
 * whole file, keeps every other top-level section and rethrows failures.
 */
using GardeLia.Models;
using System.Text.Json;

namespace GardeLia.Services;

public class SettingsService : ISettingsService
{
    readonly string _settingsPath;
    readonly ILogger<SettingsService> _logger;
    static readonly object _lock = new object();

    public SettingsService(IWebHostEnvironment env, ILogger<SettingsService> logger)
    {
        // The path comes from AppContext.BaseDirectory, the directory of the running binaries,
        // rather than from the host environment passed in.
        _settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        _logger = logger;
        _logger.LogInformation("Settings file path: " + _settingsPath);
    }

    /// <summary>
    /// The file is read on every call, so edits made by SaveSettings or by hand take effect
    /// immediately. A missing file, a missing Settings property, a JSON null or malformed JSON all
    /// yield new Settings().
    /// </summary>
    public Settings GetSettings()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_settingsPath))
                {
                    _logger.LogWarning("Settings file not found at " + _settingsPath);
                    return new Settings();
                }

                var json = File.ReadAllText(_settingsPath);
                using var doc = JsonDocument.Parse(json);

                if (doc.RootElement.TryGetProperty("Settings", out var settingsElement))
                {
                    // Only the Settings subtree is deserialized, using default System.Text.Json
                    // options, so property names must match the Settings class exactly, including
                    // case.
                    var settings = JsonSerializer.Deserialize<Settings>(settingsElement.GetRawText());
                    return settings ?? new Settings();
                }

                return new Settings();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading settings from " + _settingsPath);
                return new Settings();
            }
        }
    }

    public void SaveSettings(Settings settings)
    {
        lock (_lock)
        {
            try
            {
                _logger.LogInformation($"Saving settings: Mode={settings.Mode}, ReaderPort={settings.ReaderPort}");

                // Если файла нет
                if (!File.Exists(_settingsPath))
                {
                    // When no file exists yet, a complete file is created holding the settings
                    // plus default Urls and Logging sections.
                    var newRoot = new
                    {
                        Settings = settings,
                        Urls = new[] { "http://localhost:6001" },
                        Logging = new
                        {
                            LogLevel = new
                            {
                                Default = "Information",
                                Microsoft = "Warning"
                            }
                        }
                    };

                    var jsonOptions = new JsonSerializerOptions
                    {
                        WriteIndented = true
                    };

                    var newJson = JsonSerializer.Serialize(newRoot, jsonOptions);
                    File.WriteAllText(_settingsPath, newJson);
                    return;
                }

                // Читаем весь appsettings.json
                var json = File.ReadAllText(_settingsPath);
                using var doc = JsonDocument.Parse(json);

                // Создаём словарь для хранения всех полей
                var allSettings = new Dictionary<string, object>();

                // Сначала копируем все существующие поля
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Every section except Settings is read back as JsonElement-backed objects, so
                    // its content is written out again unchanged; the old Settings section is
                    // replaced just below.
                    if (prop.Name != "Settings")
                    {
                        var value = JsonSerializer.Deserialize<object>(prop.Value.GetRawText());
                        allSettings[prop.Name] = value;
                    }
                }

                // Добавляем обновлённый раздел Settings
                allSettings["Settings"] = settings;

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
                };

                var updatedJson = JsonSerializer.Serialize(allSettings, options);
                File.WriteAllText(_settingsPath, updatedJson);
                _logger.LogInformation("Settings saved successfully. Port configuration preserved.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving settings to " + _settingsPath);
                // The error is rethrown after logging so callers can see that the save failed,
                // unlike GetSettings, which swallows errors.
                throw;
            }
        }
    }
}
