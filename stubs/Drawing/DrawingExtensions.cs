// Stand-in for SixLabors.ImageSharp.Drawing (only the members SeldaVan's core calls), written here.
// The drawing calls, used inside image.Mutate(ctx => ...). Each one turns its shape into polygons
// and hands them to PolygonFillProcessor, which fills them into the image.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing;

public static class DrawingExtensions
{
    // Fills the rectangle with the colour, blended over what is there.
    public static IImageProcessingContext Fill(this IImageProcessingContext ctx, Color color, RectangleF rect)
    {
        var polygon = new[]
        {
            new Vector2(rect.Left, rect.Top),
            new Vector2(rect.Right, rect.Top),
            new Vector2(rect.Right, rect.Bottom),
            new Vector2(rect.Left, rect.Bottom),
        };
        return ctx.ApplyProcessor(new PolygonFillProcessor(new List<Vector2[]> { polygon }, color));
    }

    // Draws a line of the given thickness through the points (butt ends, square joins).
    public static IImageProcessingContext DrawLine(this IImageProcessingContext ctx, Color color, float thickness, params PointF[] points)
    {
        var polygons = new List<Vector2[]>();
        for (int i = 0; i + 1 < points.Length; i++)
        {
            Stroke.AddSegment(polygons, points[i], points[i + 1], thickness);
            if (i > 0) Stroke.AddJoin(polygons, points[i], thickness);
        }
        return ctx.ApplyProcessor(new PolygonFillProcessor(polygons, color));
    }

    // Draws the outline of the rectangle with the pen (solid or dashed), centred on its edges.
    public static IImageProcessingContext Draw(this IImageProcessingContext ctx, Pen pen, RectangleF rect)
    {
        var corners = new Vector2[]
        {
            new(rect.Left, rect.Top),
            new(rect.Right, rect.Top),
            new(rect.Right, rect.Bottom),
            new(rect.Left, rect.Bottom),
        };
        var polygons = new List<Vector2[]>();
        Stroke.AddClosedPath(polygons, corners, pen.StrokeWidth, pen.Pattern);
        return ctx.ApplyProcessor(new PolygonFillProcessor(polygons, pen.Color));
    }

    // Draws the text by filling the glyph outlines that SixLabors.Fonts lays out.
    public static IImageProcessingContext DrawText(this IImageProcessingContext ctx, RichTextOptions textOptions, string text, Color color)
    {
        if (string.IsNullOrEmpty(text)) return ctx;
        var outline = new GlyphOutlineCollector();
        TextRenderer.RenderTextTo(outline, text, textOptions);
        if (outline.Polygons.Count == 0) return ctx;
        return ctx.ApplyProcessor(new PolygonFillProcessor(outline.Polygons, color));
    }
}
