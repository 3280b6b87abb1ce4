/*
 * Headless Avalonia tests drive alternate-art browsing and card identification through real
 * windows, clicking buttons with simulated mouse events and polling asynchronous loads with
 * TestSetup.WaitUntil. LoadOneCard writes one card image into a fresh temporary folder, loads it
 * into a shown MainWindow, and returns the view model, window, card and path.
 * BrowseAlternateArtAsync is started without awaiting, so the test can find the dialog it opens
 * with OwnedWindow and act on it. The browse task is awaited only after the dialog is confirmed,
 * cancelled or skipped. One test drives AlternateArtViewModel without any window, and one checks
 * file-name cleaning alone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using SeldaVan.App.ViewModels;
using SeldaVan.App.Views;
using SeldaVan.Core.Services;
using SixLabors.ImageSharp.PixelFormats;
using ImageSharp = SixLabors.ImageSharp;
using Xunit;

namespace SeldaVan.Tests;

/// <summary>J15 alternate art browser and J17 card identification, with the web stand-in.</summary>
public class AlternateArtTests
{
    [AvaloniaFact]
    public async Task AlternateArt_LoadsThreeSources_GroupsMpc_ConfirmedCommunityImageReplacesTheCard()
    {
        // The number prefix and " - Copy (2)" suffix clean down to "Lightning Bolt", as the last
        // test shows, so no identify dialog is expected here.
        var (vm, main, card, cardPath) = await LoadOneCard("012_Lightning_Bolt - Copy (2).png");
        // The original bytes and thumbnail are kept so the test can later check that the original
        // moved to .originals and that the thumbnail was redone.
        var original = File.ReadAllBytes(cardPath);
        var thumbBefore = card.ThumbnailData;

        // The cleaned file name is an exact card name: no identify dialog, the browser opens for it.
        var browse = vm.BrowseAlternateArtAsync(card, main);
        var window = await OwnedWindow<AlternateArtWindow>(main);
        var art = Assert.IsType<AlternateArtViewModel>(window.DataContext);
        Assert.Equal("Lightning Bolt", art.CardName);
        // The lambda also requires a non-empty result; without the Any check, three empty sources
        // would pass the All check vacuously.
        Assert.True(await TestSetup.WaitUntil(() =>
            !art.IsLoadingPrintings && !art.IsLoadingCommunity && !art.IsLoadingMpcAutofill
            && art.ScryfallPrintings.Concat(art.CommunityCards).Concat(art.MpcAutofillCards) is var all
            && all.Any() && all.All(i => i.Thumbnail != null)), "sources or thumbnails not loaded");

        // Scryfall answers two printings a page: all three printings come from both pages.
        Assert.Equal(["LEA", "M10", "M11"], art.ScryfallPrintings.Select(p => p.SetCode).Order());
        Assert.Equal([101, 102], art.CommunityCards.Select(c => c.CommunityImageId).Order());
        var foudre = art.CommunityCards.Single(c => c.CommunityImageId == 102);
        Assert.Equal(("Foudre", "Christopher Rush", "carteur", "Sans bordure (FR)", false),
            (foudre.DisplayName, foudre.Artist, foudre.SubmittedBy, foudre.Label, foudre.HasBleed));
        Assert.Equal(3, art.MpcAutofillCards.Count);

        // Grouping the MPC cards, by the tab's buttons; the group headers show in the window.
        art.SelectedTabIndex = 2;
        var expected = new Dictionary<string, string[]>
        {
            ["Creator"] = ["Chilli_Axe", "Hathwellcrisping", "LowRes Lad"],
            ["DPI"] = ["1200+ DPI (Print Ready)", "800–1199 DPI (Good)", "Under 400 DPI (Low)"],
            ["Tags"] = ["Borderless", "Full Art", "Untagged"],
        };
        // For each mode, the group labels must appear in this order, and each group's Count must
        // equal its Cards list size.
        foreach (var (mode, labels) in expected)
        {
            Click(window, mode);
            Assert.Equal(labels, art.MpcGroupedCards.Select(g => g.Label));
            Assert.All(art.MpcGroupedCards, g => Assert.Equal(g.Cards.Count, g.Count));
            Assert.True(await TestSetup.WaitUntil(() => labels.All(l => ShownTexts(window).Contains(l))), $"{mode} groups not shown");
        }
        // Choosing a card in one group, then in another: the last one is chosen and its details show.
        Click(window, "Creator");
        // A card is chosen in the first group and then in the second; the selection must follow
        // the last click.
        Click(window, Tile(window, art.MpcGroupedCards[0].Cards[0]));
        var hath = art.MpcGroupedCards[1].Cards[0];
        Click(window, Tile(window, hath));
        Assert.Same(hath, art.SelectedItem);
        Assert.True(await TestSetup.WaitUntil(() => ShownTexts(window).Contains("Submitted by Hathwellcrisping")), "MPC details not shown");
        // "None" must turn grouping off and empty the grouped list.
        Click(window, "None");
        Assert.False(art.IsMpcGrouped);
        Assert.Empty(art.MpcGroupedCards);

        // On the Community tab, after that MPC choice, choose the French image (no bleed) and confirm:
        // it is downloaded, the window closes.
        art.SelectedTabIndex = 1;
        // Tile uses First and would throw, so this waits for the community item's container to
        // exist in the visual tree.
        Assert.True(await TestSetup.WaitUntil(() => window.GetVisualDescendants().OfType<ListBoxItem>().Any(i => i.DataContext == foudre)));
        Click(window, Tile(window, foudre));
        Assert.Same(foudre, art.SelectedItem);
        Assert.True(await TestSetup.WaitUntil(() => ShownTexts(window).Contains("Sans bordure (FR)")), "details not shown");
        Click(window, "Use This Art");
        // A longer limit applies here; polling before the await makes a hung download fail this
        // assertion instead of blocking the test.
        Assert.True(await TestSetup.WaitUntil(() => browse.IsCompleted, 60), "browse did not finish");
        await browse;

        Assert.Same(foudre, art.ChosenImage);
        Assert.True(File.Exists(art.DownloadedPath));
        Assert.DoesNotContain(window, main.OwnedWindows);
        // The original is expected under a ".originals" folder beside the card, with the same file
        // name.
        var kept = Path.Combine(Path.GetDirectoryName(cardPath)!, ".originals", Path.GetFileName(cardPath));
        Assert.Equal(original, File.ReadAllBytes(kept));
        Assert.Equal(kept, card.OriginalPath);
        // Bleed was added to the downloaded art, and the thumbnail redone.
        var downloaded = ImageSharp.Image.Identify(art.DownloadedPath!);
        var replaced = ImageSharp.Image.Identify(cardPath);
        // Bleed must make the replaced image strictly larger than the download in both width and
        // height.
        Assert.True(replaced.Width > downloaded.Width && replaced.Height > downloaded.Height, "no bleed added");
        Assert.True(card.Front.CropBleedMM > 0);
        Assert.NotEqual(thumbBefore, card.ThumbnailData);
        Assert.Contains("Applied Sans bordure (FR) art + bleed", vm.StatusMessage);
        main.Close();
    }

    [AvaloniaFact]
    public async Task AlternateArt_ASourceThatFailsStaysInView_AndADrivePageIsNotTakenForTheImage()
    {
        // MPC Autofill does not answer: its failure stays in the status line, though printings were found
        var art = new AlternateArtViewModel(new CommunityCardClient(), "Counterspell") { MpcAutofillUrl = "https://mpcfill.com/gone" };
        await art.LoadAllAsync();
        Assert.NotEmpty(art.ScryfallPrintings);
        Assert.Equal("MPC Autofill: could not load sources", art.StatusMessage);

        // Drive answers the download of this one with its virus-scan page: the full-size thumbnail is taken instead
        art = new AlternateArtViewModel(new CommunityCardClient(), "Counterspell");
        await art.LoadAllAsync();
        art.SelectedItem = Assert.Single(art.MpcAutofillCards);
        await art.ConfirmSelectionAsync();
        Assert.Equal("Done", art.StatusMessage);
        // If Identify returns null, the lifted comparison is false, so a page that is not an image
        // fails here.
        Assert.True(ImageSharp.Image.Identify(art.DownloadedPath!)?.Width > 1000, "no image downloaded");
    }

    [AvaloniaFact]
    public async Task IdentifyCard_SearchesConfirmsOrSkips_AndCancelChangesNothing()
    {
        // The misspelt name cleans to "Lightnin Bolt", which is not an exact match, so the fuzzy
        // lookup and the dialog come into play.
        var (vm, main, card, cardPath) = await LoadOneCard("Lightnin_Bolt.png");
        var original = File.ReadAllBytes(cardPath);

        // The fuzzy lookup finds Lightning Bolt, which is not the file's name: the dialog opens and shows the match.
        var browse = vm.BrowseAlternateArtAsync(card, main);
        var identify = await OwnedWindow<CardIdentifyWindow>(main);
        var matchName = identify.FindControl<TextBlock>("MatchName")!;
        Assert.True(await TestSetup.WaitUntil(() => matchName.Text == "Lightning Bolt"), "no match shown");
        Assert.Equal("Lightnin Bolt", identify.FindControl<TextBox>("SearchBox")!.Text);
        // The details line is the type, a middle dot, a set code, then "#" and a collector number.
        Assert.Matches(@"^Instant · [A-Z0-9]+ #\d+$", identify.FindControl<TextBlock>("MatchDetails")!.Text);

        identify.FindControl<TextBox>("SearchBox")!.Text = "sol rin";
        Click(identify, "Search");
        Assert.True(await TestSetup.WaitUntil(() => matchName.Text == "Sol Ring"), "search again found nothing");
        // Confirm must set card.ScryfallName and open the browser for the new name.
        Click(identify, "Confirm");

        // Confirm names the card; the browser opens for it. Cancel there changes nothing.
        var window = await OwnedWindow<AlternateArtWindow>(main);
        Assert.Equal("Sol Ring", ((AlternateArtViewModel)window.DataContext!).CardName);
        Assert.Equal("Sol Ring", card.ScryfallName);
        // Cancel must leave the file's bytes, OriginalPath and the folder untouched, with no
        // .originals folder created.
        Click(window, "Cancel");
        await browse;
        Assert.Equal("Alternate art cancelled", vm.StatusMessage);
        Assert.Equal(original, File.ReadAllBytes(cardPath));
        Assert.Null(card.OriginalPath);
        Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(cardPath)!, ".originals")));

        // Skip ends it.
        card.ScryfallName = null;
        browse = vm.BrowseAlternateArtAsync(card, main);
        identify = await OwnedWindow<CardIdentifyWindow>(main);
        Click(identify, "Skip");
        await browse;
        Assert.Equal("Card identification skipped.", vm.StatusMessage);
        Assert.Null(card.ScryfallName);
        main.Close();
    }

    /// <summary>
    /// A plain xUnit fact, because file-name cleaning is a static method that needs no UI thread.
    /// </summary>
    [Fact]
    public void CleanCardFileName_LeavesTheCardsName()
    {
        // Leading digits, underscores, copy markers in either case, and parenthesised suffixes are
        // stripped; doubled underscores collapse to a single space.
        Assert.Equal("Lightning Bolt", CardIdentifyWindow.CleanCardFileName("012_Lightning_Bolt - Copy (2)"));
        Assert.Equal("Sol Ring", CardIdentifyWindow.CleanCardFileName("Sol_Ring - copy"));
        Assert.Equal("Serra Angel", CardIdentifyWindow.CleanCardFileName("7 Serra_Angel (3)"));
        Assert.Equal("Counterspell", CardIdentifyWindow.CleanCardFileName("Counterspell (Extended Art)"));
        Assert.Equal("Lightning Bolt", CardIdentifyWindow.CleanCardFileName("Lightning Bolt (1BoltChilliAxe1200dpiAAAA)"));
        Assert.Equal("Delver of Secrets", CardIdentifyWindow.CleanCardFileName("Delver_of__Secrets"));
    }

    private static async Task<(MainViewModel, MainWindow, EditableCard, string)> LoadOneCard(string fileName)
    {
        // Each call gets its own temporary folder, so tests never share card files or .originals
        // folders.
        var dir = Directory.CreateTempSubdirectory("seldavan-altart-").FullName;
        var path = CoreTests.WriteCard(dir, fileName, new Rgba32(30, 90, 160), 745, 1040);
        var vm = TestSetup.BuildViewModel();
        var main = new MainWindow { DataContext = vm };
        main.Show();
        vm.CardFolderPath = dir;
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        // The IsReal filter picks the written card over any other entries in EditableCards.
        return (vm, main, vm.EditableCards.First(c => c.IsReal), path);
    }

    private static async Task<T> OwnedWindow<T>(Window owner) where T : Window
    {
        T? found = null;
        // The assignment inside the lambda records the first visible owned window of type T, so it
        // can be returned after the wait succeeds.
        Assert.True(await TestSetup.WaitUntil(() => (found = owner.OwnedWindows.OfType<T>().FirstOrDefault(w => w.IsVisible)) != null),
            $"{typeof(T).Name} did not open");
        return found!;
    }

    private static ListBoxItem Tile(Window window, object item) =>
        window.GetVisualDescendants().OfType<ListBoxItem>().First(i => i.DataContext == item && i.IsEffectivelyVisible);

    private static HashSet<string?> ShownTexts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToHashSet();

    /// <summary>Clicks the visible button whose text holds the given words, with the mouse.</summary>
    private static void Click(Window window, string text)
    {
        // Running pending UI jobs first lets the layout and bindings from the last change appear
        // before the button search.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // Only buttons with string content are matched, by substring, and the first visible match
        // wins.
        Click(window, window.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && b.Content is string s && s.Contains(text)));
    }

    private static void Click(Window window, Control control)
    {
        // The control's centre is mapped into window coordinates; this assumes the control is in
        // the window's visual tree.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Running jobs after the release lets the click's handlers finish before the caller
        // asserts.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }
}
