/*
 * Loads alternate artwork for one card name from three sources in parallel: Scryfall printings, a
 * community card server reached through CommunityCardClient, and an MPC Autofill server. Each
 * source fills its own observable collection, and thumbnails are then fetched in the background.
 * MPC results can also be regrouped by creator, DPI band or first tag into MpcGroupedCards. Once
 * the user selects an item, ConfirmSelectionAsync saves its full image to a temp file, sets
 * DownloadedPath and ChosenImage, and raises DownloadCompleted. StatusMessage is shared by all
 * loaders, the selection and the download, and one static HttpClient serves every request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeldaVan.App.Models;
using SeldaVan.Core.Services;

namespace SeldaVan.App.ViewModels;

/// <summary>MPC grouping modes.</summary>
public enum MpcGroupMode { None, Creator, DPI, Tags }

public partial class AlternateArtViewModel : ObservableObject
{
    /// <summary>
    /// Static, so every instance reuses one connection pool. At most 12 connections are open per
    /// host, and pooled connections are recycled after 5 minutes. The 30-second timeout applies to
    /// each request, and a timeout surfaces as an exception that the calling loader catches.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new(new System.Net.Http.SocketsHttpHandler
    {
        MaxConnectionsPerServer = 12,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    })
    { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Used both for community search and for community full-image downloads. LoadCommunityAsync
    /// does nothing when this client reports it is not configured.
    /// </summary>
    private readonly CommunityCardClient _communityClient;

    // Debug-file logging that works regardless of console/stderr capture
    private static readonly string DebugLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "seldavan-altart-debug.txt");

    /// <summary>
    /// Runs once before any instance exists, so every request made through Http carries these
    /// default headers.
    /// </summary>
    static AlternateArtViewModel()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("SeldaVan/2.0");
        Http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// Appends one local-time line with millisecond precision. All exceptions are swallowed, so a
    /// failed log write can never abort a load or a download.
    /// </summary>
    private static void Log(string msg)
    {
        try
        {
            File.AppendAllText(DebugLogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// cardName must not be null, because its Length is read for the log. The UTF-8 byte dump
    /// records exactly which characters reached the searches.
    /// </summary>
    public AlternateArtViewModel(CommunityCardClient communityClient, string cardName)
    {
        _communityClient = communityClient;
        CardName = cardName;
        Log("=== AlternateArtViewModel created ===");
        Log($"  CardName = \"{cardName}\"");
        Log($"  CardName.Length = {cardName.Length}");
        Log($"  CardName bytes = [{string.Join(", ", System.Text.Encoding.UTF8.GetBytes(cardName).Select(b => $"0x{b:X2}"))}]");
    }

    public string CardName { get; }

    [ObservableProperty] private int _selectedTabIndex;
    /// <summary>
    /// Each loading flag is set at the start of its loader and cleared in a finally block, so it
    /// resets even when the load throws.
    /// </summary>
    [ObservableProperty] private bool _isLoadingPrintings;
    [ObservableProperty] private bool _isLoadingCommunity;
    [ObservableProperty] private bool _isLoadingMpcAutofill;
    [ObservableProperty] private bool _isDownloading;
    /// <summary>
    /// "Loading..." doubles as a marker. LoadAllAsync writes its summary only while the status
    /// still equals this exact text, so both literals must change together.
    /// </summary>
    [ObservableProperty] private string _statusMessage = "Loading...";

    public ObservableCollection<AltArtItem> ScryfallPrintings { get; } = new();
    public ObservableCollection<AltArtItem> CommunityCards { get; } = new();
    public ObservableCollection<AltArtItem> MpcAutofillCards { get; } = new();

    public string MpcAutofillUrl { get; set; } = "https://mpcfill.com";

    [ObservableProperty] private MpcGroupMode _mpcGroupMode = MpcGroupMode.None;

    /// <summary>True when grouped (shows expander UI instead of flat grid).</summary>
    public bool IsMpcGrouped => MpcGroupMode != MpcGroupMode.None;

    /// <summary>Grouped cards for display. Empty when MpcGroupMode = None.</summary>
    public ObservableCollection<CardGroup> MpcGroupedCards { get; } = new();

    /// <summary>
    /// The generated setter ignores an unchanged value, so choosing the current mode again does not
    /// rebuild the groups.
    /// </summary>
    [RelayCommand] private void SetMpcGroupNone() => MpcGroupMode = MpcGroupMode.None;
    [RelayCommand] private void SetMpcGroupCreator() => MpcGroupMode = MpcGroupMode.Creator;
    [RelayCommand] private void SetMpcGroupDpi() => MpcGroupMode = MpcGroupMode.DPI;
    [RelayCommand] private void SetMpcGroupTags() => MpcGroupMode = MpcGroupMode.Tags;

    /// <summary>
    /// IsMpcGrouped is computed and raises no notification of its own, so it is announced here
    /// before the groups are rebuilt.
    /// </summary>
    partial void OnMpcGroupModeChanged(MpcGroupMode value)
    {
        OnPropertyChanged(nameof(IsMpcGrouped));
        RebuildMpcGroups();
    }

    /// <summary>
    /// Rebuilds from the current MpcAutofillCards. Each group holds its own copy of its items, so
    /// later changes to MpcAutofillCards show up only after another rebuild. In None mode
    /// MpcGroupedCards is left empty.
    /// </summary>
    private void RebuildMpcGroups()
    {
        MpcGroupedCards.Clear();
        if (MpcGroupMode == MpcGroupMode.None) return;

        // Keys compare case-insensitively, so creators "Foo" and "foo" share one group labelled
        // with whichever spelling appeared first.
        var groups = new Dictionary<string, List<AltArtItem>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in MpcAutofillCards)
        {
            // For example, DPI 900 gives "800–1199 DPI (Good)", 399 gives "Under 400 DPI (Low)",
            // and 0 or a negative value gives "Unknown DPI". Tag mode uses only the first tag, and
            // an empty creator becomes "Unknown".
            string groupKey = MpcGroupMode switch
            {
                MpcGroupMode.Creator => string.IsNullOrEmpty(item.MpcSourceName) ? "Unknown" : item.MpcSourceName,
                MpcGroupMode.DPI => item.MpcDpi switch
                {
                    >= 1200 => "1200+ DPI (Print Ready)",
                    >= 800 => "800–1199 DPI (Good)",
                    >= 400 => "400–799 DPI (Moderate)",
                    > 0 => "Under 400 DPI (Low)",
                    _ => "Unknown DPI"
                },
                MpcGroupMode.Tags => item.MpcTags.Length > 0 ? item.MpcTags[0] : "Untagged",
                _ => "All"
            };
            if (!groups.ContainsKey(groupKey))
                groups[groupKey] = new List<AltArtItem>();
            groups[groupKey].Add(item);
        }

        // Sort groups: by key for creator, by DPI for DPI mode, tags alpha
        var sortedKeys = MpcGroupMode switch
        {
            MpcGroupMode.Creator => groups.OrderBy(g => g.Key),
            MpcGroupMode.DPI => groups.OrderByDescending(g =>
                g.Key.StartsWith("1200") ? 4 :
                g.Key.StartsWith("800") ? 3 :
                g.Key.StartsWith("400") ? 2 :
                g.Key.StartsWith("Under") ? 1 : 0),
            MpcGroupMode.Tags => groups.OrderBy(g => g.Key),
            _ => groups.OrderBy(g => g.Key),
        };

        // In DPI mode the order comes from label prefixes: 1200+ first, then 800, 400, Under, and
        // Unknown last. Renaming a DPI label must keep its prefix, or that group drops to rank 0
        // beside Unknown.
        foreach (var (key, items) in sortedKeys)
        {
            // Count is captured at build time and is not updated if Cards changes later.
            MpcGroupedCards.Add(new CardGroup
            {
                Label = key,
                Count = items.Count,
                Cards = new ObservableCollection<AltArtItem>(items),
            });
        }
    }

    [ObservableProperty] private AltArtItem? _selectedItem;

    /// <summary>
    /// Clearing the status also stops LoadAllAsync from overwriting it, because the status no
    /// longer reads "Loading...".
    /// </summary>
    partial void OnSelectedItemChanged(AltArtItem? value)
    {
        if (value != null)
            StatusMessage = "";
    }

    public string? DownloadedPath { get; private set; }
    public AltArtItem? ChosenImage { get; private set; }
    public event Action? DownloadCompleted;

    /// <summary>
    /// All three loaders start before any of them is awaited, so they run concurrently. Each loader
    /// catches its own exceptions, so the WhenAll normally completes without throwing. Thumbnail
    /// loading is not awaited, so the counts can appear before any image does. For example, 12
    /// printings, no community items and 40 MPC items give "Found 12 printings, 40 MPC Autofill".
    /// </summary>
    public async Task LoadAllAsync()
    {
        var scryfallTask = LoadScryfallPrintingsAsync();
        var communityTask = LoadCommunityAsync();
        var mpcTask = LoadMpcAutofillAsync();
        await Task.WhenAll(scryfallTask, communityTask, mpcTask);
        if (StatusMessage != "Loading...") return; // a source reported its failure, or the user picked an item: leave that in view
        var counts = new List<string>();
        if (ScryfallPrintings.Count > 0) counts.Add($"{ScryfallPrintings.Count} printings");
        if (CommunityCards.Count > 0) counts.Add($"{CommunityCards.Count} community");
        if (MpcAutofillCards.Count > 0) counts.Add($"{MpcAutofillCards.Count} MPC Autofill");
        StatusMessage = counts.Count > 0
            ? $"Found {string.Join(", ", counts)}"
            : "No results found";

        // Clear the status text after 2.5s so it doesn't clutter the toolbar,
        // but only if the user hasn't selected an item (which sets its own status)
        await Task.Delay(2500);
        // Clears only the summary. If an item was selected during the delay, the status it set is
        // left alone.
        if (SelectedItem == null)
            StatusMessage = "";
    }

    /// <summary>
    /// Searches Scryfall with the exact-name form !"name", one result per printing, ordered by
    /// release. Any exception is shown in StatusMessage together with its type name.
    /// </summary>
    private async Task LoadScryfallPrintingsAsync()
    {
        IsLoadingPrintings = true;
        try
        {
            var q = Uri.EscapeDataString($"!\"{CardName}\"");
            var url = $"https://api.scryfall.com/cards/search?q={q}&unique=prints&order=released";
            Log($"Scryfall: GET {url}");
            await FetchPrintingsPageAsync(url);
            Log($"Scryfall: loaded {ScryfallPrintings.Count} printings");
            // Not awaited: thumbnails fill in after this method returns, and each failure is
            // handled inside LoadThumbnailsAsync.
            if (ScryfallPrintings.Count > 0) LoadThumbnailsAsync(ScryfallPrintings);
        }
        catch (Exception ex)
        {
            Log($"Scryfall error: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            StatusMessage = $"Error: {ex.GetType().Name}: {ex.Message}";
        }
        finally { IsLoadingPrintings = false; }
    }

    /// <summary>
    /// Adds one page of results, then follows NextPage recursively with a 100 ms pause between
    /// pages. A 404 counts as no results. Any other non-success status logs up to 500 characters of
    /// the body and stops, keeping the pages already added.
    /// </summary>
    private async Task FetchPrintingsPageAsync(string url)
    {
        var response = await Http.GetAsync(url);
        Log($"  HTTP {(int)response.StatusCode} {response.StatusCode}");
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            Log("  404 — no results");
            return;
        }
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            Log("  Non-success response body: " + json[..Math.Min(500, json.Length)]);
            return;
        }
        Log($"  Response length: {json.Length} chars");
        var result = JsonSerializer.Deserialize<ScryfallPrintSearchResult>(json);
        if (result?.Data == null)
        {
            Log("  Deserialized but Data is null");
            return;
        }
        Log($"  Parsed {result.Data.Length} cards, total={result.TotalCards}, hasMore={result.HasMore}");

        foreach (var card in result.Data)
        {
            // The full image is the card-level PNG or, failing that, the first face's PNG. A card
            // with neither is skipped.
            var fullImage = card.ImageUris?.Png;
            if (fullImage == null && card.CardFaces is { Length: > 0 })
                fullImage = card.CardFaces[0].ImageUris?.Png;
            if (fullImage == null)
            {
                Log($"  Skipping {card.Name} ({card.Set}) — no image URL");
                continue;
            }

            // The thumbnail prefers the normal size, then small, then the full PNG. When only the
            // faces carry images, the first face's normal image is used instead.
            var thumb = card.ImageUris?.Normal
                ?? card.ImageUris?.Small
                ?? fullImage;
            if (card.ImageUris == null && card.CardFaces is { Length: > 0 })
                thumb = card.CardFaces[0].ImageUris?.Normal ?? fullImage;

            var setCode = card.Set?.ToUpperInvariant() ?? "";
            // For example, SetName "Core Set", set "abc" and number "12" give "Core Set (ABC)
            // #12".
            var label = $"{card.SetName} ({setCode}) #{card.CollectorNumber}";
            var rarity = FormatRarity(card.Rarity);

            ScryfallPrintings.Add(new AltArtItem
            {
                Source = ArtSource.Scryfall,
                DisplayName = card.Name ?? CardName,
                Artist = card.Artist ?? "Unknown",
                SetName = card.SetName ?? "",
                SetCode = setCode,
                CollectorNumber = card.CollectorNumber ?? "",
                ReleaseDate = card.ReleasedAt ?? "",
                Rarity = rarity,
                ThumbnailUrl = thumb,
                FullImageUrl = fullImage,
                ScryfallUri = card.ScryfallUri,
                Label = label,
                ArtStyle = card.SetName ?? "",
            });
        }

        // Recursion depth equals the number of pages, and each page's items are added before the
        // next page is requested.
        if (result.HasMore && result.NextPage != null)
        {
            await Task.Delay(100);
            await FetchPrintingsPageAsync(result.NextPage);
        }
    }

    /// <summary>
    /// Known lowercase values get display names. Any other value passes through unchanged, and null
    /// becomes an empty string.
    /// </summary>
    private static string FormatRarity(string? rarity) => rarity switch
    {
        "mythic" => "Mythic Rare",
        "rare" => "Rare",
        "uncommon" => "Uncommon",
        "common" => "Common",
        "special" => "Special",
        "bonus" => "Bonus",
        _ => rarity ?? "",
    };

    /// <summary>
    /// Searches by name, then requests the images of each matching card one at a time. FullImageUrl
    /// is left empty because the full image is later fetched by CommunityImageId through the
    /// client. Errors are only logged and StatusMessage is left untouched.
    /// </summary>
    private async Task LoadCommunityAsync()
    {
        if (!_communityClient.IsConfigured) return;
        IsLoadingCommunity = true;
        try
        {
            CommunityCards.Clear();
            var results = await _communityClient.SearchAsync(CardName);
            if (results == null || results.Count == 0) return;
            foreach (var cardResult in results)
            {
                // Skips the image request for cards that report zero images.
                if (cardResult.Images.Total == 0) continue;
                var imagesResponse = await _communityClient.GetCardImagesAsync(cardResult.CardId);
                if (imagesResponse?.Images == null) continue;
                foreach (var img in imagesResponse.Images)
                {
                    var thumbUrl = img.ThumbUrl;
                    // A relative thumbnail path is joined to ServerUrl by plain concatenation,
                    // with no separator added between the two.
                    if (!string.IsNullOrEmpty(thumbUrl) && !thumbUrl.StartsWith("http"))
                        thumbUrl = _communityClient.ServerUrl + thumbUrl;
                    CommunityCards.Add(new AltArtItem
                    {
                        Source = ArtSource.Community,
                        DisplayName = img.CardNameLocal ?? cardResult.Name,
                        Artist = img.Artist ?? "Unknown",
                        SetName = cardResult.SetCode ?? "",
                        ThumbnailUrl = thumbUrl,
                        FullImageUrl = "",
                        SubmittedBy = img.UploadedBy,
                        Label = img.Label ?? img.Style,
                        ArtStyle = img.Style,
                        HasBleed = img.HasBleed,
                        CommunityImageId = img.ImageId,
                    });
                }
            }
            if (CommunityCards.Count > 0) LoadThumbnailsAsync(CommunityCards);
        }
        catch (Exception ex) { Log($"Community error: {ex.Message}"); }
        finally { IsLoadingCommunity = false; }
    }

    /// <summary>
    /// Source list keyed by source id as a string. Null means it has not been fetched yet. The
    /// empty dictionary stored after a failed fetch is kept, so later calls on this instance do not
    /// retry and report that sources could not be loaded.
    /// </summary>
    private Dictionary<string, MpcSource>? _mpcSources;

    /// <summary>
    /// Works in four steps: the source list, then the editor search for identifiers, then card
    /// details in batches, then one AltArtItem per card. An early return on an empty search leaves
    /// the collection cleared without changing the status.
    /// </summary>
    private async Task LoadMpcAutofillAsync()
    {
        IsLoadingMpcAutofill = true;
        try
        {
            MpcAutofillCards.Clear();
            Log($"MPC Autofill: searching for \"{CardName}\" at {MpcAutofillUrl}");

            // Fetch MPC sources if not cached
            if (_mpcSources == null)
            {
                try
                {
                    var srcUrl = MpcAutofillUrl.TrimEnd('/') + "/2/sources/";
                    Log($"MPC GET {srcUrl}");
                    var srcResp = await Http.GetAsync(srcUrl);
                    var json = await srcResp.Content.ReadAsStringAsync();
                    Log($"MPC sources HTTP {(int)srcResp.StatusCode}, body[0..500]: {json[..Math.Min(500, json.Length)]}");
                    if (srcResp.IsSuccessStatusCode)
                    {
                        var sourcesRes = JsonSerializer.Deserialize<MpcSourcesResponse>(json);
                        _mpcSources = sourcesRes?.Results ?? new();
                        Log($"MPC sources: deserialized {_mpcSources.Count} sources");
                        foreach (var kvp in _mpcSources.Take(3))
                            Log($"  source[{kvp.Key}]: pk={kvp.Value.Pk}, name=\"{kvp.Value.Name}\"");
                    }
                    else
                    {
                        Log($"MPC sources: non-success HTTP {srcResp.StatusCode}");
                        _mpcSources = new();
                    }
                }
                catch (Exception ex) { Log($"MPC sources error: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); _mpcSources = new(); }
            }

            if (_mpcSources == null || _mpcSources.Count == 0)
            {
                Log("MPC: no sources available — cannot search");
                StatusMessage = "MPC Autofill: could not load sources";
                return;
            }

            // Every known source goes into the search as a two-element array holding its Pk and
            // true.
            var sourcePks = _mpcSources.Values.Select(s => new object[] { s.Pk, true }).ToArray();
            Log($"MPC: {sourcePks.Length} sources enabled for search");

            // Editor search (POST /editorSearch/)
            var searchRequest = new MpcEditorSearchRequest
            {
                Queries = new[] { new MpcSearchQuery { Query = CardName, CardType = "CARD" } },
                SearchSettings = MpcSearchSettings.WithAllSources(sourcePks),
            };
            var searchPayload = JsonSerializer.Serialize(searchRequest);
            Log($"MPC POST editorSearch payload[0..800]: {searchPayload[..Math.Min(800, searchPayload.Length)]}");
            var editorSearchUrl = MpcAutofillUrl.TrimEnd('/') + "/2/editorSearch/";
            var content = new System.Net.Http.StringContent(searchPayload, System.Text.Encoding.UTF8, "application/json");
            var searchResp = await Http.PostAsync(editorSearchUrl, content);
            var searchBody = await searchResp.Content.ReadAsStringAsync();
            Log($"MPC search HTTP {(int)searchResp.StatusCode}, body[0..800]: {searchBody[..Math.Min(800, searchBody.Length)]}");
            if (!searchResp.IsSuccessStatusCode)
            {
                Log($"MPC search failed: {searchResp.StatusCode}");
                StatusMessage = $"MPC search error: {searchResp.StatusCode}";
                return;
            }

            var searchRes = JsonSerializer.Deserialize<MpcEditorSearchResponse>(searchBody);
            if (searchRes?.Results == null || searchRes.Results.Count == 0)
            {
                Log("MPC search: Results dict is null or empty");
                return;
            }

            // Collect all identifiers across all search nodes
            var allIdentifiers = new List<string>();
            // Results map each query key to result types, and each type to an identifier array.
            // All arrays are flattened in order, and duplicates are not removed.
            foreach (var (queryKey, nodes) in searchRes.Results)
            {
                Log($"MPC results key=\"{queryKey}\", types={nodes.Count}");
                foreach (var (type, ids) in nodes)
                {
                    Log($"  type=\"{type}\", ids={ids.Length}");
                    allIdentifiers.AddRange(ids);
                }
            }

            Log($"MPC search: found {allIdentifiers.Count} card identifiers");
            if (allIdentifiers.Count == 0) return;

            // Fetch card details in batches of 200
            var allCards = new List<MpcCard>();
            // For example, 450 identifiers are sent as batches of 200, 200 and 50. A failed batch
            // is logged and skipped, and cards from the other batches are still used.
            for (int i = 0; i < allIdentifiers.Count; i += 200)
            {
                var batch = allIdentifiers.Skip(i).Take(200).ToList();
                var cardsContent = new System.Net.Http.StringContent(
                    JsonSerializer.Serialize(new MpcCardsRequest { CardIdentifiers = batch }),
                    System.Text.Encoding.UTF8, "application/json");
                var cardsResp = await Http.PostAsync($"{MpcAutofillUrl.TrimEnd('/')}/2/cards/", cardsContent);
                if (!cardsResp.IsSuccessStatusCode)
                {
                    Log($"MPC cards batch {i / 200} failed: {cardsResp.StatusCode}");
                    continue;
                }
                var cardsBody = await cardsResp.Content.ReadAsStringAsync();
                var cardsRes = JsonSerializer.Deserialize<MpcCardsResponse>(cardsBody);
                if (cardsRes?.Results != null) allCards.AddRange(cardsRes.Results.Values);
            }

            Log($"MPC cards: loaded {allCards.Count} card objects");

            foreach (var card in allCards)
            {
                // When neither thumbnail URL is present, a Drive thumbnail is built from the
                // identifier. The full-size URL is always the Drive download URL for that
                // identifier.
                var thumb = card.SmallThumbnailUrl ?? card.MediumThumbnailUrl ?? "";
                if (string.IsNullOrEmpty(thumb))
                    thumb = $"https://drive.google.com/thumbnail?sz=w400-h400&id={card.Identifier}";
                var fullUrl = $"https://drive.google.com/uc?export=download&id={card.Identifier}";

                var creator = card.SourceName ?? "";
                var sourceDesc = "";
                if (_mpcSources != null)
                {
                    // SourceId is converted to a string to match the dictionary keys. The card's
                    // own SourceName wins over the source's Name, and the description can come
                    // only from the source.
                    var sid = card.SourceId.ToString();
                    if (_mpcSources.TryGetValue(sid, out var source))
                    {
                        if (string.IsNullOrEmpty(creator)) creator = source.Name ?? "";
                        sourceDesc = source.Description ?? "";
                    }
                }

                // Every MPC item is marked as having bleed, and the language defaults to "EN" when
                // the card has none.
                MpcAutofillCards.Add(new AltArtItem
                {
                    Source = ArtSource.MpcAutofill,
                    DisplayName = card.Name ?? CardName,
                    Artist = creator,
                    SetName = card.SourceVerbose ?? creator,
                    ThumbnailUrl = thumb,
                    FullImageUrl = fullUrl,
                    Label = creator,
                    ArtStyle = string.Join(", ", card.Tags ?? Array.Empty<string>()),
                    HasBleed = true,
                    MpcSourceName = creator,
                    MpcDpi = card.Dpi,
                    MpcTags = card.Tags ?? Array.Empty<string>(),
                    MpcIdentifier = card.Identifier ?? "",
                    MpcSourceExternalLink = card.SourceExternalLink,
                    MpcSourceDescription = sourceDesc,
                    MpcLanguage = card.Language ?? "EN",
                    MpcSize = card.Size,
                    MpcDateCreated = card.DateCreated ?? "",
                    MpcDateModified = card.DateModified ?? "",
                    SubmittedBy = creator,
                });
            }

            // The grouped view keeps copies of the items, so it must be rebuilt here to include
            // the new results.
            Log($"MPC Autofill: populated {MpcAutofillCards.Count} items");
            // Rebuild groups if not flat
            if (MpcGroupMode != MpcGroupMode.None)
                RebuildMpcGroups();

            if (MpcAutofillCards.Count > 0)
                LoadThumbnailsAsync(MpcAutofillCards);
        }
        catch (Exception ex) { Log($"MPC Autofill error: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); StatusMessage = $"MPC Autofill error: {ex.Message}"; }
        finally { IsLoadingMpcAutofill = false; }
    }

    /// <summary>
    /// Works on a snapshot list, so later changes to the collection cannot disturb the enumeration.
    /// Each call has its own semaphore of 8, so loads for different sources can overlap, further
    /// limited by Http's 12 connections per host. An item whose download fails, or returns 100
    /// bytes or fewer, keeps no thumbnail.
    /// </summary>
    private async Task LoadThumbnailsAsync(ObservableCollection<AltArtItem> items)
    {
        var itemList = items.ToList();
        if (itemList.Count == 0) return;
        var semaphore = new SemaphoreSlim(8);
        await Task.WhenAll(itemList
            .Where(item => !string.IsNullOrEmpty(item.ThumbnailUrl))
            .Select(async item =>
            {
                await semaphore.WaitAsync();
                try
                {
                    var bytes = await Http.GetByteArrayAsync(item.ThumbnailUrl!);
                    if (bytes.Length > 100)
                    {
                        using var ms = new MemoryStream(bytes);
                        item.Thumbnail = new Bitmap(ms);
                    }
                }
                catch (Exception ex) { Log($"Thumb failed ({item.Source}): {item.ThumbnailUrl} → {ex.Message}"); }
                finally { semaphore.Release(); }
            }));
    }

    /// <summary>
    /// Chooses a download route by source and writes the image to a temp file with a new GUID name
    /// and a .png extension, whatever the actual format. DownloadedPath, ChosenImage, "Done" and
    /// the event are set only on success. An early return leaves DownloadedPath as it was, while an
    /// exception resets it to null.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmSelectionAsync()
    {
        if (SelectedItem == null) return;
        IsDownloading = true;
        StatusMessage = "Downloading full resolution...";
        try
        {
            var tempPath = Path.Combine(Path.GetTempPath(), $"seldavan_alt_{Guid.NewGuid():N}.png");
            // This route is taken only when the community image id is positive, because the
            // download goes by that id and not by a URL.
            if (SelectedItem.Source == ArtSource.Community && SelectedItem.CommunityImageId > 0)
            {
                await _communityClient.DownloadFullImageAsync(SelectedItem.CommunityImageId, tempPath);
                DownloadedPath = tempPath;
            }
            else if (SelectedItem.Source == ArtSource.MpcAutofill && !string.IsNullOrEmpty(SelectedItem.MpcIdentifier))
            {
                // MPC download via Google Drive export URL with fallback to the Google Drive thumbnail
                StatusMessage = $"Downloading from MPC Autofill ({SelectedItem.MpcSourceName})...";
                var downloadUrl = $"https://drive.google.com/uc?export=download&id={SelectedItem.MpcIdentifier}";
                Log($"MPC download: {downloadUrl}");
                // a tiny answer or an HTML page (Drive's sign-in or virus-scan warning) is no image
                static bool NoImage(byte[] answer) => answer.Length < 1000 || answer[0] == '<';
                // Tries Drive's export URL first. If that answer is not an image, it falls back to
                // a thumbnail of up to 2000 by 2000 pixels.
                var bytes = await Http.GetByteArrayAsync(downloadUrl);
                if (NoImage(bytes))
                {
                    Log($"MPC download: small or HTML response ({bytes.Length}), trying direct thumbnail fallback");
                    var fallback = $"https://drive.google.com/thumbnail?sz=w2000-h2000&id={SelectedItem.MpcIdentifier}";
                    bytes = await Http.GetByteArrayAsync(fallback);
                }
                // The fallback answer is checked with the same test, and if it still is not an
                // image, no file is written and the event is not raised.
                if (NoImage(bytes))
                {
                    StatusMessage = "Download failed — no image received (may require Google Drive auth)";
                    return;
                }
                await File.WriteAllBytesAsync(tempPath, bytes);
                DownloadedPath = tempPath;
                Log($"MPC download complete: {bytes.Length:N0} bytes → {tempPath}");
            }
            else
            {
                var bytes = await Http.GetByteArrayAsync(SelectedItem.FullImageUrl);
                // This route rejects only answers under 1000 bytes and does not check for HTML.
                if (bytes.Length < 1000) { StatusMessage = "Download failed — file too small"; return; }
                await File.WriteAllBytesAsync(tempPath, bytes);
                DownloadedPath = tempPath;
            }
            // Set only after a file has been written, so DownloadCompleted handlers can read both
            // ChosenImage and DownloadedPath.
            ChosenImage = SelectedItem;
            StatusMessage = "Done";
            DownloadCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Download failed: {ex.Message}";
            DownloadedPath = null;
        }
        finally { IsDownloading = false; }
    }
}
