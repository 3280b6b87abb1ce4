using System;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.App.Models;
using SeldaVan.App.Services;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace SeldaVan.App.ViewModels;

/// <summary>
/// Main view model for the SeldaVan application.
/// Orchestrates the layout engine, project state, and UI.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    // --- Card Rotation ---

    [ObservableProperty]
    private double _backRotationDeg = 180.0;


    // --- Projector Calibration ---

    [ObservableProperty]
    private bool _useSilhouette;

    // --- Export Options ---

    [ObservableProperty]
    private ExportMode _exportMode = ExportMode.Single;

    [ObservableProperty]
    private bool _showPageInfo;

    [ObservableProperty]
    private string? _outputFolderPath = "";

    // --- Preset Selection ---

    [ObservableProperty]
    private LayoutTemplate? _selectedTemplate;

    [ObservableProperty]
    private string _newTemplateName = "";

    partial void OnBackImagePathChanged(string value)
    {
        if (IsBackPreview) DebouncedRefresh();
    }

    // --- Preview ---

    [ObservableProperty]
    private byte[]? _previewData;

    [ObservableProperty]
    private bool _isBackPreview;

    [ObservableProperty]
    private string _previewLabel = "Front Preview";

    [ObservableProperty]
    private int _previewPageIndex;

    [ObservableProperty]
    private int _previewPageCount = 1;

    // --- Status & Actions ---

    [ObservableProperty]
    private bool _isProcessing;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private string _pageDimensionText = "";

    [ObservableProperty]
    private string? _busyMessage = "Processing Images...";

    [ObservableProperty]
    private string? _errorMessage = "";


    // --- Preset Auto-Apply ---

    partial void OnSelectedPresetChanged(CardSizePreset? value)
    {
        if (value == null) return;

        // Silhouette layouts: only apply corner radius, keep user's page settings
        if (_silhouetteLayouts.Contains(Layout))
        {
            CornerRadiusMM = value.CornerRadiusMM;
            RefreshPreviewAsync();
            return;
        }

        CardWidthMM = value.CardWidthMM;
        CardHeightMM = value.CardHeightMM;

        if (value.BleedMM > 0)
        {
            // Preset has real bleed (e.g. MTG with bleed-edge art)
            CropBleedMM = 1.0;
        }
        else
        {
            // No preset bleed — use the applied bleed amount
            CropBleedMM = AppliedBleedMM;
        }

        InputBleedMM = value.BleedMM;

        CornerRadiusMM = value.CornerRadiusMM;

        RefreshPreviewAsync();
    }

    // --- Auto-Refresh on Quick Settings ---

    partial void OnLayoutChanged(LayoutStyle value)
    {
        if (!_silhouetteLayouts.Contains(value))
            _lastStandardLayout = value;

        // Auto-configure settings based on what the user is crafting
        if (value is LayoutStyle.SilhouetteRight3Col or LayoutStyle.SilhouetteRight4Col
            or LayoutStyle.SilhouetteDown3Row or LayoutStyle.SilhouetteDown4Row)
        {
            // Dice projection: right & below variants
            UseSilhouette = true;
            CropBleedMM = 0;
            CardGapMM = 0;
            PaperSize = PaperSize.Letter;
            ApplyPaperSize(PaperSize);
        }
        else if (value == LayoutStyle.DiceSkeleton)
        {
            UseSilhouette = true;
            CropBleedMM = 0;
            CardGapMM = 0;
            PaperSize = PaperSize.Tabloid;
            ApplyPaperSize(PaperSize);
        }
        else if (value is LayoutStyle.SilhouetteCenter1x2 or LayoutStyle.TokenPuzzleJoin)
        {
            UseSilhouette = true;
            CropBleedMM = 0;
            CardGapMM = 0;
            PaperSize = PaperSize.Legal;
            ApplyPaperSize(PaperSize);
        }

        OnPropertyChanged(nameof(IsSilhouetteLayout));
        OnPropertyChanged(nameof(LayoutOptions));
        DebouncedRefresh();
    }

    partial void OnPaperSizeChanged(PaperSize value)
    {
        ApplyPaperSize(value);
        DebouncedRefresh();
    }

    partial void OnDpiChanged(int value)
    {
        OnPropertyChanged(nameof(ShowDpiWarning));
        OnPropertyChanged(nameof(DpiWarningText));
        DebouncedRefresh();
    }

    partial void OnCardWidthMMChanged(double value) => DebouncedRefresh();
    partial void OnCardHeightMMChanged(double value) => DebouncedRefresh();

    partial void OnCardGapMMChanged(double value)
    {
        // Silhouette layouts are designed for zero gap — snap back if user changes it
        if (IsSilhouetteLayout && value != 0)
        {
            CardGapMM = 0;
            return;
        }
        DebouncedRefresh();
    }

    partial void OnCropBleedMMChanged(double value)
    {
        // Silhouette layouts draw to the edge — snap back if user changes it
        if (IsSilhouetteLayout && value != 0)
        {
            CropBleedMM = 0;
            return;
        }
        DebouncedRefresh();
    }

    partial void OnMarginModeChanged(MarginMode value) => DebouncedRefresh();
    partial void OnMarginTopMMChanged(double value) => DebouncedRefresh();
    partial void OnMarginLeftMMChanged(double value) => DebouncedRefresh();

    // --- Upscale ---

    [ObservableProperty]
    private bool _isUpscaleAvailable;

    [ObservableProperty]
    private string _upscaleStatus = "";

    [ObservableProperty]
    private bool _autoUpscaleOnExport;

    // --- Color Calibration ---

    [ObservableProperty]
    private string? _cubeLutPath;

    [ObservableProperty]
    private string _cubeLutName = "";

    [ObservableProperty]
    private string _calibrationStatus = "";

    [ObservableProperty]
    private bool _hasCalibrationChart;

    // --- Picture Card Database ---

    [ObservableProperty]
    private string _cardSearchFilter = "";

    // --- Update Banner ---

    [ObservableProperty]
    private bool _showUpdateToast;

    [ObservableProperty]
    private string _updateVersion = "";

    [ObservableProperty]
    private string? _updateDownloadUrl;

    [ObservableProperty]
    private string? _updateChangelog = "";
}
