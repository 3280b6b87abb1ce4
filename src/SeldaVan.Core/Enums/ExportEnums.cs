/*
 * Option sets for export output, cut-guide drawing and back-page flipping; layout settings default
 * to CombinedPdf, Cross and FlipHorizontal.
 */
namespace SeldaVan.Core.Enums;

public enum ExportMode
{
    CombinedPdf,
    SeparateFrontBack,
    FrontsOnly,
    PngPages
}

public enum GuidesStyle
{
    Corner,
    Cross,
    Extended,
    None
}

public enum BackFlipMode
{
    FlipHorizontal,
    FlipVertical,
    FlipBoth,
    None
}
