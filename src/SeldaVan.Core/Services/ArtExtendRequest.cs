using System.Text.Json;
using System.Text.Json.Serialization;

namespace SeldaVan.Core.Services;

// ---------------------------------------------------------------------------
// Request record — JSON wire type for art extension
// ---------------------------------------------------------------------------

/// <summary>Request body for an art-extension call.</summary>
public record ArtExtendRequest
{
    /// <summary>Base64-encoded art image.</summary>
    [JsonPropertyName("art_image")]
    public string ArtImageBase64 { get; init; } = "";

    /// <summary>Base64-encoded mask image.</summary>
    [JsonPropertyName("mask")]
    public string MaskBase64 { get; init; } = "";

    /// <summary>Target width in pixels.</summary>
    [JsonPropertyName("target_width")]
    public int TargetWidth { get; init; }

    /// <summary>Target height in pixels.</summary>
    [JsonPropertyName("target_height")]
    public int TargetHeight { get; init; }

    /// <summary>Card context sent with the request.</summary>
    [JsonPropertyName("context")]
    public ArtContext Context { get; init; } = new();
}
