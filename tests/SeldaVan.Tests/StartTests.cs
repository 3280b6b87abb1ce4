/*
 * Opens the main window headless and checks it starts ready: an empty page preview shown in
 * PreviewImage, the built-in presets and templates listed, a combo box holding the selected
 * preset, and no busy or error state.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SeldaVan.App.Views;
using Xunit;

namespace SeldaVan.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task MainWindow_OpensWithPresetsTemplatesAndAnEmptyPagePreview()
    {
        var vm = TestSetup.BuildViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();

        Assert.True(await TestSetup.WaitUntil(() => vm.PreviewData != null), "no page preview rendered");
        var preview = window.FindControl<Image>("PreviewImage");
        Assert.True(await TestSetup.WaitUntil(() => preview?.Source != null), "preview image not shown");

        Assert.Contains(vm.Presets, p => p.Name == "Standard (MTG)");
        Assert.Contains(vm.Templates, t => t.IsBuiltIn);
        var combos = window.GetVisualDescendants().OfType<ComboBox>().ToList();
        Assert.Contains(combos, c => c.SelectedItem == vm.SelectedPreset);
        Assert.False(vm.IsBusy);
        Assert.False(vm.HasError);
        window.Close();
    }
}
