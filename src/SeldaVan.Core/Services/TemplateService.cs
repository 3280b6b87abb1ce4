/*
 * Lists the built-in layout templates followed by the user's, which are stored as one indented
 * JSON array with enums written as names. Save and delete reread the whole file, change the list
 * in memory and rewrite it. Listing treats a missing or unreadable file as having no user
 * templates, but save and delete let a read error escape so the file is never overwritten.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

/// <summary>
/// The built-in layout templates plus the user's own, kept in
/// %APPDATA%\SeldaVan\templates.json beside the custom presets.
/// </summary>
public class TemplateService : ITemplateService
{
    private readonly string _templatesPath;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public TemplateService()
    {
        var appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SeldaVan");
        // This succeeds if the folder already exists, and templates.json is first created by a
        // save.
        Directory.CreateDirectory(appData);
        _templatesPath = Path.Combine(appData, "templates.json");
    }

    public List<LayoutTemplate> GetAllTemplates()
    {
        // User templates are appended after the defaults, so one that shares a built-in's name is
        // listed twice.
        var all = LayoutTemplate.GetDefaults();
        all.AddRange(GetUserTemplates());
        return all;
    }

    public void SaveTemplate(LayoutTemplate template)
    {
        template.IsBuiltIn = false;
        var user = GetUserTemplates(throwIfUnreadable: true);
        // Names are matched exactly and case-sensitively, so saving under an existing name
        // replaces that entry and moves it to the end.
        user.RemoveAll(t => t.Name == template.Name);
        user.Add(template);
        File.WriteAllText(_templatesPath, JsonSerializer.Serialize(user, JsonOpts));
    }

    public void DeleteTemplate(string name)
    {
        var user = GetUserTemplates(throwIfUnreadable: true);
        // The file is rewritten only when something was removed, so deleting an unknown name
        // leaves the file as it is, or still absent.
        if (user.RemoveAll(t => t.Name == name) > 0)
            File.WriteAllText(_templatesPath, JsonSerializer.Serialize(user, JsonOpts));
    }

    private List<LayoutTemplate> GetUserTemplates(bool throwIfUnreadable = false)
    {
        if (!File.Exists(_templatesPath)) return new();
        try
        {
            var json = File.ReadAllText(_templatesPath);
            return JsonSerializer.Deserialize<List<LayoutTemplate>>(json, JsonOpts) ?? new();
        }
        catch when (!throwIfUnreadable) { return new(); } // Corrupted file — list none, but a save must not write over it
    }
}
