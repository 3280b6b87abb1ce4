using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using SeldaVan.Core.Services.Interfaces;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace SeldaVan.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task RemoveCard(EditableCard card)
    {
        if (card.IsPlaceholder) return;

        var idx = EditableCards.IndexOf(card);
        if (idx < 0) return;

        // Delete generated copy only if this card came from a drag-and-drop copy
        if (!string.IsNullOrEmpty(card.Path)
            && File.Exists(card.Path)
            && card.Path.Contains(Path.Combine("SeldaVan", "Dropped_"), StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(card.Path); } catch { }
        }

        EditableCards.RemoveAt(idx);
        PadToFullPages();
        UpdateCardsSummary();
        HasCards = EditableCards.Any(c => c.IsReal);
        await RefreshPreviewAsync();
    }

    [RelayCommand]
    private async Task DuplicateCard(EditableCard card)
    {
        if (card.IsPlaceholder) return;

        var idx = EditableCards.IndexOf(card);
        if (idx < 0) return;

        var dup = new EditableCard
        {
            Front = card.Front,
            Back = card.Back,
            ThumbnailData = card.ThumbnailData,
        };

        EditableCards.Insert(idx + 1, dup);

        // Remove a trailing placeholder to maintain fixed slot count
        bool removedPlaceholder = false;
        for (int i = EditableCards.Count - 1; i > idx + 1; i--)
        {
            if (EditableCards[i].IsPlaceholder)
            {
                EditableCards.RemoveAt(i);
                removedPlaceholder = true;
                break;
            }
        }
        // If there was no room for a placeholder (page was exactly full), re-pad which
        // may have already added new placeholders to fill to the next page boundary.
        if (!removedPlaceholder)
            PadToFullPages();
        UpdateCardsSummary();
        await RefreshPreviewAsync();
    }

    [RelayCommand]
    private async Task RotateCardRight(EditableCard card)
    {
        if (card.IsPlaceholder) return;
        card.Rotation = (card.Rotation + 90) % 360;
        await RefreshPreviewAsync();
    }

    [RelayCommand]
    private async Task RotateCardLeft(EditableCard card)
    {
        if (card.IsPlaceholder) return;
        card.Rotation = (card.Rotation + 270) % 360;
        await RefreshPreviewAsync();
    }

    /// <summary>Adds copies of the specified card by sequentially duplicating it.</summary>
    public async Task AddCopiesAsync(EditableCard card, int count)
    {
        if (card.IsPlaceholder) return;
        for (int i = 0; i < count; i++)
        {
            await DuplicateCard(card);
        }
    }

    /// <summary>Moves a card to the first placeholder slot in the given page (0-based).</summary>
    public async Task MoveToPageAsync(EditableCard card, int pageIndex)
    {
        if (card.IsPlaceholder) return;
        int srcIdx = EditableCards.IndexOf(card);
        if (srcIdx < 0) return;

        int perPage = _slotsPerPage;
        int pageStart = pageIndex * perPage;

        // Ensure enough slots exist for the target page
        while (EditableCards.Count <= pageStart)
            EditableCards.Add(EditableCard.CreatePlaceholder());

        int slot = -1;
        for (int i = pageStart; i < pageStart + perPage && i < EditableCards.Count; i++)
        {
            if (EditableCards[i].IsPlaceholder) { slot = i; break; }
        }
        if (slot < 0) slot = pageStart;

        await InsertSlotAsync(srcIdx, slot, true);
    }

    /// <summary>Sorts cards alphabetically and re-pads to fill pages, restoring default arrangement.</summary>
    [RelayCommand]
    private async Task RestoreSortOrder()
    {
        var realCards = EditableCards
            .Where(c => c.IsReal)
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        EditableCards.Clear();
        foreach (var c in realCards)
            EditableCards.Add(c);

        PadToFullPages();
        UpdateCardsSummary();
        PreviewPageIndex = 0;
        await RefreshPreviewAsync();
    }

    /// <summary>Clears the current print est and all user loaded cards.</summary>
    [RelayCommand]
    private async Task ResetAll()
    {
        EditableCards.Clear();
        LoadedCards.Clear();
        CardSlotOverlays.Clear();
        ScanResult = null;
        CardFolderPath = null;
        BackImagePath = null;
        HasCards = false;
        ShowCardStrip = false;
        CardsSummary = "No cards loaded";
        TypeBreakdown = "";
        PreviewPageIndex = 0;
        PreviewPageCount = 1;
        PreviewData = null;
        DecklistText = "";
        ImportStatus = "";
        ShowImportPanel = false;
        ProgressPercent = 0;
        InputBleedMM = 0;
        CropBleedMM = 0;
        AppliedBleedMM = 0;
        _renderer.ClearCache();
        StatusMessage = "Reset — all cards cleared";
        await RefreshPreviewAsync();
    }

    /// <summary>Initializes the AI upscaler on the background thread.</summary>
    public async Task InitializeUpscalerAsync()
    {
        await Task.Run(() => _upscaler.Initialize());
        IsUpscaleAvailable = _upscaler.IsAiAvailable;
        UpscaleStatus = _upscaler.BackendName;
    }

    /// <summary>AI-upscales a card image to 4× resolution.</summary>
    [RelayCommand]
    private async Task UpscaleCard(EditableCard card)
    {
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;
        if (card.IsUpscaled)
        {
            StatusMessage = $"{card.DisplayName} is already upscaled";
            return;
        }

        // Preserve original image pristine copy if not already done
        if (card.OriginalPath == null)
        {
            var dir = Path.GetDirectoryName(card.Path) ?? ".";
            var originalDir = Path.Combine(dir, ".originals");
            Directory.CreateDirectory(originalDir);
            var originalPath = Path.Combine(originalDir, Path.GetFileName(card.Path));
            if (!File.Exists(originalPath))
                File.Copy(card.Path, originalPath);
            card.OriginalPath = originalPath;
        }

        StatusMessage = $"Upscaling {card.DisplayName}...";
        BusyMessage = $"AI Upscaling (4×)\n{card.DisplayName}";

        // Guard: once the service returns, freeze BusyMessage so late progress
        // callbacks (queued on the thread pool) can't push it back to null.
        var completed = false;
        var progress = new Progress<UpscaleProgress>(p =>
        {
            if (completed) return;
            ProgressPercent = p.Percent;
            if (!string.IsNullOrEmpty(p.Status))
            {
                StatusMessage = p.Status;
                BusyMessage = $"AI Upscaling (4×)\n{card.DisplayName}\n{p.Status}";
            }
        });

        var success = await _upscaler.UpscaleFileAsync(card.Path, 300, CardWidthMM, CardHeightMM, progress);
        completed = true;

        if (success)
        {
            card.IsUpscaled = true;
        }
        StatusMessage = success ? $"Upscaled {card.DisplayName} ✓" : $"Upscale failed for {card.DisplayName}";
        ProgressPercent = 0;
        BusyMessage = null;
        _renderer.ClearCache();

        // Refresh thumbnail
        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
        await RefreshPreviewAsync();
    }

    /// <summary>Restores pristine card image from the .originals directory.</summary>
    [RelayCommand]
    private async Task RevertCard(EditableCard card)
    {
        if (card.IsPlaceholder || card.OriginalPath == null) return;
        if (!File.Exists(card.OriginalPath)) return;

        File.Copy(card.OriginalPath, card.Path, true);
        card.OriginalPath = null;
        card.IsUpscaled = false;
        card.Rotation = 0;
        card.BleedModeOverride = null;
        card.Front.CropBleedMM = 0;
        StatusMessage = $"Reverted {card.DisplayName} to original";
        _renderer.ClearCache();

        // Refresh thumbnail
        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// Opens the alternate art browser dialog for a single card.
    /// The user browses community art and downloads a new image,
    /// which replaces the card's local file (original is auto-backed up).
    /// </summary>
    public async Task BrowseAlternateArtAsync(EditableCard card, Avalonia.Controls.Window ownerWindow)
    {
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;
        if (!_communityClient.IsConfigured)
        {
            StatusMessage = "Community database not configured";
            return;
        }

        // If card isn't linked to Scryfall (no ScryfallName), try to figure out what it is
        if (string.IsNullOrEmpty(card.ScryfallName))
        {
            var rawFileName = Path.GetFileNameWithoutExtension(card.Path);
            var cleanedName = Views.CardIdentifyWindow.CleanCardFileName(rawFileName);

            // Try auto-match first
            try
            {
                var autoMatch = await _scryfall.FuzzyLookupAsync(cleanedName);
                if (autoMatch != null && autoMatch.Name.Equals(cleanedName, StringComparison.OrdinalIgnoreCase))
                {
                    card.ScryfallName = autoMatch.Name;
                }
            }
            catch { }

            // Auto-match failed → show identify dialog
            if (string.IsNullOrEmpty(card.ScryfallName))
            {
                var identifyWindow = new Views.CardIdentifyWindow(_scryfall, rawFileName);
                var identifyResult = await identifyWindow.ShowDialog<bool?>(ownerWindow);
                if (identifyResult == true && identifyWindow.ConfirmedName != null)
                {
                    card.ScryfallName = identifyWindow.ConfirmedName;
                }
                else
                {
                    StatusMessage = "Card identification skipped.";
                    return;
                }
            }
        }

        // Show the alternate art browser
        var browserVm = new AlternateArtViewModel(_communityClient, card.ScryfallName ?? card.DisplayName);
        var window = new Views.AlternateArtWindow { DataContext = browserVm };
        var result = await window.ShowDialog<bool?>(ownerWindow);

        if (result != true)
        {
            StatusMessage = "Alternate art cancelled";
            return;
        }

        // User selected an image — verify the download actually completed
        if (browserVm.DownloadedPath == null || !File.Exists(browserVm.DownloadedPath))
        {
            StatusMessage = "Download did not complete — no file received";
            return;
        }

        try
        {
            // Back up the original if not already done
            if (card.OriginalPath == null)
            {
                var dir = Path.GetDirectoryName(card.Path) ?? ".";
                var originalDir = Path.Combine(dir, ".originals");
                Directory.CreateDirectory(originalDir);
                var originalPath = Path.Combine(originalDir, Path.GetFileName(card.Path));
                if (!File.Exists(originalPath))
                    File.Copy(card.Path, originalPath);
                card.OriginalPath = originalPath;
            }

            // Replace the card image with the downloaded alternate art
            File.Copy(browserVm.DownloadedPath, card.Path, overwrite: true);

            // Reset state
            card.IsUpscaled = false;
            card.BleedModeOverride = null;
            card.Front.CropBleedMM = 0;

            var artLabel = browserVm.ChosenImage?.Label ?? browserVm.ChosenImage?.ArtStyle ?? "alternate";
            StatusMessage = $"Applied {artLabel} art for {card.DisplayName} ✓";

            // Auto-apply bleed if the downloaded image has no existing bleed
            if (browserVm.ChosenImage?.HasBleed != true)
            {
                var autoBleedMM = SelectedPreset?.RecommendedBleedMM ?? 3.0;
                if (autoBleedMM <= 0) autoBleedMM = 3.0;
                StatusMessage = $"Applying bleed to {card.DisplayName}...";
                BusyMessage = $"Applying bleed\n{card.DisplayName}";
                try
                {
                    await BleedGenerator.ProcessFileAsync(card.Path, CornerRadiusMM, autoBleedMM, BleedGenerator.BleedMode.Auto);
                    card.BleedModeOverride = BleedGenerator.BleedMode.Auto;
                    card.Front.CropBleedMM = autoBleedMM;
                    StatusMessage = $"Applied {artLabel} art + bleed for {card.DisplayName} ✓";
                }
                catch (Exception bleedEx)
                {
                    StatusMessage = $"Art applied but bleed failed: {bleedEx.Message}";
                }
                finally
                {
                    BusyMessage = null;
                }
            }

            _renderer.ClearCache();
            // Refresh thumbnail
            card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
            await RefreshPreviewAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to replace card image: {ex.Message}";
        }
    }

    /// <summary>
    /// Applies a bleed effect to a single card. Caches the original pristine image
    /// first, bakes the bleed into the file, records the crop bleed,
    /// and regenerates the thumbnail.
    /// </summary>
    public async Task ApplyBleedAsync(EditableCard card, BleedGenerator.BleedMode mode = BleedGenerator.BleedMode.Auto)
    {
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;

        // Back up the original pristine image if not already done
        if (card.OriginalPath == null)
        {
            var dir = Path.GetDirectoryName(card.Path) ?? ".";
            var originalDir = Path.Combine(dir, ".originals");
            Directory.CreateDirectory(originalDir);
            var originalPath = Path.Combine(originalDir, Path.GetFileName(card.Path));
            if (!File.Exists(originalPath))
                File.Copy(card.Path, originalPath);
            card.OriginalPath = originalPath;
        }

        var modeName = mode switch
        {
            BleedGenerator.BleedMode.ContentAware => "Content-Aware",
            BleedGenerator.BleedMode.MirrorBleed => "Mirror",
            BleedGenerator.BleedMode.EdgeStretch => "Edge Stretch",
            _ => "Auto"
        };
        StatusMessage = $"Applying {modeName} bleed to {card.DisplayName}...";

        BusyMessage = $"Applying {modeName} bleed\n{card.DisplayName}";
        try
        {
            // Use the preset's recommended bleed (fall back to 3mm)
            var bleedMM = SelectedPreset?.RecommendedBleedMM ?? 3.0;
            if (bleedMM <= 0) bleedMM = 3.0;

            // Pre-bake the bleed image using the core service.
            // This enlarges the card image, making it truly "pre-bled".
            await BleedGenerator.ProcessFileAsync(card.Path, CornerRadiusMM, bleedMM, mode);

            card.BleedModeOverride = mode;
            card.Front.CropBleedMM = bleedMM;
            StatusMessage = $"Applied {modeName} bleed to {card.DisplayName} ✓";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Bleed failed: {ex.Message}";
            return;
        }
        finally
        {
            BusyMessage = null;
        }

        _renderer.ClearCache();
        // Refresh thumbnail
        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);

        await RefreshPreviewAsync();
    }

    // ─── AI Style Change ──────────────────────────────────────────

    /// <summary>
    /// Configures the SeldaVan API client for AI card style changes.
    /// Call once after construction.
    /// </summary>
    public void ConfigureProApi(string serverUrl = "https://cards.example")
    {
        _apiClient.Configure(serverUrl);

        // Rebuild the style service now that the API client is configured
        var assetsDir = Path.Combine(AppContext.BaseDirectory, "Assets");
        _styleService = new CardStyleService(_apiClient, _scryfall, assetsDir);

        // Notify bindings (Advanced Options panel) that Pro is now connected
        OnPropertyChanged(nameof(IsProConfigured));

        StatusMessage = "SeldaVan Pro connected ✓";
    }

    /// <summary>
    /// Changes the style of a card (e.g. Standard → Extended Art) via AI.
    /// </summary>
    public async Task ChangeCardStyleAsync(EditableCard card, FrameStyle targetStyle, Avalonia.Controls.Window? ownerWindow = null)
    {
        // Debug file logger (desktop — open this to see what happened)
        var debugLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "seldavan-debug.txt");
        void Dbg(string msg) { try { File.AppendAllText(debugLog, $"[{DateTime.Now:HH:mm:ss}] {msg}\n"); } catch { } }

        Dbg("=== ChangeCardStyleAsync called ===");
        Dbg($"  card.IsPlaceholder={card.IsPlaceholder}");
        Dbg($"  card.Path=\"{card.Path}\"");
        Dbg($"  targetStyle={targetStyle}");
        Dbg($"  _styleService is {(_styleService == null ? "NULL" : "not null")}");
        Dbg($"  _styleService.IsAvailable={_styleService?.IsAvailable}");
        Dbg($"  _apiClient.IsConfigured={_apiClient.IsConfigured}");

        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path))
        {
            Dbg("  EARLY RETURN: placeholder or empty path");
            return;
        }

        if (_styleService == null || !_styleService.IsAvailable)
        {
            Dbg("  EARLY RETURN: service null or not available");
            StatusMessage = "⚠️ AI provider not configured.";
            ErrorMessage = "AI Provider Not Configured\n\nSet a Replicate or Stability AI key in your server's Admin → Settings page.";
            return;
        }

        // ── Ensure the card is identified against Scryfall ──────────
        if (string.IsNullOrEmpty(card.ScryfallName) && ownerWindow != null)
        {
            // Try fuzzy match first (catches typos, partial names)
            var rawFileName = Path.GetFileNameWithoutExtension(card.Path);
            var cleanedName = Views.CardIdentifyWindow.CleanCardFileName(rawFileName);
            Dbg($"  No ScryfallName — trying auto-match for \"{cleanedName}\"...");
            try
            {
                var autoMatch = await _scryfall.FuzzyLookupAsync(cleanedName);
                if (autoMatch != null && autoMatch.Name.Equals(cleanedName, StringComparison.OrdinalIgnoreCase))
                {
                    card.ScryfallName = autoMatch.Name;
                    Dbg($"  Auto-matched: {card.ScryfallName}");
                }
            }
            catch { /* fuzzy lookup failed — fall through to dialog */ }

            // Auto-match failed → show identify dialog
            if (string.IsNullOrEmpty(card.ScryfallName))
            {
                Dbg("  No auto-match — showing identify dialog...");
                var identifyWindow = new Views.CardIdentifyWindow(_scryfall, rawFileName);
                var identifyResult = await identifyWindow.ShowDialog<bool?>(ownerWindow);
                if (identifyResult == true && identifyWindow.ConfirmedName != null)
                {
                    card.ScryfallName = identifyWindow.ConfirmedName;
                    Dbg($"  Identified as: {card.ScryfallName}");
                }
                else
                {
                    Dbg($"  Identification skipped");
                    StatusMessage = "Style change cancelled — card not identified.";
                    return;
                }
            }
        }

        // Now we have a confirmed name — use it for the AI prompt
        var autoName = !string.IsNullOrEmpty(card.ScryfallName) ? card.ScryfallName : card.DisplayName;
        Dbg($"  Using name: {autoName}");

        var styleName = targetStyle switch
        {
            FrameStyle.Modern => "Extended Art",
            FrameStyle.ExtendedArt => "Borderless",
            FrameStyle.FullArt => "Full Art",
            FrameStyle.Standard => "Standard",
            _ => targetStyle.ToString(),
        };

        var displayAs = !string.IsNullOrEmpty(card.ScryfallName) ? card.ScryfallName : card.DisplayName;
        StatusMessage = $"Changing {displayAs} to {styleName}...";
        BusyMessage = $"AI Style Change\n{displayAs} → {styleName}";
        Dbg($"  Set BusyMessage, calling ChangeStyleAsync...");

        try
        {
            var progress = new Progress<string>(msg => {
                BusyMessage = $"AI Style Change\n{msg}";
                Dbg($"  Progress callback: {msg}");
            });

            var result = await _styleService.ChangeStyleAsync(card.Path, autoName, targetStyle, progress);

            Dbg($"  result.Success={result.Success} Error={result.Error}");
            if (!result.Success)
            {
                Dbg($"  FAIL: {result.Error}");
                StatusMessage = $"❌ Style change failed.";
                ErrorMessage = $"Style Change Failed\n\n{result.Error}";
                return;
            }

            StatusMessage = result.CreditsRemaining.HasValue
                ? $"Changed {displayAs} to {styleName} ✓  ({result.CreditsRemaining} credits remaining)"
                : $"Changed {displayAs} to {styleName} ✓";
        }
        catch (Exception ex)
        {
            Dbg($"  EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            StatusMessage = $"❌ Style change error.";
            ErrorMessage = $"Style Change Error\n\n{ex.Message}";
            return;
        }
        finally
        {
            BusyMessage = null;
        }

        _renderer.ClearCache();

        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
        await RefreshPreviewAsync();
        Dbg("  === DONE ===");
    }

    /// <summary>
    /// Reverts a card back to its cached original style.
    /// </summary>
    public async Task RevertCardStyleAsync(EditableCard card)
    {
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;

        if (CardStyleService.RevertStyle(card.Path))
        {
            StatusMessage = $"Reverted {card.DisplayName} to original style ✓";
            _renderer.ClearCache();
            card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
            await RefreshPreviewAsync();
        }
        else
        {
            StatusMessage = "No style backup found for this card.";
        }
    }

    /// <summary>
    /// Loads a .CUBE LUT file for color grading.
    /// </summary>
    [RelayCommand]
    private void LoadCubeLut(string path)
    {
        try
        {
            _activeLut = CubeLut.Load(path);
            CubeLutPath = path;
            CubeLutName = string.IsNullOrEmpty(_activeLut.Title)
                ? Path.GetFileNameWithoutExtension(path)
                : _activeLut.Title;
            StatusMessage = $"Loaded color LUT: {CubeLutName}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load .CUBE file: {ex.Message}";
            _activeLut = null;
            CubeLutName = "None";
        }
    }

    [RelayCommand]
    private void ClearCubeLut()
    {
        _activeLut = null;
        CubeLutPath = null;
        CubeLutName = "None";
        StatusMessage = "Color LUT cleared";
    }

    /// <summary>The active .CUBE LUT for color grading, or null if none loaded.</summary>
    public CubeLut? ActiveLut => _activeLut;

    // ─── Printer Color Calibration ──────────────────────────

    [RelayCommand]
    private async Task GenerateCalibrationChart()
    {
        try
        {
            CalibrationStatus = "Generating calibration chart...";
            var calibration = new PrinterCalibrationService();

            var (chart, reference) = await Task.Run(() =>
            {
                return calibration.GenerateChart(Dpi > 0 ? Dpi : 600);
            });

            var chartPath = PrinterCalibrationService.ChartImagePath;
            var refPath = PrinterCalibrationService.ChartReferencePath;

            await Task.Run(() =>
            {
                chart.SaveAsPng(chartPath);
                PrinterCalibrationService.SaveReference(reference, refPath);
            });

            chart.Dispose();
            HasCalibrationChart = true;
            CalibrationStatus = $"Chart saved ({reference.Patches.Count} patches). Print it, scan the result, then load the scan.";
            StatusMessage = $"Calibration chart saved to: {chartPath}";

            // Open Finder so user can see the file (macOS) or Explorer (Windows)
            var calFolder = PrinterCalibrationService.GetCalibrationFolder();
            try
            {
                if (OperatingSystem.IsMacOS())
                    System.Diagnostics.Process.Start("open", new[] { calFolder });
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = calFolder,
                        UseShellExecute = true
                    });
            }
            catch { /* not critical */ }
        }
        catch (Exception ex)
        {
            CalibrationStatus = $"Error: {ex.Message}";
            StatusMessage = $"Calibration chart error: {ex.Message}";
        }
    }

    public async Task AnalyzeCalibrationScanAsync(string scanPath)
    {
        try
        {
            var refPath = PrinterCalibrationService.ChartReferencePath;
            if (!File.Exists(refPath))
            {
                CalibrationStatus = "No chart reference found. Generate a chart first.";
                return;
            }

            CalibrationStatus = "Analyzing scan...";
            BusyMessage = "Analyzing calibration scan\nDetecting patches and computing correction...";
            var calibration = new PrinterCalibrationService();
            var cubePath = PrinterCalibrationService.GeneratedCubePath;

            var summary = await Task.Run(() =>
            {
                return calibration.AnalyzeScanAndGenerateCube(scanPath, refPath, cubePath);
            });

            // Load the generated LUT
            LoadCubeLut(cubePath);
            CalibrationStatus = summary;
            StatusMessage = $"Printer calibration LUT generated and loaded ✓";
        }
        catch (Exception ex)
        {
            CalibrationStatus = $"Analysis failed: {ex.Message}";
            StatusMessage = $"Calibration error: {ex.Message}";
        }
        finally
        {
            BusyMessage = null;
        }
    }

    /// <summary>Swap two card slots and refresh the preview.</summary>
    public async Task SwapSlotsAsync(int idxA, int idxB)
    {
        if (idxA < 0 || idxA >= EditableCards.Count) return;
        if (idxB < 0 || idxB >= EditableCards.Count) return;
        if (idxA == idxB) return;

        // Swap
        var temp = EditableCards[idxA];
        EditableCards[idxA] = EditableCards[idxB];
        EditableCards[idxB] = temp;

        OnPropertyChanged(nameof(EditableCards));
        PadToFullPages();
        await RefreshPreviewAsync();
    }

    /// <summary>Insert a card at a position, shifting others, and refresh the preview.</summary>
    public async Task InsertSlotAsync(int fromSlot, int toSlot, bool before)
    {
        if (fromSlot < 0 || fromSlot >= EditableCards.Count) return;
        if (toSlot < 0 || toSlot >= EditableCards.Count) return;
        if (fromSlot == toSlot) return;

        // Save the dragged card reference BEFORE any modifications
        var draggedCard = EditableCards[fromSlot];

        // Replace source with placeholder
        EditableCards[fromSlot] = EditableCard.CreatePlaceholder();

        // Remove source placeholder
        EditableCards.RemoveAt(fromSlot);

        // Recalculate target position after removal shifted indices
        if (fromSlot < toSlot) toSlot--;
        if (!before) toSlot++;
        if (toSlot > EditableCards.Count) toSlot = EditableCards.Count;
        if (toSlot < 0) toSlot = 0;

        // Insert the dragged card at the target position
        EditableCards.Insert(toSlot, draggedCard);

        PadToFullPages();
        await RefreshPreviewAsync();
    }

    /// <summary>Places a card on another slot by swapping the two.</summary>
    public async Task PlaceOnSlotAsync(int fromSlot, int toSlot)
    {
        await SwapSlotsAsync(fromSlot, toSlot);
    }

    /// <summary>Clear drop indicators on all cells.</summary>
    public void ClearAllDropIndicators()
    {
        foreach (var overlay in CardSlotOverlays)
            overlay.ClearIndicators();
    }

    /// <summary>Navigate to a different page during drag, expanding the grid so the page exists.</summary>
    public async Task NavigatePageDuringDragAsync(int newPageIndex)
    {
        if (newPageIndex < 0 || newPageIndex >= PreviewPageCount) return;
        if (newPageIndex == PreviewPageIndex) return;
        int per = _slotsPerPage;
        // Ensure grid is expanded so the target page exists
        int targetEnd = (newPageIndex + 1) * per;
        while (EditableCards.Count < targetEnd)
            EditableCards.Add(EditableCard.CreatePlaceholder());
        PreviewPageIndex = newPageIndex;
        await RefreshPreviewAsync();
    }
}
