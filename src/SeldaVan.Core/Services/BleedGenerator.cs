/*
 * Rounds the corners of card artwork and grows it by a bleed margin, overwriting the image file
 * with the result as PNG. ProcessFileAsync loads the file, converts millimetres to pixels,
 * resolves Auto through DetectBleedMode, then fills the corner areas (black fill for EdgeStretch,
 * neighbour-averaging dilation otherwise) before one of three edge extenders returns a new, larger
 * canvas. IsInCornerRegion defines the corner areas both fill routines share, and the
 * content-aware extender needs its edge passes to run before its corner and blur steps. NeedsBleed
 * is a separate aspect-ratio test that touches no pixels.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SeldaVan.Core.Services;

/// <summary>
/// Print-grade bleed generator.
/// 
/// BLEED MODES:
///   Auto          — Detect if artwork has dark borders, use EdgeStretch or MirrorFlip
///   EdgeStretch   — Surround the artwork with a solid black border (matches dark borders)
///   MirrorFlip    — Mirror artwork content outward from each edge
///   ContentAware  — Blend edge content with fade-out gradient (for gradient artwork)
///   None          — No bleed border is added
/// </summary>
public static class BleedGenerator
{
    public enum BleedMode
    {
        Auto,
        EdgeStretch,
        MirrorFlip,
        ContentAware,
        /// <summary>
        /// None skips the border, but corners are still filled by the dilation routine, since only
        /// EdgeStretch selects the black fill.
        /// </summary>
        None,
    }

    /// <summary>
    /// Process a single card art file: round corners + add bleed border.
    /// 
    /// For cards where artwork already has dark (black) borders:
    ///   → Auto: Uses EdgeStretch (solid black border)
    ///   → Dark or transparent corner pixels are filled with black
    /// 
    /// For cards where artwork reaches the edge (flush cards):
    ///   → Auto: Uses MirrorFlip (mirrors card edges outward)
    ///   → Corners are filled by morphological dilation per corner zone
    /// </summary>
    /// <param name="path">Path to the image file (PNG or JPG).</param>
    /// <param name="cornerRadiusMM">Corner radius in mm (e.g. 3).</param>
    /// <param name="bleedMM">Bleed margin in mm (e.g. 3).</param>
    /// <param name="mode">Bleed mode (Auto detects the right one).</param>
    public static async Task ProcessFileAsync(
        string path, double cornerRadiusMM, double bleedMM, BleedMode mode = BleedMode.Auto)
    {
        if (!File.Exists(path))
            return;

        // If both values are zero or negative the file is left unchanged; otherwise it is
        // rewritten as PNG, even in None mode.
        if (bleedMM <= 0 && cornerRadiusMM <= 0)
            return;

        // The returned task completes only after the file at path has been overwritten on a
        // thread-pool thread.
        await Task.Run(() =>
        {
            using var image = Image.Load<Rgba32>(path);

            // Convert mm → pixels using scaling factor
            // based on a 63mm x 88mm card
            double pixelsPerMM = Math.Max(image.Width / 63.0, image.Height / 88.0);
            // The larger per-millimetre scale is used, so artwork off the 63:88 ratio is measured
            // by its relatively longer side. Example: 630×880 px gives 10 px/mm, so 3 mm corners
            // and 3 mm bleed both become 30 px.
            int cornerRadiusPx = (int)Math.Round(cornerRadiusMM * pixelsPerMM);
            int bleedPx = (int)Math.Round(bleedMM * pixelsPerMM);

            // Auto only ever resolves to EdgeStretch or MirrorFlip, so ContentAware must be
            // requested explicitly.
            if (mode == BleedMode.Auto)
                mode = DetectBleedMode(image);

            // Step 1: Fill corner regions
            if (cornerRadiusPx > 0)
            {
                // Corners are filled before the border is added, so the extenders mirror or blend
                // from the filled corners rather than from transparent or dark background.
                if (mode == BleedMode.EdgeStretch)
                    FillCornersBlack(image, cornerRadiusPx);
                else
                    FillCornersMorphological(image, cornerRadiusPx);
            }

            // Step 2: Extend edges for bleed border
            Image<Rgba32>? bledImg = null;
            if (bleedPx > 0 && mode != BleedMode.None)
            {
                bledImg = mode switch
                {
                    BleedMode.EdgeStretch => ExtendEdgesSolidBlack(image, bleedPx),
                    BleedMode.ContentAware => ExtendEdgesContentAware(image, bleedPx),
                    BleedMode.MirrorFlip => ExtendEdgesMirror(image, bleedPx),
                    _ => ExtendEdgesSolidBlack(image, bleedPx),
                };
            }

            // Save as PNG
            Image output = bledImg ?? image.Clone();
            // The output replaces the original file as PNG whatever its extension, so a .jpg path
            // ends up holding PNG data.
            output.SaveAsPng(path);
            output.Dispose();
        });
    }

    /// <summary>
    /// Detect whether artwork has significant black borders or is edge-to-edge flush.
    /// </summary>
    public static BleedMode DetectBleedMode(Image<Rgba32> image)
    {
        int h = image.Height;
        int w = image.Width;

        // The top and bottom 20% of rows are skipped. Example: h = 880 gives skipY = 176 and
        // samples rows 176 to 703, 528 rows.
        int skipY = h * 2 / 10;
        int sampleStart = skipY;
        int sampleEnd = h - skipY;
        int sampleHeight = sampleEnd - sampleStart;

        if (sampleHeight <= 0)
            return BleedMode.EdgeStretch;

        // Each row tests a strip of 1 to 5 columns at each side, one column per 50 px of width:
        // 630 px wide gives 12, capped to 5.
        int sampleDepth = Math.Max(1, Math.Min(5, w / 50));

        int leftDarkCount = 0;
        int rightDarkCount = 0;

        for (int y = sampleStart; y < sampleEnd; y++)
        {
            bool leftAllDark = true;
            for (int xOffset = 0; xOffset < sampleDepth; xOffset++)
            {
                var px = image[xOffset, y];
                // A pixel is dark only when all three channels are below 50; alpha is not checked,
                // so transparent pixels count by their stored colour.
                if (px.R >= 50 || px.G >= 50 || px.B >= 50)
                { leftAllDark = false; break; }
            }

            bool rightAllDark = true;
            for (int xOffset = 0; xOffset < sampleDepth; xOffset++)
            {
                var px = image[w - 1 - xOffset, y];
                if (px.R >= 50 || px.G >= 50 || px.B >= 50)
                { rightAllDark = false; break; }
            }

            if (leftAllDark) leftDarkCount++;
            if (rightAllDark) rightDarkCount++;
        }

        double leftRatio = (double)leftDarkCount / sampleHeight;
        double rightRatio = (double)rightDarkCount / sampleHeight;

        // Both sides must be dark on more than 60% of sampled rows; with 528 rows that is at least
        // 317 per side. One dark side alone gives MirrorFlip.
        return (leftRatio > 0.6 && rightRatio > 0.6)
            ? BleedMode.EdgeStretch
            : BleedMode.MirrorFlip;
    }

    /// <summary>
    /// Check if artwork needs bleed (aspect ratio closer to the card than to card plus bleed).
    /// </summary>
    public static bool NeedsBleed(int imageWidth, int imageHeight,
        double cardWidthMM, double cardHeightMM, double bleedMM = 3.0)
    {
        double imgAspect = (double)imageWidth / imageHeight;
        double cardAspect = cardWidthMM / cardHeightMM;
        double cardPlusBleedAspect = (cardWidthMM + 2 * bleedMM) / (cardHeightMM + 2 * bleedMM);

        // Example for 63×88 mm with 3 mm bleed: card aspect 0.716, with bleed 69/94 = 0.734; a
        // 630×880 image (0.716) needs bleed, a 690×940 image (0.734) does not.
        return Math.Abs(imgAspect - cardAspect) < Math.Abs(imgAspect - cardPlusBleedAspect);
    }

    // ── Black Fill Corner (EdgeStretch mode) ──
    private static void FillCornersBlack(Image<Rgba32> image, int cornerRadius)
    {
        int w = image.Width;
        int h = image.Height;
        // The radius is capped at a quarter of the shorter side, so opposite corner areas at most
        // meet; r of zero or less means nothing to fill.
        int r = Math.Min(cornerRadius, Math.Min(w, h) / 4);
        if (r <= 0) return;

        var black = new Rgba32(0, 0, 0, 255);

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                if (!IsInCornerRegion(x, y, w, h, r))
                    continue;

                var px = image[x, y];
                // Only mostly transparent (alpha under 200) or near-black (all channels under 30)
                // pixels become opaque black; coloured artwork inside the corner area is kept.
                if (px.A < 200 || (px.R < 30 && px.G < 30 && px.B < 30))
                    image[x, y] = black;
            }
        }
    }

    // ── Morphological Dilation Corner (non-EdgeStretch modes) ──
    private static void FillCornersMorphological(Image<Rgba32> image, int cornerRadius)
    {
        int w = image.Width;
        int h = image.Height;
        int r = Math.Min(cornerRadius, Math.Min(w, h) / 4);
        if (r <= 0) return;

        // mask holds 1 for known pixels and 0 for corner background to be filled; rgbData holds
        // known colours scaled to 0–1 and stays zero for unknown ones.
        float[,] mask = new float[h, w];
        float[,,] rgbData = new float[h, w, 3];

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var px = image[x, y];
                bool inCorner = IsInCornerRegion(x, y, w, h, r);
                // Background uses a stricter near-black test (channels under 15) than the black
                // fill's 30, plus the alpha-under-200 test; pixels outside the corner areas are
                // always known and act as colour sources.
                bool isBg = px.A < 200 || (px.R < 15 && px.G < 15 && px.B < 15);

                if (inCorner && isBg)
                    mask[y, x] = 0f;
                else
                {
                    mask[y, x] = 1.0f;
                    rgbData[y, x, 0] = px.R / 255f;
                    rgbData[y, x, 1] = px.G / 255f;
                    rgbData[y, x, 2] = px.B / 255f;
                }
            }
        }

        int iteration = 1;
        // The search window doubles each pass, radius 1, 2, 4 and so on; the loop stops once the
        // four outermost image pixels are known, or after the pass with radius 256, so nine passes
        // at most.
        while (!AllCornersFilled(mask, w, h))
        {
            // Reads come from the previous pass's arrays and writes go to these copies, so pixels
            // filled in this pass feed others only from the next pass on.
            float[,] newMask = (float[,])mask.Clone();
            float[,,] newRgb = (float[,,])rgbData.Clone();

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (mask[y, x] >= 1.0f) continue;
                    if (!IsInCornerRegion(x, y, w, h, r)) continue;

                    // Mask values are only 0 or 1, so the weighted sum is a plain mean of the
                    // known pixels in the (2·iteration+1)-square window, up to 8 neighbours at
                    // radius 1.
                    float sumR = 0, sumG = 0, sumB = 0, sumW = 0;

                    for (int dy = -iteration; dy <= iteration; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= h) continue;
                        for (int dx = -iteration; dx <= iteration; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= w) continue;
                            float alpha = mask[ny, nx];
                            if (alpha <= 0) continue;

                            sumR += rgbData[ny, nx, 0] * alpha;
                            sumG += rgbData[ny, nx, 1] * alpha;
                            sumB += rgbData[ny, nx, 2] * alpha;
                            sumW += alpha;
                        }
                    }

                    if (sumW > 0)
                    {
                        newRgb[y, x, 0] = sumR / sumW;
                        newRgb[y, x, 1] = sumG / sumW;
                        newRgb[y, x, 2] = sumB / sumW;
                        newMask[y, x] = 1.0f;
                    }
                }
            }

            mask = newMask;
            rgbData = newRgb;

            if (iteration > 128) break;
            iteration *= 2;
        }

        // Every known corner-area pixel, originals included, is written back with alpha 255;
        // pixels still unknown after the last pass keep their original values.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (IsInCornerRegion(x, y, w, h, r) && mask[y, x] >= 1.0f)
                    image[x, y] = new Rgba32(
                        (byte)Math.Clamp(rgbData[y, x, 0] * 255f, 0, 255),
                        (byte)Math.Clamp(rgbData[y, x, 1] * 255f, 0, 255),
                        (byte)Math.Clamp(rgbData[y, x, 2] * 255f, 0, 255), 255);
    }

    // ── Corner region detection ──
    private static bool IsInCornerRegion(int x, int y, int w, int h, int r)
    {
        var corners = new (int cx, int cy)[]
        {
            (r, r), (w - r, r), (r, h - r), (w - r, h - r)
        };
        foreach (var (cx, cy) in corners)
        {
            // A pixel is in a corner area when it lies within r of a centre on both axes but
            // strictly outside the circle of radius r. With r = 30, (0,0) is 42.4 px from centre
            // (30,30) and qualifies, while (30,0) lies exactly on the arc and does not.
            if (Math.Abs(x - cx) <= r && Math.Abs(y - cy) <= r)
            {
                double dx = x - cx, dy = y - cy;
                if (dx * dx + dy * dy > (double)r * r)
                    return true;
            }
        }
        return false;
    }

    private static bool AllCornersFilled(float[,] mask, int w, int h)
    {
        // Completion is judged from the four outermost image pixels alone; if those were never
        // background, the dilation loop does not run.
        return mask[0, 0] >= 1.0f && mask[0, w - 1] >= 1.0f
            && mask[h - 1, 0] >= 1.0f && mask[h - 1, w - 1] >= 1.0f;
    }

    // ══════════════════════════════════════════════════════════════
    // BLEED MODE: Solid Black Border
    // ══════════════════════════════════════════════════════════════

    private static Image<Rgba32> ExtendEdgesSolidBlack(Image<Rgba32> source, int bleed)
    {
        int srcW = source.Width, srcH = source.Height;
        // The canvas grows by the bleed on every side: a 630×880 image with 30 px bleed becomes
        // 690×940.
        int destW = srcW + 2 * bleed, destH = srcH + 2 * bleed;
        // The canvas is pre-filled with opaque black, so drawing the artwork at (bleed, bleed)
        // leaves a uniform black frame.
        var result = new Image<Rgba32>(destW, destH, new Rgba32(0, 0, 0, 255));
        result.Mutate(ctx => ctx.DrawImage(source, new Point(bleed, bleed), 1f));
        return result;
    }

    // ══════════════════════════════════════════════════════════════
    // BLEED MODE: Mirror Flip
    // ══════════════════════════════════════════════════════════════

    private static Image<Rgba32> ExtendEdgesMirror(Image<Rgba32> source, int bleed)
    {
        int srcW = source.Width, srcH = source.Height;
        int destW = srcW + 2 * bleed, destH = srcH + 2 * bleed;
        int seamBlend = Math.Min(4, bleed);
        // The canvas starts transparent; every border pixel is overwritten below except where the
        // bleed is wider than the artwork.
        var result = new Image<Rgba32>(destW, destH);

        result.Mutate(ctx => ctx.DrawImage(source, new Point(bleed, bleed), 1f));

        for (int y = 0; y < srcH; y++)
        {
            for (int i = 0; i < bleed + seamBlend && i < srcW; i++)
            {
                int srcXL = Math.Clamp(i, 0, srcW - 1);
                // The edge is reflected: with bleed 30, source column 0 lands at column 29, just
                // outside the card, and source column 29 at column 0.
                int destXL = bleed - 1 - i;
                if (destXL >= 0 && destXL < destW)
                    result[destXL, y + bleed] = source[srcXL, y];
            }
        }
        for (int y = 0; y < srcH; y++)
        {
            for (int i = 0; i < bleed + seamBlend && i < srcW; i++)
            {
                int srcXR = Math.Clamp(srcW - 1 - i, 0, srcW - 1);
                // With srcW 630 and bleed 30, source column 629 goes to column 660, the first one
                // past the card.
                int destXR = srcW + bleed + i;
                if (destXR >= 0 && destXR < destW)
                    result[destXR, y + bleed] = source[srcXR, y];
            }
        }
        for (int x = 0; x < srcW; x++)
        {
            for (int i = 0; i < bleed + seamBlend && i < srcH; i++)
            {
                int srcYT = Math.Clamp(i, 0, srcH - 1);
                int destYT = bleed - 1 - i;
                if (destYT >= 0 && destYT < destH)
                    result[x + bleed, destYT] = source[x, srcYT];
            }
        }
        for (int x = 0; x < srcW; x++)
        {
            for (int i = 0; i < bleed + seamBlend && i < srcH; i++)
            {
                int srcYB = Math.Clamp(srcH - 1 - i, 0, srcH - 1);
                int destYB = srcH + bleed + i;
                if (destYB >= 0 && destYB < destH)
                    result[x + bleed, destYB] = source[x, srcYB];
            }
        }
        // Each corner square is reflected across both axes from the matching corner of the
        // artwork; the clamps keep indices in range when the bleed exceeds the artwork size.
        for (int dy = 0; dy < bleed; dy++)
        {
            for (int dx = 0; dx < bleed; dx++)
            {
                int mirrorX = Math.Clamp(dx, 0, srcW - 1);
                int mirrorY = Math.Clamp(dy, 0, srcH - 1);
                int mirrorXR = Math.Clamp(srcW - 1 - dx, 0, srcW - 1);
                int mirrorYB = Math.Clamp(srcH - 1 - dy, 0, srcH - 1);
                result[bleed - 1 - dx, bleed - 1 - dy] = source[mirrorX, mirrorY];
                result[srcW + bleed + dx, bleed - 1 - dy] = source[mirrorXR, mirrorY];
                result[bleed - 1 - dx, srcH + bleed + dy] = source[mirrorX, mirrorYB];
                result[srcW + bleed + dx, srcH + bleed + dy] = source[mirrorXR, mirrorYB];
            }
        }
        return result;
    }

    // ══════════════════════════════════════════════════════════════
    // BLEED MODE: Content-Aware Edge Blend (for gradient artwork)
    // ══════════════════════════════════════════════════════════════

    private static Image<Rgba32> ExtendEdgesContentAware(Image<Rgba32> source, int bleed)
    {
        int srcW = source.Width, srcH = source.Height;
        int destW = srcW + 2 * bleed, destH = srcH + 2 * bleed;
        var result = new Image<Rgba32>(destW, destH);

        // Copy original artwork
        result.Mutate(ctx => ctx.DrawImage(source, new Point(bleed, bleed), 1f));

        // Band depth is the bleed clamped to 3–12 pixels, e.g. 12 for a 30 px bleed.
        int sampleDepth = Math.Max(3, Math.Min(bleed, 12));

        // LEFT EDGE: blend bleed toward left-edge average color with fade
        for (int y = 0; y < srcH; y++)
        {
            var (avgR, avgG, avgB) = SampleEdgeBand(source, 0, y, sampleDepth, 1, 0, srcW, srcH);
            for (int i = 0; i < bleed; i++)
            {
                // fade = (1 − i/bleed)² weights the edge pixel: i = 0 copies it exactly, and with
                // bleed 30, i = 15 gives 0.25, so the outer border leans toward the band average.
                float t = 1f - (float)i / bleed;
                float fade = t * t;
                result[bleed - 1 - i, y + bleed] = BlendToward(avgR, avgG, avgB, source[0, y], fade);
            }
        }

        // RIGHT EDGE
        for (int y = 0; y < srcH; y++)
        {
            // The right band is sampled inward with step −1 from the last column, mirroring the
            // left pass.
            var (avgR, avgG, avgB) = SampleEdgeBand(source, srcW - 1, y, sampleDepth, -1, 0, srcW, srcH);
            for (int i = 0; i < bleed; i++)
            {
                float t = 1f - (float)i / bleed;
                float fade = t * t;
                result[srcW + bleed + i, y + bleed] = BlendToward(avgR, avgG, avgB, source[srcW - 1, y], fade);
            }
        }

        // TOP EDGE
        for (int x = 0; x < srcW; x++)
        {
            var (avgR, avgG, avgB) = SampleEdgeBand(source, x, 0, sampleDepth, 0, 1, srcW, srcH);
            for (int i = 0; i < bleed; i++)
            {
                float t = 1f - (float)i / bleed;
                float fade = t * t;
                result[x + bleed, bleed - 1 - i] = BlendToward(avgR, avgG, avgB, source[x, 0], fade);
            }
        }

        // BOTTOM EDGE
        for (int x = 0; x < srcW; x++)
        {
            var (avgR, avgG, avgB) = SampleEdgeBand(source, x, srcH - 1, sampleDepth, 0, -1, srcW, srcH);
            for (int i = 0; i < bleed; i++)
            {
                float t = 1f - (float)i / bleed;
                float fade = t * t;
                result[x + bleed, srcH + bleed + i] = BlendToward(avgR, avgG, avgB, source[x, srcH - 1], fade);
            }
        }

        // Corners: diagonal blend
        FillCornerContentAware(result, source, bleed, 0, 0, 1, 1, srcW, srcH);
        // The corners run after all four edge passes because each one blends toward pixels those
        // passes already wrote.
        FillCornerContentAware(result, source, bleed, srcW - 1, 0, -1, 1, srcW, srcH);
        FillCornerContentAware(result, source, bleed, 0, srcH - 1, 1, -1, srcW, srcH);
        FillCornerContentAware(result, source, bleed, srcW - 1, srcH - 1, -1, -1, srcW, srcH);

        // Blur bleed zone for smooth transitions
        ApplyBleedZoneBlur(result, bleed, srcW, srcH, Math.Max(2, bleed / 4));

        return result;
    }

    private static (float r, float g, float b) SampleEdgeBand(
        Image<Rgba32> img, int startX, int startY,
        int depth, int dx, int dy, int w, int h)
    {
        float totalR = 0, totalG = 0, totalB = 0, totalWeight = 0;
        for (int d = 0; d < depth; d++)
        {
            int x = startX + d * dx;
            int y = startY + d * dy;
            if (x < 0 || x >= w || y < 0 || y >= h) break;
            // Weights 1/(1+d) favour pixels nearest the edge: at depth 3 they are 1, 0.5 and 0.33,
            // so the edge pixel carries about 55% of the average. Sampling stops at the image
            // boundary.
            float weight = 1f / (1 + d);
            var px = img[x, y];
            totalR += px.R * weight;
            totalG += px.G * weight;
            totalB += px.B * weight;
            totalWeight += weight;
        }
        // Zero total weight means no pixel was read, which gives black.
        return totalWeight > 0
            ? (totalR / totalWeight, totalG / totalWeight, totalB / totalWeight)
            : (0f, 0f, 0f);
    }

    private static Rgba32 BlendToward(float avgR, float avgG, float avgB,
        Rgba32 edgePx, float fade)
    {
        // A fade of 1 gives the edge pixel and 0 the band average; the result is always opaque.
        float r = edgePx.R * fade + avgR * (1f - fade);
        float g = edgePx.G * fade + avgG * (1f - fade);
        float b = edgePx.B * fade + avgB * (1f - fade);
        return new Rgba32((byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255),
                          (byte)Math.Clamp(b, 0, 255), 255);
    }

    private static void FillCornerContentAware(
        Image<Rgba32> result, Image<Rgba32> source, int bleed,
        int cornerX, int cornerY, int dirX, int dirY, int srcW, int srcH)
    {
        // The artwork's corner pixel seeds the whole square; dirX and dirY point from that corner
        // into the card, so stepping by −dir moves outward.
        var edgePx = source[cornerX, cornerY];
        int destCornerX = cornerX + bleed, destCornerY = cornerY + bleed;

        for (int row = 0; row < bleed; row++)
        {
            for (int col = 0; col < bleed; col++)
            {
                // Here row counts horizontal steps outward and col vertical steps; their product
                // is 1 at the cell diagonally touching the card corner and falls toward 0 at the
                // outer corner, e.g. 0.25 halfway along both axes.
                float t_col = 1f - (float)row / bleed;
                float t_row = 1f - (float)col / bleed;
                float fade = t_col * t_row;

                // the pixel one step nearer the card on the diagonal, already filled
                int diagX = destCornerX - dirX * row;
                // For the first row or column the diagonal neighbour falls on the card or an edge
                // strip; otherwise it is a cell of this square written earlier in the loops, so
                // the result depends on this iteration order.
                int diagY = destCornerY - dirY * col;
                diagX = Math.Clamp(diagX, 0, result.Width - 1);
                diagY = Math.Clamp(diagY, 0, result.Height - 1);
                var diagPx = result[diagX, diagY];

                float blendR = edgePx.R * fade + diagPx.R * (1f - fade);
                float blendG = edgePx.G * fade + diagPx.G * (1f - fade);
                float blendB = edgePx.B * fade + diagPx.B * (1f - fade);

                int absX = destCornerX - dirX * (row + 1);
                int absY = destCornerY - dirY * (col + 1);

                // The bounds check keeps writes on the canvas.
                if (absX >= 0 && absX < result.Width && absY >= 0 && absY < result.Height)
                {
                    result[absX, absY] = new Rgba32(
                        (byte)Math.Clamp(blendR, 0, 255), (byte)Math.Clamp(blendG, 0, 255),
                        (byte)Math.Clamp(blendB, 0, 255), 255);
                }
            }
        }
    }

    /// <summary>
    /// Blur only the bleed border zone to soften seams.
    /// </summary>
    private static void ApplyBleedZoneBlur(Image<Rgba32> img, int bleed, int srcW, int srcH, int radius)
    {
        // A radius of zero or less leaves the image unblurred.
        if (radius <= 0) return;
        // The card area is saved first and drawn back after the blur, so only the border stays
        // blurred, though border pixels near the seam still pick up card colours. The caller
        // passes max(2, bleed/4), 7 for a 30 px bleed.
        using var cardArea = img.Clone(ctx => ctx.Crop(new Rectangle(bleed, bleed, srcW, srcH)));
        img.Mutate(ctx => ctx.GaussianBlur(radius));
        img.Mutate(ctx => ctx.DrawImage(cardArea, new Point(bleed, bleed), 1f));
    }
}
