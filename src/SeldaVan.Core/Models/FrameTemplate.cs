
namespace SeldaVan.Core.Models;

// Describes frame layout for rendering assets.
public record FrameTemplate
{
    // Frame style.
    public FrameStyle Style { get; init; }
    // Canvas width.
    public int CanvasWidth { get; init; }
    // Canvas height.
    public int CanvasHeight { get; init; }
    // Display name.
    public string DisplayName { get; init; } = "";
    // Frame overlay path pattern.
    public string FramePathPattern { get; init; } = "";
    // PT overlay path pattern.
    public string PtPathPattern { get; init; } = "";
    // Frame mask folder.
    public string MaskDir { get; init; } = "standard";
    // Art bounds.
    public NormalizedRect ArtBounds { get; init; } = new NormalizedRect(0.0, 0.0, 1.0, 1.0);
    // Set symbol bounds.
    public NormalizedRect SetSymbolBounds { get; init; } = new NormalizedRect(0.92, 0.59, 0.12, 0.041);
    // PT bounds.
    public NormalizedRect PtBounds { get; init; } = new NormalizedRect(0.7573, 0.8848, 0.188, 0.0733);
    // Crown overlay bounds.
    public NormalizedRect CrownBounds { get; init; } = new NormalizedRect(0.021890547263681594, 0.018834399431414357, 0.9562189054726368, 0.1751954513148543);
    // Crown border cover height.
    public double CrownBorderCoverHeight { get; init; } = 0.048685145700071080;
    // Stamp overlay bounds.
    public NormalizedRect StampBounds { get; init; } = new NormalizedRect(0.4253101736972705, 0.9004975124378110, 0.14838709677419354, 0.04868514570007108);
    // Title field.
    public TextFieldDef Title { get; init; } = new TextFieldDef();
    // Type-line field.
    public TextFieldDef Type { get; init; } = new TextFieldDef();
    // Rules-text field.
    public TextFieldDef Rules { get; init; } = new TextFieldDef();
    // Mana cost field.
    public TextFieldDef ManaCost { get; init; } = new TextFieldDef();
    // Power/toughness field.
    public TextFieldDef PowerToughness { get; init; } = new TextFieldDef();
    // Collector top-left field.
    public TextFieldDef CollectorTopLeft { get; init; } = new TextFieldDef { Name = "CollectorNumber", X = 0.0647, Y = 0.9377, Width = 0.4, Height = 0.0171, Size = 0.0171, Font = "gothammedium", OneLine = true, Color = "white", OutlineWidth = 0.003 };
    // Collector mid-left field.
    public TextFieldDef CollectorMidLeft { get; init; } = new TextFieldDef { Name = "SetArtist", X = 0.0647, Y = 0.9548, Width = 0.6, Height = 0.0171, Size = 0.0171, Font = "gothammedium", OneLine = true, Color = "white", OutlineWidth = 0.003 };
    // Collector bottom-left field.
    public TextFieldDef CollectorBottomLeft { get; init; } = new TextFieldDef { Name = "NotForSale", X = 0.0647, Y = 0.9719, Width = 0.4, Height = 0.0143, Size = 0.0143, Font = "gothammedium", OneLine = true, Color = "white", OutlineWidth = 0.003 };
    // Copyright right field.
    public TextFieldDef CopyrightRight { get; init; } = new TextFieldDef { Name = "Copyright", X = 0.0647, Y = 0.9377, Width = 0.8707, Height = 0.0167, Size = 0.0162, Font = "mplantin", Align = "right", OneLine = true, Color = "white", OutlineWidth = 0.003 };
}
