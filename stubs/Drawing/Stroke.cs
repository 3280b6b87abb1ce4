// Stand-in for SixLabors.ImageSharp.Drawing (only the members SeldaVan's core calls), written here.
// Turns lines into polygons: each segment becomes a quad of the stroke width. All stroke polygons
// are wound the same way, so the non-zero fill paints their union once.
using System.Numerics;

namespace SixLabors.ImageSharp.Drawing.Processing;

internal static class Stroke
{
    public static void AddSegment(List<Vector2[]> polygons, Vector2 a, Vector2 b, float width)
    {
        var d = b - a;
        float len = d.Length();
        if (len < 1e-6f || width <= 0) return;
        var n = new Vector2(-d.Y, d.X) / len * (width / 2f);
        polygons.Add(new[] { a + n, b + n, b - n, a - n });
    }

    // A square of side `width` centred on the point (fills the corner where two segments meet).
    public static void AddJoin(List<Vector2[]> polygons, Vector2 p, float width)
    {
        var h = new Vector2(width / 2f, 0);
        AddSegment(polygons, p - h, p + h, width);
    }

    // Strokes a closed path. pattern: on/off lengths in stroke widths; empty means solid.
    public static void AddClosedPath(List<Vector2[]> polygons, Vector2[] points, float width, float[] pattern)
    {
        if (pattern.Length == 0)
        {
            for (int i = 0; i < points.Length; i++)
            {
                AddSegment(polygons, points[i], points[(i + 1) % points.Length], width);
                AddJoin(polygons, points[i], width);
            }
            return;
        }

        int k = 0;
        float left = pattern[0] * width; // what is left of the current dash or gap
        for (int i = 0; i < points.Length; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            float len = Vector2.Distance(a, b);
            if (len < 1e-6f) continue;
            var dir = (b - a) / len;

            // A dash that runs through this corner gets the corner filled.
            if (i > 0 && k % 2 == 0 && left < pattern[k] * width) AddJoin(polygons, a, width);

            float t = 0;
            while (t < len)
            {
                float step = Math.Min(left, len - t);
                if (k % 2 == 0) AddSegment(polygons, a + dir * t, a + dir * (t + step), width);
                t += step;
                left -= step;
                if (left <= 1e-6f)
                {
                    k = (k + 1) % pattern.Length;
                    left = Math.Max(pattern[k] * width, 0.5f);
                }
            }
        }

        // The same for the corner where the path closes.
        if (k % 2 == 0 && left < pattern[k] * width) AddJoin(polygons, points[0], width);
    }
}
