/*
 * Drives the main view model through loading card folders, importing decklists and deck URLs,
 * saving and loading deck files, and resetting, using a headless main window where drag and drop
 * is needed. Each test builds a fresh view model through TestSetup and writes its generated card
 * images under a per-instance temp folder. ImportAsync records every folder an import ends up
 * using, so Dispose can delete those folders along with the temp folder. Assertions read the view
 * model's summaries, status strings and files on disk after each awaited command.
 */
using Avalonia.Platform.Storage;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using SeldaVan.App.ViewModels;
using SeldaVan.App.Views;
using SeldaVan.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace SeldaVan.Tests;

/// <summary>Loading cards, decklist import through Scryfall (web stand-in), decks and reset (J2, J3, J4, J5, J20).</summary>
public class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, and every Folder
    /// call nests under it so one recursive delete clears them all.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("seldavan-import-").FullName;
    /// <summary>
    /// Import folders are not under _dir, so they are tracked here for Dispose; a reimport that
    /// reuses its folder adds the same path again.
    /// </summary>
    private readonly List<string> _downloads = new();

    public void Dispose()
    {
        Directory.Delete(_dir, true);
        // Where runs lazily, checking each entry as it is reached, so a duplicate path is checked
        // again after its first delete and skipped rather than throwing.
        foreach (var d in _downloads.Where(Directory.Exists)) Directory.Delete(d, true);
    }

    /// <summary>
    /// Creates a subfolder of _dir and writes one generated card image per file name; a name ending
    /// in " [Back]" is the back face that the load test expects to be paired with its front.
    /// </summary>
    private string Folder(string name, params string[] files)
    {
        var dir = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
        foreach (var f in files) CoreTests.WriteCard(dir, f, Color.SteelBlue);
        return dir;
    }

    /// <summary>
    /// EditableCards is padded with non-real slots up to a full page, so its raw Count is the page
    /// size, not the number of cards.
    /// </summary>
    private static int Real(MainViewModel vm) => vm.EditableCards.Count(c => c.IsReal);

    /// <summary>
    /// A non-null CardFolderPath after the command is the folder the import used, kept here so
    /// Dispose removes it.
    /// </summary>
    private async Task ImportAsync(MainViewModel vm, string text)
    {
        vm.DecklistText = text;
        await vm.ImportDecklistCommand.ExecuteAsync(null);
        if (vm.CardFolderPath != null) _downloads.Add(vm.CardFolderPath);
    }

    [AvaloniaFact]
    public async Task LoadFolder_PairsBacks_PadsThePage_AndADroppedFolderAddsOnlyNewCards()
    {
        // Three fronts plus one back: Delver [Back].png pairs with Delver, so 3 cards load, one of
        // them double-sided.
        var dir = Folder("a", "Bolt.png", "Snake.png", "Delver.png", "Delver [Back].png");
        // The type lines here drive the breakdown: Snake and Delver are creatures and Bolt is an
        // instant, giving 2 and 1.
        File.WriteAllText(Path.Combine(dir, "_metadata.json"),
            """{ "Bolt": { "TypeLine": "Instant" }, "Snake": { "TypeLine": "Creature — Snake" }, "Delver": { "TypeLine": "Creature — Human Wizard" } }""");
        var vm = TestSetup.BuildViewModel();

        vm.CardFolderPath = dir;
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);

        Assert.Equal(3, Real(vm));
        Assert.Equal("3 cards — 1 double-sided", vm.CardsSummary);
        Assert.Equal("2 Creatures, 1 Instant — Total: 3", vm.TypeBreakdown);
        // Three real cards are padded with empty slots to one full page, so the list length equals
        // SlotsPerPage and there is exactly one preview page.
        Assert.Equal(vm.SlotsPerPage, vm.EditableCards.Count);
        Assert.Equal(1, vm.PreviewPageCount);
        Assert.All(vm.EditableCards.Where(c => c.IsReal), c => Assert.NotNull(c.ThumbnailData));
        // The preview is awaited with WaitUntil, which pumps the dispatcher until rendered bytes
        // appear.
        Assert.True(await TestSetup.WaitUntil(() => vm.PreviewData is { Length: > 0 }));
        Assert.True(vm.HasCards);

        // A copy keeps the card's type and its turn
        var bolt = vm.EditableCards.First(c => c.DisplayName == "Bolt");
        // Rotating before duplicating lets the next check see that the copy, inserted right after
        // the original, carries the 90-degree turn and adds a second instant.
        await vm.RotateCardRightCommand.ExecuteAsync(bolt);
        await vm.DuplicateCardCommand.ExecuteAsync(bolt);
        var copy = vm.EditableCards[vm.EditableCards.IndexOf(bolt) + 1];
        Assert.Equal((90, "2 Creatures, 2 Instants — Total: 4"), (copy.Rotation, vm.TypeBreakdown));
        // Removing the copy brings the real count back to 3, so the later count of 4 counts only
        // Ring as new.
        await vm.RemoveCardCommand.ExecuteAsync(copy);

        // A second folder dropped on the window adds only the cards not there yet
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var data = new DataObject();
        // Folder b holds Bolt, already loaded, and Ring, which is new; the folder is passed as a
        // storage item under the Files format.
        data.Set(DataFormats.Files, new[] { await window.StorageProvider.TryGetFolderFromPathAsync(Folder("b", "Bolt.png", "Ring.png")) });
        // Both raw events are sent in order at a point inside the window, entering first and then
        // dropping.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            window.DragDrop(new Avalonia.Point(20, 20), step, data, DragDropEffects.Copy);
        // Bolt matches the card already loaded by name, so only Ring is added and 3 becomes 4.
        Assert.True(await TestSetup.WaitUntil(() => Real(vm) == 4));
        Assert.Equal(new[] { "Bolt", "Delver", "Ring", "Snake" }, vm.EditableCards.Where(c => c.IsReal).Select(c => c.DisplayName).Order());

        // A dropped image is copied into the app's own folder; removing one of two copies keeps the file for the other
        data = new DataObject();
        // A single file rather than a folder; the loaded card's path then contains Dropped_,
        // showing the image was copied away from folder c.
        data.Set(DataFormats.Files, new[] { await window.StorageProvider.TryGetFileFromPathAsync(Path.Combine(Folder("c", "Fable.png"), "Fable.png")) });
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            window.DragDrop(new Avalonia.Point(20, 20), step, data, DragDropEffects.Copy);
        Assert.True(await TestSetup.WaitUntil(() => vm.EditableCards.Any(c => c.DisplayName == "Fable")));
        var fable = vm.EditableCards.First(c => c.DisplayName == "Fable");
        Assert.Contains("Dropped_", fable.Path);
        // Duplicate, then remove the original: the copy left behind points at the same file, which
        // must still exist.
        await vm.DuplicateCardCommand.ExecuteAsync(fable);
        await vm.RemoveCardCommand.ExecuteAsync(fable);
        Assert.True(File.Exists(vm.EditableCards.Single(c => c.DisplayName == "Fable").Path));
        window.Close();

        // A folder holding a damaged image says so, and the busy overlay goes
        vm = TestSetup.BuildViewModel();
        vm.CardFolderPath = Folder("d", "Good.png");
        // Text saved under a .png name cannot be decoded; the load must end with an error status
        // and a cleared BusyMessage.
        File.WriteAllText(Path.Combine(vm.CardFolderPath, "Damaged.png"), "not an image");
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        Assert.Null(vm.BusyMessage);
        Assert.StartsWith("Error:", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task ImportDecklist_DownloadsCopiesWithBleedAndBacks_WritesMetadata_AndReimportAddsNothing()
    {
        var vm = TestSetup.BuildViewModel();

        // Two Lightning Bolt and one Delver of Secrets give 3 cards; Delver is double-sided, so
        // its back is downloaded too.
        await ImportAsync(vm, "2 Lightning Bolt\n1 Delver of Secrets");

        Assert.Equal(3, Real(vm));
        Assert.Equal("3 cards — 1 double-sided", vm.CardsSummary);
        Assert.Equal("1 Creature, 2 Instants — Total: 3", vm.TypeBreakdown);
        Assert.False(vm.ShowImportPanel);
        var dir = vm.CardFolderPath!;
        var files = Directory.GetFiles(dir).Select(Path.GetFileName).Order().ToList();
        // Five files: two Bolt copies, the Delver front and back, and _metadata.json.
        Assert.Equal(5, files.Count);
        Assert.Contains("_metadata.json", files);
        Assert.Single(files, f => f!.Contains("[Back]") && f.Contains("Delver"));
        // The added bleed is checked as an image larger than 745 by 1040 in both directions.
        using (var img = Image.Load<Rgba32>(Path.Combine(dir, files.First(f => f!.Contains("Bolt"))!)))
            Assert.True(img.Width > 745 && img.Height > 1040, "no bleed added");
        Assert.Contains("Instant", File.ReadAllText(Path.Combine(dir, "_metadata.json")));

        // The same list again finds every card present, adds none and keeps the same folder.
        await ImportAsync(vm, "2 Lightning Bolt\n1 Delver of Secrets");

        Assert.Equal(3, Real(vm));
        Assert.Equal(dir, vm.CardFolderPath);
        Assert.StartsWith("All 3 cards already loaded", vm.ImportStatus);

        // Two Sol Rings join the 3 present cards for 5, and Delver is still the only double-sided
        // card.
        await ImportAsync(vm, "2 Lightning Bolt\n1 Delver of Secrets\n2 Sol Ring");
        Assert.Equal(5, Real(vm));
        Assert.StartsWith("Added 2 new cards, 3 already present", vm.ImportStatus);
        Assert.Equal("5 cards — 1 double-sided", vm.CardsSummary);
    }

    [Fact]
    public async Task Decklist_TwoPrintingsOfOneCard_KeepTheirOwnPrintingAndCount()
    {
        // Two printings of one name stay separate entries, each with its own count and image URL;
        // set codes come back lowercase.
        var cards = await new ScryfallService().ParseDecklistAsync("4 Lightning Bolt (M11) 149\n2 Lightning Bolt (LEA) 161\n1 Sol Ring");

        // Entries keep the list order: the M11 printing with 4 copies, the LEA printing with 2,
        // then Sol Ring, whose chosen printing is lea.
        Assert.Equal(["m11 4", "lea 2", "lea 1"], cards.Select(c => $"{c.Set} {c.Quantity}"));
        Assert.NotEqual(cards[0].ImageUrl, cards[1].ImageUrl);

        // One card in the main deck and in the sideboard counts the copies of both
        cards = await new ScryfallService().ParseDecklistAsync("3 Lightning Bolt\nSideboard\n2 Lightning Bolt");
        // Main deck 3 plus sideboard 2 sum to 5 across the entries, whether or not they are
        // merged.
        Assert.Equal(5, cards.Sum(c => c.Quantity));

        // A misspelt name with its set and number is found once, by the printing
        cards = await new ScryfallService().ParseDecklistAsync("1 Lightnin Bolt (M11) 149");
        // The name comes back corrected because the printing was found by its set and number.
        Assert.Equal(["Lightning Bolt m11 1"], cards.Select(c => $"{c.Name} {c.Set} {c.Quantity}"));

        // A meld card has no back face of its own: its front is downloaded, and no back is asked for
        cards = await new ScryfallService().ParseDecklistAsync("1 Bruna, the Fading Light");
        var dir = Path.Combine(_dir, "meld");
        // Backs are requested, yet only the front and the metadata file are written; the ordinal
        // sort puts the digit-led file first, since '0' sorts below '_'.
        await new ScryfallService().DownloadCardsAsync(cards, dir, downloadBacks: true);
        Assert.Equal(["001_Bruna, the Fading Light.png", "_metadata.json"], Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [AvaloniaFact]
    public async Task ImportUrl_FetchesTheArchidektDeck_AndImportsItsMainboard()
    {
        var vm = TestSetup.BuildViewModel();

        // A deck URL is given instead of list text; the deck is fetched and its mainboard
        // imported.
        await ImportAsync(vm, "https://archidekt.com/decks/7654321/thalia_commander");

        // 1 Thalia, 1 Sol Ring, 1 Serra Angel, 1 Lightning Helix, 10 Forest
        Assert.Equal(14, Real(vm));
        // The status counts 5 distinct entries while 14 copies load, and 14 cards spill onto a
        // second preview page.
        Assert.StartsWith("Imported 5 cards", vm.ImportStatus);
        Assert.Equal(2, vm.PreviewPageCount);
    }

    [AvaloniaFact]
    public async Task Import_ReportsEmptyText_UnknownNames_UnsupportedAndMoxfieldUrls_AndCancel()
    {
        var vm = TestSetup.BuildViewModel();

        // Blank text does nothing: the status stays empty and no cards load.
        await ImportAsync(vm, "   ");
        Assert.Equal("", vm.ImportStatus);
        Assert.False(vm.HasCards);

        // Neither name is known, and the status reports how many lines were tried.
        await ImportAsync(vm, "3 Qwxyzzy Nonesuch\n1 Blorptangle");
        Assert.StartsWith("No cards found from 2 lines", vm.ImportStatus);

        await ImportAsync(vm, "https://decks.example.org/deck/42");
        Assert.StartsWith("URL not recognized", vm.ImportStatus);

        // This host gets its own message rather than the generic not-recognized one.
        await ImportAsync(vm, "https://www.moxfield.com/decks/AbC123");
        Assert.StartsWith("Moxfield blocks automated access", vm.ImportStatus);

        await ImportAsync(vm, "1 Sol Ring"); // the cancelled download then goes to this import's folder
        vm.DecklistText = "20 Forest\n4 Counterspell";
        // Started but not awaited, so the test can cancel it once progress passes 5%.
        var run = vm.ImportDecklistCommand.ExecuteAsync(null);
        Assert.True(await TestSetup.WaitUntil(() => vm.ProgressPercent > 5), vm.ImportStatus);
        vm.ImportDecklistCancelCommand.Execute(null);
        await run;
        // A condition that never holds makes this a one-second dispatcher pump, so late updates
        // land before the status is read.
        await TestSetup.WaitUntil(() => false, 1);
        Assert.Equal("Import cancelled.", vm.ImportStatus);
        Assert.False(vm.IsImporting);
        // Only the earlier Sol Ring remains, because the cancelled import added nothing.
        Assert.Equal(1, Real(vm));
    }

    [AvaloniaFact]
    public async Task SaveDeck_ThenLoadDeck_PutsTheSameDecklistBackIntoTheImportPanel()
    {
        var vm = TestSetup.BuildViewModel();
        // Bolt is duplicated, so the saved deck holds two Bolts and one Sol Ring.
        var folder = vm.CardFolderPath = Folder("deck", "Lightning Bolt.png", "Sol Ring.png");
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        await vm.DuplicateCardCommand.ExecuteAsync(vm.EditableCards.First(c => c.DisplayName == "Lightning Bolt"));
        var xml = Path.Combine(_dir, "deck.xml");

        // As MainWindow.OnSaveDeck / OnLoadDeck join DeckFileService after their pickers return a path
        DeckFileService.SaveDeck(xml, "deck", vm.CardFolderPath,
            vm.EditableCards.Where(c => c.IsReal).Select(c => (c.ScryfallName ?? c.DisplayName, c.TypeLine, c.IsDoubleFaced)));
        // Resetting before loading means the decklist text can only come from the file.
        await vm.ResetAllCommand.ExecuteAsync(null);
        var loaded = DeckFileService.LoadDeck(xml);
        vm.DecklistText = loaded.DecklistText;

        Assert.True(loaded.Success);
        // The two Bolt entries join into one line with count 2.
        Assert.Equal("2 Lightning Bolt\n1 Sol Ring", vm.DecklistText);
        Assert.Equal(folder, loaded.FolderPath);

        // An MPC Autofill order: the name is the <query>, else the image file's <name>; its slots are the copies
        File.WriteAllText(xml, "<order><fronts><card><slots>0,1</slots><name>Sol Ring.png</name></card>" +
            "<card><slots>2</slots><name>bolt-art.png</name><query>Lightning Bolt</query></card></fronts></order>");
        // Slots 0,1 give two Sol Rings, named from the file name without its extension; the second
        // card's query wins over bolt-art.png.
        Assert.Equal("2 Sol Ring\n1 Lightning Bolt", DeckFileService.LoadDeck(xml).DecklistText);
    }

    [AvaloniaFact]
    public async Task ResetAll_ClearsCardsPreviewAndState()
    {
        var vm = TestSetup.BuildViewModel();
        vm.CardFolderPath = Folder("r", "Bolt.png", "Delver.png", "Delver [Back].png");
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        vm.DecklistText = "1 Sol Ring";

        // Reset after loading cards and typing text must clear every piece of state, yet still
        // render a blank page.
        await vm.ResetAllCommand.ExecuteAsync(null);

        Assert.Empty(vm.EditableCards.Where(c => c.IsReal));
        Assert.False(vm.HasCards);
        Assert.Null(vm.CardFolderPath);
        Assert.Null(vm.ScanResult);
        Assert.Equal("No cards loaded", vm.CardsSummary);
        Assert.Equal("", vm.TypeBreakdown);
        Assert.Equal("", vm.DecklistText);
        // One empty page remains, so the page count is 1, not 0.
        Assert.Equal(1, vm.PreviewPageCount);
        Assert.True(await TestSetup.WaitUntil(() => vm.PreviewData is { Length: > 0 }), "empty page not rendered again");
    }
}
