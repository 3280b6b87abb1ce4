/*
 * Applies a LayoutConfig's color settings to an image in place, in a fixed order: brightness,
 * contrast, saturation, gamma, levels, then an optional 3D LUT. Each step is skipped when its
 * setting is neutral. The first three use ImageSharp processors. Gamma and levels run hand-written
 * per-pixel loops that leave alpha untouched, and the LUT step delegates to CubeLut.Apply. Those
 * last three cast the image to Image<Rgba32>, so they throw InvalidCastException for any other
 * pixel format.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

public class ColorAdjustmentService : IColorAdjustmentService
{
    public void ApplyAdjustments(Image image, LayoutConfig config)
    {
        // The setting is a percentage offset turned into a multiplier, e.g. 20 gives 1.2 and -100
        // gives 0.
        if (config.Brightness != 0)
            image.Mutate(ctx => ctx.Brightness(1f + config.Brightness / 100f));
        if (config.Contrast != 0)
            image.Mutate(ctx => ctx.Contrast(1f + config.Contrast / 100f));
        if (config.Saturation != 0)
            image.Mutate(ctx => ctx.Saturate(1f + config.Saturation / 100f));
        // Gamma within 0.001 of 1 counts as neutral, so float noise does not trigger a full pixel
        // pass.
        if (Math.Abs(config.Gamma - 1.0) > 0.001)
            ApplyGamma((Image<Rgba32>)image, config.Gamma);  // ImageSharp has no gamma extension
        if (config.Blackpoint > 0 || config.Whitepoint < 255)
            ApplyLevels((Image<Rgba32>)image, config.Blackpoint, config.Whitepoint);
        config.Lut?.Apply((Image<Rgba32>)image);
    }

    private static void ApplyLevels(Image<Rgba32> image, int black, int white)
    {
        // Math.Max keeps the divisor at least 1 when white is at or below black. Example: black 16
        // and white 235 give a range of 219, so 16 maps to 0 and 235 to 255.
        float range = Math.Max(1, white - black);
        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < row.Length; x++)
                {
                    ref var p = ref row[x];
                    p.R = Clamp(p.R, black, range);
                    p.G = Clamp(p.G, black, range);
                    p.B = Clamp(p.B, black, range);
                }
            }
        });
    }

    private static void ApplyGamma(Image<Rgba32> image, double gamma)
    {
        // A 256-entry lookup table is built once so each channel costs one array read. The
        // exponent 1/gamma brightens midtones for gamma above 1, e.g. gamma 2.2 maps 128 to 186.
        var curve = new byte[256];
        for (int i = 0; i < 256; i++)
            curve[i] = (byte)Math.Round(255 * Math.Pow(i / 255.0, 1 / gamma));
        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
                foreach (ref var p in accessor.GetRowSpan(y))
                {
                    p.R = curve[p.R];
                    p.G = curve[p.G];
                    p.B = curve[p.B];
                }
        });
    }

    /// <summary>
    /// Values below black clamp to 0 and values above black+range clamp to 1, and the byte cast
    /// truncates rather than rounds.
    /// </summary>
    private static byte Clamp(byte val, int black, float range)
        => (byte)(Math.Clamp((val - black) / range, 0f, 1f) * 255);
}
