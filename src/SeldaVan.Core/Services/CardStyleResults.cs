using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services;

/// <summary>
/// Result of a single style change operation.
/// </summary>
public record StyleChangeResult
{
    public bool Success { get; init; }
    public string? OutputPath { get; init; }
    public string? Error { get; init; }
    public int? CreditsRemaining { get; init; }

    /// <summary>
    /// Credits stays null unless passed, which differs from zero remaining.
    /// </summary>
    public static StyleChangeResult Ok(string path, int? credits = null) =>
        new() { Success = true, OutputPath = path, CreditsRemaining = credits };

    /// <summary>
    /// Leaves OutputPath and CreditsRemaining null, so check Success before reading them.
    /// </summary>
    public static StyleChangeResult Fail(string error) =>
        new() { Success = false, Error = error };
}

/// <summary>
/// Result of querying available frame styles for a card.
/// </summary>
public record AvailableStylesResult
{
    public FrameStyle CurrentStyle { get; init; }
    /// <summary>
    /// Defaults to an empty array, not null, when no styles are set.
    /// </summary>
    public FrameStyle[] Styles { get; init; } = [];
    public FrameColor CardColor { get; init; }
    public ResolvedFrameColor? ResolvedColor { get; init; }
}
