using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SeldaVan.App.Models;

/// <summary>An MPC Autofill source (a creator's drive), from <c>GET /2/sources/</c>.</summary>
public class MpcSource
{
    /// <summary>
    /// Sent back in searches as the first element of each [pk, true] source row.
    /// </summary>
    [JsonPropertyName("pk")] public int Pk { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
}

public class MpcSourcesResponse
{
    /// <summary>
    /// The view model looks sources up here by MpcCard.SourceId written as a string.
    /// </summary>
    [JsonPropertyName("results")] public Dictionary<string, MpcSource>? Results { get; set; }
}

/// <summary>Body of <c>POST /2/editorSearch/</c>.</summary>
public class MpcEditorSearchRequest
{
    /// <summary>
    /// The default settings list no sources. Searches pass settings from WithAllSources.
    /// </summary>
    [JsonPropertyName("searchSettings")] public MpcSearchSettings SearchSettings { get; set; } = new();
    [JsonPropertyName("queries")] public MpcSearchQuery[] Queries { get; set; } = [];
}

public class MpcSearchQuery
{
    [JsonPropertyName("query")] public string Query { get; set; } = "";
    [JsonPropertyName("cardType")] public string CardType { get; set; } = "CARD";
}

public class MpcSearchSettings
{
    /// <summary>
    /// Anonymous-type property names serialize as written, so these lower-camel names are the JSON
    /// keys sent.
    /// </summary>
    [JsonPropertyName("searchTypeSettings")] public object SearchTypeSettings { get; set; } = new { fuzzySearch = false, filterCardbacks = false };
    /// <summary>
    /// An empty source list, so default settings search nothing.
    /// </summary>
    [JsonPropertyName("sourceSettings")] public object SourceSettings { get; set; } = new { sources = new object[0][] };
    /// <summary>
    /// Default filters: DPI 0–1500, maximumSize 30, and empty language and tag lists.
    /// </summary>
    [JsonPropertyName("filterSettings")] public object FilterSettings { get; set; } = new
    {
        minimumDPI = 0, maximumDPI = 1500, maximumSize = 30,
        languages = new string[0], includesTags = new string[0], excludesTags = new string[0]
    };

    /// <summary>Settings that search every given source (each row is [pk, true]).</summary>
    public static MpcSearchSettings WithAllSources(object[][] sources) => new() { SourceSettings = new { sources } };
}

/// <summary>Answer of <c>POST /2/editorSearch/</c>: query → card type → identifiers.</summary>
public class MpcEditorSearchResponse
{
    /// <summary>
    /// Shape: {"&lt;query&gt;": {"CARD": ["id1", "id2"]}}. The view model flattens every id from
    /// every query and type.
    /// </summary>
    [JsonPropertyName("results")] public Dictionary<string, Dictionary<string, string[]>>? Results { get; set; }
}

/// <summary>Body of <c>POST /2/cards/</c>.</summary>
public class MpcCardsRequest
{
    /// <summary>
    /// The view model sends at most 200 identifiers per request.
    /// </summary>
    [JsonPropertyName("cardIdentifiers")] public List<string> CardIdentifiers { get; set; } = new();
}

public class MpcCardsResponse
{
    /// <summary>
    /// Only the values are read. The keys are ignored.
    /// </summary>
    [JsonPropertyName("results")] public Dictionary<string, MpcCard>? Results { get; set; }
}

/// <summary>One MPC Autofill card image.</summary>
public class MpcCard
{
    [JsonPropertyName("identifier")] public string? Identifier { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("sourceName")] public string? SourceName { get; set; }
    [JsonPropertyName("sourceId")] public int SourceId { get; set; }
    [JsonPropertyName("sourceVerbose")] public string? SourceVerbose { get; set; }
    [JsonPropertyName("sourceExternalLink")] public string? SourceExternalLink { get; set; }
    /// <summary>
    /// 0 when the field is absent. Grouping files such cards under "Unknown DPI".
    /// </summary>
    [JsonPropertyName("dpi")] public int Dpi { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("smallThumbnailUrl")] public string? SmallThumbnailUrl { get; set; }
    [JsonPropertyName("mediumThumbnailUrl")] public string? MediumThumbnailUrl { get; set; }
    [JsonPropertyName("tags")] public string[]? Tags { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    [JsonPropertyName("dateCreated")] public string? DateCreated { get; set; }
    [JsonPropertyName("dateModified")] public string? DateModified { get; set; }
}
