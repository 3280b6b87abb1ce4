using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using SeldaVan.App.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(SeldaVan.Tests.TestSetup))]

namespace SeldaVan.Tests;

/// <summary>
/// Runs the tests against the real App (headless) and keeps the app's settings, presets and
/// templates in a folder of their own, not the user's.
/// </summary>
public static class TestSetup
{
    /// <summary>
    /// A module initializer runs before any test, so the variable is set before the App first reads
    /// its config path. Each test run gets a new temporary folder.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolateAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("seldavan-appdata-").FullName);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SeldaVan.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The view model, built through the same registration code as the app.</summary>
    public static MainViewModel BuildViewModel() =>
        SeldaVan.App.App.BuildServices().GetRequiredService<MainViewModel>();

    /// <summary>Runs the UI dispatcher until the condition holds or the time is up.</summary>
    public static async Task<bool> WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Returns false rather than throwing, so the caller decides how to fail.
            if (DateTime.UtcNow > end) return false;
            // Headless tests have no running message loop, so queued UI work only runs here.
            // Without this call, a condition waiting on dispatcher posts never turns true.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return true;
    }
}
