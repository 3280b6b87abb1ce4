/*
 * Checks the licence window against a server that refuses keys, and the update toast shown once
 * the main window opens, reading the outcome from named controls and the view model. Activation
 * and the update check finish after the triggering call returns, so their results are awaited
 * through TestSetup.WaitUntil.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SeldaVan.App.Views;
using Xunit;

namespace SeldaVan.Tests;

/// <summary>J18 licence window (the licence server refuses every key) and J19 update toast, with the web stand-in.</summary>
public class LicenseUpdateTests
{
    [AvaloniaFact]
    public async Task LicenseWindow_RefusesEmptyAndServerRefusedKeys_AndTheAppStaysFree()
    {
        var vm = TestSetup.BuildViewModel();
        var window = new LicenseWindow(vm.License);
        window.Show();
        var key = window.FindControl<TextBox>("KeyInput")!;
        var activate = window.FindControl<Button>("ActivateBtn")!;
        var status = window.FindControl<TextBlock>("StatusText")!;

        // An empty key box is answered at once with a prompt, without waiting on the server.
        activate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("Please enter a license key.", status.Text);

        key.Text = "SELDA-TEST-0000-0000";
        activate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The message of the licence stand-in's catalogue (stubs/WebStub/catalogue.json, "license")
        Assert.True(await TestSetup.WaitUntil(() => activate.IsEnabled), status.Text);
        Assert.Equal("This license key is not valid. Check the key or contact support.", status.Text);
        // A refused key leaves every licence flag at the free tier and stores no key.
        Assert.False(window.Changed);
        Assert.False(vm.License.IsPro);
        Assert.False(vm.IsPro);
        Assert.Null(vm.License.StoredKey);
        Assert.Equal("FREE", vm.LicenseTier);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UpdateToast_ShowsTheServersNewestVersion_AndDismisses()
    {
        var vm = TestSetup.BuildViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show(); // MainWindow_Opened starts the update check

        Assert.True(await TestSetup.WaitUntil(() => vm.ShowUpdateToast), "no update toast");
        // 2.4.0 is the newest "stable" version in the stand-in's catalogue; the app itself is 1.0.0
        Assert.True(await TestSetup.WaitUntil(() => window.GetVisualDescendants().OfType<TextBlock>()
            .Any(t => t.Text == "SeldaVan 2.4.0 is available!" && t.IsEffectivelyVisible)), "toast text not shown");
        Assert.Equal("https://cards.example/downloads/SeldaVan-2.4.0-setup.zip", vm.UpdateDownloadUrl);

        vm.DismissUpdateToastCommand.Execute(null);
        Assert.False(vm.ShowUpdateToast);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UpdateCheck_ServerUnreachable_NoToast()
    {
        var vm = TestSetup.BuildViewModel();
        // Loopback port 1 makes the connection fail, and the check must absorb that without
        // showing a toast.
        vm.CommunityServerUrl = "https://127.0.0.1:1";

        await vm.CheckForUpdatesAsync();

        Assert.False(vm.ShowUpdateToast);
    }
}
