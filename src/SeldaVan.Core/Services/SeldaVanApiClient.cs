/*
 * Client for a remote art-extension service: it fetches account status and posts artwork requests,
 * turning every expected failure into a result value rather than an exception. ExtendArtAsync
 * refuses to run until Configure has been called, while GetAccountStatusAsync uses the current
 * base URL either way. One HttpClient and one set of JSON options are shared by all calls for the
 * life of the instance.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldaVan.Core.Services;

/// <summary>
/// Properties without a value in the incoming JSON keep these empty defaults rather than null.
/// </summary>
public record ArtContext
{
    [JsonPropertyName("card_name")]
    public string CardName { get; init; } = "";

    [JsonPropertyName("type_line")]
    public string TypeLine { get; init; } = "";

    [JsonPropertyName("colors")]
    public string[] Colors { get; init; } = Array.Empty<string>();

    [JsonPropertyName("set")]
    public string Set { get; init; } = "";

    [JsonPropertyName("flavor_text")]
    public string FlavorText { get; init; } = "";
}

public record ArtExtendResponse
{
    [JsonPropertyName("image")]
    public string? ImageBase64 { get; init; }

    [JsonPropertyName("success")]
    public bool Success { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// Nullable, so a response that leaves this out reads as null rather than 0.
    /// </summary>
    [JsonPropertyName("credits_remaining")]
    public int? CreditsRemaining { get; init; }
}

public record AccountStatusResponse
{
    [JsonPropertyName("active")]
    public bool Active { get; init; }

    [JsonPropertyName("tier")]
    public string Tier { get; init; } = "";

    [JsonPropertyName("credits_remaining")]
    public int CreditsRemaining { get; init; }

    [JsonPropertyName("credits_total")]
    public int CreditsTotal { get; init; }
}

public class SeldaVanApiClient : IDisposable
{
    private readonly HttpClient _http;
    private bool _isConfigured;
    /// <summary>
    /// Used by requests until Configure replaces it.
    /// </summary>
    private string _baseUrl = "https://api.service.example";

    public SeldaVanApiClient()
    {
        // When this timeout fires, the call throws TaskCanceledException, which ExtendArtAsync
        // reports as a timed-out request.
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(3)
        };
        _http.DefaultRequestHeaders.Accept.Add(
            new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    public void Configure(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _isConfigured = true;
    }

    /// <summary>
    /// The second argument is ignored; only the base URL is set.
    /// </summary>
    public void Configure(string baseUrl, string _apiKey) => Configure(baseUrl);

    public bool IsConfigured => _isConfigured;

    public async Task<AccountStatusResponse?> GetAccountStatusAsync(CancellationToken ct = default)
    {
        try
        {
            // There is no IsConfigured check here, so before Configure this goes to the default
            // base URL.
            var response = await _http.GetAsync($"{_baseUrl}/api/pro/status", ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<AccountStatusResponse>(JsonOpts, ct);
        }
        catch
        {
            // Any failure gives null, including a non-2xx status, unreadable JSON or cancellation,
            // so callers cannot tell these cases apart.
            return null;
        }
    }

    public async Task<ArtExtendResponse> ExtendArtAsync(
        ArtExtendRequest request,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Returns without any network call.
        if (!IsConfigured)
            return new ArtExtendResponse { Success = false, Error = "Server not configured. Go to Settings → SeldaVan Pro." };

        progress?.Report("Uploading art to server...");

        try
        {
            var response = await _http.PostAsJsonAsync($"{_baseUrl}/api/pro/extend", request, JsonOpts, ct);

            if (!response.IsSuccessStatusCode)
            {
                // The body is read first so the 502 case and the fallback case can include the
                // server's own text.
                var errBody = await response.Content.ReadAsStringAsync(ct);
                return response.StatusCode switch
                {
                    HttpStatusCode.TooManyRequests => new ArtExtendResponse { Success = false, Error = "Rate limited. Please wait and try again." },
                    HttpStatusCode.BadGateway => new ArtExtendResponse { Success = false, Error = $"AI provider error: {errBody}" },
                    HttpStatusCode.ServiceUnavailable => new ArtExtendResponse { Success = false, Error = "AI provider not configured on server. Ask admin to set up in Settings." },
                    _ => new ArtExtendResponse { Success = false, Error = $"Server error ({(int)response.StatusCode}): {errBody}" }
                };
            }

            progress?.Report("AI extending artwork...");
            var result = await response.Content.ReadFromJsonAsync<ArtExtendResponse>(JsonOpts, ct);
            // ReadFromJsonAsync gives null when the body is the JSON literal null.
            return result ?? new ArtExtendResponse { Success = false, Error = "Empty response from server." };
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter means only the HttpClient timeout lands here; cancellation by the
            // caller's token propagates as an exception.
            return new ArtExtendResponse { Success = false, Error = "Request timed out (AI may be under heavy load)." };
        }
        catch (HttpRequestException ex)
        {
            return new ArtExtendResponse { Success = false, Error = $"Network error: {ex.Message}" };
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The camelCase policy only applies to properties without a JsonPropertyName attribute.
    /// WhenWritingNull leaves null properties out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
