/*
 * Declares the card-data service: parsing a decklist, searching, matching one raw name (null when
 * nothing matches), and downloading cards into a directory. Downloads can include backs and report
 * progress, and default to a 3.0 mm corner radius, 1.5 mm bleed in Auto mode and file index 0.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface IScryfallService
{
    Task<List<ScryfallCard>> ParseDecklistAsync(string decklist, CancellationToken ct = default);
    Task<List<ScryfallCard>> SearchAsync(string query, CancellationToken ct = default);
    Task<ScryfallCard?> FuzzyLookupAsync(string rawName, CancellationToken ct = default);
    Task DownloadCardsAsync(List<ScryfallCard> cards, string outputDirectory,
        bool downloadBacks, IProgress<BatchProgress>? progress = null,
        CancellationToken ct = default,
        double cornerRadiusMM = 3.0, double bleedMM = 1.5, BleedGenerator.BleedMode bleedMode = BleedGenerator.BleedMode.Auto,
        int startFileIndex = 0);
}
