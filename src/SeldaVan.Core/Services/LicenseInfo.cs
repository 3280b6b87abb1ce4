/*
 * Two plain data types: LicenseInfo maps lowercase JSON names, and LicenseCache pairs it with a
 * key, timestamp and machine id.
 */
using System;
using System.Text.Json.Serialization;

namespace SeldaVan.Core.Services;

public class LicenseInfo
{
    [JsonPropertyName("valid")]   public bool Valid { get; set; }
    /// <summary>
    /// If the JSON omits tier or features, these defaults stay: "free" and an empty array, not
    /// null.
    /// </summary>
    [JsonPropertyName("tier")]    public string Tier { get; set; } = "free";
    [JsonPropertyName("features")] public string[] Features { get; set; } = Array.Empty<string>();
    [JsonPropertyName("email")]   public string? Email { get; set; }
    [JsonPropertyName("expires")] public string? Expires { get; set; }
    [JsonPropertyName("error")]   public string? Error { get; set; }
}

internal class LicenseCache
{
    public string Key { get; set; } = "";
    public LicenseInfo Info { get; set; } = new();
    public DateTime ValidatedAt { get; set; }
    public string MachineId { get; set; } = "";
}
