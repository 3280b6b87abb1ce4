using Avalonia.Headless.XUnit;
using PdfSharp.Pdf.IO;
using SeldaVan.App.ViewModels;
using SeldaVan.App.Views;
using SeldaVan.Core.Enums;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace SeldaVan.Tests;

/// <summary>Layout and preview, templates, export, colour and the .CUBE LUT, through the view model.</summary>
[Collection("Templates file")]
public class LayoutExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("seldavan-layout-").FullName;
    /// <summary>
    /// CreateDirectory does nothing if the folder exists, so every read of Cards is safe to repeat.
    /// </summary>
    private string Cards => Directory.CreateDirectory(Path.Combine(_dir, "cards")).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private async Task<MainViewModel> LoadCardsAsync(int count, Rgba32 colour)
    {
        for (int i = 1; i <= count; i++)
            CoreTests.WriteCard(Cards, $"S{i:D2}.png", colour);
        var vm = TestSetup.BuildViewModel();
        vm.Dpi = 100;
        vm.CardFolderPath = Cards;
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        // Both preview and overlays are awaited, because PreviewPixel reads the overlay
        // coordinates.
        Assert.True(await TestSetup.WaitUntil(() => vm.PreviewData != null && vm.CardSlotOverlays.Count > 0));
        return vm;
    }

    /// <summary>The preview's pixel at the centre of a slot (the preview is drawn at 150 DPI).</summary>
    private static Rgba32 PreviewPixel(MainViewModel vm, int slot = 0)
    {
        var o = vm.CardSlotOverlays[slot];
        using var img = Image.Load<Rgba32>(vm.PreviewData!);
        // Overlays are in mm; mm / 25.4 × 150 gives preview pixels, e.g. a centre at 63.5 mm lands
        // on pixel 375.
        return img[(int)((o.X + o.Width / 2) / 25.4 * 150), (int)((o.Y + o.Height / 2) / 25.4 * 150)];
    }

    private static Rgba32 CentrePixel(string png)
    {
        using var img = Image.Load<Rgba32>(png);
        return img[img.Width / 2, img.Height / 2];
    }

    private async Task<string> ExportAsync(MainViewModel vm, ExportMode mode, string? folder)
    {
        vm.ExportMode = mode;
        // Clearing the output folder makes export fall back to "Output" inside the card folder.
        if (folder == null) vm.ClearOutputFolderCommand.Execute(null);
        else vm.OutputFolderPath = Directory.CreateDirectory(Path.Combine(_dir, folder)).FullName;
        await vm.ExportCommand.ExecuteAsync(null);
        Assert.StartsWith("Export complete", vm.StatusMessage);
        return folder == null ? Path.Combine(Cards, "Output") : vm.OutputFolderPath!;
    }

    private static int Pages(string dir, string pattern) =>
        PdfReader.Open(Assert.Single(Directory.GetFiles(dir, pattern)), PdfDocumentOpenMode.Import).PageCount;

    [AvaloniaFact]
    public async Task LayoutChange_ChangesTheSlotCountAndThePagePreview()
    {
        var vm = await LoadCardsAsync(10, new Rgba32(0, 0, 200));
        // 10 cards on 9 slots need 2 pages.
        Assert.Equal((9, 2), (vm.SlotsPerPage, vm.PreviewPageCount));
        var before = vm.PreviewData;

        vm.Layout = LayoutStyle.Vertical3x2;
        Assert.True(await TestSetup.WaitUntil(() => vm.SlotsPerPage == 6 && vm.PreviewData != before));
        Assert.Equal(6, vm.CardSlotOverlays.Count);
        Assert.Equal(3, vm.PreviewPageCount);

        var first = vm.PreviewData;
        vm.NextPageCommand.Execute(null);
        Assert.True(await TestSetup.WaitUntil(() => vm.PreviewData != first));
        Assert.Equal("Page 2 of 3", vm.PreviewPageLabel);
        var second = vm.PreviewData;
        vm.InputBleedMM = 2;   // the cards' own bleed, cropped away in the preview
        Assert.True(await TestSetup.WaitUntil(() => vm.PreviewData != second, 5), "input bleed did not re-render");

        // Silhouette mode: landscape Letter, no gap and no crop bleed, and they stay at zero
        vm.SetSilhouetteModeCommand.Execute(null);
        Assert.Equal((LayoutStyle.Silhouette8, true), (vm.Layout, vm.UseSilhouette));
        vm.CardGapMM = 2;
        vm.CropBleedMM = 1;
        // Silhouette mode forces both values back to zero after they are set.
        Assert.Equal((0.0, 0.0), (vm.CardGapMM, vm.CropBleedMM));
        // 279×216 mm is Letter (11 × 8.5 in = 279.4 × 215.9 mm) turned landscape.
        Assert.True(await TestSetup.WaitUntil(() => vm.SlotsPerPage == 8 && vm.PageDimensionText.StartsWith("279×216mm")));

        Assert.False(vm.ShowDpiWarning);
        vm.Dpi = 900;
        Assert.True(vm.ShowDpiWarning);
        Assert.Contains("MB per page at 900 DPI", vm.DpiWarningText);
    }

    [AvaloniaFact]
    public void Template_SavedAppliedAfterAChangeThenDeleted()
    {
        var vm = TestSetup.BuildViewModel();
        var window = new MainWindow { DataContext = vm };   // its layout box is bound while templates apply
        window.Show();
        // A GUID suffix keeps the name unique, since templates persist in a file shared across
        // runs and tests.
        var name = "Layout test " + Guid.NewGuid();
        vm.Layout = LayoutStyle.Vertical3x2;
        vm.Dpi = 300;
        vm.Brightness = 20;
        vm.NewTemplateName = name;
        vm.SaveTemplateCommand.Execute(null);
        var saved = Assert.Single(vm.Templates, t => t.Name == name);
        Assert.False(saved.IsBuiltIn);
        Assert.Equal("", vm.NewTemplateName);

        vm.SelectedTemplate = vm.Templates.First(t => t.IsBuiltIn);   // another template changes the settings
        // The first built-in sets 3×3, 600 DPI and brightness 0.
        Assert.Equal((LayoutStyle.Vertical3x3, 600, 0), (vm.Layout, vm.Dpi, vm.Brightness));

        vm.SelectedTemplate = saved;
        Assert.Equal((LayoutStyle.Vertical3x2, 300, 20), (vm.Layout, vm.Dpi, vm.Brightness));
        Assert.Contains("applied", vm.StatusMessage);

        vm.DeleteTemplateCommand.Execute(null);
        Assert.DoesNotContain(vm.Templates, t => t.Name == name);
        // A new view model reads the templates file again, which shows the deletion was written.
        Assert.DoesNotContain(TestSetup.BuildViewModel().Templates, t => t.Name == name);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Export_EachModeWritesItsFilesAndPages_WithTheDefaultBack()
    {
        CoreTests.WriteCard(Cards, "Pair.png", new Rgba32(0, 200, 0));
        CoreTests.WriteCard(Cards, "Pair [Back].png", new Rgba32(200, 0, 0));
        var vm = await LoadCardsAsync(10, new Rgba32(0, 0, 200));
        Assert.Equal("11 cards — 1 double-sided", vm.CardsSummary);
        vm.BackImagePath = CoreTests.WriteCard(_dir, "back.png", new Rgba32(255, 140, 0));
        vm.Dpi = 50;

        // Output folder cleared: {card folder}/Output; two pages of fronts, each with its back page
        var dir = await ExportAsync(vm, ExportMode.CombinedPdf, null);
        // 11 cards on 9 slots give 2 front pages, each followed by its back page: 4.
        Assert.Equal(4, Pages(dir, "*_Combined.pdf"));

        dir = await ExportAsync(vm, ExportMode.SeparateFrontBack, "separate");
        Assert.Equal(2, Pages(dir, "*_Front.pdf"));
        Assert.Equal(2, Pages(dir, "*_Back.pdf"));

        dir = await ExportAsync(vm, ExportMode.FrontsOnly, "fronts");
        Assert.Equal(2, Pages(dir, "*.pdf"));

        dir = await ExportAsync(vm, ExportMode.PngPages, "png");
        Assert.Equal(4, Directory.GetFiles(dir, "*.png").Length);
        var centre = CentrePixel(Assert.Single(Directory.GetFiles(dir, "*_Front_001.png")));
        Assert.True(centre.B > 150 && centre.R < 50, $"front centre {centre}");
        centre = CentrePixel(Assert.Single(Directory.GetFiles(dir, "*_Back_001.png")));
        // Cards without a back of their own get the orange back (255, 140, 0).
        Assert.True(centre.R > 200 && centre.G is > 100 and < 180 && centre.B < 50, $"default back {centre}");
    }

    [AvaloniaFact]
    public async Task ColourChange_ChangesThePreview_AndResetRestoresIt()
    {
        var vm = await LoadCardsAsync(1, new Rgba32(100, 120, 140));
        var original = PreviewPixel(vm);

        vm.Gamma = 2.0;   // a gamma curve lifts the mid-tones without clipping them: 140 becomes 189
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm).B != original.B));
        // (140 / 255)^(1 / 2) × 255 ≈ 189; the ±5 range allows for rounding.
        Assert.InRange(PreviewPixel(vm).B, 184, 194);
        vm.Brightness = 50;
        vm.Contrast = 20;
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm).R > original.R + 20), $"preview stayed {PreviewPixel(vm)}");
        vm.Blackpoint = 100;
        // A black point of 100 pulls red back under 200.
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm).R < 200));

        vm.ResetColorAdjustmentsCommand.Execute(null);
        Assert.Equal((0, 0, 0, 1.0, 255), (vm.Brightness, vm.Contrast, vm.Blackpoint, vm.Gamma, vm.Whitepoint));
        // The pixel matches the original only once every adjustment is back to neutral.
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm) == original), $"preview is {PreviewPixel(vm)}, was {original}");
    }

    /// <summary>A 2-point .CUBE LUT that swaps red and blue.</summary>
    private string WriteSwapCube()
    {
        var cube = Path.Combine(_dir, "swap.cube");
        // .CUBE rows list red fastest, and r is the innermost loop; writing each row as "b g r"
        // maps input (r, g, b) to (b, g, r).
        var rows = from b in new[] { 0, 1 } from g in new[] { 0, 1 } from r in new[] { 0, 1 } select $"{b} {g} {r}";
        File.WriteAllLines(cube, ["TITLE \"Swap RB\"", "LUT_3D_SIZE 2", .. rows]);
        return cube;
    }

    [AvaloniaFact]
    public async Task CubeLut_SwappingRedAndBlue_GradesPreviewAndExport_KeptAcrossStarts_ClearRestores()
    {
        var vm = await LoadCardsAsync(5, new Rgba32(220, 30, 10));
        var original = PreviewPixel(vm);
        vm.LoadCubeLutCommand.Execute(WriteSwapCube());
        Assert.Equal("Swap RB", vm.CubeLutName);
        // (220, 30, 10) should come out as about (10, 30, 220).
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm) is { B: > 200, R: < 40 }), $"preview is {PreviewPixel(vm)}");

        vm.Dpi = 50;
        var dir = await ExportAsync(vm, ExportMode.PngPages, "lut");
        var page = CentrePixel(Assert.Single(Directory.GetFiles(dir, "*_Front_001.png")));
        Assert.True(page is { B: > 200, R: < 40 }, $"exported page {page}");

        var next = TestSetup.BuildViewModel();   // the next start loads it when the window opens
        next.LoadPendingSettings();
        Assert.Equal("Swap RB", next.CubeLutName);

        vm.ClearCubeLutCommand.Execute(null);
        Assert.Equal("None", vm.CubeLutName);
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm) == original), $"preview is {PreviewPixel(vm)}");
        vm.ClearOutputFolderCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task CubeLut_ABrokenFileAfterAGoodOne_LeavesTheCardsUngraded()
    {
        var vm = await LoadCardsAsync(1, new Rgba32(220, 30, 10));
        var original = PreviewPixel(vm);
        vm.LoadCubeLutCommand.Execute(WriteSwapCube());
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm) is { B: > 200, R: < 40 }), $"preview is {PreviewPixel(vm)}");

        var broken = Path.Combine(_dir, "broken.cube");
        // A size-3 LUT needs 3³ = 27 rows, so 8 makes the file invalid.
        File.WriteAllLines(broken, ["LUT_3D_SIZE 3", .. Enumerable.Repeat("0 0 0", 8)]);
        vm.LoadCubeLutCommand.Execute(broken);
        Assert.StartsWith("Failed to load .CUBE file", vm.StatusMessage);
        // A failed load also drops the good LUT loaded before it.
        Assert.Equal("None", vm.CubeLutName);
        Assert.True(await TestSetup.WaitUntil(() => PreviewPixel(vm) == original), $"preview is {PreviewPixel(vm)}, was {original}");
    }

    [AvaloniaFact]
    public async Task Refusals_EmptyTemplateName_BuiltInDelete_ExportWithoutCards()
    {
        var vm = TestSetup.BuildViewModel();
        var count = vm.Templates.Count;

        vm.NewTemplateName = "   ";
        vm.SaveTemplateCommand.Execute(null);
        Assert.Equal("Enter a template name first.", vm.StatusMessage);
        Assert.Equal(count, vm.Templates.Count);

        vm.SelectedTemplate = vm.Templates.First(t => t.IsBuiltIn);
        vm.DeleteTemplateCommand.Execute(null);
        Assert.Equal("Cannot delete a built-in template.", vm.StatusMessage);
        Assert.Equal(count, vm.Templates.Count);

        // A templates file that cannot be read is reported and kept, not written over with the one new template
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldaVan", "templates.json");
        // The user's real templates file is saved here and put back in finally.
        var kept = File.Exists(file) ? File.ReadAllText(file) : null;
        File.WriteAllText(file, "[{ \"Name\": \"Mine\", ");
        try
        {
            vm.NewTemplateName = "New";
            vm.SaveTemplateCommand.Execute(null);
            Assert.StartsWith("Could not save template", vm.StatusMessage);
            Assert.Equal("[{ \"Name\": \"Mine\", ", File.ReadAllText(file));
        }
        finally { if (kept == null) File.Delete(file); else File.WriteAllText(file, kept); }

        vm.CardFolderPath = Cards;
        await vm.ExportCommand.ExecuteAsync(null);
        Assert.Contains("Load cards first", vm.StatusMessage);
        // A refused export creates no Output folder.
        Assert.False(Directory.Exists(Path.Combine(Cards, "Output")));
    }
}
