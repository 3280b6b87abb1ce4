// Stand-in for SixLabors.ImageSharp.Drawing (only the members SeldaVan's core calls), written here.
// Fills polygons into an image with the non-zero rule: a scanline rasterizer with 4 sub-rows per
// pixel row and exact horizontal coverage (simple anti-aliasing), then the colour is blended over
// each covered pixel in proportion to its coverage.
using System.Numerics;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing.Processors;

namespace SixLabors.ImageSharp.Drawing.Processing;

internal sealed class PolygonFillProcessor : IImageProcessor
{
    public PolygonFillProcessor(List<Vector2[]> polygons, Color color)
    {
        Polygons = polygons;
        Color = color;
    }

    public List<Vector2[]> Polygons { get; }

    public Color Color { get; }

    public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
        where TPixel : unmanaged, IPixel<TPixel>
        => new Runner<TPixel>(this, source, sourceRectangle);

    private readonly struct Edge
    {
        public Edge(Vector2 a, Vector2 b)
        {
            Winding = a.Y < b.Y ? 1 : -1;
            if (a.Y > b.Y) (a, b) = (b, a);
            Y0 = a.Y;
            Y1 = b.Y;
            X0 = a.X;
            Slope = (b.X - a.X) / (b.Y - a.Y);
        }

        public float Y0 { get; }
        public float Y1 { get; }
        public float X0 { get; }
        public float Slope { get; }
        public int Winding { get; }

        public float XAt(float y) => X0 + (y - Y0) * Slope;
    }

    private sealed class Runner<TPixel> : IImageProcessor<TPixel>
        where TPixel : unmanaged, IPixel<TPixel>
    {
        /// <summary>
        /// This stub always uses four sub-rows; the library's antialiasing takes its depth from
        /// GraphicsOptions and defaults to 16.
        /// </summary>
        private const int SubRows = 4;
        private readonly PolygonFillProcessor owner;
        private readonly Image<TPixel> image;
        private readonly Rectangle clip;

        public Runner(PolygonFillProcessor owner, Image<TPixel> image, Rectangle bounds)
        {
            this.owner = owner;
            this.image = image;
            clip = Rectangle.Intersect(bounds, image.Bounds());
        }

        public void Execute()
        {
            var edges = new List<Edge>();
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var poly in owner.Polygons)
            {
                for (int i = 0; i < poly.Length; i++)
                {
                    var a = poly[i];
                    var b = poly[(i + 1) % poly.Length];
                    if (!float.IsFinite(a.X) || !float.IsFinite(a.Y)) continue;
                    minX = Math.Min(minX, a.X); maxX = Math.Max(maxX, a.X);
                    minY = Math.Min(minY, a.Y); maxY = Math.Max(maxY, a.Y);
                    if (a.Y != b.Y && float.IsFinite(b.X) && float.IsFinite(b.Y)) edges.Add(new Edge(a, b));
                }
            }
            if (edges.Count == 0) return;

            int left = Math.Max(clip.Left, (int)MathF.Floor(minX));
            int right = Math.Min(clip.Right, (int)MathF.Ceiling(maxX) + 1);
            int top = Math.Max(clip.Top, (int)MathF.Floor(minY));
            int bottom = Math.Min(clip.Bottom, (int)MathF.Ceiling(maxY) + 1);
            if (left >= right || top >= bottom) return;

            edges.Sort((p, q) => p.Y0.CompareTo(q.Y0));
            foreach (ImageFrame<TPixel> frame in image.Frames)
            {
                frame.ProcessPixelRows(rows => Rasterize(rows, edges, left, right, top, bottom));
            }
        }

        private void Rasterize(PixelAccessor<TPixel> rows, List<Edge> edges, int left, int right, int top, int bottom)
        {
            var active = new List<Edge>();
            var crossings = new List<(float X, int Winding)>();
            var cover = new float[right - left];
            int next = 0;
            Vector4 src = owner.Color.ToPixel<RgbaVector>().ToVector4();

            for (int y = top; y < bottom; y++)
            {
                Array.Clear(cover);
                bool any = false;
                for (int s = 0; s < SubRows; s++)
                {
                    float sy = y + (s + 0.5f) / SubRows;
                    while (next < edges.Count && edges[next].Y0 <= sy) active.Add(edges[next++]);
                    active.RemoveAll(e => e.Y1 <= sy);

                    crossings.Clear();
                    foreach (var e in active)
                    {
                        if (e.Y0 <= sy) crossings.Add((e.XAt(sy), e.Winding));
                    }
                    if (crossings.Count < 2) continue;
                    crossings.Sort((p, q) => p.X.CompareTo(q.X));

                    int winding = 0;
                    float start = 0;
                    foreach (var (x, w) in crossings)
                    {
                        int before = winding;
                        winding += w;
                        if (before == 0 && winding != 0) start = x;
                        else if (before != 0 && winding == 0)
                        {
                            AddSpan(cover, left, right, start, x, 1f / SubRows);
                            any = true;
                        }
                    }
                }
                if (any) BlendRow(rows.GetRowSpan(y), left, cover, src);
            }
        }

        private static void AddSpan(float[] cover, int left, int right, float xa, float xb, float weight)
        {
            xa = Math.Max(xa, left);
            xb = Math.Min(xb, right);
            if (xb <= xa) return;
            int ia = (int)MathF.Floor(xa);
            int ib = (int)MathF.Floor(xb);
            if (ia == ib)
            {
                cover[ia - left] += (xb - xa) * weight;
                return;
            }
            cover[ia - left] += (ia + 1 - xa) * weight;
            for (int i = ia + 1; i < ib; i++) cover[i - left] += weight;
            if (ib < right) cover[ib - left] += (xb - ib) * weight;
        }

        // Normal "source over" blending.
        private static void BlendRow(Span<TPixel> row, int left, float[] cover, Vector4 src)
        {
            // This stub always blends source-over; the library follows the colour blending and
            // alpha composition modes of GraphicsOptions.
            for (int i = 0; i < cover.Length; i++)
            {
                float c = Math.Min(cover[i], 1f);
                if (c >= 0.999f && src.W >= 1f)
                {
                    row[left + i].FromVector4(src);
                    continue;
                }
                float sa = src.W * c;
                if (sa <= 0) continue;
                Vector4 dst = row[left + i].ToVector4();
                float outA = sa + dst.W * (1 - sa);
                Vector3 rgb = outA > 0
                    ? (new Vector3(src.X, src.Y, src.Z) * sa + new Vector3(dst.X, dst.Y, dst.Z) * dst.W * (1 - sa)) / outA
                    : Vector3.Zero;
                row[left + i].FromVector4(new Vector4(rgb, outA));
            }
        }

        public void Dispose()
        {
        }
    }
}
