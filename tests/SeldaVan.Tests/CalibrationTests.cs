/*
 * Checks printer colour calibration end to end: it generates a chart and saves its reference,
 * fakes a scan by shifting every colour and shrinking the image to 80%, then analyses the scan
 * into a .cube LUT. Next, CubeLut applies that LUT to the shifted patch colours, which must come
 * back close to the reference. A second test checks the error raised when the reference file is
 * missing.
 */
using SeldaVan.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Xunit;

namespace SeldaVan.Tests;

public class CalibrationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it with everything written to it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("seldavan-cal-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The fake printer shift, for example (200, 100, 250) → (180, 110, 255). Blue at 243 or above
    /// clips to 255, so those values cannot be recovered exactly.
    /// </summary>
    private static Rgba32 Shift(Rgba32 p) => new(
        (byte)(p.R * 0.9), (byte)Math.Min(255, p.G + 10), (byte)Math.Min(255, p.B * 1.05), p.A);

    [Fact]
    public void ScannedChart_IsAnalysedIntoALutThatUndoesTheShift()
    {
        var service = new PrinterCalibrationService();
        var (chart, reference) = service.GenerateChart(150);
        var refPath = Path.Combine(_dir, "chart.json");
        PrinterCalibrationService.SaveReference(reference, refPath);

        // "Scan" the chart: a known colour shift, at 80% of its size
        chart.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < rows.Height; y++)
                foreach (ref var p in rows.GetRowSpan(y)) p = Shift(p);
        });
        // Integer arithmetic, so a 1000×750 chart becomes 800×600.
        chart.Mutate(c => c.Resize(chart.Width * 4 / 5, chart.Height * 4 / 5));
        var scanPath = Path.Combine(_dir, "scan.png");
        chart.SaveAsPng(scanPath);
        chart.Dispose();

        var cubePath = Path.Combine(_dir, "fix.cube");
        var summary = service.AnalyzeScanAndGenerateCube(scanPath, refPath, cubePath);
        // The summary must report every patch as found in the shrunk scan.
        Assert.Contains($"{reference.Patches.Count} of {reference.Patches.Count} patches", summary);

        // The LUT applied to the shifted patch colours brings them back near the reference
        var lut = CubeLut.Load(cubePath);
        // One pixel per patch in a single row holds that patch's shifted colour, so the LUT runs
        // over all patches at once.
        using var patches = new Image<Rgba32>(reference.Patches.Count, 1);
        for (int i = 0; i < reference.Patches.Count; i++)
        {
            var r = reference.Patches[i];
            patches[i, 0] = Shift(new Rgba32(r.R, r.G, r.B));
        }
        lut.Apply(patches);
        // Error per patch is the mean absolute channel difference: being off by (3, 6, 0) gives
        // 3.0. Only the average over all patches is bounded, not each patch.
        var errors = reference.Patches.Select((r, i) =>
        {
            var p = patches[i, 0];
            return (Math.Abs(p.R - r.R) + Math.Abs(p.G - r.G) + Math.Abs(p.B - r.B)) / 3.0;
        }).ToList();
        Assert.True(errors.Average() < 4, $"average error {errors.Average():F1}");
    }

    [Fact]
    public void AnalysingWithoutAChart_ReportsNoReference()
    {
        // The reference path names a file that was never written.
        var ex = Assert.Throws<FileNotFoundException>(() => new PrinterCalibrationService()
            .AnalyzeScanAndGenerateCube(Path.Combine(_dir, "scan.png"), Path.Combine(_dir, "none.json"), Path.Combine(_dir, "x.cube")));
        Assert.Contains("No chart reference found", ex.Message);
    }
}
