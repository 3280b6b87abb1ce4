/*
 * Keeps the app's license state. A key is posted with a hashed machine ID to the license server,
 * and the reply is kept in memory and as JSON under the user's application data folder. The
 * constructor loads that file, throwing it away when it was written under another machine ID, so
 * the state properties work before any network call. ActivateAsync is the only path that refreshes
 * the cache; RevalidateAsync resends the stored key through it and Deactivate wipes both copies.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SeldaVan.Core.Services;

public class LicenseService : IDisposable
{
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SeldaVan", "license.json");

    private readonly HttpClient _http;
    private LicenseCache? _cache;
    private string _serverUrl = "https://license.example";
    private static readonly TimeSpan RevalidateInterval = TimeSpan.FromDays(7);
    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    public LicenseService()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SeldaVan/2.0");
        LoadCache();
    }

    public void SetServer(string url) => _serverUrl = url.TrimEnd('/');

    // ── Public State ────────────────────────────────────

    public string Tier => _cache?.Info.Tier ?? "free";
    /// <summary>
    /// Needs a valid reply, a tier of pro or ultra, and an expiry not yet passed; a missing or
    /// unparseable expiry string counts as not expired.
    /// </summary>
    public bool IsPro => (_cache?.Info.Valid ?? false) && _cache!.Info.Tier is "pro" or "ultra" && !IsExpired;
    public string? Email => _cache?.Info.Email;
    public string? StoredKey => _cache?.Key is { Length: > 0 } k ? k : null;
    public DateTime? LastValidated => _cache?.ValidatedAt;
    public bool IsExpired => _cache?.Info.Expires is { } exp &&
        DateTime.TryParse(exp, out var dt) && DateTime.UtcNow > dt;
    public bool NeedsRevalidation =>
        _cache == null || DateTime.UtcNow - _cache.ValidatedAt > RevalidateInterval;
    /// <summary>
    /// Stays true for 30 days after the last reply marked Valid, even once NeedsRevalidation has
    /// turned true after 7.
    /// </summary>
    public bool IsWithinGrace =>
        _cache?.Info.Valid == true && DateTime.UtcNow - _cache.ValidatedAt < GracePeriod;

    // ── Feature Gating ──────────────────────────────────

    public bool HasFeature(string feature)
    {
        // Pro tiers unlock every feature; other tiers match the cached Features list ignoring
        // case, and no cache means no features.
        if (IsPro) return true;
        return _cache?.Info.Features.Contains(feature, StringComparer.OrdinalIgnoreCase) ?? false;
    }

    // ── Activation / Validation ─────────────────────────

    public async Task<LicenseInfo> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        // Normalized so " abc-123 " is sent and stored as "ABC-123".
        licenseKey = licenseKey.Trim().ToUpperInvariant();

        try
        {
            var machineId = GetMachineId();
            var body = new
            {
                licenseKey,
                machineId,
                appVersion = "2.0",
                os = RuntimeInformation.OSDescription
            };

            var resp = await _http.PostAsJsonAsync(
                $"{_serverUrl}/api/license/validate", body, ct);

            // An HTTP error status returns the server's text without touching the cache, so the
            // previous license state survives.
            if (!resp.IsSuccessStatusCode)
            {
                var errorBody = await resp.Content.ReadAsStringAsync(ct);
                return new LicenseInfo
                {
                    Valid = false,
                    Error = $"Server error ({(int)resp.StatusCode}): {errorBody}"
                };
            }

            var info = await resp.Content.ReadFromJsonAsync<LicenseInfo>(cancellationToken: ct);
            if (info == null)
                return new LicenseInfo { Valid = false, Error = "Empty response from server." };

            // Any parsed reply, even an invalid one, replaces the cache, but an invalid key is
            // stored as empty so RevalidateAsync will not resend it.
            _cache = new LicenseCache
            {
                Key = info.Valid ? licenseKey : "",
                MachineId = machineId,
                Info = info,
                ValidatedAt = DateTime.UtcNow
            };
            SaveCache();

            return info;
        }
        catch (HttpRequestException ex)
        {
            return new LicenseInfo { Valid = false, Error = $"Network error: {ex.Message}" };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 15-second timeout as this exception, so a cancellation
            // through ct gets the same message.
            return new LicenseInfo { Valid = false, Error = "Request timed out." };
        }
    }

    public async Task<LicenseInfo?> RevalidateAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_cache?.Key)) return null;
        return await ActivateAsync(_cache.Key, ct);
    }

    public void Deactivate()
    {
        _cache = null;
        try { if (File.Exists(CachePath)) File.Delete(CachePath); }
        catch { /* best effort */ }
    }

    // ── Machine ID ──────────────────────────────────────

    public static string GetMachineId()
    {
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
        // SHA-256 of machine name, user name and OS version as uppercase hex cut to 16 characters;
        // a change to any of the three gives a new ID, and LoadCache then discards the cache.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16];
    }

    // ── Local Cache ─────────────────────────────────────

    private void LoadCache()
    {
        try
        {
            // Any read or parse failure leaves no cache, so the service reports the free tier.
            if (!File.Exists(CachePath)) return;
            var json = File.ReadAllText(CachePath);
            _cache = JsonSerializer.Deserialize<LicenseCache>(json);

            // If machine ID doesn't match, this license was activated elsewhere
            if (_cache != null && _cache.MachineId != GetMachineId())
            {
                _cache = null;
                File.Delete(CachePath);
            }
        }
        catch { _cache = null; }
    }

    private void SaveCache()
    {
        try
        {
            var dir = Path.GetDirectoryName(CachePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Write failures are swallowed, so the license holds for this session but is not found
            // on the next start.
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(CachePath, json);
        }
        catch { /* best effort */ }
    }

    public void Dispose() => _http.Dispose();
}
