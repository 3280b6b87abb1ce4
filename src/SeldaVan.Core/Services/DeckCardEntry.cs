namespace SeldaVan.Core.Services;

/// <summary>One card line of a deck file.</summary>
public class DeckCardEntry
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to one copy. Both loaders only store quantities of 1 or more.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public string? TypeLine { get; set; }
    public bool IsDoubleFaced { get; set; }
}
