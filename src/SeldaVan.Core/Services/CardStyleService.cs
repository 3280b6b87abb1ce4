using System.Net.Http;
using System.Text.Json;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SeldaVan.Core.Services;

/// <summary>
/// Restyles a card image into another frame style. It looks up the card data, sends the art and
/// mask for AI extension, then rebuilds the frame, set symbol and text locally. It overwrites the
/// file and keeps the first original in a backup folder.
/// </summary>
public class CardStyleService
{
    private readonly SeldaVanApiClient _api;
    private readonly IScryfallService _scryfall;
    private readonly string _ccAssetsPath;
    private readonly CardTextRenderer _textRenderer;

    public CardStyleService(SeldaVanApiClient api, IScryfallService scryfall, string ccAssetsPath)
    {
        _api = api;
        _scryfall = scryfall;
        _ccAssetsPath = ccAssetsPath;
        _textRenderer = new CardTextRenderer();
        // Fonts are loaded once here, from the same assets folder used for frames.
        _textRenderer.LoadFonts(ccAssetsPath);
    }

    public bool IsAvailable => _api.IsConfigured;

    private static readonly string _debugPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "seldavan-style-debug.txt");

    private static void DebugLog(string msg)
    {
        // Logging failures are swallowed, so writing the log never breaks a style change.
        try { File.AppendAllText(_debugPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n"); } catch { }
    }

    /// <summary>
    /// Estimate the bleed width from how far the image exceeds the template canvas.
    /// Returns 0 when the estimate is outside 1..150 px.
    /// </summary>
    public static int DetectBleed(int imageWidth, int imageHeight, FrameTemplate template)
    {
        // This uses integer halving. Example: an 800×1100 image on a 750×1050 canvas gives 25 and
        // 25, so the bleed is 25. An image smaller than the canvas gives a negative value and
        // therefore 0.
        var bleedX = (imageWidth - template.CanvasWidth) / 2;
        var bleedY = (imageHeight - template.CanvasHeight) / 2;
        var bleed = (bleedX + bleedY) / 2;
        if (bleed < 1 || bleed > 150)
            return 0;
        return bleed;
    }

    /// <summary>
    /// Return a copy of the image with the bleed cropped off all four sides.
    /// </summary>
    private static Image<Rgba32> StripBleed(Image<Rgba32> source, int bleedPx)
    {
        if (bleedPx <= 0)
            return source.Clone();

        var stripped = source.Clone();
        // The same bleed is removed from all four sides, so the image must be wider and taller
        // than twice the bleed.
        stripped.Mutate(ctx => ctx.Crop(new Rectangle(bleedPx, bleedPx, source.Width - bleedPx * 2, source.Height - bleedPx * 2)));
        return stripped;
    }

    /// <summary>
    /// Return a copy of the card padded with a black bleed border on all four sides.
    /// </summary>
    private static Image<Rgba32> AddBleed(Image<Rgba32> card, int bleedPx)
    {
        if (bleedPx <= 0)
            return card.Clone();

        var width = card.Width + bleedPx * 2;
        var height = card.Height + bleedPx * 2;
        // The bleed is plain black, not extended art.
        var padded = new Image<Rgba32>(width, height, Color.Black.ToPixel<Rgba32>());
        padded.Mutate(ctx => ctx.DrawImage(card, new SixLabors.ImageSharp.Point(bleedPx, bleedPx), 1f));
        return padded;
    }

    /// <summary>
    /// Focused flow: user selects card + target style, we handle inpainting + rebuild.
    /// </summary>
    public async Task<StyleChangeResult> ChangeStyleAsync(
        string cardImagePath, string cardName, FrameStyle targetStyle,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // This is checked before the lookup, so an unconfigured client makes no requests at all.
        if (!_api.IsConfigured)
            return StyleChangeResult.Fail("SeldaVan Pro not configured.");

        try
        {
            DebugLog("=== ChangeStyleAsync ===");
            DebugLog($"  cardName={cardName}, targetStyle={targetStyle}");

            // Step 1: Look up card on Scryfall
            progress?.Report($"Looking up \"{cardName}\" on Scryfall...");
            var cardData = await LookupCardAsync(cardName, ct);
            if (cardData == null)
                return StyleChangeResult.Fail($"Could not find \"{cardName}\" on Scryfall. AI style changes require card data (colors, type, frame) to composite correctly. Try using Browse Alternate Art to find a pre-made version instead.");

            DebugLog($"  Scryfall: name={cardData.Name}, colors=[{string.Join(",", cardData.Colors)}], type={cardData.TypeLine}");
            DebugLog($"  border={cardData.BorderColor}, layout={cardData.FrameLayout}, rarity={cardData.Rarity}");

            // Detect source style from frame layout (showcase, extended art, etc.)
            var sourceStyle = FrameTemplateRegistry.DetectCurrentStyle(cardData.BorderColor, cardData.FrameLayout);
            // A card that is already in the target style fails before any image work or server
            // call.
            if (sourceStyle == targetStyle)
                return StyleChangeResult.Fail($"Card is already in {targetStyle} style.");

            var sourceTemplate = FrameTemplateRegistry.Get(sourceStyle);
            var targetTemplate = FrameTemplateRegistry.Get(targetStyle);

            // Resolve color with gold hybrid and artifact handling
            var resolvedColor = FrameTemplateRegistry.ResolveColor(cardData.Colors, cardData.TypeLine);
            // A null type line counts as empty, so the card is not legendary.
            var isLegendary = (cardData.TypeLine ?? "").Contains("Legendary", StringComparison.OrdinalIgnoreCase);
            // Rarity is matched against lowercase strings exactly.
            var isRareOrMythic = cardData.Rarity is "rare" or "mythic";

            DebugLog($"  {sourceStyle} -> {targetStyle}");
            DebugLog($"  color: primary={resolvedColor.PrimaryColor}, secondary={resolvedColor.SecondaryColor}, pt={resolvedColor.PtColor}");

            // Step 2: Prepare source art and inpainting mask (PNGs with transparency)
            progress?.Report("Preparing source image...");
            var sourceBleed = 0;
            var artBase64 = "";
            var maskBase64 = "";
            var targetW = targetTemplate.CanvasWidth;
            var targetH = targetTemplate.CanvasHeight;

            // Image work runs off the calling thread. The base64 strings and the bleed are passed
            // out through captured locals.
            await Task.Run(() =>
            {
                // A card restyled before is rebuilt from its original printing, the one the source template describes
                var backupPath = StyleBackupPath(cardImagePath);
                // When a backup exists it is the original printing, so restyling twice always
                // starts from the image the source template describes.
                using var sourceFull = Image.Load<Rgba32>(File.Exists(backupPath) ? backupPath : cardImagePath);

                // Detect bleed and strip it
                sourceBleed = DetectBleed(sourceFull.Width, sourceFull.Height, sourceTemplate);
                // The working image is always a separate copy, so sourceFull is never mutated.
                using var sourceWorking = sourceBleed > 0
                    ? StripBleed(sourceFull, sourceBleed)
                    : sourceFull.Clone();

                // Ensure source is at canonical size
                if (sourceWorking.Width != sourceTemplate.CanvasWidth || sourceWorking.Height != sourceTemplate.CanvasHeight)
                    sourceWorking.Mutate(ctx => ctx.Resize(sourceTemplate.CanvasWidth, sourceTemplate.CanvasHeight));

                // Prepare art canvas and mask
                using var sourceArt = CardCompositor.CropArt(sourceWorking, sourceTemplate);
                using var artCanvas = CardCompositor.PrepareArtCanvas(sourceArt, sourceTemplate, targetTemplate);
                using var mask = CardCompositor.GenerateInpaintMask(sourceTemplate, targetTemplate);

                artBase64 = CardCompositor.ToBase64Png(artCanvas);
                maskBase64 = CardCompositor.ToBase64Png(mask);
            }, ct);

            // Fetch set symbol in parallel with server inpainting
            var setSymbolTask = FetchSetSymbolPngAsync(cardData.Set, cardData.Rarity, ct);

            // Step 3: Send to server for inpainting
            progress?.Report("AI extending artwork...");
            var apiResponse = await _api.ExtendArtAsync(new ArtExtendRequest
            {
                ArtImageBase64 = artBase64,
                MaskBase64 = maskBase64,
                TargetWidth = targetW,
                TargetHeight = targetH,
                Context = new ArtContext
                {
                    CardName = cardData.Name,
                    TypeLine = cardData.TypeLine ?? "",
                    Colors = cardData.Colors ?? Array.Empty<string>(),
                    Set = cardData.Set,
                    FlavorText = cardData.FlavorText,
                }
            }, progress, ct);

            // On failure the symbol is still awaited and disposed, so it does not leak.
            if (!apiResponse.Success || string.IsNullOrEmpty(apiResponse.ImageBase64))
            {
                (await setSymbolTask)?.Dispose();
                return StyleChangeResult.Fail(apiResponse.Error ?? "Server returned no image.");
            }

            // Await set symbol fetch
            Image<Rgba32>? setSymbolImage = null;
            // A symbol failure is only logged, and the card is built without one.
            try { setSymbolImage = await setSymbolTask; }
            catch (Exception ex) { DebugLog($"  setSymbol fetch failed: {ex.Message}"); }

            // Step 4: Local compositing — full frame treatment
            progress?.Report("Compositing card...");
            await Task.Run(() =>
            {
                // The server image is forced to the target canvas size, because all bounds below
                // are scaled from targetW and targetH.
                using var result = CardCompositor.FromBase64Png(apiResponse.ImageBase64);

                // Ensure result is at target canvas size
                if (result.Width != targetW || result.Height != targetH)
                    result.Mutate(ctx => ctx.Resize(targetW, targetH));

                // Build the complete frame layer plan
                var plan = FrameTemplateRegistry.BuildLayerPlan(targetTemplate, resolvedColor, isLegendary, isRareOrMythic);
                DebugLog($"  layers={plan.Layers.Count}, crown={plan.HasCrown}, stamp={plan.StampPath != null}");

                // Layer 0: Black out crown border zone before applying crown layers.
                // This ensures complete coverage regardless of color — no translucency.
                if (plan.HasCrown)
                {
                    // CrownBorderCoverHeight is a fraction of the canvas height. Rows from 0 up to
                    // coverH are set to opaque black across the full width, clamped to the image
                    // height.
                    var coverH = (int)Math.Round(targetTemplate.CrownBorderCoverHeight * targetH);
                    result.ProcessPixelRows(accessor =>
                    {
                        for (var y = 0; y < Math.Min(coverH, accessor.Height); y++)
                        {
                            var row = accessor.GetRowSpan(y);
                            for (var x = 0; x < row.Length; x++)
                                row[x] = new Rgba32(0, 0, 0, 255);
                        }
                    });
                }

                // Layer 1: Apply all main frame layers (handles two-color automatically)
                ApplyFrameLayers(result, plan, targetTemplate, resolvedColor, targetW, targetH);

                // Layer 2: Apply crown layer LAST (highest z-order)
                if (plan.HasCrown)
                    ApplyCrown(result, plan, targetTemplate, resolvedColor, targetW, targetH);

                // Step 4c: Apply P/T box
                if (!string.IsNullOrEmpty(cardData.Power))
                {
                    var ptPath = FrameTemplateRegistry.ResolvePtPath(targetTemplate, plan.PtColor);
                    var ptFull = Path.Combine(_ccAssetsPath, ptPath);
                    if (File.Exists(ptFull))
                    {
                        using var ptBox = Image.Load<Rgba32>(ptFull);
                        var (ptX, ptY, ptW, ptH) = targetTemplate.PtBounds.ToPixels(targetW, targetH);
                        // Assets are stretched to their exact bounds without keeping aspect.
                        ptBox.Mutate(ctx => ctx.Resize(ptW, ptH));
                        result.Mutate(ctx => ctx.DrawImage(ptBox, new SixLabors.ImageSharp.Point(ptX, ptY), 1f));
                    }
                }

                // Step 4d: Apply planeswalker stamp (art mask frame only)
                if (plan.StampPath != null)
                {
                    var stampFull = Path.Combine(_ccAssetsPath, plan.StampPath);
                    if (File.Exists(stampFull))
                    {
                        using var stamp = Image.Load<Rgba32>(stampFull);
                        var (sX, sY, sW, sH) = targetTemplate.StampBounds.ToPixels(targetW, targetH);
                        stamp.Mutate(ctx => ctx.Resize(sW, sH));
                        result.Mutate(ctx => ctx.DrawImage(stamp, new SixLabors.ImageSharp.Point(sX, sY), 1f));
                    }
                }

                // Step 4d2: Set symbol from pre-fetched SVG
                if (setSymbolImage != null)
                {
                    // The symbol is disposed right after it is composited.
                    CompositeSetSymbol(result, setSymbolImage, targetTemplate, targetW, targetH);
                    setSymbolImage.Dispose();
                }

                // Step 4e: Render card text (name, mana cost, type, rules, P/T)
                _textRenderer.RenderAllText(result, targetTemplate, cardData);

                // Step 5: Save with back-up
                BackupOriginal(cardImagePath);

                // Re-add bleed if original had it, otherwise save flat
                if (sourceBleed > 0)
                {
                    using var withBleed = AddBleed(result, sourceBleed);
                    withBleed.SaveAsPng(cardImagePath);
                }
                else
                {
                    result.SaveAsPng(cardImagePath);
                }
                DebugLog("  saved");
            }, ct);

            progress?.Report("Done!");
            // CreditsRemaining is passed through from the server response.
            return StyleChangeResult.Ok(cardImagePath, apiResponse.CreditsRemaining);
        }
        catch (OperationCanceledException)
        {
            return StyleChangeResult.Fail("Operation cancelled.");
        }
        catch (Exception ex)
        {
            DebugLog($"  EXCEPTION: {ex}");
            return StyleChangeResult.Fail("Unexpected error: " + ex.Message);
        }
    }

    /// <summary>
    /// One static client is shared by every set-symbol download, and each request times out after
    /// 10 seconds.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        DefaultRequestHeaders = { { "User-Agent", "SeldaVan/1.0" } },
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Fetch and cache set symbol as PNG. Returns null on failure (graceful degradation).
    /// </summary>
    private async Task<Image<Rgba32>?> FetchSetSymbolPngAsync(string? setCode, string? rarity, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(setCode))
            return null;

        var cacheDir = Path.Combine(_ccAssetsPath, "setSymbolCache");
        // A missing or unknown rarity maps to common, which limits the cache to four files per
        // set.
        var rarityKey = (rarity ?? "common").ToLowerInvariant() switch
        {
            "common" => "common",
            "uncommon" => "uncommon",
            "rare" => "rare",
            "mythic" => "mythic",
            _ => "common"
        };
        // The cache holds the already colorized image, keyed by lowercase set code and rarity.
        // Changing the colours in ColorizeSetSymbol only affects symbols that are not yet cached.
        var cacheFile = Path.Combine(cacheDir, $"{setCode.ToLowerInvariant()}_{rarityKey}.png");

        // Check cache first
        if (File.Exists(cacheFile))
        {
            // An unreadable cache file falls through to a fresh download that overwrites it.
            try { return Image.Load<Rgba32>(cacheFile); }
            catch { /* cache corrupted, re-fetch */ }
        }

        try
        {
            // Step 1: Fetch set metadata from Scryfall to get icon_svg_uri
            var setUrl = $"https://api.scryfall.com/sets/{Uri.EscapeDataString(setCode.ToLowerInvariant())}";
            var setJson = await _httpClient.GetStringAsync(setUrl, ct);
            string? svgUri = null;
            using (var setDoc = JsonDocument.Parse(setJson))
            {
                if (setDoc.RootElement.TryGetProperty("icon_svg_uri", out var svgProp))
                    svgUri = svgProp.GetString();
            }

            // With no icon URI the method returns null and nothing is cached.
            if (string.IsNullOrEmpty(svgUri))
                return null;

            // Step 2: Fetch SVG content
            byte[] svgData = await _httpClient.GetByteArrayAsync(svgUri, ct);

            // Step 3: Rasterize SVG to PNG using Svg.Skia
            Image<Rgba32>? rasterized = null;
            try
            {
                // A null result is turned into an exception, so one catch handles both failure
                // forms and falls back to loading the raw bytes.
                rasterized = RasterizeSvgToImage(svgData, 256) ?? throw new NotSupportedException("Set symbol is not a rasterizable SVG");
            }
            catch
            {
                // Not SVG content — try loading as image (PNG/ICO)
                try { rasterized = Image.Load<Rgba32>(svgData); }
                catch { return null; }
            }

            if (rasterized == null)
                return null;

            // Step 4: Colorize to rarity inner color
            ColorizeSetSymbol(rasterized, rarityKey);

            // Step 5: Cache to disk
            Directory.CreateDirectory(cacheDir);
            // This is saved after colorizing, which is why symbols loaded from the cache skip
            // ColorizeSetSymbol.
            rasterized.SaveAsPng(cacheFile);
            DebugLog($"  setSymbol cached: {cacheFile} ({rasterized.Width}x{rasterized.Height})");

            return rasterized;
        }
        catch (Exception ex)
        {
            DebugLog($"  setSymbol error: {ex.Message}");
            // Any network, parse or save error, including cancellation, gives null, and the card
            // is still built without a symbol.
            return null;
        }
    }

    /// <summary>
    /// Rasterize SVG bytes to Image via Svg.Skia reflection (optional dependency).
    /// Returns null if Svg.Skia or SkiaSharp is not available or rendering fails.
    /// </summary>
    private static Image<Rgba32>? RasterizeSvgToImage(byte[] svgData, int targetHeight)
    {
        try
        {
            // Types are resolved by name at run time, so the app builds without these libraries.
            // If they are not loaded, the method returns null.
            var svgType = Type.GetType("Svg.Skia.SKSvg, Svg.Skia");
            if (svgType == null) throw new NotSupportedException("Svg.Skia not found");

            var svg = Activator.CreateInstance(svgType)!;
            using IDisposable svgHandle = (IDisposable)svg;
            var svgString = System.Text.Encoding.UTF8.GetString(svgData);

            // If FromSvg is not found, Picture stays null and the method returns null.
            var loadMethod = svgType.GetMethod("FromSvg", new[] { typeof(string) });
            if (loadMethod != null)
                loadMethod.Invoke(svg, new object[] { svgString });

            // Get picture via Picture property
            var pictureProp = svgType.GetProperty("Picture");
            dynamic? picture = pictureProp != null ? pictureProp.GetValue(svg) : null;
            if (picture == null) throw new InvalidOperationException("SVG picture is null");
            using IDisposable pictureHandle = picture;

            var cullRect = picture.CullRect;
            float svgWidth = cullRect.Width;
            float svgHeight = cullRect.Height;
            // The height is fixed at targetHeight and the width follows the aspect. Example: a
            // 40×32 picture with target 256 gives scale 8 and an image of 320×256.
            float scale = (float)targetHeight / svgHeight;
            int w = (int)(svgWidth * scale);
            int h = targetHeight;

            // Rasterize with SkiaSharp directly
            var skImageInfoType = Type.GetType("SkiaSharp.SKImageInfo, SkiaSharp");
            var skSurfaceType = Type.GetType("SkiaSharp.SKSurface, SkiaSharp");
            if (skImageInfoType == null || skSurfaceType == null)
                throw new NotSupportedException("SkiaSharp not found");

            var info = Activator.CreateInstance(skImageInfoType, w, h);
            dynamic surface = skSurfaceType.GetMethod("Create", new[] { skImageInfoType })!
                .Invoke(null, new[] { info })!;
            using IDisposable surfaceHandle = surface;

            dynamic canvas = surface.Canvas;
            // The surface is cleared to transparent, because colorizing later works only from
            // alpha.
            canvas.Clear();
            canvas.Scale(scale);
            canvas.DrawPicture(picture);
            canvas.Flush();

            // Snapshot → PNG encode → ImageSharp load
            dynamic snapshot = surface.Snapshot();
            using IDisposable snapshotHandle = snapshot;
            // The encoded bytes are loaded back into ImageSharp, so the rest of the pipeline
            // handles one image type.
            dynamic data = snapshot.Encode();
            using IDisposable dataHandle = data;
            dynamic stream = data.AsStream();
            using IDisposable streamHandle = stream;
            // The image is read fully here, before the Skia handles are disposed at the end of
            // scope.
            return Image.Load<Rgba32>(stream);
        }
        catch
        {
            // Every failure, including missing libraries, returns null instead of throwing.
            return null; // Svg.Skia not available or SVG rendering failed
        }
    }

    /// <summary>
    /// Recolor set symbol alpha mask to match rarity inner color.
    /// Common=dark, Uncommon=silver, Rare=gold, Mythic=orange.
    /// </summary>
    private static void ColorizeSetSymbol(Image<Rgba32> image, string rarity)
    {
        // Any rarity not listed gets the dark common colour.
        var (r, g, b) = rarity switch
        {
            "uncommon" => ((byte)170, (byte)175, (byte)180), // #aaafb4
            "rare" => ((byte)216, (byte)171, (byte)59),      // #d8ab3b
            "mythic" => ((byte)228, (byte)100, (byte)40),    // #e46428
            _ => ((byte)30, (byte)30, (byte)30),             // Common: dark but visible
        };

        // Preserve alpha, replace RGB with rarity color
        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (int x = 0; x < row.Length; x++)
                {
                    // Fully transparent pixels are left alone, and partial alpha is kept so
                    // antialiased edges stay smooth.
                    if (row[x].A > 0)
                    {
                        row[x] = new Rgba32(r, g, b, row[x].A);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Composite set symbol into the template's set symbol bounds.
    /// Fits within the bounds keeping aspect ratio, right-aligned, vertically centered.
    /// </summary>
    private static void CompositeSetSymbol(
        Image<Rgba32> result, Image<Rgba32> symbol, FrameTemplate template, int targetW, int targetH)
    {
        var (ssX, ssY, ssW, ssH) = template.SetSymbolBounds.ToPixels(targetW, targetH);

        // Fit symbol within bounds, right-aligned, vertically centered
        var aspectRatio = (double)symbol.Width / symbol.Height;
        int fitH = ssH;
        int fitW = (int)(fitH * aspectRatio);
        if (fitW > ssW)
        {
            fitW = ssW;
            fitH = (int)(ssW / aspectRatio);
        }

        using var resized = symbol.Clone(ctx => ctx.Resize(fitW, fitH));
        var drawX = ssX + ssW - fitW; // right-aligned
        var drawY = ssY + (ssH - fitH) / 2;
        result.Mutate(ctx =>
            ctx.DrawImage(resized, new SixLabors.ImageSharp.Point(drawX, drawY), 1f));
        DebugLog($"  setSymbol at ({drawX},{drawY}) size ({fitW},{fitH})");
    }

    /// <summary>
    /// Apply frame layers using the layer plan. Handles two-color splits automatically.
    /// </summary>
    private void ApplyFrameLayers(
        Image<Rgba32> result, FrameLayerPlan plan, FrameTemplate template,
        ResolvedFrameColor resolvedColor, int targetW, int targetH)
    {
        // The two-colour path needs the left, right and gold layers at indexes 0, 1 and 2.
        // Otherwise every layer is drawn in order as single-colour.
        if (resolvedColor.IsTwoColor && plan.Layers.Count >= 3)
        {
            ApplyTwoColorFrameLayers(result, plan, template, targetW, targetH);
            return;
        }

        foreach (var layer in plan.Layers)
        {
            var framePath = Path.Combine(_ccAssetsPath, layer.FramePath);
            // A missing frame or mask skips only that layer; the others are still drawn.
            if (!File.Exists(framePath)) { DebugLog($"    SKIP frame: {layer.FramePath}"); continue; }

            using var frame = Image.Load<Rgba32>(framePath);
            if (frame.Width != targetW || frame.Height != targetH)
                frame.Mutate(ctx => ctx.Resize(targetW, targetH));

            if (layer.MaskPath != null)
            {
                var maskFull = Path.Combine(_ccAssetsPath, layer.MaskPath);
                if (!File.Exists(maskFull)) { DebugLog($"    SKIP mask: {layer.MaskPath}"); continue; }
                using var mask = Image.Load<Rgba32>(maskFull);
                if (mask.Width != targetW || mask.Height != targetH)
                    mask.Mutate(ctx => ctx.Resize(targetW, targetH));
                // The mask alpha multiplies the frame alpha, so mask transparency cuts out frame
                // pixels.
                ApplyMask(frame, mask);
            }
            // Layers with MaskPath = null are drawn unmasked

            result.Mutate(ctx => ctx.DrawImage(frame, 1f));
            DebugLog($"    layer: {layer.FramePath} mask={layer.MaskPath ?? "none"}");
        }
    }

    /// <summary>
    /// Apply two-color frame layers with half-pixel vertical split masks:
    ///   Left color = leftFrame ∩ (border ∪ frame ∪ rules) ∩ leftHalf
    ///   Right color = rightFrame ∩ (border ∪ frame ∪ rules) ∩ rightHalf
    ///   Gold = goldFrame ∩ (title ∪ type ∪ pinline)
    /// </summary>
    private void ApplyTwoColorFrameLayers(
        Image<Rgba32> result, FrameLayerPlan plan, FrameTemplate template,
        int targetW, int targetH)
    {
        DebugLog("  ApplyTwoColorFrameLayers: region-aware compositing");

        var leftLayer = plan.Layers[0];
        var rightLayer = plan.Layers[1];
        var goldLayer = plan.Layers[2];

        using var leftFrame = LoadFrame(leftLayer.FramePath, targetW, targetH);
        using var rightFrame = LoadFrame(rightLayer.FramePath, targetW, targetH);
        using var goldFrame = LoadFrame(goldLayer.FramePath, targetW, targetH);
        // If any of the three frames is missing, this method draws nothing, and the art is left
        // without frame layers.
        if (leftFrame == null || rightFrame == null || goldFrame == null) return;

        // Suffix for 1500-canvas masks (borderless)
        var suffix = template.Style == FrameStyle.Borderless ? "_1500" : "";

        // Load half-pixel split masks
        using var leftHalf = LoadMask($"frames/masks/leftHalf{suffix}.png", targetW, targetH);
        using var rightHalf = LoadMask($"frames/masks/rightHalf{suffix}.png", targetW, targetH);
        // The half masks are required. Missing element masks are null and are ignored by
        // CombineMasksOr.
        if (leftHalf == null || rightHalf == null) return;

        // Load element masks
        using var elemBorder = LoadMask($"frames/masks/border{suffix}.png", targetW, targetH);
        using var elemFrame = LoadMask($"frames/masks/frame{suffix}.png", targetW, targetH);
        using var elemRules = LoadMask($"frames/masks/rules{suffix}.png", targetW, targetH);
        using var elemTitle = LoadMask($"frames/masks/title{suffix}.png", targetW, targetH);
        using var elemType = LoadMask($"frames/masks/type{suffix}.png", targetW, targetH);
        using var elemPinline = LoadMask($"frames/masks/pinline{suffix}.png", targetW, targetH);

        // Color regions: borders ∪ frame ∪ rules
        using var colorRegions = CombineMasksOr(targetW, targetH, elemBorder, elemFrame, elemRules);
        // Gold regions: title ∪ type ∪ pinline
        using var goldRegions = CombineMasksOr(targetW, targetH, elemTitle, elemType, elemPinline);

        // Left color = colorRegions ∩ leftHalf
        using var leftMask = CombineMasksAnd(leftHalf, colorRegions);
        // Each colour is drawn from a masked clone, so the loaded frame stays intact. Left, then
        // right, then gold are drawn, with gold on top.
        using var leftMasked = leftFrame.Clone();
        ApplyMask(leftMasked, leftMask);
        result.Mutate(ctx => ctx.DrawImage(leftMasked, 1f));
        DebugLog("    left color × (leftHalf ∩ blendRegions)");

        // Right color = colorRegions ∩ rightHalf
        using var rightMask = CombineMasksAnd(rightHalf, colorRegions);
        using var rightMasked = rightFrame.Clone();
        ApplyMask(rightMasked, rightMask);
        result.Mutate(ctx => ctx.DrawImage(rightMasked, 1f));
        DebugLog("    right color × (rightHalf ∩ blendRegions)");

        // Gold = goldFrame ∩ goldRegions
        if (goldRegions != null)
        {
            using var goldMasked = goldFrame.Clone();
            ApplyMask(goldMasked, goldRegions);
            result.Mutate(ctx => ctx.DrawImage(goldMasked, 1f));
            DebugLog("    gold × (title ∪ type ∪ pinline)");
        }
    }

    /// <summary>
    /// Load and resize a frame asset, logging if missing.
    /// </summary>
    private Image<Rgba32>? LoadFrame(string relPath, int w, int h)
    {
        var fullPath = Path.Combine(_ccAssetsPath, relPath);
        if (!File.Exists(fullPath)) { DebugLog($"    MISSING frame: {relPath}"); return null; }
        var img = Image.Load<Rgba32>(fullPath);
        if (img.Width != w || img.Height != h)
            img.Mutate(ctx => ctx.Resize(w, h));
        return img;
    }

    /// <summary>
    /// Load and resize a mask asset, logging if missing.
    /// </summary>
    private Image<Rgba32>? LoadMask(string relPath, int w, int h)
    {
        var fullPath = Path.Combine(_ccAssetsPath, relPath);
        if (!File.Exists(fullPath)) { DebugLog($"    MISSING mask: {relPath}"); return null; }
        var img = Image.Load<Rgba32>(fullPath);
        if (img.Width != w || img.Height != h)
            img.Mutate(ctx => ctx.Resize(w, h));
        return img;
    }

    /// <summary>
    /// Combine multiple mask images via OR (max alpha of each pixel).
    /// Returns a white-on-transparent mask where any input has visible pixels.
    /// </summary>
    private static Image<Rgba32>? CombineMasksOr(int w, int h, params Image<Rgba32>?[] masks)
    {
        // The result starts fully transparent. RGB is always white, and only alpha carries the
        // mask. Inputs are expected to be w×h, which LoadMask guarantees.
        var result = new Image<Rgba32>(w, h);
        // Initialize fully transparent
        result.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < h; y++)
            {
                var row = accessor.GetRowSpan(y);
                for (var x = 0; x < w; x++)
                    row[x] = new Rgba32(255, 255, 255, 0);
            }
        });

        foreach (var mask in masks)
        {
            if (mask == null) continue;
            result.ProcessPixelRows(mask, (rAcc, mAcc) =>
            {
                for (var y = 0; y < rAcc.Height; y++)
                {
                    var rRow = rAcc.GetRowSpan(y);
                    var mRow = mAcc.GetRowSpan(y);
                    for (var x = 0; x < rRow.Length; x++)
                    {
                        // Taking the larger alpha gives the union. Example: alphas of 100 and 200
                        // give 200.
                        var alpha = Math.Max(rRow[x].A, mRow[x].A);
                        rRow[x] = new Rgba32(255, 255, 255, alpha);
                    }
                }
            });
        }
        return result;
    }

    /// <summary>
    /// Intersect two masks (AND). Result alpha = a * b / 255.
    /// </summary>
    private static Image<Rgba32> CombineMasksAnd(Image<Rgba32> a, Image<Rgba32> b)
    {
        var result = a.Clone();
        result.ProcessPixelRows(b, (rAcc, bAcc) =>
        {
            for (var y = 0; y < rAcc.Height; y++)
            {
                var rRow = rAcc.GetRowSpan(y);
                var bRow = bAcc.GetRowSpan(y);
                for (var x = 0; x < rRow.Length; x++)
                {
                    // The product is computed in int before the cast, so it cannot overflow:
                    // 255×255/255 = 255. Example: 128 and 128 give 64.
                    var alpha = (byte)(rRow[x].A * bRow[x].A / 255);
                    rRow[x] = new Rgba32(255, 255, 255, alpha);
                }
            }
        });
        return result;
    }

    /// <summary>
    /// Apply crown layer (manacost) with correct mask from template registry.
    /// For split-color cards, composites left + right halves then pinline crown override.
    /// </summary>
    private void ApplyCrown(
        Image<Rgba32> result, FrameLayerPlan plan, FrameTemplate template,
        ResolvedFrameColor color, int targetW, int targetH)
    {
        // The crown is drawn at these pixel bounds. Full-canvas masks are cropped to the same
        // rectangle.
        var (crX, crY, crW, crH) = template.CrownBounds.ToPixels(targetW, targetH);

        // The split crown is used only when the card is two-colour and a right crown exists.
        // Otherwise a single unmasked crown is drawn.
        if (color.IsTwoColor && plan.CrownRightPath != null)
        {
            var leftMaskFull = Path.Combine(_ccAssetsPath,
                FrameTemplateRegistry.ResolveHalfMaskPath("left", template));
            var rightMaskFull = Path.Combine(_ccAssetsPath,
                FrameTemplateRegistry.ResolveHalfMaskPath("right", template));
            var pinlineCrown = Path.Combine(_ccAssetsPath,
                FrameTemplateRegistry.CrownPinlineMaskPath);

            // The order matters: left half, right half, then the colourless crown through the
            // pinline mask on top.
            DrawCrownLayer(result, plan.CrownPath, crX, crY, crW, crH, targetW, targetH, leftMaskFull);
            DrawCrownLayer(result, plan.CrownRightPath, crX, crY, crW, crH, targetW, targetH, rightMaskFull);

            // Pinline crown override: colorless frame
            var colorlessCrown = FrameTemplateRegistry.ResolveCrownPath(FrameColor.M);
            DrawCrownLayer(result, colorlessCrown, crX, crY, crW, crH, targetW, targetH, pinlineCrown);
        }
        else if (plan.CrownPath != null)
        {
            DrawCrownLayer(result, plan.CrownPath, crX, crY, crW, crH, targetW, targetH, null);
        }
    }

    /// <summary>
    /// Load a crown frame, apply optional mask, resize, and draw onto the result image.
    /// </summary>
    private void DrawCrownLayer(
        Image<Rgba32> result, string crownRelPath,
        int crX, int crY, int crW, int crH, int targetW, int targetH,
        string? maskFullPath)
    {
        var crownFull = Path.Combine(_ccAssetsPath, crownRelPath);
        // A missing crown file is skipped silently. A missing mask file leaves the crown unmasked.
        if (!File.Exists(crownFull)) return;

        using var crown = Image.Load<Rgba32>(crownFull);
        crown.Mutate(ctx => ctx.Resize(crW, crH));

        if (maskFullPath != null && File.Exists(maskFullPath))
        {
            using var maskFull = Image.Load<Rgba32>(maskFullPath);
            if (maskFull.Width != targetW || maskFull.Height != targetH)
                maskFull.Mutate(ctx => ctx.Resize(targetW, targetH));
            // The crown rectangle must lie inside the canvas, or the crop throws.
            using var maskCrop = maskFull.Clone(ctx => ctx.Crop(new Rectangle(crX, crY, crW, crH)));
            ApplyMask(crown, maskCrop);
        }

        result.Mutate(ctx => ctx.DrawImage(crown, new SixLabors.ImageSharp.Point(crX, crY), 1f));
    }

    /// <summary>
    /// Composite mask's alpha channel onto frame.
    /// Caller ensures the mask matches the frame dimensions.
    /// </summary>
    private static void ApplyMask(Image<Rgba32> frame, Image<Rgba32> mask)
    {
        // The frame RGB is kept and its alpha is scaled. Example: frame alpha 200 under mask alpha
        // 128 gives 100.
        frame.ProcessPixelRows(mask, (frameAccessor, maskAccessor) =>
        {
            for (int y = 0; y < frameAccessor.Height; y++)
            {
                var fRow = frameAccessor.GetRowSpan(y);
                var mRow = maskAccessor.GetRowSpan(y);
                for (int x = 0; x < fRow.Length; x++)
                {
                    var maskAlpha = mRow[x].A;
                    fRow[x] = new Rgba32(
                        fRow[x].R, fRow[x].G, fRow[x].B,
                        (byte)(fRow[x].A * maskAlpha / 255));
                }
            }
        });
    }

    /// <summary>
    /// Get valid target styles and detected color for a card.
    /// </summary>
    public async Task<AvailableStylesResult> GetAvailableStylesAsync(string cardName, CancellationToken ct = default)
    {
        // A card that is not found gives an empty style list, with all other fields left at their
        // defaults.
        var cardData = await LookupCardAsync(cardName, ct);
        if (cardData == null)
            return new AvailableStylesResult { Styles = Array.Empty<FrameStyle>() };

        var sourceStyle = FrameTemplateRegistry.DetectCurrentStyle(cardData.BorderColor, cardData.FrameLayout);
        var resolvedColor = FrameTemplateRegistry.ResolveColor(cardData.Colors, cardData.TypeLine);
        var targets = FrameTemplateRegistry.GetTargetStyles(sourceStyle);

        return new AvailableStylesResult
        {
            CurrentStyle = sourceStyle,
            Styles = targets,
            CardColor = resolvedColor.PrimaryColor,
            ResolvedColor = resolvedColor,
        };
    }

    private async Task<ScryfallCardData?> LookupCardAsync(string name, CancellationToken ct)
    {
        try
        {
            var results = await _scryfall.SearchAsync(name, ct);
            // The first search result is taken even if its name differs from the one asked for.
            var card = results.FirstOrDefault();
            if (card == null) return null;

            return new ScryfallCardData
            {
                Name = card.Name,
                ManaCost = card.ManaCost,
                TypeLine = card.TypeLine,
                OracleText = card.OracleText,
                FlavorText = card.FlavorText,
                Power = card.Power,
                Toughness = card.Toughness,
                Loyalty = card.Loyalty,
                Artist = card.Artist,
                Rarity = card.Rarity,
                Set = card.Set,
                CollectorNumber = card.CollectorNumber,
                Colors = card.Colors ?? Array.Empty<string>(),
                BorderColor = card.BorderColor,
                FrameLayout = card.FrameLayout,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Revert a card image to its original state from the backup created by ChangeStyleAsync.
    /// Returns true if a backup existed and was restored.
    /// </summary>
    public static bool RevertStyle(string cardImagePath)
    {
        var backupPath = StyleBackupPath(cardImagePath);
        // With no backup the method returns false and the file is untouched. The backup is deleted
        // only after the copy succeeds, so the next restyle backs up afresh.
        if (!File.Exists(backupPath)) return false;
        File.Copy(backupPath, cardImagePath, overwrite: true);
        File.Delete(backupPath);
        return true;
    }

    /// <summary>Where the original of a restyled card is kept: .style-backups beside it, under its own name.</summary>
    private static string StyleBackupPath(string cardImagePath) =>
        Path.Combine(Path.GetDirectoryName(cardImagePath) ?? ".", ".style-backups", Path.GetFileName(cardImagePath));

    private static void BackupOriginal(string path)
    {
        var backupPath = StyleBackupPath(path);
        // CreateDirectory does nothing if the folder already exists, so calling it every time is
        // harmless.
        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
        // Only create the backup once — don't overwrite with intermediate states
        if (!File.Exists(backupPath))
            File.Copy(path, backupPath);
    }
}
