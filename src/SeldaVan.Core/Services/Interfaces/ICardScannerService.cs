/*
 * Contract for scanning a card directory, then grouping the result into page batches, with an
 * optional default back.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface ICardScannerService
{
    CardScanResult ScanDirectory(string directoryPath);
    List<PageBatch> CreatePageBatches(CardScanResult scan, LayoutConfig config, CardEntry? defaultBack = null);
}
