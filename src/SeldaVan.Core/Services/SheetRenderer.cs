/*
 * Renders card-sheet pages to PNG bytes, either at the config's DPI or as a scaled-down preview.
 * Each card image is decoded once per path, colour-adjusted, optionally upscaled and kept in a
 * cache that this instance owns. For each slot the cached image is cloned, trimmed of surplus
 * bleed, resized and rotated, then drawn onto a white canvas. Silhouette marks go under the cards,
 * and guides and page info go on top. The cache is emptied whenever the colour key changes or a
 * different upscaler is set. PreCacheCardsAsync can fill the cache ahead of rendering; otherwise
 * PlaceCardAsync fills it on demand.
 */
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SeldaVan.Core.Services;

/// <summary>
/// Renders printable sheet pages by composing card images onto a sheet canvas.
/// </summary>
public class SheetRenderer : ISheetRenderer
{
    private readonly IColorAdjustmentService _colorService;
    private ImageUpscaler? _autoUpscaler;
    /// <summary>
    /// Keyed by card file path and holding images already adjusted and upscaled; ClearCache
    /// disposes them, so callers must not keep references to them.
    /// </summary>
    private readonly Dictionary<string, Image<Rgba32>> _sourceCache = new();
    /// <summary>
    /// BuildColorKey always returns text containing '|' separators, so it never equals this initial
    /// empty string and the first call always records a key.
    /// </summary>
    private string _colorKey = ""; // tracks color settings to invalidate cache
    /// <summary>
    /// These three values feed NeedsUpscale and are only read while an upscaler is set.
    /// </summary>
    private double _autoUpscaleCardWidthMM = 63;
    private double _autoUpscaleCardHeightMM = 88;
    private int _autoUpscaleTargetDpi = 600;

    public SheetRenderer(IColorAdjustmentService colorService)
    {
        _colorService = colorService;
    }

    /// <summary>
    /// The instances are compared by reference. Passing the same upscaler again with new card sizes
    /// or DPI replaces the values but keeps the images already cached.
    /// </summary>
    public void SetAutoUpscaler(ImageUpscaler upscaler, double cardWidthMM = 63, double cardHeightMM = 88, int targetDpi = 600)
    {
        // cards cached under another upscaler were sized by it: drop them, as a colour change does
        if (upscaler != _autoUpscaler) ClearCache();
        _autoUpscaler = upscaler;
        _autoUpscaleCardWidthMM = cardWidthMM;
        _autoUpscaleCardHeightMM = cardHeightMM;
        _autoUpscaleTargetDpi = targetDpi;
    }

    public async Task PreCacheCardsAsync(IEnumerable<string> cardPaths, LayoutConfig config,
        IProgress<BatchProgress>? progress = null, CancellationToken ct = default)
    {
        var colorKey = BuildColorKey(config);
        // This is the same colour check as InvalidateIfColorChanged, so images cached here match
        // what a later render with this config expects.
        if (colorKey != _colorKey) { ClearCache(); _colorKey = colorKey; }

        // Empty paths, missing files, already cached paths and duplicates are skipped, so the
        // progress totals count only the images actually decoded here.
        var unique = cardPaths.Where(p => !string.IsNullOrEmpty(p) && File.Exists(p) && !_sourceCache.ContainsKey(p)).Distinct().ToList();
        for (int i = 0; i < unique.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new BatchProgress
            {
                CurrentPage = i + 1,
                TotalPages = unique.Count,
                StatusMessage = $"Caching card {i + 1} of {unique.Count}..."
            });
            var img = await Image.LoadAsync<Rgba32>(unique[i], ct);
            // If an adjustment, the upscale or a cancellation throws, the decoded image is
            // disposed before rethrowing, so no half-processed image reaches the cache.
            try
            {
                _colorService.ApplyAdjustments(img, config);
                if (_autoUpscaler != null && _autoUpscaler.NeedsUpscale(img.Width, img.Height, _autoUpscaleCardWidthMM, _autoUpscaleCardHeightMM, _autoUpscaleTargetDpi))
                {
                    progress?.Report(new BatchProgress
                    {
                        CurrentPage = i + 1, TotalPages = unique.Count,
                        StatusMessage = $"Upscaling card {i + 1} of {unique.Count} ({img.Width}×{img.Height} → {img.Width * _autoUpscaler.ScaleFactor}×{img.Height * _autoUpscaler.ScaleFactor})..."
                    });
                    // The upscale runs on a pool thread; the original is disposed only after its
                    // replacement exists.
                    var upscaled = await Task.Run(() => _autoUpscaler.UpscaleInMemory(img, ct), ct);
                    img.Dispose();
                    img = upscaled;
                }
            }
            catch
            {
                img.Dispose();
                throw;
            }
            // From here the cache owns the image, and ClearCache disposes it.
            _sourceCache[unique[i]] = img;
        }
    }

    public void ClearCache()
    {
        foreach (var img in _sourceCache.Values)
        {
            // A failing Dispose is swallowed so the remaining images are still disposed and the
            // dictionary still ends up empty.
            try
            {
                img.Dispose();
            }
            catch
            {
                // Intentionally left blank.
            }
        }
        _sourceCache.Clear();
    }

    public async Task<byte[]> RenderSheetAsync(LayoutConfig config, List<CardSlot> slots, bool isBackPage,
        CancellationToken ct = default)
    {
        // This runs before any slot is drawn, so a colour change never mixes stale cached images
        // into this page.
        InvalidateIfColorChanged(config);

        // The canvas is at full print resolution and is disposed when the method returns.
        using var sheet = new Image<Rgba32>(config.EffectivePageWidthPx, config.EffectivePageHeightPx, Color.White);

        // Silhouette blocks (under the cards)
        if (config.UseSilhouette)
        {
            // Drawn first so that cards overlapping a mark cover it.
            DrawSilhouetteMarks(sheet, config);
        }

        // Back offset
        double offsetXpx = isBackPage ? config.BackOffsetXmm * config.Dpi / 25.4 : 0;
        // The millimetres are converted to pixels only on back pages; for example, 0.5 mm at 300
        // DPI gives 0.5 × 300 / 25.4 ≈ 5.91 px.
        double offsetYpx = isBackPage ? config.BackOffsetYmm * config.Dpi / 25.4 : 0;

        // draw cards
        foreach (var slot in slots)
        {
            ct.ThrowIfCancellationRequested();
            if (slot.IsExcluded || slot.Card == null) continue;

            // A shifted copy is made so the caller's slot list is left unchanged. IsExcluded is
            // not copied, but excluded slots have already been skipped above.
            var adjustedSlot = slot;
            if (offsetXpx != 0 || offsetYpx != 0)
            {
                adjustedSlot = new CardSlot
                {
                    X = slot.X + offsetXpx, Y = slot.Y + offsetYpx,
                    Width = slot.Width, Height = slot.Height,
                    RotationDegrees = slot.RotationDegrees,
                    FlipCard180 = slot.FlipCard180,
                    Card = slot.Card
                };
            }

            await PlaceCardAsync(sheet, adjustedSlot, config);
        }

        // Guides
        if (config.GuidesStyle != GuidesStyle.None && !config.UseSilhouette)
        {
            // Guides are skipped in silhouette mode and drawn after the cards so they lie on top.
            // They use the unshifted slots, so on back pages they do not follow the offset.
            DrawGuides(sheet, slots, config);
        }

        // page info (debug)
        if (config.ShowPageInfo)
        {
            DrawPageInfo(sheet, config, isBackPage);
        }

        using var ms = new MemoryStream();
        // The RGB colour type drops the alpha channel; Level1 favours encoding speed over file
        // size.
        await sheet.SaveAsPngAsync(ms, new PngEncoder { ColorType = PngColorType.Rgb, CompressionLevel = PngCompressionLevel.Level1 }, ct);
        return ms.ToArray();
    }

    public async Task<byte[]> RenderPreviewAsync(LayoutConfig config, List<CardSlot> slots, bool isBackPage,
        int previewDpi = 150, CancellationToken ct = default)
    {
        InvalidateIfColorChanged(config);
        
        // Working on a clone leaves the caller's config untouched. For example, previewDpi 150
        // with Dpi 600 gives a scale of 0.25, so a slot at X = 1200 px lands at 300 px.
        var preview = config.Clone();
        double scale = (double)previewDpi / config.Dpi;
        preview.Dpi = previewDpi;

        int w = preview.EffectivePageWidthPx;
        int h = preview.EffectivePageHeightPx;

        using var sheet = new Image<Rgba32>(w, h, Color.White);

        // silhouette block should be under the cards
        if (preview.UseSilhouette)
        {
            DrawSilhouetteMarks(sheet, preview);
        }

        // The offset is computed directly at preview DPI, so it is added after the slot
        // coordinates are scaled, not scaled again.
        double offsetXpx = isBackPage ? preview.BackOffsetXmm * preview.Dpi / 25.4 : 0;
        double offsetYpx = isBackPage ? preview.BackOffsetYmm * preview.Dpi / 25.4 : 0;

        foreach (var slot in slots)
        {
            ct.ThrowIfCancellationRequested();
            if (slot.IsExcluded || slot.Card == null) continue;

            var scaledSlot = new CardSlot
            {
                X = slot.X * scale + offsetXpx, Y = slot.Y * scale + offsetYpx,
                Width = slot.Width * scale, Height = slot.Height * scale,
                RotationDegrees = slot.RotationDegrees,
                FlipCard180 = slot.FlipCard180,
                Card = slot.Card
            };

            // The cache is shared with full renders, so a preview reuses the full-size source and
            // shrinks it in PlaceCardAsync.
            await PlaceCardAsync(sheet, scaledSlot, preview);
        }

        // on the back page, outline the unshifted slot positions so the offset is visible
        if (isBackPage)
        {
            if (offsetXpx != 0 || offsetYpx != 0)
            {
                // The pen widens with DPI but never drops below 1 px: 150 DPI gives 1 px and 300
                // DPI gives 2 px.
                float penW = Math.Max(1, (float)(preview.Dpi / 150.0));
                var dashColor = Color.ParseHex("#FF4444");

                // Drawn after the cards so the red outlines stay visible over them.
                sheet.Mutate(ctx =>
                {
                    foreach (var slot in slots)
                    {
                        if (slot.IsExcluded || slot.Card == null) continue;
                        // Draw original slot outline in red
                        float x = (float)(slot.X * scale);
                        float y = (float)(slot.Y * scale);
                        float sw = (float)(slot.Width * scale);
                        float sh = (float)(slot.Height * scale);
                        ctx.Draw(Pens.Dash(dashColor, penW), new RectangleF(x, y, sw, sh));
                    }
                });
            }
        }

        // draw guides on preview too
        if (config.GuidesStyle != GuidesStyle.None && !config.UseSilhouette)
        {
            // Only geometry and exclusion are copied; DrawGuides reads nothing else from a slot.
            var scaledSlots = slots.Select(s => new CardSlot
            {
                X = s.X * scale, Y = s.Y * scale,
                Width = s.Width * scale, Height = s.Height * scale,
                IsExcluded = s.IsExcluded
            }).ToList();
            DrawGuides(sheet, scaledSlots, preview);
        }
        
        using var ms = new MemoryStream();
        await sheet.SaveAsPngAsync(ms, new PngEncoder { CompressionLevel = PngCompressionLevel.Level1 }, ct);
        return ms.ToArray();
    }

    private Task PlaceCardAsync(Image<Rgba32> sheet, CardSlot slot, LayoutConfig config)
    {
        // A slot whose file has vanished is skipped silently, leaving its area blank.
        if (slot.Card == null || !File.Exists(slot.Card.Path))
            return Task.CompletedTask;

        // source cache lets us avoid re-decoding the same image per slot
        Image<Rgba32> source;
        // On a miss, the image is adjusted with this config and possibly upscaled before caching,
        // so later slots showing the same card skip all of that work.
        if (!_sourceCache.TryGetValue(slot.Card.Path, out source!))
        {
            source = Image.Load<Rgba32>(slot.Card.Path);
            _colorService.ApplyAdjustments(source, config);
            // check auto-upscale before caching
            if (_autoUpscaler != null && _autoUpscaler.NeedsUpscale(source.Width, source.Height, _autoUpscaleCardWidthMM, _autoUpscaleCardHeightMM, _autoUpscaleTargetDpi))
            {
                var upscaled = _autoUpscaler.UpscaleInMemory(source);
                source.Dispose();
                source = upscaled;
            }
            _sourceCache[slot.Card.Path] = source;
        }

        // Cropping, resizing and rotating happen on a clone so the cached source stays intact for
        // other slots.
        using var card = source.Clone();

        // crop away the surplus bleed, then scale to the slot plus the kept bleed
        double cardBleedMM;
        double cropRefMM;
        // Three cases are handled. With InputBleedMM 3 and CropBleedMM 1, cardBleed is 3 mm and
        // cropRef is 1 mm, so 2 mm is trimmed from each side and 1 mm is kept. On the per-card
        // path both values are equal, so nothing is trimmed and the whole bleed is kept.
        if (config.InputBleedMM > 0)
        {
            cardBleedMM = config.InputBleedMM;
            cropRefMM = Math.Min(config.CropBleedMM, config.InputBleedMM);
        }
        else if (slot.Card.CropBleedMM > 0)
        {
            // (per-card bleed self-fit path)
            cardBleedMM = slot.Card.CropBleedMM;
            cropRefMM = slot.Card.CropBleedMM;
        }
        else
        {
            cardBleedMM = 0;
            cropRefMM = 0;
        }

        double cropDeltaMM = cardBleedMM - cropRefMM;

        if (cropDeltaMM > 0)
        {
            // The pixel count comes from the width and is reused for the height. For example, with
            // an 822 px wide image, a 63 mm card and a 2 mm delta: 2 × 822 / (63 + 6) ≈ 23.8,
            // which truncates to 23 px per side, so nw is 776.
            int crop = (int)(cropDeltaMM * card.Width / (config.CardWidthMM + 2 * cardBleedMM));   // in the image's own pixels
            int nw = Math.Max(1, card.Width - 2 * crop);
            int nh = Math.Max(1, card.Height - 2 * crop);
            card.Mutate(x => x.Crop(new Rectangle(crop, crop, nw, nh)));
        }

        // The kept bleed extends the drawn area past the slot on every side. With 1 mm at 300 DPI,
        // bleedPx ≈ 11.81, a 744.09 px slot renders 767 px wide, and the drawing starts 11.81 px
        // left of the slot.
        double bleedPx = cropRefMM / 25.4 * config.Dpi;
        int renderW = (int)(slot.Width + 2 * bleedPx);
        int renderH = (int)(slot.Height + 2 * bleedPx);
        int drawX = (int)(slot.X - bleedPx);
        int drawY = (int)(slot.Y - bleedPx);

        // scale card source to full render dimensions, rotating if needed
        if (slot.RotationDegrees != 0)
        {
            // Taking the absolute value folds negative angles, so -90 becomes 90. A sideways card
            // is resized to swapped dimensions so that after the rotation it fills
            // renderW×renderH. Exactly 45° or 135° counts as upright.
            double angle = Math.Abs(slot.RotationDegrees % 360);
            bool sideways = (angle > 45 && angle < 135) || (angle > 225 && angle < 315);
            if (sideways)
                card.Mutate(x => x.Resize(renderH, renderW));
            else
                card.Mutate(x => x.Resize(renderW, renderH));
            // The rotation uses the original signed angle; angles that are not multiples of 90°
            // enlarge the canvas to hold the rotated corners.
            card.Mutate(x => x.Rotate((float)slot.RotationDegrees));
        }
        else
        {
            card.Mutate(x => x.Resize(renderW, renderH));
        }

        // turned before the clip, so the clip takes off the part that lies past the sheet's edge
        if (slot.FlipCard180)
            card.Mutate(x => x.Rotate(180));

        // with bleed, crop-clip to sheet.
        if (bleedPx > 0)
        {
            // Negative draw positions become a crop from the left or top edge. For example, drawX
            // = -12 gives clipX = 12, and drawX is then set to 0. The width and height are also
            // limited to what fits before the right and bottom sheet edges.
            int clipX = Math.Max(0, -drawX);
            int clipY = Math.Max(0, -drawY);
            int clipW = Math.Min(card.Width - clipX, sheet.Width - Math.Max(0, drawX));
            int clipH = Math.Min(card.Height - clipY, sheet.Height - Math.Max(0, drawY));
            if (clipX > 0 || clipY > 0 || clipW < card.Width || clipH < card.Height)
            {
                // The width and height are kept at 1 or more so the Crop rectangle is never empty,
                // even when the card lies entirely off the sheet.
                clipW = Math.Max(1, clipW);
                clipH = Math.Max(1, clipH);
                card.Mutate(x => x.Crop(new Rectangle(clipX, clipY, clipW, clipH)));
                drawX = Math.Max(0, drawX);
                drawY = Math.Max(0, drawY);
            }
        }

        sheet.Mutate(x => x.DrawImage(card, new Point(drawX, drawY), 1f));
        return Task.CompletedTask;
    }

    private static string BuildColorKey(LayoutConfig config)
    {
        // CropBleedMM is part of the key too, so changing it also drops cached images. Other
        // config values, such as Dpi or InputBleedMM, do not affect the cache.
        return $"{config.Brightness}|{config.Contrast}|{config.Vibrance}|{config.Saturation}|{config.Gamma}|{config.Whitepoint}|{config.Blackpoint}|{config.CropBleedMM}";
    }

    private void InvalidateIfColorChanged(LayoutConfig config)
    {
        var key = BuildColorKey(config);
        if (key != _colorKey)
        {
            ClearCache();
            _colorKey = key;
        }
    }

    private void DrawGuides(Image<Rgba32> sheet, List<CardSlot> slots, LayoutConfig config)
    {
        // The width is converted from millimetres to pixels with a 1 px floor; for example, 0.2 mm
        // at 300 DPI gives 2.36 px. Colour B is drawn wider underneath (2.36 + 2.36 = 4.72 px; a 1
        // px line gets 3 px) so colour A shows with an outline.
        float thick = Math.Max(1f, (float)((config.GuidesWidthMM / 25.4) * config.Dpi));
        float outlineThick = thick + Math.Max(2f, thick);

        var colorA = ColorFromHex(config.GuidesColorA);
        var colorB = ColorFromHex(config.GuidesColorB);

        // unique grid edges from card slots
        var xPositions = new SortedSet<float>();
        var yPositions = new SortedSet<float>();
        float gridTop = float.MaxValue, gridBottom = 0, gridLeft = float.MaxValue, gridRight = 0;

        foreach (var slot in slots)
        {
            if (slot.IsExcluded) continue;

            float x0 = (float)slot.X;
            float y0 = (float)slot.Y;
            float x1 = (float)(slot.X + slot.Width);
            float y1 = (float)(slot.Y + slot.Height);

            xPositions.Add(x0);
            xPositions.Add(x1);
            yPositions.Add(y0);
            yPositions.Add(y1);
            if (y0 < gridTop) gridTop = y0;
            if (y1 > gridBottom) gridBottom = y1;
            if (x0 < gridLeft) gridLeft = x0;
            if (x1 > gridRight) gridRight = x1;
        }

        // With every slot excluded there are no edges to draw.
        if (xPositions.Count == 0) return;

        // This matches the bleed PlaceCardAsync keeps on the InputBleedMM path; per-card bleed is
        // not considered here.
        float bleedPx = config.InputBleedMM > 0
            ? (float)(Math.Min(config.CropBleedMM, config.InputBleedMM) / 25.4 * config.Dpi)
            : 0f;
        // The arms are 3 mm long (35.43 px at 300 DPI), or as long as the kept bleed if that is
        // larger, so marks always reach past the bleed.
        float guideExtPx = (float)(3.0 / 25.4 * config.Dpi);
        float extend = Math.Max(guideExtPx, bleedPx);

        sheet.Mutate(ctx =>
        {
            // Each unique edge becomes one line spanning the whole grid, extended by the same
            // amount at both ends.
            if (config.GuidesStyle == GuidesStyle.Extended)
            {
                foreach (float x in xPositions)
                {
                    float y0 = gridTop - extend;
                    float y1 = gridBottom + extend;
                    ctx.DrawLine(colorB, outlineThick, new PointF(x, y0), new PointF(x, y1));
                    ctx.DrawLine(colorA, thick, new PointF(x, y0), new PointF(x, y1));
                }
                foreach (float y in yPositions)
                {
                    float x0 = gridLeft - extend;
                    float x1 = gridRight + extend;
                    ctx.DrawLine(colorB, outlineThick, new PointF(x0, y), new PointF(x1, y));
                    ctx.DrawLine(colorA, thick, new PointF(x0, y), new PointF(x1, y));
                }
            }
            else if (config.GuidesStyle == GuidesStyle.Cross)
            {
                float arm = extend;
                foreach (var slot in slots)
                {
                    if (slot.IsExcluded) continue;
                    float sx = (float)slot.X;
                    float sy = (float)slot.Y;
                    float sw = (float)(slot.X + slot.Width);
                    float sh = (float)(slot.Y + slot.Height);

                    // cross at each of the 4 slot corners
                    float[][] corners = { new[]{ sx, sy }, new[]{ sw, sy }, new[]{ sx, sh }, new[]{ sw, sh } };
                    // Both outline arms of a cross are drawn before either coloured arm, so
                    // neither outline covers the crossing of the coloured lines.
                    foreach (var c in corners)
                    {
                        float cx = c[0], cy = c[1];
                        ctx.DrawLine(colorB, outlineThick, new PointF(cx - arm, cy), new PointF(cx + arm, cy));
                        ctx.DrawLine(colorB, outlineThick, new PointF(cx, cy - arm), new PointF(cx, cy + arm));
                        ctx.DrawLine(colorA, thick, new PointF(cx - arm, cy), new PointF(cx + arm, cy));
                        ctx.DrawLine(colorA, thick, new PointF(cx, cy - arm), new PointF(cx, cy + arm));
                    }
                }
            }
            else if (config.GuidesStyle == GuidesStyle.Corner)
            {
                // Each corner gets an L-shaped mark that points away from the slot.
                float arm = extend;
                foreach (var slot in slots)
                {
                    if (slot.IsExcluded) continue;
                    float sx = (float)slot.X;
                    float sy = (float)slot.Y;
                    float sw = (float)(slot.X + slot.Width);
                    float sh = (float)(slot.Y + slot.Height);

                    // Top-left corner: horizontal left + vertical up
                    ctx.DrawLine(colorB, outlineThick, new PointF(sx - arm, sy), new PointF(sx, sy));
                    ctx.DrawLine(colorB, outlineThick, new PointF(sx, sy - arm), new PointF(sx, sy));
                    ctx.DrawLine(colorA, thick, new PointF(sx - arm, sy), new PointF(sx, sy));
                    ctx.DrawLine(colorA, thick, new PointF(sx, sy - arm), new PointF(sx, sy));

                    // Top-right corner: horizontal right + vertical up
                    ctx.DrawLine(colorB, outlineThick, new PointF(sw, sy), new PointF(sw + arm, sy));
                    ctx.DrawLine(colorB, outlineThick, new PointF(sw, sy - arm), new PointF(sw, sy));
                    ctx.DrawLine(colorA, thick, new PointF(sw, sy), new PointF(sw + arm, sy));
                    ctx.DrawLine(colorA, thick, new PointF(sw, sy - arm), new PointF(sw, sy));

                    // Bottom-left corner: horizontal left + vertical down
                    ctx.DrawLine(colorB, outlineThick, new PointF(sx - arm, sh), new PointF(sx, sh));
                    ctx.DrawLine(colorB, outlineThick, new PointF(sx, sh), new PointF(sx, sh + arm));
                    ctx.DrawLine(colorA, thick, new PointF(sx - arm, sh), new PointF(sx, sh));
                    ctx.DrawLine(colorA, thick, new PointF(sx, sh), new PointF(sx, sh + arm));

                    // Bottom-right corner: horizontal right + vertical down
                    ctx.DrawLine(colorB, outlineThick, new PointF(sw, sh), new PointF(sw + arm, sh));
                    ctx.DrawLine(colorB, outlineThick, new PointF(sw, sh), new PointF(sw, sh + arm));
                    ctx.DrawLine(colorA, thick, new PointF(sw, sh), new PointF(sw + arm, sh));
                    ctx.DrawLine(colorA, thick, new PointF(sw, sh), new PointF(sw, sh + arm));
                }
            }
        });
    }

    private void DrawSilhouetteMarks(Image<Rgba32> sheet, LayoutConfig config)
    {
        double dpi = config.Dpi;

        // 9.4076mm edge, 6mm square, 8.1mm arms, 1mm thick
        double edge = 9.4076 / 25.4 * dpi;
        double sq = 6.0 / 25.4 * dpi;
        double arm = 8.1 / 25.4 * dpi;
        double thick = 1.0 / 25.4 * dpi;

        // In the preview these come from the cloned config at preview DPI, so the marks match the
        // smaller canvas.
        int pageW = config.EffectivePageWidthPx;
        int pageH = config.EffectivePageHeightPx;

        sheet.Mutate(ctx =>
        {
            var black = SixLabors.ImageSharp.Color.Black;

            // top-left
            ctx.Fill(black, new RectangleF((float)edge, (float)edge, (float)sq, (float)sq));
            // top-right
            double tr_x = pageW - edge - arm;
            double tr_y = edge;
            ctx.Fill(black, new RectangleF((float)tr_x, (float)tr_y, (float)arm, (float)thick));
            ctx.Fill(black, new RectangleF((float)(pageW - edge - thick), (float)tr_y, (float)thick, (float)arm));
            // bottom-left
            double bl_y = pageH - edge;
            ctx.Fill(black, new RectangleF((float)edge, (float)(bl_y - arm), (float)thick, (float)arm));
            ctx.Fill(black, new RectangleF((float)edge, (float)(bl_y - thick), (float)arm, (float)thick));
        });
    }

    private void DrawPageInfo(Image<Rgba32> sheet, LayoutConfig config, bool isBack)
    {
        // One small grey line in the bottom margin; skipped where the machine has no font
        var family = SixLabors.Fonts.SystemFonts.Families.FirstOrDefault();
        // FontFamily is a struct, so the default value means no system font family was found.
        if (family == default) return;
        // This is pixels per millimetre; the text is 2.2 mm tall and placed 4 mm from the left and
        // bottom edges.
        float mm = config.Dpi / 25.4f;
        var text = $"SeldaVan · {(isBack ? "Back" : "Front")} · {config.Layout} · {config.PaperSize} · {config.Dpi} DPI · " +
                   $"card {config.CardWidthMM:0.#}×{config.CardHeightMM:0.#} mm {config.ManualNote}";
        var options = new RichTextOptions(family.CreateFont(2.2f * mm)) { Origin = new PointF(4 * mm, sheet.Height - 4 * mm) };
        // TrimEnd removes the trailing space left when ManualNote is empty.
        sheet.Mutate(ctx => ctx.DrawText(options, text.TrimEnd(), Color.Gray));
    }

    private static Color ColorFromHex(string hex)
    {
        // Leading '#' characters are removed, and exactly six hex digits must remain. A
        // three-digit form such as "#FFF" returns black. Six characters that are not hex make
        // Convert.ToByte throw a FormatException.
        hex = hex.TrimStart('#');
        if (hex.Length != 6)
            return Color.Black;

        // Each pair of digits is one channel; for example, "1E90FF" gives r = 30, g = 144 and b =
        // 255.
        byte r = Convert.ToByte(hex.Substring(0, 2), 16);
        byte g = Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = Convert.ToByte(hex.Substring(4, 2), 16);
        return Color.FromRgb(r, g, b);
    }
}
