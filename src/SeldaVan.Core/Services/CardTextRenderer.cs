/*
 * Draws card text onto an existing card image: the title, the mana cost as symbol images, the type
 * line, rules and flavor text with inline symbols, power/toughness or loyalty, and two collector
 * lines. LoadFonts must run first, because it registers the font files it finds and sets the
 * symbol folder, and RenderAllText draws nothing until it has run. Each placement comes from a
 * template field whose position, size and font size are scaled by the canvas width or height and
 * shifted by the bleed offset. Rules text gets its font size from a binary search, then a greedy
 * wrapper lays it out word by word and places symbol images inline. Symbol images are loaded
 * lazily into a cache that Dispose releases.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.RegularExpressions;
using SeldaVan.Core.Models;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Drawing.Processing;

namespace SeldaVan.Core.Services;

/// <summary>
/// Renders text (card name, mana cost, type line, rules text, P/T) onto a card image
/// using ImageSharp + Magic card font files.
/// </summary>
public class CardTextRenderer : IDisposable
{
    /// <summary>
    /// Holds every family added by LoadFonts; the family fields below refer to entries in it.
    /// </summary>
    private readonly FontCollection _fontCollection;
    /// <summary>
    /// These family fields stay unassigned when their file is missing, and ResolveFont catches any
    /// failure in creating a font from them and falls back.
    /// </summary>
    private FontFamily _belerenBold;
    private FontFamily _belerenBoldSC;
    private FontFamily _mplantin;
    private FontFamily _mplantinItalic;
    private FontFamily _gothamMedium;
    /// <summary>
    /// Set by LoadFonts even when no font file was found, so it only records that LoadFonts ran;
    /// RenderAllText checks it.
    /// </summary>
    private bool _fontsLoaded;
    /// <summary>
    /// True only when the Gotham file was loaded; ResolveFont uses it to substitute mplantin for
    /// the gothammedium name.
    /// </summary>
    private bool _hasGotham;

    // Cache for mana symbol images
    private readonly ConcurrentDictionary<string, Image<Rgba32>> _symbolCache = new();
    /// <summary>
    /// Folder that symbol PNGs are read from, empty until LoadFonts sets it. Cache entries are
    /// keyed only by file name, so changing this later does not reload symbols already cached.
    /// </summary>
    private string _symbolsPath = "";

    // Regex to parse mana cost symbols like {3}, {W}, {U/B}, {2/W}
    private static readonly Regex ManaRegex = new(@"\{([^}]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Only creates the empty font collection; nothing renders until LoadFonts has run.
    /// </summary>
    public CardTextRenderer()
    {
        _fontCollection = new FontCollection();
    }

    /// <summary>
    /// Load fonts from font files in the specified directory.
    /// </summary>
    public void LoadFonts(string assetsPath)
    {
        var fontsPath = Path.Combine(assetsPath, "fonts");
        // Font files are looked up in a fonts subfolder when it exists, otherwise directly in
        // assetsPath.
        if (!Directory.Exists(fontsPath))
        {
            fontsPath = assetsPath;
        }

        // Maps each internal key to its file name; the switch below uses the key to pick which
        // family field receives the loaded family.
        var fontFiles = new (string Name, string File)[]
        {
            ("beleren-b", "beleren-b.ttf"),
            ("beleren-bsc", "beleren-bsc.ttf"),
            ("mplantin", "mplantin.ttf"),
            ("mplantin-i", "mplantin-i.ttf"),
            ("gothammedium", "gothammedium.ttf"),
        };

        foreach (var (name, file) in fontFiles)
        {
            var fontPath = Path.Combine(fontsPath, file);
            // Missing files are skipped silently, leaving that family field unassigned.
            if (File.Exists(fontPath))
            {
                var family = _fontCollection.Add(fontPath);
                switch (name)
                {
                    case "beleren-b": _belerenBold = family; break;
                    case "beleren-bsc": _belerenBoldSC = family; break;
                    case "mplantin": _mplantin = family; break;
                    case "mplantin-i": _mplantinItalic = family; break;
                    case "gothammedium": _gothamMedium = family; _hasGotham = true; break;
                }
            }
        }

        // The symbol folder is always the symbols subfolder of assetsPath, whichever fonts folder
        // was used.
        _symbolsPath = Path.Combine(assetsPath, "symbols");
        _fontsLoaded = true;
    }

    /// <summary>
    /// Render all card text onto an already-created card image (post-frame composite).
    /// </summary>
    public void RenderAllText(Image<Rgba32> cardImage, FrameTemplate template, ScryfallCardData cardData, int bleedPx = 0)
    {
        // Returns without drawing anything when LoadFonts hasn't run.
        if (!_fontsLoaded) return;

        var cw = template.CanvasWidth;
        var ch = template.CanvasHeight;
        // The bleed margin shifts every field origin right and down by the same pixel count; field
        // widths, heights and font sizes are not changed.
        var ox = (float)bleedPx;
        var oy = (float)bleedPx;

        // Title
        if (!string.IsNullOrEmpty(cardData.Name))
        {
            RenderTextField(cardImage, template.Title, cardData.Name, cw, ch, ox, oy);
        }

        // Mana cost (inline symbols)
        if (!string.IsNullOrEmpty(cardData.ManaCost))
        {
            // The title field is passed too, because the mana symbols are centered vertically on
            // the title line.
            RenderManaCost(cardImage, template.ManaCost, cardData.ManaCost, cw, ch, ox, oy, template.Title);
        }

        // Type line
        if (!string.IsNullOrEmpty(cardData.TypeLine))
        {
            RenderTextField(cardImage, template.Type, cardData.TypeLine, cw, ch, ox, oy);
        }

        // Rules text (oracle + flavor)
        RenderRulesText(cardImage, template.Rules, cardData, cw, ch, ox, oy);

        // Power/Toughness
        if (!string.IsNullOrEmpty(cardData.Power) && !string.IsNullOrEmpty(cardData.Toughness))
        {
            // Power and toughness are drawn only when both are present, joined as P/T; otherwise
            // loyalty, if any, goes into the same field. Example: power 2 and toughness 3 draw
            // "2/3".
            RenderPowerToughness(cardImage, template.PowerToughness, $"{cardData.Power}/{cardData.Toughness}", cw, ch, ox, oy);
        }
        else if (!string.IsNullOrEmpty(cardData.Loyalty))
        {
            RenderPowerToughness(cardImage, template.PowerToughness, cardData.Loyalty, cw, ch, ox, oy);
        }
    }

    private void RenderTextField(Image<Rgba32> img, TextFieldDef field, string text, int cw, int ch, float ox, float oy)
    {
        // Positions scale by canvas width for x and height for y, plus bleed; example: X 0.08 on a
        // 750px-wide canvas with 36px bleed gives 60 + 36 = 96px.
        var x = (float)(field.X * cw) + ox;
        var y = (float)(field.Y * ch) + oy;
        var w = (float)(field.Width * cw);
        var h = (float)(field.Height * ch);
        // Font size scales by canvas height only; Size 0.04 on a 1050px-tall canvas gives 42px.
        var fontSize = (float)(field.Size * ch);

        var font = ResolveFont(field.Font, fontSize);
        var color = ParseColor(field.Color);

        // Any align value other than right or center, including null, means left.
        var hAlign = field.Align switch
        {
            "right" => HorizontalAlignment.Right,
            "center" => HorizontalAlignment.Center,
            _ => HorizontalAlignment.Left
        };

        // Vertical centering within field height
        var yPos = y;
        // With zero height the text is drawn from the field's top.
        if (h > 0)
        {
            try
            {
                var textOpt = new TextOptions(font) { WrappingLength = w };
                var measured = TextMeasurer.MeasureSize(text, textOpt);
                // The wrapped text's measured height is centered in the field; example: field
                // height 60 and measured 42 start the text 9px down. Text taller than the field
                // gets a negative offset and starts above it.
                yPos = y + (h - measured.Height) / 2f;
            }
            catch
            {
                // If measuring fails, 0.75 × font size stands in for the text height.
                yPos = y + (h - fontSize * 0.75f) / 2f;
            }
        }

        var richText = new RichTextOptions(font)
        {
            Origin = new Vector2(x, yPos),
            WrappingLength = w,
            HorizontalAlignment = hAlign,
        };

        img.Mutate(ctx => ctx.DrawText(richText, text, color));
    }

    private void RenderManaCost(Image<Rgba32> img, TextFieldDef field, string manaCost, int cw, int ch, float ox, float oy, TextFieldDef titleField)
    {
        // Parse mana cost into symbols
        var symbols = ParseManaSymbols(manaCost);
        // A cost with no {...} tokens draws nothing.
        if (symbols.Count == 0) return;

        // Symbols are 95% of the field's font size, at least 16px, with a gap of a tenth of the
        // symbol size between them.
        var symbolSize = (float)(field.Size * ch) * 0.95f; // Symbol size slightly smaller than font
        var symbolPx = Math.Max(16, (int)symbolSize);
        var symbolSpacing = symbolPx * 0.1f;

        // Right-align: place symbols ending at field right edge
        var totalWidth = symbols.Count * symbolPx + (symbols.Count - 1) * symbolSpacing;
        // The right edge is field.Width scaled by canvas width plus bleed; field.X is not read.
        // Example: three 38px symbols with 3.8px gaps take 3×38 + 2×3.8 = 121.6px, so the first
        // starts 121.6px left of that edge.
        var rightEdge = (float)(field.Width * cw) + ox;
        var startX = rightEdge - totalWidth;

        // Vertically center on title line
        var titleY = (float)(titleField.Y * ch) + oy;
        var titleH = (float)(titleField.Height * ch);
        var yCenter = titleY + (titleH - symbolPx) / 2f;

        for (int i = 0; i < symbols.Count; i++)
        {
            var sx = startX + i * (symbolPx + symbolSpacing);
            // Positions are truncated to whole pixels for DrawImage.
            DrawManaSymbol(img, symbols[i], (int)sx, (int)yCenter, symbolPx);
        }
    }

    /// <summary>
    /// Fits oracle and flavor text together into the rules box, centers the block vertically, then
    /// draws oracle paragraphs, an optional divider and italic flavor paragraphs.
    /// </summary>
    private void RenderRulesText(Image<Rgba32> img, TextFieldDef field, ScryfallCardData cardData, int cw, int ch, float ox, float oy)
    {
        var oracleText = cardData.OracleText;
        var flavorText = cardData.FlavorText;

        // Nothing is drawn when both oracle and flavor text are empty.
        if (string.IsNullOrEmpty(oracleText) && string.IsNullOrEmpty(flavorText))
            return;

        var x = (float)(field.X * cw) + ox;
        var y = (float)(field.Y * ch) + oy;
        var w = (float)(field.Width * cw);
        var h = (float)(field.Height * ch);
        var fontSize = (float)(field.Size * ch);
        var color = ParseColor(field.Color);

        // Replace mana symbols with placeholders for measurement (they're rendered inline later)
        var fullText = oracleText + "\n\n" + flavorText;
        // Each {..} token becomes " M " so the measurement gives every symbol some width; the
        // blank-line join stands in for the gap before the flavor text.
        var textForMeasure = ManaRegex.Replace(fullText, " M ");

        // Try to fit text into the box by scaling down font size
        var bestFit = FitTextToBox(textForMeasure, fontSize, w, h);
        // Line height is 1.35 × the fitted size, the same factor MeasureTextHeight uses, and
        // paragraphs get an extra 0.45 line. Example: a fitted 30px gives 40.5px lines and gaps of
        // about 18.2px.
        var lineHeight = bestFit * 1.35f;
        var paraSpacing = lineHeight * 0.45f;
        // Inline symbols are 85% of the font size, at least 12px.
        var symbolPx = Math.Max(12, (int)(bestFit * 0.85f));

        // Vertical centering: measure total text height and center in box
        var totalTextH = MeasureRulesHeight(oracleText, flavorText, bestFit, lineHeight, paraSpacing, w, symbolPx);
        var startY = y;
        // Only text shorter than the box is centered; taller text starts at the box top and is cut
        // off by the yLimit checks in the loops below.
        if (totalTextH < h)
        {
            startY = y + (h - totalTextH) / 2f;
        }

        var curY = startY;

        // Render oracle text
        if (!string.IsNullOrEmpty(oracleText))
        {
            // Oracle text always uses the mplantin name, whatever the field's Font says.
            var font = ResolveFont("mplantin", bestFit);
            // Each newline starts a new paragraph; RenderParagraph returns the top of the line
            // after its last line.
            var paragraphs = oracleText.Split('\n');

            for (int pi = 0; pi < paragraphs.Length; pi++)
            {
                // Stops once the cursor has passed the box bottom.
                if (curY > y + h) break;
                curY = RenderParagraph(img, paragraphs[pi], font, color, x, curY, w, y + h, lineHeight, symbolPx);
                if (pi < paragraphs.Length - 1)
                    curY += paraSpacing;
            }
        }

        // Render flavor text
        if (!string.IsNullOrEmpty(flavorText) && curY < y + h - lineHeight)
        {
            // Flavor text is drawn only when at least one full line still fits, and the divider
            // appears only between oracle and flavor text.
            if (!string.IsNullOrEmpty(oracleText))
            {
                // The 0.2-line gap above the divider and the 0.4-line gap below it add up to the
                // 0.6 line that MeasureRulesHeight reserves.
                curY += lineHeight * 0.2f;
                // Draw divider line
                var lineY = curY;
                // The divider reuses the text color at alpha 100 and spans the middle 80% of the
                // box width.
                var lineColor = color.ToPixel<Rgba32>();
                img.Mutate(ctx =>
                {
                    var divColor = Color.FromRgba(lineColor.R, lineColor.G, lineColor.B, 100);
                    var lineLeft = x + w * 0.1f;
                    var lineRight = x + w * 0.9f;
                    ctx.DrawLine(divColor, 1.5f, new PointF(lineLeft, lineY), new PointF(lineRight, lineY));
                });
                curY += lineHeight * 0.4f;
            }

            // Flavor uses the italic name at 95% of the fitted size but keeps the rules line
            // height.
            var flavorFont = ResolveFont("mplantin-i", bestFit * 0.95f);
            var flavorParagraphs = flavorText.Split('\n');

            for (int pi = 0; pi < flavorParagraphs.Length; pi++)
            {
                if (curY > y + h) break;
                curY = RenderParagraph(img, flavorParagraphs[pi], flavorFont, color, x, curY, w, y + h, lineHeight, symbolPx);
                if (pi < flavorParagraphs.Length - 1)
                    curY += lineHeight * 0.2f;
            }
        }
    }

    /// <summary>
    /// Measure total height of rules text + flavor text at a given font size.
    /// </summary>
    private float MeasureRulesHeight(string rulesText, string flavorText, float fontSize,
        float lineHeight, float paraSpacing, float maxWidth, int symbolPx)
    {
        // Mirrors the vertical layout of RenderRulesText without drawing: the same paragraph
        // split, paragraph spacing, divider allowance and flavor spacing, so the centering matches
        // what gets drawn.
        float totalHeight = 0;

        if (!string.IsNullOrEmpty(rulesText))
        {
            var paragraphs = rulesText.Split('\n');
            for (int pi = 0; pi < paragraphs.Length; pi++)
            {
                totalHeight += EstimateParagraphHeight(paragraphs[pi], fontSize, lineHeight, maxWidth, symbolPx);
                if (pi < paragraphs.Length - 1)
                    totalHeight += paraSpacing;
            }
        }

        if (!string.IsNullOrEmpty(flavorText))
        {
            if (!string.IsNullOrEmpty(rulesText))
                totalHeight += lineHeight * 0.6f; // divider spacing

            // Flavor paragraphs are estimated at 95% size, through EstimateParagraphHeight's
            // regular face.
            var flavorFontSize = fontSize * 0.95f;
            var flavorParagraphs = flavorText.Split('\n');
            for (int pi = 0; pi < flavorParagraphs.Length; pi++)
            {
                totalHeight += EstimateParagraphHeight(flavorParagraphs[pi], flavorFontSize, lineHeight, maxWidth, symbolPx);
                if (pi < flavorParagraphs.Length - 1)
                    totalHeight += lineHeight * 0.2f;
            }
        }

        return totalHeight;
    }

    /// <summary>
    /// Estimate height of a paragraph given font size and available width.
    /// </summary>
    private float EstimateParagraphHeight(string text, float fontSize, float lineHeight, float maxWidth, int symbolPx)
    {
        // Runs the same greedy wrap as RenderParagraph, counting lines instead of drawing.
        var segments = ParseTextSegments(text);
        float curX = 0;
        // Starts at one line, so empty text still counts one full line height.
        int lineCount = 1;

        try
        {
            var font = ResolveFont("mplantin", fontSize);

            foreach (var seg in segments)
            {
                if (seg.IsSymbol)
                {
                    // Symbols take 1.05 × their size, matching the advance in RenderParagraph.
                    var sw = symbolPx * 1.05f;
                    if (curX + sw > maxWidth)
                    {
                        curX = 0;
                        lineCount++;
                    }
                    curX += sw;
                }
                else
                {
                    // Splitting on spaces with empties removed collapses runs of spaces; a word
                    // gets a leading space only when it is not first on its line.
                    var words = seg.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    foreach (var word in words)
                    {
                        var testStr = curX > 0 ? " " + word : word;
                        var size = TextMeasurer.MeasureSize(testStr, new TextOptions(font));
                        // A word that is first on a line never wraps, so a word wider than the box
                        // still occupies one line.
                        if (curX + size.Width > maxWidth && curX > 0)
                        {
                            curX = 0;
                            lineCount++;
                            testStr = word;
                        }
                        // Measured again because testStr may have lost its leading space after a
                        // wrap.
                        size = TextMeasurer.MeasureSize(testStr, new TextOptions(font));
                        curX += size.Width;
                    }
                }
            }
        }
        catch
        {
            // Fallback: rough estimate based on character count
            var avgCharWidth = maxWidth / (fontSize * 0.45f);
            // The divisor gives characters per line; example: width 450 and size 20 give 50 per
            // line, so 120 characters count ceil(2.4) = 3 lines.
            lineCount = Math.Max(1, (int)Math.Ceiling(text.Length / avgCharWidth));
        }

        return lineCount * lineHeight;
    }

    private float RenderParagraph(Image<Rgba32> img, string text, Font font, Color color,
        float x, float y, float maxW, float yLimit, float lineH, int symPx)
    {
        // Draws text and symbol segments left to right from (x, y) and wraps back to x when the
        // next item would pass x + maxW, but only when something already sits on the line.
        var segments = ParseTextSegments(text);
        var curX = x;
        var curY = y;

        foreach (var seg in segments)
        {
            // Segments starting below yLimit are dropped.
            if (curY > yLimit) break;

            if (seg.IsSymbol)
            {
                var symWidth = symPx * 1.05f;
                if (curX + symWidth > x + maxW && curX > x)
                {
                    curX = x;
                    curY += lineH;
                }
                // Symbols sit 5% of a line below the line top.
                DrawManaSymbol(img, seg.Text, (int)curX, (int)(curY + lineH * 0.05f), symPx);
                curX += symWidth;
            }
            else
            {
                var words = seg.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                foreach (var word in words)
                {
                    // Words after the first on a line are drawn with a leading space, so the gap
                    // is part of the drawn string.
                    var testStr = curX > x ? " " + word : word;
                    var opts = new RichTextOptions(font) { Origin = new Vector2(curX, curY) };

                    // Measure if it fits
                    var size = TextMeasurer.MeasureSize(testStr, new TextOptions(font));

                    if (curX + size.Width > x + maxW && curX > x)
                    {
                        curX = x;
                        curY += lineH;
                        testStr = word;
                        opts = new RichTextOptions(font) { Origin = new Vector2(curX, curY) };
                        // When a wrap passes yLimit, the rest of this segment is dropped and the
                        // outer check stops later segments.
                        if (curY > yLimit) break;
                    }

                    // Each word is a separate draw call on the image.
                    img.Mutate(ctx => ctx.DrawText(opts, testStr, color));

                    var measured = TextMeasurer.MeasureSize(testStr, new TextOptions(font));
                    curX += measured.Width;
                }
            }
        }

        // Returns the top of the next line, which the caller uses as the start of the following
        // paragraph.
        return curY + lineH;
    }

    private void RenderPowerToughness(Image<Rgba32> img, TextFieldDef field, string text, int cw, int ch, float ox, float oy)
    {
        var x = (float)(field.X * cw) + ox;
        var y = (float)(field.Y * ch) + oy;
        var w = (float)(field.Width * cw);
        var h = (float)(field.Height * ch);
        var fontSize = (float)(field.Size * ch);

        var font = ResolveFont(field.Font, fontSize);
        var color = ParseColor(field.Color);

        // The text is centered both ways on the middle of the field.
        var center = new Vector2(x + w / 2f, y + h / 2f);

        // Shadow
        img.Mutate(ctx =>
        {
            // A black shadow at alpha 100, offset 1px right and down, is drawn first so the main
            // text covers it.
            var shadowOpts = new RichTextOptions(font)
            {
                Origin = center + new Vector2(1, 1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ctx.DrawText(shadowOpts, text, Color.FromRgba(0, 0, 0, 100));
        });

        img.Mutate(ctx =>
        {
            var opts = new RichTextOptions(font)
            {
                Origin = center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ctx.DrawText(opts, text, color);
        });
    }

    /// <summary>
    /// Render collector info text (set code, language, collector number, artist)
    /// in small text at the bottom of the card image.
    /// </summary>
    public void RenderCollectorInfo(Image<Rgba32> img, FrameTemplate template,
        ScryfallCardData cardData, int bleedPx = 0)
    {
        // Unlike RenderAllText, this does not check _fontsLoaded.
        var cw = template.CanvasWidth;
        var ch = template.CanvasHeight;
        var ox = (float)bleedPx;
        var oy = (float)bleedPx;

        // Build collector lines from card data
        var rarity = (cardData.Rarity ?? "").ToLowerInvariant() switch
        {
            "uncommon" => "U",
            "rare" => "R",
            "mythic" => "M",
            _ => "C",
        };

        // Rarity maps to one letter, and anything unrecognised or null counts as C. Example:
        // rarity "rare" with number "123" gives "R 123".
        var collectorLine = !string.IsNullOrEmpty(cardData.CollectorNumber)
            ? $"{rarity} {cardData.CollectorNumber}"
            : rarity;

        // The line holds the set code in capitals, then " • EN" always, then the artist after a
        // pen mark when present; example: set "abc" with no artist gives "ABC • EN".
        var infoLine = "";
        if (!string.IsNullOrEmpty(cardData.Set))
            infoLine += cardData.Set.ToUpperInvariant();
        infoLine += " • EN";
        if (!string.IsNullOrEmpty(cardData.Artist))
            infoLine += $"  ✎ {cardData.Artist}";

        // Render collector number line (top-left)
        RenderCollectorLine(img, template.CollectorTopLeft, collectorLine, cw, ch, ox, oy);

        // Render set/artist line (mid-left)
        RenderCollectorLine(img, template.CollectorMidLeft, infoLine, cw, ch, ox, oy);
    }

    private void RenderCollectorLine(Image<Rgba32> img, TextFieldDef field, string text,
        int cw, int ch, float ox, float oy)
    {
        // Empty text draws nothing.
        if (string.IsNullOrEmpty(text)) return;

        var x = (float)(field.X * cw) + ox;
        var y = (float)(field.Y * ch) + oy;
        var w = (float)(field.Width * cw);
        // Field height is not read, so the text starts at the field's top without vertical
        // centering.
        var fontSize = (float)(field.Size * ch);

        var font = ResolveFont(field.Font, fontSize);
        var textColor = ParseColor(field.Color);
        var shadowColor = Color.FromRgba(0, 0, 0, 180);

        var hAlign = field.Align switch
        {
            "right" => HorizontalAlignment.Right,
            "center" => HorizontalAlignment.Center,
            _ => HorizontalAlignment.Left
        };

        var opts = new RichTextOptions(font)
        {
            Origin = new Vector2(x, y),
            WrappingLength = w,
            HorizontalAlignment = hAlign,
        };

        // Draw shadow/outline first (4-direction)
        var offset = Math.Max(1, fontSize * 0.04f);
        // The outline offset is 4% of the font size, at least 1px; example: 20px gives 1px and
        // 50px gives 2px. The text is drawn four times in black at alpha 180, shifted left, right,
        // up and down, before the main pass.
        var offsets = new[] { (-offset, 0f), (offset, 0f), (0f, -offset), (0f, offset) };
        foreach (var (dx, dy) in offsets)
        {
            var shadowOpts = new RichTextOptions(font)
            {
                Origin = new Vector2(x + dx, y + dy),
                WrappingLength = w,
                HorizontalAlignment = hAlign,
            };
            img.Mutate(ctx => ctx.DrawText(shadowOpts, text, shadowColor));
        }

        // Draw text on top
        img.Mutate(ctx => ctx.DrawText(opts, text, textColor));
    }

    private void DrawManaSymbol(Image<Rgba32> img, string symbol, int x, int y, int sizePx)
    {
        // An unknown or unreadable symbol is skipped without error.
        var symbolImg = LoadSymbolImage(symbol);
        if (symbolImg == null) return;

        // The cached image stays at its source size; a resized copy is made for each draw and
        // disposed right after.
        using var resized = symbolImg.Clone(ctx => ctx.Resize(sizePx, sizePx));
        img.Mutate(ctx => ctx.DrawImage(resized, new Point(x, y), 1f));
    }

    private Image<Rgba32>? LoadSymbolImage(string symbol)
    {
        // Entries are keyed by the mapped file name, so symbols that map to the same name share
        // one image.
        var filename = MapSymbolToFilename(symbol);
        // The static lambda gets the folder through the state tuple. A missing or unreadable file
        // is cached as null, so later requests for that name return null without touching the
        // disk.
        return _symbolCache.GetOrAdd(filename, static (fname, state) =>
        {
            var path = Path.Combine(state.symbolsPath, fname + ".png");
            if (File.Exists(path))
            {
                try
                {
                    return SixLabors.ImageSharp.Image.Load<Rgba32>(path);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }, (symbolsPath: _symbolsPath, filename));
    }

    private static string MapSymbolToFilename(string symbol)
    {
        // Trimmed and lowercased to match the lowercase PNG names. Examples: "W/U" gives "wu",
        // "2/W" gives "2w", "G/P" gives "pg".
        var s = symbol.Trim().ToLowerInvariant();

        // Handle hybrid: W/U → wu, 2/W → 2w, U/P → pu
        if (s.Contains('/'))
        {
            // Only two-part symbols are rewritten; a symbol with more slashes is returned
            // lowercased, slashes included.
            var parts = s.Split('/');
            if (parts.Length == 2)
            {
                if (parts[1] == "p")
                    return "p" + parts[0]; // p{color}
                return parts[0] + parts[1];
            }
        }

        return s; // e.g., "w", "u", "b", "r", "g", "c", "s", "x", "0"-"20"
    }

    private Font ResolveFont(string fontName, float size)
    {
        try
        {
            // Names not listed fall back to mplantin, and gothammedium does too when the Gotham
            // file was not loaded.
            FontFamily family = fontName switch
            {
                "belerenb" => _belerenBold,
                "belerenbsc" => _belerenBoldSC,
                "mplantin" => _mplantin,
                "mplantin-i" => _mplantinItalic,
                "gothammedium" => _hasGotham ? _gothamMedium : _mplantin,
                _ => _mplantin,
            };
            return family.CreateFont(size);
        }
        catch
        {
            // If creating the font fails, Arial from the system fonts is used when installed,
            // otherwise mplantin; an exception from that last call is not caught here.
            if (SystemFonts.TryGet("Arial", out var arial))
                return arial.CreateFont(size);
            return _mplantin.CreateFont(size);
        }
    }

    /// <summary>Find the largest font size (from maxSize down to minSize) that fits text in a box.</summary>
    private float FitTextToBox(string text, float maxSize, float boxWidth, float boxHeight)
    {
        // The search stays between 45% and 100% of the requested size; example: 40 gives a range
        // of 18 to 40.
        var minSize = maxSize * 0.45f;
        var hi = maxSize;
        var lo = minSize;

        // The full size is kept when it already fits.
        if (MeasureTextHeight(text, hi, boxWidth) <= boxHeight)
            return hi;

        // Ten halvings narrow the range to 1/1024 of its width, about 0.02px for the 18–40 range.
        // lo only moves to sizes that fit, so the result is either a fitting size or, when none
        // fit, the untested minimum.
        for (int i = 0; i < 10; i++)
        {
            var mid = (lo + hi) / 2f;
            if (MeasureTextHeight(text, mid, boxWidth) <= boxHeight)
                lo = mid;
            else
                hi = mid;
        }

        return lo;
    }

    private float MeasureTextHeight(string text, float fontSize, float boxWidth)
    {
        try
        {
            var font = ResolveFont("mplantin", fontSize);
            // LineSpacing 1.35 matches the line height that RenderRulesText lays out with.
            var opts = new TextOptions(font)
            {
                WrappingLength = boxWidth,
                LineSpacing = 1.35f,
            };
            var size = TextMeasurer.MeasureSize(text, opts);
            return size.Height;
        }
        catch
        {
            // Fallback estimate: characters per line come from an assumed average width of 0.45 ×
            // font size, clamped to at least 1, and the line count is multiplied by 1.35 × font
            // size.
            var avgCharWidth = boxWidth / (fontSize * 0.45f);
            return (text.Length / Math.Max(avgCharWidth, 1f)) * fontSize * 1.35f;
        }
    }

    private static List<string> ParseManaSymbols(string manaCost)
    {
        var symbols = new List<string>();
        // Collects the inside of each {...} token in order; example: "{2}{W}{W}" gives 2, W, W.
        // Empty braces don't match.
        foreach (Match m in ManaRegex.Matches(manaCost))
        {
            symbols.Add(m.Groups[1].Value);
        }
        return symbols;
    }

    /// <summary>
    /// Parse text with {symbol} tokens into segments of text and symbol references.
    /// </summary>
    private static List<TextSegment> ParseTextSegments(string text)
    {
        var segments = new List<TextSegment>();
        var lastIndex = 0;

        // Example: "Pay {2}: draw." gives the text "Pay ", the symbol "2" and the text ": draw.";
        // adjacent symbols produce no empty text segment between them.
        foreach (Match m in ManaRegex.Matches(text))
        {
            // Text before this symbol
            if (m.Index > lastIndex)
            {
                segments.Add(new TextSegment(text[lastIndex..m.Index], false));
            }
            segments.Add(new TextSegment(m.Groups[1].Value, true));
            lastIndex = m.Index + m.Length;
        }

        // Remaining text after last symbol
        if (lastIndex < text.Length)
        {
            segments.Add(new TextSegment(text[lastIndex..], false));
        }

        return segments;
    }

    /// <summary>
    /// Only white and red are recognised, case-insensitively; any other value, including null,
    /// gives black.
    /// </summary>
    private static Color ParseColor(string color) => color?.ToLowerInvariant() switch
    {
        "white" => Color.White,
        "red" => Color.Red,
        _ => Color.Black,
    };

    /// <summary>
    /// One run of plain text or one symbol; for a symbol, Text holds the contents of the braces.
    /// </summary>
    private record TextSegment(string Text, bool IsSymbol);

    public void Dispose()
    {
        // Cached null entries from missing files are skipped; fonts are not released here.
        foreach (var kvp in _symbolCache)
        {
            kvp.Value?.Dispose();
        }
        _symbolCache.Clear();
    }
}
