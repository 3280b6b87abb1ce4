// WebStub: a stand-in for the remote servers SeldaVan calls, used for tries and tests.
// This file: the pictures it serves. Card images are drawn placeholders (a card-like layout in a colour taken from
// the card's colours, with a per-printing tint in the art box); the "AI" art extension of SeldaVan Pro is NOT
// rebuilt: Extend() only fills the masked area from the nearest unmasked pixels (edge stretch) and blends by the mask.
using System.Collections.Concurrent;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace WebStub;

static class Art
{
    static readonly ConcurrentDictionary<string, Lazy<byte[]>> Cache = new();

    /// <summary>Encoded bytes for a key, made once.</summary>
    public static byte[] Cached(string key, Func<byte[]> make) =>
        Cache.GetOrAdd(key, _ => new Lazy<byte[]>(make)).Value;

    /// <summary>The frame colour of a card: its colours (gold for two or more), else artifact grey or land brown.</summary>
    public static Rgba32 FrameColour(IReadOnlyCollection<string> colours, string typeLine)
    {
        if (colours.Count > 1) return new Rgba32(201, 167, 73);
        if (colours.Count == 1)
            return colours.First().ToUpperInvariant() switch
            {
                "W" => new Rgba32(236, 226, 190), "U" => new Rgba32(28, 104, 170), "B" => new Rgba32(70, 62, 60),
                "R" => new Rgba32(200, 52, 40), "G" => new Rgba32(24, 120, 66), _ => new Rgba32(150, 150, 150),
            };
        return typeLine.Contains("Land", StringComparison.OrdinalIgnoreCase) ? new Rgba32(160, 118, 80) : new Rgba32(150, 152, 160);
    }

    /// <summary>
    /// A placeholder card w x h (plus bleed on each side): black border, frame colour, title bar, an art box with a
    /// vertical gradient from two tints that the seed picks, type bar and text box. Rounded transparent corners if asked.
    /// </summary>
    public static Image<Rgba32> Card(int w, int h, Rgba32 frame, uint seed, bool roundCorners = false, int bleed = 0, bool back = false)
    {
        if (back) frame = Mix(frame, new Rgba32(0, 0, 0), 0.45f);
        var img = new Image<Rgba32>(w + 2 * bleed, h + 2 * bleed, new Rgba32(12, 12, 12));
        var top = Hue(seed, 0.75f);
        var bottom = Mix(Hue(seed * 2654435761u + 7, 0.55f), frame, 0.35f);
        var light = Mix(frame, new Rgba32(255, 255, 255), 0.45f);
        var text = Mix(frame, new Rgba32(255, 255, 255), 0.75f);
        int X(double f) => bleed + (int)Math.Round(f * w);
        int Y(double f) => bleed + (int)Math.Round(f * h);
        Fill(img, X(0.045), Y(0.035), X(0.955), Y(0.965), frame);
        Fill(img, X(0.075), Y(0.055), X(0.925), Y(0.105), light);          // title bar
        for (int y = Y(0.115); y < Y(0.555); y++)                          // art box
        {
            var t = (y - Y(0.115)) / (float)Math.Max(1, Y(0.555) - Y(0.115));
            Fill(img, X(0.08), y, X(0.92), y + 1, Mix(top, bottom, t));
        }
        Fill(img, X(0.075), Y(0.565), X(0.925), Y(0.61), light);            // type bar
        Fill(img, X(0.08), Y(0.62), X(0.92), Y(0.905), text);               // text box
        if (roundCorners)
        {
            var r = (int)(0.047 * w);
            img.ProcessPixelRows(rows =>
            {
                for (int y = 0; y < r; y++)
                for (int x = 0; x < r; x++)
                {
                    var dx = r - x - 0.5; var dy = r - y - 0.5;
                    if (dx * dx + dy * dy <= r * r) continue;
                    foreach (var (yy, xx) in new[] { (y, x), (y, w - 1 - x), (h - 1 - y, x), (h - 1 - y, w - 1 - x) })
                        rows.GetRowSpan(bleed + yy)[bleed + xx] = new Rgba32(0, 0, 0, 0);
                }
            });
        }
        return img;
    }

    public static byte[] Encode(Image<Rgba32> img, string ext)
    {
        using var _ = img;
        using var ms = new MemoryStream();
        if (ext is "jpg" or "jpeg") img.SaveAsJpeg(ms, new JpegEncoder { Quality = 85 });
        else img.SaveAsPng(ms);
        return ms.ToArray();
    }

    /// <summary>Largest size with the aspect aw:ah that fits in maxW x maxH.</summary>
    public static (int, int) Fit(int aw, int ah, int maxW, int maxH)
    {
        var s = Math.Min(maxW / (double)aw, maxH / (double)ah);
        return (Math.Max(1, (int)(aw * s)), Math.Max(1, (int)(ah * s)));
    }

    /// <summary>
    /// Stand-in for the AI art extension: the mask is white where art must be made and black where the given art
    /// stays. Every pixel gets the nearest kept pixel of its row (or, for rows with none, of the nearest row that has
    /// one): an edge stretch; the result is blended with the art by the mask's grey level, at the target size.
    /// Costs one credit per call on the stand-in's account (catalogue "pro").
    /// </summary>
    public static byte[] Extend(byte[] artBytes, byte[] maskBytes, int targetW, int targetH)
    {
        using var art = Image.Load<Rgba32>(artBytes);
        using var mask = Image.Load<Rgba32>(maskBytes);
        if (targetW <= 0 || targetH <= 0) (targetW, targetH) = (art.Width, art.Height);
        if (art.Width != targetW || art.Height != targetH) art.Mutate(c => c.Resize(targetW, targetH));
        if (mask.Width != targetW || mask.Height != targetH) mask.Mutate(c => c.Resize(targetW, targetH));
        int w = targetW, h = targetH;
        var px = new Rgba32[w * h];
        var weight = new float[w * h];
        art.CopyPixelDataTo(px);
        mask.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = rows.GetRowSpan(y);
                for (int x = 0; x < w; x++) weight[y * w + x] = (row[x].R + row[x].G + row[x].B) / 765f;
            }
        });

        // Sources are the fully kept pixels (a feathered mask edge may lie over the black canvas around the art).
        var keep = weight.Any(v => v < 0.02f) ? 0.02f : 0.5f;
        var fill = new Rgba32[w * h];
        var rowHas = new bool[h];
        for (int y = 0; y < h; y++)
        {
            int last = -1;
            var nearestLeft = new int[w];
            for (int x = 0; x < w; x++) { if (weight[y * w + x] < keep) last = x; nearestLeft[x] = last; }
            int next = -1;
            for (int x = w - 1; x >= 0; x--)
            {
                if (weight[y * w + x] < keep) next = x;
                var l = nearestLeft[x];
                var src = l < 0 ? next : next < 0 ? l : (x - l <= next - x ? l : next);
                if (src >= 0) { fill[y * w + x] = px[y * w + src]; rowHas[y] = true; }
            }
        }
        if (!rowHas.Any(b => b))
        {
            long r = 0, g = 0, b = 0;
            foreach (var p in px) { r += p.R; g += p.G; b += p.B; }
            var n = Math.Max(1, px.Length);
            Array.Fill(fill, new Rgba32((byte)(r / n), (byte)(g / n), (byte)(b / n)));
        }
        else
        {
            for (int y = 0; y < h; y++)
            {
                if (rowHas[y]) continue;
                int up = y, down = y;
                while (up >= 0 && !rowHas[up]) up--;
                while (down < h && !rowHas[down]) down++;
                var src = up < 0 ? down : down >= h ? up : (y - up <= down - y ? up : down);
                Array.Copy(fill, src * w, fill, y * w, w);
            }
        }

        using var result = new Image<Rgba32>(w, h);
        result.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = rows.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                {
                    var i = y * w + x;
                    var m = Mix(px[i], fill[i], weight[i]);
                    m.A = 255;
                    row[x] = m;
                }
            }
        });
        using var ms = new MemoryStream();
        result.SaveAsPng(ms);
        return ms.ToArray();
    }

    /// <summary>A set symbol as SVG: a black polygon whose corner count and turn come from the set code.</summary>
    public static string SetSymbolSvg(string code)
    {
        var seed = Seed(code);
        var corners = 3 + (int)(seed % 6);
        var turn = seed % 360 / 180.0 * Math.PI;
        var pts = Enumerable.Range(0, corners * 2).Select(i =>
        {
            var a = turn + i * Math.PI / corners;
            var r = i % 2 == 0 ? 15.0 : 7.5;
            return $"{16 + r * Math.Cos(a):0.##},{16 + r * Math.Sin(a):0.##}";
        });
        return $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 32 32\" width=\"32\" height=\"32\">" +
               $"<title>{code.ToUpperInvariant()}</title><polygon points=\"{string.Join(' ', pts)}\" fill=\"#000\"/></svg>\n";
    }

    public static uint Seed(string s)
    {
        uint h = 2166136261;
        foreach (var ch in s) { h ^= ch; h *= 16777619; }
        return h;
    }

    static Rgba32 Hue(uint seed, float value)
    {
        var hue = seed % 360 / 60f;
        var x = 1 - Math.Abs(hue % 2 - 1);
        var (r, g, b) = (int)hue switch { 0 => (1f, x, 0f), 1 => (x, 1f, 0f), 2 => (0f, 1f, x), 3 => (0f, x, 1f), 4 => (x, 0f, 1f), _ => (1f, 0f, x) };
        var lo = value * 0.35f;
        byte C(float c) => (byte)(255 * (lo + (value - lo) * c));
        return new Rgba32(C(r), C(g), C(b));
    }

    static Rgba32 Mix(Rgba32 a, Rgba32 b, float t) => new(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t), (byte)(a.A + (b.A - a.A) * t));

    static void Fill(Image<Rgba32> img, int x0, int y0, int x1, int y1, Rgba32 c) =>
        img.ProcessPixelRows(rows =>
        {
            for (int y = Math.Max(0, y0); y < Math.Min(rows.Height, y1); y++)
                rows.GetRowSpan(y)[Math.Max(0, x0)..Math.Min(rows.Width, x1)].Fill(c);
        });
}
