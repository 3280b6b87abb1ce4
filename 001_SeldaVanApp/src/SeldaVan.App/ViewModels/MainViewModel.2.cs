using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace SeldaVan.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private bool _showCardStrip;

    [ObservableProperty] private string        _decklistText; // never null
    [ObservableProperty] private bool          _isImporting;
    [ObservableProperty] private string        _importStatus = ""; // never null
    [ObservableProperty] private bool          _showImportPanel;
    [ObservableProperty] private CardSizePreset _selectedPreset;

    [ObservableProperty] private LayoutStyle _layout;

    [ObservableProperty] private PaperSize _paperSize;

    [ObservableProperty] private double _pageWidthMM;
    [ObservableProperty] private double _pageHeightMM;
    [ObservableProperty] private int    _dpi;

    [ObservableProperty] private int _customRows;
    [ObservableProperty] private int _customCols;

    [ObservableProperty] private double _cardWidthMM;
    [ObservableProperty] private double _cardHeightMM;

    [ObservableProperty] private double _inputBleedMM;
    [ObservableProperty] private double _cornerRadiusMM;
    [ObservableProperty] private double _cardGapMM;
    [ObservableProperty] private double _cropBleedMM;
    [ObservableProperty] private double _appliedBleedMM;

    [ObservableProperty] private MarginMode _marginMode;

    [ObservableProperty] private double _marginTopMM;
    [ObservableProperty] private double _marginBottomMM;
    [ObservableProperty] private double _marginLeftMM;
    [ObservableProperty] private double _marginRightMM;

    [ObservableProperty] private GuidesStyle _guidesStyle;

    [ObservableProperty] private double _guidesWidthMM;
    [ObservableProperty] private string _guidesColor; // never null

    [ObservableProperty] private int _brightness;
    [ObservableProperty] private int _contrast;
    [ObservableProperty] private int _saturation;
    [ObservableProperty] private double _gamma;
    [ObservableProperty] private int _whitepoint;
    [ObservableProperty] private int _blackpoint;

    [ObservableProperty] private BackFlipMode _backFlipMode;

    [ObservableProperty] private double _backOffsetXmm;
    [ObservableProperty] private double _backOffsetYmm;
}
