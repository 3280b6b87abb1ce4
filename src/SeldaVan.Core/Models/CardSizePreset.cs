namespace SeldaVan.Core.Models;

/// <summary>A card size with its bleed and corner radius.</summary>
public class CardSizePreset
{
    public string Name { get; set; } = "";
    public string Game { get; set; } = "";
    public bool IsBuiltIn { get; set; }
    public double CardWidthMM { get; set; } = 63.0;
    public double CardHeightMM { get; set; } = 88.0;
    public double BleedMM { get; set; }
    public double RecommendedBleedMM { get; set; } = 3.0;
    public double CornerRadiusMM { get; set; } = 3.0;

    public override string ToString() => Name;

    public static List<CardSizePreset> GetDefaults() =>
    [
        new CardSizePreset { Name = "Standard (MTG)", Game = "Magic: The Gathering", IsBuiltIn = true },
        new CardSizePreset { Name = "Pokémon", Game = "Pokémon", IsBuiltIn = true },
        new CardSizePreset { Name = "Yu-Gi-Oh!", Game = "Yu-Gi-Oh!", IsBuiltIn = true, CardWidthMM = 59, CardHeightMM = 86, CornerRadiusMM = 1.0 }
    ];
}
