namespace SeldaVan.Core.Models;

// Describes an overlay layer and optional mask.
public record FrameLayer
{
    // PNG overlay path.
    public required string FramePath { get; init; }
    // Optional alpha mask path.
    public string? MaskPath { get; init; }
}
