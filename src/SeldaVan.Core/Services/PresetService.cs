/*
 * Serves card size presets: built-in defaults followed by user presets from a JSON file in the
 * application data folder, held in a list cache that saving or deleting clears so the next read
 * reloads the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

public class PresetService : IPresetService
{
    private readonly string _customPresetsPath;
    private List<CardSizePreset>? _cache;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public PresetService()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SeldaVan");
        Directory.CreateDirectory(appData);
        _customPresetsPath = Path.Combine(appData, "custom_presets.json");
    }

    public List<CardSizePreset> GetAllPresets()
    {
        // Returns the cached list itself, so a caller that changes it changes what later calls
        // see.
        if (_cache != null) return _cache;

        var all = new List<CardSizePreset>(CardSizePreset.GetDefaults());
        if (File.Exists(_customPresetsPath))
        {
            // An unreadable or malformed file is ignored and only the defaults are served.
            try
            {
                var json = File.ReadAllText(_customPresetsPath);
                var custom = JsonSerializer.Deserialize<List<CardSizePreset>>(json, JsonOpts);
                if (custom != null) all.AddRange(custom);
            }
            catch { } // Corrupted file — ignore
        }
        _cache = all;
        return all;
    }

    public void SaveCustomPreset(CardSizePreset preset)
    {
        preset.IsBuiltIn = false;
        // A corrupt file reads as empty here, so saving rewrites the file with only this preset.
        var customs = GetCustomPresets();
        // Name and Game together identify a preset, compared case-sensitively, so saving an
        // existing pair replaces it.
        customs.RemoveAll(p => p.Name == preset.Name && p.Game == preset.Game);
        customs.Add(preset);
        WriteCustom(customs);
        _cache = null;
    }

    public void DeleteCustomPreset(string name, string game)
    {
        var customs = GetCustomPresets();
        customs.RemoveAll(p => p.Name == name && p.Game == game);
        WriteCustom(customs);
        _cache = null;
    }

    private List<CardSizePreset> GetCustomPresets()
    {
        if (!File.Exists(_customPresetsPath)) return new();
        try
        {
            var json = File.ReadAllText(_customPresetsPath);
            return JsonSerializer.Deserialize<List<CardSizePreset>>(json, JsonOpts) ?? new();
        }
        catch { return new(); }
    }

    private void WriteCustom(List<CardSizePreset> customs)
    {
        // Not wrapped in a try, so a write failure propagates and the caller's cache reset is
        // skipped.
        File.WriteAllText(_customPresetsPath, JsonSerializer.Serialize(customs, JsonOpts));
    }
}
