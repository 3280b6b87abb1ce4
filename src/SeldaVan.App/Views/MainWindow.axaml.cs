/*
 * Turns keyboard shortcuts, pointer gestures, file pickers and file drops on the main window into
 * calls on the MainViewModel held in DataContext. Pointer movement over the overlay keeps a
 * hovered slot, and the Delete and Ctrl+D shortcuts and the card context menu act on that slot. A
 * left press on a card slot starts a drag that stays pending until the pointer passes a threshold,
 * then shows a ghost, turns pages at the spread's edges and ends in a swap, place or insert by
 * global slot index. Slot hit-testing divides pointer positions by the OverlayViewbox scale to
 * reach the page-point coordinates the overlays use. Picked or dropped image files are copied into
 * a per-session temp folder that the view model then loads, and other "Dropped" folders are
 * deleted when the window opens.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SeldaVan.App.Converters;
using SeldaVan.App.ViewModels;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;

#nullable enable

namespace SeldaVan.App.Views;

public partial class MainWindow : Window
{
    // ── Drag-and-drop state ──────────────────────────────────
    private Point _dragStartPoint;
    /// <summary>
    /// True only after the pointer has moved past DragThreshold from the press point. While it is
    /// true, hover tracking is suppressed and external file drops are refused.
    /// </summary>
    private bool _isDragging;
    /// <summary>
    /// Set by a press on a card slot and cleared when the drag activates or ClearDragState resets
    /// the session.
    /// </summary>
    private bool _dragInitPending;           // waiting for threshold
    /// <summary>
    /// Slot where the press began, whose GlobalSlotIndex becomes the drop source. When it is null
    /// there is no drag session, and OnWindowPointerMoved unhooks itself.
    /// </summary>
    private CardSlotOverlay? _draggedSlot;
    /// <summary>
    /// Written only by UpdateDropTarget and cleared on edge navigation. A release performs a drop
    /// only when this slot is set and the mode below is not None.
    /// </summary>
    private CardSlotOverlay? _currentTargetSlot;
    /// <summary>
    /// Mode shown on the current target slot, and the mode that the release carries out.
    /// </summary>
    private DropMode _currentDropMode = DropMode.None;
    /// <summary>
    /// MinValue means no edge navigation has happened since the pointer entered the edge zone. It
    /// is reset whenever the pointer leaves the zone, so a fresh entry turns the page at once.
    /// Other values are UtcNow stamps.
    /// </summary>
    private DateTime _lastEdgeNavTime = DateTime.MinValue; // cooldown
    /// <summary>
    /// Held true across the awaited page change, so pointer moves that arrive during the await
    /// cannot start a second navigation.
    /// </summary>
    private bool _edgeNavInProgress = false; // guard against re-entry

    /// <summary>
    /// Each axis is checked on its own in window coordinates. A move of (5, 5) leaves the drag
    /// pending, while (6, 0) activates it.
    /// </summary>
    private const double DragThreshold = 6; // pixels before drag activates

    // Share of a slot's width, at each side, where a drop inserts instead of swapping
    private const double InsertZoneFraction = 0.25;

    // Cooldown between edge page navigations
    private const int EdgeNavCooldownMs = 600;

    // Slot currently under the pointer
    private CardSlotOverlay? _hoveredSlot;


    /// <summary>
    /// Each matched key returns at once, so only one shortcut runs per key press. Delete and Ctrl+D
    /// act on the card under the pointer rather than on a focused or selected item.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = DataContext as MainViewModel;
        // Without a MainViewModel no shortcut is handled, and the key keeps routing to other
        // handlers.
        if (vm == null) return;

        // Next page: Page Down or Alt+Right
        if (e.Key == Key.PageDown || (e.Key == Key.Right && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
        {
            // The key is marked handled even on the last page, so it is consumed whether or not
            // the page changes.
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
            // Same as the next-page branch: the key is consumed even on the first page.
            e.Handled = true;
            return;
        }

        // Delete: Remove hovered card
        if (e.Key == Key.Delete)
        {
            // The target comes from hover tracking, so the pointer must be over a slot. A pointer
            // over a gap or off the overlay leaves nothing to remove.
            var hovered = _hoveredSlot?.Card;
            // Placeholder cards are skipped, and in that case the key is left unhandled.
            if (hovered != null && !hovered.IsPlaceholder)
            {
                vm.RemoveCardCommand.Execute(hovered);
                e.Handled = true;
            }
            // Delete always returns here, so the later branches never see it, whether or not a
            // card was removed.
            return;
        }

        // Ctrl+D: Duplicate hovered card
        if (e.Key == Key.D && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl+D duplicates the same hovered card that Delete would remove, under the same
            // placeholder rule.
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
            // F5 needs no hovered card and runs the refresh with a null parameter.
            vm.RefreshPreviewCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+F: Focus the search box
        if (e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // The search box is looked up by name. If it is not found nothing is focused, but the
            // key is still consumed.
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
        // During a drag the hover frame stays off, because drag activation has already cleared the
        // hovered slot.
        if (_isDragging) return;

        var slot = HitTestSlot(e);
        // IsHovered changes only when the pointer enters a different slot or a gap, not on every
        // move inside the same slot. A null result means the pointer is between slots.
        if (slot == _hoveredSlot) return;


        // Update hover state
        if (_hoveredSlot != null)
            _hoveredSlot.IsHovered = false;
        // The old slot is turned off before the new one is turned on, so at most one slot shows
        // the hover frame.
        _hoveredSlot = slot;
        if (_hoveredSlot != null)
            _hoveredSlot.IsHovered = true;
    }

    /// <summary>
    /// Leaving the overlay area clears hover, so the keyboard shortcuts and the context menu have
    /// no card to act on.
    /// </summary>
    private void OnOverlayHoverExited(object? sender, PointerEventArgs e)
    {
        if (_hoveredSlot != null)
        {
            _hoveredSlot.IsHovered = false;
            _hoveredSlot = null;
        }
    }

    /// <summary>
    /// The menu is rebuilt on every opening for the hovered card, and opening is cancelled when
    /// there is no menu, no view model or no hovered card. Each click lambda captures this card and
    /// view model, so a click acts on the card that was hovered when the menu opened, even if the
    /// pointer has moved since.
    /// </summary>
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
        // Opening is cancelled unless the hovered slot holds a card, so right-clicking a gap or an
        // empty slot shows no menu.
        if (slot == null || !slot.HasCard || slot.Card == null)
        {
            e.Cancel = true;
            return;
        }

        // The card is captured once here and shared by every item below.
        var card = slot.Card;

        // Clear the default menu items from XAML — we build everything in code
        contextMenu.Items.Clear();

        // Card name header
        contextMenu.Items.Add(new MenuItem
        {
            Header = card.DisplayName,
            IsEnabled = false,
            FontWeight = FontWeight.SemiBold,
        });
        // The header item is disabled, so it only labels the menu and cannot be clicked.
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
        // The window is passed as the owner for any dialog the browse step opens.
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
        edgeBleedItem.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.EdgeStretch);
        bleedItem.Items.Add(edgeBleedItem);


        // When the card has a bleed override, a disabled "Current" entry showing its value is
        // added after the four modes.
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

        // The style item has three states. Without Pro it gets a lock and no submenu, and a click
        // opens the upsell. With Pro and a configured key it lists the four styles. With Pro but
        // no key it shows a disabled hint.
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
                (FrameStyle.ExtendedArt, "Extended Art"),
                (FrameStyle.Borderless, "Borderless"),
                (FrameStyle.FullArt, "Full Art"),
                (FrameStyle.Standard, "Standard"),
            };

            // Every style choice goes through SafeStyleChangeAsync, so a failure becomes a status
            // and error message.
            foreach (var (style, label) in styleOptions)
            {
                var item = new MenuItem { Header = label };
                item.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, style);
                styleMenu.Items.Add(item);
            }

            // "Revert to Original Style"  only show if backup exists
            var cardFileName = Path.GetFileName(card.Path ?? "");
            // The backup is looked for in a ".style-backups" folder beside the card file. For
            // example, "cards/bolt.png" is checked at "cards/.style-backups/bolt.png".
            var cardDir = Path.GetDirectoryName(card.Path ?? ".") ?? ".";
            var backupPath = Path.Combine(Path.Combine(cardDir, ".style-backups"), cardFileName);
            // The check runs while the menu opens, so a backup written after that only shows up
            // the next time the menu opens.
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
        // Without Pro, the upscale item opens the upsell instead of upscaling.
        if (!vm.IsPro)
        {
            aiMenu.Header = "⬆  Upscale (AI 4×)  🔒";
            aiMenu.Click += async (_, _) => await ShowProUpsellAsync(vm);
        }
        else
        {
            // A card that is already upscaled shows a check mark and is disabled, so it cannot be
            // upscaled twice from this menu.
            aiMenu.Header = card.IsUpscaled ? "⬆  Upscaled ✓" : "⬆  Upscale (AI 4×)";
            aiMenu.IsEnabled = !card.IsUpscaled;
            aiMenu.Click += (_, _) => vm.UpscaleCardCommand.Execute(card);
        }
        contextMenu.Items.Add(aiMenu);

        contextMenu.Items.Add(new Separator());

        // Revert
        var revertOrigItem = new MenuItem { Header = "⟲  Revert to Original" };
        // Reverting is offered only when the card records an OriginalPath.
        revertOrigItem.IsEnabled = card.OriginalPath != null;
        revertOrigItem.Click += (_, _) => vm.RevertCardCommand.Execute(card);
        contextMenu.Items.Add(revertOrigItem);

        contextMenu.Items.Add(new Separator());

        // Restore sort order
        var sortResetItem = new MenuItem { Header = "📋  Sort A → Z" };
        // Sorting acts on the whole card list rather than on this card, so the command gets null.
        sortResetItem.Click += (_, _) => vm.RestoreSortOrderCommand.Execute(null);
        contextMenu.Items.Add(sortResetItem);
    }

    /// <summary>
    /// Shows the Pro upsell dialog. If user clicks Activate,
    /// opens the License window.
    /// </summary>
    private async Task ShowProUpsellAsync(MainViewModel vm)
    {
        // The two dialogs run one after the other. WantsActivate is read only after the upsell has
        // closed, and the license window opens only if it is true.
        var upsell = new ProUpsellWindow();
        await upsell.ShowDialog(this);

        if (upsell.WantsActivate)
        {
            var licenseDialog = new LicenseWindow(vm.License);
            await licenseDialog.ShowDialog(this);

            // License status is refreshed only when the license dialog reports a change.
            if (licenseDialog.Changed)
            {
                // License was activated or deactivated  refresh UI
                vm.RefreshLicenseStatus();
            }
        }
    }

    /// <summary>
    /// Appends a line stamped with hours, minutes, seconds and milliseconds to a text file on the
    /// Desktop. Any exception from the write is caught and ignored, so callers never see a failure
    /// from logging.
    /// </summary>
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
        // The logged lookup name uses ScryfallName when it is non-empty and DisplayName otherwise.
        // For example, a ScryfallName of "" and a DisplayName of "Bolt" logs "Bolt".
        DebugLog("=== SafeStyleChangeAsync ===");
        DebugLog($"  card={card.DisplayName}, style={style}");
        DebugLog($"  IsPro={vm.IsPro}, IsProConfigured={vm.IsProConfigured}");
        DebugLog($"  card.Path={card.Path}");
        DebugLog($"  card.ScryfallName={card.ScryfallName ?? "(null)"}");
        DebugLog($"  card.ScryfallName.IsNullOrEmpty={string.IsNullOrEmpty(card.ScryfallName)}");
        DebugLog($"  card.DisplayName={card.DisplayName}");
        DebugLog($"  lookupName will be: {(!string.IsNullOrEmpty(card.ScryfallName) ? card.ScryfallName : card.DisplayName)}");

        // The menu click lambdas that call this method are async void. Catching here turns any
        // exception from the style change into StatusMessage and ErrorMessage, so it does not
        // escape from those handlers.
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

    /// <summary>
    /// Attached only between a slot press and the next release. It first checks the pending
    /// threshold, then, once the drag is active, moves the ghost, checks the page edges and updates
    /// the drop target, in that order.
    /// </summary>
    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        // Detach if we lost our source slot (shouldn't happen mid-drag, but safety)
        if (_draggedSlot == null)
        {
            // Without a source slot there is nothing to drag, so both window pointer handlers are
            // removed.
            DetachWindowHandlers();
            return;
        }

        // Window coordinates are used, the same space as _dragStartPoint, so the difference below
        // is a real pixel distance.
        var pos = e.GetPosition(this);

        if (_dragInitPending && !_isDragging)
        {
            var diff = pos - _dragStartPoint;
            // For example, a press at (100, 100) activates once the pointer reaches x 106 or y 94,
            // whichever happens first.
            if (Math.Abs(diff.X) >= DragThreshold || Math.Abs(diff.Y) >= DragThreshold)
            {
                // Drag activated
                _isDragging = true;
                _dragInitPending = false;

                // Clear any hover state (kills [+] overlay)
                if (_hoveredSlot != null)
                {
                    // Hover is cleared on activation, and OnOverlayHoverMoved stays silent while
                    // dragging, so no hover frame remains under the ghost.
                    _hoveredSlot.IsHovered = false;
                    _hoveredSlot = null;
                }

                // Mark the drag in the view model and rebuild the overlays
                if (DataContext is MainViewModel vm)
                {
                    // The view model's drag flag is set before the overlays are rebuilt.
                    // ClearDragState later clears it, pads the pages and rebuilds again.
                    vm.IsDraggingCard = true;
                    vm.RebuildOverlaysOnly();
                }

                // Create drag ghost
                ShowDragGhost(_draggedSlot);
            }
        }

        // While the drag is still pending nothing moves. CheckEdgePageNavigation is async void and
        // is not awaited, so UpdateDropTarget runs right after it even while a page change is
        // still in progress.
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

        // A press and release that never passed the threshold is a plain click. It only resets the
        // state and performs no drop.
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
                // Global indices let a drop refer to a slot on a different page from the one where
                // the drag started.
                int srcIdx = _draggedSlot.GlobalSlotIndex;
                int tgtIdx = _currentTargetSlot.GlobalSlotIndex;

                switch (_currentDropMode)
                {
                    // Place is handled like Swap: dropping onto an empty slot swaps the source
                    // with that empty slot.
                    case DropMode.Swap:
                    case DropMode.Place:
                        await vm.SwapSlotsAsync(srcIdx, tgtIdx);
                        break;
                    // The before flag is all that separates the two insert modes. Both move the
                    // source slot to the target position.
                    case DropMode.InsertBefore:
                        await vm.InsertSlotAsync(srcIdx, tgtIdx, before: true);
                        break;
                    case DropMode.InsertAfter:
                        await vm.InsertSlotAsync(srcIdx, tgtIdx, before: false);
                        break;
                }
            }
        }
        // The drop is awaited first, so the overlays are padded and rebuilt after the view model
        // has changed the slots.
        ClearDragState();
    }

    /// <summary>
    /// Runs on every drag move but returns early unless the pointer is past an edge of the overlay
    /// viewbox, the cooldown has passed and no earlier navigation is still awaiting.
    /// </summary>
    private async void CheckEdgePageNavigation(PointerEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (_edgeNavInProgress) return; // Already navigating

        var viewbox = this.FindControl<Viewbox>("OverlayViewbox");
        // A viewbox narrower than one pixel has not been laid out yet, so no edge can be measured.
        if (viewbox == null || viewbox.Bounds.Width < 1) return;

        // Get pointer position relative to viewbox (same coord space as HitTestSlot)
        var vbPoint = e.GetPosition(viewbox);

        // Edge zone: pointer dragged more than 15px past the left/right edge of the viewbox
        bool nearLeft = vbPoint.X < -15;
        // For example, with a viewbox 800 wide, x -20 counts as the left edge, x 816 as the right
        // edge, and x 810 as neither.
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
            // Holding the pointer past an edge turns a page at most once every 600 ms, for as long
            // as pages remain in that direction.
            var elapsed = (DateTime.UtcNow - _lastEdgeNavTime).TotalMilliseconds;
            if (elapsed < EdgeNavCooldownMs) return;
        }

        // Determine target page
        int targetPage = vm.PreviewPageIndex;
        // Going left checks CanGoPreviousPage, and going right compares against the last index.
        // For example, index 2 of 3 pages cannot go right, so the target stays 2.
        if (nearLeft && vm.CanGoPreviousPage)
            targetPage = vm.PreviewPageIndex - 1;
        else if (nearRight && vm.PreviewPageIndex < vm.PreviewPageCount - 1)
            targetPage = vm.PreviewPageIndex + 1;

        // At the first or last page the target equals the current index. Nothing is changed in
        // that case, and the cooldown stamp is not set.
        if (targetPage != vm.PreviewPageIndex)
        {
            // Both guards are set before the await, so moves that arrive during navigation return
            // early.
            _edgeNavInProgress = true;
            _lastEdgeNavTime = DateTime.UtcNow;

            // Clear current target indicator before page change
            _currentTargetSlot?.ClearIndicators();
            // The target is cleared because the slots change with the page. A release during
            // navigation therefore performs no drop until UpdateDropTarget finds a new target.
            _currentTargetSlot = null;
            _currentDropMode = DropMode.None;

            await vm.NavigatePageDuringDragAsync(targetPage);

            _edgeNavInProgress = false;
        }
    }

    /// <summary>
    /// Sets the indicator on the slot under the pointer and records it as the pending drop,
    /// clearing the indicators left on the previous target.
    /// </summary>
    private void UpdateDropTarget(PointerEventArgs e)
    {
        var target = HitTestSlot(e);

        // Clear indicators from previous target first
        if (_currentTargetSlot != null && _currentTargetSlot != target)
            _currentTargetSlot.ClearIndicators();

        // Hovering over the dragged card's own slot, or over a gap, leaves no drop to perform.
        if (target == null || target == _draggedSlot)
        {
            _currentTargetSlot = null;
            _currentDropMode = DropMode.None;
            return;
        }

        // Empty slot  always Place
        if (target.IsEmpty)
        {
            // An empty slot always takes Place, whatever part of it the pointer is over, so it
            // never shows the insert markers.
            target.SetDropMode(DropMode.Place);
            _currentTargetSlot = target;
            _currentDropMode = DropMode.Place;
            return;
        }

        // Determine operation based on where pointer is within the card
        var mode = DetermineDropMode(e, target);
        // The indicator is set on the slot and the same mode is stored, so the release carries out
        // what the user sees.
        target.SetDropMode(mode);
        _currentTargetSlot = target;
        _currentDropMode = mode;
    }

    /// <summary>
    /// The resources are added first so that they already exist when InitializeComponent loads the
    /// window's markup.
    /// </summary>
    public MainWindow()
    {
        AddViewResources();
        InitializeComponent();
    }

    private void AddViewResources()
    {
        // One converter instance serves both the resource entry and the binding inside the
        // template below.
        var enumDescription = new EnumDescriptionConverter();

        Resources["ByteArrayToBitmap"] = new ByteArrayToBitmapConverter();
        Resources["InverseBool"] = new InverseBoolConverter();
        Resources["GreaterThanOne"] = new GreaterThanOneConverter();
        Resources["Dim"] = new DimConverter();
        Resources["EnumDescription"] = enumDescription;

        // A binding with no path binds to the data item itself, so the template shows each enum
        // value through the description converter.
        Resources["EnumDescriptionTemplate"] = new FuncDataTemplate<object>((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = enumDescription }
        });

        // Each use of the template creates a new Canvas as the items panel.
        Resources["CanvasItemsPanel"] = new FuncTemplate<Panel?>(() => new Canvas());
        // Each overlay item gets a fresh visual tree from BuildSlotOverlay.
        Resources["SlotOverlayTemplate"] = new FuncDataTemplate<CardSlotOverlay>((_, _) => BuildSlotOverlay());
    }

    /// <summary>
    /// Builds a flat menu for a card through ItemsSource. The isPro flag decides whether Frame
    /// Style gets a submenu of styles or opens the upsell on click, and whether Upscale upscales or
    /// opens the upsell.
    /// </summary>
    private ContextMenu BuildCardContextMenu(MainViewModel vm, EditableCard card, bool isPro)
    {
        var menu = new ContextMenu();
        var items = new System.Collections.Generic.List<object>();

        var duplicate = new MenuItem { Header = "Duplicate" };
        duplicate.Click += (_, _) => vm.DuplicateCardCommand.Execute(card);
        items.Add(duplicate);

        var remove = new MenuItem { Header = "Remove" };
        remove.Click += (_, _) => vm.RemoveCardCommand.Execute(card);
        items.Add(remove);

        var rotateRight = new MenuItem { Header = "Rotate Right" };
        rotateRight.Click += (_, _) => vm.RotateCardRightCommand.Execute(card);
        items.Add(rotateRight);

        var rotateLeft = new MenuItem { Header = "Rotate Left" };
        rotateLeft.Click += (_, _) => vm.RotateCardLeftCommand.Execute(card);
        items.Add(rotateLeft);

        var alternateArt = new MenuItem { Header = "Alternate Art..." };
        alternateArt.Click += async (_, _) => await vm.BrowseAlternateArtAsync(card, this);
        items.Add(alternateArt);

        var bleedMirror = new MenuItem { Header = "Mirror" };
        bleedMirror.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.MirrorFlip);
        var bleedBlur = new MenuItem { Header = "Blur" };
        bleedBlur.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.ContentAware);
        var bleedSolid = new MenuItem { Header = "Solid Color" };
        bleedSolid.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.EdgeStretch);
        var bleedStretch = new MenuItem { Header = "Stretch" };
        bleedStretch.Click += async (_, _) => await vm.ApplyBleedAsync(card, BleedGenerator.BleedMode.EdgeStretch);
        // The bleed choices are supplied as a submenu through ItemsSource, not Items.
        items.Add(new MenuItem
        {
            Header = "Bleed",
            ItemsSource = new object[] { bleedMirror, bleedBlur, bleedSolid, bleedStretch }
        });

        var frameStyle = new MenuItem { Header = "Frame Style" };
        // Every Pro style choice goes through SafeStyleChangeAsync, so errors become status
        // messages.
        if (isPro)
        {
            var borderless = new MenuItem { Header = "Borderless" };
            borderless.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.Borderless);
            var fullArt = new MenuItem { Header = "Full Art" };
            fullArt.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.FullArt);
            var rounded = new MenuItem { Header = "Rounded" };
            rounded.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.ExtendedArt);
            var standard = new MenuItem { Header = "Standard" };
            standard.Click += async (_, _) => await SafeStyleChangeAsync(vm, card, FrameStyle.Standard);
            frameStyle.ItemsSource = new object[] { borderless, fullArt, rounded, standard };
        }
        else
        {
            frameStyle.Click += async (_, _) => await ShowProUpsellAsync(vm);
        }
        items.Add(frameStyle);

        var revertStyle = new MenuItem { Header = "Revert Style" };
        revertStyle.Click += async (_, _) => await vm.RevertCardStyleAsync(card);
        items.Add(revertStyle);

        var upscale = new MenuItem { Header = "Upscale" };
        if (isPro)
            upscale.Click += (_, _) => vm.UpscaleCardCommand.Execute(card);
        else
            upscale.Click += async (_, _) => await ShowProUpsellAsync(vm);
        items.Add(upscale);

        var revert = new MenuItem { Header = "Revert" };
        revert.Click += (_, _) => vm.RevertCardCommand.Execute(card);
        items.Add(revert);

        var restoreSortOrder = new MenuItem { Header = "Restore Sort Order" };
        restoreSortOrder.Click += (_, _) => vm.RestoreSortOrderCommand.Execute(null);
        items.Add(restoreSortOrder);

        // The list becomes the menu's ItemsSource, and the built menu is returned to the caller.
        menu.ItemsSource = items;
        return menu;
    }

    /// <summary>
    /// The upscaler is initialized and awaited before pending settings load. The update check is
    /// started but not awaited. Drop-folder cleanup runs even when there is no view model.
    /// </summary>
    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        if (this.DataContext is MainViewModel vm)
        {
            await vm.InitializeUpscalerAsync();
            vm.LoadPendingSettings();
            // Start update check in background
            _ = vm.CheckForUpdatesAsync();
        }
        
        // Cleanup orphan temps
        CleanupOldDropDirectories();
    }

    /// <summary>
    /// Set once per process when the type is first used, from the local time in the form
    /// yyyyMMdd_HHmmss. It names this session's "Dropped_" temp folder.
    /// </summary>
    private static readonly string _sessionId = DateTime.Now.ToString("yyyyMMdd_HHmmss");

    // --- Drag ghost / slot hit-testing methods ---

    private void ShowDragGhost(CardSlotOverlay slot)
    {
        // If either the ghost border or its image cannot be found by name, no ghost is shown.
        var ghost = this.FindControl<Border>("DragGhost");
        var image = this.FindControl<Image>("DragGhostImage");
        if (ghost is null || image is null)
            return;

        // Set the image from the card's thumbnail
        var thumbData = slot.Card?.ThumbnailData;
        // Only a non-empty thumbnail replaces the image. Otherwise the previous ghost image stays.
        if (thumbData is { Length: > 0 })
        {
            using var stream = new MemoryStream(thumbData);
            (image.Source as IDisposable)?.Dispose();
            // The old bitmap is disposed before the new one is assigned, so repeated drags do not
            // keep old bitmaps alive.
            image.Source = new Bitmap(stream);
        }

        ghost.IsVisible = true;
    }

    private void UpdateDragGhostPosition(PointerEventArgs e)
    {
        var ghost = this.FindControl<Border>("DragGhost");
        var previewPanel = this.FindControl<Panel>("PreviewPanel");
        if (ghost is null || previewPanel is null) return;

        // The offsets of 35 and 49 put the ghost's top-left up and to the left of the pointer. For
        // example, a pointer at (200, 300) in PreviewPanel gives Canvas left 165 and top 251.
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

    /// <summary>
    /// Maps the pointer into page points and returns the first overlay whose rectangle contains it,
    /// edges included. It returns null when there is no view model, the viewbox is not laid out or
    /// no slot matches.
    /// </summary>
    private CardSlotOverlay? HitTestSlot(PointerEventArgs e)
    {
        if (DataContext is not MainViewModel vm)
            return null;

        var viewbox = this.FindControl<Viewbox>("OverlayViewbox");
        if (viewbox is null || viewbox.Bounds.Width < 1)
            return null;

        var posInViewbox = e.GetPosition(viewbox);
        // For example, a viewbox 800 wide showing a page 400 points wide gives a scale of 2, so
        // pointer x 300 maps to page x 150. Height uses its own scale.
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
                // Slots are checked in list order, so where rectangles share an edge the earlier
                // slot wins.
                return slot;
            }
        }

        return null;
    }

    /// <summary>
    /// Only the horizontal position matters: the outer quarter on each side inserts, and the middle
    /// half swaps. Swap is the fallback when no view model or laid-out viewbox is available.
    /// </summary>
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
        // For example, slot x 100 and width 60 at scale 2 give a left of 200 and a width of 120. A
        // pointer at 220 gives about 0.17 (InsertBefore), 260 gives 0.5 (Swap), and 320 gives 1.0
        // (InsertAfter).
        var fraction = xInSlot / slotPixelWidth;

        if (fraction < InsertZoneFraction)
            return DropMode.InsertBefore;
        if (fraction > (1.0 - InsertZoneFraction))
            return DropMode.InsertAfter;
        return DropMode.Swap;
    }

    /// <summary>
    /// Resets every drag field, hides the ghost and unhooks the window handlers. It can run after
    /// an aborted click as well as after a drop.
    /// </summary>
    private void ClearDragState()
    {
        HideDragGhost();

        DetachWindowHandlers();

        // Read before the reset below sets _isDragging to false.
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
            // Indicators are cleared on every slot, since edge navigation may have left a target
            // on another page.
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
        // The decklist tab shows the import action button, and the files tab hides it. Each
        // control is changed only if it is found by name.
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

    /// <summary>
    /// The folder path is set on the view model before the load command runs, and the command reads
    /// it from there.
    /// </summary>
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

    /// <summary>
    /// Both the button and the drop-zone click go through the same picker and copy routine.
    /// </summary>
    private async void OnImportSelectImages(object? sender, RoutedEventArgs e)
    {
        await PickAndImportFilesAsync();
    }

    private async void OnDropZoneClicked(object? sender, PointerPressedEventArgs e)
    {
        await PickAndImportFilesAsync();
    }

    /// <summary>
    /// Copies the picked images into this session's temp folder and then loads that folder as the
    /// card folder.
    /// </summary>
    private async Task PickAndImportFilesAsync()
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

        // The folder is the same for the whole session, so files from earlier picks or drops stay
        // and load again, and files with the same name are overwritten.
        var folderPath = Path.Combine(Path.GetTempPath(), "SeldaVan", $"Dropped_{_sessionId}");
        Directory.CreateDirectory(folderPath);

        foreach (var file in result)
        {
            var sourcePath = file.Path?.LocalPath;
            // Entries with no local path, or whose file no longer exists, are skipped without any
            // message.
            if (sourcePath is not null && File.Exists(sourcePath))
            {
                var fileName = Path.GetFileName(sourcePath);
                var destPath = Path.Combine(folderPath, fileName);
                File.Copy(sourcePath, destPath, overwrite: true);
            }
        }

        // The whole session folder is loaded, not just the files picked this time.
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

    /// <summary>
    /// Only stores the back image path and reports its file name. Nothing is loaded here.
    /// </summary>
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
            // The LUT's local path is the command parameter, not a view model property.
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
            // Paths that cannot be resolved locally, or are empty, are ignored without a message.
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
                // The scan path goes straight to the analysis step on the view model.
                await vm.AnalyzeCalibrationScanAsync(path);
            }
        }
    }

    /// <summary>
    /// Deletes every "Dropped*" folder under the app's temp root except the one for this session.
    /// Each delete failure is ignored on its own, and the outer catch covers errors while listing
    /// the folders.
    /// </summary>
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
        // While a card is being dragged inside the window, external drops are refused.
        if (_isDragging)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }

        // Copy is shown only when the dragged data contains files.
        if (e.Data.Contains(DataFormats.Files))
            e.DragEffects = DragDropEffects.Copy;
        else
            e.DragEffects = DragDropEffects.None;
    }

    /// <summary>
    /// The first dropped item decides what happens. A folder is loaded directly and the other items
    /// are ignored. A first file with a supported extension causes every dropped file to be copied
    /// into the session folder, which is then loaded.
    /// </summary>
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
            // The extension is compared in lower case, so "SCAN.PNG" matches ".png". Only the
            // first file is checked against this list. If it is not supported, nothing happens.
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
                        // Any other dropped item that exists as a file is copied as well, whatever
                        // its extension.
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

        // After the dialog closes, status is refreshed only if the license changed.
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

        // With no cards, the save dialog is not shown at all.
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

        // A cancelled save dialog returns null.
        if (result is null)
            return;

        try
        {
            // Only IsReal cards are saved. The name is ScryfallName unless it is null, so an empty
            // ScryfallName is written as it is.
            var editableCards = vm.EditableCards
                .Where(c => c.IsReal)
                .Select(c => (c.ScryfallName ?? c.DisplayName, c.TypeLine, c.IsDoubleFaced));

            // The deck name is the chosen file name without its extension, so "mydeck.xml" gives
            // "mydeck".
            DeckFileService.SaveDeck(
                result.Path.LocalPath,
                Path.GetFileNameWithoutExtension(result.Name),
                vm.CardFolderPath,
                editableCards);

            vm.StatusMessage = $"Deck saved to {result.Name}";
        }
        catch (Exception ex)
        {
            // A save error is shown as a status message instead of escaping this async void
            // handler.
            vm.StatusMessage = $"Failed to save deck: {ex.Message}";
        }
    }

    /// <summary>
    /// Loading only fills in the decklist text and opens the import panel. The cards are downloaded
    /// later through Import.
    /// </summary>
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

        // The deck file is read synchronously on the UI thread after the picker returns.
        var loadResult = DeckFileService.LoadDeck(result[0].Path.LocalPath);

        if (!loadResult.Success)
        {
            // If the load fails without an error text, a generic message is shown.
            vm.StatusMessage = loadResult.Error ?? "Failed to load deck.";
            return;
        }

        // Populate the decklist text and switch to import panel
        vm.DecklistText = loadResult.DecklistText;
        vm.ShowImportPanel = true;
        vm.StatusMessage = $"Loaded deck \"{loadResult.DeckName}\" — {loadResult.Cards.Count} unique cards. Click Import to download.";
    }

    /// <summary>
    /// Returns a transparent Border sized by the slot's bindings. Its Panel stacks the layers in
    /// the order they are added, so later layers are drawn on top. Every inner layer has
    /// hit-testing turned off, so pointer events reach the root border.
    /// </summary>
    private Control BuildSlotOverlay()
    {
        var slotOverlay = new Border
        {
            Name = "SlotOverlay",
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0.4),
            CornerRadius = new CornerRadius(0.5),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // Each overlay gets its own name scope, so the name "SlotOverlay" resolves within that
        // instance.
        var nameScope = new NameScope();
        nameScope.Register("SlotOverlay", slotOverlay);
        NameScope.SetNameScope(slotOverlay, nameScope);

        slotOverlay.Bind(Layoutable.WidthProperty, new Binding("Width"));
        slotOverlay.Bind(Layoutable.HeightProperty, new Binding("Height"));
        // The Dim converter is looked up when the overlay is built. If it is missing, the binding
        // has no converter.
        slotOverlay.Bind(Visual.OpacityProperty, new Binding("IsDimmed")
        {
            Converter = this.FindResource("Dim") as IValueConverter
        });

        var panel = new Panel();
        slotOverlay.Child = panel;

        // Veil over a card the search does not match (the card itself is drawn in the preview image)
        var dimVeil = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF3A3F4B),
            IsHitTestVisible = false
        };
        // The veil is shown whenever the slot's IsDimmed is true.
        dimVeil.Bind(Visual.IsVisibleProperty, new Binding("IsDimmed"));
        panel.Children.Add(dimVeil);

        // Selection highlight
        var selectionBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0x302D9C8F),
            BorderBrush = new ImmutableSolidColorBrush(0xAA2D9C8F),
            BorderThickness = new Thickness(0.6),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        // The highlight is shown while the slot's ShowSwapHighlight is true.
        selectionBorder.Bind(Visual.IsVisibleProperty, new Binding("ShowSwapHighlight"));
        panel.Children.Add(selectionBorder);

        // Insert marker before the slot
        var insertBeforeMarker = new Border
        {
            Background = new ImmutableSolidColorBrush(0xDD2D9C8F),
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(-0.5, 0.5, 0, 0.5),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        // The negative left margin centres the one-point marker on the slot's left edge.
        insertBeforeMarker.Bind(Visual.IsVisibleProperty, new Binding("ShowInsertBefore"));
        panel.Children.Add(insertBeforeMarker);

        // Insert marker after the slot
        var insertAfterMarker = new Border
        {
            Background = new ImmutableSolidColorBrush(0xDD2D9C8F),
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 0.5, -0.5, 0.5),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        // The negative right margin centres the one-point marker on the slot's right edge.
        insertAfterMarker.Bind(Visual.IsVisibleProperty, new Binding("ShowInsertAfter"));
        panel.Children.Add(insertAfterMarker);

        // Empty slot placeholder
        var emptySlotBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0x202D9C8F),
            BorderBrush = new ImmutableSolidColorBrush(0x662D9C8F),
            BorderThickness = new Thickness(0.5),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        // The "+" placeholder is shown for slots whose IsEmpty is true.
        emptySlotBorder.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        emptySlotBorder.Child = new TextBlock
        {
            Text = "+",
            FontSize = 8,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0x662D9C8F),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(emptySlotBorder);

        // Place highlight on an empty slot under a dragged card
        var placeHighlight = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xDD2D9C8F),
            BorderThickness = new Thickness(0.8),
            CornerRadius = new CornerRadius(0.5),
            IsHitTestVisible = false
        };
        // The frame is shown while ShowPlaceHighlight is true.
        placeHighlight.Bind(Visual.IsVisibleProperty, new Binding("ShowPlaceHighlight"));
        panel.Children.Add(placeHighlight);

        // Cut guide frame
        var cutGuideBorder = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFF222A38),
            BorderThickness = new Thickness(0.3),
            CornerRadius = new CornerRadius(0.5),
            Margin = new Thickness(0.5),
            IsHitTestVisible = false
        };
        // FallbackValue keeps the guide hidden when ShowCutGuide cannot be resolved on the item.
        cutGuideBorder.Bind(Visual.IsVisibleProperty, new Binding("ShowCutGuide") { FallbackValue = false });
        panel.Children.Add(cutGuideBorder);

        // Hover frame
        var hoverBorder = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x882D9C8F),
            BorderThickness = new Thickness(0.6),
            CornerRadius = new CornerRadius(0.5),
            Margin = new Thickness(0.3),
            IsHitTestVisible = false
        };
        // This layer draws the frame that the hover handlers switch through IsHovered.
        hoverBorder.Bind(Visual.IsVisibleProperty, new Binding("IsHovered"));
        panel.Children.Add(hoverBorder);

        // Copy count badge
        var copyBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Background = new ImmutableSolidColorBrush(0xDD2D9C8F),
            CornerRadius = new CornerRadius(0, 0.5, 0, 1),
            Padding = new Thickness(1.5, 0.5, 1.5, 0.5),
            Margin = new Thickness(0),
            IsHitTestVisible = false
        };
        // The badge text is CopyCount with "×" appended, so a count of 3 reads "3×". The badge is
        // hidden unless HasMultipleCopies is true.
        copyBadge.Bind(Visual.IsVisibleProperty, new Binding("HasMultipleCopies") { FallbackValue = false });
        copyBadge.Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CopyCount") { StringFormat = "{0}×" },
            FontSize = 3.5,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold
        };
        panel.Children.Add(copyBadge);

        return slotOverlay;
    }

    // Press on a card slot: remember it and the start point; the window's handlers take over the drag.
    private void OnSlotPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press can start a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var slot = HitTestSlot(e);
        // A press on an empty slot or a gap is ignored.
        if (slot == null || !slot.HasCard) return;
        _draggedSlot = slot;
        _dragStartPoint = e.GetPosition(this);
        _dragInitPending = true;
        // Removing the handlers before adding them keeps each attached once, even after repeated
        // presses.
        DetachWindowHandlers();
        PointerMoved += OnWindowPointerMoved;
        PointerReleased += OnWindowPointerReleased;
    }

    /// <summary>
    /// Removing a handler that is not attached does nothing, so this can be called at any point.
    /// </summary>
    private void DetachWindowHandlers()
    {
        PointerMoved -= OnWindowPointerMoved;
        PointerReleased -= OnWindowPointerReleased;
    }
}
