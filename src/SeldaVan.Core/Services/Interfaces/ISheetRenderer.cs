/*
 * Declares rendering of a full sheet or a preview to bytes, with previews at 150 DPI by default.
 * Card images can be pre-cached with progress reporting, and ClearCache empties that cache.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface ISheetRenderer
{
    Task<byte[]> RenderSheetAsync(LayoutConfig config, List<CardSlot> slots,
        bool isBackPage, CancellationToken ct = default);

    Task<byte[]> RenderPreviewAsync(LayoutConfig config, List<CardSlot> slots,
        bool isBackPage, int previewDpi = 150, CancellationToken ct = default);

    Task PreCacheCardsAsync(IEnumerable<string> cardPaths, LayoutConfig config,
        IProgress<BatchProgress>? progress = null, CancellationToken ct = default);

    void ClearCache();
}
