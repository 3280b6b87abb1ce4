using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly ILayoutEngine _layout;
    private readonly ISheetRenderer _renderer;
    private readonly IPdfExportService _export;
    private readonly ICardScannerService _scanner;
    private readonly IScryfallService _scryfall;
    private readonly IPresetService _presets;
    private readonly ITemplateService _templates;
    private readonly IDecklistUrlResolver _urlResolver;
    private readonly IAppSettingsService _appSettings;
    private readonly ImageUpscaler _upscaler = new(null, 4, 512, 32);
    private readonly SeldaVanApiClient _apiClient = new();
    [ObservableProperty] private string? _proServerUrl = "https://cards.example";
    private readonly LicenseService _license = new();
    private readonly CommunityCardClient _communityClient = new();
    [ObservableProperty] private string? _communityServerUrl = "https://cards.example";
    private string? _pendingCubeLutPath;
    private CubeLut? _activeLut;
    private CardStyleService? _styleService;

    [ObservableProperty] private string? cardFolderPath;
    [ObservableProperty] private string? backImagePath;
    [ObservableProperty] private CardScanResult? scanResult;
    [ObservableProperty] private bool hasCards;
    [ObservableProperty] private bool showCardStrip;
    private bool _isDraggingCard;
    [ObservableProperty] private bool isImporting;
    [ObservableProperty] private bool showImportPanel;
    [ObservableProperty] private CardSizePreset? selectedPreset;
    [ObservableProperty] private LayoutStyle layout;
    [ObservableProperty] private PaperSize paperSize;
    [ObservableProperty] private double inputBleedMM;
    [ObservableProperty] private double cardGapMM;
    [ObservableProperty] private double cropBleedMM;
    [ObservableProperty] private double appliedBleedMM;
    [ObservableProperty] private MarginMode marginMode;
    [ObservableProperty] private double marginTopMM;
    [ObservableProperty] private double marginBottomMM;
    [ObservableProperty] private double marginLeftMM;
    [ObservableProperty] private double marginRightMM;
    private LayoutStyle _lastStandardLayout;
    [ObservableProperty] private GuidesStyle guidesStyle;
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
    private bool _applyingTemplate;
    [ObservableProperty] private byte[]? previewData;
    [ObservableProperty] private bool isBackPreview;
    [ObservableProperty] private int previewPageIndex;
    [ObservableProperty] private bool isProcessing;
    [ObservableProperty] private double progressPercent;
    [ObservableProperty] private string? busyMessage;
    [ObservableProperty] private string? errorMessage;
    private CancellationTokenSource? _previewCts;
    [ObservableProperty] private bool isUpscaleAvailable;
    [ObservableProperty] private bool autoUpscaleOnExport;
    [ObservableProperty] private string? cubeLutPath;
    [ObservableProperty] private bool hasCalibrationChart;
    [ObservableProperty] private bool showUpdateToast;
    [ObservableProperty] private string? updateDownloadUrl;
    [ObservableProperty] private string? updateChangelog;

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
        if (!string.IsNullOrEmpty(saved.OutputFolderPath) && Directory.Exists(saved.OutputFolderPath))
            OutputFolderPath = saved.OutputFolderPath;
        if (!string.IsNullOrEmpty(saved.CubeLutPath) && File.Exists(saved.CubeLutPath))
            _pendingCubeLutPath = saved.CubeLutPath; // applied after preset loads
        AutoUpscaleOnExport = saved.AutoUpscaleOnExport;
        HasCalibrationChart = File.Exists(PrinterCalibrationService.ChartReferencePath);

        var presetList = _presets.GetAllPresets();
        Presets = new ObservableCollection<CardSizePreset>(presetList);
        SelectedPreset = presetList.FirstOrDefault();

        RefreshTemplateList();
        _communityClient.SetServer(CommunityServerUrl);
        ConfigureProApi(CommunityServerUrl);

        // Revalidate license in background if needed
        if (_license.NeedsRevalidation && _license.StoredKey != null)
        {
            _ = Task.Run(async () =>
            {
                await _license.RevalidateAsync();
                OnPropertyChanged(nameof(IsPro));
                OnPropertyChanged(nameof(LicenseTier));
            });
        }
    }

    public void RefreshLicenseStatus()
    {
        OnPropertyChanged(nameof(IsPro));
        OnPropertyChanged(nameof(LicenseTier));
    }

    public void LoadPendingSettings()
    {
        if (!string.IsNullOrEmpty(_pendingCubeLutPath) && File.Exists(_pendingCubeLutPath))
            LoadCubeLut(_pendingCubeLutPath);
        _pendingCubeLutPath = null;
    }

    [ObservableProperty] private string appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    [ObservableProperty] private string cardsSummary = "No cards loaded";
    [ObservableProperty] private string typeBreakdown = "";
    public ObservableCollection<CardEntry> LoadedCards { get; } = [];
    public ObservableCollection<EditableCard> EditableCards { get; } = [];
    public ObservableCollection<CardSlotOverlay> CardSlotOverlays { get; } = [];
    private double _overlayPageWidth = 215.9;
    private double _overlayPageHeight = 279.4;
    public double OverlayPageWidth { get => _overlayPageWidth; set => SetProperty(ref _overlayPageWidth, value); }
    public double OverlayPageHeight { get => _overlayPageHeight; set => SetProperty(ref _overlayPageHeight, value); }
    public bool IsDraggingCard { get => _isDraggingCard; set => SetProperty(ref _isDraggingCard, value); }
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

    public LayoutStyle[] LayoutOptions => IsSilhouetteLayout
        ? _allLayouts.Where(l => _silhouetteLayouts.Contains(l)).ToArray()
        : _allLayouts.Where(l => !_silhouetteLayouts.Contains(l)).ToArray();
    public PaperSize[] PaperSizeOptions => Enum.GetValues<PaperSize>();
    public bool IsSilhouetteLayout => _silhouetteLayouts.Contains(Layout);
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

    public string OutputFolderDisplay => !string.IsNullOrWhiteSpace(OutputFolderPath)
        ? OutputFolderPath
        : "Default: {card folder}/Output";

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

            var preset = Presets.FirstOrDefault(p => Math.Abs(p.CardWidthMM - t.CardWidthMM) < 0.1 && Math.Abs(p.CardHeightMM - t.CardHeightMM) < 0.1);
            if (preset != null) SelectedPreset = preset;
            StatusMessage = $"Template \"{t.Name}\" applied";
            if (IsSilhouetteLayout) { CropBleedMM = 0; CardGapMM = 0; }
        }
        finally { _applyingTemplate = false; }
        DebouncedRefresh();
    }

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
}
