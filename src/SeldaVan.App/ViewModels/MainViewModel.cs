/*
 * Holds the whole state of the card-sheet editor and drives the services behind it. Card loading
 * and decklist import fill EditableCards, a list padded with placeholders whose order defines the
 * printed pages, and most setting changes lead to a 150 ms debounced preview refresh. BuildConfig
 * copies the observable settings into a LayoutConfig that the preview, overlays, pre-caching and
 * PDF export all read, so a new setting must be added there and to the template mapping before it
 * takes effect everywhere. Per-card edits (bleed, upscale, alternate art, AI style) rewrite the
 * image file in place after a one-time backup to a .originals folder, then clear the renderer
 * cache and re-render. Preview and export share one renderer, so export attaches an upscaler to it
 * for the run and detaches it in every outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.App.Models;
using SeldaVan.App.Services;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using SeldaVan.Core.Services.Interfaces;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Microsoft.Extensions.DependencyInjection;

namespace SeldaVan.App.ViewModels;

/// <summary>
/// Main application view model — orchestrates the UI state and services.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Computes slot rectangles in pixels at the config DPI; both the preview and the overlay
    /// rebuild turn these into millimetres for the view.
    /// </summary>
    private readonly ILayoutEngine _layout;
    /// <summary>
    /// Shared renderer with an image cache. When it is a SheetRenderer, ExportAsync attaches an
    /// upscaler to it, and every command that changes an image file clears its cache.
    /// </summary>
    private readonly ISheetRenderer _renderer;
    private readonly IPdfExportService _export;
    private readonly ICardScannerService _scanner;
    private readonly IScryfallService _scryfall;
    private readonly IPresetService _presets;
    private readonly ITemplateService _templates;
    private readonly IDecklistUrlResolver _urlResolver;
    private readonly IAppSettingsService _appSettings;
    /// <summary>
    /// Lives as long as the view model; InitializeUpscalerAsync must finish before
    /// IsUpscaleAvailable and UpscaleStatus reflect what it found.
    /// </summary>
    private readonly ImageUpscaler _upscaler = new(null, 4, 512, 32);
    private readonly SeldaVanApiClient _apiClient = new();
    [ObservableProperty] private string? _proServerUrl = "https://cards.example";
    /// <summary>
    /// Licence state read by IsPro and LicenseTier; changes reach bindings only when
    /// RefreshLicenseStatus raises their notifications.
    /// </summary>
    private readonly LicenseService _license = new();
    /// <summary>
    /// Pointed at CommunityServerUrl by the constructor; BrowseAlternateArtAsync refuses to run
    /// while it reports itself unconfigured.
    /// </summary>
    private readonly CommunityCardClient _communityClient = new();
    /// <summary>
    /// Read in the constructor to configure the community client and the Pro API client, and again
    /// by the update check.
    /// </summary>
    [ObservableProperty] private string? _communityServerUrl = "https://cards.example";
    /// <summary>
    /// Saved LUT path held back by the constructor until LoadPendingSettings runs; it is cleared
    /// after one attempt whether or not the load succeeds.
    /// </summary>
    private string? _pendingCubeLutPath;
    /// <summary>
    /// Parsed LUT passed into every LayoutConfig by BuildConfig; null means no colour grading. Set
    /// only by LoadCubeLut and cleared by ClearCubeLut or a failed load.
    /// </summary>
    private CubeLut? _activeLut;
    /// <summary>
    /// Null until ConfigureProApi builds it, which the constructor does; ChangeCardStyleAsync
    /// treats null or unavailable as not configured.
    /// </summary>
    private CardStyleService? _styleService;

    [ObservableProperty] private string? cardFolderPath;
    [ObservableProperty] private string? backImagePath;
    [ObservableProperty] private CardScanResult? scanResult;
    [ObservableProperty] private bool hasCards;
    [ObservableProperty] private bool showCardStrip;
    /// <summary>
    /// Backing field for IsDraggingCard; while true, the page count gets one extra page and
    /// page-index changes skip the automatic refresh.
    /// </summary>
    private bool _isDraggingCard;
    [ObservableProperty] private bool isImporting;
    [ObservableProperty] private bool showImportPanel;
    [ObservableProperty] private CardSizePreset? selectedPreset;
    [ObservableProperty] private LayoutStyle layout;
    [ObservableProperty] private PaperSize paperSize;
    [ObservableProperty] private double inputBleedMM;
    [ObservableProperty] private double cardGapMM;
    [ObservableProperty] private double cropBleedMM;
    /// <summary>
    /// Bleed baked into images by the last import; OnSelectedPresetChanged uses it as the crop
    /// bleed for presets without bleed, and ResetAll zeroes it.
    /// </summary>
    [ObservableProperty] private double appliedBleedMM;
    [ObservableProperty] private MarginMode marginMode;
    [ObservableProperty] private double marginTopMM;
    [ObservableProperty] private double marginBottomMM;
    [ObservableProperty] private double marginLeftMM;
    [ObservableProperty] private double marginRightMM;
    /// <summary>
    /// Most recent non-silhouette layout, restored by SetStandardMode; it holds the enum's default
    /// value until a standard layout is first chosen.
    /// </summary>
    private LayoutStyle _lastStandardLayout;
    [ObservableProperty] private GuidesStyle guidesStyle = GuidesStyle.Cross;
    [ObservableProperty] private int brightness;
    [ObservableProperty] private int contrast;
    [ObservableProperty] private int saturation;
    [ObservableProperty] private int blackpoint;
    [ObservableProperty] private BackFlipMode backFlipMode;
    [ObservableProperty] private double backOffsetXmm;
    [ObservableProperty] private double backOffsetYmm;
    [ObservableProperty] private double backRotationDeg;
    [ObservableProperty] private bool useSilhouette;
    [ObservableProperty] private ExportMode exportMode;
    [ObservableProperty] private string? outputFolderPath;
    [ObservableProperty] private LayoutTemplate? selectedTemplate;
    /// <summary>
    /// True only while ApplyTemplate runs, so a SelectedTemplate change raised during an apply does
    /// not start a nested apply.
    /// </summary>
    private bool _applyingTemplate;
    [ObservableProperty] private byte[]? previewData;
    [ObservableProperty] private bool isBackPreview;
    /// <summary>
    /// Zero-based page shown in the preview; refreshes clamp it into the page count by writing this
    /// generated backing field directly.
    /// </summary>
    [ObservableProperty] private int previewPageIndex;
    [ObservableProperty] private bool isProcessing;
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private string? busyMessage;
    [ObservableProperty] private string? errorMessage;
    /// <summary>
    /// Token source of the pending debounced refresh; each new DebouncedRefresh cancels the
    /// previous one, so a burst of changes ends in a single render.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    [ObservableProperty] private bool isUpscaleAvailable;
    [ObservableProperty] private bool autoUpscaleOnExport;
    [ObservableProperty] private string? cubeLutPath;
    [ObservableProperty] private bool hasCalibrationChart;
    [ObservableProperty] private bool showUpdateToast;
    [ObservableProperty] private string? updateDownloadUrl;
    [ObservableProperty] private string? updateChangelog;

    /// <summary>
    /// Writes a new AppSettings holding just these three values whenever the output folder, LUT
    /// path or auto-upscale flag changes. The constructor loads them through the same setters, so a
    /// loaded value that differs from the default also triggers a save of what was just read.
    /// </summary>
    private void SaveAppSettings()
    {
        _appSettings.Save(new AppSettings
        {
            OutputFolderPath = OutputFolderPath,
            CubeLutPath = CubeLutPath,
            AutoUpscaleOnExport = AutoUpscaleOnExport,
        });
    }

    public bool IsProConfigured => _apiClient.IsConfigured;
    public bool IsPro => _license.IsPro;
    /// <summary>
    /// Upper-cases the tier only for a Pro licence, e.g. a tier of "pro" shows as "PRO"; any other
    /// licence shows "FREE".
    /// </summary>
    public string LicenseTier => _license.IsPro ? _license.Tier.ToUpperInvariant() : "FREE";
    public LicenseService License => _license;

    public MainViewModel(
        ILayoutEngine layout, ISheetRenderer renderer, IPdfExportService export,
        ICardScannerService scanner, IScryfallService scryfall, IPresetService presets,
        ITemplateService templates, IDecklistUrlResolver urlResolver, IAppSettingsService appSettings)
    {
        _layout = layout;
        _renderer = renderer;
        _export = export;
        _scanner = scanner;
        _scryfall = scryfall;
        _presets = presets;
        _templates = templates;
        _urlResolver = urlResolver;
        _appSettings = appSettings;

        // Load persisted settings
        var saved = _appSettings.Load();
        // Saved paths are used only if they still exist on disk, so a deleted output folder falls
        // back to the default and a missing LUT is ignored.
        if (!string.IsNullOrEmpty(saved.OutputFolderPath) && Directory.Exists(saved.OutputFolderPath))
            OutputFolderPath = saved.OutputFolderPath;
        if (!string.IsNullOrEmpty(saved.CubeLutPath) && File.Exists(saved.CubeLutPath))
            _pendingCubeLutPath = saved.CubeLutPath; // applied after preset loads
        AutoUpscaleOnExport = saved.AutoUpscaleOnExport;
        // Reflects whether a chart reference from an earlier run is on disk, which
        // AnalyzeCalibrationScanAsync needs before it can compare a scan.
        HasCalibrationChart = File.Exists(PrinterCalibrationService.ChartReferencePath);

        var presetList = _presets.GetAllPresets();
        Presets = new ObservableCollection<CardSizePreset>(presetList);
        // Setting SelectedPreset runs OnSelectedPresetChanged, which copies card size, bleed and
        // corner radius and starts a preview render; an empty preset list leaves it null and
        // nothing is applied.
        SelectedPreset = presetList.FirstOrDefault();

        RefreshTemplateList();
        _communityClient.SetServer(CommunityServerUrl);
        // ConfigureProApi gets the community server URL, so both clients talk to the same server;
        // it also builds the style service and sets the status line.
        ConfigureProApi(CommunityServerUrl);

        // Revalidate license in background if needed
        if (_license.NeedsRevalidation && _license.StoredKey != null)
        {
            // Revalidation runs on the thread pool; the notification is posted back to the UI
            // thread because the IsPro and LicenseTier bindings must be raised there.
            _ = Task.Run(async () =>
            {
                await _license.RevalidateAsync();
                Dispatcher.UIThread.Post(RefreshLicenseStatus);
            });
        }
    }

    /// <summary>
    /// IsPro and LicenseTier are computed from the licence service and have no change notification
    /// of their own, so whatever changes the licence must call this.
    /// </summary>
    public void RefreshLicenseStatus()
    {
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(LicenseTier));
    }

    /// <summary>
    /// Applies the LUT the constructor deferred; the path is checked again because the file may
    /// have disappeared since startup.
    /// </summary>
    public void LoadPendingSettings()
    {
        if (!string.IsNullOrEmpty(_pendingCubeLutPath) && File.Exists(_pendingCubeLutPath))
            LoadCubeLut(_pendingCubeLutPath);
        _pendingCubeLutPath = null;
    }

    /// <summary>
    /// Version.ToString(3) gives major.minor.build; with no entry assembly or no version, the text
    /// falls back to 1.0.0.
    /// </summary>
    [ObservableProperty] private string appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    [ObservableProperty] private string cardsSummary = "No cards loaded";
    [ObservableProperty] private string typeBreakdown = "";
    /// <summary>
    /// One entry per scanned front file, without quantities; the per-copy, page-ordered list is
    /// EditableCards.
    /// </summary>
    public ObservableCollection<CardEntry> LoadedCards { get; } = [];
    public ObservableCollection<EditableCard> EditableCards { get; } = [];
    public ObservableCollection<CardSlotOverlay> CardSlotOverlays { get; } = [];
    /// <summary>
    /// Default overlay page size is US Letter in millimetres (8.5 × 11 in); each refresh replaces
    /// it with the config's effective page size.
    /// </summary>
    private double _overlayPageWidth = 215.9;
    private double _overlayPageHeight = 279.4;
    public double OverlayPageWidth { get => _overlayPageWidth; set => SetProperty(ref _overlayPageWidth, value); }
    public double OverlayPageHeight { get => _overlayPageHeight; set => SetProperty(ref _overlayPageHeight, value); }
    public bool IsDraggingCard { get => _isDraggingCard; set => SetProperty(ref _isDraggingCard, value); }
    /// <summary>
    /// Page capacity cached by each preview or overlay rebuild; PadToFullPages, MoveToPageAsync and
    /// NavigatePageDuringDragAsync use this cached value rather than recomputing the grid.
    /// </summary>
    private int _slotsPerPage = 9;
    public int SlotsPerPage { get => _slotsPerPage; set => SetProperty(ref _slotsPerPage, value); }

    [ObservableProperty] private string decklistText = "";
    [ObservableProperty] private string importStatus = "";
    [ObservableProperty] private double pageWidthMM = 215.9;
    [ObservableProperty] private double pageHeightMM = 279.4;
    [ObservableProperty] private int dpi = 600;
    [ObservableProperty] private int customRows = 3;
    [ObservableProperty] private int customCols = 3;
    [ObservableProperty] private double cardWidthMM = 63;
    [ObservableProperty] private double cardHeightMM = 88;
    [ObservableProperty] private double cornerRadiusMM = 3;
    [ObservableProperty] private double guidesWidthMM = 0.295;
    [ObservableProperty] private string guidesColor = "#000000";
    [ObservableProperty] private double gamma = 1;
    [ObservableProperty] private int whitepoint = 255;
    [ObservableProperty] private bool showPageInfo = true;
    public ObservableCollection<LayoutTemplate> Templates { get; } = [];
    [ObservableProperty] private string newTemplateName = "";
    [ObservableProperty] private string previewLabel = "Front";
    [ObservableProperty] private int previewPageCount = 1;
    [ObservableProperty] private string statusMessage = "Ready";
    [ObservableProperty] private string pageDimensionText = "216×279mm · 600 DPI";
    [ObservableProperty] private string upscaleStatus = "Checking...";
    [ObservableProperty] private string cubeLutName = "None";
    [ObservableProperty] private string calibrationStatus = "";
    [ObservableProperty] private string cardSearchFilter = "";
    [ObservableProperty] private string updateVersion = "";

    public ObservableCollection<CardSizePreset> Presets { get; }

    /// <summary>
    /// Switches between the two option arrays according to Layout; OnLayoutChanged raises this
    /// property so the combo box swaps its items.
    /// </summary>
    public LayoutStyle[] LayoutOptions => IsSilhouetteLayout ? _silhouetteLayoutOptions : _standardLayoutOptions;
    // The same array each time: a new one makes the layout box reselect its old item and write it back
    private static readonly LayoutStyle[] _silhouetteLayoutOptions = Enum.GetValues<LayoutStyle>().Where(l => l.IsSilhouette()).ToArray();
    private static readonly LayoutStyle[] _standardLayoutOptions = Enum.GetValues<LayoutStyle>().Where(l => !l.IsSilhouette()).ToArray();
    public PaperSize[] PaperSizeOptions => Enum.GetValues<PaperSize>();
    /// <summary>
    /// Computed from Layout with no field of its own; OnLayoutChanged raises its notification.
    /// </summary>
    public bool IsSilhouetteLayout => Layout.IsSilhouette();
    public BackFlipMode[] FlipModeOptions => Enum.GetValues<BackFlipMode>();
    public ExportMode[] ExportModeOptions => Enum.GetValues<ExportMode>();
    public GuidesStyle[] GuidesStyleOptions => Enum.GetValues<GuidesStyle>();
    public MarginMode[] MarginModeOptions => Enum.GetValues<MarginMode>();


    [RelayCommand]
    private void ClearOutputFolder()
    {
        OutputFolderPath = null;
        OnPropertyChanged(nameof(OutputFolderDisplay));
        StatusMessage = "Output folder reset to default.";
    }

    /// <summary>
    /// An empty or whitespace path shows the fallback that ExportAsync uses, the Output folder
    /// inside the card folder.
    /// </summary>
    public string OutputFolderDisplay => !string.IsNullOrWhiteSpace(OutputFolderPath)
        ? OutputFolderPath
        : "Default: {card folder}/Output";

    /// <summary>
    /// Copies every template field onto the observable properties. Each setter runs its own change
    /// handler, most of which restart the debounce timer, so the burst ends in one render plus the
    /// final DebouncedRefresh. Layout is set first, so a silhouette layout's automatic paper choice
    /// is then overwritten by the template's PaperSize and page dimensions.
    /// </summary>
    private void ApplyTemplate(LayoutTemplate t)
    {
        _applyingTemplate = true;
        try
        {
            Layout = t.Layout; PaperSize = t.PaperSize;
            PageWidthMM = t.PageWidthMM; PageHeightMM = t.PageHeightMM;
            Dpi = t.Dpi; CustomRows = t.CustomRows; CustomCols = t.CustomCols;
            CardWidthMM = t.CardWidthMM; CardHeightMM = t.CardHeightMM;
            InputBleedMM = t.InputBleedMM; CornerRadiusMM = t.CornerRadiusMM;
            CardGapMM = t.CardGapMM; CropBleedMM = t.CropBleedMM;
            MarginMode = t.MarginMode; MarginTopMM = t.MarginTopMM;
            MarginBottomMM = t.MarginBottomMM; MarginLeftMM = t.MarginLeftMM; MarginRightMM = t.MarginRightMM;
            GuidesStyle = t.GuidesStyle; GuidesWidthMM = t.GuidesWidthMM; GuidesColor = t.GuidesColorA;
            Brightness = t.Brightness; Contrast = t.Contrast; Saturation = t.Saturation;
            Gamma = t.Gamma; Whitepoint = t.Whitepoint; Blackpoint = t.Blackpoint;
            BackFlipMode = t.BackFlipMode; BackOffsetXmm = t.BackOffsetXmm;
            BackOffsetYmm = t.BackOffsetYmm; BackRotationDeg = t.BackRotationDeg;
            UseSilhouette = t.UseSilhouette; ExportMode = t.ExportMode;
            ShowPageInfo = t.ShowPageInfo; OutputFolderPath = t.OutputFolderPath;

            // Presets are matched by card size within 0.1 mm, e.g. a 63 × 88 template picks a 63 ×
            // 88 preset. Selecting it reruns the preset handler, which outside silhouette layouts
            // rewrites size, input and crop bleed and corner radius from the preset, so those
            // template values may not survive.
            var preset = Presets.FirstOrDefault(p => Math.Abs(p.CardWidthMM - t.CardWidthMM) < 0.1 && Math.Abs(p.CardHeightMM - t.CardHeightMM) < 0.1);
            if (preset != null) SelectedPreset = preset;
            StatusMessage = $"Template \"{t.Name}\" applied";
            // Silhouette layouts need zero crop bleed and gap; this runs last so neither the
            // template nor the preset handler leaves them non-zero.
            if (IsSilhouetteLayout) { CropBleedMM = 0; CardGapMM = 0; }
        }
        finally { _applyingTemplate = false; }
        DebouncedRefresh();
    }

    /// <summary>
    /// Mirror of ApplyTemplate and BuildConfig; a new setting must be added to all three to
    /// round-trip through saved templates. PresetName records the current preset or "Custom", but
    /// ApplyTemplate matches presets by size, not by this name.
    /// </summary>
    private LayoutTemplate BuildTemplate(string name) => new()
    {
        Name = name, Layout = Layout, PaperSize = PaperSize,
        PageWidthMM = PageWidthMM, PageHeightMM = PageHeightMM, Dpi = Dpi,
        CustomRows = CustomRows, CustomCols = CustomCols,
        CardWidthMM = CardWidthMM, CardHeightMM = CardHeightMM, InputBleedMM = InputBleedMM,
        CornerRadiusMM = CornerRadiusMM, CardGapMM = CardGapMM, CropBleedMM = CropBleedMM,
        MarginMode = MarginMode, MarginTopMM = MarginTopMM, MarginBottomMM = MarginBottomMM,
        MarginLeftMM = MarginLeftMM, MarginRightMM = MarginRightMM,
        GuidesStyle = GuidesStyle, GuidesWidthMM = GuidesWidthMM, GuidesColorA = GuidesColor,
        Brightness = Brightness, Contrast = Contrast, Saturation = Saturation,
        Gamma = Gamma, Whitepoint = Whitepoint, Blackpoint = Blackpoint,
        BackFlipMode = BackFlipMode, BackOffsetXmm = BackOffsetXmm,
        BackOffsetYmm = BackOffsetYmm, BackRotationDeg = BackRotationDeg,
        UseSilhouette = UseSilhouette, ExportMode = ExportMode, ShowPageInfo = ShowPageInfo,
        OutputFolderPath = OutputFolderPath,
        PresetName = SelectedPreset?.Name ?? "Custom",
    };

    /// <summary>
    /// UpdateMessage is computed from UpdateVersion, so its binding has to be raised here.
    /// </summary>
    partial void OnUpdateVersionChanged(string? value) => OnPropertyChanged(nameof(UpdateMessage));

    partial void OnGuidesStyleChanged(GuidesStyle value) => DebouncedRefresh();

    partial void OnGuidesWidthMMChanged(double value) => DebouncedRefresh();

    partial void OnGuidesColorChanged(string value) => DebouncedRefresh();

    partial void OnBrightnessChanged(int value) => DebouncedRefresh();

    partial void OnContrastChanged(int value) => DebouncedRefresh();

    partial void OnSaturationChanged(int value) => DebouncedRefresh();

    partial void OnGammaChanged(double value) => DebouncedRefresh();

    /// <summary>
    /// Auto-upscale is read only at export time, so changing it persists the choice without
    /// refreshing the preview.
    /// </summary>
    partial void OnAutoUpscaleOnExportChanged(bool value) => SaveAppSettings();

    partial void OnBackFlipModeChanged(BackFlipMode value) => DebouncedRefresh();

    partial void OnBackOffsetXmmChanged(double value) => DebouncedRefresh();

    partial void OnBackOffsetYmmChanged(double value) => DebouncedRefresh();

    /// <summary>
    /// Persisting here covers LoadCubeLut, ClearCubeLut and the LUT produced by printer calibration
    /// alike.
    /// </summary>
    partial void OnCubeLutPathChanged(string? value) => SaveAppSettings();

    /// <summary>
    /// The filter is trimmed and matched case-insensitively as a substring of the display name,
    /// e.g. "bolt" keeps "Lightning Bolt" bright and dims the rest. Empty slots and placeholders
    /// are never dimmed, and an empty filter clears all dimming. Both overlay rebuilds call this
    /// again so new overlays pick up the current filter.
    /// </summary>
    partial void OnCardSearchFilterChanged(string value)
    {
        var filter = value.Trim();
        foreach (var overlay in CardSlotOverlays)
        {
            if (string.IsNullOrEmpty(filter) || overlay.Card is null || overlay.Card.IsPlaceholder)
                overlay.IsDimmed = false;
            else
                overlay.IsDimmed = !overlay.Card.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Output folder changes are persisted immediately, including the reset done by
    /// ClearOutputFolder.
    /// </summary>
    partial void OnOutputFolderPathChanged(string value)
    {
        OnPropertyChanged(nameof(OutputFolderDisplay));
        SaveAppSettings();
    }

    partial void OnUseSilhouetteChanged(bool value) => DebouncedRefresh();

    /// <summary>
    /// Picking a template in the list applies it at once; a null selection does nothing.
    /// </summary>
    partial void OnSelectedTemplateChanged(LayoutTemplate? value)
    {
        if (value is not null && !_applyingTemplate)
            ApplyTemplate(value);
    }

    /// <summary>
    /// The label and the rendered side flip together; overlays are built only for the front side.
    /// </summary>
    partial void OnIsBackPreviewChanged(bool value)
    {
        PreviewLabel = value ? "Back" : "Front";
        DebouncedRefresh();
    }

    /// <summary>
    /// PreviewPageLabel and both navigation flags derive from the index. During a drag,
    /// NavigatePageDuringDragAsync renders right after setting the index, so the debounced refresh
    /// is skipped to avoid a second render.
    /// </summary>
    partial void OnPreviewPageIndexChanged(int value)
    {
        OnPropertyChanged(nameof(PreviewPageLabel));
        OnPropertyChanged(nameof(CanGoNextPage));
        OnPropertyChanged(nameof(CanGoPreviousPage));
        if (!IsDraggingCard) DebouncedRefresh();
    }

    partial void OnPreviewPageCountChanged(int value)
    {
        OnPropertyChanged(nameof(PreviewPageLabel));
        OnPropertyChanged(nameof(CanGoNextPage));
        OnPropertyChanged(nameof(CanGoPreviousPage));
    }

    /// <summary>
    /// IsBusy is derived from BusyMessage; every path that shows the busy overlay ends it by
    /// setting null.
    /// </summary>
    partial void OnBusyMessageChanged(string? value) => OnPropertyChanged(nameof(IsBusy));

    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Only the back side shows the default back image, so a front preview needs no re-render.
    /// </summary>
    partial void OnBackImagePathChanged(string value)
    {
        if (IsBackPreview) DebouncedRefresh();
    }

    // --- Preset Auto-Apply ---

    partial void OnSelectedPresetChanged(CardSizePreset? value)
    {
        // A null preset is ignored, which is the case while the preset list is empty.
        if (value == null) return;

        // Silhouette layouts: only apply corner radius, keep user's page settings
        if (Layout.IsSilhouette())
        {
            // Silhouette layouts keep their own card size, page and zero crop bleed, so only the
            // corner radius comes from the preset.
            CornerRadiusMM = value.CornerRadiusMM;
            RefreshPreviewAsync();
            return;
        }

        CardWidthMM = value.CardWidthMM;
        CardHeightMM = value.CardHeightMM;

        // Crop bleed is 1.0 mm when the preset's images carry bleed, otherwise the bleed the last
        // import baked in. E.g. a preset with BleedMM 3 gives CropBleedMM 1.0; a preset with 0
        // after an import at 3 mm gives 3.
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

        // InputBleedMM records how much bleed the preset's images carry, separately from how much
        // is cropped off.
        InputBleedMM = value.BleedMM;

        CornerRadiusMM = value.CornerRadiusMM;

        RefreshPreviewAsync();
    }

    // --- Auto-Refresh on Quick Settings ---

    partial void OnLayoutChanged(LayoutStyle value)
    {
        // Only standard layouts are remembered, so leaving silhouette mode returns to the last one
        // the user chose.
        if (!value.IsSilhouette())
            _lastStandardLayout = value;

        // Auto-configure settings based on what the user is crafting
        if (value.IsSilhouette())
        {
            // Silhouette layouts: the paper that the layout's description names
            var description = Converters.EnumDescriptionConverter.GetDescription(value);
            // The paper is picked from the layout's enum description text: Legal if it mentions
            // Legal, A4 if it mentions A4, Letter otherwise. Changing PaperSize already applies
            // the dimensions through OnPaperSizeChanged; the explicit ApplyPaperSize covers the
            // case where PaperSize already held that value and no change fired.
            UseSilhouette = true;
            CropBleedMM = 0;
            CardGapMM = 0;
            PaperSize = description.Contains("Legal") ? PaperSize.Legal
                : description.Contains("A4") ? PaperSize.A4 : PaperSize.Letter;
            ApplyPaperSize(PaperSize);
        }

        // Both properties derive from Layout and have no fields, so the view learns of the new
        // option set only through these notifications.
        OnPropertyChanged(nameof(IsSilhouetteLayout));
        OnPropertyChanged(nameof(LayoutOptions));
        DebouncedRefresh();
    }

    /// <summary>
    /// Custom or unknown paper sizes keep the current page dimensions through ApplyPaperSize's
    /// default arm.
    /// </summary>
    partial void OnPaperSizeChanged(PaperSize value)
    {
        ApplyPaperSize(value);
        DebouncedRefresh();
    }

    /// <summary>
    /// The warning text depends on both Dpi and the page size, so both bindings are raised.
    /// </summary>
    partial void OnDpiChanged(int value)
    {
        OnPropertyChanged(nameof(ShowDpiWarning));
        OnPropertyChanged(nameof(DpiWarningText));
        DebouncedRefresh();
    }

    partial void OnCardWidthMMChanged(double value) => DebouncedRefresh();
    partial void OnCardHeightMMChanged(double value) => DebouncedRefresh();
    partial void OnInputBleedMMChanged(double value) => DebouncedRefresh();

    /// <summary>
    /// Writing 0 re-enters this handler with value 0, which passes the check and refreshes, so a
    /// rejected edit still renders once.
    /// </summary>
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

    /// <summary>
    /// Same snap-back pattern as the gap: the write of 0 re-enters this handler and performs the
    /// refresh.
    /// </summary>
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
    partial void OnMarginBottomMMChanged(double value) => DebouncedRefresh();
    partial void OnMarginRightMMChanged(double value) => DebouncedRefresh();
    partial void OnCustomRowsChanged(int value) => DebouncedRefresh();
    partial void OnCustomColsChanged(int value) => DebouncedRefresh();
    partial void OnWhitepointChanged(int value) => DebouncedRefresh();
    partial void OnBlackpointChanged(int value) => DebouncedRefresh();


    // ── Summary computation ──

    /// <summary>Compute the cards summary and type breakdown strings.</summary>
    private void UpdateCardsSummary()
    {
        // IsReal excludes placeholders, so padding never inflates the counts.
        var realCards = EditableCards.Count(c => c.IsReal);
        var doubleSidedCount = EditableCards.Count(c => c.IsReal && c.IsDoubleFaced);

        CardsSummary = $"{realCards} cards — {doubleSidedCount} double-sided";

        // Build type breakdown from cards that have type info
        var typedCards = EditableCards.Where(c => c.IsReal && !string.IsNullOrEmpty(c.TypeLine)).ToList();
        // Without type information, such as cards loaded from a folder with no metadata file, the
        // breakdown stays empty rather than showing only a total.
        if (typedCards.Count == 0)
        {
            TypeBreakdown = "";
            return;
        }

        // Group by primary card type
        var typeGroups = typedCards.GroupBy(c => GetPrimaryType(c.TypeLine!))
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Sort order: Creature, Instant, Sorcery, Enchantment, Artifact, Planeswalker, Battle, Land, then others
        var sortOrder = new[] { "Creature", "Instant", "Sorcery", "Enchantment", "Artifact", "Planeswalker", "Battle", "Land" };
        // Example: two "Creature — Elf" cards, one "Instant" and one "Conspiracy" give "2
        // Creatures, 1 Instant, 1 Conspiracy — Total: 4". Known types follow the fixed order
        // below, and each is removed from the dictionary once listed so the second loop sees only
        // leftovers.
        var parts = new List<string>();

        foreach (var type in sortOrder)
        {
            if (typeGroups.TryGetValue(type, out var count))
            {
                parts.Add($"{count} {Pluralize(type, count)}");
                typeGroups.Remove(type);
            }
        }

        // Add remaining unknown types
        foreach (var kvp in typeGroups.OrderByDescending(g => g.Value))
        {
            // Leftover types follow the fixed ones, largest count first.
            parts.Add($"{kvp.Value} {Pluralize(kvp.Key, kvp.Value)}");
        }

        TypeBreakdown = string.Join(", ", parts) + " — Total: " + realCards;
    }

    /// <summary>
    /// Adds "s", or turns a final "y" into "ies": "Sorcery" with 2 gives "Sorceries", "Land" with 3
    /// gives "Lands". Only a count of exactly 1 keeps the singular, so 0 is pluralised.
    /// </summary>
    private static string Pluralize(string type, int count)
    {
        if (count == 1) return type;
        // Simple English pluralization
        if (type.EndsWith("y", StringComparison.OrdinalIgnoreCase))
            return type[..^1] + "ies";
        return type + "s";
    }

    // ── Import decklist ──

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ImportDecklistAsync(CancellationToken ct)
    {
        // IncludeCancelCommand gives the view a cancel command that trips ct; blank text does
        // nothing and leaves the status untouched.
        if (string.IsNullOrWhiteSpace(DecklistText)) return;

        IsImporting = true;
        ImportStatus = "Parsing decklist...";
        try
        {
            // Starts as the raw text and is replaced by the fetched list when the text is a URL
            // the resolver accepts.
            var decklist = DecklistText;

            // Check if input is a URL from a supported site
            if (_urlResolver.IsUrl(DecklistText.Trim()))
            {
                var site = _urlResolver.DetectSite(DecklistText.Trim());
                ImportStatus = site != null
                    ? $"Fetching decklist from {site}..."
                    : "Resolving URL...";

                // A failed fetch ends the import with the resolver's error, or a generic message;
                // the finally still clears IsImporting.
                var fetchResult = await _urlResolver.ResolveAsync(DecklistText.Trim(), ct);
                if (!fetchResult.Success)
                {
                    ImportStatus = fetchResult.Error ?? "Could not fetch decklist from URL.";
                    return;
                }

                ImportStatus = $"Fetched decklist from {fetchResult.Site}. Resolving cards...";
                decklist = fetchResult.DecklistText!;
            }

            // Lines are counted only for status messages; Scryfall parsing works on the whole
            // text.
            var inputLines = decklist.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            ImportStatus = $"Parsed {inputLines.Length} lines. Looking up cards on Scryfall...";

            var cards = await _scryfall.ParseDecklistAsync(decklist, ct);
            // An empty result shows the first non-blank line to help spot a format mistake.
            if (cards.Count == 0)
            {
                ImportStatus = $"No cards found from {inputLines.Length} lines. Check format (e.g. '4 Lightning Bolt'). First line: \"{inputLines.FirstOrDefault()}\"";
                return;
            }

            // Sums quantities, so "4 Lightning Bolt" counts as 4 here while cards.Count counts it
            // once.
            var totalCards = cards.Sum(c => c.Quantity);
            // The merge path runs only when real cards are already loaded; otherwise the import
            // replaces the workspace through a fresh folder load.
            var hasExistingCards = HasCards && EditableCards.Any(c => c.IsReal);
            var existingCount = 0;

            string downloadDir;

            // If re-importing and we already have a card folder that was a prior import,
            // append to the same folder (Scryfall cache prevents duplicate downloads)
            if (!string.IsNullOrEmpty(CardFolderPath) && HasCards &&
                CardFolderPath.Contains(Path.Combine("SeldaVan", "Downloads")))
            {
                // The current folder is reused only when it is itself a Downloads folder from an
                // earlier import. existingCount skips back images and dot-files and becomes the
                // starting file index, so new files are numbered after the existing ones.
                downloadDir = CardFolderPath;
                existingCount = Directory.GetFiles(downloadDir)
                    .Where(f => !f.Contains("[Back]") && !Path.GetFileName(f).StartsWith("."))
                    .ToArray().Length;
                ImportStatus = $"Adding {totalCards} cards to existing {existingCount}...";
            }
            else
            {
                // Otherwise each import gets its own folder under Documents, named by local date
                // and time down to the second.
                downloadDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "SeldaVan", "Downloads",
                    DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                ImportStatus = hasExistingCards
                    ? $"Downloading {totalCards} cards (will merge with existing)..."
                    : $"Found {cards.Count} unique cards ({totalCards} total). Downloading images...";
            }

            // Progress posts each report through the synchronization context captured when it is
            // created, so a report can arrive after the awaited download has already returned or
            // thrown.
            var progress = new Progress<BatchProgress>(p =>
            {
                if (!IsImporting) return; // a report queued before a cancel or error must not hide its message
                ProgressPercent = p.Percent;
                ImportStatus = p.StatusMessage;
            });

            // Download images — done before scan so scan sees all cards
            var dlBleed = SelectedPreset?.RecommendedBleedMM ?? 3.0;
            // A missing preset or a non-positive recommendation falls back to 3 mm. The same value
            // is then recorded as both AppliedBleedMM and CropBleedMM, since the downloaded images
            // carry that bleed.
            if (dlBleed <= 0) dlBleed = 3.0;
            // Snapshot of the folder before downloading; the merge path treats only files missing
            // from this set as new, so earlier imports in a reused folder are not appended twice.
            var filesBefore = Directory.Exists(downloadDir) ? Directory.GetFiles(downloadDir).ToHashSet() : new HashSet<string>();
            await _scryfall.DownloadCardsAsync(cards, downloadDir, downloadBacks: true, progress: progress, ct: ct,
                cornerRadiusMM: CornerRadiusMM, bleedMM: dlBleed, startFileIndex: existingCount);
            AppliedBleedMM = dlBleed;
            CropBleedMM = dlBleed;

            if (hasExistingCards)
            {
                // Build a name lookup for type info from the resolved cards
                var typeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Type lines are keyed by card name and by its file-safe form (invalid filename
                // characters replaced with "_"), because ParseCardName reads names back from file
                // names.
                foreach (var card in cards)
                {
                    if (!string.IsNullOrEmpty(card.TypeLine))
                    {
                        typeMap[card.Name] = card.TypeLine;
                        var sanitized = string.Join("_", card.Name.Split(Path.GetInvalidFileNameChars()));
                        typeMap[sanitized] = card.TypeLine;
                    }
                }

                // Count existing copies per card name to avoid duplicates
                var existingCounts = EditableCards
                    .Where(c => c.IsReal)
                    .GroupBy(c => ParseCardName(c.Path), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

                // Run a full scan identical to "Load Folder" so pairing logic is unified
                var newScan = _scanner.ScanDirectory(downloadDir);
                // Remove placeholders that PadToFullPages added from the prior state
                // before appending new card entries — otherwise placeholders would
                // sit in the middle of EditableCards and break page boundaries.
                while (EditableCards.Count > 0 && EditableCards[^1].IsPlaceholder)
                    EditableCards.RemoveAt(EditableCards.Count - 1);

                // existingCounts tracks copies already loaded per name. Example: 2 Lightning Bolt
                // loaded and a new file with quantity 4 adds 2 copies; the count drops to max(0, 2
                // − 4) = 0, so a further file of that name adds its full quantity.
                var added = 0;
                var skipped = 0;
                var newPaths = new List<string>();

                // Append singles from the new scan, skipping copies already loaded.
                foreach (var card in newScan.FrontCards)
                {
                    // Files that existed before this download are skipped without touching the
                    // counts.
                    if (filesBefore.Contains(card.Path)) continue;
                    var cardName = ParseCardName(card.Path);
                    var qty = card.Quantity;
                    var existing = existingCounts.GetValueOrDefault(cardName, 0);
                    var toAdd = Math.Max(0, qty - existing);
                    existingCounts[cardName] = Math.Max(0, existing - qty);
                    if (toAdd == 0)
                    {
                        skipped += qty;
                        continue;
                    }

                    // One thumbnail per file, shared by every copy added below.
                    var thumb = await GenerateThumbnailAsync(card.Path);
                    // The CardEntry is shared by every copy, so this crop bleed applies to all of
                    // them.
                    card.CropBleedMM = dlBleed;
                    if (!string.IsNullOrEmpty(card.Path)) newPaths.Add(card.Path);

                    for (var i = 0; i < toAdd; i++)
                    {
                        EditableCards.Add(new EditableCard
                        {
                            Front = card,
                            Back = card.CustomBack,
                            ThumbnailData = thumb,
                            ScryfallName = cardName,
                            TypeLine = typeMap.GetValueOrDefault(cardName)
                        });
                        added++;
                    }
                }

                // Append paired (double-sided) cards from the new scan
                foreach (var pair in newScan.PairedCards)
                {
                    // Double-faced cards follow the same dedupe rule keyed by the front file, and
                    // both faces are queued for pre-caching.
                    if (filesBefore.Contains(pair.Front.Path)) continue;
                    var cardName = ParseCardName(pair.Front.Path);
                    var qty = pair.Front.Quantity;
                    var existing = existingCounts.GetValueOrDefault(cardName, 0);
                    var toAdd = Math.Max(0, qty - existing);
                    existingCounts[cardName] = Math.Max(0, existing - qty);
                    if (toAdd == 0)
                    {
                        skipped += qty;
                        continue;
                    }

                    var thumb = await GenerateThumbnailAsync(pair.Front.Path);
                    pair.Front.CropBleedMM = dlBleed;
                    if (!string.IsNullOrEmpty(pair.Front.Path)) newPaths.Add(pair.Front.Path);
                    if (!string.IsNullOrEmpty(pair.Back.Path)) newPaths.Add(pair.Back.Path);

                    for (var i = 0; i < toAdd; i++)
                    {
                        EditableCards.Add(new EditableCard
                        {
                            Front = pair.Front,
                            Back = pair.Back,
                            ThumbnailData = thumb,
                            ScryfallName = cardName,
                            TypeLine = typeMap.GetValueOrDefault(cardName)
                        });
                        added++;
                    }
                }

                // Pad to full pages and refresh
                PadToFullPages();
                // Padding restores whole pages after the trailing placeholders were stripped; the
                // summary and flags then reflect the merged set.
                UpdateCardsSummary();
                HasCards = EditableCards.Any(c => c.IsReal);
                ShowCardStrip = HasCards;

                // Pre-cache the newly imported card images for smooth navigation
                if (newPaths.Count > 0)
                {
                    // Pre-caching uses the current config, including the crop bleed just set, and
                    // reports on the status line rather than the import status.
                    var config = BuildConfig();
                    var cacheProgress = new Progress<BatchProgress>(p => StatusMessage = p.StatusMessage);
                    await _renderer.PreCacheCardsAsync(newPaths, config, cacheProgress);
                }

                await RefreshPreviewAsync();
                // The message separates new copies from those skipped as already loaded; the total
                // counts real cards only.
                if (added > 0 && skipped > 0)
                    ImportStatus = $"Added {added} new cards, {skipped} already present (total: {EditableCards.Count(c => c.IsReal)})";
                else if (added > 0)
                    ImportStatus = $"Added {added} cards (total: {EditableCards.Count(c => c.IsReal)})";
                else
                    ImportStatus = $"All {skipped} cards already loaded — nothing to add";
            }
            else
            {
                // Fresh import — just load the folder normally (downloads already done)
                CardFolderPath = downloadDir;
                // A fresh import goes through the same folder load as a manual one, with
                // fromScryfall set so each card keeps its name for later Scryfall lookups.
                await LoadCardsFromFolderCoreAsync(fromScryfall: true);

                ImportStatus = $"Imported {cards.Count} cards successfully!";
            }
            // The panel closes only after success; cancellation and errors leave it open showing
            // their message.
            ShowImportPanel = false;
        }
        catch (OperationCanceledException)
        {
            ImportStatus = "Import cancelled.";
        }
        catch (HttpRequestException ex)
        {
            ImportStatus = $"Network error: {ex.Message}. Check your internet connection.";
        }
        catch (Exception ex)
        {
            ImportStatus = $"Error: {ex.Message}";
        }
        finally
        {
            // IsImporting is cleared here so the progress callback drops any report still queued.
            IsImporting = false;
            BusyMessage = null;
        }
    }

    // ── Export ──

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ExportAsync(CancellationToken ct)
    {
        // Only real cards count; a list holding nothing but placeholders is treated as empty.
        if (!EditableCards.Any(c => c.IsReal))
        {
            StatusMessage = "Load cards first before exporting.";
            return;
        }

        IsProcessing = true;
        ProgressPercent = 0;
        BusyMessage = "Exporting PDF...";

        try
        {
            var config = BuildConfig();

            // The upscaler hook exists only on the concrete SheetRenderer. With auto-upscale on,
            // the cache is cleared so cards are prepared again through the upscaler; the 63 × 88
            // mm and 600 DPI passed after export match this view model's default card size and
            // DPI.
            if (_renderer is SheetRenderer sr)
            {
                sr.SetAutoUpscaler(
                    AutoUpscaleOnExport ? _upscaler : null,
                    CardWidthMM, CardHeightMM, Dpi);
                if (AutoUpscaleOnExport)
                {
                    // Drop cached previews so export renders with the upscaler.
                    _renderer.ClearCache();
                }
            }

            // When a default back image is loaded, pass it as DefaultBack for
            // batches that need it.
            CardEntry? defaultBackEntry = null;
            // The default back is used only if its file still exists.
            if (!string.IsNullOrEmpty(BackImagePath) && File.Exists(BackImagePath))
                defaultBackEntry = new CardEntry { Path = BackImagePath };

            var batches = BuildBatchesFromEditableCards(config, defaultBackEntry);

            // A configured output folder must exist; otherwise PDFs go to Output inside the card
            // folder, or to Output under the working directory when no folder is loaded.
            var outputDir = !string.IsNullOrWhiteSpace(OutputFolderPath)
                && Directory.Exists(OutputFolderPath)
                ? OutputFolderPath
                : Path.Combine(CardFolderPath ?? ".", "Output");

            var progress = new Progress<BatchProgress>(p =>
            {
                ProgressPercent = p.Percent;
                StatusMessage = p.StatusMessage;
                BusyMessage = "Exporting PDF\n" + p.StatusMessage;
            });

            // The returned path is the written file; when it is null or missing, nothing is
            // opened.
            var outputPath = await _export.ExportAsync(batches, config, outputDir, progress, ct);

            // Restore default preview settings — the renderer is shared with the UI.
            if (_renderer is SheetRenderer sr2)
            {
                // After an upscaled export the cache is kept; after a plain one it is cleared.
                // Renderers other than SheetRenderer always get a cache clear.
                sr2.SetAutoUpscaler(null, 63.0, 88.0, 600);
                if (!AutoUpscaleOnExport)
                    _renderer.ClearCache();
            }
            else
            {
                _renderer.ClearCache();
            }

            ProgressPercent = 100;
            StatusMessage = $"Export complete — {batches.Count} pages → {outputDir}";
            // A short pause lets the 100 % state show before the viewer opens; cancelling during
            // it skips opening the file.
            await Task.Delay(500, ct);

            if (outputPath != null && File.Exists(outputPath))
            {
                try
                {
                    // On macOS the file is passed to the open command as a separate argument, so
                    // spaces need no quoting; elsewhere the shell opens it with its default
                    // application.
                    if (OperatingSystem.IsMacOS())
                    {
                        var openInfo = new ProcessStartInfo("open");
                        openInfo.ArgumentList.Add(outputPath);
                        Process.Start(openInfo);
                    }
                    else
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = outputPath,
                            UseShellExecute = true
                        });
                }
                catch { /* no desktop opener: the status above already reports the export */ }
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Export cancelled.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // a cancelled or failed export must not leave its upscaler, nor the cards it upscaled,
            // in the renderer the preview shares
            (_renderer as SheetRenderer)?.SetAutoUpscaler(null, 63.0, 88.0, 600);
            IsProcessing = false;
            BusyMessage = null;
        }
    }

    /// <summary>
    /// Build printable batches from the EditableCard collection.
    /// Each group of cards becomes one batch with a pair of front/back pages.
    /// Rotations from EditableCard are carried through to each batch.
    /// </summary>
    private List<PageBatch> BuildBatchesFromEditableCards(LayoutConfig config, CardEntry? defaultBack)
    {
        // Pages are cut by grid capacity. Example: 27 entries at 9 per page give pages starting at
        // 0, 9 and 18; a page of only placeholders is skipped, so page numbers stay consecutive.
        var perPage = config.GetGridDimensions().PerPage;
        var batches = new List<PageBatch>();
        var pageNum = 1;

        for (var i = 0; i < EditableCards.Count; i += perPage)
        {
            var pageCards = EditableCards.Skip(i).Take(perPage).ToList();
            if (pageCards.All(c => c.IsPlaceholder)) continue;

            // Convert EditableCard to CardEntry, using back image if double-sided
            var frontEntries = pageCards.Select(ec => ec.IsPlaceholder ? new CardEntry() : ec.Front).ToList();
            // Back per slot: blank for placeholders and for fronts-only export, then the card's
            // own back, then the per-card custom back, the default back and finally a blank entry.
            var backEntries = pageCards.Select(ec =>
            {
                if (ec.IsPlaceholder) return new CardEntry();
                if (config.ExportMode == ExportMode.FrontsOnly) return new CardEntry();
                if (ec.Back != null) return ec.Back;
                // Per-card custom back takes priority over the global default
                return ec.Front.CustomBack ?? defaultBack ?? new CardEntry();
            }).ToList();

            // Placeholders get rotation 0 so the rotation list stays aligned with the front and
            // back lists.
            var pageRotations = pageCards.Select(c => c.IsPlaceholder ? 0 : c.Rotation).ToList();

            batches.Add(new PageBatch
            {
                PageNumber = pageNum++,
                FrontCards = frontEntries,
                BackCards = backEntries,
                Rotations = pageRotations
            });
        }

        return batches;
    }

    // ── Color Adjustments ──
    [RelayCommand]
    private void ResetColorAdjustments()
    {
        // Neutral values: no offsets, gamma 1 and the full 0–255 level range; each setter triggers
        // the debounced refresh.
        Brightness = 0;
        Contrast = 0;
        Saturation = 0;
        Gamma = 1.0;
        Whitepoint = 255;
        Blackpoint = 0;
    }

    // ── Update check (startup toast) ──

    /// <summary>Toast message shown when an update is available.</summary>
    public string UpdateMessage => $"SeldaVan {UpdateVersion} is available!";

    /// <summary>
    /// Check for updates and show a toast if one is available.
    /// </summary>
    public async Task CheckForUpdatesAsync()
    {
        // Asks the community server about the stable channel; a null result leaves the toast
        // hidden.
        var info = await SeldaVan.App.Services.UpdateCheckService.CheckAsync(
            CommunityServerUrl, "stable");

        if (info != null)
        {
            UpdateVersion = info.LatestVersion;
            UpdateDownloadUrl = info.DownloadUrl;
            UpdateChangelog = info.Changelog;
            ShowUpdateToast = true;
        }
    }

    [RelayCommand]
    private void DismissUpdateToast()
    {
        ShowUpdateToast = false;
    }

    [RelayCommand]
    private void OpenUpdateDownload()
    {
        // Same opener split as export; any failure is ignored and the toast closes either way.
        if (string.IsNullOrEmpty(UpdateDownloadUrl)) return;
        try
        {
            if (OperatingSystem.IsMacOS())
            {
                var openInfo = new System.Diagnostics.ProcessStartInfo("open");
                openInfo.ArgumentList.Add(UpdateDownloadUrl);
                System.Diagnostics.Process.Start(openInfo);
            }
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = UpdateDownloadUrl,
                    UseShellExecute = true
                });
        }
        catch { }
        ShowUpdateToast = false;
    }

    [RelayCommand]
    private void SaveTemplate()
    {
        // The name is trimmed; a blank name is rejected before anything is written.
        var name = NewTemplateName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusMessage = "Enter a template name first.";
            return;
        }

        var template = BuildTemplate(name);
        try { _templates.SaveTemplate(template); }
        catch (Exception ex)
        {
            StatusMessage = $"Could not save template: {ex.Message}";
            return;
        }
        RefreshTemplateList();

        // The saved template is found by exact name after reloading the list; selecting it runs
        // ApplyTemplate with the values just saved, which ends in a preview refresh.
        SelectedTemplate = Templates.FirstOrDefault(t => t.Name == name);
        NewTemplateName = "";
        StatusMessage = $"Template \"{name}\" saved";
    }

    [RelayCommand]
    private void DeleteTemplate()
    {
        // Built-in templates are never removed; a null selection gets the same message.
        if (SelectedTemplate == null || SelectedTemplate.IsBuiltIn)
        {
            StatusMessage = "Cannot delete a built-in template.";
            return;
        }

        var name = SelectedTemplate.Name;
        try { _templates.DeleteTemplate(name); }
        catch (Exception ex)
        {
            StatusMessage = $"Could not delete template: {ex.Message}";
            return;
        }
        RefreshTemplateList();
        StatusMessage = $"Template \"{name}\" deleted";
    }

    /// <summary>
    /// Clears and refills the same collection instance rather than replacing it, so bindings keep
    /// working and saved or deleted templates show up.
    /// </summary>
    private void RefreshTemplateList()
    {
        Templates.Clear();
        foreach (var t in _templates.GetAllTemplates())
            Templates.Add(t);
    }

    // ── Paging ─────────────────────────────────────────────────────────────

    public string PreviewPageLabel => PreviewPageCount > 1
        ? $"Page {PreviewPageIndex + 1} of {PreviewPageCount}"
        : "";

    /// <summary>
    /// Example: index 1 of 3 pages shows "Page 2 of 3" and allows both directions; with a single
    /// page the label is empty and neither direction is allowed.
    /// </summary>
    public bool CanGoNextPage => PreviewPageIndex < PreviewPageCount - 1;
    public bool CanGoPreviousPage => PreviewPageIndex > 0;

    // ── Computed Properties ────────────────────────────────────────────────

    public bool IsBusy => !string.IsNullOrEmpty(BusyMessage);
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    [RelayCommand] private void DismissError() => ErrorMessage = null;

    [RelayCommand]
    private void SetStandardMode()
    {
        // Returns to the last standard layout; crop bleed and gap stay at the 0 the silhouette
        // layout set until the user changes them.
        Layout = _lastStandardLayout;
        UseSilhouette = false;
        StatusMessage = "Switched to Standard print mode";
    }

    [RelayCommand]
    private void SetSilhouetteMode()
    {
        // Picks the silhouette layout for the current paper: A4, Legal, or the default for every
        // other size. OnLayoutChanged then sets paper from that layout's description and zeroes
        // gap and crop bleed.
        Layout = PaperSize switch
        {
            Core.Enums.PaperSize.A4 => LayoutStyle.SilhouetteA4_8,
            Core.Enums.PaperSize.Legal => LayoutStyle.Silhouette10,
            _ => LayoutStyle.Silhouette8
        };
        StatusMessage = "Switched to Silhouette cutting mode";
    }

    public bool ShowDpiWarning => Dpi >= 900;

    public string DpiWarningText
    {
        get
        {
            // Estimates an uncompressed page at 3 bytes per pixel. Example: Letter (215.9 × 279.4
            // mm) at 900 DPI is 7650 × 9900 px, about 227 million bytes, shown as ~217 MB and
            // ~1950 MB for nine pages. Below 900 DPI the text is empty.
            if (Dpi < 900) return "";
            double pageWidthIn = PageWidthMM / 25.4;
            double pageHeightIn = PageHeightMM / 25.4;
            double mbPerPage = (pageWidthIn * Dpi) * (pageHeightIn * Dpi) * 3 / (1024 * 1024);
            return $"~{mbPerPage:F0} MB per page at {Dpi} DPI. A 9-page deck would be ~{mbPerPage * 9:F0} MB.";
        }
    }

    /// <summary>
    /// Cancels the pending refresh and waits 150 ms on a new token, so only the last call of a
    /// burst reaches RefreshPreviewAsync. Callers here discard the task, so the render happens
    /// after the setter returns.
    /// </summary>
    private async Task DebouncedRefresh()
    {
        _previewCts?.Cancel();
        _previewCts = new System.Threading.CancellationTokenSource();
        try
        {
            await Task.Delay(150, _previewCts.Token);
            await RefreshPreviewAsync();
        }
        catch (TaskCanceledException) { }
    }

    private void ApplyPaperSize(PaperSize size)
    {
        // Known paper sizes in millimetres, e.g. A4 is 210 × 297; any other value keeps the
        // current page size.
        var dims = size switch
        {
            Core.Enums.PaperSize.Letter => (215.9, 279.4),
            Core.Enums.PaperSize.A4 => (210.0, 297.0),
            Core.Enums.PaperSize.Legal => (215.9, 355.6),
            Core.Enums.PaperSize.A3 => (297.0, 420.0),
            Core.Enums.PaperSize.Tabloid => (279.4, 431.8),
            _ => (PageWidthMM, PageHeightMM)
        };
        PageWidthMM = dims.Item1;
        PageHeightMM = dims.Item2;
    }

    /// <summary>
    /// Preview, overlays, pre-caching and export each call this at the moment of use, so each sees
    /// the settings as they stand then, including the active LUT.
    /// </summary>
    public LayoutConfig BuildConfig()
    {
        return new LayoutConfig
        {
            Layout = Layout,
            PaperSize = PaperSize,
            PageWidthMM = PageWidthMM,
            PageHeightMM = PageHeightMM,
            Dpi = Dpi,
            CustomRows = CustomRows,
            CustomCols = CustomCols,
            CardWidthMM = CardWidthMM,
            CardHeightMM = CardHeightMM,
            InputBleedMM = InputBleedMM,
            CornerRadiusMM = CornerRadiusMM,
            CardGapMM = CardGapMM,
            CropBleedMM = CropBleedMM,
            MarginMode = MarginMode,
            MarginTopMM = MarginTopMM,
            MarginBottomMM = MarginBottomMM,
            MarginLeftMM = MarginLeftMM,
            MarginRightMM = MarginRightMM,
            GuidesStyle = GuidesStyle,
            GuidesWidthMM = GuidesWidthMM,
            GuidesColorA = GuidesColor,
            Brightness = Brightness,
            Contrast = Contrast,
            Saturation = Saturation,
            Gamma = Gamma,
            Whitepoint = Whitepoint,
            Blackpoint = Blackpoint,
            BackFlipMode = BackFlipMode,
            BackOffsetXmm = BackOffsetXmm,
            BackOffsetYmm = BackOffsetYmm,
            BackRotationDeg = BackRotationDeg,
            UseSilhouette = UseSilhouette,
            ExportMode = ExportMode,
            ShowPageInfo = ShowPageInfo,
            Lut = _activeLut,
        };
    }

    /// <summary>
    /// Rebuilds the page count and the front overlays without rendering an image, following the
    /// same steps as RefreshPreviewAsync. Any exception is swallowed, leaving the overlays as far
    /// as the rebuild got.
    /// </summary>
    public void RebuildOverlaysOnly()
    {
        try
        {
            var config = BuildConfig();
            var (_, _, slotsPerPage) = config.GetGridDimensions();
            SlotsPerPage = slotsPerPage;

            // Example: 20 entries at 9 per page give 3 pages; an empty list still gives 1, and a
            // drag in progress adds one more so a card can be dropped past the end.
            var pageCount = Math.Max(1, (int)Math.Ceiling((double)EditableCards.Count / slotsPerPage));
            if (IsDraggingCard) pageCount++;
            // The generated backing field is written directly, here and in RefreshPreviewAsync, so
            // the page-index change handler, which would schedule another refresh, does not run;
            // the notifications are raised by hand below.
            if (previewPageIndex >= pageCount) previewPageIndex = pageCount - 1;
            if (previewPageIndex < 0) previewPageIndex = 0;
            PreviewPageCount = pageCount;
            OnPropertyChanged(nameof(PreviewPageIndex));
            OnPropertyChanged(nameof(PreviewPageLabel));
            OnPropertyChanged(nameof(CanGoNextPage));
            OnPropertyChanged(nameof(CanGoPreviousPage));

            var pageSlots = EditableCards.Skip(PreviewPageIndex * slotsPerPage).Take(slotsPerPage).ToList();

            var slots = _layout.CalculateSlots(config, IsBackPreview);
            CardSlotOverlays.Clear();

            OverlayPageWidth = config.EffectivePageWidthMM;
            OverlayPageHeight = config.EffectivePageHeightMM;

            if (!IsBackPreview)
            {
                // Slots are in pixels at the config DPI; 25.4 / DPI converts them to millimetres,
                // e.g. at 600 DPI a slot at x = 1200 px sits at 50.8 mm.
                double mmPerPixel = 25.4 / config.Dpi;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    // Excluded slots get no overlay, but PageSlotIndex keeps the slot's own index
                    // so each overlay still maps to its EditableCards position.
                    if (slot.IsExcluded) continue;
                    var editCard = i < pageSlots.Count ? pageSlots[i] : null;
                    CardSlotOverlays.Add(new CardSlotOverlay
                    {
                        X = slot.X * mmPerPixel,
                        Y = slot.Y * mmPerPixel,
                        Width = slot.Width * mmPerPixel,
                        Height = slot.Height * mmPerPixel,
                        PageSlotIndex = i,
                        GlobalSlotIndex = PreviewPageIndex * slotsPerPage + i,
                        Card = editCard,
                        CopyCount = CopyCountOf(editCard)
                    });
                }
            }
            OnCardSearchFilterChanged(CardSearchFilter);
        }
        catch { }
    }

    /// <summary>How many real cards show the same image as this slot's card (the overlay's copy badge).</summary>
    private int CopyCountOf(EditableCard? card) => EditableCards.Count(c => c.IsReal && c.Path == card?.Path);

    /// <summary>
    /// Full refresh: recomputes the page count, puts the current page's faces into layout slots,
    /// renders a 150 DPI preview and rebuilds the front overlays. Errors go to the status line
    /// instead of being thrown, which matters because many callers do not await it.
    /// </summary>
    [RelayCommand]
    private async Task RefreshPreviewAsync()
    {
        try
        {
            var config = BuildConfig();
            var (rows, cols, slotsPerPage) = config.GetGridDimensions();
            var gridW = cols * config.EffectiveCardWidthMM;
            var gridH = rows * config.EffectiveCardHeightMM;
            // Diagnostic line with effective page size, card size, the grid's card area and the
            // silhouette flag, rounded to whole millimetres.
            PageDimensionText = $"{config.EffectivePageWidthMM:F0}×{config.EffectivePageHeightMM:F0}mm · {config.Dpi} DPI · Card:{config.CardWidthMM:F0}×{config.CardHeightMM:F0} Grid:{gridW:F0}×{gridH:F0} Sil:{config.UseSilhouette}";

            SlotsPerPage = slotsPerPage;

            var pageCount = Math.Max(1, (int)Math.Ceiling((double)EditableCards.Count / slotsPerPage));
            if (IsDraggingCard) pageCount++;
            if (previewPageIndex >= pageCount) previewPageIndex = pageCount - 1;
            if (previewPageIndex < 0) previewPageIndex = 0;
            PreviewPageCount = pageCount;
            OnPropertyChanged(nameof(PreviewPageIndex));
            OnPropertyChanged(nameof(PreviewPageLabel));
            OnPropertyChanged(nameof(CanGoNextPage));
            OnPropertyChanged(nameof(CanGoPreviousPage));

            var pageSlots = EditableCards.Skip(PreviewPageIndex * slotsPerPage).Take(slotsPerPage).ToList();

            List<CardEntry> facesToShow;
            if (IsBackPreview)
            {
                CardEntry? defaultBack = null;
                // The back side uses the same priority as export, except that it does not look at
                // the fronts-only export mode.
                if (!string.IsNullOrEmpty(BackImagePath) && System.IO.File.Exists(BackImagePath))
                    defaultBack = new CardEntry { Path = BackImagePath };

                facesToShow = pageSlots.Select(ec =>
                    ec.IsPlaceholder ? new CardEntry() :
                    ec.Back != null ? ec.Back :
                    ec.Front.CustomBack ?? defaultBack ?? new CardEntry()
                ).ToList();
            }
            else
            {
                facesToShow = pageSlots.Select(ec => ec.IsPlaceholder ? new CardEntry() : ec.Front).ToList();
            }

            var slots = _layout.CalculateSlots(config, IsBackPreview);
            // Slots beyond this page's entries keep no card; a card's own rotation is added to
            // whatever rotation the layout gave its slot.
            for (int i = 0; i < slots.Count && i < facesToShow.Count; i++)
            {
                slots[i].Card = facesToShow[i];
                if (i < pageSlots.Count && pageSlots[i].IsReal)
                    slots[i].RotationDegrees += pageSlots[i].Rotation;
            }

            // The preview always renders at 150 DPI, whatever the export DPI, while slot
            // coordinates stay in export-DPI pixels.
            int previewDpi = 150;
            PreviewData = await _renderer.RenderPreviewAsync(config, slots, IsBackPreview, previewDpi);

            CardSlotOverlays.Clear();
            OverlayPageWidth = config.EffectivePageWidthMM;
            OverlayPageHeight = config.EffectivePageHeightMM;
            if (!IsBackPreview)
            {
                double mmPerPixel = 25.4 / config.Dpi;
                for (int i = 0; i < slots.Count; i++)
                {
                    var slot = slots[i];
                    if (slot.IsExcluded) continue;
                    var editCard = i < pageSlots.Count ? pageSlots[i] : null;
                    CardSlotOverlays.Add(new CardSlotOverlay
                    {
                        X = slot.X * mmPerPixel,
                        Y = slot.Y * mmPerPixel,
                        Width = slot.Width * mmPerPixel,
                        Height = slot.Height * mmPerPixel,
                        PageSlotIndex = i,
                        GlobalSlotIndex = PreviewPageIndex * slotsPerPage + i,
                        Card = editCard,
                        CopyCount = CopyCountOf(editCard)
                    });
                }
            }
            // Reapplies the search filter to the new overlays.
            OnCardSearchFilterChanged(CardSearchFilter);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Preview error: {ex.Message}";
        }
    }

    [RelayCommand]
    private void TogglePreviewSide()
    {
        IsBackPreview = !IsBackPreview;
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CanGoNextPage)
            PreviewPageIndex++;
    }

    [RelayCommand]
    private void PreviousPage()
    {
        if (CanGoPreviousPage)
            PreviewPageIndex--;
    }

    [RelayCommand]
    private void ToggleImportPanel()
    {
        ShowImportPanel = !ShowImportPanel;
    }

    [RelayCommand]
    private async Task LoadCardsFromFolderAsync()
    {
        try
        {
            // Any failure of the core load ends up on the status line and removes the busy
            // overlay.
            await LoadCardsFromFolderCoreAsync(false);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            BusyMessage = null;
        }
    }

    /// <summary>
    /// Scans CardFolderPath and either merges new files into the loaded cards or, if none are
    /// loaded, replaces the whole set. Both paths pad to full pages, pre-cache the images and
    /// refresh the preview.
    /// </summary>
    private async Task LoadCardsFromFolderCoreAsync(bool fromScryfall)
    {
        if (string.IsNullOrEmpty(CardFolderPath)) return;
        var folderName = System.IO.Path.GetFileName(CardFolderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        StatusMessage = $"Scanning {folderName}...";
        BusyMessage = $"Loading cards\n{folderName}";
        // A one-millisecond delay yields so the busy overlay can appear before the synchronous
        // directory scan.
        await Task.Delay(1);
        ScanResult = _scanner.ScanDirectory(CardFolderPath);
        HasCards = ScanResult.TotalCards > 0;

        if (!HasCards)
        {
            StatusMessage = $"No card images found in {folderName}";
            BusyMessage = null;
            return;
        }

        if (EditableCards.Any(c => c.IsReal))
        {
            // Type lines come from the folder's _metadata.json when present; the merge then
            // dedupes first by exact path and then by parsed card name.
            var typeMeta = ReadCardMetadata(CardFolderPath);

            var existingPaths = new HashSet<string>(
                EditableCards.Where(c => c.IsReal).Select(c => c.Path),
                StringComparer.OrdinalIgnoreCase);

            var existingCounts = EditableCards
                .Where(c => c.IsReal)
                .GroupBy(c => ParseCardName(c.Path), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            // Trailing placeholders are dropped so new cards follow the last real card instead of
            // landing after the padding.
            while (EditableCards.Count > 0 && EditableCards[^1].IsPlaceholder)
                EditableCards.RemoveAt(EditableCards.Count - 1);
            int added = 0, skipped = 0;
            var newPaths = new List<string>();

            foreach (var card in ScanResult.FrontCards)
            {
                // A path already loaded counts all its copies as skipped. Example: 2 Lightning
                // Bolt loaded and a new file with quantity 4 add 2 copies and raise the count to
                // 4, so another file of that name with quantity 4 adds none.
                if (existingPaths.Contains(card.Path)) { skipped += card.Quantity; continue; }
                var cardName = ParseCardName(card.Path);
                var existingQty = existingCounts.GetValueOrDefault(cardName, 0);
                int toAdd = Math.Max(0, card.Quantity - existingQty);
                if (toAdd == 0) { skipped += card.Quantity; continue; }
                existingCounts[cardName] = existingQty + toAdd;
                var thumb = await GenerateThumbnailAsync(card.Path);
                if (!string.IsNullOrEmpty(card.Path)) newPaths.Add(card.Path);
                // A card's custom back is pre-cached too, since export and the back preview draw
                // it.
                if (card.CustomBack is { Path: not null and not "" }) newPaths.Add(card.CustomBack.Path);
                var scryfallName = fromScryfall ? cardName : null;
                typeMeta.TryGetValue(cardName, out var typeLine);
                for (int i = 0; i < toAdd; i++)
                    EditableCards.Add(new EditableCard { Front = card, Back = card.CustomBack, ThumbnailData = thumb, ScryfallName = scryfallName, TypeLine = typeLine });
                added += toAdd;
            }

            foreach (var pair in ScanResult.PairedCards)
            {
                if (existingPaths.Contains(pair.Front.Path)) { skipped += pair.Front.Quantity; continue; }
                var cardName = ParseCardName(pair.Front.Path);
                var existingQty = existingCounts.GetValueOrDefault(cardName, 0);
                int toAdd = Math.Max(0, pair.Front.Quantity - existingQty);
                if (toAdd == 0) { skipped += pair.Front.Quantity; continue; }
                existingCounts[cardName] = existingQty + toAdd;
                var thumb = await GenerateThumbnailAsync(pair.Front.Path);
                if (!string.IsNullOrEmpty(pair.Front.Path)) newPaths.Add(pair.Front.Path);
                if (!string.IsNullOrEmpty(pair.Back.Path)) newPaths.Add(pair.Back.Path);
                var scryfallName = fromScryfall ? cardName : null;
                typeMeta.TryGetValue(cardName, out var typeLine);
                for (int i = 0; i < toAdd; i++)
                    EditableCards.Add(new EditableCard { Front = pair.Front, Back = pair.Back, ThumbnailData = thumb, ScryfallName = scryfallName, TypeLine = typeLine });
                added += toAdd;
            }

            PadToFullPages();

            UpdateCardsSummary();
            HasCards = EditableCards.Any(c => c.IsReal);
            ShowCardStrip = HasCards;

            if (newPaths.Count > 0)
            {
                var cacheConfig = BuildConfig();
                var cacheProg = new Progress<BatchProgress>(p => StatusMessage = p.StatusMessage);
                await _renderer.PreCacheCardsAsync(newPaths, cacheConfig, cacheProg);
            }

            if (added > 0 && skipped > 0)
                StatusMessage = $"Added {added} new cards, {skipped} already present";
            else if (added > 0)
                StatusMessage = $"Added {added} cards from {folderName}";
            else
                StatusMessage = $"All {skipped} cards already loaded — nothing to add";

            BusyMessage = null;
            await RefreshPreviewAsync();
            return;
        }

        // Fresh load: cached images are dropped first because the whole set is replaced.
        _renderer.ClearCache();
        StatusMessage = $"Found {ScanResult.TotalCards} cards, building thumbnails...";

        // Fronts of single and paired cards alike, one entry each.
        LoadedCards.Clear();
        foreach (var card in ScanResult.FrontCards)
            LoadedCards.Add(card);
        foreach (var pair in ScanResult.PairedCards)
            LoadedCards.Add(pair.Front);

        await RebuildEditableCardsAsync(fromScryfall);
        UpdateCardsSummary();

        StatusMessage = $"Caching {ScanResult.TotalCards} card images...";
        var paths = new List<string>();
        foreach (var card in ScanResult.FrontCards)
        {
            if (!string.IsNullOrEmpty(card.Path)) paths.Add(card.Path);
            if (card.CustomBack is { Path: not null and not "" }) paths.Add(card.CustomBack.Path);
        }
        foreach (var pair in ScanResult.PairedCards)
        {
            if (!string.IsNullOrEmpty(pair.Front.Path)) paths.Add(pair.Front.Path);
            if (!string.IsNullOrEmpty(pair.Back.Path)) paths.Add(pair.Back.Path);
        }
        // The default back image is cached along with the cards when it exists.
        if (!string.IsNullOrEmpty(BackImagePath) && System.IO.File.Exists(BackImagePath))
            paths.Add(BackImagePath);
        var config = BuildConfig();
        var loadProgress = new Progress<BatchProgress>(p => StatusMessage = p.StatusMessage);
        await _renderer.PreCacheCardsAsync(paths, config, loadProgress);

        StatusMessage = $"Loaded {EditableCards.Count(c => c.IsReal)} cards from {folderName}";
        BusyMessage = null;
        // Resets the backing field to page 0 without running the page-change handler; the refresh
        // below raises the notifications.
        previewPageIndex = 0;
        ShowCardStrip = HasCards;
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// Drops a short prefix: if the first underscore lies within the first five characters, the
    /// rest is the name. "003_Lightning Bolt.png" gives "Lightning Bolt", while
    /// "Lightning_Bolt.png" has its underscore at index 9 and stays whole.
    /// </summary>
    private static string ParseCardName(string path)
    {
        var filename = System.IO.Path.GetFileNameWithoutExtension(path);
        var underscoreIdx = filename.IndexOf('_');
        return (underscoreIdx >= 0 && underscoreIdx < 5) ? filename[(underscoreIdx + 1)..] : filename;
    }

    /// <summary>
    /// Reads _metadata.json as an object keyed by card name whose values may hold a TypeLine
    /// string; keys match case-insensitively. A missing folder or file gives an empty map, and any
    /// read or parse error stops reading and returns what was gathered so far, which is empty when
    /// parsing itself fails.
    /// </summary>
    private static Dictionary<string, string> ReadCardMetadata(string? folderPath)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(folderPath)) return result;
        var metaPath = System.IO.Path.Combine(folderPath, "_metadata.json");
        if (!System.IO.File.Exists(metaPath)) return result;
        try
        {
            var json = System.IO.File.ReadAllText(metaPath);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Value.TryGetProperty("TypeLine", out var tl))
                {
                    var val = tl.GetString();
                    if (val != null) result[prop.Name] = val;
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Looks only at the text before an em or en dash and checks keywords in a fixed order, so
    /// "Artifact Creature — Golem" counts as Creature and "Enchantment Land" as Land. With no
    /// keyword the whole text before the dash is returned, e.g. "Conspiracy".
    /// </summary>
    private static string GetPrimaryType(string typeLine)
    {
        var part = typeLine.Split('—', '–')[0].Trim();
        if (part.Contains("Creature", StringComparison.OrdinalIgnoreCase)) return "Creature";
        if (part.Contains("Planeswalker", StringComparison.OrdinalIgnoreCase)) return "Planeswalker";
        if (part.Contains("Battle", StringComparison.OrdinalIgnoreCase)) return "Battle";
        if (part.Contains("Land", StringComparison.OrdinalIgnoreCase)) return "Land";
        if (part.Contains("Instant", StringComparison.OrdinalIgnoreCase)) return "Instant";
        if (part.Contains("Sorcery", StringComparison.OrdinalIgnoreCase)) return "Sorcery";
        if (part.Contains("Enchantment", StringComparison.OrdinalIgnoreCase)) return "Enchantment";
        if (part.Contains("Artifact", StringComparison.OrdinalIgnoreCase)) return "Artifact";
        return part;
    }

    /// <summary>
    /// Replaces the list with every scanned card, one entry per copy, singles first and then
    /// double-faced pairs in scan order, then pads. A null scan result leaves the list empty and
    /// unpadded.
    /// </summary>
    private async Task RebuildEditableCardsAsync(bool fromScryfall = false)
    {
        EditableCards.Clear();
        if (ScanResult == null) return;

        var typeMeta = ReadCardMetadata(CardFolderPath);

        foreach (var card in ScanResult.FrontCards)
        {
            var thumb = await GenerateThumbnailAsync(card.Path);
            var cardName = ParseCardName(card.Path);
            var scryfallName = fromScryfall ? cardName : null;
            typeMeta.TryGetValue(cardName, out var typeLine);
            // A quantity of 0 adds no entries, though a thumbnail is still generated.
            for (int i = 0; i < card.Quantity; i++)
                EditableCards.Add(new EditableCard { Front = card, Back = card.CustomBack, ThumbnailData = thumb, ScryfallName = scryfallName, TypeLine = typeLine });
        }

        foreach (var pair in ScanResult.PairedCards)
        {
            var thumb = await GenerateThumbnailAsync(pair.Front.Path);
            var cardName = ParseCardName(pair.Front.Path);
            var scryfallName = fromScryfall ? cardName : null;
            typeMeta.TryGetValue(cardName, out var typeLine);
            for (int i = 0; i < pair.Front.Quantity; i++)
                EditableCards.Add(new EditableCard { Front = pair.Front, Back = pair.Back, ThumbnailData = thumb, ScryfallName = scryfallName, TypeLine = typeLine });
        }
        PadToFullPages();
    }

    /// <summary>
    /// Makes the list end exactly at the page boundary after the last real card, trimming or adding
    /// placeholders. Example: 9 slots and the last real card at index 10 give (10 / 9 + 1) × 9 = 18
    /// entries; no real cards give one empty page of 9. It uses _slotsPerPage from the last rebuild
    /// and does nothing if that is not positive.
    /// </summary>
    public void PadToFullPages()
    {
        var slotsOnPage = _slotsPerPage;
        if (slotsOnPage <= 0) return;

        // Find the last real card index.
        int lastRealIdx = -1;
        for (int i = EditableCards.Count - 1; i >= 0; i--)
        {
            if (EditableCards[i].IsReal) { lastRealIdx = i; break; }
        }

        int targetCount = lastRealIdx < 0
            ? slotsOnPage
            : ((lastRealIdx / slotsOnPage) + 1) * slotsOnPage;

        // targetCount always lies past the last real card, so trimming removes only placeholders.
        while (EditableCards.Count > targetCount)
            EditableCards.RemoveAt(EditableCards.Count - 1);
        while (EditableCards.Count < targetCount)
            EditableCards.Add(EditableCard.CreatePlaceholder());
    }

    /// <summary>
    /// Thumbnails are 80 px wide and keep the aspect ratio, e.g. 745 × 1040 becomes 80 × 111 after
    /// truncation. A missing file or any load or encode failure returns null.
    /// </summary>
    private static async Task<byte[]?> GenerateThumbnailAsync(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            // Decoding runs on the thread pool so large images do not block the UI thread.
            using var image = await Task.Run(() => SixLabors.ImageSharp.Image.Load(path));
            int thumbWidth = 80;
            int thumbHeight = (int)((double)image.Height / image.Width * thumbWidth);
            image.Mutate(x => x.Resize(thumbWidth, thumbHeight));
            using var ms = new System.IO.MemoryStream();
            await image.SaveAsPngAsync(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    [RelayCommand]
    private async Task RemoveCard(EditableCard card)
    {
        if (card.IsPlaceholder) return;

        // Found by reference, so removing one copy leaves its duplicates in place.
        var idx = EditableCards.IndexOf(card);
        if (idx < 0) return;

        // Delete generated copy only if this card came from a drag-and-drop copy that no other slot shows
        if (!string.IsNullOrEmpty(card.Path)
            && File.Exists(card.Path)
            && card.Path.Contains(Path.Combine("SeldaVan", "Dropped_"), StringComparison.OrdinalIgnoreCase)
            && !EditableCards.Any(c => c != card && c.IsReal && c.Path == card.Path))
        {
            // The image file is deleted only for paths in a drop-copy folder that no other real
            // entry shows; deletion errors are ignored.
            try { File.Delete(card.Path); } catch { }
        }

        EditableCards.RemoveAt(idx);
        // Padding keeps page boundaries whole; the freed position at the end becomes a placeholder
        // or is trimmed.
        PadToFullPages();
        UpdateCardsSummary();
        HasCards = EditableCards.Any(c => c.IsReal);
        await RefreshPreviewAsync();
    }

    [RelayCommand]
    private async Task DuplicateCard(EditableCard card)
    {
        if (card.IsPlaceholder) return;

        var idx = EditableCards.IndexOf(card);
        if (idx < 0) return;

        // The copy shares the same CardEntry objects and thumbnail bytes, so file-level edits
        // reach both; rotation is copied but can then differ per entry.
        var dup = new EditableCard
        {
            Front = card.Front,
            Back = card.Back,
            ThumbnailData = card.ThumbnailData,
            ScryfallName = card.ScryfallName,
            TypeLine = card.TypeLine,
            Rotation = card.Rotation,
        };

        // Inserted right after the original, which pushes every later entry on by one slot.
        EditableCards.Insert(idx + 1, dup);

        // Remove a trailing placeholder to maintain fixed slot count
        bool removedPlaceholder = false;
        // The search runs from the end and stops after the new copy, so a placeholder between
        // original and copy is never taken.
        for (int i = EditableCards.Count - 1; i > idx + 1; i--)
        {
            if (EditableCards[i].IsPlaceholder)
            {
                EditableCards.RemoveAt(i);
                removedPlaceholder = true;
                break;
            }
        }
        // If there was no room for a placeholder (page was exactly full), re-pad which
        // may have already added new placeholders to fill to the next page boundary.
        if (!removedPlaceholder)
            PadToFullPages();
        UpdateCardsSummary();
        await RefreshPreviewAsync();
    }

    [RelayCommand]
    private async Task RotateCardRight(EditableCard card)
    {
        if (card.IsPlaceholder) return;
        // Rotation stays within 0–270 in quarter turns: 270 + 90 wraps to 0.
        card.Rotation = (card.Rotation + 90) % 360;
        await RefreshPreviewAsync();
    }

    [RelayCommand]
    private async Task RotateCardLeft(EditableCard card)
    {
        if (card.IsPlaceholder) return;
        // Adding 270 turns a quarter left without going negative: 0 becomes 270, 90 becomes 0.
        card.Rotation = (card.Rotation + 270) % 360;
        await RefreshPreviewAsync();
    }

    /// <summary>Adds copies of the specified card by sequentially duplicating it.</summary>
    public async Task AddCopiesAsync(EditableCard card, int count)
    {
        if (card.IsPlaceholder) return;
        // Each duplicate is inserted right after the original, so the copies gather next to it; a
        // count of zero or less adds nothing. Every iteration re-renders the preview.
        for (int i = 0; i < count; i++)
        {
            await DuplicateCard(card);
        }
    }

    /// <summary>Moves a card to the first placeholder slot in the given page (0-based).</summary>
    public async Task MoveToPageAsync(EditableCard card, int pageIndex)
    {
        if (card.IsPlaceholder) return;
        int srcIdx = EditableCards.IndexOf(card);
        if (srcIdx < 0) return;

        // Targets the first placeholder on the page, or the page's first slot when the page is
        // full. Example: 9 per page and pageIndex 2 start at index 18; the list grows with
        // placeholders until index 18 exists.
        int perPage = _slotsPerPage;
        int pageStart = pageIndex * perPage;

        // Ensure enough slots exist for the target page
        while (EditableCards.Count <= pageStart)
            EditableCards.Add(EditableCard.CreatePlaceholder());

        int slot = -1;
        for (int i = pageStart; i < pageStart + perPage && i < EditableCards.Count; i++)
        {
            if (EditableCards[i].IsPlaceholder) { slot = i; break; }
        }
        if (slot < 0) slot = pageStart;

        // from an earlier page the removal shifts the slot back by one, so the card goes after it
        await InsertSlotAsync(srcIdx, slot, before: srcIdx > slot);
    }

    /// <summary>Sorts cards alphabetically and re-pads to fill pages, restoring default arrangement.</summary>
    [RelayCommand]
    private async Task RestoreSortOrder()
    {
        // Placeholders are dropped and real cards sorted by display name ignoring case; the sort
        // is stable, so copies keep their relative order. Padding then refills the last page.
        var realCards = EditableCards
            .Where(c => c.IsReal)
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        EditableCards.Clear();
        foreach (var c in realCards)
            EditableCards.Add(c);

        PadToFullPages();
        UpdateCardsSummary();
        // Setting the index also schedules a debounced refresh on top of the direct one below.
        PreviewPageIndex = 0;
        await RefreshPreviewAsync();
    }

    /// <summary>Clears the current print set and all user loaded cards.</summary>
    [RelayCommand]
    private async Task ResetAll()
    {
        // Clears cards, scan state, preview and bleed values but keeps layout, colour and paper
        // settings; the final refresh renders an empty page.
        EditableCards.Clear();
        LoadedCards.Clear();
        CardSlotOverlays.Clear();
        ScanResult = null;
        CardFolderPath = null;
        BackImagePath = null;
        HasCards = false;
        ShowCardStrip = false;
        CardsSummary = "No cards loaded";
        TypeBreakdown = "";
        PreviewPageIndex = 0;
        PreviewPageCount = 1;
        PreviewData = null;
        DecklistText = "";
        ImportStatus = "";
        ShowImportPanel = false;
        ProgressPercent = 0;
        InputBleedMM = 0;
        CropBleedMM = 0;
        AppliedBleedMM = 0;
        _renderer.ClearCache();
        StatusMessage = "Reset — all cards cleared";
        await RefreshPreviewAsync();
    }

    /// <summary>Initializes the AI upscaler on the background thread.</summary>
    public async Task InitializeUpscalerAsync()
    {
        // Initialisation runs on the thread pool; availability and backend name are read once it
        // completes.
        await Task.Run(() => _upscaler.Initialize());
        IsUpscaleAvailable = _upscaler.IsAiAvailable;
        UpscaleStatus = _upscaler.BackendName;
    }

    /// <summary>AI-upscales a card image to 4× resolution.</summary>
    [RelayCommand]
    private async Task UpscaleCard(EditableCard card)
    {
        // Already-upscaled cards are refused; RevertCard clears the flag.
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;
        if (card.IsUpscaled)
        {
            StatusMessage = $"{card.DisplayName} is already upscaled";
            return;
        }

        // Preserve original image pristine copy if not already done
        if (card.OriginalPath == null)
        {
            // The original goes into a .originals folder next to the image and is copied only if
            // no backup of that name exists, so repeated edits keep the first pristine copy.
            var dir = Path.GetDirectoryName(card.Path) ?? ".";
            var originalDir = Path.Combine(dir, ".originals");
            Directory.CreateDirectory(originalDir);
            var originalPath = Path.Combine(originalDir, Path.GetFileName(card.Path));
            if (!File.Exists(originalPath))
                File.Copy(card.Path, originalPath);
            card.OriginalPath = originalPath;
        }

        StatusMessage = $"Upscaling {card.DisplayName}...";
        BusyMessage = $"AI Upscaling (4×)\n{card.DisplayName}";

        // Guard: once the service returns, freeze BusyMessage so late progress
        // callbacks (queued on the thread pool) can't push it back to null.
        var completed = false;
        var progress = new Progress<UpscaleProgress>(p =>
        {
            if (completed) return;
            ProgressPercent = p.Percent;
            if (!string.IsNullOrEmpty(p.Status))
            {
                StatusMessage = p.Status;
                BusyMessage = $"AI Upscaling (4×)\n{card.DisplayName}\n{p.Status}";
            }
        });

        // The file is upscaled in place; success decides only the IsUpscaled flag and the message.
        var success = await _upscaler.UpscaleFileAsync(card.Path, 300, CardWidthMM, CardHeightMM, progress);
        completed = true;

        if (success)
        {
            card.IsUpscaled = true;
        }
        StatusMessage = success ? $"Upscaled {card.DisplayName} ✓" : $"Upscale failed for {card.DisplayName}";
        ProgressPercent = 0;
        BusyMessage = null;
        // The cache is cleared and the thumbnail rebuilt even after a failure, so the preview
        // shows whatever is now on disk.
        _renderer.ClearCache();

        // Refresh thumbnail
        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
        await RefreshPreviewAsync();
    }

    /// <summary>Restores pristine card image from the .originals directory.</summary>
    [RelayCommand]
    private async Task RevertCard(EditableCard card)
    {
        // Needs a recorded backup that still exists; otherwise it returns without a message.
        if (card.IsPlaceholder || card.OriginalPath == null) return;
        if (!File.Exists(card.OriginalPath)) return;

        // Overwrites the edited image with the backup and resets every per-card edit. The backup
        // file stays on disk; OriginalPath is cleared, but the next edit's backup step finds the
        // existing file and keeps it.
        File.Copy(card.OriginalPath, card.Path, true);
        card.OriginalPath = null;
        card.IsUpscaled = false;
        card.Rotation = 0;
        card.BleedModeOverride = null;
        // Crop bleed returns to 0 on the shared CardEntry, which every copy of this image uses.
        card.Front.CropBleedMM = 0;
        StatusMessage = $"Reverted {card.DisplayName} to original";
        _renderer.ClearCache();

        // Refresh thumbnail
        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// Opens the alternate art browser dialog for a single card.
    /// The user browses community art and downloads a new image,
    /// which replaces the card's local file (original is auto-backed up).
    /// </summary>
    public async Task BrowseAlternateArtAsync(EditableCard card, Avalonia.Controls.Window ownerWindow)
    {
        // Needs a real card with a file and a configured community client.
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;
        if (!_communityClient.IsConfigured)
        {
            StatusMessage = "Community database not configured";
            return;
        }

        // If card isn't linked to Scryfall (no ScryfallName), try to figure out what it is
        if (string.IsNullOrEmpty(card.ScryfallName))
        {
            var rawFileName = Path.GetFileNameWithoutExtension(card.Path);
            var cleanedName = Views.CardIdentifyWindow.CleanCardFileName(rawFileName);

            // Try auto-match first
            try
            {
                // A fuzzy match counts only if its name equals the cleaned file name ignoring
                // case; otherwise the identify dialog lets the user confirm a name, and skipping
                // it ends the command.
                var autoMatch = await _scryfall.FuzzyLookupAsync(cleanedName);
                if (autoMatch != null && autoMatch.Name.Equals(cleanedName, StringComparison.OrdinalIgnoreCase))
                {
                    card.ScryfallName = autoMatch.Name;
                }
            }
            catch { }

            // Auto-match failed → show identify dialog
            if (string.IsNullOrEmpty(card.ScryfallName))
            {
                var identifyWindow = new Views.CardIdentifyWindow(_scryfall, rawFileName);
                var identifyResult = await identifyWindow.ShowDialog<bool?>(ownerWindow);
                if (identifyResult == true && identifyWindow.ConfirmedName != null)
                {
                    card.ScryfallName = identifyWindow.ConfirmedName;
                }
                else
                {
                    StatusMessage = "Card identification skipped.";
                    return;
                }
            }
        }

        // Show the alternate art browser
        var browserVm = new AlternateArtViewModel(_communityClient, card.ScryfallName ?? card.DisplayName);
        // The browser searches by the Scryfall name, falling back to the display name.
        var window = new Views.AlternateArtWindow { DataContext = browserVm };
        var result = await window.ShowDialog<bool?>(ownerWindow);

        if (result != true)
        {
            StatusMessage = "Alternate art cancelled";
            return;
        }

        // User selected an image — verify the download actually completed
        if (browserVm.DownloadedPath == null || !File.Exists(browserVm.DownloadedPath))
        {
            StatusMessage = "Download did not complete — no file received";
            return;
        }

        try
        {
            // Back up the original if not already done
            if (card.OriginalPath == null)
            {
                // Same one-time backup rule as the other per-card edits, so RevertCard can restore
                // the art that was replaced.
                var dir = Path.GetDirectoryName(card.Path) ?? ".";
                var originalDir = Path.Combine(dir, ".originals");
                Directory.CreateDirectory(originalDir);
                var originalPath = Path.Combine(originalDir, Path.GetFileName(card.Path));
                if (!File.Exists(originalPath))
                    File.Copy(card.Path, originalPath);
                card.OriginalPath = originalPath;
            }

            // Replace the card image with the downloaded alternate art
            File.Copy(browserVm.DownloadedPath, card.Path, overwrite: true);

            // Reset state
            card.IsUpscaled = false;
            card.BleedModeOverride = null;
            card.Front.CropBleedMM = 0;

            // Prefers the chosen image's label, then its art style, then the word "alternate".
            var artLabel = browserVm.ChosenImage?.Label ?? browserVm.ChosenImage?.ArtStyle ?? "alternate";
            StatusMessage = $"Applied {artLabel} art for {card.DisplayName} ✓";

            // Auto-apply bleed if the downloaded image has no existing bleed
            if (browserVm.ChosenImage?.HasBleed != true)
            {
                // An image not marked as having bleed (false or unknown) gets Auto bleed at the
                // preset's recommended amount, falling back to 3 mm; a bleed failure keeps the new
                // art and reports it.
                var autoBleedMM = SelectedPreset?.RecommendedBleedMM ?? 3.0;
                if (autoBleedMM <= 0) autoBleedMM = 3.0;
                StatusMessage = $"Applying bleed to {card.DisplayName}...";
                BusyMessage = $"Applying bleed\n{card.DisplayName}";
                try
                {
                    await BleedGenerator.ProcessFileAsync(card.Path, CornerRadiusMM, autoBleedMM, BleedGenerator.BleedMode.Auto);
                    card.BleedModeOverride = BleedGenerator.BleedMode.Auto;
                    card.Front.CropBleedMM = autoBleedMM;
                    StatusMessage = $"Applied {artLabel} art + bleed for {card.DisplayName} ✓";
                }
                catch (Exception bleedEx)
                {
                    StatusMessage = $"Art applied but bleed failed: {bleedEx.Message}";
                }
                finally
                {
                    BusyMessage = null;
                }
            }

            _renderer.ClearCache();
            // Refresh thumbnail
            card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
            await RefreshPreviewAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to replace card image: {ex.Message}";
        }
    }

    /// <summary>
    /// Applies a bleed effect to a single card. Caches the original pristine image
    /// first, bakes the bleed into the file, records the crop bleed,
    /// and regenerates the thumbnail.
    /// </summary>
    public async Task ApplyBleedAsync(EditableCard card, BleedGenerator.BleedMode mode = BleedGenerator.BleedMode.Auto)
    {
        // Bakes bleed into the image file itself, so the card's crop bleed is set to match; the
        // original is backed up first so RevertCard can undo it.
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;

        // Back up the original pristine image if not already done
        if (card.OriginalPath == null)
        {
            var dir = Path.GetDirectoryName(card.Path) ?? ".";
            var originalDir = Path.Combine(dir, ".originals");
            Directory.CreateDirectory(originalDir);
            var originalPath = Path.Combine(originalDir, Path.GetFileName(card.Path));
            if (!File.Exists(originalPath))
                File.Copy(card.Path, originalPath);
            card.OriginalPath = originalPath;
        }

        var modeName = mode switch
        {
            BleedGenerator.BleedMode.ContentAware => "Content-Aware",
            BleedGenerator.BleedMode.MirrorFlip => "Mirror",
            BleedGenerator.BleedMode.EdgeStretch => "Edge Stretch",
            _ => "Auto"
        };
        StatusMessage = $"Applying {modeName} bleed to {card.DisplayName}...";

        BusyMessage = $"Applying {modeName} bleed\n{card.DisplayName}";
        try
        {
            // Use the preset's recommended bleed (fall back to 3mm)
            var bleedMM = SelectedPreset?.RecommendedBleedMM ?? 3.0;
            if (bleedMM <= 0) bleedMM = 3.0;

            // Pre-bake the bleed image using the core service.
            // This enlarges the card image, making it truly "pre-bled".
            await BleedGenerator.ProcessFileAsync(card.Path, CornerRadiusMM, bleedMM, mode);

            // Recorded only after the file was processed; on failure the method returns before
            // clearing the cache, so the preview stays as it was.
            card.BleedModeOverride = mode;
            card.Front.CropBleedMM = bleedMM;
            StatusMessage = $"Applied {modeName} bleed to {card.DisplayName} ✓";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Bleed failed: {ex.Message}";
            return;
        }
        finally
        {
            BusyMessage = null;
        }

        _renderer.ClearCache();
        // Refresh thumbnail
        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);

        await RefreshPreviewAsync();
    }

    // ─── AI Style Change ──────────────────────────────────────────

    /// <summary>
    /// Configures the SeldaVan API client for AI card style changes.
    /// Call once after construction.
    /// </summary>
    public void ConfigureProApi(string serverUrl = "https://cards.example")
    {
        // Points the API client at the given server; the constructor calls this with the community
        // server URL, and the style service built below depends on this client.
        _apiClient.Configure(serverUrl);

        // Rebuild the style service now that the API client is configured
        var assetsDir = Path.Combine(AppContext.BaseDirectory, "Assets");
        _styleService = new CardStyleService(_apiClient, _scryfall, assetsDir);

        // Notify bindings (Advanced Options panel) that Pro is now connected
        OnPropertyChanged(nameof(IsProConfigured));

        StatusMessage = "SeldaVan Pro connected ✓";
    }

    /// <summary>
    /// Changes the style of a card (e.g. Standard → Extended Art) via AI.
    /// </summary>
    public async Task ChangeCardStyleAsync(EditableCard card, FrameStyle targetStyle, Avalonia.Controls.Window? ownerWindow = null)
    {
        // Debug file logger (desktop — open this to see what happened)
        var debugLog = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            "seldavan-debug.txt");
        // Appends each message with a time stamp to a text file on the desktop; write failures are
        // ignored so logging never interrupts the style change.
        void Dbg(string msg) { try { File.AppendAllText(debugLog, $"[{DateTime.Now:HH:mm:ss}] {msg}\n"); } catch { } }

        Dbg("=== ChangeCardStyleAsync called ===");
        Dbg($"  card.IsPlaceholder={card.IsPlaceholder}");
        Dbg($"  card.Path=\"{card.Path}\"");
        Dbg($"  targetStyle={targetStyle}");
        Dbg($"  _styleService is {(_styleService == null ? "NULL" : "not null")}");
        Dbg($"  _styleService.IsAvailable={_styleService?.IsAvailable}");
        Dbg($"  _apiClient.IsConfigured={_apiClient.IsConfigured}");

        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path))
        {
            Dbg("  EARLY RETURN: placeholder or empty path");
            return;
        }

        // ErrorMessage feeds HasError, so the user also sees a dialog text, not just the status
        // line.
        if (_styleService == null || !_styleService.IsAvailable)
        {
            Dbg("  EARLY RETURN: service null or not available");
            StatusMessage = "⚠️ AI provider not configured.";
            ErrorMessage = "AI Provider Not Configured\n\nSet a Replicate or Stability AI key in your server's Admin → Settings page.";
            return;
        }

        // ── Ensure the card is identified against Scryfall ──────────
        if (string.IsNullOrEmpty(card.ScryfallName) && ownerWindow != null)
        {
            // Try fuzzy match first (catches typos, partial names)
            var rawFileName = Path.GetFileNameWithoutExtension(card.Path);
            // Identification runs only when an owner window is given; without one the display name
            // is used for the prompt.
            var cleanedName = Views.CardIdentifyWindow.CleanCardFileName(rawFileName);
            Dbg($"  No ScryfallName — trying auto-match for \"{cleanedName}\"...");
            try
            {
                var autoMatch = await _scryfall.FuzzyLookupAsync(cleanedName);
                if (autoMatch != null && autoMatch.Name.Equals(cleanedName, StringComparison.OrdinalIgnoreCase))
                {
                    card.ScryfallName = autoMatch.Name;
                    Dbg($"  Auto-matched: {card.ScryfallName}");
                }
            }
            catch { /* fuzzy lookup failed — fall through to dialog */ }

            // Auto-match failed → show identify dialog
            if (string.IsNullOrEmpty(card.ScryfallName))
            {
                Dbg("  No auto-match — showing identify dialog...");
                var identifyWindow = new Views.CardIdentifyWindow(_scryfall, rawFileName);
                var identifyResult = await identifyWindow.ShowDialog<bool?>(ownerWindow);
                if (identifyResult == true && identifyWindow.ConfirmedName != null)
                {
                    card.ScryfallName = identifyWindow.ConfirmedName;
                    Dbg($"  Identified as: {card.ScryfallName}");
                }
                else
                {
                    Dbg("  Identification skipped");
                    StatusMessage = "Style change cancelled — card not identified.";
                    return;
                }
            }
        }

        // Now we have a confirmed name — use it for the AI prompt
        var autoName = !string.IsNullOrEmpty(card.ScryfallName) ? card.ScryfallName : card.DisplayName;
        Dbg($"  Using name: {autoName}");

        // Readable style names for messages; any other style falls back to its enum name.
        var styleName = targetStyle switch
        {
            FrameStyle.ExtendedArt => "Extended Art",
            FrameStyle.Borderless => "Borderless",
            FrameStyle.FullArt => "Full Art",
            FrameStyle.Standard => "Standard",
            _ => targetStyle.ToString(),
        };

        StatusMessage = $"Changing {autoName} to {styleName}...";
        BusyMessage = $"AI Style Change\n{autoName} → {styleName}";
        Dbg("  Set BusyMessage, calling ChangeStyleAsync...");

        var completed = false; // late progress reports must not bring the busy overlay back
        try
        {
            var progress = new Progress<string>(msg => {
                if (completed) return;
                BusyMessage = $"AI Style Change\n{msg}";
                Dbg($"  Progress callback: {msg}");
            });

            // The style service rewrites the card's file; a failed result is shown as an error and
            // the cache and thumbnail are left alone.
            var result = await _styleService.ChangeStyleAsync(card.Path, autoName, targetStyle, progress);
            completed = true;

            Dbg($"  result.Success={result.Success} Error={result.Error}");
            if (!result.Success)
            {
                Dbg($"  FAIL: {result.Error}");
                StatusMessage = "❌ Style change failed.";
                ErrorMessage = $"Style Change Failed\n\n{result.Error}";
                return;
            }

            // Remaining credits appear only when the service reports them.
            StatusMessage = result.CreditsRemaining.HasValue
                ? $"Changed {autoName} to {styleName} ✓  ({result.CreditsRemaining} credits remaining)"
                : $"Changed {autoName} to {styleName} ✓";
        }
        catch (Exception ex)
        {
            Dbg($"  EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            StatusMessage = "❌ Style change error.";
            ErrorMessage = $"Style Change Error\n\n{ex.Message}";
            return;
        }
        finally
        {
            BusyMessage = null;
        }

        _renderer.ClearCache();

        card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
        await RefreshPreviewAsync();
        Dbg("  === DONE ===");
    }

    /// <summary>
    /// Reverts a card back to its cached original style.
    /// </summary>
    public async Task RevertCardStyleAsync(EditableCard card)
    {
        if (card.IsPlaceholder || string.IsNullOrEmpty(card.Path)) return;

        // Restoring is left to the style service's static helper; only a successful restore clears
        // the cache and re-renders.
        if (CardStyleService.RevertStyle(card.Path))
        {
            StatusMessage = $"Reverted {card.DisplayName} to original style ✓";
            _renderer.ClearCache();
            card.ThumbnailData = await GenerateThumbnailAsync(card.Path);
            await RefreshPreviewAsync();
        }
        else
        {
            StatusMessage = "No style backup found for this card.";
        }
    }

    /// <summary>
    /// Loads a .CUBE LUT file for color grading.
    /// </summary>
    [RelayCommand]
    private void LoadCubeLut(string path)
    {
        try
        {
            // The LUT's own title is preferred for display, falling back to the file name without
            // extension. CubeLutPath, and so the saved setting, changes only after a successful
            // parse; a failed load clears the active LUT but leaves the previous path.
            _activeLut = CubeLut.Load(path);
            CubeLutPath = path;
            CubeLutName = string.IsNullOrEmpty(_activeLut.Title)
                ? Path.GetFileNameWithoutExtension(path)
                : _activeLut.Title;
            StatusMessage = $"Loaded color LUT: {CubeLutName}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load .CUBE file: {ex.Message}";
            _activeLut = null;
            CubeLutName = "None";
        }
        // Both outcomes clear the cache and schedule a refresh, because BuildConfig passes
        // _activeLut into every render.
        _renderer.ClearCache();
        DebouncedRefresh();
    }

    [RelayCommand]
    private void ClearCubeLut()
    {
        // Clearing CubeLutPath also writes the settings, so the LUT is not restored at the next
        // start.
        _activeLut = null;
        CubeLutPath = null;
        CubeLutName = "None";
        StatusMessage = "Color LUT cleared";
        _renderer.ClearCache();
        DebouncedRefresh();
    }

    /// <summary>The active .CUBE LUT for color grading, or null if none loaded.</summary>
    public CubeLut? ActiveLut => _activeLut;

    // ─── Printer Color Calibration ──────────────────────────

    [RelayCommand]
    private async Task GenerateCalibrationChart()
    {
        try
        {
            CalibrationStatus = "Generating calibration chart...";
            var calibration = new PrinterCalibrationService();

            var (chart, reference) = await Task.Run(() =>
            {
                // The chart is generated off the UI thread at the current DPI, or 600 when DPI is
                // not positive.
                return calibration.GenerateChart(Dpi > 0 ? Dpi : 600);
            });

            var chartPath = PrinterCalibrationService.ChartImagePath;
            var refPath = PrinterCalibrationService.ChartReferencePath;

            // The image and its patch reference are written together; the reference is what
            // AnalyzeCalibrationScanAsync compares scans against.
            await Task.Run(() =>
            {
                chart.SaveAsPng(chartPath);
                PrinterCalibrationService.SaveReference(reference, refPath);
            });

            chart.Dispose();
            HasCalibrationChart = true;
            CalibrationStatus = $"Chart saved ({reference.Patches.Count} patches). Print it, scan the result, then load the scan.";
            StatusMessage = $"Calibration chart saved to: {chartPath}";

            // Open Finder so user can see the file (macOS) or Explorer (Windows)
            var calFolder = PrinterCalibrationService.GetCalibrationFolder();
            try
            {
                // Opening the folder is best-effort; failures are ignored since the path is
                // already on the status line.
                if (OperatingSystem.IsMacOS())
                    System.Diagnostics.Process.Start("open", new[] { calFolder });
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = calFolder,
                        UseShellExecute = true
                    });
            }
            catch { /* not critical */ }
        }
        catch (Exception ex)
        {
            CalibrationStatus = $"Error: {ex.Message}";
            StatusMessage = $"Calibration chart error: {ex.Message}";
        }
    }

    public async Task AnalyzeCalibrationScanAsync(string scanPath)
    {
        try
        {
            var refPath = PrinterCalibrationService.ChartReferencePath;
            // Without a saved reference a scan cannot be compared, so the user is told to generate
            // a chart first.
            if (!File.Exists(refPath))
            {
                CalibrationStatus = "No chart reference found. Generate a chart first.";
                return;
            }

            CalibrationStatus = "Analyzing scan...";
            BusyMessage = "Analyzing calibration scan\nDetecting patches and computing correction...";
            var calibration = new PrinterCalibrationService();
            var cubePath = PrinterCalibrationService.GeneratedCubePath;

            // Analysis and writing the cube run off the UI thread; the returned summary becomes
            // the calibration status.
            var summary = await Task.Run(() =>
            {
                return calibration.AnalyzeScanAndGenerateCube(scanPath, refPath, cubePath);
            });

            // Load the generated LUT
            LoadCubeLut(cubePath);
            // LoadCubeLut set its own status, which the calibration message then replaces; its
            // path is saved, so the calibration LUT is reloaded at the next start.
            CalibrationStatus = summary;
            StatusMessage = "Printer calibration LUT generated and loaded ✓";
        }
        catch (Exception ex)
        {
            CalibrationStatus = $"Analysis failed: {ex.Message}";
            StatusMessage = $"Calibration error: {ex.Message}";
        }
        finally
        {
            BusyMessage = null;
        }
    }

    /// <summary>Swap two card slots and refresh the preview.</summary>
    public async Task SwapSlotsAsync(int idxA, int idxB)
    {
        // Indices are positions in EditableCards across all pages; out-of-range or equal indices
        // do nothing. Placeholders swap like cards, which is how a card moves into an empty slot.
        if (idxA < 0 || idxA >= EditableCards.Count) return;
        if (idxB < 0 || idxB >= EditableCards.Count) return;
        if (idxA == idxB) return;

        // Swap
        var temp = EditableCards[idxA];
        EditableCards[idxA] = EditableCards[idxB];
        EditableCards[idxB] = temp;

        OnPropertyChanged(nameof(EditableCards));
        // Padding trims or adds placeholders if the swap moved the last real card across a page
        // boundary.
        PadToFullPages();
        await RefreshPreviewAsync();
    }

    /// <summary>Insert a card at a position, shifting others, and refresh the preview.</summary>
    public async Task InsertSlotAsync(int fromSlot, int toSlot, bool before)
    {
        // Moves the card at fromSlot so it lands before or after the entry that was at toSlot;
        // out-of-range or equal indices do nothing.
        if (fromSlot < 0 || fromSlot >= EditableCards.Count) return;
        if (toSlot < 0 || toSlot >= EditableCards.Count) return;
        if (fromSlot == toSlot) return;

        // Save the dragged card reference BEFORE any modifications
        var draggedCard = EditableCards[fromSlot];

        // Replace source with placeholder
        EditableCards[fromSlot] = EditableCard.CreatePlaceholder();

        // Remove source placeholder
        EditableCards.RemoveAt(fromSlot);

        // Recalculate target position after removal shifted indices
        if (fromSlot < toSlot) toSlot--;
        // Example: from 2 to 5 with before = true, the target shifts to 4 after removal and the
        // card is inserted at 4, ahead of it; with before = false it goes to 5, just after.
        // Results are clamped to the list bounds.
        if (!before) toSlot++;
        if (toSlot > EditableCards.Count) toSlot = EditableCards.Count;
        if (toSlot < 0) toSlot = 0;

        // Insert the dragged card at the target position
        EditableCards.Insert(toSlot, draggedCard);

        PadToFullPages();
        await RefreshPreviewAsync();
    }

    /// <summary>Places a card on another slot by swapping the two.</summary>
    public async Task PlaceOnSlotAsync(int fromSlot, int toSlot)
    {
        await SwapSlotsAsync(fromSlot, toSlot);
    }

    /// <summary>Clear drop indicators on all cells.</summary>
    public void ClearAllDropIndicators()
    {
        foreach (var overlay in CardSlotOverlays)
            overlay.ClearIndicators();
    }

    /// <summary>Navigate to a different page during drag, expanding the grid so the page exists.</summary>
    public async Task NavigatePageDuringDragAsync(int newPageIndex)
    {
        // The target must be within PreviewPageCount, which includes the extra page added while
        // dragging. Example: 9 per page and target page 3 need 36 entries, so placeholders are
        // appended until the list reaches that length.
        if (newPageIndex < 0 || newPageIndex >= PreviewPageCount) return;
        if (newPageIndex == PreviewPageIndex) return;
        int perPage = _slotsPerPage;
        // Ensure grid is expanded so the target page exists
        int targetEnd = (newPageIndex + 1) * perPage;
        while (EditableCards.Count < targetEnd)
            EditableCards.Add(EditableCard.CreatePlaceholder());
        PreviewPageIndex = newPageIndex;
        await RefreshPreviewAsync();
    }
}
