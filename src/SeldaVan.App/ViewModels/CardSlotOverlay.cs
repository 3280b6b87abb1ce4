/*
 * Holds where one card slot sits on a page, which card fills it, and bindable flags for hover,
 * dimming and drag-and-drop indicators; only those flags raise change notifications, while
 * position, size, card and copy count do not.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SeldaVan.App.ViewModels;

public partial class CardSlotOverlay : ObservableObject
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int PageSlotIndex { get; set; }
    public EditableCard? Card { get; set; }
    public int GlobalSlotIndex { get; set; }

    /// <summary>
    /// A placeholder card counts as empty, so IsEmpty and HasCard are always opposites: a null or
    /// placeholder card gives true and false.
    /// </summary>
    public bool IsEmpty => Card == null || Card.IsPlaceholder;
    public bool HasCard => Card != null && Card.IsReal;
    public bool IsUpscaled => Card?.IsUpscaled ?? false;
    public int CopyCount { get; set; }
    public bool HasMultipleCopies => CopyCount > 1;

    [ObservableProperty] private bool isHovered;
    [ObservableProperty] private bool isDimmed;
    [ObservableProperty] private bool showSwapHighlight;
    [ObservableProperty] private bool showInsertBefore;
    [ObservableProperty] private bool showInsertAfter;
    [ObservableProperty] private bool showPlaceHighlight;

    public void SetDropMode(DropMode mode)
    {
        // Each flag compares against the same mode, so at most one indicator is on, and any other
        // mode turns all four off.
        ShowSwapHighlight = mode == DropMode.Swap;
        ShowInsertBefore = mode == DropMode.InsertBefore;
        ShowInsertAfter = mode == DropMode.InsertAfter;
        ShowPlaceHighlight = mode == DropMode.Place;
    }

    public void ClearIndicators()
    {
        ShowSwapHighlight = false;
        ShowInsertBefore = false;
        ShowInsertAfter = false;
        ShowPlaceHighlight = false;
    }
}
