using System.Text.Json.Serialization;

namespace SeldaVan.App.Models;

/// <summary>A page of Scryfall's <c>GET /cards/search</c> answer.</summary>
public class ScryfallPrintSearchResult
{
    /// <summary>
    /// When null, the page adds no printings and paging stops.
    /// </summary>
    [JsonPropertyName("data")] public ScryfallPrint[]? Data { get; set; }
    [JsonPropertyName("total_cards")] public int TotalCards { get; set; }
    /// <summary>
    /// Paging continues only while this is true and NextPage is not null.
    /// </summary>
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }
    [JsonPropertyName("next_page")] public string? NextPage { get; set; }
}

/// <summary>One printing (a Scryfall card object).</summary>
public class ScryfallPrint
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("set")] public string? Set { get; set; }
    [JsonPropertyName("set_name")] public string? SetName { get; set; }
    [JsonPropertyName("collector_number")] public string? CollectorNumber { get; set; }
    [JsonPropertyName("released_at")] public string? ReleasedAt { get; set; }
    [JsonPropertyName("rarity")] public string? Rarity { get; set; }
    [JsonPropertyName("artist")] public string? Artist { get; set; }
    [JsonPropertyName("scryfall_uri")] public string? ScryfallUri { get; set; }
    /// <summary>
    /// Absent on multi-face printings. The first face's image_uris is used instead.
    /// </summary>
    [JsonPropertyName("image_uris")] public ScryfallImageUris? ImageUris { get; set; }
    /// <summary>
    /// Only the first face is ever read.
    /// </summary>
    [JsonPropertyName("card_faces")] public ScryfallCardFace[]? CardFaces { get; set; }
}

public class ScryfallCardFace
{
    [JsonPropertyName("image_uris")] public ScryfallImageUris? ImageUris { get; set; }
}

public class ScryfallImageUris
{
    [JsonPropertyName("small")] public string? Small { get; set; }
    [JsonPropertyName("normal")] public string? Normal { get; set; }
    /// <summary>
    /// Used as the full image. A printing with no png on the card or its first face is skipped.
    /// </summary>
    [JsonPropertyName("png")] public string? Png { get; set; }
}
