/*
 * Enlarges card images by a fixed scale factor. It uses an ONNX Runtime super-resolution session
 * when one loads, and ImageSharp Lanczos8 resampling otherwise. Initialize locates a model file
 * and opens the session; until then, or after Dispose, every path falls back to Lanczos.
 * UpscaleFileAsync measures a file's print DPI for a given card size, skips images already sharp
 * enough, and overwrites the file. The ONNX path cuts the source into overlapping fixed-size
 * tiles, runs each through the model, stitches the outputs into one image and reports per-tile
 * progress through UpscaleProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SeldaVan.Core.Services;

/* Upscaler with Real-ESRGAN ONNX inference and a Lanczos fallback */
public class ImageUpscaler : IDisposable
{
    /// <summary>
    /// Null until set by the constructor or found by Initialize; BackendName also reads it.
    /// </summary>
    private string? _modelPath;
    private readonly int _scaleFactor;
    /// <summary>
    /// Edge length, in source pixels, of the square tiles fed to the model; together with
    /// _tileOverlap it sets the tile step.
    /// </summary>
    private readonly int _tileSize;
    private readonly int _tileOverlap;
    /// <summary>
    /// IsAiAvailable reads exactly this field, so null means every upscale uses Lanczos.
    /// </summary>
    private InferenceSession? _session;
    public bool IsAiAvailable => _session != null;

    public int ScaleFactor => _scaleFactor;

    public string BackendName =>
        _session != null ? $"✓ Real-ESRGAN loaded — {System.IO.Path.GetFileName(_modelPath)}"
        : LastError != null && _modelPath != null ? $"✗ Failed: {LastError}"
        : $"No model found. Expected in:\n{Path.Combine(AppContext.BaseDirectory, "models")}{Path.DirectorySeparatorChar}";

    public ImageUpscaler(string? modelPath = null, int scaleFactor = 4, int tileSize = 512, int tileOverlap = 32)
    {
        _scaleFactor = scaleFactor;
        _tileSize = tileSize;
        _tileOverlap = tileOverlap;
        _modelPath = modelPath;
    }

    public void Initialize()
    {
        // Once a session exists this returns at once; after a failed attempt, a later call
        // searches and tries loading again.
        if (_session != null) return;
        // A path given to the constructor wins over the search; a search that finds nothing leaves
        // it null, and TryInitOnnx then records the error.
        _modelPath ??= FindModelPath();
        TryInitOnnx();
    }

    public async Task<bool> UpscaleFileAsync(string path, double targetDpi = 300,
                                              double cardWidthMM = 63.0, double cardHeightMM = 88.0,
                                              IProgress<UpscaleProgress>? progress = null,
                                              CancellationToken ct = default,
                                              bool force = false)
    {
        // A missing file is the only case reported as false; load, inference and save failures
        // surface as exceptions.
        if (!File.Exists(path)) return false;

        // Load once, off the calling thread
        using var image = await Task.Run(() => Image.Load<Rgba32>(path), ct);
        // Pixels per inch across the card's physical size. A 745×1040 image on a 63×88 mm card
        // gives about 300.4 and 300.2 DPI; the smaller, 300.2, meets a 300 target, so the file is
        // skipped.
        var dpiX = image.Width / cardWidthMM * 25.4;
        var dpiY = image.Height / cardHeightMM * 25.4;
        var dpi = Math.Min(dpiX, dpiY);
        var fileName = System.IO.Path.GetFileName(path);

        if (!force && dpi >= targetDpi)
        {
            progress?.Report(new UpscaleProgress { FileName = fileName, Status = $"{fileName}: already {dpi:F0} DPI — skipping", Percent = 100, IsComplete = true });
            return true;
        }

        progress?.Report(new UpscaleProgress { FileName = fileName, Status = $"Upscaling {fileName} ({dpi:F0} → {dpi * _scaleFactor:F0} DPI)...", Percent = 0 });

        Image<Rgba32> result;
        // The token given to Task.Run only stops a task that has not started; once running,
        // UpscaleWithOnnx checks it before each tile.
        if (IsAiAvailable)
        {
            // Run the heavy inference off the calling thread
            result = await Task.Run(() => UpscaleWithOnnx(image, fileName, progress, ct), ct);
        }
        else
        {
            result = UpscaleWithLanczos(image);
            progress?.Report(new UpscaleProgress { FileName = fileName, Status = $"{fileName}: upscaled with Lanczos (no ONNX model)", Percent = 100, IsComplete = true });
        }

        // Save off the calling thread
        try
        {
            // Writes PNG data back to the original path whatever its extension, replacing the
            // source file.
            await Task.Run(() => result.SaveAsPng(path), ct);
        }
        finally
        {
            // The result is disposed even if saving throws; the loaded source goes with its using
            // declaration.
            result.Dispose();
        }

        progress?.Report(new UpscaleProgress { FileName = fileName, Status = $"{fileName}: upscale complete ✓", Percent = 100, IsComplete = true });
        return true;
    }

    /// <summary>Upscale an in-memory image and return the result (caller owns both).</summary>
    public Image<Rgba32>? UpscaleInMemory(Image<Rgba32> source, CancellationToken ct = default)
    {
        if (IsAiAvailable)
        {
            // The name only appears in progress text, and no progress is reported here.
            return UpscaleWithOnnx(source, "cache", null, ct);
        }
        else
        {
            return UpscaleWithLanczos(source);
        }
    }

    /// <summary>Quick DPI check from known image dimensions.</summary>
    public bool NeedsUpscale(int imageWidth, int imageHeight, double cardWidthMM, double cardHeightMM, int targetDpi)
    {
        var dpiX = imageWidth / cardWidthMM * 25.4;
        var dpiY = imageHeight / cardHeightMM * 25.4;
        // Allows 10% slack below the target, unlike UpscaleFileAsync. A 680×950 image on a 63×88
        // mm card is about 274 DPI, above 270 for a 300 target, so this returns false while
        // UpscaleFileAsync would still upscale it.
        return Math.Min(dpiX, dpiY) < targetDpi * 0.9;
    }

    private Image<Rgba32> UpscaleWithOnnx(Image<Rgba32> source, string fileName, IProgress<UpscaleProgress>? progress, CancellationToken ct)
    {
        var srcW = source.Width;
        var srcH = source.Height;
        var outW = srcW * _scaleFactor;
        var outH = srcH * _scaleFactor;

        var result = new Image<Rgba32>(outW, outH);

        // Tiles advance by tile size minus overlap, so neighbours share a strip of _tileOverlap
        // pixels that the later tile overwrites when drawn.
        var stepX = _tileSize - _tileOverlap;
        var stepY = _tileSize - _tileOverlap;
        // Example: a 1000-pixel-wide source with 512 tiles and 32 overlap steps by 480, giving
        // ceil(1000/480)=3 columns at x=0, 480 and 960; the last is only 40 pixels wide.
        var tilesX = (int)Math.Ceiling((double)srcW / stepX);
        var tilesY = (int)Math.Ceiling((double)srcH / stepY);
        var totalTiles = tilesX * tilesY;
        var processed = 0;
        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                // The partial result is freed before the cancellation exception leaves, since no
                // caller ever receives it.
                if (ct.IsCancellationRequested) result.Dispose();
                ct.ThrowIfCancellationRequested();

                var srcX = Math.Min(tx * stepX, srcW - 1);
                var srcY = Math.Min(ty * stepY, srcH - 1);
                var tileW = Math.Min(_tileSize, srcW - srcX);
                var tileH = Math.Min(_tileSize, srcH - srcY);

                using var tile = source.Clone(ctx => ctx.Crop(new Rectangle(srcX, srcY, tileW, tileH)));

                // Pad edge tiles to full size (ONNX models expect fixed input dimensions)
                Image<Rgba32> padded;
                if (tileW < _tileSize || tileH < _tileSize)
                {
                    // The unused area stays transparent black, and only the top-left part holding
                    // real pixels is kept after inference.
                    padded = new Image<Rgba32>(_tileSize, _tileSize);
                    padded.Mutate(ctx => ctx.DrawImage(tile, new Point(0, 0), 1f));
                }
                else
                {
                    padded = tile.Clone();
                }

                using var superTile = RunOnnxInference(padded);
                padded.Dispose();

                // Each tile lands at its source position times the scale factor. The crop keeps
                // the part made from real pixels, drops the upscaled padding and clips to the
                // output bounds.
                var outX = srcX * _scaleFactor;
                var outY = srcY * _scaleFactor;
                var outTileW = Math.Min(tileW * _scaleFactor, outW - outX);
                var outTileH = Math.Min(tileH * _scaleFactor, outH - outY);

                using var cropped = superTile.Clone(ctx => ctx.Crop(new Rectangle(0, 0, outTileW, outTileH)));
                result.Mutate(ctx => ctx.DrawImage(cropped, new Point(outX, outY), 1f));

                // Percent uses tiles done over total, so tile 3 of 9 reports 33.
                processed++;
                progress?.Report(new UpscaleProgress
                {
                    FileName = fileName,
                    Status = $"Upscaling {fileName}: tile {processed}/{totalTiles}",
                    Percent = (int)(100.0 * processed / totalTiles)
                });
            }
        }

        return result;
    }

    private Image<Rgba32> RunOnnxInference(Image<Rgba32> tile)
    {
        // Without a session, each tile is Lanczos-resized instead.
        if (_session == null)
            return FallbackResize(tile);

        var w = tile.Width;
        var h = tile.Height;

        // Convert to [1, 3, H, W] float tensor, normalized to [0, 1], RGB order (NCHW layout)
        var input = new float[1 * 3 * h * w];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                var pixel = tile[x, y];
                // Planar NCHW layout: each channel fills a contiguous h*w block, so for a 512×512
                // tile green starts at index 262144 and blue at 524288; alpha is dropped.
                int idx = y * w + x;
                input[idx] = pixel.R / 255f;
                input[h * w + idx] = pixel.G / 255f;
                input[2 * h * w + idx] = pixel.B / 255f;
            }
        }

        try
        {
            var inputTensor = new DenseTensor<float>(input, new[] { 1, 3, h, w });
            // The input name comes from the model's first declared input rather than a fixed
            // string.
            var inputName = _session.InputMetadata.Keys.First();

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
            };

            using var results = _session.Run(inputs);
            var outputTensor = results.First().AsTensor<float>();
            var dims = outputTensor.Dimensions;

            // The output size is read from the returned tensor as batch, channel, height, width;
            // the caller's crop expects it to be the tile size times _scaleFactor.
            var outH = dims[2];
            var outW = dims[3];

            var outImg = new Image<Rgba32>(outW, outH);
            for (int y = 0; y < outH; y++)
            {
                for (int x = 0; x < outW; x++)
                {
                    // Values scale back to 0–255 and are clamped, since model outputs can leave
                    // the 0–1 range; alpha is made fully opaque.
                    byte r = (byte)Math.Clamp(outputTensor[0, 0, y, x] * 255f, 0, 255);
                    byte g = (byte)Math.Clamp(outputTensor[0, 1, y, x] * 255f, 0, 255);
                    byte b = (byte)Math.Clamp(outputTensor[0, 2, y, x] * 255f, 0, 255);
                    outImg[x, y] = new Rgba32(r, g, b, 255);
                }
            }

            return outImg;
        }
        catch (Exception)
        {
            // Any inference error falls back to Lanczos for this tile only, so one image can mix
            // model and Lanczos tiles with no error reported.
            return FallbackResize(tile);
        }
    }

    private Image<Rgba32> UpscaleWithLanczos(Image<Rgba32> source)
    {
        var enlarged = source.Clone();
        enlarged.Mutate(ctx => ctx.Resize(
            source.Width * _scaleFactor,
            source.Height * _scaleFactor,
            KnownResamplers.Lanczos8));
        return enlarged;
    }

    private Image<Rgba32> FallbackResize(Image<Rgba32> tile)
    {
        var enlarged = tile.Clone();
        enlarged.Mutate(ctx => ctx.Resize(
            tile.Width * _scaleFactor,
            tile.Height * _scaleFactor,
            KnownResamplers.Lanczos8));
        return enlarged;
    }

    public string? LastError { get; private set; }

    private void TryInitOnnx()
    {
        // A missing or empty path records an error without throwing and leaves the session null.
        if (string.IsNullOrEmpty(_modelPath) || !File.Exists(_modelPath))
        {
            LastError = "Model file not found";
            return;
        }

        try
        {
            _session = new InferenceSession(_modelPath);
            LastError = null;
        }
        catch (Exception ex)
        {
            // Load failures are caught and kept as the message that BackendName shows.
            LastError = ex.Message;
            _session = null;
        }
    }

    private static string? FindModelPath()
    {
        var appDir = AppContext.BaseDirectory;
        var exeDir = System.IO.Path.GetDirectoryName(Environment.ProcessPath);
        var candidates = new List<string>();

        // Known model filenames (any of these will work)
        var knownNames = new[]
        {
            "realesr-general-x4v3.onnx",
            "realesrgan-x4plus.onnx",
            "Real-ESRGAN-x4plus.onnx",
            "realesrgan-x4.onnx"
        };

        // Directories to scan (in priority order)
        var dirs = new List<string>
        {
            Path.Combine(appDir, "models"),
            "models",
            appDir,
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SeldaVan", "models")
        };

        // When the executable sits outside the base directory, its models folder goes third, ahead
        // of the base directory; the relative "models" entry resolves against the current working
        // directory.
        if (exeDir != null && exeDir != appDir)
            dirs.Insert(2, Path.Combine(exeDir, "models"));

        // Names form the outer loop, so an earlier name in any directory beats a later name in the
        // first directory.
        foreach (var name in knownNames)
        {
            foreach (var dir in dirs)
            {
                candidates.Add(Path.Combine(dir, name));
            }
        }

        // Also auto-detect any .onnx file in the models/ directory (slim drop-in support)
        var modelsDir = Path.Combine(appDir, "models");
        if (Directory.Exists(modelsDir))
        {
            // Other .onnx files in the base models folder are tried only after every known name,
            // in enumeration order.
            foreach (var onnx in Directory.EnumerateFiles(modelsDir, "*.onnx"))
            {
                candidates.Add(onnx);
            }
        }

        // The first existing candidate wins; the result is null when none exists.
        return candidates.FirstOrDefault(File.Exists);
    }

    public void Dispose()
    {
        _session?.Dispose();
        // Clearing the field makes IsAiAvailable false, so later calls use Lanczos unless
        // Initialize runs again.
        _session = null;
    }
}

/// <summary>
/// Percent runs 0–100; IsComplete is set only on a file's skip or finish reports, never on per-tile
/// ones.
/// </summary>
public class UpscaleProgress
{
    public int Percent { get; set; }
    public bool IsComplete { get; set; }
    public string FileName { get; set; } = "";
    public string Status { get; set; } = "";
}
