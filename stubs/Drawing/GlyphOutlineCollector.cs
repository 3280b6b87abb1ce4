// Stand-in for SixLabors.ImageSharp.Drawing (only the members SeldaVan's core calls), written here.
// Collects the glyph outlines that SixLabors.Fonts renders, as polygons: curves are cut into
// short straight pieces (at most about 0.1 px away from the curve).
using System.Numerics;
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// Collects glyph outlines from SixLabors.Fonts as polygons. It reports no enabled decorations and
/// ignores SetDecoration, so underline, overline and strikeout runs are never filled;
/// ImageSharp.Drawing draws those runs as extra lines.
/// </summary>
internal sealed class GlyphOutlineCollector : IGlyphRenderer
{
    private const float Tolerance = 0.1f;
    private readonly List<Vector2> figure = new();
    private Vector2 current;

    public List<Vector2[]> Polygons { get; } = new();

    public void BeginText(in FontRectangle bounds)
    {
    }

    public void EndText() => EndFigure();

    public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

    public void EndGlyph() => EndFigure();

    public void BeginFigure()
    {
    }

    public void MoveTo(Vector2 point)
    {
        EndFigure();
        figure.Add(point);
        current = point;
    }

    public void LineTo(Vector2 point)
    {
        figure.Add(point);
        current = point;
    }

    public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
    {
        var p0 = current;
        float dev = (p0 - 2 * secondControlPoint + point).Length();
        int n = Math.Clamp((int)MathF.Ceiling(MathF.Sqrt(dev / (4 * Tolerance))), 1, 100);
        for (int i = 1; i <= n; i++)
        {
            float t = (float)i / n, u = 1 - t;
            figure.Add(u * u * p0 + 2 * u * t * secondControlPoint + t * t * point);
        }
        current = point;
    }

    public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
    {
        var p0 = current;
        float dev = Math.Max((p0 - 2 * secondControlPoint + thirdControlPoint).Length(),
                             (secondControlPoint - 2 * thirdControlPoint + point).Length());
        int n = Math.Clamp((int)MathF.Ceiling(MathF.Sqrt(0.75f * dev / Tolerance)), 1, 100);
        for (int i = 1; i <= n; i++)
        {
            float t = (float)i / n, u = 1 - t;
            figure.Add(u * u * u * p0 + 3 * u * u * t * secondControlPoint + 3 * u * t * t * thirdControlPoint + t * t * t * point);
        }
        current = point;
    }

    public void EndFigure()
    {
        if (figure.Count >= 3) Polygons.Add(figure.ToArray());
        figure.Clear();
    }

    public TextDecorations EnabledDecorations() => TextDecorations.None;

    public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
    {
    }
}
