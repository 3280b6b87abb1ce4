namespace SeldaVan.Core.Models;

// Tracks the ordered frame layers for one card.
public class FrameLayerPlan
{
    // Layers in draw order.
    public List<FrameLayer> Layers { get; } = new();

    // PT color key for fallback selection.
    public FrameColor PtColor { get; set; }

    // Crown overlay path, when chosen.
    public string? CrownPath { get; set; }

    // Right crown overlay path, when chosen.
    public string? CrownRightPath { get; set; }

    // Stamp overlay path, when chosen.
    public string? StampPath { get; set; }

    // Whether a crown overlay is present.
    public bool HasCrown => CrownPath != null;
}
