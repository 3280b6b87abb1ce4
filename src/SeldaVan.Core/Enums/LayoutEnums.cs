/*
 * Defines the option sets for margins, paper sizes and sheet layouts, where each layout value
 * carries a Description attribute holding its display text. An extension method then sorts layouts
 * into Silhouette cutter layouts and all others.
 */
using System.ComponentModel;

namespace SeldaVan.Core.Enums;

public enum MarginMode
{
    Auto,
    Simple,
    Full,
    Linked
}

public enum PaperSize
{
    Letter,
    A4,
    A3,
    Legal,
    Tabloid,
    Custom
}

/// <summary>
/// The grid sizes such as 3×3 or 2×4 live only in the Description text, so code that needs rows and
/// columns cannot read them from the value itself.
/// </summary>
public enum LayoutStyle
{
    [Description("Vertical (3×3)")]
    Vertical3x3,
    [Description("Horizontal (2×4)")]
    Horizontal2x4,
    [Description("Vertical (4×3)")]
    Vertical4x3,
    [Description("Vertical (4×4)")]
    Vertical4x4,
    [Description("Horizontal (2×5)")]
    Horizontal2x5,
    [Description("Horizontal (2×6)")]
    Horizontal2x6,
    [Description("Horizontal (3×6)")]
    Horizontal3x6,
    [Description("Vertical (3×2)")]
    Vertical3x2,
    [Description("Vertical (5×3)")]
    Vertical5x3,
    [Description("Silhouette Letter 7-Card")]
    Silhouette7,
    [Description("Silhouette Letter 8-Card")]
    Silhouette8,
    [Description("Silhouette Legal 10-Card")]
    Silhouette10,
    [Description("Silhouette A4 7-Card")]
    SilhouetteA4_7,
    [Description("Silhouette A4 8-Card")]
    SilhouetteA4_8,
    [Description("Silhouette Letter 8-Card E2E")]
    SilhouetteE2E_8,
    [Description("Silhouette Letter 9-Card E2E")]
    SilhouetteE2E_9,
    [Description("Auto-Fit Vertical")]
    AutoFitVertical,
    [Description("Auto-Fit Horizontal")]
    AutoFitHorizontal,
    [Description("Custom")]
    Custom
}

/// <summary>
/// A Silhouette value added to LayoutStyle must also be added to the pattern below, or IsSilhouette
/// returns false for it.
/// </summary>
public static class LayoutStyleExtensions
{
    /// <summary>Whether the layout is one of the Silhouette cutter layouts.</summary>
    public static bool IsSilhouette(this LayoutStyle layout) => layout is LayoutStyle.Silhouette7
        or LayoutStyle.Silhouette8 or LayoutStyle.Silhouette10 or LayoutStyle.SilhouetteA4_7
        or LayoutStyle.SilhouetteA4_8 or LayoutStyle.SilhouetteE2E_8 or LayoutStyle.SilhouetteE2E_9;
}
