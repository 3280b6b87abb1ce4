namespace SeldaVan.Core.Models;

/// <summary>A card as Scryfall describes it.</summary>
public class ScryfallCard
{
    /// <summary>
    /// Required text fields default to empty instead of null; optional fields stay nullable.
    /// </summary>
    public string Name { get; set; } = "";
    public string Set { get; set; } = "";
    public string CollectorNumber { get; set; } = "";
    /// <summary>
    /// Defaults to one copy.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public string ImageUrl { get; set; } = "";
    public string? BackImageUrl { get; set; }
    public bool IsDoubleFaced { get; set; }
    public string? ManaCost { get; set; }
    public string? TypeLine { get; set; }
    public string? OracleText { get; set; }
    public string? Rarity { get; set; }
    public string[]? Colors { get; set; }
    public string? Power { get; set; }
    public string? Toughness { get; set; }
    public string? Loyalty { get; set; }
    public string? Artist { get; set; }
    public string? FlavorText { get; set; }
    public string? FrameLayout { get; set; }
    public string? BorderColor { get; set; }
}
