/*
 * Contract for exporting page batches to PDF in a directory, returning a string, with optional
 * progress and cancellation.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface IPdfExportService
{
    Task<string> ExportAsync(List<PageBatch> batches, LayoutConfig config, string outputDirectory,
        IProgress<BatchProgress>? progress = null, CancellationToken ct = default);
}
