using CommunityToolkit.Mvvm.ComponentModel;
using SeldaVan.Core.Models;
using static SeldaVan.Core.Services.BleedGenerator;

namespace SeldaVan.App.ViewModels;

public partial class EditableCard : ObservableObject
{
    public CardEntry Front { get; set; } = new();
    public CardEntry? Back { get; set; }
    /// <summary>
    /// Placeholders fill empty slots so that each page holds a full grid.
    /// </summary>
    public bool IsPlaceholder { get; set; } = false;
    public bool IsReal => !IsPlaceholder;

    // UI-only rendering overrides
    [ObservableProperty] private byte[]? thumbnailData;
    /// <summary>
    /// In degrees. The rotate commands step it by 90 and keep it between 0 and 270.
    /// </summary>
    [ObservableProperty] private int rotation = 0;
    [ObservableProperty] private bool isUpscaled = false;
    public BleedMode? BleedModeOverride { get; set; } = null;

    // Backup copy of the original image (in .originals), if one was made
    public string? OriginalPath { get; set; }

    // Original decklist name from Scryfall
    public string? ScryfallName { get; set; }

    public string? TypeLine { get; set; }
    
    /// <summary>
    /// "Lightning_Bolt.png" shows as "Lightning Bolt", and a placeholder shows nothing.
    /// </summary>
    public string DisplayName =>
        IsPlaceholder ? "" :
        System.IO.Path.GetFileNameWithoutExtension(Front.Path).Replace('_', ' ').Trim();

    // Convenience proxies for code that reads card.Path directly.
    // For double-faced cards this resolves to the front face path.
    public string Path => Front.Path;

    // Derived from whether a back face exists — never duplicates it
    public bool IsDoubleFaced => Back != null;

    public static EditableCard CreatePlaceholder() => new() { IsPlaceholder = true };
}
