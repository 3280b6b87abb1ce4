/*
 * Asks an update server for the current version on a release channel and reports an update only
 * when that version is strictly newer than this assembly's own. CheckAsync fetches the body over
 * one shared HttpClient, maps it onto VersionResponse, parses both versions into System.Version,
 * compares them, and copies the server's fields into an UpdateInfo. Every failure collapses into
 * null, which is also the result when no update exists.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SeldaVan.App.Services;

/// <summary>
/// Checks the update server for new versions.
/// </summary>
public class UpdateCheckService
{
    private static readonly HttpClient Http;
    
    static UpdateCheckService()
    {
        // One client serves all calls; the 10-second timeout bounds how long a check waits before
        // the catch below turns it into null.
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("SeldaVan-UpdateCheck/1.0");
    }

    /// <summary>
    /// Check if a newer version is available.
    /// Returns null if up to date or server unreachable.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string serverUrl, string channel = "stable")
    {
        try
        {
            // TrimEnd drops trailing slashes so the path joins with exactly one, and the channel
            // is escaped so a value containing '&' or spaces stays a single query parameter.
            var url = $"{serverUrl.TrimEnd('/')}/api/app/version?channel={Uri.EscapeDataString(channel)}";
            var response = await Http.GetStringAsync(url);
            var data = System.Text.Json.JsonSerializer.Deserialize<VersionResponse>(response);
            
            if (data == null || string.IsNullOrEmpty(data.Version))
                return null;

            var current = GetCurrentVersion();
            var latest = ParseVersion(data.Version);

            if (latest == null || current == null)
                return null;

            if (latest > current)
            {
                // CurrentVersion is cut to three components while LatestVersion keeps the server's
                // raw text, including any leading 'v'.
                return new UpdateInfo
                {
                    CurrentVersion = current.ToString(3),
                    LatestVersion = data.Version,
                    DownloadUrl = data.DownloadUrl,
                    Changelog = data.Changelog,
                    ReleasedAt = data.ReleasedAt
                };
            }

            return null; // Up to date
        }
        catch
        {
            // Timeouts, HTTP error statuses and malformed JSON all end here.
            return null; // Server unreachable, fail silently
        }
    }

    private static Version? GetCurrentVersion()
    {
        try
        {
            return typeof(UpdateCheckService).Assembly.GetName().Version ?? new Version(1, 0, 0);
        }
        catch
        {
            return new Version(1, 0, 0);
        }
    }

    private static Version? ParseVersion(string versionString)
    {
        // Leading 'v' or 'V' is stripped; TryParse still needs two to four numeric parts, so "2"
        // or "1.2.0-beta" gives null and no update is reported.
        if (Version.TryParse(versionString.TrimStart('v', 'V'), out var v))
            return v;
        return null;
    }
}

/// <summary>
/// Server response for version check API.
/// </summary>
public class VersionResponse
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("channel")]
    public string? Channel { get; set; }

    [JsonPropertyName("download_url")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("changelog")]
    public string? Changelog { get; set; }

    [JsonPropertyName("released_at")]
    public string? ReleasedAt { get; set; }
}

/// <summary>
/// Information about an available update.
/// </summary>
public class UpdateInfo
{
    public string CurrentVersion { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    public string? DownloadUrl { get; init; }
    public string? Changelog { get; init; }
    public string? ReleasedAt { get; init; }
}
