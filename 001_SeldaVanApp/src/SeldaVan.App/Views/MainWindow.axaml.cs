using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SeldaVan.App.ViewModels;
using SeldaVan.Core.Services;

namespace SeldaVan.App.Views;

public partial class MainWindow : Window
{
    private static readonly string _sessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");

    // --- Drag ghost / slot hit-testing methods ---

    private void ShowDragGhost(CardSlotOverlay slot)
    {
        var ghost = this.FindControl<Border>("DragGhost");
        var image = this.FindControl<Image>("DragGhostImage");
        if (ghost is null || image is null)
            return;

        // Set the image from the card's thumbnail
        var thumbData = slot.Card?.ThumbnailData;
        if (thumbData is { Length: > 0 })
        {
            using var stream = new MemoryStream(thumbData);
            image.Source = new Bitmap(stream);
        }

        ghost.IsVisible = true;
    }

    private void UpdateDragGhostPosition(PointerEventArgs e)
    {
        var ghost = this.FindControl<Border>("DragGhost");
        var previewPanel = this.FindControl<Panel>("PreviewPanel");
        if (ghost is null || previewPanel is null) return;

        var posInPanel = e.GetPosition(previewPanel);
        var left = posInPanel.X - 35;
        var top = posInPanel.Y - 49;

        Canvas.SetLeft(ghost, left);
        Canvas.SetTop(ghost, top);
    }

    private void HideDragGhost()
    {
        var ghost = this.FindControl<Border>("DragGhost");
        if (ghost is not null)
            ghost.IsVisible = false;
    }

    private CardSlotOverlay? HitTestSlot(PointerEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return null;

        var viewbox = this.FindControl<Viewbox>("OverlayViewbox");
        if (viewbox is null || viewbox.Bounds.Width < 1)
            return null;

        var posInViewbox = e.GetPosition(viewbox);
        var scale = viewbox.Bounds.Width / vm.OverlayPageWidth;
        var scaleY = viewbox.Bounds.Height / vm.OverlayPageHeight;

        // Convert back to page-point coordinates
        var pageX = posInViewbox.X / scale;
        var pageY = posInViewbox.Y / scaleY;

        // Hit test all slots (not just current page)
        foreach (var slot in vm.CardSlotOverlays)
        {
            if (pageX >= slot.X && pageX <= slot.X + slot.Width &&
                pageY >= slot.Y && pageY <= slot.Y + slot.Height)
            {
                return slot;
            }
        }

        return null;
    }

    private DropMode DetermineDropMode(PointerEventArgs e, CardSlotOverlay slot)
    {
        if (DataContext is not MainViewModel vm)
            return DropMode.Swap;

        var viewbox = this.FindControl<Viewbox>("OverlayViewbox");
        if (viewbox is null || viewbox.Bounds.Width < 1)
            return DropMode.Swap;

        var posInViewbox = e.GetPosition(viewbox);
        var scale = viewbox.Bounds.Width / vm.OverlayPageWidth;

        // Position within the slot as a fraction (0.0 = left edge, 1.0 = right edge)
        var slotPixelLeft = slot.X * scale;
        var slotPixelWidth = slot.Width * scale;
        var xInSlot = posInViewbox.X - slotPixelLeft;
        var fraction = xInSlot / slotPixelWidth;

        if (fraction < EdgeZonePercent)
            return DropMode.InsertBefore;
        if (fraction > (1.0 - EdgeZonePercent))
            return DropMode.InsertAfter;
        return DropMode.Swap;
    }

    private void ClearDragState()
    {
        HideDragGhost();

        DetachWindowHandlers();

        var wasDragging = _isDragging;

        _draggedSlot = null;
        _currentTargetSlot = null;
        _currentDropMode = DropMode.None;
        _isDragging = false;
        _dragInitPending = false;
        _lastEdgeNavTime = DateTime.MinValue;
        _edgeNavInProgress = false;

        // Clear drop indicators on all slots (not just current page)
        if (DataContext is MainViewModel vm)
        {
            vm.ClearAllDropIndicators();

            // End drag session: restore to full pages and rebuild.
            if (wasDragging && vm.IsDraggingCard)
            {
                vm.IsDraggingCard = false;
                vm.PadToFullPages();
                vm.RebuildOverlaysOnly();
            }
        }
    }

    // --- Import tab handlers ---

    private void OnImportTabDecklist(object? sender, RoutedEventArgs e)
    {
        var decklistTab = this.FindControl<Grid>("ImportTabDecklist");
        var filesTab = this.FindControl<StackPanel>("ImportTabFiles");
        var actionBtn = this.FindControl<Button>("ImportActionButton");
        if (decklistTab is not null) decklistTab.IsVisible = true;
        if (filesTab is not null) filesTab.IsVisible = false;
        if (actionBtn is not null) actionBtn.IsVisible = true;
    }

    private void OnImportTabFiles(object? sender, RoutedEventArgs e)
    {
        var decklistTab = this.FindControl<Grid>("ImportTabDecklist");
        var filesTab = this.FindControl<StackPanel>("ImportTabFiles");
        var actionBtn = this.FindControl<Button>("ImportActionButton");
        if (decklistTab is not null) decklistTab.IsVisible = false;
        if (filesTab is not null) filesTab.IsVisible = true;
        if (actionBtn is not null) actionBtn.IsVisible = false;
    }

    private async void OnImportOpenFolder(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Card Image Folder",
            AllowMultiple = false
        });

        if (result.Count > 0)
        {
            vm.CardFolderPath = result[0].Path.LocalPath;
            await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        }
    }

    private async void OnImportSelectImages(object? sender, RoutedEventArgs e)
    {
        await PickAndImportFilesAsync();
    }

    private async void OnDropZoneClicked(object? sender, PointerPressedEventArgs e)
    {
        await PickAndImportFilesAsync();
    }

    private async System.Threading.Tasks.Task PickAndImportFilesAsync()
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Card Images",
            AllowMultiple = true,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Card Images") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" } },
                new("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (result.Count == 0)
            return;

        var folderPath = Path.Combine(Path.GetTempPath(), "SeldaVan", $"Dropped_{_sessionId}");
        Directory.CreateDirectory(folderPath);

        foreach (var file in result)
        {
            var sourcePath = file.Path?.LocalPath;
            if (sourcePath is not null && File.Exists(sourcePath))
            {
                var fileName = Path.GetFileName(sourcePath);
                var destPath = Path.Combine(folderPath, fileName);
                File.Copy(sourcePath, destPath, overwrite: true);
            }
        }

        vm.CardFolderPath = folderPath;
        await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
    }

    private async void OnSelectFolder(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Card Image Folder",
            AllowMultiple = false
        });

        if (result.Count > 0)
        {
            vm.CardFolderPath = result[0].Path.LocalPath;
            await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        }
    }

    private async void OnSelectBack(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Card Back Image",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Images") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" } },
                new("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (result.Count > 0)
        {
            vm.BackImagePath = result[0].Path.LocalPath;
            vm.StatusMessage = $"Card back: {Path.GetFileName(vm.BackImagePath)}";
        }
    }

    private async void OnLoadCube(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Color LUT (.CUBE)",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("CUBE LUT") { Patterns = new[] { "*.cube", "*.CUBE" } },
                new("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (result.Count > 0)
        {
            vm.LoadCubeLutCommand.Execute(result[0].Path.LocalPath);
        }
    }

    private async void OnBrowseOutputFolder(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Default Output Folder",
            AllowMultiple = false
        });

        if (result.Count > 0)
        {
            var path = result[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                vm.OutputFolderPath = path;
                vm.StatusMessage = $"Output folder set to: {path}";
            }
        }
    }

    private async void OnLoadCalibrationScan(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Scanned Calibration Chart",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Images") { Patterns = new[] { "*.png", "*.tiff", "*.tif", "*.jpg", "*.jpeg", "*.bmp" } },
                new("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (result.Count > 0)
        {
            var path = result[0].TryGetLocalPath();
            if (!string.IsNullOrEmpty(path))
            {
                await vm.AnalyzeCalibrationScanAsync(path);
            }
        }
    }

    private static void CleanupOldDropDirectories()
    {
        try
        {
            var tempRoot = Path.Combine(Path.GetTempPath(), "SeldaVan");
            if (!Directory.Exists(tempRoot))
                return;

            var keepDir = $"Dropped_{_sessionId}";
            foreach (var dir in Directory.GetDirectories(tempRoot, "Dropped*"))
            {
                if (Path.GetFileName(dir) == keepDir)
                    continue;
                try { Directory.Delete(dir, recursive: true); } catch { }
            }
        }
        catch { }
    }

    private void OnFileDragOver(object? sender, DragEventArgs e)
    {
        if (_isDragging)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        if (e.Data.Contains(DataFormats.Files))
            e.DragEffects = DragDropEffects.Copy;
        else
            e.DragEffects = DragDropEffects.None;
    }

    private async void OnFileDrop(object? sender, DragEventArgs e)
    {
        if (_isDragging)
            return;

        if (this.DataContext is not MainViewModel vm)
            return;

        var files = e.Data.GetFiles()?.ToList();
        if (files is null || files.Count == 0)
            return;

        var firstPath = files[0].Path?.LocalPath;
        if (firstPath is null)
            return;

        if (Directory.Exists(firstPath))
        {
            vm.CardFolderPath = firstPath;
            await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
        }
        else if (File.Exists(firstPath))
        {
            var supportedExts = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tiff" };
            var ext = Path.GetExtension(firstPath).ToLowerInvariant();
            if (supportedExts.Contains(ext))
            {
                var folderPath = Path.Combine(Path.GetTempPath(), "SeldaVan", $"Dropped_{_sessionId}");
                Directory.CreateDirectory(folderPath);

                foreach (var file in files)
                {
                    var srcPath = file.Path?.LocalPath;
                    if (srcPath is not null && File.Exists(srcPath))
                    {
                        var fileName = Path.GetFileName(srcPath);
                        var destPath = Path.Combine(folderPath, fileName);
                        File.Copy(srcPath, destPath, overwrite: true);
                    }
                }

                vm.CardFolderPath = folderPath;
                await vm.LoadCardsFromFolderCommand.ExecuteAsync(null);
            }
        }
    }

    private async void OnOpenLicense(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var dialog = new LicenseWindow(vm.License);
        await dialog.ShowDialog(this);

        if (dialog.Changed)
            vm.RefreshLicenseStatus();
    }

    // ── Save / Load Deck ────────────────────────────────────

    private async void OnSaveDeck(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        if (!vm.HasCards)
            return;

        var result = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save Deck",
            SuggestedFileName = "deck.xml",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("SeldaVan Deck XML")
                {
                    Patterns = new[] { "*.xml" }
                }
            },
            DefaultExtension = "xml"
        });

        if (result is null)
            return;

        try
        {
            var editableCards = vm.EditableCards
                .Where(c => c.IsReal)
                .Select(c => (c.ScryfallName ?? c.DisplayName, c.TypeLine, c.IsDoubleFaced));

            DeckFileService.SaveDeck(
                result.Path.LocalPath,
                Path.GetFileNameWithoutExtension(result.Name),
                vm.CardFolderPath,
                editableCards);

            vm.StatusMessage = $"Deck saved to {result.Name}";
        }
        catch (Exception ex)
        {
            vm.StatusMessage = $"Failed to save deck: {ex.Message}";
        }
    }

    private async void OnLoadDeck(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is not MainViewModel vm)
            return;

        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Load Deck",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Deck XML") { Patterns = new[] { "*.xml" } },
                new("All Files") { Patterns = new[] { "*.*" } }
            }
        });

        if (result.Count == 0)
            return;

        var loadResult = DeckFileService.LoadDeck(result[0].Path.LocalPath);

        if (!loadResult.Success)
        {
            vm.StatusMessage = loadResult.Error ?? "Failed to load deck.";
            return;
        }

        // Populate the decklist text and switch to import panel
        vm.DecklistText = loadResult.DecklistText;
        vm.ShowImportPanel = true;
        vm.StatusMessage = $"Loaded deck \"{loadResult.DeckName}\" — {loadResult.Cards.Count} unique cards. Click Import to download.";
    }
}
