/*
 * Exercises the core services directly, without the UI: scanning a folder into fronts and
 * front/back pairs, computing slot layouts, rendering sheets, exporting PDF and PNG pages, and
 * storing presets and templates. Cards are small solid-colour PNGs from WriteCard, written to a
 * temp folder that Dispose deletes after each test. Rendering tests sample the returned sheet at
 * positions worked out from the slots LayoutEngine gives for the same config. Export tests run a
 * scan result through CreatePageBatches into PdfExportService.ExportAsync, which renders each
 * batch with a SheetRenderer, then count the pages written.
 */
using PdfSharp.Pdf.IO;
using Xunit;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace SeldaVan.Tests;

/// <summary>
/// Classes in the same xUnit collection are not run in parallel with one another.
/// </summary>
[Collection("Templates file")]
public class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("seldavan-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The size defaults to 63×88 px. Tests that need bleed or a set resolution pass their own
    /// size.
    /// </summary>
    internal static string WriteCard(string dir, string name, Rgba32 colour, int w = 63, int h = 88)
    {
        var path = Path.Combine(dir, name);
        using var img = new Image<Rgba32>(w, h, colour);
        img.SaveAsPng(path);
        return path;
    }

    [Fact]
    public void Scanner_PairsFrontsWithTheirBacks_AndKeepsSinglesApart()
    {
        // Three back naming styles appear, " [Back]", "_back" and " back", while Bolt has no back.
        foreach (var name in new[] { "Bolt.png", "Delver.png", "Delver [Back].png", "Fable.png", "Fable_back.png",
                     "Thing.png", "Thing back.png" })
            WriteCard(_dir, name, Color.Red);

        var scan = new CardScannerService().ScanDirectory(_dir);

        Assert.Equal(["Bolt"], scan.FrontCards.Select(c => c.DisplayName));
        Assert.Equal(3, scan.PairedCards.Count);
        Assert.All(scan.PairedCards, p => Assert.True(p.Back.IsBackSide));
        Assert.Contains(scan.PairedCards, p => p.Front.DisplayName == "Delver" && p.Back.DisplayName == "Delver [Back]");
        // A pair counts as one card: one single plus three pairs makes 4.
        Assert.Equal(4, scan.TotalCards);
    }

    [Fact]
    public void LayoutEngine_KeepsGridAndSilhouetteInsideThePage()
    {
        var engine = new LayoutEngine();
        // Each entry gives a layout, its expected slots per page and a paper size in mm: US
        // Letter, A4 and US Legal.
        foreach (var (layout, perPage, paperW, paperH) in new[] { (LayoutStyle.Vertical3x3, 9, 215.9, 279.4),
                     (LayoutStyle.Silhouette8, 8, 215.9, 279.4), (LayoutStyle.SilhouetteA4_8, 8, 210, 297), (LayoutStyle.Silhouette10, 10, 215.9, 355.6) })
        {
            var config = new LayoutConfig { Layout = layout, Dpi = 100, UseSilhouette = layout.IsSilhouette(), PageWidthMM = paperW, PageHeightMM = paperH };
            var slots = engine.CalculateSlots(config, false);
            Assert.Equal(perPage, slots.Count);
            Assert.All(slots, s =>
            {
                // Every slot must lie fully inside the effective page area, measured in pixels.
                Assert.InRange(s.X, 0, config.EffectivePageWidthPx - s.Width);
                Assert.InRange(s.Y, 0, config.EffectivePageHeightPx - s.Height);
            });
            // No two cards overlap (rotated ones are given by their footprint)
            Assert.All(slots, a => Assert.DoesNotContain(slots, b => b != a && a.X < b.X + b.Width - 1
                && b.X < a.X + a.Width - 1 && a.Y < b.Y + b.Height - 1 && b.Y < a.Y + a.Height - 1));
        }

        // A slot left out on a clone is not left out of the config it was cloned from
        var original = new LayoutConfig { Dpi = 100 };
        // The exclusion is added only to the clone's ExcludedSlots, and the original's slots must
        // not pick it up.
        original.Clone().ExcludedSlots.Add(1);
        Assert.False(engine.CalculateSlots(original, false)[0].IsExcluded);
    }

    [Fact]
    public void LayoutEngine_MirrorsTheBackPagePerFlipMode()
    {
        var engine = new LayoutEngine();
        var config = new LayoutConfig { Layout = LayoutStyle.Vertical3x2, Dpi = 100 };
        var front = engine.CalculateSlots(config, false);

        config.BackFlipMode = BackFlipMode.FlipHorizontal;
        var back = engine.CalculateSlots(config, true);
        // With a horizontal flip, the back's first slot takes the front's rightmost X and keeps
        // its Y. The third argument compares to 3 decimals.
        Assert.Equal(front.Max(s => s.X), back[0].X, 3);   // columns mirrored
        Assert.Equal(front[0].Y, back[0].Y, 3);

        config.BackFlipMode = BackFlipMode.FlipVertical;
        back = engine.CalculateSlots(config, true);
        Assert.Equal(front[0].X, back[0].X, 3);
        Assert.Equal(front.Max(s => s.Y), back[0].Y, 3);   // rows mirrored
        // A vertical flip also turns every back card by 180 degrees.
        Assert.All(back, s => Assert.True(s.FlipCard180));

        config.BackFlipMode = BackFlipMode.None;
        back = engine.CalculateSlots(config, true);
        // With no flip, the back slots repeat the front positions in the same order.
        Assert.Equal(front.Select(s => (s.X, s.Y)), back.Select(s => (s.X, s.Y)));
    }

    [Fact]
    public async Task SheetRenderer_DrawsTheCardAndItsGuideLines()
    {
        var config = new LayoutConfig { Dpi = 100, GuidesStyle = GuidesStyle.Extended, ShowPageInfo = true, CornerRadiusMM = 0 };
        var slots = new LayoutEngine().CalculateSlots(config, false);
        // Only slot 4 gets a card, so slot 0 stays empty and must render white.
        slots[4].Card = new CardEntry { Path = WriteCard(_dir, "green.png", new Rgba32(0, 200, 0)) };

        var png = await new SheetRenderer(new ColorAdjustmentService()).RenderSheetAsync(config, slots, false);
        using var sheet = Image.Load<Rgba32>(png);

        Assert.Equal(config.PageWidthPx, sheet.Width);
        var centre = sheet[(int)(slots[4].X + slots[4].Width / 2), (int)(slots[4].Y + slots[4].Height / 2)];
        Assert.True(centre.G > 150 && centre.R < 60, $"card centre is {centre}");
        Assert.Equal(new Rgba32(255, 255, 255), sheet[(int)(slots[0].X + slots[0].Width / 2), (int)(slots[0].Y + slots[0].Height / 2)]);
        // An extended guide runs on from the left edge of the first column into the margin above the grid
        int gx = (int)Math.Round(slots[0].X), gy = (int)slots[0].Y - 5;
        // 5 px above the first slot, a dark pixel within one pixel of its left edge marks the
        // guide, while 20 px further right the margin is still white.
        Assert.Contains(Enumerable.Range(gx - 1, 3), x => sheet[x, gy].R < 128);
        Assert.Equal(new Rgba32(255, 255, 255), sheet[gx + 20, gy]);
        // The page info line is written in the bottom margin
        Assert.Contains(Enumerable.Range(16, 300), x => Enumerable.Range(sheet.Height - 16, 10).Any(y => sheet[x, y].R < 200));
    }

    [Fact]
    public async Task SheetRenderer_TurnsACardWithBleedInAHorizontalSlot()
    {
        // Uses Horizontal2x4 on A3. The card carries 3 mm of bleed, and the whole 3 mm is kept.
        var config = new LayoutConfig { Dpi = 100, Layout = LayoutStyle.Horizontal2x4, PaperSize = PaperSize.A3,
            InputBleedMM = 3, CropBleedMM = 3, CornerRadiusMM = 0 };
        var slots = new LayoutEngine().CalculateSlots(config, false);
        // 69×94 px has the 69:94 ratio of a 63×88 mm card with 3 mm of bleed on each side. Its top
        // 20 rows are painted blue.
        var path = WriteCard(_dir, "banded.png", new Rgba32(200, 0, 0), 69, 94);
        using (var img = Image.Load<Rgba32>(path))
        {
            for (int y = 0; y < 20; y++) for (int x = 0; x < 69; x++) img[x, y] = new Rgba32(0, 0, 200);
            img.SaveAsPng(path);
        }
        slots[0].Card = new CardEntry { Path = path };

        using var sheet = Image.Load<Rgba32>(await new SheetRenderer(new ColorAdjustmentService()).RenderSheetAsync(config, slots, false));
        var s = slots[0];
        // fx and fy are fractions of the slot's width and height.
        Rgba32 At(double fx, double fy) => sheet[(int)(s.X + s.Width * fx), (int)(s.Y + s.Height * fy)];
        // Upright, the blue top band would run along the slot's top edge; turned, it runs down one side
        Assert.True(At(0.5, 0.1).R > 150, $"top middle is {At(0.5, 0.1)}");
        Assert.True(At(0.05, 0.5).B > 150 || At(0.95, 0.5).B > 150, $"sides are {At(0.05, 0.5)} and {At(0.95, 0.5)}");

        // With no bleed kept, the card's whole 3 mm bleed is cropped, measured in the image's own pixels (here 200 DPI)
        config.CropBleedMM = 0;
        // At 200 DPI, 69 mm is about 543 px and 94 mm about 740 px, while 3 mm is 3 / 25.4 × 200 ≈
        // 23.6 px, so the 24 px green border is all bleed. If the crop used the sheet's 100 DPI
        // instead, only about 11.8 px would go and green would show at the slot edge.
        path = WriteCard(_dir, "fine.png", new Rgba32(0, 200, 0), 543, 740);
        using (var img = Image.Load<Rgba32>(path))
        {
            for (int y = 24; y < 716; y++) for (int x = 24; x < 519; x++) img[x, y] = new Rgba32(200, 0, 0);
            img.SaveAsPng(path);
        }
        slots[0].Card = new CardEntry { Path = path };
        using var cropped = Image.Load<Rgba32>(await new SheetRenderer(new ColorAdjustmentService()).RenderSheetAsync(config, slots, false));
        // 2 px inside the slot's left and top edges must already be red.
        foreach (var (x, y) in new[] { (s.X + 2, s.Y + s.Height / 2), (s.X + s.Width / 2, s.Y + 2) })
            Assert.True(cropped[(int)x, (int)y].R > 150, $"slot edge is {cropped[(int)x, (int)y]}");
    }

    [Fact]
    public async Task SheetRenderer_TurnsABackCardBeforeCuttingItsBleedAtTheSheetEdge()
    {
        // A 1 mm margin: the first column's 3 mm bleed runs past the sheet's left edge
        var config = new LayoutConfig { Dpi = 100, InputBleedMM = 3, CropBleedMM = 3, CornerRadiusMM = 0, GuidesStyle = GuidesStyle.None,
            ShowPageInfo = false, MarginMode = MarginMode.Simple, MarginLeftMM = 1, MarginTopMM = 1, BackFlipMode = BackFlipMode.FlipVertical };
        var slots = new LayoutEngine().CalculateSlots(config, true);
        // The slot with the smallest X is in the leftmost column, and a 1 mm margin (about 3.9 px)
        // is narrower than its bleed.
        var s = slots.OrderBy(x => x.X).First();
        Assert.True(s.FlipCard180);
        // 69 x 94 mm at 100 DPI, its left 3 mm bleed red: turned, that bleed lies beyond the slot's right edge
        var path = WriteCard(_dir, "leftbleed.png", new Rgba32(0, 200, 0), 272, 370);
        // At 100 DPI, 3 mm is about 11.8 px, so red in the first 12 columns covers the left bleed.
        using (var img = Image.Load<Rgba32>(path))
        {
            for (int y = 0; y < 370; y++) for (int x = 0; x < 12; x++) img[x, y] = new Rgba32(200, 0, 0);
            img.SaveAsPng(path);
        }
        s.Card = new CardEntry { Path = path };

        using var sheet = Image.Load<Rgba32>(await new SheetRenderer(new ColorAdjustmentService()).RenderSheetAsync(config, slots, true));
        // 3 / 25.4 × 100 ≈ 11.8 px. Half of it, about 5.9 px, is the sample offset beyond the
        // right edge and inside the left edge.
        var bleedPx = 3 / 25.4 * config.Dpi;
        var right = sheet[(int)(s.X + s.Width + bleedPx / 2), (int)(s.Y + s.Height / 2)];
        Assert.True(right.R > 150 && right.G < 60, $"right bleed is {right}");
        var left = sheet[(int)(s.X + bleedPx / 2), (int)(s.Y + s.Height / 2)];
        Assert.True(left.G > 150, $"left edge is {left}");
    }

    /// <summary>
    /// Ten copies make two batches. The combined PDF holds 2 fronts and 2 backs, separate mode
    /// writes 2 pages to each file, and fronts only writes 2 pages with no back file.
    /// </summary>
    [Theory]
    [InlineData(ExportMode.CombinedPdf, 4, 0)]
    [InlineData(ExportMode.SeparateFrontBack, 2, 2)]
    [InlineData(ExportMode.FrontsOnly, 2, 0)]
    public async Task PdfExport_WritesFrontAndBackPagesPerMode(ExportMode mode, int firstPdfPages, int backPdfPages)
    {
        var config = new LayoutConfig { Dpi = 50, ExportMode = mode };
        var front = new CardEntry { Path = WriteCard(_dir, "f.png", Color.Blue) };
        var back = new CardEntry { Path = WriteCard(_dir, "b.png", Color.Orange) };
        var scan = new CardScanResult();
        // Ten copies share one custom back, which gives the two batches asserted below.
        scan.FrontCards.Add(new CardEntry { Path = front.Path, Quantity = 10, CustomBack = back });
        var batches = new CardScannerService().CreatePageBatches(scan, config);
        Assert.Equal(2, batches.Count);

        var outDir = Path.Combine(_dir, "out");
        var layout = new LayoutEngine();
        var main = await new PdfExportService(layout, new SheetRenderer(new ColorAdjustmentService())).ExportAsync(batches, config, outDir);

        Assert.Equal(firstPdfPages, PdfReader.Open(main, PdfDocumentOpenMode.Import).PageCount);
        // SingleOrDefault yields null when no back file was written, and that counts as 0 pages.
        var backPdf = Directory.GetFiles(outDir, "*_Back.pdf").SingleOrDefault();
        Assert.Equal(backPdfPages, backPdf == null ? 0 : PdfReader.Open(backPdf, PdfDocumentOpenMode.Import).PageCount);
    }

    [Fact]
    public async Task PdfExport_CountsOnlyTheBackPagesItRenders()
    {
        var config = new LayoutConfig { Dpi = 50, ExportMode = ExportMode.CombinedPdf };
        var scan = new CardScanResult();
        // Nine copies with a back fill the first batch, and the single without a back opens the
        // second, so only batch 1 gets a back page.
        scan.FrontCards.Add(new CardEntry { Path = WriteCard(_dir, "f.png", Color.Blue), Quantity = 9,
            CustomBack = new CardEntry { Path = WriteCard(_dir, "b.png", Color.Orange) } });
        scan.FrontCards.Add(new CardEntry { Path = WriteCard(_dir, "single.png", Color.Green) });
        var batches = new CardScannerService().CreatePageBatches(scan, config);
        var progress = new Messages();

        var main = await new PdfExportService(new LayoutEngine(), new SheetRenderer(new ColorAdjustmentService()))
            .ExportAsync(batches, config, Path.Combine(_dir, "out"), progress);

        Assert.Equal(3, PdfReader.Open(main, PdfDocumentOpenMode.Import).PageCount);
        // The expected order is front 1, its back, then front 2 alone. The total of 3 counts only
        // the pages actually rendered.
        Assert.Equal(["Rendering page 1 of 3 (front 1 of 2)...", "Rendering page 2 of 3 (back 1)...", "Rendering page 3 of 3 (front 2 of 2)..."],
            progress.Texts.Where(t => t.StartsWith("Rendering")));
    }

    /// <summary>
    /// Collects every status message reported during the export, in order.
    /// </summary>
    private sealed class Messages : IProgress<BatchProgress>
    {
        public List<string> Texts { get; } = new();
        public void Report(BatchProgress value) => Texts.Add(value.StatusMessage);
    }

    [Fact]
    public void PresetService_DeletesTheCustomPresetOfOneGameOnly()
    {
        var presets = new PresetService();
        // A fresh Guid keeps this name apart from any other preset.
        var name = "Mini " + Guid.NewGuid();
        presets.SaveCustomPreset(new CardSizePreset { Name = name, Game = "Pokémon" });
        presets.SaveCustomPreset(new CardSizePreset { Name = name, Game = "Yu-Gi-Oh!" });

        // Deletion matches both name and game, so the Yu-Gi-Oh! preset with the same name stays.
        presets.DeleteCustomPreset(name, "Pokémon");

        Assert.Equal(["Yu-Gi-Oh!"], presets.GetAllPresets().Where(p => p.Name == name).Select(p => p.Game));
    }

    [Fact]
    public async Task PdfExport_PngPagesWritesOneImagePerPageSide()
    {
        var config = new LayoutConfig { Dpi = 50, ExportMode = ExportMode.PngPages };
        var scan = new CardScanResult();
        // A paired card gives one front page and one back page, each written as its own PNG.
        scan.PairedCards.Add(new DoubleSidedCard
        {
            Front = new CardEntry { Path = WriteCard(_dir, "x.png", Color.Blue) },
            Back = new CardEntry { Path = WriteCard(_dir, "x [Back].png", Color.Orange) }
        });
        var outDir = Path.Combine(_dir, "png");
        await new PdfExportService(new LayoutEngine(), new SheetRenderer(new ColorAdjustmentService()))
            .ExportAsync(new CardScannerService().CreatePageBatches(scan, config), config, outDir);

        Assert.Single(Directory.GetFiles(outDir, "*_Front_001.png"));
        Assert.Single(Directory.GetFiles(outDir, "*_Back_001.png"));
    }

    [Fact]
    public void TemplateService_SavesListsAndDeletes_KeepingTheBuiltIns()
    {
        var service = new TemplateService();
        var builtIns = LayoutTemplate.GetDefaults().Count;
        var name = "Test " + Guid.NewGuid();

        // Saving under an existing name replaces the entry, so only one remains, with the later
        // DPI.
        service.SaveTemplate(new LayoutTemplate { Name = name, Dpi = 300 });
        service.SaveTemplate(new LayoutTemplate { Name = name, Dpi = 1200 });
        var saved = Assert.Single(service.GetAllTemplates(), t => t.Name == name);
        Assert.Equal(1200, saved.Dpi);
        Assert.False(saved.IsBuiltIn);

        service.DeleteTemplate(name);
        // Trying to delete a built-in template by name must leave the built-in count unchanged.
        service.DeleteTemplate(LayoutTemplate.GetDefaults()[0].Name);
        Assert.DoesNotContain(service.GetAllTemplates(), t => t.Name == name);
        Assert.Equal(builtIns, service.GetAllTemplates().Count(t => t.IsBuiltIn));
    }
}
