using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services;
using SeldaVan.Core.Services.FolderConvention;
using SeldaVan.Core.Services.ImageProcessing;
using SeldaVan.Core.Services.ImageProcessing.Templates;
using SeldaVan.Core.Services.Layout;
using SeldaVan.Core.Services.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SeldaVan.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private static readonly LayoutStyle[] _allLayouts = Enum.GetValues<LayoutStyle>();

    private static readonly HashSet<LayoutStyle> _silhouetteLayouts =
    [
        LayoutStyle.StandardWithCutLinesAndMatte,
        LayoutStyle.StandardWithMatteAndBorder,
        LayoutStyle.StandardWithBigBorder,
        LayoutStyle.MTGArenaWithCutLinesAndMatte,
        LayoutStyle.MTGArenaWithMatteAndBorder,
        LayoutStyle.MTGArenaWithBigBorder,
        LayoutStyle.MTGArenaBigBorderFlushCuts,
    ];

    partial void OnUpdateVersionChanged(string? value) => OnPropertyChanged(nameof(UpdateMessage));

    partial void OnGuidesStyleChanged(GuidesStyle value) => DebouncedRefresh();

    partial void OnGuidesWidthMMChanged(double value) => DebouncedRefresh();

    partial void OnGuidesColorChanged(string value) => DebouncedRefresh();

    partial void OnBrightnessChanged(int value) => DebouncedRefresh();

    partial void OnContrastChanged(int value) => DebouncedRefresh();

    partial void OnSaturationChanged(int value) => DebouncedRefresh();

    partial void OnGammaChanged(double value) => DebouncedRefresh();

    partial void OnAutoUpscaleOnExportChanged(bool value) => SaveAppSettings();

    partial void OnBackFlipModeChanged(BackFlipMode value) => DebouncedRefresh();

    partial void OnBackOffsetXmmChanged(double value) => DebouncedRefresh();

    partial void OnBackOffsetYmmChanged(double value) => DebouncedRefresh();

    partial void OnCubeLutPathChanged(string? value) => SaveAppSettings();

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

    partial void OnOutputFolderPathChanged(string value)
    {
        OnPropertyChanged(nameof(OutputFolderDisplay));
        SaveAppSettings();
    }

    partial void OnUseSilhouetteChanged(bool value) => DebouncedRefresh();

    partial void OnSelectedTemplateChanged(LayoutTemplate? value)
    {
        if (value is not null && !_applyingTemplate)
            ApplyTemplate(value);
    }

    partial void OnIsBackPreviewChanged(bool value)
    {
        PreviewLabel = value ? "Back" : "Front";
        DebouncedRefresh();
    }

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

    partial void OnBusyMessageChanged(string? value) => OnPropertyChanged(nameof(IsBusy));

    partial void OnErrorMessageChanged(string? value) => OnPropertyChanged(nameof(HasError));
}
