/*
 * Wraps a card image server's HTTP API. Callers first set a base URL with SetServer, then search
 * cards, list a card's images, fetch thumbnails, download full images or ping the server, all
 * through one shared HttpClient. The JSON model classes below map the server's snake_case fields.
 * Failures are handled differently per method: thumbnail and ping calls swallow every exception
 * and return null or false, while search, image listing and download let exceptions propagate.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SeldaVan.Core.Services;

/// <summary>
/// Client for the SeldaVan community card database server.
/// Search, browse art variants, download full-res images with metadata.
/// </summary>
public class CommunityCardClient : IDisposable
{
    /// <summary>
    /// Owned by this instance, configured once in the constructor and released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Empty means not configured, and URLs are then built from an empty base.
    /// </summary>
    private string _serverUrl = "";

    public bool IsConfigured => !string.IsNullOrEmpty(_serverUrl);
    public string ServerUrl => _serverUrl;

    /// <summary>Create client. Server URL set via SetServer().</summary>
    public CommunityCardClient()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SeldaVan/2.0");
    }

    public void SetServer(string url)
    {
        _serverUrl = url.TrimEnd('/');
    }

    /// <summary>Search for cards by name.</summary>
    public async Task<List<CardDbSearchResult>> SearchAsync(
        string query, string game = "mtg", CancellationToken ct = default)
    {
        // Both values are percent-escaped, so a query such as "a b" is sent as "a%20b".
        var url = $"{_serverUrl}/api/search?q={Uri.EscapeDataString(query)}&game={Uri.EscapeDataString(game)}";
        var resp = await _http.GetFromJsonAsync<CardDbSearchResponse>(url, ct);
        // A null JSON body yields an empty list rather than null.
        return resp?.Results ?? new List<CardDbSearchResult>();
    }

    /// <summary>Get all images for a specific card by card_id.</summary>
    public async Task<CardDbImagesResponse?> GetCardImagesAsync(
        int cardId, string? lang = null, string? style = null,
        CancellationToken ct = default)
    {
        // Only non-empty filters are added: lang "fr" alone gives "?lang=fr", both give
        // "?lang=fr&style=…", and neither gives no query string.
        var query = new List<string>();
        if (!string.IsNullOrEmpty(lang)) query.Add($"lang={Uri.EscapeDataString(lang)}");
        if (!string.IsNullOrEmpty(style)) query.Add($"style={Uri.EscapeDataString(style)}");
        var qs = query.Count > 0 ? "?" + string.Join("&", query) : "";

        var url = $"{_serverUrl}/api/card/{cardId}/images{qs}";
        // A null body is replaced by an empty response with a default Card and no Images.
        return await _http.GetFromJsonAsync<CardDbImagesResponse>(url, ct)
            ?? new CardDbImagesResponse();
    }

    /// <summary>Download thumbnail bytes (fast, for grid display).</summary>
    public async Task<byte[]?> GetThumbnailAsync(string thumbUrl,
                                                   CancellationToken ct = default)
    {
        try
        {
            // Strings starting with "http" are used as they are. Anything else, such as a
            // server-relative ThumbUrl, is appended to the base URL.
            var url = thumbUrl.StartsWith("http") ? thumbUrl : _serverUrl + thumbUrl;
            // Any failure, including cancellation or timeout, returns null so grid display can
            // skip the thumbnail.
            return await _http.GetByteArrayAsync(url, ct);
        }
        catch { return null; }
    }

    /// <summary>Download full-size image to a file path.</summary>
    public async Task<string> DownloadFullImageAsync(int imageId, string savePath,
                                                      CancellationToken ct = default)
    {
        var url = $"{_serverUrl}/api/download/{imageId}";
        var resp = await _http.GetAsync(url, ct);
        // Throws on a non-success status before the file is opened, so error responses never
        // create a file.
        resp.EnsureSuccessStatusCode();

        var dir = Path.GetDirectoryName(savePath);
        // Creates missing parent folders. A bare file name has no directory part and skips this.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // File.Create overwrites an existing file at the path.
        await using var fs = File.Create(savePath);
        await resp.Content.CopyToAsync(fs, ct);
        return savePath;
    }

    /// <summary>Check if server is reachable.</summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            // Reachability is judged by the stats endpoint. A non-success status and any exception
            // both give false.
            var resp = await _http.GetAsync($"{_serverUrl}/api/stats", ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public void Dispose() => _http.Dispose();
}

// ─────────────────────────────────────────────────────────────────
// API models
// ─────────────────────────────────────────────────────────────────

public class CardDbSearchResponse
{
    /// <summary>
    /// Defaults to an empty list when the field is absent.
    /// </summary>
    [JsonPropertyName("results")]
    public List<CardDbSearchResult> Results { get; set; } = new();
}

public class CardDbSearchResult
{
    /// <summary>
    /// One search hit, carrying image counts instead of the images themselves.
    /// </summary>
    [JsonPropertyName("card_id")]
    public int CardId { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("game")]
    public string Game { get; set; } = "";
    [JsonPropertyName("set_code")]
    public string? SetCode { get; set; }
    [JsonPropertyName("images")]
    public CardDbImageCounts Images { get; set; } = new();
}

/// <summary>
/// A card's details plus its image list, as returned by GetCardImagesAsync.
/// </summary>
public class CardDbImagesResponse
{
    [JsonPropertyName("card")]
    public CardDbCardInfo Card { get; set; } = new();
    [JsonPropertyName("images")]
    public List<CardDbImage> Images { get; set; } = new();
}

/// <summary>
/// The defaults "default" and "en" apply when the JSON omits style or lang.
/// </summary>
public class CardDbImage
{
    [JsonPropertyName("image_id")]
    public int ImageId { get; set; }
    [JsonPropertyName("style")]
    public string Style { get; set; } = "default";
    [JsonPropertyName("lang")]
    public string Lang { get; set; } = "en";
    [JsonPropertyName("width")]
    public int Width { get; set; }
    [JsonPropertyName("height")]
    public int Height { get; set; }
    [JsonPropertyName("hash")]
    public string Hash { get; set; } = "";
    /// <summary>
    /// May be absolute or server-relative; GetThumbnailAsync handles both.
    /// </summary>
    [JsonPropertyName("thumb_url")]
    public string ThumbUrl { get; set; } = "";
    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("uploaded_by")]
    public string UploadedBy { get; set; } = "";
    [JsonPropertyName("uploaded_at")]
    public string UploadedAt { get; set; } = "";
    [JsonPropertyName("file_size")]
    public long FileSize { get; set; }
    [JsonPropertyName("card_name_local")]
    public string? CardNameLocal { get; set; }
    [JsonPropertyName("artist")]
    public string? Artist { get; set; }
    [JsonPropertyName("label")]
    public string? Label { get; set; }
    [JsonPropertyName("has_bleed")]
    public bool HasBleed { get; set; }
}

public class CardDbImageCounts
{
    [JsonPropertyName("total")]
    public int Total { get; set; }
    /// <summary>
    /// Image counts keyed by style name.
    /// </summary>
    [JsonPropertyName("by_style")]
    public Dictionary<string, int> ByStyle { get; set; } = new();
}

public class CardDbCardInfo
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("name_fr")]
    public string NameFr { get; set; } = "";
    [JsonPropertyName("game")]
    public string Game { get; set; } = "";
    [JsonPropertyName("set_code")]
    public string? SetCode { get; set; }
}
