// Stand-in for SixLabors.ImageSharp.Drawing (only the members SeldaVan's core calls), written here.
// RichTextOptions: the text options DrawText takes. Font, Origin, WrappingLength and the alignments
// come from SixLabors.Fonts.TextOptions, as in the real library.
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>
/// This adds nothing to TextOptions, unlike the library's, which also carries a path and text runs.
/// </summary>
public class RichTextOptions : TextOptions
{
    public RichTextOptions(Font font)
        : base(font)
    {
    }
}
