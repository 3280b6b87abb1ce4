/*
 * Proposes a card name from a file name and confirms it with a fuzzy Scryfall lookup in a dialog.
 * The constructor shows the raw name and puts a cleaned version in the search box, and the search
 * runs once when the window opens and again on each Search click. Each search stores its result in
 * _matchedCard, which ConfirmedName exposes after the dialog closes. Confirm closes with true,
 * while Skip clears the match and closes with false.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.App.Views;

public partial class CardIdentifyWindow : Window
{
    private readonly IScryfallService _scryfall;
    private ScryfallCard? _matchedCard;

    public string? ConfirmedName => _matchedCard?.Name;

    // Default constructor for XAML verify
    public CardIdentifyWindow() 
    { 
        InitializeComponent();
        // This constructor never subscribes to Opened, so no search runs through the service here.
        _scryfall = null!;
    }

    public CardIdentifyWindow(IScryfallService scryfall, string rawFileName)
    {
        InitializeComponent();
        _scryfall = scryfall;

        var fileNameText = this.FindControl<TextBlock>("FileNameText");
        if (fileNameText != null) fileNameText.Text = rawFileName;

        var searchBox = this.FindControl<TextBox>("SearchBox");
        if (searchBox != null) searchBox.Text = CleanCardFileName(rawFileName);

        Opened += async (_, _) => await DoFuzzySearchAsync();
    }

    public static string CleanCardFileName(string raw)
    {
        var name = raw.Replace('_', ' ');
        // The regexes run in order, for example "123_Sol_Ring_(Foil)" becomes "123 Sol Ring
        // (Foil)", then the line that strips a leading 1–4 digit number drops "123 ", then the
        // style tag is stripped, giving "Sol Ring".
        name = Regex.Replace(name, @"\s*-\s*Copy(\s*\(\d+\))?$", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\s*\(\d+\)$", "");
        // Drops any parenthesized group that contains a run of ten or more letters or digits,
        // wherever it appears in the name.
        name = Regex.Replace(name, @"\s*\([^)]*[A-Za-z0-9]{10,}[^)]*\)", "");
        name = Regex.Replace(name, @"^\d{1,4}\s+", "");
        name = Regex.Replace(name, @"\s*\((Extended Art|Borderless|Full Art|Retro Frame|Showcase|Promo|Etched|Foil)\)$", "", RegexOptions.IgnoreCase);
        name = Regex.Replace(name, @"\s{2,}", " ").Trim();
        return name;
    }

    private async Task DoFuzzySearchAsync()
    {
        var searchBox = this.FindControl<TextBox>("SearchBox");
        var matchStatus = this.FindControl<TextBlock>("MatchStatus");
        var matchName = this.FindControl<TextBlock>("MatchName");
        var matchDetails = this.FindControl<TextBlock>("MatchDetails");
        var confirmBtn = this.FindControl<Button>("ConfirmBtn");

        var query = searchBox?.Text?.Trim() ?? "";
        // An empty query leaves the previous match and the confirm button's state untouched.
        if (string.IsNullOrEmpty(query))
        {
            if (matchStatus != null) matchStatus.Text = "Enter a card name to search.";
            return;
        }

        if (matchStatus != null) matchStatus.Text = "Searching Scryfall...";
        if (matchName != null) matchName.Text = "";
        if (matchDetails != null) matchDetails.Text = "";
        // Disabling confirm before the await stops a stale earlier match from being confirmed
        // while the lookup is still running.
        if (confirmBtn != null) confirmBtn.IsEnabled = false;

        try
        {
            _matchedCard = await _scryfall.FuzzyLookupAsync(query);
            if (_matchedCard != null)
            {
                if (matchStatus != null) matchStatus.Text = "Match found:";
                if (matchName != null) matchName.Text = _matchedCard.Name;
                if (matchDetails != null) matchDetails.Text = $"{_matchedCard.TypeLine ?? ""} · {_matchedCard.Set.ToUpperInvariant()} #{_matchedCard.CollectorNumber}";
                if (confirmBtn != null) confirmBtn.IsEnabled = true;
            }
            else
            {
                if (matchStatus != null) matchStatus.Text = "No match found. Try a different name.";
            }
        }
        catch
        {
            if (matchStatus != null) matchStatus.Text = "Search failed. Check connection.";
            _matchedCard = null;
        }
    }

    private async void OnSearchClicked(object sender, RoutedEventArgs e) => await DoFuzzySearchAsync();

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        Close(true);
    }

    private void OnSkipClicked(object sender, RoutedEventArgs e)
    {
        _matchedCard = null;
        Close(false);
    }
}
