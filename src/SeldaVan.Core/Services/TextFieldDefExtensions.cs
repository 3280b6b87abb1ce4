/*
 * Converts a text field's fractional position and size into pixels, e.g. X 0.1 on a
 * 1000-pixel-wide image gives 100.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services;

/// <summary>Extension methods for reading text field definitions.</summary>
public static class TextFieldDefExtensions
{
    public static (float X, float Y, float W, float H) ToPixelBounds(
        this TextFieldDef field, int imgW, int imgH)
        => ((float)(field.X * imgW), (float)(field.Y * imgH),
            (float)(field.Width * imgW), (float)(field.Height * imgH));
}
