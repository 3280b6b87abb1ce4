/*
 * Finds card images in a folder, separates back faces by name markers, and pairs each back with
 * the front whose marker-stripped name matches, leaving the other fronts single. CreatePageBatches
 * then takes that scan result, repeats each card by its Quantity into two index-aligned lists of
 * fronts and backs, and slices them into numbered pages of the grid size. IsBack and NormalizeName
 * use the same markers, so a back's dictionary key and a front's lookup key are built by the same
 * stripping.
 */
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

public class CardScannerService : ICardScannerService
{
    /// <summary>
    /// Compared against the lowercased extension, so ".PNG" or ".Jpg" also qualify.
    /// </summary>
    private static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tiff", ".webp" };

    public CardScanResult ScanDirectory(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
        {
            // A missing directory yields an empty result rather than an exception.
            return new CardScanResult();
        }

        // Get all image files in the directory
        List<string> allFiles = Directory.GetFiles(directoryPath)
            .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f)
            .ToList();

        // Group by base name (strip [Back] suffix)
        Dictionary<string, CardEntry> backs = new(StringComparer.OrdinalIgnoreCase);
        List<CardEntry> frontCandidates = new();

        foreach (string file in allFiles)
        {
            string fileName = Path.GetFileNameWithoutExtension(file);
            CardEntry entry = new CardEntry { Path = file };

            if (IsBack(fileName))
            {
                entry.IsBackSide = true;
                string baseName = NormalizeName(fileName);
                // Keys compare case-insensitively; a later back with the same normalized name
                // replaces an earlier one.
                backs[baseName] = entry; // Key is the normalized name
            }
            else
            {
                frontCandidates.Add(entry);
            }
        }

        // Split into double-sided pairs and single fronts
        CardScanResult result = new CardScanResult();

        foreach (CardEntry candidate in frontCandidates)
        {
            string baseName = NormalizeName(candidate.DisplayName);

            // Check if any back's normalized name matches this candidate's normalized name
            if (backs.TryGetValue(baseName, out CardEntry back))
            {
                result.PairedCards.Add(new DoubleSidedCard { Front = candidate, Back = back });
                // Removing the matched back means a second front with the same name stays single;
                // backs that never match stay in the dictionary and never reach the result.
                backs.Remove(baseName);
            }
            else
            {
                result.FrontCards.Add(candidate);
            }
        }

        return result;
    }

    public List<PageBatch> CreatePageBatches(CardScanResult scan, LayoutConfig config, CardEntry? defaultBack = null)
    {
        int cardsPerPage = config.GetGridDimensions().PerPage;
        List<PageBatch> pages = new();

        // Expand to fronts + backs with parallel lists (preserves card order)
        List<CardEntry> orderedFronts = new();
        // Kept index-aligned with orderedFronts so back i belongs to front i; FrontsOnly adds
        // empty entries just to hold that alignment.
        List<CardEntry> orderedBacks = new();

        foreach (CardEntry card in scan.FrontCards)
        {
            // A Quantity of zero or less adds no copies.
            for (int i = 0; i < card.Quantity; i++)
            {
                orderedFronts.Add(card);
                // Back for FrontsOnly export: none. Otherwise: card.CustomBack ?? defaultBack ?? empty
                orderedBacks.Add(config.ExportMode == ExportMode.FrontsOnly
                    ? new CardEntry()
                    : (card.CustomBack ?? defaultBack ?? new CardEntry()));
            }
        }

        // Pairs are appended after every single front, so they land on the last pages.
        foreach (DoubleSidedCard pair in scan.PairedCards)
        {
            for (int i = 0; i < pair.Front.Quantity; i++)
            {
                orderedFronts.Add(pair.Front);
                orderedBacks.Add(pair.Back);
            }
        }

        // Split into pages
        int pageNum = 1;
        // With 20 entries and 9 per page, offsets 0, 9 and 18 give pages of 9, 9 and 2 cards,
        // numbered from 1.
        for (int offset = 0; offset < orderedFronts.Count; offset += cardsPerPage)
        {
            List<CardEntry> pageFronts = orderedFronts.Skip(offset).Take(cardsPerPage).ToList();
            List<CardEntry> pageBacks = orderedBacks.Skip(offset).Take(cardsPerPage).ToList();

            pages.Add(new PageBatch
            {
                PageNumber = pageNum++,
                FrontCards = pageFronts,
                BackCards = pageBacks
            });
        }

        return pages;
    }

    private static bool IsBack(string name)
    {
        // Any one marker anywhere in the name makes it a back, except " back", which must end the
        // name.
        return name.Contains("[Back]", StringComparison.OrdinalIgnoreCase)
            || name.Contains("{Back}", StringComparison.OrdinalIgnoreCase)
            || name.Contains("_back", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(" back", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "Bolt [Back]" becomes "Bolt " after the replace and "Bolt" after trimming; "Bolt
    /// back" loses its last five characters and becomes "Bolt".
    /// </summary>
    private static string NormalizeName(string name)
    {
        string trimmed = name.EndsWith(" back", StringComparison.OrdinalIgnoreCase)
            ? name[..^5]
            : name;
        return trimmed
            .Replace("[Back]", "", StringComparison.OrdinalIgnoreCase)
            .Replace("{Back}", "", StringComparison.OrdinalIgnoreCase)
            .Replace("_back", "", StringComparison.OrdinalIgnoreCase)
            .TrimEnd()
            .TrimEnd('-', '_', ' ');
    }
}
