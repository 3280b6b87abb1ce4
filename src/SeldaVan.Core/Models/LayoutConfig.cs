using System.Collections.Generic;
using SeldaVan.Core.Enums;

namespace SeldaVan.Core.Models;

/// <summary>
/// Page, card, guide, colour and back settings in millimetres; every pixel value below is derived
/// from these and Dpi, so changing Dpi rescales them all.
/// </summary>
public class LayoutConfig
{
    public string PresetName { get; set; } = "Standard (MTG)";
    public LayoutStyle Layout { get; set; } = LayoutStyle.Vertical3x3;

    public double PageWidthMM { get; set; } = 215.9;   // Letter
    public double PageHeightMM { get; set; } = 279.4;  // Letter
    public PaperSize PaperSize { get; set; } = PaperSize.Letter;
    public int Dpi { get; set; } = 600;

    public double InputBleedMM { get; set; } = 0;
    public double CardGapMM { get; set; } = 0;
    public double CropBleedMM { get; set; } = 0;

    public MarginMode MarginMode { get; set; } = MarginMode.Auto;
    public double MarginTopMM { get; set; } = 0;
    public double MarginBottomMM { get; set; } = 0;
    public double MarginLeftMM { get; set; } = 0;
    public double MarginRightMM { get; set; } = 0;

    public double CardWidthMM { get; set; } = 63.0;     // MTG standard
    public double CardHeightMM { get; set; } = 88.0;    // MTG standard
    public double CornerRadiusMM { get; set; } = 3.0;

    public GuidesStyle GuidesStyle { get; set; } = GuidesStyle.Cross;
    public string GuidesColorA { get; set; } = "#000000";
    public string GuidesColorB { get; set; } = "#FFFFFF";
    public double GuidesWidthMM { get; set; } = 0.295;

    // Image enhancements
    public int Brightness { get; set; } = 0;
    public int Contrast { get; set; } = 0;
    public int Vibrance { get; set; } = 0;
    public int Saturation { get; set; } = 0;
    public double Gamma { get; set; } = 1.0;
    public int Blackpoint { get; set; } = 0;
    public int Whitepoint { get; set; } = 255;
    /// <summary>Colour-grading .CUBE LUT applied after the adjustments, if loaded.</summary>
    public Services.CubeLut? Lut { get; set; }

    // Back handling
    public BackFlipMode BackFlipMode { get; set; } = BackFlipMode.FlipHorizontal;
    public double BackOffsetXmm { get; set; } = 0;
    public double BackOffsetYmm { get; set; } = 0;
    public double BackRotationDeg { get; set; } = 0;

    // Silhouette cutter
    public bool UseSilhouette { get; set; } = false;

    // Output
    public bool ShowPageInfo { get; set; } = true;
    public ExportMode ExportMode { get; set; } = ExportMode.CombinedPdf;

    // Per-job
    public string ManualNote { get; set; } = "";
    /// <summary>
    /// Clone gives this set a fresh copy, so one job's exclusions do not leak into another job's
    /// clone.
    /// </summary>
    public HashSet<int> ExcludedSlots { get; set; } = new();

    // ─── Derived ───

    /// <summary>
    /// Whether the page is landscape (width &gt; height). Layouts that use landscape
    /// pages themselves flip the paper dimensions accordingly.
    /// </summary>
    public bool IsLandscapePage => Layout is LayoutStyle.Silhouette7 or LayoutStyle.Silhouette8
        or LayoutStyle.SilhouetteA4_7 or LayoutStyle.SilhouetteA4_8 or LayoutStyle.SilhouetteE2E_8;

    /// <summary>Effective page width in mm, accounting for landscape layouts.</summary>
    public double EffectivePageWidthMM =>
        IsLandscapePage ? Math.Max(PageWidthMM, PageHeightMM) : PageWidthMM;

    /// <summary>Effective page height in mm, accounting for landscape layouts.</summary>
    public double EffectivePageHeightMM =>
        IsLandscapePage ? Math.Min(PageWidthMM, PageHeightMM) : PageHeightMM;

    /// <summary>
    /// The int cast truncates. For Letter at 600 dpi, 215.9 / 25.4 * 600 = 5100 px wide and 279.4 /
    /// 25.4 * 600 = 6600 px high. Landscape layouts swap these through the Effective page sizes.
    /// </summary>
    public int EffectivePageWidthPx => (int)(EffectivePageWidthMM / 25.4 * Dpi);
    public int EffectivePageHeightPx => (int)(EffectivePageHeightMM / 25.4 * Dpi);

    public int PageWidthPx => (int)(PageWidthMM / 25.4 * Dpi);
    public int PageHeightPx => (int)(PageHeightMM / 25.4 * Dpi);
    /// <summary>
    /// At 600 dpi a 63 mm card is 63 / 25.4 * 600 ≈ 1488.19 px. Rounding that once per card would
    /// drift across a row of cards.
    /// </summary>
    public double CardWidthPx => CardWidthMM / 25.4 * Dpi;  // Float: exact sub-pixel for zero-gap
    public double CardHeightPx => CardHeightMM / 25.4 * Dpi;

    // Horizontal layouts: cards are rotated 90°, so grid dimensions swap
    public bool IsHorizontalLayout => Layout is LayoutStyle.Horizontal2x4 or LayoutStyle.Horizontal2x5
        or LayoutStyle.Horizontal2x6 or LayoutStyle.Horizontal3x6
        or LayoutStyle.AutoFitHorizontal;

    // Effective card dimensions (swapped for horizontal layouts)
    public double EffectiveCardWidthMM => IsHorizontalLayout ? CardHeightMM : CardWidthMM;
    /// <summary>
    /// Horizontal layouts swap width and height here, but CalculateAutoFit does its own swap from
    /// the horizontal flag and does not read these.
    /// </summary>
    public double EffectiveCardHeightMM => IsHorizontalLayout ? CardWidthMM : CardHeightMM;
    public double EffectiveCardWidthPx => EffectiveCardWidthMM / 25.4 * Dpi;
    public double EffectiveCardHeightPx => EffectiveCardHeightMM / 25.4 * Dpi;

    /// <summary>
    /// Read only by the Custom layout, where PerPage is CustomRows * CustomCols.
    /// </summary>
    public int CustomRows { get; set; } = 3;
    public int CustomCols { get; set; } = 3;

    // ─── Grid ───
    public (int Rows, int Cols, int PerPage) GetGridDimensions() => Layout switch
    {
        LayoutStyle.Vertical3x3    => (3, 3, 9),
        LayoutStyle.Horizontal2x4 => (4, 2, 8),   // cols=rows swapped
        LayoutStyle.Vertical4x3    => (3, 4, 12),
        LayoutStyle.Vertical4x4    => (4, 4, 16),
        LayoutStyle.Horizontal2x5 => (5, 2, 10),
        LayoutStyle.Horizontal2x6 => (6, 2, 12),
        LayoutStyle.Horizontal3x6 => (6, 3, 18),
        LayoutStyle.Vertical3x2   => (2, 3, 6),
        LayoutStyle.Vertical5x3   => (3, 5, 15),
        LayoutStyle.Silhouette7   => (2, 4, 7),
        LayoutStyle.Silhouette8   => (2, 4, 8),
        LayoutStyle.Silhouette10  => (4, 3, 10),
        LayoutStyle.SilhouetteA4_7 => (2, 4, 7),
        LayoutStyle.SilhouetteA4_8 or LayoutStyle.SilhouetteE2E_8 => (2, 4, 8),
        LayoutStyle.SilhouetteE2E_9 => (3, 3, 9),
        LayoutStyle.Custom        => (CustomRows, CustomCols, CustomRows * CustomCols),
        LayoutStyle.AutoFitVertical => CalculateAutoFit(false),
        LayoutStyle.AutoFitHorizontal => CalculateAutoFit(true),
        _                         => (3, 3, 9)
    };

    /// <summary>
    /// Calculate how many cards fit on the page given card dimensions (no gaps).
    /// Returns (rows, cols, perPage) for a vertical layout. If horizontal=true,
    /// swaps card width/height to compute horizontal fit.
    /// </summary>
    private (int Rows, int Cols, int PerPage) CalculateAutoFit(bool horizontal)
    {
        // For vertical: array cardW x cardH per slot.
        // For horizontal: same arrangement but each slot contains a rotated card (swap w/h).
        double effectiveCardW = horizontal ? CardHeightMM : CardWidthMM;
        double effectiveCardH = horizontal ? CardWidthMM : CardHeightMM;

        // Floor counts only whole cards, with no gaps or margins. On Letter portrait, vertical
        // gives floor(215.9/63)=3 cols by floor(279.4/88)=3 rows = 9. Horizontal gives
        // floor(215.9/88)=2 by floor(279.4/63)=4 = 8. Max(1, …) keeps at least one slot when the
        // card is larger than the page.
        int cols = Math.Max(1, (int)Math.Floor(EffectivePageWidthMM / effectiveCardW));
        int rows = Math.Max(1, (int)Math.Floor(EffectivePageHeightMM / effectiveCardH));
        return (rows, cols, rows * cols);
    }

    public LayoutConfig Clone()
    {
        // MemberwiseClone is shallow. Only ExcludedSlots is replaced with a new set; every other
        // reference-typed member is shared with the original.
        var clone = (LayoutConfig)MemberwiseClone();
        clone.ExcludedSlots = new HashSet<int>(ExcludedSlots);
        return clone;
    }
}
