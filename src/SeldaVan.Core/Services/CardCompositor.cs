using SeldaVan.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SeldaVan.Core.Services;

/// <summary>
/// Static helpers that move card art from one frame template to another: crop, mask, place,
/// composite and a PNG/base64 round trip. Every image returned is a new image that the caller must
/// dispose.
/// </summary>
public static class CardCompositor
{
    /// <summary>
    /// Crop the art region from a layered card image.
    /// </summary>
    /// <param name="source">Full layered card image (retouched with art bounds).</param>
    /// <param name="sourceTemplate">Template describing art bounds and canvas size.</param>
    /// <returns>Cropped art image.</returns>
    public static Image<Rgba32> CropArt(Image<Rgba32> source, FrameTemplate sourceTemplate)
    {
        NormalizedRect artBounds = sourceTemplate.ArtBounds;

        // For non-full-art frames, the art box (image guide) is inset relative to
        // the actual card frame border. Cropping from the art box leaves a visible
        // border of imagery around the art. Inset by the border width so the crop
        // skips that border.
        double insetX = 0;
        double insetY = 0;
        // Insets are fractions of the canvas, applied on each side. For example, art X 0.1 and
        // width 0.8 with the Standard inset become X 0.135 and width 0.73. Other styles get no
        // inset.
        if (sourceTemplate.Style == FrameStyle.Standard)
        {
            insetX = 0.035;
            insetY = 0.025;
        }
        else if (sourceTemplate.Style == FrameStyle.FullArt)
        {
            // A tiny inset hides accidental border bleed and edge artifacts.
            insetX = 0.015;
            insetY = 0.010;
        }

        var insetArt = new NormalizedRect(
            artBounds.X + insetX,
            artBounds.Y + insetY,
            artBounds.Width - insetX * 2,
            artBounds.Height - insetY * 2);

        (int ax, int ay, int aw, int ah) = insetArt.ToPixels(source.Width, source.Height);

        // Clamp to image bounds
        ax = Math.Max(0, ax);
        // The origin is clamped before the size, so the width and height limits use the corrected
        // X and Y.
        ay = Math.Max(0, ay);
        aw = Math.Min(aw, source.Width - ax);
        ah = Math.Min(ah, source.Height - ay);

        // The crop happens on a clone, so the caller's source image is never changed.
        var cropped = source.Clone();
        cropped.Mutate(ctx => ctx.Crop(new Rectangle(ax, ay, aw, ah)));
        return cropped;
    }

    /// <summary>
    /// Generate an inpainting mask that marks regions needing generation.
    /// Black = keep existing art. White = AI should fill.
    /// </summary>
    public static Image<Rgba32> GenerateInpaintMask(FrameTemplate sourceTemplate, FrameTemplate targetTemplate)
    {
        int canvasW = targetTemplate.CanvasWidth;
        int canvasH = targetTemplate.CanvasHeight;

        // The mask starts all white, meaning everything is generated. Only the fitted art box is
        // painted black afterwards.
        var mask = new Image<Rgba32>(canvasW, canvasH, new Rgba32(255, 255, 255, 255));

        // Background: everything outside the art region gets generated
        (int x, int y, int w, int h) = targetTemplate.ArtBounds.ToPixels(canvasW, canvasH);

        // Art region: compute proportional size
        NormalizedRect srcArt = sourceTemplate.ArtBounds;
        NormalizedRect dstArt = targetTemplate.ArtBounds;

        // The aspect is taken in pixels, because normalized width and height are fractions of
        // different canvas dimensions.
        double srcAspect = srcArt.Width * sourceTemplate.CanvasWidth / (srcArt.Height * sourceTemplate.CanvasHeight);
        double dstAspect = dstArt.Width * targetTemplate.CanvasWidth / (dstArt.Height * targetTemplate.CanvasHeight);

        // Scale art to fit target box
        int artW = w;
        // The art is fitted to the box width first, then to the height if it is too tall. Example:
        // a 600×400 box with aspect 1.25 gives 600/1.25 = 480, which exceeds 400. The art becomes
        // 500×400, centred with 50 px on each side.
        int artH = (int)(artW / srcAspect);
        if (artH > h) { artH = h; artW = (int)(artH * srcAspect); }
        // This fit and centring must stay identical to PrepareArtCanvas, so the black region lines
        // up with the placed art.
        int artX = x + (w - artW) / 2;
        int artY = y + (h - artH) / 2;

        // Draw black rectangle for art region (areas to keep from source)
        var blackPixel = new Rgba32(0, 0, 0, 255);
        // The bounds checks keep writes on the canvas when the art box extends past an edge.
        for (int row = artY; row < artY + artH && row < canvasH; row++)
            for (int col = artX; col < artX + artW && col < canvasW; col++)
                if (col >= 0 && row >= 0)
                    mask[col, row] = blackPixel;

        // Apply gaussian blur to create feathered inpaint boundary
        mask.Mutate(ctx => ctx.GaussianBlur(6f));

        // Re-blacken the core art region (blur softens the edges but core should be opaque black)
        int inset = 8; // pixels where blur doesn't reach
        // The interior, shrunk by 8 px on each side, is refilled so only an edge band stays
        // feathered. A box under 16 px in either dimension gets no refill.
        for (int row = artY + inset; row < artY + artH - inset && row < canvasH; row++)
            for (int col = artX + inset; col < artX + artW - inset && col < canvasW; col++)
                if (col >= 0 && row >= 0)
                    mask[col, row] = blackPixel;

        return mask;
    }

    /// <summary>
    /// Prepare a cropped art image for outpainting on a larger canvas.
    /// Places the art at the target template's art bounds and fills the rest with black.
    /// </summary>
    public static Image<Rgba32> PrepareArtCanvas(
        Image<Rgba32> croppedArt,
        FrameTemplate sourceTemplate,
        FrameTemplate targetTemplate)
    {
        int canvasW = targetTemplate.CanvasWidth;
        int canvasH = targetTemplate.CanvasHeight;

        // Create black canvas at target dimensions
        var canvas = new Image<Rgba32>(canvasW, canvasH, new Rgba32(0, 0, 0, 255));

        // Compute target art placement
        var (tx, ty, tw, th) = targetTemplate.ArtBounds.ToPixels(canvasW, canvasH);

        // Fit the art into the target art bounds, preserving the source art box aspect
        NormalizedRect srcArt = sourceTemplate.ArtBounds;
        // This is the same fit and centring as GenerateInpaintMask, so the placed art sits exactly
        // under the mask's black region.
        double srcAspect = srcArt.Width * sourceTemplate.CanvasWidth / (srcArt.Height * sourceTemplate.CanvasHeight);
        int placedW = tw;
        int placedH = (int)(placedW / srcAspect);
        if (placedH > th) { placedH = th; placedW = (int)(placedH * srcAspect); }
        int placedX = tx + (tw - placedW) / 2;
        int placedY = ty + (th - placedH) / 2;

        // Scale art to fit and place on canvas
        var scaled = croppedArt.Clone();
        // Both dimensions are set, so the cropped art is stretched to the source art-box aspect
        // rather than to its own.
        scaled.Mutate(ctx => ctx.Resize(placedW, placedH));

        canvas.Mutate(ctx => ctx.DrawImage(scaled, new Point(placedX, placedY), 1f));

        // Only the temporary copy is disposed here; the canvas belongs to the caller.
        scaled.Dispose();

        return canvas;
    }

    /// <summary>
    /// Composite extended art with the target frame overlay on top.
    /// </summary>
    public static Image<Rgba32> CompositeCardImage(
        Image<Rgba32> extendedArt,
        Image<Rgba32> frameOverlay,
        Image<Rgba32>? ptBox = null,
        NormalizedRect? ptBounds = null)
    {
        int w = extendedArt.Width;
        int h = extendedArt.Height;

        // The inputs are left unchanged. The overlay is cloned only when it must be resized, and
        // ownsFrame records that this method then disposes the copy.
        var result = extendedArt.Clone();
        Image<Rgba32> frame = frameOverlay;
        bool ownsFrame = false;

        // Resize frame overlay if needed
        if (frame.Width != w || frame.Height != h)
        {
            frame = frameOverlay.Clone();
            frame.Mutate(ctx => ctx.Resize(w, h));
            ownsFrame = true;
        }

        // The frame is alpha-blended over the art, so its transparent window shows the extended
        // art.
        result.Mutate(ctx => ctx.DrawImage(frame, new Point(0, 0), 1f));
        if (ownsFrame) frame.Dispose();

        // Draw PT box if provided
        if (ptBox != null && ptBounds != null)
        {
            (int px, int py, int pw, int ph) = ptBounds.ToPixels(w, h);
            var scaledPt = ptBox.Clone();
            scaledPt.Mutate(ctx => ctx.Resize(pw, ph));
            result.Mutate(ctx => ctx.DrawImage(scaledPt, new Point(px, py), 1f));
            scaledPt.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Serialize an image to base64 PNG.
    /// </summary>
    public static string ToBase64Png(Image<Rgba32> image)
    {
        using var ms = new MemoryStream();
        // PNG keeps the alpha channel, which the masks and overlays depend on.
        image.SaveAsPng(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Deserialize base64 PNG to image.
    /// </summary>
    public static Image<Rgba32> FromBase64Png(string base64)
    {
        // Invalid base64 throws a FormatException, and bytes that cannot be decoded as an image
        // also throw.
        var bytes = Convert.FromBase64String(base64);
        return Image.Load<Rgba32>(bytes);
    }

    /// <summary>
    /// Transplant title and type text bands from original card onto extended result.
    /// </summary>
    public static void TransplantTextRegions(
        Image<Rgba32> result,
        Image<Rgba32> originalCard,
        FrameTemplate sourceTemplate)
    {
        int w = result.Width;
        int h = result.Height;

        // Resize original if needed
        Image<Rgba32> origResized;
        // Only the resized copy is disposed, never the caller's originalCard.
        bool needsDispose = false;
        if (originalCard.Width != w || originalCard.Height != h)
        {
            origResized = originalCard.Clone();
            origResized.Mutate(ctx => ctx.Resize(w, h));
            needsDispose = true;
        }
        else
        {
            origResized = originalCard;
        }

        try
        {
        // --- Transplant TITLE band (top) ---
        int titleBottom = (int)(sourceTemplate.ArtBounds.Y * h);
        
        if (titleBottom > 2)
        {
            using (var titleStrip = origResized.Clone(ctx => ctx.Crop(new Rectangle(0, 0, w, titleBottom))))
            {
                result.Mutate(ctx => ctx.DrawImage(titleStrip, new Point(0, 0), 1f));
            }
        }

        // --- Transplant TYPE LINE band (below art box) ---
        int textTop = (int)((sourceTemplate.ArtBounds.Y + sourceTemplate.ArtBounds.Height) * h);
        int textHeight = h - textTop;

        if (textHeight > 2)
        {
            using (var textStrip = origResized.Clone(ctx => ctx.Crop(new Rectangle(0, textTop, w, textHeight))))
            {
                result.Mutate(ctx => ctx.DrawImage(textStrip, new Point(0, textTop), 1f));
            }
        }
        }
        finally
        {
            if (needsDispose) origResized.Dispose();
        }
    }
}
