using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using SeldaVan.App.ViewModels;

namespace SeldaVan.App.Views
{
    public partial class MainWindow : Window
    {
        private async void MainWindow_Opened(object? sender, System.EventArgs e)
        {
            if (this.DataContext is MainViewModel vm)
            {
                await vm.InitializeUpscalerAsync();
                vm.LoadPendingSettings();
                // Start update check in background
                _ = vm.CheckForUpdatesAsync();
            }
            
            // Cleanup orphan temps
            CleanupOldDropDirectories();
        }
    }
}
