/*
 * Window with two buttons that both close it; WantsActivate records whether the activate button
 * was the one pressed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SeldaVan.App.Views;

public partial class ProUpsellWindow : Window
{
    public bool WantsActivate { get; private set; }

    public ProUpsellWindow()
    {
        InitializeComponent();

        var cancelBtn = this.FindControl<Button>("CancelBtn");
        var activateBtn = this.FindControl<Button>("ActivateBtn");

        cancelBtn.Click += (_, _) => Close();

        activateBtn.Click += (_, _) =>
        {
            // Set before Close so the flag is already true when the caller reads it after the
            // window closes.
            WantsActivate = true;
            Close();
        };
    }
}
