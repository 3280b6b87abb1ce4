namespace SeldaVan.Core.Models;

/// <summary>A decklist fetched from a deck-building site.</summary>
public class DecklistResult
{
    public bool Success { get; set; }
    public string? Site { get; set; }
    public string DecklistText { get; set; } = "";
    public string? Error { get; set; }
}
