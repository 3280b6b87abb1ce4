using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using SeldaVan.App.ViewModels;
using SeldaVan.App.Views;
using SeldaVan.Core.Services;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.App;

public partial class App : Application
{
    /// <summary>
    /// Null until the classic desktop lifetime starts. Under any other lifetime it stays null and
    /// no window is created.
    /// </summary>
    public ServiceProvider? Services { get; private set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Registers the core services and the main view model. The app and the tests
    /// build their services through this one method.
    /// </summary>
    public static IServiceCollection ConfigureServices(IServiceCollection services)
    {
        // Every registration is a singleton, so all consumers that resolve from the same provider
        // share one instance of each service.
        services.AddSingleton<ILayoutEngine, LayoutEngine>();
        services.AddSingleton<IColorAdjustmentService, ColorAdjustmentService>();
        services.AddSingleton<ISheetRenderer, SheetRenderer>();
        services.AddSingleton<IPdfExportService, PdfExportService>();
        services.AddSingleton<ICardScannerService, CardScannerService>();
        services.AddSingleton<IScryfallService, ScryfallService>();
        services.AddSingleton<IPresetService, PresetService>();
        services.AddSingleton<ITemplateService, TemplateService>();
        services.AddSingleton<IDecklistUrlResolver, DecklistUrlResolver>();
        services.AddSingleton<IAppSettingsService, AppSettingsService>();
        services.AddSingleton<MainViewModel>();
        return services;
    }

    /// <summary>Builds the service provider with <see cref="ConfigureServices"/>.</summary>
    public static ServiceProvider BuildServices() =>
        ConfigureServices(new ServiceCollection()).BuildServiceProvider();

    public override void OnFrameworkInitializationCompleted()
    {
        // The provider and the main window are built only under the classic desktop lifetime.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Services = BuildServices();
            desktop.MainWindow = new MainWindow
            {
                DataContext = Services.GetRequiredService<MainViewModel>()
            };
            // Disposing the provider on exit also disposes every singleton it created that
            // implements IDisposable.
            desktop.Exit += (_, _) => Services.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
