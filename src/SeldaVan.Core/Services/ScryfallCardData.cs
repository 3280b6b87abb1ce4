/*
 * An immutable record of card fields that fill template placeholders. Text properties default to
 * empty strings and Colors to an empty array, so values left unset are empty rather than null.
 */
namespace SeldaVan.Core.Services;

/// <summary>Parsed Scryfall card data for template placeholders.</summary>
public record ScryfallCardData
{
    public string Name { init; get; } = "";
    public string ManaCost { init; get; } = "";
    public string TypeLine { init; get; } = "";
    public string OracleText { init; get; } = "";
    public string FlavorText { init; get; } = "";
    public string Power { init; get; } = "";
    public string Toughness { init; get; } = "";
    public string Loyalty { init; get; } = "";
    public string Artist { init; get; } = "";
    public string Rarity { init; get; } = "";
    public string Set { init; get; } = "";
    public string CollectorNumber { init; get; } = "";
    /// <summary>
    /// Arrays compare by reference, so two records with equal colors are equal only if they share
    /// the array.
    /// </summary>
    public string[] Colors { init; get; } = Array.Empty<string>();
    public string BorderColor { init; get; } = "";
    public string FrameLayout { init; get; } = "";
}
