/*
 * Dialog that shows the stored license state and lets the user activate a key through the license
 * service or deactivate it. ShowCurrentStatus copies the service's state into the controls, and
 * the two button handlers change that state and then update the controls. Changed tells the
 * caller, after the dialog closes, whether anything was altered.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SeldaVan.Core.Services;

namespace SeldaVan.App.Views;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _license;
    /// <summary>
    /// Set to true after a successful activation or any deactivation, and never reset.
    /// </summary>
    public bool Changed { get; private set; }

    public LicenseWindow()
    {
        InitializeComponent();
        // This constructor draws no status, so the controls stay blank.
        _license = new LicenseService();
    }

    /// <summary>
    /// Chaining to the parameterless constructor builds the controls first; the given service then
    /// replaces the default one and the status is drawn.
    /// </summary>
    public LicenseWindow(LicenseService license) : this()
    {
        _license = license;
        ShowCurrentStatus();
    }

    private void ShowCurrentStatus()
    {
        if (_license.IsPro)
        {
            KeyInput.Text = _license.StoredKey ?? "";
            KeyInput.IsEnabled = false;
            ActivateBtn.Content = "Verified ✓";
            ActivateBtn.IsEnabled = false;
            DeactivateBtn.IsVisible = true;
            CurrentStatus.IsVisible = true;
            TierText.Text = $"SeldaVan {_license.Tier.ToUpperInvariant()}";
            EmailText.Text = _license.Email ?? "";
            // EXPIRED wins; otherwise the last-verified date shows only when both Email and
            // LastValidated are set.
            ExpiryText.Text = _license.IsExpired ? "EXPIRED" :
                !string.IsNullOrEmpty(_license.Email) && _license.LastValidated != null
                    ? $"Last verified: {_license.LastValidated.Value.ToString("MMM dd, yyyy")}"
                    : "";
            StatusText.Text = "Your license is active.";
            StatusText.Foreground = Avalonia.Media.Brushes.MediumSeaGreen;
        }
        else if (!string.IsNullOrEmpty(_license.StoredKey))
        {
            KeyInput.Text = _license.StoredKey;
            StatusText.Text = "License is no longer valid. Re-enter a key or contact support.";
            StatusText.Foreground = Avalonia.Media.Brushes.IndianRed;
        }
    }

    private async void OnActivate(object? sender, RoutedEventArgs e)
    {
        // A null Text gives a null key, which the next check rejects like an empty one.
        var key = KeyInput.Text?.Trim();

        if (string.IsNullOrEmpty(key))
        {
            StatusText.Text = "Please enter a license key.";
            StatusText.Foreground = Avalonia.Media.Brushes.IndianRed;
            return;
        }

        // The button stays disabled while the request is awaited; it is restored only in the
        // failure branch.
        ActivateBtn.IsEnabled = false;
        ActivateBtn.Content = "Validating...";
        StatusText.Text = "Contacting server...";
        StatusText.Foreground = Avalonia.Media.Brushes.LightGray;

        var info = await _license.ActivateAsync(key);

        if (info.Valid)
        {
            StatusText.Text = $"✓ Activated! Tier: {info.Tier.ToUpperInvariant()}" +
                              (info.Expires != null ? $" · Expires: {info.Expires}" : " · Lifetime");
            StatusText.Foreground = Avalonia.Media.Brushes.MediumSeaGreen;
            Changed = true;
            // When IsPro is true, this replaces the tier message above with the active-license
            // text.
            ShowCurrentStatus();
        }
        else
        {
            StatusText.Text = info.Error ?? "Invalid license key.";
            StatusText.Foreground = Avalonia.Media.Brushes.IndianRed;
            ActivateBtn.IsEnabled = true;
            ActivateBtn.Content = "Activate";
        }
    }

    private void OnDeactivate(object? sender, RoutedEventArgs e)
    {
        // The controls are reset here directly rather than through ShowCurrentStatus.
        _license.Deactivate();
        Changed = true;
        KeyInput.Text = "";
        KeyInput.IsEnabled = true;
        ActivateBtn.Content = "Activate";
        ActivateBtn.IsEnabled = true;
        DeactivateBtn.IsVisible = false;
        CurrentStatus.IsVisible = false;
        StatusText.Text = "License deactivated.";
        StatusText.Foreground = Avalonia.Media.Brushes.LightGray;
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
