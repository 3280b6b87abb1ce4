/*
 * Runs the card arranging, bleed and upscaling features end to end through the application's view
 * model, with Avalonia's headless window supplying pointer, key and menu input. LoadCards writes
 * PNG cards into a fresh temporary folder and loads them through the view model's load command.
 * Each test then works on that model and reads the card files back with ImageSharp to check pixels
 * and sizes. The arrange test is one sequence, and every step starts from the layout the step
 * before it left. The ONNX test builds a one-node model by hand in protobuf wire format with V, L,
 * S and Varint, so no model file has to ship with the tests.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using SeldaVan.App.ViewModels;
using SeldaVan.App.Views;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using Image = SixLabors.ImageSharp.Image;
using Point = Avalonia.Point;

namespace SeldaVan.Tests;

/// <summary>J8 arrange (drag, keys, search, context menu), J9 bleed per card, J10 upscale.</summary>
public class ArrangeTests
{
    /// <summary>Writes plain or noisy card images and loads the folder into a new view model.</summary>
    private static async Task<MainViewModel> LoadCards(int w, int h, params string[] names)
    {
        // Each call gets its own temporary folder, so the load command sees only the cards written
        // here.
        var dir = Directory.CreateTempSubdirectory("seldavan-arrange-").FullName;
        // A fixed seed makes the plain colours and the noise the same on every run. Plain channels
        // lie in 60..255, so no plain card is near black.
        var rnd = new Random(7);
        foreach (var name in names)
        {
            using var img = new Image<Rgba32>(w, h);
            // The plain colour is drawn for every card, Noise ones included, before any per-pixel
            // values are drawn.
            var plain = new Rgba32((byte)rnd.Next(60, 256), (byte)rnd.Next(60, 256), (byte)rnd.Next(60, 256));
            img.ProcessPixelRows(rows =>
            {
                // Names starting with Noise get a fresh random colour per pixel. All other cards
                // are filled with the single plain colour.
                for (int y = 0; y < h; y++)
                    foreach (ref var p in rows.GetRowSpan(y))
                        p = name.StartsWith("Noise") ? new Rgba32((byte)rnd.Next(256), (byte)rnd.Next(256), (byte)rnd.Next(256)) : plain;
            });
            await img.SaveAsPngAsync(Path.Combine(dir, name + ".png"));
        }
        var vm = TestSetup.BuildViewModel();
        vm.CardFolderPath = dir;
        // Loads the folder through the same command the UI runs, with no parameter.
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        return vm;
    }

    /// <summary>
    /// Empty slots come back as empty strings, as the full nine-slot assertion after the place step
    /// shows.
    /// </summary>
    private static string[] Order(MainViewModel vm) => vm.EditableCards.Select(c => c.DisplayName).ToArray();

    [AvaloniaFact]
    public async Task Arrange_DragSwapsInsertsPlacesAndTurnsPage_KeysSearchAndMenuWork()
    {
        var vm = await LoadCards(126, 176, "Alpha", "Bravo", "Charlie", "Delta", "Echo");
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var viewbox = window.FindControl<Viewbox>("OverlayViewbox")!;
        // Waits for one page of nine slot overlays and a laid-out viewbox. At divides by the
        // viewbox width, so points taken before layout would be unusable.
        Assert.True(await TestSetup.WaitUntil(() => vm.CardSlotOverlays.Count == 9 && viewbox.Bounds.Width > 1));

        // A point inside slot i of the page shown, fx across its width
        Point At(int i, double fx = 0.5)
        {
            var s = vm.CardSlotOverlays.First(o => o.GlobalSlotIndex == i);
            // Overlay coordinates are in page units and are scaled by the viewbox width over
            // OverlayPageWidth. For example, a 400 px viewbox over an 800-unit page halves every
            // coordinate.
            var scale = viewbox.Bounds.Width / vm.OverlayPageWidth;
            // fx sets the position across the slot: 0.5 is the middle, and 0.1 and 0.9 are the
            // outer quarters. The height is always the slot's middle.
            return viewbox.TranslatePoint(new Point((s.X + s.Width * fx) * scale, (s.Y + s.Height / 2) * scale), window)!.Value;
        }
        // Performs a full left-button drag. The optional via point is visited first, and afterVia
        // must become true before the drop, which is how the page turn is checked.
        async Task Drag(int from, Func<Point> to, Func<Point>? via = null, Func<bool>? afterVia = null)
        {
            var start = At(from);
            window.MouseMove(start);
            window.MouseDown(start, MouseButton.Left);
            // The first move after the press goes 10 px right with the button held. The assert
            // below requires the drag to have started by then.
            window.MouseMove(start + new Point(10, 0), RawInputModifiers.LeftMouseButton);
            Assert.True(vm.IsDraggingCard, "the drag did not start");
            if (via != null)
            {
                window.MouseMove(via(), RawInputModifiers.LeftMouseButton);
                Assert.True(await TestSetup.WaitUntil(afterVia!), "the page did not turn");
            }
            window.MouseMove(to(), RawInputModifiers.LeftMouseButton);
            window.MouseUp(to(), MouseButton.Left);
            Assert.True(await TestSetup.WaitUntil(() => !vm.IsDraggingCard));
            // Waits on a condition that never holds, with argument 1, so the wait simply runs out
            // before the next step.
            await TestSetup.WaitUntil(() => false, 1);
        }

        // onto a card: swap; onto a card's outer quarter: insert after / before; onto an empty slot: place
        await Drag(0, () => At(1));
        // Alpha from slot 0, dropped on the middle of Bravo, swaps with it.
        Assert.Equal(["Bravo", "Alpha", "Charlie", "Delta", "Echo"], Order(vm)[..5]);
        // Bravo, now in slot 0, is dropped at 0.9 across Charlie and lands after it: Alpha,
        // Charlie, Bravo, Delta, Echo.
        await Drag(0, () => At(2, 0.9));
        Assert.Equal(["Alpha", "Charlie", "Bravo", "Delta", "Echo"], Order(vm)[..5]);
        // Echo from slot 4 is dropped at 0.1 across slot 0 and is inserted before Alpha.
        await Drag(4, () => At(0, 0.1));
        Assert.Equal(["Echo", "Alpha", "Charlie", "Bravo", "Delta"], Order(vm)[..5]);
        // Echo from slot 0 is placed on empty slot 7 and leaves slot 0 empty, so the whole
        // nine-slot page is compared.
        await Drag(0, () => At(7));
        Assert.Equal(["", "Alpha", "Charlie", "Bravo", "Delta", "", "", "Echo", ""], Order(vm));

        // past the right edge the next page opens, and the card is placed on it
        await Drag(1, () => At(12), () => viewbox.TranslatePoint(new Point(viewbox.Bounds.Width + 40, 50), window)!.Value,
            () => vm.PreviewPageIndex == 1 && vm.CardSlotOverlays.Any(o => o.GlobalSlotIndex == 12));
        // Alpha from slot 1 lands on slot 12, the fourth slot of the second page. The list now
        // spans two pages of nine, which is 18 entries.
        Assert.Equal(18, vm.EditableCards.Count);
        Assert.Equal("Alpha", vm.EditableCards[12].DisplayName);
        // Going back to page 0 rebuilds the overlays, so the test waits for slot 2 to show Charlie
        // before hovering over it.
        vm.PreviewPageIndex = 0;
        Assert.True(await TestSetup.WaitUntil(() => vm.CardSlotOverlays.Any(o => o.GlobalSlotIndex == 2 && o.Card?.DisplayName == "Charlie")));

        // keys on the hovered card: Ctrl+D adds a copy, Delete removes one; F5 renders again
        window.MouseMove(At(2));
        // Keys act on the card under the pointer, so the pointer is moved over Charlie first.
        window.KeyPress(Key.D, RawInputModifiers.Control, PhysicalKey.D, "d");
        Assert.True(await TestSetup.WaitUntil(() => Order(vm).Count(n => n == "Charlie") == 2));
        // Both copies must show a visible 2× badge, one on each overlay.
        Assert.True(await TestSetup.WaitUntil(() => window.FindControl<ItemsControl>("SlotOverlayLayer")!.GetVisualDescendants()
            .OfType<TextBlock>().Count(t => t.Text == "2×" && t.IsEffectivelyVisible) == 2), "the two copies show no 2× badge");
        // Slot 5 must hold Delta for Delete to remove it here, so the copy is expected to have
        // pushed Delta on from slot 4.
        window.MouseMove(At(5));
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.True(await TestSetup.WaitUntil(() => !Order(vm).Contains("Delta")));

        // Ctrl+F goes to the search box; what is typed there dims the cards that do not match, also after F5 renders again
        window.KeyPress(Key.F, RawInputModifiers.Control, PhysicalKey.F, "f");
        Assert.True(window.FindControl<TextBox>("CardSearchBox")!.IsFocused);
        // Text typed while the search box has focus reaches the view model's filter.
        window.KeyTextInput("bra");
        Assert.Equal("bra", vm.CardSearchFilter);
        // Clearing PreviewData first lets the wait below tell a fresh render from the old one.
        vm.PreviewData = null;
        window.KeyPress(Key.F5, RawInputModifiers.None, PhysicalKey.F5, null);
        Assert.True(await TestSetup.WaitUntil(() => vm.PreviewData != null));
        var slotBorders = window.FindControl<ItemsControl>("SlotOverlayLayer")!.GetVisualDescendants().OfType<Border>()
            .Where(b => b.Name == "SlotOverlay" && b.DataContext is CardSlotOverlay { HasCard: true }).ToList();
        // Four overlays hold a card. "bra" matches only Bravo, and only when case is ignored, so
        // the other three are dimmed to opacity 0.25 and show their veil.
        Assert.Equal(4, slotBorders.Count);
        Assert.All(slotBorders, b =>
        {
            var dimmed = ((CardSlotOverlay)b.DataContext!).Card!.DisplayName != "Bravo";
            Assert.Equal(dimmed ? 0.25 : 1.0, b.Opacity);
            Assert.Equal(dimmed, ((Panel)b.Child!).Children[0].IsVisible);   // the veil over the card in the preview
        });

        // context menu of the card under a right click: rotate right, then sort A→Z
        window.MouseMove(At(2));
        window.MouseDown(At(2), MouseButton.Right);
        window.MouseUp(At(2), MouseButton.Right);
        // The menu belongs to the overlay layer as a whole. The right click over slot 2 decides
        // which card it acts on.
        var menu = window.FindControl<ItemsControl>("SlotOverlayLayer")!.ContextMenu!;
        Assert.True(await TestSetup.WaitUntil(() => menu.IsOpen));
        // Headers are matched by their ending, so any text in front of the label does not matter.
        // Single fails on zero matches or on several.
        MenuItem Item(string header) => menu.Items.OfType<MenuItem>().Single(m => (m.Header as string)!.EndsWith(header));
        Assert.All(new[] { "Add Copy", "Remove", "Rotate Left" }, h => Item(h));
        Item("Rotate Right").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Rotate Right turns Charlie in slot 2 by 90 degrees.
        Assert.Equal(90, vm.EditableCards[2].Rotation);
        Item("Sort A → Z").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Sorting gathers every card into the first slots in name order, including Alpha from the
        // second page.
        Assert.True(await TestSetup.WaitUntil(() => Order(vm)[..5].SequenceEqual(["Alpha", "Bravo", "Charlie", "Charlie", "Echo"])));

        // moved to the next page, a card takes that page's first free slot
        await vm.MoveToPageAsync(vm.EditableCards[0], 1);
        // Page 1 starts at slot 9, which is its first free slot after the sort, so Alpha lands at
        // index 9.
        Assert.Equal("Alpha", vm.EditableCards[9].DisplayName);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Bleed_EachModeGrowsTheCardOnEverySide_RevertRestoresTheOriginalBytes()
    {
        var vm = await LoadCards(630, 880, "Card");   // 10 px per mm: the 3 mm bleed is 30 px
        var card = vm.EditableCards[0];
        var original = await File.ReadAllBytesAsync(card.Path);
        // The centre pixel gives the card's colour for the corner checks.
        var colour = Image.Load<Rgba32>(original)[315, 440];
        foreach (var mode in new[] { BleedGenerator.BleedMode.Auto, BleedGenerator.BleedMode.ContentAware,
                     BleedGenerator.BleedMode.MirrorFlip, BleedGenerator.BleedMode.EdgeStretch })
        {
            // The old thumbnail reference is kept to check that a bleed replaces it.
            var thumb = card.ThumbnailData;
            await vm.ApplyBleedAsync(card, mode);
            using (var bled = Image.Load<Rgba32>(card.Path))
            {
                // 630 + 2×30 = 690 and 880 + 2×30 = 940, so each mode adds 30 px on every side.
                Assert.Equal((690, 940), (bled.Width, bled.Height));
                // the bleed's outer corners take the card's colour (Edge Stretch draws a black border)
                if (mode != BleedGenerator.BleedMode.EdgeStretch)
                    Assert.All(new[] { bled[0, 0], bled[689, 0], bled[0, 939], bled[689, 939] },
                        c => Assert.True(Math.Abs(c.R - colour.R) + Math.Abs(c.G - colour.G) + Math.Abs(c.B - colour.B) < 9, $"{mode} corner is {c}, card is {colour}"));
            }
            // The file as it was before the bleed is kept byte for byte under .originals, next to
            // the card.
            Assert.Equal(original, await File.ReadAllBytesAsync(Path.Combine(Path.GetDirectoryName(card.Path)!, ".originals", "Card.png")));
            Assert.Equal(mode, card.BleedModeOverride);
            Assert.NotSame(thumb, card.ThumbnailData);
            // Revert restores the card file and clears OriginalPath, so each mode starts from the
            // untouched card.
            await vm.RevertCardCommand.ExecuteAsync(card);
            Assert.Equal(original, await File.ReadAllBytesAsync(card.Path));
            Assert.Null(card.OriginalPath);
        }

        // a second bleed on a bled card keeps the first original, and revert goes back to it
        await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.MirrorFlip);
        // With stacked bleeds, the saved original must still be the unbled file, not the
        // MirrorFlip result.
        await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.EdgeStretch);
        await vm.RevertCardCommand.ExecuteAsync(card);
        Assert.Equal(original, await File.ReadAllBytesAsync(card.Path));

        // transparent corners outside the 3 mm rounding are filled from the card, out to the image's own corner pixels
        using (var img = Image.Load<Rgba32>(card.Path))
        {
            // 622 and 872 are the width and height minus 8, so the blanks are 8×8 transparent
            // squares in the four corners.
            foreach (var (cx, cy) in new[] { (0, 0), (622, 0), (0, 872), (622, 872) })
                for (int y = cy; y < cy + 8; y++) for (int x = cx; x < cx + 8; x++) img[x, y] = default;
            await img.SaveAsPngAsync(card.Path);
        }
        // After a 30 px bleed, the former corner pixel (0,0) sits at (30,30) and (629,0) sits at
        // (659,30). All four must end up opaque.
        await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.MirrorFlip);
        using (var bled = Image.Load<Rgba32>(card.Path))
            Assert.All(new[] { (30, 30), (659, 30), (30, 909), (659, 909) }, p => Assert.Equal(255, bled[p.Item1, p.Item2].A));

        // a mirrored bleed leaves the card's own edge rows and columns as they were
        vm = await LoadCards(630, 880, "Noise");
        card = vm.EditableCards[0];
        using var before = Image.Load<Rgba32>(card.Path);
        // For i in 0..7, the card pixel (i,440) must reappear at (i+30,470). The same holds on the
        // right, top and bottom edges.
        await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.MirrorFlip);
        using (var bled = Image.Load<Rgba32>(card.Path))
            for (int i = 0; i < 8; i++)
                Assert.All(new[] { (i, 440), (629 - i, 440), (315, i), (315, 879 - i) },
                    p => Assert.Equal(before[p.Item1, p.Item2], bled[p.Item1 + 30, p.Item2 + 30]));
    }

    [AvaloniaFact]
    public async Task Upscale_WithoutModelLanczosMakesASmallCardFourTimesLarger()
    {
        var vm = await LoadCards(150, 210, "Small");
        await vm.InitializeUpscalerAsync();
        // With no model installed, the status says so before any card is upscaled.
        Assert.StartsWith("No model found", vm.UpscaleStatus);
        var card = vm.EditableCards[0];
        var original = await File.ReadAllBytesAsync(card.Path);

        await vm.UpscaleCardCommand.ExecuteAsync(card);   // the menu item behind the Pro gate runs this
        using (var up = Image.Load(card.Path))
            Assert.Equal((600, 840), (up.Width, up.Height));
        Assert.True(card.IsUpscaled);

        // once upscaled it is not upscaled again; revert brings the small original back
        await vm.UpscaleCardCommand.ExecuteAsync(card);
        // A second command on an upscaled card keeps the width at 600 rather than 2400.
        using (var again = Image.Load(card.Path))
            Assert.Equal(600, again.Width);
        await vm.RevertCardCommand.ExecuteAsync(card);
        // Revert brings back the small original byte for byte and clears IsUpscaled.
        Assert.Equal(original, await File.ReadAllBytesAsync(card.Path));
        Assert.False(card.IsUpscaled);
    }

    [AvaloniaFact]
    public async Task Upscale_OnExport_LeavesTheCardsOwnPixelsToTheNextExportWithoutIt()
    {
        var vm = await LoadCards(60, 84, "Noise");   // 24 DPI on a 63×88 mm card
        // 60 px across 63 mm is 60 / (63 / 25.4) ≈ 24 DPI, far below the export's 100 DPI.
        vm.Dpi = 100;
        vm.ExportMode = ExportMode.PngPages;
        // Each export writes to a fresh folder, so exactly one front page 1 PNG must be found.
        async Task<byte[]> Export(bool upscale)
        {
            vm.AutoUpscaleOnExport = upscale;
            vm.OutputFolderPath = Directory.CreateTempSubdirectory("seldavan-upscale-export-").FullName;
            await vm.ExportCommand.ExecuteAsync(null);
            Assert.StartsWith("Export complete", vm.StatusMessage);
            return await File.ReadAllBytesAsync(Assert.Single(Directory.GetFiles(vm.OutputFolderPath, "*_Front_001.png")));
        }

        // The exports run without, with, then without upscaling. The upscaled page must differ,
        // and the last must match the first byte for byte, so the card file itself was left
        // unchanged.
        var own = await Export(false);
        Assert.NotEqual(own, await Export(true));
        Assert.Equal(own, await Export(false));
    }

    [AvaloniaFact]
    public async Task Upscale_WithOnnxModelRunsTheTiledInference()
    {
        // One Resize ×4 (nearest) node: every output pixel is the input pixel at (x/4, y/4).
        // A model given by its path is the one loaded, wherever it lies
        var chosen = Path.Combine(Directory.CreateTempSubdirectory("seldavan-model-").FullName, "chosen.onnx");
        // A model file at a temporary path is passed straight to the constructor, and BackendName
        // must end with that file's name.
        await File.WriteAllBytesAsync(chosen, ResizeX4Model());
        using (var upscaler = new ImageUpscaler(chosen))
        {
            upscaler.Initialize();
            Assert.Equal("✓ Real-ESRGAN loaded — chosen.onnx", upscaler.BackendName);
        }

        // The view model's own lookup is tested by writing the same model into the user's
        // application data folder. The finally block removes it so the test without a model still
        // finds none.
        var modelDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SeldaVan", "models");
        Directory.CreateDirectory(modelDir);
        var modelPath = Path.Combine(modelDir, "realesrgan-x4.onnx");
        await File.WriteAllBytesAsync(modelPath, ResizeX4Model());
        try
        {
            var vm = await LoadCards(500, 700, "Noise");   // 2×2 tiles of 512 with 32 overlap
            await vm.InitializeUpscalerAsync();
            Assert.Equal("✓ Real-ESRGAN loaded — realesrgan-x4.onnx", vm.UpscaleStatus);
            var card = vm.EditableCards[0];
            using var src = Image.Load<Rgba32>(card.Path);

            await vm.UpscaleCardCommand.ExecuteAsync(card);
            using var up = Image.Load<Rgba32>(card.Path);
            // 500×4 = 2000 and 700×4 = 2800.
            Assert.Equal((2000, 2800), (up.Width, up.Height));
            // The samples, every 7th column and 13th row, are spread over all four tiles and their
            // overlaps. For example, up[7,13] must equal src[1,3], so no tile may shift a pixel.
            for (int y = 0; y < 2800; y += 13)
                for (int x = 0; x < 2000; x += 7)
                    Assert.Equal(src[x / 4, y / 4], up[x, y]);
        }
        finally { File.Delete(modelPath); }
    }

    // ── ONNX protobuf, written by hand ──
    private static byte[] V(int field, long value) => [.. Varint((ulong)field << 3), .. Varint((ulong)value)];
    /// <summary>
    /// Writes a length-delimited field: the tag field &lt;&lt; 3 | 2, the body length as a varint,
    /// then the concatenated parts. L(1, [0x08, 0x01]) gives 0x0A 0x02 0x08 0x01. V above writes
    /// the varint wire type, whose tag is field &lt;&lt; 3 with no low bits set.
    /// </summary>
    private static byte[] L(int field, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        return [.. Varint((ulong)field << 3 | 2), .. Varint((ulong)body.Length), .. body];
    }
    /// <summary>
    /// A string is stored as its UTF-8 bytes in a length-delimited field.
    /// </summary>
    private static byte[] S(int field, string s) => L(field, Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// Writes 7 bits per byte, lowest first, and sets the high bit on every byte but the last. For
    /// example, 300 gives 0xAC, then 0x02.
    /// </summary>
    private static byte[] Varint(ulong v)
    {
        var b = new List<byte>();
        for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80));
        b.Add((byte)v);
        return [.. b];
    }

    /// <summary>
    /// Assembles the whole model: one Resize node, its scales as a constant tensor, and a graph
    /// input and output, wrapped with two leading top-level fields.
    /// </summary>
    private static byte[] ResizeX4Model()
    {
        // Each attribute message holds its name, a string value and a trailing varint field.
        byte[] Attr(string name, string value) => L(5, S(1, name), S(4, value), V(20, 3));
        byte[] Dim(long v) => L(1, V(1, v));
        // DimP names a dimension by parameter instead of a number, so the input accepts any height
        // and width.
        byte[] DimP(string p) => L(1, S(2, p));
        var node = L(1, S(1, "input"), S(1, ""), S(1, "scales"), S(2, "output"), S(4, "Resize"),
            Attr("mode", "nearest"), Attr("coordinate_transformation_mode", "asymmetric"), Attr("nearest_mode", "floor"));
        // The scales tensor holds the four floats 1, 1, 4, 4 as BitConverter bytes. The first two
        // dimensions keep their size, and height and width grow fourfold.
        var scales = L(5, V(1, 4), V(2, 1), S(8, "scales"),
            L(9, [.. new[] { 1f, 1f, 4f, 4f }.SelectMany(BitConverter.GetBytes)]));
        // The input is declared with the dimensions 1, 3, h and w.
        var input = L(11, S(1, "input"), L(2, L(1, V(1, 1), L(2, Dim(1), Dim(3), DimP("h"), DimP("w")))));
        var output = L(12, S(1, "output"), L(2, L(1, V(1, 1))));
        return [.. V(1, 7), .. L(8, V(2, 13)), .. L(7, node, S(2, "x4"), scales, input, output)];
    }
}
