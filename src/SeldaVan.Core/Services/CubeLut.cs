/*
 * Parses a text 3D LUT into a flat table and maps each RGB pixel through it with trilinear
 * interpolation. Instances come from Load, since a default instance has an empty table and Apply
 * returns without changes. Apply reads and writes pixels one at a time through the indexer and
 * keeps alpha. ApplyToFileAsync runs the load, apply and save steps on the thread pool.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Globalization;

namespace SeldaVan.Core.Services;

/// <summary>
/// Loads and applies DaVinci Resolve .CUBE 3D LUT files.
/// Supports trilinear interpolation for smooth color mapping.
/// </summary>
public class CubeLut
{
    /// <summary>
    /// The number of grid points per axis; the table holds Size³ entries.
    /// </summary>
    public int Size { get; private set; }
    public float DomainMin { get; private set; }
    public float DomainMax { get; private set; } = 1f;
    public string Title { get; private set; } = "";

    // Data: flattened table with red varying fastest → (r,g,b) output
    private (float R, float G, float B)[] _data = Array.Empty<(float,float,float)>();

    /// <summary>Load a .CUBE file from disk.</summary>
    public static CubeLut Load(string path)
    {
        var lut = new CubeLut();
        var lines = File.ReadAllLines(path);
        var values = new List<(float, float, float)>();

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith('#')) continue;
            if (line.StartsWith("TITLE"))
            {
                // Substring(5) drops the keyword, then surrounding quotes are trimmed.
                lut.Title = line.Substring(5).Trim().Trim('"');
                continue;
            }
            if (line.StartsWith("LUT_3D_SIZE"))
            {
                // Throws if the size value is missing or not an integer.
                lut.Size = int.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]);
                continue;
            }
            if (line.StartsWith("DOMAIN_MIN"))
            {
                var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                lut.DomainMin = float.Parse(p[1], CultureInfo.InvariantCulture);
                continue;
            }
            if (line.StartsWith("DOMAIN_MAX"))
            {
                var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                lut.DomainMax = float.Parse(p[1], CultureInfo.InvariantCulture);
                continue;
            }
            // Data line
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than three parseable floats are skipped silently, and extra columns
            // are ignored.
            if (parts.Length >= 3 &&
                float.TryParse(parts[0], CultureInfo.InvariantCulture, out var r) &&
                float.TryParse(parts[1], CultureInfo.InvariantCulture, out var g) &&
                float.TryParse(parts[2], CultureInfo.InvariantCulture, out var b))
            {
                values.Add((r, g, b));
            }
        }

        // Without a size header the size is inferred from the cube root, e.g. 35937 entries give
        // 33.
        if (lut.Size == 0 && values.Count > 0)
            lut.Size = (int)Math.Round(Math.Pow(values.Count, 1.0 / 3.0));

        lut._data = values.ToArray();
        int expected = lut.Size * lut.Size * lut.Size;
        // A mismatch throws, e.g. 35936 entries against a declared size of 33.
        if (lut._data.Length != expected)
            throw new InvalidDataException(
                $"CUBE file has {lut._data.Length} data points, expected {expected} for size {lut.Size}");

        return lut;
    }

    /// <summary>Apply LUT to an image. Modifies pixels in-place using trilinear interpolation.</summary>
    public void Apply(Image<Rgba32> image)
    {
        // Interpolation needs at least two grid points per axis.
        if (_data.Length == 0 || Size < 2) return;

        int w = image.Width, h = image.Height;
        float scale = Size - 1;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var p = image[x, y];
                // Maps the channel into the domain, then onto grid coordinates. With domain 0..1
                // and size 33, R 128 gives 16.06, so r0 is 16, r1 is 17 and rt is 0.06.
                float rFrac = (p.R / 255f - DomainMin) / (DomainMax - DomainMin) * scale;
                float gFrac = (p.G / 255f - DomainMin) / (DomainMax - DomainMin) * scale;
                float bFrac = (p.B / 255f - DomainMin) / (DomainMax - DomainMin) * scale;

                rFrac = Math.Clamp(rFrac, 0, scale);
                gFrac = Math.Clamp(gFrac, 0, scale);
                bFrac = Math.Clamp(bFrac, 0, scale);

                // The upper index is capped so the top value 255 reuses the last cell with a
                // fraction of 0.
                int r0 = (int)rFrac, r1 = Math.Min(r0 + 1, Size - 1);
                int g0 = (int)gFrac, g1 = Math.Min(g0 + 1, Size - 1);
                int b0 = (int)bFrac, b1 = Math.Min(b0 + 1, Size - 1);

                float rt = rFrac - r0, gt = gFrac - g0, bt = bFrac - b0;

                var c000 = Sample(r0, g0, b0);
                var c100 = Sample(r1, g0, b0);
                var c010 = Sample(r0, g1, b0);
                var c110 = Sample(r1, g1, b0);
                var c001 = Sample(r0, g0, b1);
                var c101 = Sample(r1, g0, b1);
                var c011 = Sample(r0, g1, b1);
                var c111 = Sample(r1, g1, b1);

                float outR = Lerp3(c000.R, c100.R, c010.R, c110.R, c001.R, c101.R, c011.R, c111.R, rt, gt, bt);
                float outG = Lerp3(c000.G, c100.G, c010.G, c110.G, c001.G, c101.G, c011.G, c111.G, rt, gt, bt);
                float outB = Lerp3(c000.B, c100.B, c010.B, c110.B, c001.B, c101.B, c011.B, c111.B, rt, gt, bt);

                // The result is clamped and truncated to a byte, and the source alpha is kept.
                image[x, y] = new Rgba32(
                    (byte)Math.Clamp(outR * 255, 0, 255),
                    (byte)Math.Clamp(outG * 255, 0, 255),
                    (byte)Math.Clamp(outB * 255, 0, 255),
                    p.A);
            }
        }
    }

    /// <summary>Apply LUT to an image file on disk. Saves back to the same path.</summary>
    public async Task ApplyToFileAsync(string path)
    {
        // Loaded as Rgba32 because Apply requires that format. The result overwrites the source
        // path with PNG-encoded data.
        var img = await Task.Run(() => Image.Load<Rgba32>(path));
        using (img)
        {
            await Task.Run(() => Apply(img));
            await Task.Run(() => img.SaveAsPng(path));
        }
    }

    /// <summary>
    /// Red varies fastest, so the index is b·Size² + g·Size + r.
    /// </summary>
    private (float R, float G, float B) Sample(int r, int g, int b)
        => _data[b * Size * Size + g * Size + r];

    /// <summary>
    /// Interpolates along red on the four cube edges, then along green, then along blue.
    /// </summary>
    private static float Lerp3(float c000, float c100, float c010, float c110,
                                float c001, float c101, float c011, float c111,
                                float t0, float t1, float t2)
    {
        float c00 = c000 + (c100 - c000) * t0;
        float c10 = c010 + (c110 - c010) * t0;
        float c01 = c001 + (c101 - c001) * t0;
        float c11 = c011 + (c111 - c011) * t0;
        float c0 = c00 + (c10 - c00) * t1;
        float c1 = c01 + (c11 - c01) * t1;
        return c0 + (c1 - c0) * t2;
    }
}
