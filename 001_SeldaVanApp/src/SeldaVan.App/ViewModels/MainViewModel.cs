using Avalonia.Media.Imaging;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.App.Services;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Helpers;
using SeldaVan.Core.Interfaces;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using SeldaVan.Core.Services.Network;
using SkiaSharp;

namespace SeldaVan.App.ViewModels;

/// <summary>
/// Main application view model — orchestrates the UI state and services.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    // ── Observable state ──

    [ObservableProperty]
    private string appVersion;

    [ObservableProperty]
    private string proServerUrl;

    [ObservableProperty]
    private string communityServerUrl;

    [ObservableProperty]
    private string? cardFolderPath;

    [ObservableProperty]
    private string? backImagePath;

    [ObservableProperty]
    private CardScanResult? scanResult;

    [ObservableProperty]
    private string cardsSummary;

    [ObservableProperty]
    private string typeBreakdown;

    [ObservableProperty]
    private bool hasCards;

    // ── Summary computation ──

    /// <summary>Compute the cards summary and type breakdown strings.</summary>
    private void UpdateCardsSummary()
    {
        var realCards = EditableCards.Count(c => c.IsReal);
        var doubleSidedCount = EditableCards.Count(c => c.IsReal && c.IsDoubleFaced);

        CardsSummary = $"{realCards} cards — {doubleSidedCount} double-sided";

        // Build type breakdown from cards that have type info
        var typedCards = EditableCards.Where(c => c.IsReal && !string.IsNullOrEmpty(c.TypeLine)).ToList();
        if (typedCards.Count == 0)
        {
            TypeBreakdown = "";
            return;
        }

        // Group by primary card type
        var typeGroups = typedCards.GroupBy(c => GetPrimaryType(c.TypeLine!))
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Sort order: Creature, Instant, Sorcery, Enchantment, Artifact, Planeswalker, Battle, Land, then others
        var sortOrder = new[] { "Creature", "Instant", "Sorcery", "Enchantment", "Artifact", "Planeswalker", "Battle", "Land" };
        var parts = new List<string>();

        foreach (var type in sortOrder)
        {
            if (typeGroups.TryGetValue(type, out var count))
            {
                parts.Add($"{count} {Pluralize(type, count)}");
                typeGroups.Remove(type);
            }
        }

        // Add remaining unknown types
        foreach (var kvp in typeGroups.OrderByDescending(g => g.Value))
        {
            parts.Add($"{kvp.Value} {Pluralize(kvp.Key, kvp.Value)}");
        }

        TypeBreakdown = string.Join(", ", parts) + " — Total: " + realCards;
    }

    private static string Pluralize(string type, int count)
    {
        if (count == 1) return type;
        // Simple English pluralization
        if (type.EndsWith("y", StringComparison.OrdinalIgnoreCase))
            return type[..^1] + "ies";
        return type + "s";
    }

    // ── Import decklist ──

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ImportDecklistAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(DecklistText)) return;

        IsImporting = true;
        ImportStatus = "Parsing decklist...";
        try
        {
            var decklist = DecklistText;

            // Check if input is a URL from a supported site
            if (_urlResolver.IsUrl(DecklistText.Trim()))
            {
                var site = _urlResolver.DetectSite(DecklistText.Trim());
                ImportStatus = site != null
                    ? $"Fetching decklist from {site}..."
                    : "Resolving URL...";

                var fetchResult = await _urlResolver.ResolveAsync(DecklistText.Trim(), ct);
                if (!fetchResult.Success)
                {
                    ImportStatus = fetchResult.Error ?? "Could not fetch decklist from URL.";
                    return;
                }

                ImportStatus = $"Fetched decklist from {fetchResult.Site}. Resolving cards...";
                decklist = fetchResult.DecklistText!;
            }

            var inputLines = decklist.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            ImportStatus = $"Parsed {inputLines.Length} lines. Looking up cards on Scryfall...";

            var cards = await _scryfall.ParseDecklistAsync(decklist, ct);
            if (cards.Count == 0)
            {
                ImportStatus = $"No cards found from {inputLines.Length} lines. Check format (e.g. '4 Lightning Bolt'). First line: \"{inputLines.FirstOrDefault()}\"";
                return;
            }

            var totalCards = cards.Sum(c => c.Quantity);
            var hasExistingCards = HasCards && EditableCards.Any(c => c.IsReal);
            var existingCount = 0;

            string downloadDir;

            // If re-importing and we already have a card folder that was a prior import,
            // append to the same folder (Scryfall cache prevents duplicate downloads)
            if (!string.IsNullOrEmpty(CardFolderPath) && HasCards &&
                CardFolderPath.Contains(Path.Combine("SeldaVan", "Downloads")))
            {
                downloadDir = CardFolderPath;
                existingCount = Directory.GetFiles(downloadDir)
                    .Where(f => !f.Contains("[Back]") && !Path.GetFileName(f).StartsWith("."))
                    .ToArray().Length;
                ImportStatus = $"Adding {totalCards} cards to existing {existingCount}...";
            }
            else
            {
                downloadDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "SeldaVan", "Downloads",
                    DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                ImportStatus = hasExistingCards
                    ? $"Downloading {totalCards} cards (will merge with existing)..."
                    : $"Found {cards.Count} unique cards ({totalCards} total). Downloading images...";
            }

            var progress = new Progress<BatchProgress>(p =>
            {
                ProgressPercent = p.Percent;
                ImportStatus = p.StatusMessage;
            });

            // Download images — done before scan so scan sees all cards
            var dlBleed = SelectedPreset?.RecommendedBleedMM ?? 3.0;
            if (dlBleed <= 0) dlBleed = 3.0;
            await _scryfall.DownloadCardsAsync(cards, downloadDir, progress: progress, ct: ct,
                cornerRadiusMM: CornerRadiusMM, bleedMM: dlBleed, existingCount: existingCount);
            AppliedBleedMM = dlBleed;
            CropBleedMM = dlBleed;

            if (hasExistingCards)
            {
                // Build a name lookup for type info from the resolved cards
                var typeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var card in cards)
                {
                    if (!string.IsNullOrEmpty(card.TypeLine))
                    {
                        typeMap[card.Name] = card.TypeLine;
                        var sanitized = string.Join("_", card.Name.Split(Path.GetInvalidFileNameChars()));
                        typeMap[sanitized] = card.TypeLine;
                    }
                }

                // Count existing copies per card name to avoid duplicates
                var existingCounts = EditableCards
                    .Where(c => c.IsReal)
                    .GroupBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

                // Run a full scan identical to "Load Folder" so pairing logic is unified
                var newScan = _scanner.ScanDirectory(downloadDir);
                // Remove placeholders that PadToFullPages added from the prior state
                // before appending new card entries — otherwise placeholders would
                // sit in the middle of EditableCards and break page boundaries.
                while (EditableCards.Count > 0 && EditableCards[^1].IsPlaceholder)
                    EditableCards.RemoveAt(EditableCards.Count - 1);

                var added = 0;
                var skipped = 0;
                var newPaths = new List<string>();

                // Append singles from the new scan, skipping copies already loaded.
                foreach (var card in newScan.FrontCards)
                {
                    var cardName = ParseCardName(card.Path);
                    var qty = card.Quantity;
                    var existing = existingCounts.GetValueOrDefault(cardName, 0);
                    var toAdd = Math.Max(0, qty - existing);
                    if (toAdd == 0)
                    {
                        skipped += qty;
                        continue;
                    }
                    existingCounts[cardName] = existing + toAdd;

                    var thumb = await GenerateThumbnailAsync(card.Path);
                    card.CropBleedMM = dlBleed;
                    if (!string.IsNullOrEmpty(card.Path)) newPaths.Add(card.Path!);

                    for (var i = 0; i < toAdd; i++)
                    {
                        EditableCards.Add(new EditableCard
                        {
                            Front = card,
                            Back = card.CustomBack,
                            ThumbnailData = thumb,
                            ScryfallName = cardName,
                            TypeLine = typeMap.GetValueOrDefault(cardName)
                        });
                        added++;
                    }
                }

                // Append paired (double-sided) cards from the new scan
                foreach (var pair in newScan.PairedCards)
                {
                    var cardName = ParseCardName(pair.Front.Path);
                    var qty = pair.Front.Quantity;
                    var existing = existingCounts.GetValueOrDefault(cardName, 0);
                    var toAdd = Math.Max(0, qty - existing);
                    if (toAdd == 0)
                    {
                        skipped += qty;
                        continue;
                    }
                    existingCounts[cardName] = existing + toAdd;

                    var thumb = await GenerateThumbnailAsync(pair.Front.Path);
                    pair.Front.CropBleedMM = dlBleed;
                    if (!string.IsNullOrEmpty(pair.Front.Path)) newPaths.Add(pair.Front.Path!);
                    if (!string.IsNullOrEmpty(pair.Back.Path)) newPaths.Add(pair.Back.Path!);

                    for (var i = 0; i < toAdd; i++)
                    {
                        EditableCards.Add(new EditableCard
                        {
                            Front = pair.Front,
                            Back = pair.Back,
                            ThumbnailData = thumb,
                            ScryfallName = cardName,
                            TypeLine = typeMap.GetValueOrDefault(cardName)
                        });
                        added++;
                    }
                }

                // Pad to full pages and refresh
                PadToFullPages();
                UpdateCardsSummary();
                HasCards = EditableCards.Any(c => c.IsReal);
                ShowCardStrip = HasCards;

                // Pre-cache the newly imported card images for smooth navigation
                if (newPaths.Count > 0)
                {
                    var config = BuildConfig();
                    var cacheProgress = new Progress<BatchProgress>(p => StatusMessage = p.StatusMessage);
                    await _renderer.PreCacheCardsAsync(newPaths, config, cacheProgress);
                }

                await RefreshPreviewAsync();
                if (added > 0 && skipped > 0)
                    ImportStatus = $"Added {added} new cards, {skipped} already present (total: {EditableCards.Count(c => c.IsReal)})";
                else if (added > 0)
                    ImportStatus = $"Added {added} cards (total: {EditableCards.Count(c => c.IsReal)})";
                else
                    ImportStatus = $"All {skipped} cards already loaded — nothing to add";
            }
            else
            {
                // Fresh import — just load the folder normally (downloads already done)
                CardFolderPath = downloadDir;
                await LoadCardsFromFolderCoreAsync(pairFaces: true);

                ImportStatus = $"Imported {cards.Count} cards successfully!";
            }
            ShowImportPanel = false;
        }
        catch (OperationCanceledException)
        {
            ImportStatus = "Import cancelled.";
        }
        catch (HttpRequestException ex)
        {
            ImportStatus = $"Network error: {ex.Message}. Check your internet connection.";
        }
        catch (Exception ex)
        {
            ImportStatus = $"Error: {ex.Message}";
        }
        finally
        {
            IsImporting = false;
        }
    }

    // ── Export ──

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExportAsync(CancellationToken ct)
    {
        if (!EditableCards.Any(c => c.IsReal))
        {
            StatusMessage = "Load cards first before exporting.";
            return;
        }

        IsProcessing = true;
        ProgressPercent = 0;
        BusyMessage = "Exporting PDF...";

        try
        {
            var config = BuildConfig();

            if (_renderer is SheetRenderer sr)
            {
                sr.SetAutoUpscaler(
                    AutoUpscaleOnExport ? _upscaler : null,
                    CardWidthMM, CardHeightMM, Dpi);
                if (AutoUpscaleOnExport)
                {
                    // Drop cached previews so export renders with the upscaler.
                    _renderer.ClearCache();
                }
            }

            // When a default back image is loaded, pass it as DefaultBack for
            // batches that need it.
            CardEntry? defaultBackEntry = null;
            if (!string.IsNullOrEmpty(BackImagePath) && File.Exists(BackImagePath))
                defaultBackEntry = new CardEntry { Path = BackImagePath };

            var batches = BuildBatchesFromEditableCards(config, defaultBackEntry);

            var outputDir = !string.IsNullOrWhiteSpace(OutputFolderPath)
                && Directory.Exists(OutputFolderPath)
                ? OutputFolderPath
                : Path.Combine(CardFolderPath ?? ".", "Output");

            var progress = new Progress<BatchProgress>(p =>
            {
                ProgressPercent = p.Percent;
                StatusMessage = p.StatusMessage;
                BusyMessage = "Exporting PDF\n" + p.StatusMessage;
            });

            var outputPath = await _export.ExportAsync(batches, config, outputDir, progress, ct);

            // Restore default preview settings — the renderer is shared with the UI.
            if (_renderer is SheetRenderer sr2)
            {
                sr2.SetAutoUpscaler(null, 63.0, 88.0, 600);
                if (!AutoUpscaleOnExport)
                    _renderer.ClearCache();
            }
            else
            {
                _renderer.ClearCache();
            }

            ProgressPercent = 100;
            StatusMessage = $"Export complete — {batches.Count} pages → {outputDir}";
            await Task.Delay(500, ct);

            if (outputPath != null && File.Exists(outputPath))
            {
                if (OperatingSystem.IsMacOS())
                {
                    var openInfo = new ProcessStartInfo("open");
                    openInfo.ArgumentList.Add(outputPath);
                    Process.Start(openInfo);
                }
                else
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = outputPath,
                        UseShellExecute = true
                    });
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Export cancelled.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsProcessing = false;
            BusyMessage = null;
        }
    }

    /// <summary>
    /// Build printable batches from the EditableCard collection.
    /// Each group of cards becomes one batch with a pair of front/back pages.
    /// Rotations from EditableCard are carried through to each batch.
    /// </summary>
    private List<PageBatch> BuildBatchesFromEditableCards(LayoutConfig config, CardEntry? defaultBack)
    {
        var perPage = config.GetGridDimensions().Item3;
        var batches = new List<PageBatch>();
        var pageNum = 1;

        for (var i = 0; i < EditableCards.Count; i += perPage)
        {
            var rowCards = EditableCards.Skip(i).Take(perPage).ToList();
            if (rowCards.All(c => c.IsPlaceholder)) continue;

            // Convert EditableCard to CardEntry, using back image if double-sided
            var frontEntries = rowCards.Select(ec => ec.IsPlaceholder ? new CardEntry() : ec.Front).ToList();
            var backEntries = rowCards.Select(ec =>
            {
                if (ec.IsPlaceholder) return new CardEntry();
                if (config.ExportMode == ExportMode.DoubleSided) return new CardEntry();
                if (ec.Back != null) return ec.Back;
                // Per-card custom back takes priority over the global default
                return ec.Front.CustomBack ?? defaultBack ?? new CardEntry();
            }).ToList();

            var rowRotations = rowCards.Select(c => c.IsPlaceholder ? 0 : c.Rotation).ToList();

            batches.Add(new PageBatch
            {
                PageNumber = pageNum++,
                FrontCards = frontEntries,
                BackCards = backEntries,
                Rotations = rowRotations
            });
        }

        return batches;
    }

    // ── Color Adjustments ──
    [RelayCommand]
    private void ResetColorAdjustments()
    {
        Brightness = 0;
        Contrast = 0;
        Saturation = 0;
        Gamma = 1.0;
        Whitepoint = 255;
        Blackpoint = 0;
    }

    // ── Update check (startup toast) ──

    /// <summary>Toast message shown when an update is available.</summary>
    public string UpdateMessage => $"SeldaVan {UpdateVersion} is available!";

    /// <summary>
    /// Check for updates and show a toast if one is available.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        var info = await SeldaVan.App.Services.UpdateCheckService.CheckAsync(
            CommunityServerUrl, "stable");

        if (info != null)
        {
            UpdateVersion = info.LatestVersion;
            UpdateDownloadUrl = info.DownloadUrl;
            UpdateChangelog = info.Changelog;
            ShowUpdateToast = true;
        }
    }

    [RelayCommand]
    private void DismissUpdateToast()
    {
        ShowUpdateToast = false;
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        if (string.IsNullOrEmpty(UpdateDownloadUrl)) return;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                var openInfo = new System.Diagnostics.ProcessStartInfo("open");
                openInfo.ArgumentList.Add(UpdateDownloadUrl);
                System.Diagnostics.Process.Start(openInfo);
            }
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = UpdateDownloadUrl,
                    UseShellExecute = true
                });
        }
        catch { }
        ShowUpdateToast = false;
    }
}
