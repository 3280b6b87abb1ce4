using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using Avalonia.Media.Imaging;

using System.ComponentModel;
using System.IO;
using System.Linq;
using WindowClosingEventArgs = Avalonia.Controls.WindowClosingEventArgs;
using System.Threading.Tasks;
using SeldaVan.App.ViewModels;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using Avalonia.Controls.Primitives;
using Avalonia.Platform.Storage;

#nullable enable

namespace SeldaVan.App.Views;

public partial class MainWindow : Window
{
    // ── Drag-and-drop state ──────────────────────────────────
    private Point _dragStartPoint;
    private bool _isDragging;
    private bool _dragInitPending;           // waiting for threshold
    private CardSlotOverlay? _draggedSlot;
    private CardSlotOverlay? _currentTargetSlot;
    private DropMode _currentDropMode = DropMode.None;
    private DateTime _lastEdgeNavTime = DateTime.MinValue; // cooldown
    private bool _edgeNavInProgress = false; // guard against re-entry

    private const double DragThreshold = 6; // pixels before drag activates

    // Edge zone width as % of expanded viewbox
    private const double EdgeZonePercent = 0.25;

    // Cooldown between edge page navigations
    private const int EdgeNavCooldownMs = 600;

    // Slot currently under the pointer
    private CardSlotOverlay? _hoveredSlot;


    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = DataContext as MainViewModel;
        if (vm == null) return;

        // Next page: Page Down or Alt+Right
        if (e.Key == Key.PageDown || (e.Key == Key.Right && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
        {
            if (vm.CanGoNextPage)
                vm.NextPageCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Previous page: Page Up or Alt+Left
        if (e.Key == Key.PageUp || (e.Key == Key.Left && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
        {
            if (vm.CanGoPreviousPage)
                vm.PreviousPageCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Delete: Remove hovered card
        if (e.Key == Key.Delete)
        {
            var hovered = _hoveredSlot?.Card;
            if (hovered != null && !hovered.IsPlaceholder)
            {
                vm.RemoveCardCommand.Execute(hovered);
                e.Handled = true;
            }
            return;
        }

        // Ctrl+D: Duplicate hovered card
        if (e.Key == Key.D && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var hovered = _hoveredSlot?.Card;
            if (hovered != null && !hovered.IsPlaceholder)
            {
                vm.DuplicateCardCommand.Execute(hovered);
                e.Handled = true;
            }
            return;
        }

        // F5: Refresh preview
        if (e.Key == Key.F5)
        {
            vm.RefreshPreviewCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+F: Focus the search box
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            var searchBox = this.FindControl<TextBox>("CardSearchBox");
            searchBox?.Focus();
            e.Handled = true;
            return;
        }
    }

    // ═══════════════════════════════════════════════════
    // HOVER + CONTEXT MENU
    // ═══════════════════════════════════════════════════

    private void OnOverlayHoverMoved(object? sender, PointerEventArgs e)
    {
        if (_isDragging) return;

        var slot = HitTestSlot(e);
        if (slot == _hoveredSlot) return;


        // Update hover state
        if (_hoveredSlot != null)
            _hoveredSlot.IsHovered = false;
        _hoveredSlot = slot;
        if (_hoveredSlot != null)
            _hoveredSlot.IsHovered = true;
    }

    private void OnOverlayHoverExited(object? sender, PointerEventArgs e)
    {
        if (_hoveredSlot != null)
        {
            _hoveredSlot.IsHovered = false;
            _hoveredSlot = null;
        }
    }

    private void OnCardContextMenuOpening(object? sender, CancelEventArgs e)
    {
        var contextMenu = sender as ContextMenu;
        if (contextMenu == null) { e.Cancel = true; return; }

        if (DataContext is not MainViewModel vm)
        {
            e.Cancel = true;
            return;
        }

        // Get the card under cursor (use hover state tracked by our handlers)
        var slot = _hoveredSlot;
        if (slot == null || !slot.HasCard || slot.Card == null)
        {
            e.Cancel = true;
            return;
        }

        var card = slot.Card;

        // Clear the default menu items from XAML — we build everything in code
        contextMenu.Items.Clear();

        // Card name header
        contextMenu.Items.Add(new MenuItem
        {
            Header = card.DisplayName,
            IsEnabled = false,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
        });
        contextMenu.Items.Add(new Separator());

        // Add Copy
        var addItem = new MenuItem { Header = "➕  Add Copy" };
        addItem.Click += (_, _) => vm.DuplicateCardCommand.Execute(card);
        contextMenu.Items.Add(addItem);

        // Remove this card
        var removeItem = new MenuItem { Header = "➖  Remove" };
        removeItem.Click += (_, _) => vm.RemoveCardCommand.Execute(card);
        contextMenu.Items.Add(removeItem);

        contextMenu.Items.Add(new Separator());


        // Rotate
        var rotCW = new MenuItem { Header = "↻  Rotate Right" };
        rotCW.Click += (_, _) => vm.RotateCardRightCommand.Execute(card);
        contextMenu.Items.Add(rotCW);

        var rotCCW = new MenuItem { Header = "↺  Rotate Left" };
        rotCCW.Click += (_, _) => vm.RotateCardLeftCommand.Execute(card);
        contextMenu.Items.Add(rotCCW);

        contextMenu.Items.Add(new Separator());

        // Browse alternate art
        var altItem = new MenuItem { Header = "🎨  Browse Alternate Art..." };
        altItem.Click += async (_, _) => await vm.BrowseAlternateArtAsync(card, this);
        contextMenu.Items.Add(altItem);


        // ── Bleed functions ──────────────────────────────
        var bleedItem = new MenuItem { Header = "🔲  Apply Bleed" };

        // "Current: override" indicator
        bool hasOverride = card.BleedModeOverride != null;

        var autoBleedItem = new MenuItem { Header = "Auto (detect border type)" };
        autoBleedItem.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.Auto);
        bleedItem.Items.Add(autoBleedItem);

        var contentBleedItem = new MenuItem { Header = "Content-Aware (gradient extend)" };
        contentBleedItem.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.ContentAware);
        bleedItem.Items.Add(contentBleedItem);

        var mirrorBleedItem = new MenuItem { Header = "Mirror Flip (art borders)" };
        mirrorBleedItem.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.MirrorFlip);
        bleedItem.Items.Add(mirrorBleedItem);

        var edgeBleedItem = new MenuItem { Header = "Edge Stretch (black borders)" };
        edgeBleedItem.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.EdgeExtend);
        bleedItem.Items.Add(edgeBleedItem);


        if (hasOverride)
        {
            bleedItem.Items.Add(new Separator());
            var currentMode = new MenuItem
            {
                Header = $"Current: {card.BleedModeOverride}",
                IsEnabled = false,
            };
            bleedItem.Items.Add(currentMode);
        }

        contextMenu.Items.Add(bleedItem);

        contextMenu.Items.Add(new Separator());

        // ── Change Style (Pro) ─────────────────────────────
        var styleMenu = new MenuItem { Header = "✨  Change Style (Pro)" };

        if (!vm.IsPro)
        {
            styleMenu.Header = "✨  Change Style  🔒";
            styleMenu.Click += async (_, _) => await ShowProUpsellAsync(vm);
        }
        else if (vm.IsProConfigured)
        {
            // 4 style options
            var styleOptions = new (FrameStyle style, string label)[]
            {
                (FrameStyle.Extended, "Extended Art"),
                (FrameStyle.Borderless, "Borderless"),
                (FrameStyle.FullArt, "Full Art"),
                (FrameStyle.Standard, "Standard"),
            };

            foreach (var (style, label) in styleOptions)
            {
                var item = new MenuItem { Header = label };
                item.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, style);
                styleMenu.Items.Add(item);
            }

            // "Revert to Original Style"  only show if backup exists
            var cardFileName = Path.GetFileName(card.Path ?? "");
            var cardDir = Path.GetDirectoryName(card.Path ?? ".") ?? ".";
            var backupPath = Path.Combine(Path.Combine(cardDir, ".style-backups"), cardFileName);
            if (File.Exists(backupPath))
            {
                styleMenu.Items.Add(new Separator());
                var revertItem = new MenuItem { Header = "⟲  Revert to Original Style" };
                revertItem.Click += async (_, _) => await vm.RevertCardStyleAsync(card);
                styleMenu.Items.Add(revertItem);
            }
        }
        else
        {
            var configureItem = new MenuItem
            {
                Header = "Configure API key in Settings...",
                IsEnabled = false,
            };
            styleMenu.Items.Add(configureItem);
        }

        contextMenu.Items.Add(styleMenu);


        // ── Other AI tools ───────────────────────────────
        var aiMenu = new MenuItem();
        if (!vm.IsPro)
        {
            aiMenu.Header = "⬆  Upscale (AI 4×)  🔒";
            aiMenu.Click += async (_, _) => await ShowProUpsellAsync(vm);
        }
        else
        {
            aiMenu.Header = card.IsUpscaled ? "⬆  Upscaled ✓" : "⬆  Upscale (AI 4×)";
            aiMenu.IsEnabled = !card.IsUpscaled;
            aiMenu.Click += (_, _) => vm.UpscaleCardCommand.Execute(card);
        }
        contextMenu.Items.Add(aiMenu);

        contextMenu.Items.Add(new Separator());

        // Revert
        var revertOrigItem = new MenuItem { Header = "⟲  Revert to Original" };
        revertOrigItem.IsEnabled = card.OriginalPath != null;
        revertOrigItem.Click += (_, _) => vm.RevertCardCommand.Execute(card);
        contextMenu.Items.Add(revertOrigItem);

        contextMenu.Items.Add(new Separator());

        // Restore sort order
        var sortResetItem = new MenuItem { Header = "📋  Sort A → Z" };
        sortResetItem.Click += (_, _) => vm.RestoreSortOrderCommand.Execute(null);
        contextMenu.Items.Add(sortResetItem);
    }

    /// <summary>
    /// Shows the Pro upsell dialog. If user clicks Activate,
    /// opens the License window.
    /// </summary>
    private async Task ShowProUpsellAsync(MainViewModel vm)
    {
        var upsell = new ProUpsellWindow();
        await upsell.ShowDialog(this);

        if (upsell.WantsActivate)
        {
            var licenseDialog = new LicenseWindow(vm.License);
            await licenseDialog.ShowDialog(this);

            if (licenseDialog.Changed)
            {
                // License was activated or deactivated  refresh UI
                vm.RefreshLicenseStatus();
            }
        }
    }

    private static void DebugLog(string msg)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "seldavan-style-debug.txt"),
                $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// Launch style change in background with error handling.
    /// Exceptions are caught and shown to user instead of crashing the app.
    /// </summary>
    private async Task SafeStyleChangeAsync(MainViewModel vm, EditableCard card, FrameStyle style)
    {
        DebugLog($"=== SafeStyleChangeAsync ===");
        DebugLog($"  card={card.DisplayName}, style={style}");
        DebugLog($"  IsPro={vm.IsPro}, IsProConfigured={vm.IsProConfigured}");
        DebugLog($"  card.Path={card.Path}");
        DebugLog($"  card.ScryfallName={card.ScryfallName ?? "(null)"}");
        DebugLog($"  card.ScryfallName.IsNullOrEmpty={string.IsNullOrEmpty(card.ScryfallName)}");
        DebugLog($"  card.DisplayName={card.DisplayName}");
        DebugLog($"  lookupName will be: {(!string.IsNullOrEmpty(card.ScryfallName) ? card.ScryfallName : card.DisplayName)}");

        try
        {
            await vm.ChangeCardStyleAsync(card, style, this);
            DebugLog($"  Finished. StatusMessage={vm.StatusMessage}");
        }
        catch (Exception ex)
        {
            DebugLog($"  EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            DebugLog($"  StackTrace: {ex.StackTrace}");
            vm.StatusMessage = "❌ Style change error.";
            vm.ErrorMessage = $"Style Change Error\n\n{ex.Message}";
        }
    }

    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        // Detach if we lost our source slot (shouldn't happen mid-drag, but safety)
        if (_draggedSlot == null)
        {
            DetachWindowHandlers();
            return;
        }

        var pos = e.GetPosition(this);

        if (_dragInitPending && !_isDragging)
        {
            var diff = pos - _dragStartPoint;
            if (Math.Abs(diff.X) >= DragThreshold || Math.Abs(diff.Y) >= DragThreshold)
            {
                // Drag activated
                _isDragging = true;
                _dragInitPending = false;

                // Clear any hover state (kills [+] overlay)
                if (_hoveredSlot != null)
                {
                    _hoveredSlot.IsHovered = false;
                    _hoveredSlot = null;
                }

                // Suppress CardSlotControl, show overlay ghosts
                if (DataContext is MainViewModel vm)
                {
                    vm.IsDraggingCard = true;
                    vm.RebuildOverlaysOnly();
                }

                // Create drag ghost
                ShowDragGhost(_draggedSlot);
            }
        }

        if (!_isDragging) return;  // still below the drag threshold

        // Update drag ghost position
        UpdateDragGhostPosition(e);

        // Check if pointer is past the edges of the current spread to start a page transition
        CheckEdgePageNavigation(e);

        // Find target slot under pointer
        UpdateDropTarget(e);
    }

    private async void OnWindowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Always detach window handlers  the captured control may go out of the visual
        // tree during the drop (swapped control gets removed/replaced), which would
        // leave Window handlers dangling forever otherwise.
        DetachWindowHandlers();

        if (!_isDragging || _draggedSlot == null)
        {
            ClearDragState();
            return;
        }

        // Execute drop if we have a valid target
        if (_currentDropMode != DropMode.None && _currentTargetSlot != null)
        {
            if (DataContext is MainViewModel vm)
            {
                int srcIdx = _draggedSlot.GlobalSlotIndex;
                int tgtIdx = _currentTargetSlot.GlobalSlotIndex;

                switch (_currentDropMode)
                {
                    case DropMode.Swap:
                    case DropMode.Place:
                        await vm.SwapSlotsAsync(srcIdx, tgtIdx);
                        break;
                    case DropMode.InsertBefore:
                        await vm.InsertSlotAsync(srcIdx, tgtIdx, insertBefore: true);
                        break;
                    case DropMode.InsertAfter:
                        await vm.InsertSlotAsync(srcIdx, tgtIdx, insertBefore: false);
                        break;
                }
            }
        }
        ClearDragState();
    }

    private async void CheckEdgePageNavigation(PointerEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (_edgeNavInProgress) return; // Already navigating

        var viewbox = this.FindControl<Viewbox>("OverlayViewbox");
        if (viewbox == null || viewbox.Bounds.Width < 1) return;

        // Get pointer position relative to viewbox (same coord space as HitTestSlot)
        var vbPoint = e.GetPosition(viewbox);

        // Edge zone: pointer dragged more than 15px past the left/right edge of the viewbox
        bool nearLeft = vbPoint.X < -15;
        bool nearRight = vbPoint.X > viewbox.Bounds.Width + 15;

        if (!nearLeft && !nearRight)
        {
            // Not near edge  reset cooldown
            _lastEdgeNavTime = DateTime.MinValue;
            return;
        }

        // Check cooldown
        if (_lastEdgeNavTime != DateTime.MinValue)
        {
            var elapsed = (DateTime.UtcNow - _lastEdgeNavTime).TotalMilliseconds;
            if (elapsed < EdgeNavCooldownMs) return;
        }

        // Determine target page
        int targetPage = vm.PreviewPageIndex;
        if (nearLeft && vm.CanGoPreviousPage)
            targetPage = vm.PreviewPageIndex - 1;
        else if (nearRight && vm.PreviewPageIndex < vm.PreviewPageCount - 1)
            targetPage = vm.PreviewPageIndex + 1;

        if (targetPage != vm.PreviewPageIndex)
        {
            _edgeNavInProgress = true;
            _lastEdgeNavTime = DateTime.UtcNow;

            // Clear current target indicator before page change
            _currentTargetSlot?.ClearIndicators();
            _currentTargetSlot = null;
            _currentDropMode = DropMode.None;

            await vm.NavigatePageDuringDragAsync(targetPage);

            _edgeNavInProgress = false;
        }
    }

    private void UpdateDropTarget(PointerEventArgs e)
    {
        var target = HitTestSlot(e);

        // Clear indicators from previous target first
        if (_currentTargetSlot != null && _currentTargetSlot != target)
            _currentTargetSlot.ClearIndicators();

        if (target == null || target == _draggedSlot)
        {
            _currentTargetSlot = null;
            _currentDropMode = DropMode.None;
            return;
        }

        // Empty slot  always Place
        if (target.IsEmpty)
        {
            target.SetDropMode(DropMode.Place);
            _currentTargetSlot = target;
            _currentDropMode = DropMode.Place;
            return;
        }

        // Determine operation based on where pointer is within the card
        var mode = DetermineDropMode(e, target);
        target.SetDropMode(mode);
        _currentTargetSlot = target;
        _currentDropMode = mode;
    }
}
