/*
 * Maps card data to frame artwork. It picks a frame style from Scryfall border and layout values,
 * resolves a frame color from the card's colors and type line, and turns a template plus a color
 * into asset paths. BuildLayerPlan is where these meet: it takes a template from Get and a
 * ResolvedFrameColor from ResolveColor, then fills a FrameLayerPlan with frame layers, crowns, a
 * stamp and the PT color by calling the path resolvers. The four built-in templates hold canvas
 * sizes, path patterns and field positions as fractions of the canvas. All state is static and
 * read-only after initialization.
 */
using SeldaVan.Core.Enums;

namespace SeldaVan.Core.Models;

public static class FrameTemplateRegistry
{
    /// <summary>
    /// Any style without its own arm falls back to the Standard template instead of throwing.
    /// </summary>
    public static FrameTemplate Get(FrameStyle style) => style switch
    {
        FrameStyle.Standard => Standard,
        FrameStyle.ExtendedArt => ExtendedArt,
        FrameStyle.FullArt => FullArt,
        FrameStyle.Borderless => Borderless,
        _ => Standard
    };

    /// <summary>
    /// Returns every declared FrameStyle except current, in declaration order; a value that is not
    /// declared in the enum removes nothing and yields all of them.
    /// </summary>
    public static FrameStyle[] GetTargetStyles(FrameStyle current) =>
        Enum.GetValues<FrameStyle>().Where(s => s != current).ToArray();

    /// <summary>
    /// Checks run in priority order, so a borderless border wins over any layout: an extended_art
    /// layout with a borderless border becomes Borderless. art_series is treated like full_art, and
    /// anything unrecognised, including null, is Standard.
    /// </summary>
    public static FrameStyle DetectCurrentStyle(string borderColor, string layout)
    {
        if (string.Equals(borderColor, "borderless", StringComparison.OrdinalIgnoreCase))
            return FrameStyle.Borderless;
        if (string.Equals(layout, "extended_art", StringComparison.OrdinalIgnoreCase))
            return FrameStyle.ExtendedArt;
        if (string.Equals(layout, "full_art", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(layout, "art_series", StringComparison.OrdinalIgnoreCase))
            return FrameStyle.FullArt;
        return FrameStyle.Standard;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Frame color parsing from the Scryfall colors array
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Determine the primary frame color from a Scryfall color array and type_line.
    /// </summary>
    public static FrameColor ParseColor(string[]? colors, string? typeLine)
    {
        // Discards the secondary and PT parts, so a two-color card reports only its left-half
        // color.
        return ResolveColor(colors, typeLine).PrimaryColor;
    }

    /// <summary>
    /// Full color resolution — returns primary, secondary, and PT color separately.
    /// Two-color cards get both halves.
    /// </summary>
    public static ResolvedFrameColor ResolveColor(string[]? colors, string? typeLine)
    {
        // Type-line checks come first. Vehicle wins regardless of colors, while Artifact and Land
        // apply only when the color list is null or empty, so a colored artifact falls through to
        // the color rules.
        var tl = typeLine ?? "";
        if (tl.Contains("Vehicle", StringComparison.OrdinalIgnoreCase))
            return ResolvedFrameColor.Mono(FrameColor.V);
        if (tl.Contains("Artifact", StringComparison.OrdinalIgnoreCase) && (colors is null || colors.Length == 0))
            return ResolvedFrameColor.Mono(FrameColor.A);
        if (tl.Contains("Land", StringComparison.OrdinalIgnoreCase) && (colors is null || colors.Length == 0))
            return ResolvedFrameColor.Mono(FrameColor.L);
        // With no colors and no matching type word, the card gets the colorless frame C.
        if (colors is null || colors.Length == 0)
            return ResolvedFrameColor.Mono(FrameColor.C);
        // A single color maps directly; a letter outside W, U, B, R and G becomes C.
        if (colors.Length == 1)
            return ResolvedFrameColor.Mono(MapScryfallColor(colors[0]));
        if (colors.Length == 2)
        {
            var c1 = MapScryfallColor(colors[0]);
            var c2 = MapScryfallColor(colors[1]);
            // The lookup matches either order and returns the pair's canonical order. For example,
            // ["U","W"] gives c1=U and c2=W, which matches (W,U), so the left half is W and the
            // right half is U.
            var pair = TwoColorPairs.FirstOrDefault(p =>
                (p.C1 == c1 && p.C2 == c2) || (p.C1 == c2 && p.C2 == c1));
            // A default tuple means no table entry matched.
            if (pair != default)
                return ResolvedFrameColor.TwoColor(pair.C1, pair.C2);
            // Fallback: sort into WUBRG order
            var i1 = Array.IndexOf(WubrgOrder, c1);
            // The table covers every pair of two distinct WUBRG colors, so this path runs only for
            // duplicates or an unrecognised letter. C is not in WubrgOrder and gets index -1, so
            // ["W","X"] gives i1=0 and i2=-1 and returns (C, W); ["W","W"] returns (W, W).
            var i2 = Array.IndexOf(WubrgOrder, c2);
            return i1 <= i2
                ? ResolvedFrameColor.TwoColor(c1, c2)
                : ResolvedFrameColor.TwoColor(c2, c1);
        }
        // Three or more colors collapse to the single multicolor frame M, with no halves.
        return ResolvedFrameColor.Mono(FrameColor.M);
    }

    /// <summary>
    /// Upper-casing makes "w" and "W" equivalent; empty or unknown strings become C.
    /// </summary>
    private static FrameColor MapScryfallColor(string s) => s.ToUpperInvariant() switch
    {
        "W" => FrameColor.W, "U" => FrameColor.U, "B" => FrameColor.B,
        "R" => FrameColor.R, "G" => FrameColor.G, _ => FrameColor.C
    };

    // WUBRG ordering for two-color pair normalization
    private static readonly FrameColor[] WubrgOrder = [FrameColor.W, FrameColor.U, FrameColor.B, FrameColor.R, FrameColor.G];

    // Two-color pairs in their canonical left/right order
    private static readonly (FrameColor C1, FrameColor C2)[] TwoColorPairs =
    [
        (FrameColor.W, FrameColor.U), (FrameColor.U, FrameColor.B), (FrameColor.B, FrameColor.R),
        (FrameColor.R, FrameColor.G), (FrameColor.G, FrameColor.W), (FrameColor.W, FrameColor.B),
        (FrameColor.U, FrameColor.R), (FrameColor.B, FrameColor.G), (FrameColor.R, FrameColor.W),
        (FrameColor.G, FrameColor.U),
    ];

    // Frame colors that have a legendary frame variant
    private static readonly HashSet<FrameColor> LegendaryFrameColors = [FrameColor.W, FrameColor.U, FrameColor.B, FrameColor.R, FrameColor.G, FrameColor.M, FrameColor.L];

    // ─────────────────────────────────────────────────────────────────────
    // Asset path resolution (called by the renderer)
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>Resolve the frame image path for a given style + color.
    /// Legendary frames use "l" prefix.</summary>
    public static string ResolveFramePath(FrameTemplate template, FrameColor color, bool legendary = false)
    {
        // The lower-cased enum name becomes the {color} token. For example, the Standard template
        // with W gives frames/standard/lw.png when legendary and frames/standard/w.png otherwise.
        var c = color.ToString().ToLowerInvariant();
        // A, C and V are not in LegendaryFrameColors, so they keep the plain frame even when
        // legendary is true.
        var prefix = legendary && LegendaryFrameColors.Contains(color) ? "l" : "";
        return template.FramePathPattern.Replace("{color}", prefix + c);
    }

    /// <summary>Resolve the P/T box path for a given style + color.</summary>
    public static string ResolvePtPath(FrameTemplate template, FrameColor color)
    {
        // Land frames use the colorless PT box; vehicles use the artifact PT box.
        var ptColor = color switch { FrameColor.L => FrameColor.C, FrameColor.V => FrameColor.A, _ => color };
        // Both token casings are replaced, so the built-in pt_{COLOR} patterns and the Borderless
        // pt_{color} pattern both resolve. A Land on Standard gives frames/pt/pt_C.png, and a
        // Vehicle on Borderless gives frames/borderless/pt_a.png.
        return template.PtPathPattern
            .Replace("{COLOR}", ptColor.ToString().ToUpperInvariant())
            .Replace("{color}", ptColor.ToString().ToLowerInvariant());
    }

    /// <summary>Resolve the half-frame mask path (left or right).</summary>
    public static string ResolveHalfMaskPath(string side, FrameTemplate template)
    {
        // Borderless uses 1500px-wide masks; all other templates use 2010px masks.
        var suffix = template.Style == FrameStyle.Borderless ? "_1500" : "";
        // side is inserted as given, so BuildLayerPlan's "left" yields
        // frames/masks/leftHalf_1500.png on Borderless and frames/masks/leftHalf.png on every
        // other style.
        return $"frames/masks/{side}Half{suffix}.png";
    }

    /// <summary>Resolve the pinline mask path for a template.</summary>
    public static string ResolvePinlineMaskPath(FrameTemplate template) =>
        $"frames/{template.MaskDir}/masks/pinline.png";

    /// <summary>Resolve the legendary crown asset path.</summary>
    public static string ResolveCrownPath(FrameColor color)
    {
        // Colorless and Vehicle share the artifact crown, while Land and the other colors keep
        // their own file; V gives frames/crowns/new/a.png.
        var c = color switch { FrameColor.C => FrameColor.A, FrameColor.V => FrameColor.A, _ => color };
        return $"frames/crowns/new/{c.ToString().ToLowerInvariant()}.png";
    }

    /// <summary>Crown mask path (shared across all colors).</summary>
    public static string CrownMaskPath => "frames/crowns/new/maskCrown.png";

    /// <summary>Crown pinline mask path.</summary>
    public static string CrownPinlineMaskPath => "frames/crowns/new/maskCrownPinline.png";

    /// <summary>Resolve the rare/mythic stamp path.</summary>
    public static string ResolveStampPath(FrameTemplate template, FrameColor color)
    {
        // This applies the same C and V to A substitution as the crown.
        var c = color switch { FrameColor.C => FrameColor.A, FrameColor.V => FrameColor.A, _ => color };
        // Borderless keeps the enum name's casing in the file name, so W gives
        // frames/stamps/stamp_W.png, while other styles lower-case it under stamps/new.
        if (template.Style == FrameStyle.Borderless)
            return $"frames/stamps/stamp_{c}.png";
        return $"frames/stamps/new/{c.ToString().ToLowerInvariant()}.png";
    }

    /// <summary>Resolve the set symbol URL from the Scryfall set code.</summary>
    public static string ScryfallSetSymbolUrl(string setCode) =>
        $"https://svgs.scryfall.io/sets/{setCode.ToLowerInvariant()}.svg";

    /// <summary>Resolve the complete layer plan for a card.
    /// Handles both mono-color and two-color cards with the two-pass half-frame strategy.</summary>
    public static FrameLayerPlan BuildLayerPlan(FrameTemplate template, ResolvedFrameColor color,
        bool isLegendary = false, bool isRareOrMythic = false)
    {
        // A new plan is built on every call; nothing is cached.
        var plan = new FrameLayerPlan();

        // Two-color cards get three layers in this order: the primary-color frame cut by the left
        // half mask, the secondary-color frame cut by the right half mask, then the M frame cut by
        // the template's pinline mask. SecondaryColor must be set whenever IsTwoColor is true,
        // because .Value throws on an empty nullable.
        if (color.IsTwoColor)
        {
            // Left half: primary color frame + left mask
            plan.Layers.Add(new FrameLayer
            {
                FramePath = ResolveFramePath(template, color.PrimaryColor, isLegendary),
                MaskPath = ResolveHalfMaskPath("left", template)
            });
            // Right half: secondary color frame + right mask
            plan.Layers.Add(new FrameLayer
            {
                FramePath = ResolveFramePath(template, color.SecondaryColor!.Value, isLegendary),
                MaskPath = ResolveHalfMaskPath("right", template)
            });
            // Pinline: always M frame + pinline mask
            plan.Layers.Add(new FrameLayer
            {
                FramePath = ResolveFramePath(template, FrameColor.M, isLegendary),
                MaskPath = ResolvePinlineMaskPath(template)
            });
        }
        else
        {
            // Single pass, no mask
            plan.Layers.Add(new FrameLayer
            {
                FramePath = ResolveFramePath(template, color.PrimaryColor, isLegendary),
                MaskPath = null
            });
        }

        // The crown uses the primary color, and two-color cards also get a right crown from the
        // secondary color. The legendary frame variants were already chosen above through
        // isLegendary.
        if (isLegendary)
        {
            plan.CrownPath = ResolveCrownPath(color.PrimaryColor);
            if (color.IsTwoColor)
                plan.CrownRightPath = ResolveCrownPath(color.SecondaryColor!.Value);
        }

        // The stamp follows the resolved PT color rather than the primary color.
        if (isRareOrMythic)
            plan.StampPath = ResolveStampPath(template, color.PtColor);

        // PtColor is copied onto the plan even when no stamp or crown is added.
        plan.PtColor = color.PtColor;
        return plan;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Built-in templates
    // ─────────────────────────────────────────────────────────────────────

    public static readonly FrameTemplate Standard = new()
    {
        Style = FrameStyle.Standard,
        CanvasWidth = 2010, CanvasHeight = 2814,
        DisplayName = "Standard",
        ArtBounds = new NormalizedRect(0.0767, 0.1129, 0.8476, 0.4429),
        SetSymbolBounds = new NormalizedRect(0.9263681592039801, 0.591, 0.12, 0.041),
        PtBounds = new NormalizedRect(0.7573, 0.8848, 0.188, 0.0733),
        FramePathPattern = "frames/standard/{color}.png",
        PtPathPattern = "frames/pt/pt_{COLOR}.png",
        MaskDir = "standard",
        Title = new TextFieldDef
        {
            Name = "Title", X = 0.08358208955223881, Y = 0.05152807391613362,
            Width = 0.8292, Height = 0.0543, Size = 0.0381, Font = "belerenb", OneLine = true
        },
        Type = new TextFieldDef
        {
            Name = "Type", X = 0.08358208955223881, Y = 0.5643212508884151,
            Width = 0.8292, Height = 0.0543, Size = 0.0324, Font = "belerenb", OneLine = true
        },
        Rules = new TextFieldDef
        {
            Name = "Rules", X = 0.086, Y = 0.6325515280739161,
            Width = 0.828, Height = 0.2875, Size = 0.0362
        },
        ManaCost = new TextFieldDef
        {
            Name = "Mana", Y = 0.06254442075337598,
            Width = 0.9273631840796019, Height = 0.03380952380952381, Size = 0.04304029304029304,
            Align = "right", OneLine = true
        },
        PowerToughness = new TextFieldDef
        {
            Name = "P/T", X = 0.7928, Y = 0.902,
            Width = 0.1367, Height = 0.0372, Size = 0.0372, Font = "belerenbsc",
            Align = "center", OneLine = true
        }
    };

    /// <summary>
    /// Shares Standard's canvas, set symbol, PT box and text positions. Its art bounds span the
    /// full width, its frames come from frames/extended, and its type-line text is white.
    /// </summary>
    public static readonly FrameTemplate ExtendedArt = new()
    {
        Style = FrameStyle.ExtendedArt,
        CanvasWidth = 2010, CanvasHeight = 2814,
        DisplayName = "Extended Art",
        ArtBounds = new NormalizedRect(0, 0.08386638237384506, 1, 0.5437100213219617),
        SetSymbolBounds = new NormalizedRect(0.9263681592039801, 0.591, 0.12, 0.041),
        PtBounds = new NormalizedRect(0.7573, 0.8848, 0.188, 0.0733),
        FramePathPattern = "frames/extended/{color}.png",
        PtPathPattern = "frames/pt/pt_{COLOR}.png",
        MaskDir = "extended",
        Title = new TextFieldDef
        {
            Name = "Title", X = 0.08358208955223881, Y = 0.05152807391613362,
            Width = 0.8292, Height = 0.0543, Size = 0.0381, Font = "belerenb", OneLine = true
        },
        Type = new TextFieldDef
        {
            Name = "Type", X = 0.08358208955223881, Y = 0.5643212508884151,
            Width = 0.8292, Height = 0.0543, Size = 0.0324, Font = "belerenb", OneLine = true,
            Color = "white"
        },
        Rules = new TextFieldDef
        {
            Name = "Rules", X = 0.086, Y = 0.6325515280739161,
            Width = 0.828, Height = 0.2875, Size = 0.0362
        },
        ManaCost = new TextFieldDef
        {
            Name = "Mana", Y = 0.06254442075337598,
            Width = 0.9273631840796019, Height = 0.03380952380952381, Size = 0.04304029304029304,
            Align = "right", OneLine = true
        },
        PowerToughness = new TextFieldDef
        {
            Name = "P/T", X = 0.7928, Y = 0.902,
            Width = 0.1367, Height = 0.0372, Size = 0.0372, Font = "belerenbsc",
            Align = "center", OneLine = true
        }
    };

    /// <summary>
    /// Frames come from frames/fullart, but MaskDir is standard, so its pinline mask resolves to
    /// frames/standard/masks/pinline.png. The art area is much taller, and the type, rules and P/T
    /// text are white.
    /// </summary>
    public static readonly FrameTemplate FullArt = new()
    {
        Style = FrameStyle.FullArt,
        CanvasWidth = 2010, CanvasHeight = 2814,
        DisplayName = "Full Art",
        ArtBounds = new NormalizedRect(0.062, 0.1129, 0.876, 0.8096),
        SetSymbolBounds = new NormalizedRect(0.9263681592039801, 0.591, 0.12, 0.041),
        PtBounds = new NormalizedRect(0.7573, 0.8848, 0.188, 0.0733),
        FramePathPattern = "frames/fullart/{color}.png",
        PtPathPattern = "frames/pt/pt_{COLOR}.png",
        MaskDir = "standard",
        Title = new TextFieldDef
        {
            Name = "Title", X = 0.08358208955223881, Y = 0.05152807391613362,
            Width = 0.8292, Height = 0.0543, Size = 0.0381, Font = "belerenb", OneLine = true
        },
        Type = new TextFieldDef
        {
            Name = "Type", X = 0.08358208955223881, Y = 0.5643212508884151,
            Width = 0.8292, Height = 0.0543, Size = 0.0324, Font = "belerenb", OneLine = true,
            Color = "white"
        },
        Rules = new TextFieldDef
        {
            Name = "Rules", X = 0.086, Y = 0.6325515280739161,
            Width = 0.828, Height = 0.2875, Size = 0.0362, Color = "white"
        },
        ManaCost = new TextFieldDef
        {
            Name = "Mana", Y = 0.06254442075337598,
            Width = 0.9273631840796019, Height = 0.03380952380952381, Size = 0.04304029304029304,
            Align = "right", OneLine = true
        },
        PowerToughness = new TextFieldDef
        {
            Name = "P/T", X = 0.7928, Y = 0.902,
            Width = 0.1367, Height = 0.0372, Size = 0.0372, Font = "belerenbsc",
            Align = "center", OneLine = true, Color = "white"
        }
    };

    /// <summary>
    /// This is the only template on a 1500 by 2100 canvas, which is why ResolveHalfMaskPath
    /// switches to the _1500 masks for it. It is also the only one with StampBounds and a
    /// lower-case PT path pattern. Its art starts at the top-left corner, and all text except the
    /// mana cost is white.
    /// </summary>
    public static readonly FrameTemplate Borderless = new()
    {
        Style = FrameStyle.Borderless,
        CanvasWidth = 1500, CanvasHeight = 2100,
        DisplayName = "Borderless",
        ArtBounds = new NormalizedRect(0, 0, 1, 0.9224),
        SetSymbolBounds = new NormalizedRect(0.9213, 0.591, 0.12, 0.041),
        PtBounds = new NormalizedRect(0.764, 0.8861904761904762, 0.18266666666666667, 0.06666666666666667),
        StampBounds = new NormalizedRect(0.436, 0.9033333333333333, 0.128, 0.045714285714285714),
        FramePathPattern = "frames/borderless/{color}.png",
        PtPathPattern = "frames/borderless/pt_{color}.png",
        MaskDir = "borderless",
        Title = new TextFieldDef
        {
            Name = "Title", X = 0.0854, Y = 0.0522,
            Width = 0.8292, Height = 0.0543, Size = 0.0381, Font = "belerenb", OneLine = true,
            Color = "white"
        },
        Type = new TextFieldDef
        {
            Name = "Type", X = 0.0854, Y = 0.5664,
            Width = 0.8292, Height = 0.0543, Size = 0.0324, Font = "belerenb", OneLine = true,
            Color = "white"
        },
        Rules = new TextFieldDef
        {
            Name = "Rules", X = 0.086, Y = 0.6303,
            Width = 0.828, Height = 0.2875, Size = 0.0362, Color = "white"
        },
        ManaCost = new TextFieldDef
        {
            Name = "Mana", Y = 0.0613,
            Width = 0.9292, Height = 0.03380952380952381, Size = 0.043345543345543344,
            Align = "right", OneLine = true
        },
        PowerToughness = new TextFieldDef
        {
            Name = "P/T", X = 0.7928, Y = 0.902,
            Width = 0.1367, Height = 0.0372, Size = 0.0372, Font = "belerenbsc",
            Align = "center", OneLine = true, Color = "white"
        }
    };
}
