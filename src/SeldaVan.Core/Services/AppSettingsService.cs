/*
 * Keeps application settings as one indented JSON file in a SeldaVan folder under the user's
 * roaming application-data directory, with enums written as names. Load and Save read or write the
 * whole file on each call and swallow errors, so a missing, unreadable or malformed file yields
 * default settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

/// <summary>
/// Loads/saves application settings from %APPDATA%\SeldaVan\settings.json
/// </summary>
public class AppSettingsService : IAppSettingsService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _settingsPath;

    public AppSettingsService()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SeldaVan");
        // CreateDirectory does nothing when the folder exists, so construction is repeatable and
        // Save can write without checking.
        Directory.CreateDirectory(folder);
        _settingsPath = Path.Combine(folder, "settings.json");
    }

    public AppSettings Load()
    {
        if (!File.Exists(_settingsPath))
            return new AppSettings();
        
        try
        {
            var json = File.ReadAllText(_settingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOpts) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        try
        {
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            File.WriteAllText(_settingsPath, json);
        }
        catch
        {
            // Silently fail — don't crash the app over settings save
        }
    }
}
