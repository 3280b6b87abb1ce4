// Stand-in for SixLabors.ImageSharp.Drawing (only the members SeldaVan's core calls), written here.
// Pen and Pens.Dash: a colour, a stroke width and a dash pattern (lengths in stroke widths).
namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// The library's Pen strokes with a brush; this one keeps only a colour.
/// </summary>
public sealed class Pen
{
    internal Pen(Color color, float strokeWidth, float[] pattern)
    {
        Color = color;
        StrokeWidth = strokeWidth;
        Pattern = pattern;
    }

    internal Color Color { get; }

    internal float StrokeWidth { get; }

    // Alternating on/off lengths, each a multiple of the stroke width; empty means solid.
    internal float[] Pattern { get; }
}

public static class Pens
{
    // Same pattern as the real library: 3 widths on, 1 width off.
    public static Pen Dash(Color color, float width) => new(color, width, new[] { 3f, 1f });
}
