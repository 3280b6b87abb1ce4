/*
 * Turns page batches into print output. Each batch becomes one front sheet and, when any of its
 * back cards points to an existing file, one back sheet; the layout engine places the cards and
 * the renderer draws the sheet to image bytes. Rendering and saving run on a worker task that
 * reports progress per page. ExportMode then picks numbered PNG files, one PDF, separate front and
 * back PDFs, or one PDF with each back after its front, and the path of the first file is
 * returned.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

public class PdfExportService : IPdfExportService
{
    private readonly ILayoutEngine _layout;
    private readonly ISheetRenderer _renderer;

    public PdfExportService(ILayoutEngine layout, ISheetRenderer renderer)
    {
        _layout = layout;
        _renderer = renderer;
    }

    public async Task<string> ExportAsync(
        List<PageBatch> batches,
        LayoutConfig config,
        string outputDirectory,
        IProgress<BatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(outputDirectory);

        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // Millimetres to PDF points at 72 per inch: a 210 mm width gives 210 / 25.4 * 72 ≈ 595.3
        // pt.
        double wPt = config.EffectivePageWidthMM / 25.4 * 72.0;
        double hPt = config.EffectivePageHeightMM / 25.4 * 72.0;

        // Uses the same per-batch test as the loop below; the count sizes totalPages and, through
        // hasAnyBacks, decides whether backs are rendered at all, so FrontsOnly never renders
        // them.
        int expectedBackPages = config.ExportMode != ExportMode.FrontsOnly
            ? batches.Count(b => b.BackCards.Any(c => c != null && !string.IsNullOrEmpty(c.Path) && File.Exists(c.Path)))
            : 0;
        var hasAnyBacks = expectedBackPages > 0;

        int frontPageCount = batches.Count;
        int totalPages = frontPageCount + expectedBackPages;

        string? primaryOutput = null;
        int actualBackCount = 0;

        // The renderer's async calls are blocked on inside this task; ct is checked once per
        // batch, and since saving starts only after every sheet is rendered, a cancellation during
        // rendering leaves no files behind.
        await Task.Run(() =>
        {
            var frontPages = new List<byte[]>();
            var backPages = new List<byte[]>();
            var currentPage = 0;

            for (int bi = 0; bi < batches.Count; bi++)
            {
                ct.ThrowIfCancellationRequested();
                var b = batches[bi];

                // Render front page
                currentPage++;
                progress?.Report(new BatchProgress
                {
                    CurrentPage = currentPage,
                    TotalPages = totalPages,
                    StatusMessage = $"Rendering page {currentPage} of {totalPages} (front {bi + 1} of {frontPageCount})..."
                });

                // Each sheet gets slots from its own CalculateSlots call; ApplyRotations adds to
                // RotationDegrees, so slots reused across sheets would stack rotations.
                var frontSlots = _layout.CalculateSlots(config, isBackPage: false);
                AssignCards(frontSlots, b.FrontCards);
                ApplyRotations(frontSlots, b.Rotations);
                frontPages.Add(_renderer.RenderSheetAsync(config, frontSlots, false, ct).GetAwaiter().GetResult());

                if (hasAnyBacks)
                {
                    var hasBackCards = b.BackCards.Any(c => c != null && !string.IsNullOrEmpty(c.Path) && File.Exists(c.Path));
                    if (hasBackCards)
                    {
                        currentPage++;
                        progress?.Report(new BatchProgress
                        {
                            CurrentPage = currentPage,
                            TotalPages = totalPages,
                            IsBackSide = true,
                            StatusMessage = $"Rendering page {currentPage} of {totalPages} (back {bi + 1})..."
                        });

                        var backSlots = _layout.CalculateSlots(config, isBackPage: true);
                        AssignCards(backSlots, b.BackCards);
                        ApplyRotations(backSlots, b.Rotations);
                        backPages.Add(_renderer.RenderSheetAsync(config, backSlots, true, ct).GetAwaiter().GetResult());
                    }
                    else
                    {
                        backPages.Add(null!); // placeholder to maintain index alignment
                    }
                }
            }

            // Filter out null placeholders for actual export
            var actualBacks = backPages.Where(p => p != null).ToList();
            // Set inside the task and read by the final progress report after the await.
            actualBackCount = actualBacks.Count;

            // Fronts are numbered by batch, backs by position among rendered backs: with backs
            // only on batches 1 and 3, the third batch's back is saved as Back_002.
            if (config.ExportMode == ExportMode.PngPages)
            {
                for (int j = 0; j < frontPages.Count; j++)
                {
                    progress?.Report(new BatchProgress
                    {
                        CurrentPage = totalPages,
                        TotalPages = totalPages,
                        StatusMessage = $"Saving PNG {j + 1} of {frontPages.Count + actualBackCount}..."
                    });
                    var fp = Path.Combine(outputDirectory, $"SeldaVan_{ts}_Front_{j + 1:D3}.png");
                    File.WriteAllBytes(fp, frontPages[j]);
                    // The first front PNG becomes the returned path; with no batches nothing is
                    // written and null is returned.
                    if (primaryOutput == null) primaryOutput = fp;
                }
                for (int j = 0; j < actualBacks.Count; j++)
                {
                    progress?.Report(new BatchProgress
                    {
                        CurrentPage = totalPages,
                        TotalPages = totalPages,
                        StatusMessage = $"Saving PNG {frontPages.Count + j + 1} of {frontPages.Count + actualBackCount}..."
                    });
                    var bp = Path.Combine(outputDirectory, $"SeldaVan_{ts}_Back_{j + 1:D3}.png");
                    File.WriteAllBytes(bp, actualBacks[j]);
                }
            }
            else if (actualBackCount == 0 || config.ExportMode == ExportMode.FrontsOnly)
            {
                // Fronts only or no backs needed
                primaryOutput = Path.Combine(outputDirectory, $"SeldaVan_{ts}.pdf");
                WritePdf(frontPages, primaryOutput, wPt, hPt, progress, totalPages);
            }
            else if (config.ExportMode == ExportMode.SeparateFrontBack)
            {
                // The front PDF is returned; the back PDF is written beside it with the same
                // timestamp.
                primaryOutput = Path.Combine(outputDirectory, $"SeldaVan_{ts}_Front.pdf");
                WritePdf(frontPages, primaryOutput, wPt, hPt, progress, totalPages, "fronts");

                var bp = Path.Combine(outputDirectory, $"SeldaVan_{ts}_Back.pdf");
                WritePdf(actualBacks, bp, wPt, hPt, progress, totalPages, "backs");
            }
            else // CombinedPdf
            {
                // Uses the null placeholders to pair each front with its own back: three batches
                // with backs on 1 and 3 give F1, B1, F2, F3, B3. Any mode not matched above ends
                // here.
                var mergedPages = new List<byte[]>();
                for (int i = 0; i < frontPages.Count; i++)
                {
                    mergedPages.Add(frontPages[i]);
                    if (i < backPages.Count && backPages[i] != null)
                        mergedPages.Add(backPages[i]!);
                }
                primaryOutput = Path.Combine(outputDirectory, $"SeldaVan_{ts}_Combined.pdf");
                WritePdf(mergedPages, primaryOutput, wPt, hPt, progress, totalPages);
            }
        }, ct);

        // Sent after the worker task finishes, so actualBackCount holds the number of backs
        // actually rendered.
        progress?.Report(new BatchProgress
        {
            CurrentPage = totalPages,
            TotalPages = totalPages,
            StatusMessage = hasAnyBacks
                ? $"Export complete — {frontPageCount} front + {actualBackCount} back pages → {outputDirectory}"
                : $"Export complete — {frontPageCount} pages → {outputDirectory}"
        });

        return primaryOutput!;
    }

    /// <summary>
    /// Each image becomes one page of the configured size, stretched to fill it; CurrentPage stays
    /// at totalPages here because rendering is already done.
    /// </summary>
    private static void WritePdf(
        List<byte[]> pages, string path,
        double wPt, double hPt,
        IProgress<BatchProgress>? progress,
        int totalPages,
        string? label = null)
    {
        var labelSuffix = label != null ? $" ({label})" : "";

        var tempFiles = new List<string>();
        var images = new List<XImage>();
        try
        {
            using var doc = new PdfDocument();
            doc.Info.Title = "SeldaVan Export";
            doc.Info.Creator = "SeldaVan";

            for (int i = 0; i < pages.Count; i++)
            {
                progress?.Report(new BatchProgress
                {
                    CurrentPage = totalPages,
                    TotalPages = totalPages,
                    StatusMessage = $"Embedding page {i + 1} of {pages.Count}{labelSuffix}..."
                });

                // XImage.FromFile loads from a path, so each PNG's bytes go to a uniquely named
                // temp file first.
                var temp = Path.Combine(Path.GetTempPath(), $"seldavan_{Guid.NewGuid():N}.png");
                File.WriteAllBytes(temp, pages[i]);
                tempFiles.Add(temp);

                var page = doc.AddPage();
                page.Width = XUnit.FromPoint(wPt);
                page.Height = XUnit.FromPoint(hPt);

                var img = XImage.FromFile(temp);
                images.Add(img);

                using var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
            }

            progress?.Report(new BatchProgress
            {
                CurrentPage = totalPages,
                TotalPages = totalPages,
                StatusMessage = $"Saving PDF{labelSuffix} ({pages.Count} pages)..."
            });
            doc.Save(path);
        }
        finally
        {
            // Images and temp files are released only after the save, and cleanup errors are
            // ignored so they cannot replace an exception thrown while saving.
            foreach (var img in images)
                try { img.Dispose(); } catch { }
            foreach (var f in tempFiles)
                try { if (File.Exists(f)) File.Delete(f); } catch { }
        }
    }

    private static void AssignCards(List<CardSlot> slots, List<CardEntry> cards)
    {
        // Pairs by index up to the shorter list: with 9 slots and 7 cards, slots 7 and 8 keep
        // whatever Card CalculateSlots gave them and surplus cards are dropped.
        for (int i = 0; i < slots.Count && i < cards.Count; i++)
            slots[i].Card = cards[i];
    }

    /// <summary>
    /// Adds each card's rotation to its slot's base rotation.
    /// </summary>
    private static void ApplyRotations(List<CardSlot> slots, List<int> rotations)
    {
        // Not normalized: a 90-degree slot with a card rotation of 180 ends at 270, and 270 plus
        // 180 would give 450.
        for (int i = 0; i < slots.Count && i < rotations.Count; i++)
            slots[i].RotationDegrees += rotations[i];
    }
}
