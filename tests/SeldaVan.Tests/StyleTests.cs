/*
 * Tests frame-style changes on a generated card image: the view model's change and revert calls,
 * the error for an unknown card name, and cancellation in the style service and API client.
 * LoadCardAsync paints a card with known colour regions and loads it through the folder command,
 * so later checks can find the title and art by pixel colour. A change keeps the untouched image
 * in a .style-backups folder beside the card; the second change in the first test shows it starts
 * from that backup, and revert puts it back.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SeldaVan.App.ViewModels;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Xunit;

namespace SeldaVan.Tests;

/// <summary>J16: frame style change through SeldaVan Pro (called from behind the licence gate) and revert.</summary>
public class StyleTests
{
    /// <summary>A folder with one standard-frame card image (black border, red frame, light title bar, art box blue in its lower half), loaded as the user loads it.</summary>
    private static async Task<(MainViewModel Vm, EditableCard Card)> LoadCardAsync(string name)
    {
        // Each call makes its own temp folder, so the painted card is the only image the folder
        // command loads.
        var dir = Directory.CreateTempSubdirectory("seldavan-style-").FullName;
        using (var img = new Image<Rgba32>(745, 1040, new Rgba32(12, 12, 12)))
        {
            // Fills are layered, each later one painted over the earlier: a red frame on the dark
            // background, a light title bar, then the blue art box.
            img.Mutate(c => c.Fill(Color.FromRgb(200, 52, 40), new RectangleF(34, 36, 677, 968))
                             .Fill(Color.FromRgb(230, 160, 150), new RectangleF(56, 57, 633, 52))
                             .Fill(Color.FromRgb(40, 52, 200), new RectangleF(57, 347, 632, 231)));
            img.SaveAsPng(Path.Combine(dir, name + ".png"));
        }
        var vm = TestSetup.BuildViewModel();
        vm.CardFolderPath = dir;
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        return (vm, vm.EditableCards.First(c => c.IsReal));
    }

    [AvaloniaFact]
    public async Task StandardCard_ToBorderless_WritesTargetSizeWithTitleText_AndRevertRestoresOriginal()
    {
        var (vm, card) = await LoadCardAsync("Lightning Bolt");
        var original = File.ReadAllBytes(card.Path);
        var thumb = card.ThumbnailData;

        await vm.ChangeCardStyleAsync(card, FrameStyle.Borderless);
        Dispatcher.UIThread.RunJobs(); // late progress reports must not bring the busy overlay back

        Assert.Null(vm.ErrorMessage);
        Assert.False(vm.IsBusy, vm.BusyMessage);
        // The backup sits in .style-backups beside the card under the same file name and must hold
        // the untouched bytes.
        var backup = Path.Combine(Path.GetDirectoryName(card.Path)!, ".style-backups", Path.GetFileName(card.Path));
        Assert.Equal(original, File.ReadAllBytes(backup));
        Assert.NotEqual(thumb, card.ThumbnailData);
        var target = FrameTemplateRegistry.Borderless;
        using (var styled = Image.Load<Rgba32>(card.Path))
        {
            Assert.Equal((target.CanvasWidth, target.CanvasHeight), (styled.Width, styled.Height));
            // The title is drawn in white inside the title field; the art there holds no white.
            var (x, y, w, h) = (target.Title.X * styled.Width, target.Title.Y * styled.Height,
                                target.Title.Width * styled.Width, target.Title.Height * styled.Height);
            int white = 0;
            for (var py = (int)y; py < (int)(y + h); py++)
                for (var px = (int)x; px < (int)(x + w); px++)
                    if (styled[px, py] is { R: > 240, G: > 240, B: > 240 }) white++;
            // More than 200 near-white pixels in the field are taken as drawn title text.
            Assert.True(white > 200, $"only {white} text pixels in the title field");
        }

        // A second change starts again from the original printing: the art's blue half begins halfway down its art box
        await vm.ChangeCardStyleAsync(card, FrameStyle.ExtendedArt);
        Assert.Null(vm.ErrorMessage);
        using (var extended = Image.Load<Rgba32>(card.Path))
        {
            // Sampled at the horizontal centre; blue above 150 with red below 100 is the art's
            // blue, not the frame's red.
            var art = extended[extended.Width / 2, (int)(extended.Height * 0.44)];
            Assert.True(art.B > 150 && art.R < 100, $"the art at 44% down is {art}");
        }

        // Revert writes the backup bytes back and deletes the backup, so a second revert finds
        // none and reports it.
        await vm.RevertCardStyleAsync(card);
        Assert.Equal(original, File.ReadAllBytes(card.Path));
        Assert.False(File.Exists(backup));
        await vm.RevertCardStyleAsync(card);
        Assert.Equal("No style backup found for this card.", vm.StatusMessage);
    }

    [AvaloniaFact]
    public async Task UnknownCard_EndsInCouldNotFind_AndLeavesTheImage()
    {
        var (vm, card) = await LoadCardAsync("Zzyzx Unheard Of Card");
        var original = File.ReadAllBytes(card.Path);

        // The lookup fails for this name; the image must stay byte for byte the same and the busy
        // message must be cleared.
        await vm.ChangeCardStyleAsync(card, FrameStyle.ExtendedArt);

        Assert.Contains("Could not find \"Zzyzx Unheard Of Card\"", vm.ErrorMessage);
        Assert.Equal(original, File.ReadAllBytes(card.Path));
        Assert.Null(vm.BusyMessage);
    }

    [AvaloniaFact]
    public async Task Cancelled_LookupAndExtend_AreReportedAsCancelled()
    {
        var (_, card) = await LoadCardAsync("Lightning Bolt");
        var api = new SeldaVanApiClient();
        api.Configure("https://cards.example");
        // A token already cancelled stops both calls at once: the service returns it as an error
        // result, while the API client throws.
        var cancelled = new CancellationToken(true);

        var result = await new CardStyleService(api, new ScryfallService(), AppContext.BaseDirectory)
            .ChangeStyleAsync(card.Path, "Lightning Bolt", FrameStyle.Borderless, ct: cancelled);
        Assert.Equal("Operation cancelled.", result.Error);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.ExtendArtAsync(new ArtExtendRequest(), ct: cancelled));
    }
}
