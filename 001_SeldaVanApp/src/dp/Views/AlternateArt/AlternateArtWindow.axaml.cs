using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SeldaVan.App.ViewModels;

namespace SeldaVan.App.Views
{
    public partial class AlternateArtWindow : Window
    {
        public AlternateArtWindow()
        {
            InitializeComponent();
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            if (DataContext is AlternateArtViewModel vm)
            {
                // Auto-close this window once downloading completes
                vm.DownloadCompleted += () =>
                    Dispatcher.UIThread.Post(() => Close(true));
                _ = vm.LoadAllAsync();
            }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close(false);
        }

        private void OnItemDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is AlternateArtViewModel vm && vm.SelectedItem != null)
                _ = vm.ConfirmSelectionAsync();
        }

        private void OnCloseDetail(object? sender, RoutedEventArgs e)
        {
            if (DataContext is AlternateArtViewModel vm)
                vm.SelectedItem = null;
        }

        private void OnOverlayBackgroundPressed(object? sender, PointerPressedEventArgs e)
        {
            // Close the popup only when the click lands outside DetailPopup
            if (e.Source is Visual sourceVisual)
            {
                var popup = this.FindControl<Border>("DetailPopup");
                if (popup is not null)
                {
                    for (var v = sourceVisual as Visual; v is not null; v = v.GetVisualParent())
                        if (ReferenceEquals(v, popup)) return;
                }
            }
            if (DataContext is AlternateArtViewModel vm)
                vm.SelectedItem = null;
        }
    }
}
