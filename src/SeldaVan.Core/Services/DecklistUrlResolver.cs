/*
 * Turns a deck-site URL into plain "qty name" decklist text. ResolveAsync goes through the
 * Resolvers table in order, and the first pattern that matches anywhere in the URL chooses the
 * site. That site's resolver receives the Match, whose capture groups hold the deck id, along with
 * the shared HttpClient and the token, and it returns text or null. Null or blank text becomes a
 * failed DecklistResult with a message for that site, and request or parsing exceptions also
 * become failed results, while cancellation is rethrown. DetectSite uses the same table to name
 * the site without fetching anything.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

/// <summary>
/// Resolves MTG decklist URLs from deck-building sites into plain decklist text.
/// </summary>
public class DecklistUrlResolver : IDecklistUrlResolver
{
    /// <summary>
    /// One client is shared by every resolver and every call. The 30-second timeout applies to each
    /// request, and a timeout shows up as a TaskCanceledException, which ResolveAsync rethrows.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
        DefaultRequestHeaders =
        {
            { "User-Agent", "SeldaVan/1.0 (contact: support@mail.example)" },
            { "Accept", "application/json, text/plain, */*" }
        }
    };

    // --- Public API ---

    public bool IsUrl(string input)
    {
        var trimmed = input.Trim();
        return trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    public string? DetectSite(string url)
    {
        // Table order decides the result. The patterns are not anchored, so a site's address
        // appearing anywhere in the string is enough to match, and unsupported input returns null.
        foreach (var (pattern, name, _) in Resolvers)
        {
            if (Regex.IsMatch(url, pattern, RegexOptions.IgnoreCase))
                return name;
        }
        return null;
    }

    public async Task<DecklistResult> ResolveAsync(string url, CancellationToken ct = default)
    {
        url = url.Trim();

        // Only the first matching entry is tried. Every branch inside the try returns or throws,
        // so a failing site never falls through to a later pattern.
        foreach (var (pattern, siteName, resolver) in Resolvers)
        {
            var match = Regex.Match(url, pattern, RegexOptions.IgnoreCase);
            if (!match.Success) continue;

            try
            {
                var text = await resolver(match, Http, ct);
                // Text made only of whitespace counts as failure, the same as null.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return new DecklistResult
                    {
                        Success = true,
                        Site = siteName,
                        DecklistText = text
                    };
                }

                // Resolver matched but returned empty — maybe Cloudflare-blocked (Moxfield).
                if (siteName == "Moxfield")
                {
                    // FetchMoxfield always returns null, so every Moxfield URL ends here with
                    // instructions to paste an exported list instead.
                    return new DecklistResult
                    {
                        Success = false,
                        Site = siteName,
                        Error = "Moxfield blocks automated access. In Moxfield, click the ⋯ menu → Export → Copy for MTGO, then paste the text here."
                    };
                }

                // Reached for any other site whose resolver returned nothing, for example
                // Archidekt JSON with no usable cards.
                return new DecklistResult { Success = false, Site = siteName, Error = $"Could not fetch decklist from {siteName}. The deck may be private." };
            }
            catch (HttpRequestException ex)
            {
                // Non-success status codes from GetStringAsync and GetFromJsonAsync arrive here as
                // HttpRequestException, and their message becomes the error text.
                return new DecklistResult { Success = false, Site = siteName, Error = $"{siteName}: {ex.Message}" };
            }
            catch (TaskCanceledException)
            {
                // Rethrown so that caller cancellation and client timeouts reach the caller as
                // exceptions instead of becoming a result.
                throw;
            }
            catch (Exception ex)
            {
                // Catches JSON and shape errors, such as malformed JSON, or GetProperty throwing
                // when an oracleCard has no name.
                return new DecklistResult { Success = false, Site = siteName, Error = $"{siteName}: {ex.Message}" };
            }
        }

        // No pattern matched, so Site is left unset.
        return new DecklistResult
        {
            Success = false,
            Error = "URL not recognized. Supported sites: Moxfield, Archidekt, MTGGoldfish, Scryfall, TappedOut, CubeCobra, Deckstats, Aetherhub, ManaStack, MagicVille."
        };
    }

    // ========================================================================
    // Resolver table — add new sites here
    // ========================================================================

    private static readonly (string Pattern, string SiteName, Func<Match, HttpClient, CancellationToken, Task<string?>> Resolver)[] Resolvers =
    {
        (@"moxfield\.com/decks/([A-Za-z0-9_-]+)", "Moxfield", FetchMoxfield),
        (@"archidekt\.com/decks/(\d+)", "Archidekt", FetchArchidekt),
        (@"mtggoldfish\.com/deck/(\d+)", "MTGGoldfish", FetchMtgGoldfish),
        (@"scryfall\.com/@\w+/decks/([0-9a-f-]+)", "Scryfall", FetchScryfallDeck),
        (@"tappedout\.net/mtg-decks/([^/]+)", "TappedOut", FetchTappedOut),
        (@"cubecobra\.com/cube/(?:overview|list|view)/([A-Za-z0-9_-]+)", "CubeCobra", FetchCubeCobra),
        (@"deckstats\.net/decks/(\d+)/(\d+)", "Deckstats", FetchDeckstats),
        (@"aetherhub\.com/(?:Deck|deck)/(?:Edit/|Public/)?(\d+)", "Aetherhub", FetchAetherhub),
        (@"manastack\.com/deck/([A-Za-z0-9_-]+)", "ManaStack", FetchManaStack),
        (@"magic-ville\.com/\w+/decks/showdeck\?ref=(\d+)", "MagicVille", FetchMagicVille),
    };

    // ========================================================================
    // Site Resolvers
    // ========================================================================

    // ---- Moxfield (Cloudflare-protected, manual paste only) ----

    private static Task<string?> FetchMoxfield(Match match, HttpClient http, CancellationToken ct)
        => Task.FromResult<string?>(null);

    // ---- Archidekt (public JSON API) ----

    private static async Task<string?> FetchArchidekt(Match match, HttpClient http, CancellationToken ct)
    {
        // Group 1 is the numeric deck id, placed into the API path before its trailing slash.
        var deckId = match.Groups[1].Value;
        var data = await http.GetFromJsonAsync<JsonElement>($"https://archidekt.com/api/decks/{deckId}/", ct);

        var lines = new List<string>();

        if (data.TryGetProperty("cards", out var cards))
        {
            foreach (var card in cards.EnumerateArray())
            {
                // A missing quantity defaults to 1. A quantity that is not an integer makes
                // GetInt32 throw, and that becomes an error result.
                var qty = card.TryGetProperty("quantity", out var q) ? q.GetInt32() : 1;
                var name = "";

                if (card.TryGetProperty("card", out var cardData))
                {
                    // The oracle card's name is preferred over the entry's own name. An entry with
                    // neither ends up with an empty name and is dropped below.
                    if (cardData.TryGetProperty("oracleCard", out var oracleCard))
                        name = oracleCard.GetProperty("name").GetString() ?? "";
                    else if (cardData.TryGetProperty("name", out var n))
                        name = n.GetString() ?? "";
                }

                var category = card.TryGetProperty("category", out var cat) ? cat.GetString() ?? "" : "";

                // Skip sideboard and maybeboard cards
                if (!category.Equals("Sideboard", StringComparison.OrdinalIgnoreCase)
                    && !category.Equals("Maybeboard", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(name))
                {
                    // Example: an entry with quantity 4, category "Land" and card.oracleCard.name
                    // "Forest" gives "4 Forest". The same entry with category "Maybeboard" is
                    // skipped, and so is an entry with no category, only if it has no name.
                    lines.Add($"{qty} {name}");
                }
            }
        }

        // Returns null when nothing survives the filter, and ResolveAsync reports that as a deck
        // that may be private.
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    // ---- MTG Goldfish (public plain-text download) ----

    private static async Task<string?> FetchMtgGoldfish(Match match, HttpClient http, CancellationToken ct)
    {
        var deckId = match.Groups[1].Value;
        var text = await http.GetStringAsync($"https://www.mtggoldfish.com/deck/download/{deckId}", ct);

        if (string.IsNullOrWhiteSpace(text)) return null;

        var lines = new List<string>();
        // Once the header is seen this flag never resets, so every line after it is dropped.
        var inSideboard = false;

        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();

            // Goldfish format uses "Sideboard" header to separate sideboard
            if (trimmed.Equals("Sideboard", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("// Sideboard", StringComparison.OrdinalIgnoreCase))
            {
                inSideboard = true;
                continue;
            }

            // Example: "4 Bolt\n\nSideboard\n2 Duress" gives "4 Bolt". The blank line is removed,
            // but it does not start the sideboard; only the header line does.
            if (inSideboard) continue;
            if (!string.IsNullOrEmpty(trimmed))
                lines.Add(trimmed);
        }

        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    // ---- Scryfall (public /decks API) ----

    private static async Task<string?> FetchScryfallDeck(Match match, HttpClient http, CancellationToken ct)
    {
        var deckId = match.Groups[1].Value;
        // The response body is returned unchanged, with no sideboard filtering, unlike the
        // Goldfish and Archidekt resolvers.
        var text = await http.GetStringAsync($"https://api.scryfall.com/decks/{deckId}/export/text", ct);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    // ---- TappedOut (plain-text export via ?fmt=txt) ----

    private static async Task<string?> FetchTappedOut(Match match, HttpClient http, CancellationToken ct)
    {
        var slug = match.Groups[1].Value;
        // Group 1 is the slug up to the next slash, so any further path segments in the URL are
        // ignored.
        var text = await http.GetStringAsync($"https://tappedout.net/mtg-decks/{slug}/?fmt=txt", ct);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    // ---- Cube Cobra (cubelist API — returns raw list of card names, one per line) ----

    private static async Task<string?> FetchCubeCobra(Match match, HttpClient http, CancellationToken ct)
    {
        var cubeId = match.Groups[1].Value;
        var text = await http.GetStringAsync($"https://cubecobra.com/cube/api/cubelist/{cubeId}", ct);

        // Cube Cobra returns just names; turn each line into "1 CardName"
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Example: "Ponder\r\n  Brainstorm \n\n" gives "1 Ponder\n1 Brainstorm". TrimEntries
        // strips the carriage return and the spaces, and entries that are empty after trimming are
        // removed.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .Select(l => $"1 {l}");
        return string.Join("\n", lines);
    }

    // ---- Deckstats (deck export API) ----

    private static async Task<string?> FetchDeckstats(Match match, HttpClient http, CancellationToken ct)
    {
        // The first number in the URL is sent as owner_id and the second as the deck id.
        var userId = match.Groups[1].Value;
        var deckId = match.Groups[2].Value;
        var text = await http.GetStringAsync(
            $"https://deckstats.net/api.php?action=get_deck&id_type=saved&owner_id={userId}&id={deckId}&response_type=list", ct);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    // ---- Aetherhub (JSON API returns decklist) ----

    private static async Task<string?> FetchAetherhub(Match match, HttpClient http, CancellationToken ct)
    {
        var deckId = match.Groups[1].Value;
        var json = await http.GetFromJsonAsync<JsonElement>(
            $"https://aetherhub.com/Deck/FetchMtgaDeckJson?deckId={deckId}", ct);

        // Only the convertedDeck property is used, and its string is returned as it is. A response
        // without that property yields null, and ResolveAsync reports that as a possibly private
        // deck.
        if (json.TryGetProperty("convertedDeck", out var converted))
        {
            var text = converted.GetString();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        return null;
    }

    // ---- ManaStack (text export API) ----

    private static async Task<string?> FetchManaStack(Match match, HttpClient http, CancellationToken ct)
    {
        var slug = match.Groups[1].Value;
        var text = await http.GetStringAsync($"https://manastack.com/api/deck/{slug}?format=text", ct);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    // ---- MagicVille (French site) ----

    private static async Task<string?> FetchMagicVille(Match match, HttpClient http, CancellationToken ct)
    {
        var refId = match.Groups[1].Value;
        // Group 1, the ref number, is forwarded unchanged, and the body passes through without
        // filtering.
        var text = await http.GetStringAsync($"https://www.magic-ville.com/fr/decks/dl_deck?ref={refId}&codage=2", ct);
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
