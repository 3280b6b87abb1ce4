/*
 * Turns decklist text into Scryfall card records, downloads their images to disk, and also offers
 * search and forgiving single-name lookup. Decklist lines go through ParseLines into entries,
 * which BulkResolveAsync sends in groups of up to 75 to the collection endpoint, falling back to
 * one request per card for anything unmatched or when the group request throws. Every request goes
 * through one static HttpClient and is spaced by RateLimitAsync using a static timestamp.
 * ParseCard is where each JSON card object becomes a ScryfallCard, and it yields null for a card
 * without a PNG front image, so every caller drops such cards. DownloadCardsAsync writes numbered
 * image files, runs the bleed generator on each newly written file and finishes with a metadata
 * sidecar.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SeldaVan.Core.Models;
using SeldaVan.Core.Services.Interfaces;

namespace SeldaVan.Core.Services;

/// <summary>
/// Scryfall API service with bulk /cards/collection endpoint.
///
///   1. ParseDecklistAsync parses the list and resolves every card
///      through a bulk lookup
///   2. BulkResolveAsync uses POST /cards/collection (75 cards/request)
///   3. FuzzyLookupAsync tries multiple name transformations
///      (underscores→spaces, copy suffixes, set markers, leading numbers)
///      so filenames like "Mystic Snake_" still resolve
/// </summary>
public class ScryfallService : IScryfallService
{
    /// <summary>
    /// One client shared by all instances; request paths elsewhere are relative to its base
    /// address, and the 30-second timeout applies to every call, image downloads included.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://api.scryfall.com/"),
        DefaultRequestHeaders =
        {
            { "User-Agent", "SeldaVan/1.0 (contact: support@mail.example)" },
            { "Accept", "application/json" }
        },
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Time of the most recent request, read and written only by RateLimitAsync; being static, the
    /// spacing applies across all instances of the service.
    /// </summary>
    private static DateTime _lastRequest = DateTime.MinValue;

    // ─────────────────────────────────────────────────────────────────────
    //  ParseDecklistAsync: bulk lookup
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Parse a decklist (MTGA export or plain text) and resolve
    /// ALL cards via Scryfall bulk endpoint (75 cards per request).
    /// </summary>
    public async Task<List<ScryfallCard>> ParseDecklistAsync(string decklist, CancellationToken ct = default)
    {
        var entries = ParseLines(decklist);
        // An empty or comment-only decklist returns an empty list without touching the network.
        if (entries.Count == 0)
            return new List<ScryfallCard>();

        return await BulkResolveAsync(entries, ct);
    }

    /// <summary>
    /// Splits on '\n' with trimming, so a trailing '\r' from CRLF text is removed and blank lines
    /// vanish; lines that match neither the counted nor the plain-name pattern, such as ones
    /// starting with punctuation, are dropped silently.
    /// </summary>
    private static List<DeckEntry> ParseLines(string decklist)
    {
        var entries = new List<DeckEntry>();
        var lines = decklist.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Stays in effect until the next section header, so every card line after a sideboard
        // header is marked as sideboard.
        var inSideboard = false;

        foreach (var line in lines)
        {
            if (line.StartsWith("//") || line.StartsWith("#"))
                continue;

            // Section headers
            if (Regex.IsMatch(line, @"^(sideboard|side board|sb|maybeboard|companion|commander|deck)[:\s]*$", RegexOptions.IgnoreCase))
            {
                // Only the sideboard headers set the flag; maybeboard, companion, commander and
                // deck headers clear it, so their cards count as main-deck entries.
                inSideboard = Regex.IsMatch(line, @"^(sideboard|side board|sb)", RegexOptions.IgnoreCase);
                continue;
            }

            // MTGA format: "4 Lightning Bolt (M11) 246"
            var m = Regex.Match(line, @"^(\d+)x?\s+(.+?)(?:\s+\((\w+)\)\s+(\S+))?\s*$");
            // For example "4 Lightning Bolt (M11) 246" gives quantity 4, name "Lightning Bolt",
            // set "M11", number "246", and "2x Opt" gives quantity 2 with no set; set and number
            // are captured only together, so one is never present without the other.
            if (m.Success)
            {
                // The digit run always matches, so parsing fails only when it overflows an int,
                // and then the quantity falls back to 1.
                var qty = int.TryParse(m.Groups[1].Value, out var q) ? q : 1;
                entries.Add(new DeckEntry
                {
                    Name       = m.Groups[2].Value.Trim(),
                    Quantity   = qty,
                    Set        = m.Groups[3].Success ? m.Groups[3].Value : null,
                    Number     = m.Groups[4].Success ? m.Groups[4].Value : null,
                    IsSideboard = inSideboard
                });
                continue;
            }

            // Plain name
            m = Regex.Match(line, @"^([A-Za-z].+?)(?:\s+\((\w+)\)\s+(\S+))?\s*$");
            // A plain line must start with a letter and always counts as one copy, e.g. "Lightning
            // Bolt" gives quantity 1.
            if (m.Success)
                entries.Add(new DeckEntry
                {
                    Name       = m.Groups[1].Value.Trim(),
                    Quantity   = 1,
                    Set        = m.Groups[2].Success ? m.Groups[2].Value : null,
                    Number     = m.Groups[3].Success ? m.Groups[3].Value : null,
                    IsSideboard = inSideboard
                });
        }

        return entries;
    }

    /// <summary>
    /// Resolve all deck entries via POST /cards/collection.
    /// 75 identifiers per request, at least 100ms between requests.
    /// </summary>
    private async Task<List<ScryfallCard>> BulkResolveAsync(List<DeckEntry> entries, CancellationToken ct)
    {
        // Cards are appended batch by batch in entry order; when several entries resolve to the
        // same parsed card, it appears once with their quantities summed.
        var result = new List<ScryfallCard>();

        // Chunk into 75-card batches with 100ms rate-limit between each request
        foreach (var batch in entries.Chunk(75))
        {
            // Cancellation is checked once per batch here, and again before each individual
            // lookup.
            ct.ThrowIfCancellationRequested();

            // Build identifiers array: { "set": "neo", "collector_number": "221" } or { "name": "Mystic Snake" }
            var identifiers = batch.Select(e =>
                e.Set != null && e.Number != null
                    ? new { set = (string?)e.Set.ToLower(), collector_number = (string?)e.Number, name = (string?)null }
                    : new { set = (string?)null, collector_number = (string?)null, name = (string?)FrontPart(e.Name) }
            ).ToList();

            // batch[0] is looked up on its own and used if the collection request fails
            var first = batch.First();
            // This individual lookup runs for every batch before the bulk request, and its result
            // is used only if the bulk request path throws.
            var firstCard = await SearchSingleCardAsync(first.Name, first.Set, first.Number, ct);

            // Any exception inside this block, from the request, JSON reading or the fallback
            // lookups, moves the batch to the per-entry path after the catch.
            try
            {
                await RateLimitAsync(ct);
                // Entries with set and number are sent as set plus collector_number; all others
                // are sent by front-face name, so "Fire // Ice" is requested as "Fire".
                var json  = JsonSerializer.Serialize(new
                {
                    identifiers = identifiers
                        .Select(i => i.name == null
                            ? (object)new { set = i.set, collector_number = i.collector_number }
                            : new { name = i.name })
                        .ToList()
                });
                // The status code is not checked; a body without a data array leaves cardMap
                // empty, and every entry then goes to the individual lookups below.
                var resp  = await Http.PostAsync("cards/collection", new StringContent(json, Encoding.UTF8, "application/json"), ct);
                var response = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);

                // Each returned card is indexed under three case-insensitive keys: its
                // whitespace-collapsed full name, "set/number", and its front-face name.
                var cardMap = new Dictionary<string, ScryfallCard>(StringComparer.OrdinalIgnoreCase);
                if (response.TryGetProperty("data", out var data))
                {
                    foreach (var item in data.EnumerateArray())
                    {
                        var card = ParseCard(item);
                        if (card == null) continue;
                        var cardName = NormalizeKey(card.Name);
                        var cardFront = NormalizeKey(FrontPart(card.Name));
                        cardMap[cardName] = card;
                        cardMap[$"{card.Set}/{card.CollectorNumber}"] = card;
                        // The first card with a given front-face name keeps that key, so a later
                        // card cannot replace it.
                        if (!cardMap.ContainsKey(cardFront))
                            cardMap[cardFront] = card;
                    }

                    foreach (var entry in batch)
                    {
                        var key    = NormalizeKey(entry.Name);
                        var keyFront = NormalizeKey(FrontPart(entry.Name));
                        // Set/number is tried first, then the full name, then the front name;
                        // because the map ignores case, an entry "M11/246" matches a card keyed
                        // "m11/246".
                        if ((entry.Set != null && cardMap.TryGetValue($"{entry.Set}/{entry.Number}", out var card)) ||
                            cardMap.TryGetValue(key, out card) ||
                            cardMap.TryGetValue(keyFront, out card))
                        {
                            // For example "2 Opt" in the main deck and "1 Opt" in the sideboard
                            // yield one card with Quantity 3; the sideboard flag is not carried
                            // onto the card.
                            if (result.Contains(card)) { card.Quantity += entry.Quantity; continue; }
                            card.Quantity = entry.Quantity;
                            result.Add(card);
                        }
                    }
                }

                // Fall back for anything the collection endpoint missed
                foreach (var entry in batch)
                {
                    // An entry is skipped here whenever any of its keys is in the map, so only
                    // entries the response did not cover at all are looked up one by one.
                    var key = NormalizeKey(entry.Name);
                    var keyFront = NormalizeKey(FrontPart(entry.Name));
                    if (cardMap.ContainsKey(key) || cardMap.ContainsKey(keyFront) ||
                        (entry.Set != null && cardMap.ContainsKey($"{entry.Set}/{entry.Number}"))) continue;
                    ct.ThrowIfCancellationRequested();
                    var c = await SearchSingleCardAsync(entry.Name, entry.Set, entry.Number, ct);
                    // Cards found this way are added as separate objects, without merging into an
                    // existing card of the same name.
                    if (c != null) { c.Quantity = entry.Quantity; result.Add(c); }
                }
                // Skips the per-entry path below, which runs only after the catch.
                continue;
            }
            catch (Exception)
            {
                // If collection fails, fall back to individual calls below
            }

            // Reached only after the try block threw; the first entry's earlier lookup is reused
            // so only the remaining entries are fetched here.
            if (firstCard != null)
            {
                firstCard.Quantity = first.Quantity;
                result.Add(firstCard);
            }

            foreach (var e in batch.Skip(1))
            {
                ct.ThrowIfCancellationRequested();
                var c = await SearchSingleCardAsync(e.Name, e.Set, e.Number, ct);
                if (c != null) { c.Quantity = e.Quantity; result.Add(c); }
            }
        }

        return result;
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Rest of interface
    // ─────────────────────────────────────────────────────────────────────

    public async Task<List<ScryfallCard>> SearchAsync(string query, CancellationToken ct = default)
    {
        await RateLimitAsync(ct);
        // Asks for one printing per card, newest release first.
        var url  = $"cards/search?q={Uri.EscapeDataString(query)}&unique=cards&order=released&dir=desc";

        try
        {
            var resp = await Http.GetFromJsonAsync<JsonElement>(url, ct);
            // Only the cards in this one response are returned; no further result pages are
            // requested.
            return ParseSearchResults(resp);
        }
        // No match answers 404; a cancel or a failed connection is passed on to the caller
        catch (Exception ex) when (ex is not OperationCanceledException and not HttpRequestException { StatusCode: null }) { return new List<ScryfallCard>(); }
    }

    /// <summary>
    /// Saves each copy of each card as its own file named by a running index; starting from
    /// startFileIndex 0 with A twice and B once gives 001_A.png, 002_A.png and 003_B.png, and a
    /// back face for the second A becomes "002_A [Back].png".
    /// </summary>
    public async Task DownloadCardsAsync(
        List<ScryfallCard>  cards,
        string              outputDirectory,
        bool                downloadBacks,
        IProgress<BatchProgress>? progress = null,
        CancellationToken   ct          = default,
        double              cornerRadiusMM = 3.0,
        double              bleedMM       = 1.5,
        BleedGenerator.BleedMode bleedMode = BleedGenerator.BleedMode.Auto,
        int                 startFileIndex = 0)
    {
        Directory.CreateDirectory(outputDirectory);

        // The index is incremented before use, so the first file is startFileIndex + 1.
        int fileIndex = startFileIndex; // Sequential index for file naming (1, 2, 3, ...)
        // Progress counts front copies only; back faces are not included in the total.
        var totalCards = cards.Sum(c => c.Quantity);
        var current    = 0;

        foreach (var card in cards)
        {
            ct.ThrowIfCancellationRequested();

            var safeName = SanitizeFileName(card.Name);
            var ext      = ".png"; // Lossless — bleed generator uses ImageSharp

            for (var copy = 0; copy < card.Quantity; copy++)
            {
                fileIndex++; // Advance to this file's index
                // D3 pads to three digits; indices above 999 simply print with more digits.
                var frontPath = Path.Combine(outputDirectory, $"{fileIndex:D3}_{safeName}{ext}");

                // An existing file is neither downloaded nor reprocessed, so rerunning into the
                // same folder resumes, and skipped copies still advance the index and progress.
                if (!File.Exists(frontPath))
                {
                    await RateLimitAsync(ct);
                    var bytes = await Http.GetByteArrayAsync(card.ImageUrl, ct);
                    await File.WriteAllBytesAsync(frontPath, bytes, ct);

                    // Generate bleed + rounded corners immediately after download
                    progress?.Report(new BatchProgress
                    {
                        CurrentPage   = current,
                        TotalPages    = totalCards,
                        StatusMessage = $"Adding bleed: {card.Name}"
                    });

                    // The bleed is applied to the file on disk after writing, and because existing
                    // files are skipped, a file is never processed twice across runs.
                    await BleedGenerator.ProcessFileAsync(frontPath, cornerRadiusMM, bleedMM, bleedMode);
                }

                current++;
                progress?.Report(new BatchProgress
                {
                    CurrentPage   = current,
                    TotalPages    = totalCards,
                    StatusMessage = $"Downloading {current}/{totalCards}: {card.Name}"
                });

                // IsDoubleFaced can be true without a back URL, which is why both are checked;
                // each copy gets its own back file.
                if (downloadBacks && card.IsDoubleFaced && !string.IsNullOrEmpty(card.BackImageUrl))
                {
                    var backPath = Path.Combine(outputDirectory,
                        $"{fileIndex:D3}_{safeName} [Back]{ext}");
                    if (!File.Exists(backPath))
                    {
                        await RateLimitAsync(ct);
                        var backBytes = await Http.GetByteArrayAsync(card.BackImageUrl!, ct);
                        await File.WriteAllBytesAsync(backPath, backBytes, ct);

                        // Also process back face with bleed
                        await BleedGenerator.ProcessFileAsync(backPath, cornerRadiusMM, bleedMM, bleedMode);
                    }
                }
            }
        }

        // Write metadata sidecar read back by MainViewModel.ReadCardMetadata
        var entries = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Keys are sanitized names compared case-insensitively, so when two cards share a key the
        // later card's metadata wins.
        foreach (var card in cards)
        {
            var safe = SanitizeFileName(card.Name);
            entries[safe] = new
            {
                TypeLine  = card.TypeLine,
                ManaCost  = card.ManaCost,
                Rarity    = card.Rarity
            };
        }
        var metaPath = Path.Combine(outputDirectory, "_metadata.json");
        var json     = JsonSerializer.Serialize(entries,
            new JsonSerializerOptions { WriteIndented = true });
        // Written only after every image succeeded and it replaces any existing sidecar, so it
        // reflects just the cards of this call.
        await File.WriteAllTextAsync(metaPath, json);
    }

    /// <summary>
    /// Robust fuzzy lookup.
    ///
    /// Filenames like "Mystic Snake_" fail because of trailing underscores.
    /// Try multiple name transformations before giving up.
    /// </summary>
    public async Task<ScryfallCard?> FuzzyLookupAsync(string rawName, CancellationToken ct = default)
    {
        // Blank input returns null without any request.
        if (string.IsNullOrWhiteSpace(rawName)) return null;

        // Stripped variants are inserted at the front, so the most reduced name is tried first;
        // "316_Lightning_Bolt" yields the candidates "Lightning Bolt" and then "316 Lightning
        // Bolt".
        var candidates = new List<string>();

        // Replace underscores with spaces (keeps spaces for "Mystic Snake")
        var cleaned = rawName.Replace('_', ' ').Trim();
        candidates.Add(cleaned);

        // Handle Moxfield/collection style suffixes:
        // - "Brainstorm - Copy" -> "Brainstorm"
        // - "Lightning Bolt (2ED) 111" -> "Lightning Bolt"
        // - "Mox Emerald  abc123def456" -> "Mox Emerald"
        var noCopy = Regex.Replace(cleaned, @"\s*-\s*Copy(\s*\(\d+\))?$", "", RegexOptions.IgnoreCase);
        // Removes only a trailing parenthesized token of six or more letters or digits, so a short
        // code like "(2ED)" stays.
        var noSetMarker = Regex.Replace(noCopy, @"\s*\([A-Za-z0-9]{6,}\)\s*$", "");
        // Cuts from a run of two or more spaces followed by at least eight letters or digits;
        // because underscores are already spaces, "Mox_Emerald__abc123def456" becomes "Mox
        // Emerald".
        var noLongToken = Regex.Replace(noSetMarker, @"\s{2,}[A-Za-z0-9]{8,}.*$", "");
        noLongToken = noLongToken.Trim();
        if (noLongToken != cleaned && !string.IsNullOrEmpty(noLongToken))
            candidates.Insert(0, noLongToken);

        // Remove any leading number prefix: "316 Lightning Bolt" -> "Lightning Bolt"
        var noLeadingNumber = Regex.Replace(noLongToken, @"^\d+\s+", "");
        if (noLeadingNumber != noLongToken && !string.IsNullOrEmpty(noLeadingNumber))
            candidates.Insert(0, noLeadingNumber);

        // Each candidate costs one rate-limited request; the first that parses to a card is
        // returned, and any exception from the request or parsing moves on to the next candidate.
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;

            // Collapse whitespace before querying
            var stripped = Regex.Replace(candidate, @"\s+", " ").Trim();

            await RateLimitAsync(ct);
            try
            {
                var url  = $"cards/named?fuzzy={Uri.EscapeDataString(stripped)}";
                var resp = await Http.GetFromJsonAsync<JsonElement>(url, ct);
                var card = ParseCard(resp);
                if (card != null) return card;
            }
            catch { continue; }
        }

        return null;
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Helpers
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Single card lookup — set+number or fuzzy name.
    /// </summary>
    private async Task<ScryfallCard?> SearchSingleCardAsync(
        string name, string? set, string? number, CancellationToken ct)
    {
        // Set and number together select the exact printing path; otherwise the name goes to the
        // fuzzy endpoint, and any failure, including no match, returns null.
        await RateLimitAsync(ct);
        try
        {
            string url;
            if (set != null && number != null)
                url = $"cards/{Uri.EscapeDataString(set.ToLower())}/{Uri.EscapeDataString(number)}";
            else
                url = $"cards/named?fuzzy={Uri.EscapeDataString(name)}";

            var resp = await Http.GetFromJsonAsync<JsonElement>(url, ct);
            return ParseCard(resp);
        }
        catch { return null; }
    }

    /// <summary>
    /// Name, set and collector_number are required, because a missing one makes GetProperty throw
    /// and the card becomes null; the front image comes from top-level image_uris, else from the
    /// first face, while the back image comes only from the second face.
    /// </summary>
    private static ScryfallCard? ParseCard(JsonElement card)
    {
        try
        {
            var name = card.GetProperty("name").GetString()       ?? "";
            var set  = card.GetProperty("set").GetString()        ?? "";
            var num  = card.GetProperty("collector_number").GetString() ?? "";

            string? frontUrl = null, backUrl = null;

            if (card.TryGetProperty("image_uris", out var imgUris))
                frontUrl = imgUris.TryGetProperty("png", out var png) ? png.GetString() : null;

            if (card.TryGetProperty("card_faces", out var faces) &&
                faces.ValueKind == JsonValueKind.Array)
            {
                var arr = faces.EnumerateArray().ToArray();
                if (arr.Length > 0)
                {
                    if (arr[0].TryGetProperty("name", out var fn)) _ = fn.GetString();
                    if (arr[0].TryGetProperty("image_uris", out var fi))
                        frontUrl ??= fi.TryGetProperty("png", out var fp) ? fp.GetString() : null;
                }
                if (arr.Length > 1)
                {
                    if (arr[1].TryGetProperty("name", out var bn)) _ = bn.GetString();
                    if (arr[1].TryGetProperty("image_uris", out var bi))
                        backUrl = bi.TryGetProperty("png", out var bp) ? bp.GetString() : null;
                }
            }

            // Without a PNG front image the card is rejected, so every caller drops it.
            if (frontUrl == null) return null;

            var mana     = card.TryGetProperty("mana_cost", out var mc) ? mc.GetString() : null;
            var typeLine = card.TryGetProperty("type_line",  out var tl) ? tl.GetString() : null;
            var oracle   = card.TryGetProperty("oracle_text",out var ot) ? ot.GetString() : null;
            var rarity   = card.TryGetProperty("rarity",     out var rr) ? rr.GetString() : null;
            var power    = card.TryGetProperty("power",      out var pw) ? pw.GetString() : null;
            var toughness= card.TryGetProperty("toughness",  out var tg) ? tg.GetString() : null;
            var loyalty  = card.TryGetProperty("loyalty",    out var ly) ? ly.GetString() : null;
            var artist   = card.TryGetProperty("artist",     out var ar) ? ar.GetString() : null;
            var flavor   = card.TryGetProperty("flavor_text",out var fl) ? fl.GetString() : null;
            var layout   = card.TryGetProperty("layout",     out var ly2) ? ly2.GetString() : null;
            var border   = card.TryGetProperty("border_color",out var bc) ? bc.GetString() : null;
            var colors   = card.TryGetProperty("colors",    out var col) && col.ValueKind == JsonValueKind.Array
                            ? col.EnumerateArray().Select(c => c.GetString() ?? "").ToArray()
                            : null;

            // IsDoubleFaced is set either by a back image URL or by one of the four listed
            // layouts, even when no back URL was found.
            return new ScryfallCard
            {
                Name           = name,
                Set            = set,
                CollectorNumber= num,
                ImageUrl       = frontUrl,
                BackImageUrl   = backUrl,
                IsDoubleFaced  = !string.IsNullOrEmpty(backUrl) ||
                                  layout is "modal_dfc" or "transform" or "reversible_card" or "meld",
                ManaCost       = mana,
                TypeLine       = typeLine,
                OracleText     = oracle,
                Rarity         = rarity,
                Colors         = colors,
                Power          = power,
                Toughness      = toughness,
                Loyalty        = loyalty,
                Artist         = artist,
                FlavorText     = flavor,
                FrameLayout    = layout,
                BorderColor    = border
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Entries that ParseCard rejects are skipped, so the list can be shorter than the response's
    /// data array.
    /// </summary>
    private static List<ScryfallCard> ParseSearchResults(JsonElement resp)
    {
        var results = new List<ScryfallCard>();
        if (resp.TryGetProperty("data", out var data))
            foreach (var c in data.EnumerateArray())
            {
                var card = ParseCard(c);
                if (card != null) results.Add(card);
            }
        return results;
    }

    /// <summary>
    /// Waits out the rest of a 100 ms gap since the last request, e.g. 30 ms elapsed gives a 70 ms
    /// delay; the timestamp is taken after the wait, just before the caller sends its request.
    /// </summary>
    private static async Task RateLimitAsync(CancellationToken ct)
    {
        var elapsed = DateTime.UtcNow - _lastRequest;
        if (elapsed.TotalMilliseconds < 100)
            await Task.Delay(100 - (int)elapsed.TotalMilliseconds, ct);
        _lastRequest = DateTime.UtcNow;
    }

    /// <summary>
    /// Each invalid file-name character becomes an underscore; "Fire // Ice" becomes "Fire __ Ice",
    /// since the split between the two slashes leaves an empty piece.
    /// </summary>
    private static string SanitizeFileName(string name) =>
        string.Join("_", name.Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// Only collapses and trims whitespace; case is left to the map's ignore-case comparer.
    /// </summary>
    private static string NormalizeKey(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Returns the name before " // ", e.g. "Fire // Ice" gives "Fire"; names without that
    /// separator come back trimmed.
    /// </summary>
    private static string FrontPart(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var i = name.IndexOf(" // ", StringComparison.Ordinal);
        return i >= 0 ? name[..i].Trim() : name.Trim();
    }

    /// <summary>
    /// One parsed decklist line; Set and Number are either both filled or both null, as ParseLines
    /// captures them only together.
    /// </summary>
    private class DeckEntry
    {
        public string Name  { get; set; } = "";
        public int    Quantity { get; set; } = 1;
        public string? Set { get; set; }
        public string? Number { get; set; }
        public bool   IsSideboard { get; set; }
    }
}
