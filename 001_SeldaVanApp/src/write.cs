using CommunityToolkit.Mvvm.Input;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaVan.App.ViewModels;

public partial class MainViewModel
{
    [RelayCommand]
    private void SaveTemplate()
    {
        var name = NewTemplateName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusMessage = "Enter a template name first.";
            return;
        }

        var template = BuildTemplate(name);
        _templates.SaveTemplate(template);
        RefreshTemplateList();

        SelectedTemplate = Templates.FirstOrDefault(t => t.Name == name);
        NewTemplateName = "";
        StatusMessage = $"Template \"{name}\" saved";
    }

    [RelayCommand]
    private void DeleteTemplate()
    {
        if (SelectedTemplate == null || SelectedTemplate.IsBuiltIn)
        {
            StatusMessage = "Cannot delete a built-in template.";
            return;
        }

        var name = SelectedTemplate.Name;
        _templates.DeleteTemplate(name);
        RefreshTemplateList();
        StatusMessage = $"Template \"{name}\" deleted";
    }

    private void RefreshTemplateList()
    {
        Templates.Clear();
        foreach (var t in _templates.GetAllTemplates())
            Templates.Add(t);
    }

    // ── Paging ─────────────────────────────────────────────────────────────

    public string PreviewPageLabel => PreviewPageCount > 1
        ? $"Page {PreviewPageIndex + 1} of {PreviewPageCount}"
        : "";

    public bool CanGoNextPage => PreviewPageIndex < PreviewPageCount - 1;
    public bool CanGoPreviousPage => PreviewPageIndex > 0;

    // ── Computed Properties ────────────────────────────────────────────────

    public bool IsBusy => !string.IsNullOrEmpty(BusyMessage);
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    [RelayCommand] private void DismissError() => ErrorMessage = null;

    [RelayCommand]
    private void SetStandardMode()
    {
        Layout = _lastStandardLayout;
        UseSilhouette = false;
        StatusMessage = "Switched to Standard print mode";
    }

    [RelayCommand]
    private void SetSilhouetteMode()
    {
        Layout = PaperSize switch
        {
            Core.Enums.PaperSize.A4Portrait => LayoutStyle.A4Print,
            Core.Enums.PaperSize.UsLegalPortrait => LayoutStyle.LetterPrint,
            _ => LayoutStyle.A3Print
        };
        StatusMessage = "Switched to Silhouette cutting mode";
    }

    public bool ShowDpiWarning => Dpi >= 900;

    public string DpiWarningText
    {
        get
        {
            if (Dpi < 900) return "";
            double pageWidthIn = PageWidthMM / 25.4;
            double pageHeightIn = PageHeightMM / 25.4;
            double mbPerPage = (pageWidthIn * Dpi) * (pageHeightIn * Dpi) * 3 / (1024 * 1024);
            return $"~{mbPerPage:F0} MB per page at {Dpi} DPI. A 9-page deck would be ~{mbPerPage * 9:F0} MB.";
        }
    }

    private async Task DebouncedRefresh()
    {
        _previewCts?.Cancel();
        _previewCts = new System.Threading.CancellationTokenSource();
        try
        {
            await Task.Delay(150, _previewCts.Token);
            await RefreshPreviewAsync();
        }
        catch (TaskCanceledException) { }
    }

    private void ApplyPaperSize(PaperSize size)
    {
        var dims = size switch
        {
            Core.Enums.PaperSize.UsLetterPortrait => (215.9, 279.4),
            Core.Enums.PaperSize.A4Portrait => (210.0, 297.0),
            Core.Enums.PaperSize.UsLegalPortrait => (215.9, 355.6),
            Core.Enums.PaperSize.A3Landscape => (297.0, 420.0),
            Core.Enums.PaperSize.TabloidLandscape => (279.4, 431.8),
            _ => (PageWidthMM, PageHeightMM)
        };
        PageWidthMM = dims.Item1;
        PageHeightMM = dims.Item2;
    }

    public LayoutConfig BuildConfig()
    {
        return new LayoutConfig
        {
            Layout = Layout,
            PaperSize = PaperSize,
            PageWidthMM = PageWidthMM,
            PageHeightMM = PageHeightMM,
            Dpi = Dpi,
            CustomRows = CustomRows,
            CustomCols = CustomCols,
            CardWidthMM = CardWidthMM,
            CardHeightMM = CardHeightMM,
            InputBleedMM = InputBleedMM,
            CornerRadiusMM = CornerRadiusMM,
            CardGapMM = CardGapMM,
            CropBleedMM = CropBleedMM,
            MarginMode = MarginMode,
            MarginTopMM = MarginTopMM,
            MarginBottomMM = MarginBottomMM,
            MarginLeftMM = MarginLeftMM,
            MarginRightMM = MarginRightMM,
            GuidesStyle = GuidesStyle,
            GuidesWidthMM = GuidesWidthMM,
            GuidesColorA = GuidesColor,
            Brightness = Brightness,
            Contrast = Contrast,
            Saturation = Saturation,
            Gamma = Gamma,
            Whitepoint = Whitepoint,
            Blackpoint = Blackpoint,
            BackFlipMode = BackFlipMode,
            BackOffsetXmm = BackOffsetXmm,
            BackOffsetYmm = BackOffsetYmm,
            BackRotationDeg = BackRotationDeg,
            UseSilhouette = UseSilhouette,
            ExportMode = ExportMode,
            ShowPageInfo = ShowPageInfo,
        };
    }

    public void RebuildOverlaysOnly()
    {
        try
        {
            var config = BuildConfig();
            var (_, _, slotsPerPage) = config.GetGridDimensions();
            SlotsPerPage = slotsPerPage;

            var pageCount = Math.Max(1, (int)Math.Ceiling((double)EditableCards.Count / slotsPerPage));
            if (IsDraggingCard) pageCount++;
            if (previewPageIndex >= pageCount) previewPageIndex = pageCount - 1;
            if (previewPageIndex < 0) previewPageIndex = 0;
            PreviewPageCount = pageCount;
            OnPropertyChanged(nameof(PreviewPageIndex));
            OnPropertyChanged(nameof(PreviewPageLabel));
            OnPropertyChanged(nameof(CanGoNextPage));
            OnPropertyChanged(nameof(CanGoPreviousPage));

            var pageSlots = EditableCards.Skip(PreviewPageIndex * slotsPerPage).Take(slotsPerPage).ToList();

            var slots = _layout.CalculateSlots(config, IsBackPreview);
            CardSlotOverlays.Clear();

            OverlayPageWidth = config.EffectivePageWidthMM;
            OverlayPageHeight = config.EffectivePageHeightMM;

            if (!IsBackPreview)
            {
                double mmPerPixel = 25.4 / config.Dpi;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (slot.IsExcluded) continue;
                    var editCard = i < pageSlots.Count ? pageSlots[i] : null;
                    CardSlotOverlays.Add(new CardSlotOverlay
                    {
                        X = slot.X * mmPerPixel,
                        Y = slot.Y * mmPerPixel,
                        Width = slot.Width * mmPerPixel,
                        Height = slot.Height * mmPerPixel,
                        PageSlotIndex = i,
                        GlobalSlotIndex = PreviewPageIndex * slotsPerPage + i,
                        Card = editCard
                    });
                }
            }
        }
        catch { }
    }

    [RelayCommand]
    private async Task RefreshPreviewAsync()
    {
        try
        {
            var config = BuildConfig();
            var (rows, cols, slotsPerPage) = config.GetGridDimensions();
            var gridW = cols * config.EffectiveCardWidthMM;
            var gridH = rows * config.EffectiveCardHeightMM;
            PageDimensionText = $"{config.EffectivePageWidthMM:F0}×{config.EffectivePageHeightMM:F0}mm · {config.Dpi} DPI · Card:{config.CardWidthMM:F0}×{config.CardHeightMM:F0} Grid:{gridW:F0}×{gridH:F0} Sil:{config.UseSilhouette}";

            SlotsPerPage = slotsPerPage;

            var pageCount = Math.Max(1, (int)Math.Ceiling((double)EditableCards.Count / slotsPerPage));
            if (IsDraggingCard) pageCount++;
            if (previewPageIndex >= pageCount) previewPageIndex = pageCount - 1;
            if (previewPageIndex < 0) previewPageIndex = 0;
            PreviewPageCount = pageCount;
            OnPropertyChanged(nameof(PreviewPageIndex));
            OnPropertyChanged(nameof(PreviewPageLabel));
            OnPropertyChanged(nameof(CanGoNextPage));
            OnPropertyChanged(nameof(CanGoPreviousPage));

            var pageSlots = EditableCards.Skip(PreviewPageIndex * slotsPerPage).Take(slotsPerPage).ToList();

            List<CardEntry> frontsToShow;
            if (IsBackPreview)
            {
                CardEntry? defaultBack = null;
                if (!string.IsNullOrEmpty(BackImagePath) && System.IO.File.Exists(BackImagePath))
                    defaultBack = new CardEntry { Path = BackImagePath };

                frontsToShow = pageSlots.Select(ec =>
                    ec.IsPlaceholder ? new CardEntry() :
                    ec.Back != null ? ec.Back :
                    ec.Front.CustomBack ?? defaultBack ?? new CardEntry()
                ).ToList();
            }
            else
            {
                frontsToShow = pageSlots.Select(ec => ec.IsPlaceholder ? new CardEntry() : ec.Front).ToList();
            }

            var slots = _layout.CalculateSlots(config, IsBackPreview);
            for (int i = 0; i < slots.Count && i < frontsToShow.Count; i++)
            {
                slots[i].Card = frontsToShow[i];
                if (i < pageSlots.Count && pageSlots[i].IsReal)
                    slots[i].RotationDegrees += pageSlots[i].Rotation;
            }

            int previewDpi = 150;
            var imageBytes = await _renderer.RenderPreviewAsync(config, slots, IsBackPreview, previewDpi);
            PreviewData = imageBytes;

            CardSlotOverlays.Clear();
            OverlayPageWidth = config.EffectivePageWidthMM;
            OverlayPageHeight = config.EffectivePageHeightMM;
            if (!IsBackPreview)
            {
                double mmPerPixel = 25.4 / config.Dpi;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (slot.IsExcluded) continue;
                    var editCard = i < pageSlots.Count ? pageSlots[i] : null;
                    CardSlotOverlays.Add(new CardSlotOverlay
                    {
                        X = slot.X * mmPerPixel,
                        Y = slot.Y * mmPerPixel,
                        Width = slot.Width * mmPerPixel,
                        Height = slot.Height * mmPerPixel,
                        PageSlotIndex = i,
                        GlobalSlotIndex = PreviewPageIndex * slotsPerPage + i,
                        Card = editCard
                    });
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Preview error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void TogglePreviewSide()
    {
        IsBackPreview = !IsBackPreview;
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CanGoNextPage)
            PreviewPageIndex++;
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CanGoPreviousPage)
            PreviewPageIndex--;
    }

    [RelayCommand]
    private void ToggleImportPanel()
    {
        ShowImportPanel = !ShowImportPanel;
    }

    [RelayCommand]
    private async Task LoadCardsFromFolderAsync()
    {
        await LoadCardsFromFolderCoreAsync(false);
    }

    private async Task LoadCardsFromFolderCoreAsync(bool fromScryfall)
    {
        if (string.IsNullOrEmpty(CardFolderPath)) return;
        var folderName = System.IO.Path.GetFileName(CardFolderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        StatusMessage = $"Scanning {folderName}...";
        BusyMessage = $"Loading cards\n{folderName}";
        await Task.Delay(1);
        ScanResult = _scanner.ScanDirectory(CardFolderPath);
        HasCards = ScanResult.TotalCards > 0;

        if (!HasCards)
        {
            StatusMessage = $"No card images found in {folderName}";
            BusyMessage = null;
            return;
        }

        if (EditableCards.Any(c => c.IsReal))
        {
            var typeMeta = ReadCardMetadata(CardFolderPath);

            var existingPaths = new HashSet<string>(
                EditableCards.Where(c => c.IsReal).Select(c => c.Path),
                StringComparer.OrdinalIgnoreCase);

            var existingCounts = EditableCards
                .Where(c => c.IsReal)
                .GroupBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            while (EditableCards.Count > 0 && EditableCards[^1].IsPlaceholder)
                EditableCards.RemoveAt(EditableCards.Count - 1);
            int added = 0, skipped = 0;
            var newPaths = new List<string>();

            foreach (var card in ScanResult.FrontCards)
            {
                if (existingPaths.Contains(card.Path)) { skipped += card.Quantity; continue; }
                var cardName = ParseCardName(card.Path);
                var existingQty = existingCounts.GetValueOrDefault(cardName, 0);
                int toAdd = Math.Max(0, card.Quantity - existingQty);
                if (toAdd == 0) { skipped += card.Quantity; continue; }
                existingCounts[cardName] = existingQty + toAdd;
                var thumb = await GenerateThumbnailAsync(card.Path);
                if (!string.IsNullOrEmpty(card.Path)) newPaths.Add(card.Path);
                if (card.CustomBack is { Path: not null and not "" }) newPaths.Add(card.CustomBack.Path);
                var sName = fromScryfall ? cardName : null;
                typeMeta.TryGetValue(cardName, out var typeLine);
                for (int i = 0; i < toAdd; i++)
                    EditableCards.Add(new EditableCard { Front = card, Back = card.CustomBack, ThumbnailData = thumb, ScryfallName = sName, TypeLine = typeLine });
                added += toAdd;
            }

            foreach (var pair in ScanResult.PairedCards)
            {
                if (existingPaths.Contains(pair.Front.Path)) { skipped += pair.Front.Quantity; continue; }
                var cardName = ParseCardName(pair.Front.Path);
                var existingQty = existingCounts.GetValueOrDefault(cardName, 0);
                int toAdd = Math.Max(0, pair.Front.Quantity - existingQty);
                if (toAdd == 0) { skipped += pair.Front.Quantity; continue; }
                existingCounts[cardName] = existingQty + toAdd;
                var thumb = await GenerateThumbnailAsync(pair.Front.Path);
                if (!string.IsNullOrEmpty(pair.Front.Path)) newPaths.Add(pair.Front.Path);
                if (!string.IsNullOrEmpty(pair.Back.Path)) newPaths.Add(pair.Back.Path);
                var sName = fromScryfall ? cardName : null;
                typeMeta.TryGetValue(cardName, out var typeLine);
                for (int i = 0; i < toAdd; i++)
                    EditableCards.Add(new EditableCard { Front = pair.Front, Back = pair.Back, ThumbnailData = thumb, ScryfallName = sName, TypeLine = typeLine });
                added += toAdd;
            }

            PadToFullPages();

            UpdateCardsSummary();
            HasCards = EditableCards.Any(c => c.IsReal);
            ShowCardStrip = HasCards;

            if (newPaths.Count > 0)
            {
                var cacheconfig = BuildConfig();
                var cacheProg = new Progress<BatchProgress>(p => StatusMessage = p.StatusMessage);
                await _renderer.PreCacheCardsAsync(newPaths, cacheconfig, cacheProg);
            }

            if (added > 0 && skipped > 0)
                StatusMessage = $"Added {added} new cards, {skipped} already present";
            else if (added > 0)
                StatusMessage = $"Added {added} cards from {folderName}";
            else
                StatusMessage = $"All {skipped} cards already loaded — nothing to add";

            BusyMessage = null;
            await RefreshPreviewAsync();
            return;
        }

        _renderer.ClearCache();
        StatusMessage = $"Found {ScanResult.TotalCards} cards, building thumbnails...";

        LoadedCards.Clear();
        foreach (var card in ScanResult.FrontCards)
            LoadedCards.Add(card);
        foreach (var pair in ScanResult.PairedCards)
            LoadedCards.Add(pair.Front);

        await RebuildEditableCardsAsync(fromScryfall);
        UpdateCardsSummary();

        StatusMessage = $"Caching {ScanResult.TotalCards} card images...";
        var paths = new List<string>();
        foreach (var card in ScanResult.FrontCards)
        {
            if (!string.IsNullOrEmpty(card.Path)) paths.Add(card.Path);
            if (card.CustomBack is { Path: not null and not "" }) paths.Add(card.CustomBack.Path);
        }
        foreach (var pair in ScanResult.PairedCards)
        {
            if (!string.IsNullOrEmpty(pair.Front.Path)) paths.Add(pair.Front.Path);
            if (!string.IsNullOrEmpty(pair.Back.Path)) paths.Add(pair.Back.Path);
        }
        if (!string.IsNullOrEmpty(BackImagePath) && System.IO.File.Exists(BackImagePath))
            paths.Add(BackImagePath);
        var config = BuildConfig();
        var loadProgress = new Progress<BatchProgress>(p => StatusMessage = p.StatusMessage);
        await _renderer.PreCacheCardsAsync(paths, config, loadProgress);

        StatusMessage = $"Loaded {EditableCards.Count(c => c.IsReal)} cards from {folderName}";
        BusyMessage = null;
        previewPageIndex = 0;
        ShowCardStrip = HasCards;
        await RefreshPreviewAsync();
    }

    private static string ParseCardName(string path)
    {
        var filename = System.IO.Path.GetFileNameWithoutExtension(path);
        var underscoreIdx = filename.IndexOf('_');
        return (underscoreIdx >= 0 && underscoreIdx < 5) ? filename[(underscoreIdx + 1)..] : filename;
    }

    private static Dictionary<string, string> ReadCardMetadata(string? folderPath)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(folderPath)) return result;
        var metaPath = System.IO.Path.Combine(folderPath, "_metadata.json");
        if (!System.IO.File.Exists(metaPath)) return result;
        try
        {
            var json = System.IO.File.ReadAllText(metaPath);
            var doc = System.Text.Json.JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.TryGetProperty("TypeLine", out var tl))
                {
                    var val = tl.GetString();
                    if (val != null) result[prop.Name] = val;
                }
            }
        }
        catch { }
        return result;
    }

    private static string GetPrimaryType(string typeLine)
    {
        var part = typeLine.Split('—', '–')[0].Trim();
        if (part.Contains("Creature", StringComparison.OrdinalIgnoreCase)) return "Creature";
        if (part.Contains("Planeswalker", StringComparison.OrdinalIgnoreCase)) return "Planeswalker";
        if (part.Contains("Battle", StringComparison.OrdinalIgnoreCase)) return "Battle";
        if (part.Contains("Land", StringComparison.OrdinalIgnoreCase)) return "Land";
        if (part.Contains("Instant", StringComparison.OrdinalIgnoreCase)) return "Instant";
        if (part.Contains("Sorcery", StringComparison.OrdinalIgnoreCase)) return "Sorcery";
        if (part.Contains("Enchantment", StringComparison.OrdinalIgnoreCase)) return "Enchantment";
        if (part.Contains("Artifact", StringComparison.OrdinalIgnoreCase)) return "Artifact";
        return part;
    }

    private async Task RebuildEditableCardsAsync(bool fromScryfall = false)
    {
        EditableCards.Clear();
        if (ScanResult == null) return;

        var typeMeta = ReadCardMetadata(CardFolderPath);

        foreach (var card in ScanResult.FrontCards)
        {
            var thumb = await GenerateThumbnailAsync(card.Path);
            var cardName = ParseCardName(card.Path);
            var sName = fromScryfall ? cardName : null;
            typeMeta.TryGetValue(cardName, out var typeLine);
            for (int i = 0; i < card.Quantity; i++)
                EditableCards.Add(new EditableCard { Front = card, Back = card.CustomBack, ThumbnailData = thumb, ScryfallName = sName, TypeLine = typeLine });
        }

        foreach (var pair in ScanResult.PairedCards)
        {
            var thumb = await GenerateThumbnailAsync(pair.Front.Path);
            var cardName = ParseCardName(pair.Front.Path);
            var sName = fromScryfall ? cardName : null;
            typeMeta.TryGetValue(cardName, out var typeLine);
            for (int i = 0; i < pair.Front.Quantity; i++)
                EditableCards.Add(new EditableCard { Front = pair.Front, Back = pair.Back, ThumbnailData = thumb, ScryfallName = sName, TypeLine = typeLine });
        }
        PadToFullPages();
    }

    public void PadToFullPages()
    {
        var slotsOnPage = _slotsPerPage;
        if (slotsOnPage <= 0) return;

        // Find the last real card index.
        int lastRealIdx = -1;
        for (int i = EditableCards.Count - 1; i >= 0; i--)
        {
            if (EditableCards[i].IsReal) { lastRealIdx = i; break; }
        }

        int targetCount = lastRealIdx < 0
            ? slotsOnPage
            : ((lastRealIdx / slotsOnPage) + 1) * slotsOnPage;

        while (EditableCards.Count > targetCount)
            EditableCards.RemoveAt(EditableCards.Count - 1);
        while (EditableCards.Count < targetCount)
            EditableCards.Add(EditableCard.CreatePlaceholder());
    }

    private static async Task<byte[]?> GenerateThumbnailAsync(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            using var image = await Task.Run(() => SixLabors.ImageSharp.Image.Load(path));
            int thumbWidth = 80;
            int thumbHeight = (int)((double)image.Height / image.Width * thumbWidth);
            image.Mutate(x => x.Resize(thumbWidth, thumbHeight));
            using var ms = new System.IO.MemoryStream();
            await image.SaveAsPngAsync(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }
}
