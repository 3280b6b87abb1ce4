/*
 * Holds a named set of page, card, guide, image-adjustment, back-side and export settings,
 * mirroring most of LayoutConfig's settable properties plus a name, a built-in flag and an output
 * folder. The property initializers give an unnamed template the same defaults as a new
 * LayoutConfig. GetDefaults builds the six built-in presets.
 */
using SeldaVan.Core.Enums;

namespace SeldaVan.Core.Models;

public class LayoutTemplate
{
    public string Name { get; set; } = "Untitled";
    /// <summary>
    /// Only GetDefaults sets this to true; templates created anywhere else default to false.
    /// </summary>
    public bool IsBuiltIn { get; set; }

    public LayoutStyle Layout { get; set; } = LayoutStyle.Vertical3x3;
    public PaperSize PaperSize { get; set; } = PaperSize.Letter;
    public double PageWidthMM { get; set; } = 215.9;
    public double PageHeightMM { get; set; } = 279.4;
    public int Dpi { get; set; } = 600;

    public double InputBleedMM { get; set; }
    public double CardGapMM { get; set; }
    public double CropBleedMM { get; set; }

    public MarginMode MarginMode { get; set; } = MarginMode.Auto;
    public double MarginTopMM { get; set; }
    public double MarginBottomMM { get; set; }
    public double MarginLeftMM { get; set; }
    public double MarginRightMM { get; set; }

    public string PresetName { get; set; } = "Standard (MTG)";
    public double CardWidthMM { get; set; } = 63.0;
    public double CardHeightMM { get; set; } = 88.0;
    public double CornerRadiusMM { get; set; } = 3.0;

    public GuidesStyle GuidesStyle { get; set; } = GuidesStyle.Cross;
    /// <summary>
    /// Only one guide color is kept. LayoutConfig's second guide color, vibrance, LUT, manual note
    /// and excluded slots have no counterpart here.
    /// </summary>
    public string GuidesColorA { get; set; } = "#000000";
    public double GuidesWidthMM { get; set; } = 0.295;

    public int Brightness { get; set; }
    public int Contrast { get; set; }
    public int Saturation { get; set; }
    public double Gamma { get; set; } = 1.0;
    public int Blackpoint { get; set; }
    public int Whitepoint { get; set; } = 255;

    public BackFlipMode BackFlipMode { get; set; } = BackFlipMode.FlipHorizontal;
    public double BackOffsetXmm { get; set; }
    public double BackOffsetYmm { get; set; }
    public double BackRotationDeg { get; set; }

    public bool UseSilhouette { get; set; }

    public ExportMode ExportMode { get; set; } = ExportMode.CombinedPdf;

    public bool ShowPageInfo { get; set; } = true;
    /// <summary>
    /// Null by default; LayoutConfig has no matching property.
    /// </summary>
    public string? OutputFolderPath { get; set; }

    /// <summary>
    /// Rows and columns used when Layout is Custom; LayoutConfig multiplies them to get cards per
    /// page, so 3 by 3 gives 9.
    /// </summary>
    public int CustomRows { get; set; } = 3;
    public int CustomCols { get; set; } = 3;

    /// <summary>
    /// A template shows as its name wherever it is turned into text.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Builds new instances on each call, so changing a returned template does not alter later
    /// results. Properties not set in an initializer keep the defaults declared above. Page sizes
    /// are given in portrait even for the Silhouette 8 preset; for that layout, LayoutConfig's
    /// effective page size swaps the sides to 279.4 by 215.9 mm.
    /// </summary>
    public static List<LayoutTemplate> GetDefaults() =>
    [
        new LayoutTemplate
        {
            // The Pokémon preset uses the same 63 by 88 mm card as MTG and differs only in
            // PresetName. The Yu-Gi-Oh! preset uses 59 by 86 mm cards, and the A4 preset a 210 by
            // 297 mm page.
            Name = "MTG Standard (3×3 Letter)",
            IsBuiltIn = true,
            Layout = LayoutStyle.Vertical3x3,
            PaperSize = PaperSize.Letter,
            PageWidthMM = 215.9, PageHeightMM = 279.4,
            CardWidthMM = 63, CardHeightMM = 88, Dpi = 600
        },
        new LayoutTemplate
        {
            Name = "MTG Silhouette 8 (Landscape)",
            IsBuiltIn = true,
            Layout = LayoutStyle.Silhouette8,
            PaperSize = PaperSize.Letter,
            PageWidthMM = 215.9, PageHeightMM = 279.4,
            CardWidthMM = 63, CardHeightMM = 88,
            UseSilhouette = true,
            GuidesStyle = GuidesStyle.None,
            Dpi = 600
        },
        new LayoutTemplate
        {
            Name = "MTG 4×3 (Letter, 12 cards)",
            IsBuiltIn = true,
            Layout = LayoutStyle.Vertical4x3,
            PaperSize = PaperSize.Letter,
            PageWidthMM = 215.9, PageHeightMM = 279.4,
            CardWidthMM = 63, CardHeightMM = 88, Dpi = 600
        },
        new LayoutTemplate
        {
            Name = "Pokémon Standard (3×3 Letter)",
            IsBuiltIn = true,
            Layout = LayoutStyle.Vertical3x3,
            PaperSize = PaperSize.Letter,
            PageWidthMM = 215.9, PageHeightMM = 279.4,
            PresetName = "Pokémon",
            CardWidthMM = 63, CardHeightMM = 88, Dpi = 600
        },
        new LayoutTemplate
        {
            Name = "Yu-Gi-Oh! Standard (3×3 Letter)",
            IsBuiltIn = true,
            Layout = LayoutStyle.Vertical3x3,
            PaperSize = PaperSize.Letter,
            PageWidthMM = 215.9, PageHeightMM = 279.4,
            PresetName = "Yu-Gi-Oh!",
            CardWidthMM = 59, CardHeightMM = 86, Dpi = 600
        },
        new LayoutTemplate
        {
            Name = "A4 3×3",
            IsBuiltIn = true,
            Layout = LayoutStyle.Vertical3x3,
            PaperSize = PaperSize.A4,
            PageWidthMM = 210, PageHeightMM = 297,
            CardWidthMM = 63, CardHeightMM = 88, Dpi = 600
        }
    ];
}
