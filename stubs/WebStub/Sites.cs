// WebStub: a stand-in for the remote servers SeldaVan calls, used for tries and tests.
// This file: the catalogue (catalogue.json beside the program) and the handlers of every served host. Each answer
// is computed from the catalogue, in the shape the product's callers read:
//   api.scryfall.com / cards.scryfall.io / svgs.scryfall.io  ScryfallService, CardStyleService, AlternateArtViewModel
//   archidekt, mtggoldfish, tappedout, cubecobra, deckstats,  DecklistUrlResolver
//   aetherhub, manastack, magic-ville (+ api.scryfall.com/decks)
//   cards.example (alias api.service.example)                CommunityCardClient, SeldaVanApiClient, UpdateCheckService
//   license.example                                          LicenseService (always "not valid")
//   mpcfill.com, drive.google.com                            AlternateArtViewModel (MPC Autofill)
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace WebStub;

// ───────────────────────────── catalogue ─────────────────────────────

sealed class Catalogue
{
    public int SearchPageSize { get; set; } = 2;
    public List<SetDef> Sets { get; set; } = [];
    public List<CardDef> Cards { get; set; } = [];
    public List<DeckDef> Decks { get; set; } = [];
    public List<CommunityCard> Community { get; set; } = [];
    public MpcDef Mpc { get; set; } = new();
    public List<AppVersion> AppVersions { get; set; } = [];
    public ProDef Pro { get; set; } = new();
    public LicenseDef License { get; set; } = new();

    public static Catalogue Load(string path) =>
        JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(path), new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }) ?? throw new InvalidDataException("empty catalogue " + path);
}

sealed class SetDef { public string Code { get; set; } = ""; public string Name { get; set; } = ""; public string ReleasedAt { get; set; } = ""; public string SetType { get; set; } = "expansion"; }

class FaceDef
{
    public string Name { get; set; } = "";
    public string? ManaCost { get; set; }
    public string TypeLine { get; set; } = "";
    public string? OracleText { get; set; }
    public List<string> Colors { get; set; } = [];
    public string? Power { get; set; }
    public string? Toughness { get; set; }
    public string? Loyalty { get; set; }
}

sealed class CardDef : FaceDef
{
    public double Cmc { get; set; }
    public string Layout { get; set; } = "normal";
    public List<FaceDef>? Faces { get; set; }
    public List<PrintingDef> Printings { get; set; } = [];

    public bool MultiFaced => Faces is { Count: > 1 };
    public string FullName => MultiFaced ? string.Join(" // ", Faces!.Select(f => f.Name)) : Name;
    public string FullTypeLine => MultiFaced ? string.Join(" // ", Faces!.Select(f => f.TypeLine)) : TypeLine;
    public IEnumerable<string> Names => MultiFaced ? Faces!.Select(f => f.Name).Prepend(FullName) : [Name];
    public List<string> AllColors => (MultiFaced ? Faces!.SelectMany(f => f.Colors) : Colors).Distinct().ToList();
    public List<string> ColorIdentity
    {
        get
        {
            var text = string.Join(" ", (MultiFaced ? Faces! : [this]).Select(f => f.ManaCost + " " + f.OracleText));
            var symbols = Regex.Matches(text, @"\{([^}]*)\}").SelectMany(m => m.Groups[1].Value).Select(ch => ch.ToString());
            return "WUBRG".Select(ch => ch.ToString()).Where(ch => AllColors.Contains(ch) || symbols.Contains(ch)).ToList();
        }
    }
}

sealed class PrintingDef
{
    public string Set { get; set; } = "";
    public string CollectorNumber { get; set; } = "";
    public string Rarity { get; set; } = "common";
    public string Artist { get; set; } = "";
    public string BorderColor { get; set; } = "black";
    public string Frame { get; set; } = "2015";
    public string? FlavorText { get; set; }
    public bool FullArt { get; set; }
}

sealed class DeckDef { public string Site { get; set; } = ""; public string Id { get; set; } = ""; public string? Owner { get; set; } public string Name { get; set; } = ""; public List<string> Main { get; set; } = []; public List<string> Sideboard { get; set; } = []; }
sealed class CommunityCard { public int CardId { get; set; } public string Name { get; set; } = ""; public string NameFr { get; set; } = ""; public string Game { get; set; } = "mtg"; public string? SetCode { get; set; } public List<CommunityImage> Images { get; set; } = []; }
sealed class CommunityImage
{
    public int ImageId { get; set; }
    public string Style { get; set; } = "default";
    public string Lang { get; set; } = "en";
    public string? Artist { get; set; }
    public string UploadedBy { get; set; } = "";
    public string UploadedAt { get; set; } = "";
    public string? Label { get; set; }
    public bool HasBleed { get; set; }
    public string? CardNameLocal { get; set; }
}
sealed class MpcDef { public List<MpcSource> Sources { get; set; } = []; public List<MpcCardDef> Cards { get; set; } = []; }
sealed class MpcSource { public int Pk { get; set; } public string Key { get; set; } = ""; public string Name { get; set; } = ""; public string Description { get; set; } = ""; public string SourceType { get; set; } = "Google Drive"; public string? ExternalLink { get; set; } }
sealed class MpcCardDef
{
    public string Identifier { get; set; } = "";
    public string Name { get; set; } = "";
    public int SourcePk { get; set; }
    public int Dpi { get; set; }
    public List<string> Tags { get; set; } = [];
    public string Language { get; set; } = "EN";
    public string DateCreated { get; set; } = "";
    public string DateModified { get; set; } = "";
    public string CardType { get; set; } = "CARD";
    public string Extension { get; set; } = "png";
    /// <summary>Drive answers a download of this file with its "can't scan this file for viruses" page, as it does for large files.</summary>
    public bool DriveScanWarning { get; set; }
}
sealed class AppVersion { public string Version { get; set; } = ""; public string Channel { get; set; } = "stable"; public string? ReleasedAt { get; set; } public string? Changelog { get; set; } public string? DownloadUrl { get; set; } }
sealed class ProDef { public string Tier { get; set; } = "free"; public bool Active { get; set; } public int CreditsTotal { get; set; } = 25; }
sealed class LicenseDef { public string Message { get; set; } = "This license key is not valid."; }

/// <summary>One printing of a card, with its stable Scryfall-style ids.</summary>
sealed record Print(CardDef Card, PrintingDef P, SetDef Set, string Id, string OracleId)
{
    public string Released => Set.ReleasedAt;
}

// ───────────────────────────── dispatch ─────────────────────────────

sealed class Sites
{
    static readonly HashSet<string> Hosts =
    [
        "api.scryfall.com", "cards.scryfall.io", "svgs.scryfall.io",
        "archidekt.com", "mtggoldfish.com", "tappedout.net", "cubecobra.com", "deckstats.net", "aetherhub.com", "manastack.com", "magic-ville.com",
        "cards.example", "api.service.example", "license.example", "mpcfill.com", "drive.google.com",
    ];

    static string Base(string host) => host.StartsWith("www.") ? host[4..] : host;
    public static bool Serves(string host) => Hosts.Contains(Base(host.ToLowerInvariant()));

    readonly Catalogue _c;
    readonly List<Print> _prints;
    int _credits;

    public Sites(Catalogue c)
    {
        _c = c;
        _credits = c.Pro.CreditsTotal;
        // Printing and oracle ids are MD5 hashes of "print:SET/NUMBER" and "oracle:FULL NAME" read
        // as a Guid, so they stay the same from run to run, but they are not the ids Scryfall
        // gives the same cards.
        _prints = c.Cards.SelectMany(card => card.Printings.Select(p => new Print(card, p,
                c.Sets.FirstOrDefault(s => s.Code == p.Set) ?? throw new InvalidDataException($"set {p.Set} of {card.FullName} not in catalogue"),
                Uuid("print:" + p.Set + "/" + p.CollectorNumber), Uuid("oracle:" + card.FullName))))
            .ToList();
    }

    public Resp Handle(Req r) => Base(r.Host) switch
    {
        "api.scryfall.com" => Scryfall(r),
        "cards.scryfall.io" => ScryfallImage(r),
        "svgs.scryfall.io" => SetSymbol(r),
        "cards.example" or "api.service.example" => Community(r),
        "license.example" => License(r),
        "mpcfill.com" => Mpc(r),
        "drive.google.com" => Drive(r),
        var site => DeckSite(site.Split('.')[0], r),
    };

    // ───────────────────────────── Scryfall ─────────────────────────────

    static Resp ScryError(int status, string code, string details, string? type = null)
    {
        var o = new JsonObject { ["object"] = "error", ["code"] = code, ["status"] = status, ["details"] = details };
        if (type != null) o["type"] = type;
        return Resp.Json(o, status);
    }

    static Resp NotFound(string details = "No card found with the given ID or set code and collector number.") =>
        ScryError(404, "not_found", details);

    Resp Scryfall(Req r)
    {
        var seg = r.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (seg.Length >= 2 && seg[0] == "cards")
        {
            if (seg.Length == 2 && seg[1] == "collection")
                return r.Method == "POST" ? Collection(r) : ScryError(405, "method_not_allowed", "POST your identifiers to /cards/collection.");
            if (seg.Length == 2 && seg[1] == "named") return Named(r);
            if (seg.Length == 2 && seg[1] == "search") return Search(r);
            if (seg.Length == 2)
                return _prints.FirstOrDefault(p => p.Id == seg[1].ToLowerInvariant()) is { } byId ? Resp.Json(CardJson(byId)) : NotFound();
            // A language segment other than "en" always gives 404 here, while Scryfall serves a
            // printing in another language when one exists.
            if (seg.Length is 3 or 4)
                return ByNumber(seg[1], seg[2]) is { } p && (seg.Length == 3 || seg[3] == "en") ? Resp.Json(CardJson(p)) : NotFound();
        }
        if (seg.Length == 2 && seg[0] == "sets") return SetInfo(seg[1]);
        if (seg.Length == 4 && seg[0] == "decks" && seg[2] == "export" && seg[3] == "text")
            return FindDeck("scryfall", seg[1]) is { } d ? Resp.Text(200, DeckText(d, "Sideboard")) : NotFound("No deck found with that ID.");
        // Only /cards/{id}, /cards/{set}/{number}[/en], /cards/named, /cards/search,
        // /cards/collection, /sets/{code} and /decks/{id}/export/text are answered; any other
        // Scryfall endpoint (random, autocomplete, symbology and so on) gives this 404 here.
        return NotFound("The requested endpoint is not served by this stand-in.");
    }

    Print? ByNumber(string set, string number) =>
        _prints.FirstOrDefault(p => p.P.Set.Equals(set, StringComparison.OrdinalIgnoreCase) && p.P.CollectorNumber.Equals(number, StringComparison.OrdinalIgnoreCase));

    /// <summary>The newest printing of the card whose full or face name equals the given one (case, punctuation ignored).</summary>
    Print? NewestNamed(string name, string? set = null) =>
        _prints.Where(p => p.Card.Names.Any(n => Norm(n) == Norm(name)) && (set == null || p.P.Set.Equals(set, StringComparison.OrdinalIgnoreCase)))
               .OrderByDescending(p => p.Released).FirstOrDefault();

    Resp Named(Req r)
    {
        var exact = r.Q("exact");
        var fuzzy = r.Q("fuzzy");
        var query = exact ?? fuzzy;
        if (string.IsNullOrWhiteSpace(query)) return ScryError(400, "bad_request", "You must provide an exact or fuzzy name.");
        var ambiguous = false;
        var name = exact != null ? NewestNamed(exact)?.Card.FullName : FuzzyName(fuzzy!, out ambiguous);
        if (ambiguous)
            return ScryError(404, "not_found", $"Too many cards match ambiguous name “{query}”. Add more words to refine your search.", "ambiguous");
        var print = name == null ? null : NewestNamed(name, r.Q("set"));
        return print == null ? NotFound($"No cards found matching “{query}”") : Resp.Json(CardJson(print));
    }

    /// <summary>Scryfall-like fuzzy name: exact, then prefix, word prefixes, contains (each must be unique), then small edit distance.</summary>
    string? FuzzyName(string query, out bool ambiguous)
    {
        ambiguous = false;
        var q = Norm(query);
        if (q.Length == 0) return null;
        var keys = _c.Cards.SelectMany(c => c.Names.Select(n => (Key: Norm(n), Name: c.FullName))).ToList();
        var stages = new Func<string, bool>[]
        {
            k => k == q, k => k.StartsWith(q), k => WordPrefixes(k, q), k => k.Contains(q),
        };
        foreach (var stage in stages)
        {
            var hits = keys.Where(k => stage(k.Key)).Select(k => k.Name).Distinct().ToList();
            if (hits.Count == 1) return hits[0];
            if (hits.Count > 1) { ambiguous = true; return null; }
        }
        var scored = keys.Select(k => (k.Name, D: Levenshtein(k.Key, q))).OrderBy(k => k.D).ToList();
        var best = scored[0];
        if (best.D > Math.Max(2, q.Length / 5)) return null;
        if (scored.Any(s => s.D == best.D && s.Name != best.Name)) { ambiguous = true; return null; }
        return best.Name;
    }

    static bool WordPrefixes(string key, string q)
    {
        var words = key.Split(' ');
        var at = 0;
        foreach (var qw in q.Split(' '))
        {
            while (at < words.Length && !words[at].StartsWith(qw)) at++;
            if (at++ >= words.Length) return false;
        }
        return true;
    }

    Resp Collection(Req r)
    {
        JsonArray? ids;
        try { ids = JsonNode.Parse(r.BodyText)?["identifiers"] as JsonArray; }
        catch (JsonException) { ids = null; }
        if (ids == null) return ScryError(400, "bad_request", "The JSON you submitted must contain an array of identifiers.");
        if (ids.Count > 75) return ScryError(422, "validation_error", "Too many identifiers: a request may ask for at most 75 cards.");
        var data = new JsonArray();
        var notFound = new JsonArray();
        foreach (var id in ids)
        {
            string? S(string k) => id?[k]?.GetValue<string>();
            // Only an "id", a "set" plus "collector_number", or a "name" (with an optional "set")
            // is resolved. Scryfall also accepts oracle_id, illustration_id, mtgo_id and
            // multiverse_id identifiers, but any of those lands in not_found here.
            var p = S("id") is { } guid ? _prints.FirstOrDefault(x => x.Id == guid.ToLowerInvariant())
                  : S("set") is { } set && S("collector_number") is { } num ? ByNumber(set, num)
                  : S("name") is { } name ? NewestNamed(name, S("set"))
                  : null;
            if (p != null) data.Add(CardJson(p)); else notFound.Add(id?.DeepClone());
        }
        return Resp.Json(new JsonObject { ["object"] = "list", ["not_found"] = notFound, ["data"] = data });
    }

    Resp Search(Req r)
    {
        var q = r.Q("q")?.Trim() ?? "";
        if (q.Length == 0) return ScryError(400, "bad_request", "You didn’t enter anything to search for.");
        var predicate = ParseQuery(q);
        var hits = _prints.Where(predicate).ToList();
        // Any unique value other than "prints" keeps only the newest printing of each card, so
        // unique=art behaves like unique=cards here, unlike Scryfall, which keeps one result per
        // distinct artwork.
        if ((r.Q("unique") ?? "cards") != "prints")
            hits = hits.GroupBy(p => p.Card.FullName).Select(g => g.OrderByDescending(p => p.Released).First()).ToList();
        var order = r.Q("order") ?? "name";
        var dir = r.Q("dir") ?? "auto";
        IEnumerable<Print> sorted = order switch
        {
            "released" => hits.OrderByDescending(p => p.Released).ThenBy(p => p.Card.FullName),
            "set" => hits.OrderBy(p => p.P.Set).ThenBy(p => p.P.CollectorNumber.PadLeft(5, '0')),
            "cmc" => hits.OrderBy(p => p.Card.Cmc).ThenBy(p => p.Card.FullName),
            "rarity" => hits.OrderByDescending(p => Array.IndexOf(["common", "uncommon", "rare", "mythic"], p.P.Rarity)),
            "artist" => hits.OrderBy(p => p.P.Artist),
            _ => hits.OrderBy(p => p.Card.FullName).ThenByDescending(p => p.Released),
        };
        var list = sorted.ToList();
        if (dir == "asc" && order == "released" || dir == "desc" && order != "released") list.Reverse();
        if (list.Count == 0)
            return NotFound("Your query didn’t match any cards. Adjust your search terms or refer to the syntax guide at https://scryfall.com/docs/syntax");

        // The catalogue sets the page size, which defaults to 2, so next_page and has_more come
        // into play with a few cards. Scryfall pages hold up to 175 cards.
        var size = Math.Max(1, _c.SearchPageSize);
        var page = int.TryParse(r.Q("page"), out var pg) && pg > 0 ? pg : 1;
        var pages = (list.Count + size - 1) / size;
        if (page > pages) return ScryError(422, "bad_request", $"You have paginated beyond the end of these results (page {page} of {pages}).");
        var o = new JsonObject
        {
            ["object"] = "list", ["total_cards"] = list.Count, ["has_more"] = page < pages,
        };
        if (page < pages)
        {
            var args = r.Query.Where(kv => kv.Key != "page").Append(new("page", (page + 1).ToString()))
                              .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));
            o["next_page"] = "https://api.scryfall.com/cards/search?" + string.Join("&", args);
        }
        o["data"] = new JsonArray(list.Skip((page - 1) * size).Take(size).Select(p => (JsonNode)CardJson(p)).ToArray());
        return Resp.Json(o);
    }

    /// <summary>
    /// A small part of Scryfall's syntax: plain words and "quoted phrases" (in the name), !"exact name",
    /// name:/n:, set:/s:/e:, t:/type:, c:/color:, r:/rarity:, cn:/number:, a:/artist:, oracleid:; a leading - negates.
    /// Other keywords are ignored.
    /// </summary>
    static Func<Print, bool> ParseQuery(string q)
    {
        var preds = new List<Func<Print, bool>>();
        foreach (Match m in Regex.Matches(q, @"(?<neg>-)?(?:(?<bang>!)|(?<key>[A-Za-z]+)(?:[:=]))?(?<val>""[^""]*""|[^\s""]+)"))
        {
            var val = m.Groups["val"].Value.Trim('"');
            var key = m.Groups["key"].Success ? m.Groups["key"].Value.ToLowerInvariant() : "";
            // Color values are read letter by letter. c:wu asks for W and U, but c:red asks for R,
            // E and D and matches nothing, whereas Scryfall also accepts color and guild names.
            Func<Print, bool>? f = m.Groups["bang"].Success ? p => p.Card.Names.Any(n => Norm(n) == Norm(val)) : key switch
            {
                "" or "name" or "n" => p => p.Card.Names.Any(n => Norm(n).Contains(Norm(val))),
                "set" or "s" or "e" or "edition" => p => p.P.Set.Equals(val, StringComparison.OrdinalIgnoreCase),
                "t" or "type" => p => p.Card.FullTypeLine.Contains(val, StringComparison.OrdinalIgnoreCase),
                "c" or "color" or "colors" => p => val.ToUpperInvariant() == "C" ? p.Card.AllColors.Count == 0
                                                  : val.ToUpperInvariant().All(ch => p.Card.AllColors.Contains(ch.ToString())),
                "r" or "rarity" => p => p.P.Rarity.Equals(val, StringComparison.OrdinalIgnoreCase),
                "cn" or "number" => p => p.P.CollectorNumber.Equals(val, StringComparison.OrdinalIgnoreCase),
                "a" or "artist" => p => p.P.Artist.Contains(val, StringComparison.OrdinalIgnoreCase),
                "oracleid" => p => p.OracleId == val.ToLowerInvariant(),
                _ => null,
            };
            if (f == null) { Log.Write($"search: keyword '{key}:' ignored by the stand-in"); continue; }
            preds.Add(m.Groups["neg"].Success ? p => !f(p) : f);
        }
        return p => preds.All(f => f(p));
    }

    JsonObject CardJson(Print pr)
    {
        var c = pr.Card;
        var p = pr.P;
        // Every printing is reported in English with highres_image true and image_status
        // "highres_scan", whereas Scryfall sets these per printing.
        var o = new JsonObject
        {
            ["object"] = "card", ["id"] = pr.Id, ["oracle_id"] = pr.OracleId, ["name"] = c.FullName, ["lang"] = "en",
            ["released_at"] = pr.Released, ["uri"] = $"https://api.scryfall.com/cards/{pr.Id}",
            ["scryfall_uri"] = $"https://scryfall.com/card/{p.Set}/{p.CollectorNumber}/{Slug(c.FullName)}",
            ["layout"] = c.Layout, ["highres_image"] = true, ["image_status"] = "highres_scan",
        };
        if (!c.MultiFaced)
        {
            o["image_uris"] = ImageUris(pr, "front");
            o["mana_cost"] = c.ManaCost ?? "";
        }
        o["cmc"] = c.Cmc;
        o["type_line"] = c.FullTypeLine;
        if (!c.MultiFaced)
        {
            if (c.OracleText != null) o["oracle_text"] = c.OracleText;
            AddStats(o, c);
            o["colors"] = Arr(c.Colors);
        }
        o["color_identity"] = Arr(c.ColorIdentity);
        if (c.MultiFaced)
        {
            var faces = new JsonArray();
            for (var i = 0; i < c.Faces!.Count; i++)
            {
                var f = c.Faces[i];
                var fo = new JsonObject
                {
                    ["object"] = "card_face", ["name"] = f.Name, ["mana_cost"] = f.ManaCost ?? "", ["type_line"] = f.TypeLine,
                    ["oracle_text"] = f.OracleText ?? "", ["colors"] = Arr(f.Colors),
                };
                AddStats(fo, f);
                fo["artist"] = p.Artist;
                fo["image_uris"] = ImageUris(pr, i == 0 ? "front" : "back");
                faces.Add(fo);
            }
            o["card_faces"] = faces;
        }
        // games is always just "paper" and digital always false, where Scryfall reports these per
        // printing.
        o["games"] = Arr(["paper"]);
        o["digital"] = false;
        o["set"] = p.Set;
        o["set_name"] = pr.Set.Name;
        o["set_type"] = pr.Set.SetType;
        o["set_uri"] = $"https://api.scryfall.com/sets/{p.Set}";
        o["prints_search_uri"] = $"https://api.scryfall.com/cards/search?order=released&q=oracleid%3A{pr.OracleId}&unique=prints";
        o["collector_number"] = p.CollectorNumber;
        o["rarity"] = p.Rarity;
        if (p.FlavorText != null) o["flavor_text"] = p.FlavorText;
        o["artist"] = p.Artist;
        o["border_color"] = p.BorderColor;
        o["frame"] = p.Frame;
        o["full_art"] = p.FullArt;
        return o;
    }

    static void AddStats(JsonObject o, FaceDef f)
    {
        if (f.Power != null) o["power"] = f.Power;
        if (f.Toughness != null) o["toughness"] = f.Toughness;
        if (f.Loyalty != null) o["loyalty"] = f.Loyalty;
    }

    /// <summary>
    /// Scryfall also lists no artwork sizes other than these six, but the pixel sizes here only
    /// govern the placeholders drawn by ScryfallImage; an image kind missing from this table gives
    /// 404 there.
    /// </summary>
    static readonly Dictionary<string, (int W, int H, string Ext)> ImageKinds = new()
    {
        ["small"] = (146, 204, "jpg"), ["normal"] = (488, 680, "jpg"), ["large"] = (672, 936, "jpg"),
        ["png"] = (745, 1040, "png"), ["art_crop"] = (626, 457, "jpg"), ["border_crop"] = (480, 680, "jpg"),
    };

    static JsonObject ImageUris(Print pr, string face)
    {
        var o = new JsonObject();
        foreach (var (kind, (_, _, ext)) in ImageKinds)
            o[kind] = $"https://cards.scryfall.io/{kind}/{face}/{pr.Id[0]}/{pr.Id[1]}/{pr.Id}.{ext}?1700000000";
        return o;
    }

    /// <summary>cards.scryfall.io/{kind}/{front|back}/a/b/{id}.{ext}: a drawn placeholder per printing and face.</summary>
    Resp ScryfallImage(Req r)
    {
        var m = Regex.Match(r.Path, @"^/(?<kind>\w+)/(?<face>front|back)/[0-9a-f]/[0-9a-f]/(?<id>[0-9a-f-]{36})\.(?<ext>png|jpg)$");
        if (!m.Success || !ImageKinds.TryGetValue(m.Groups["kind"].Value, out var k) || k.Ext != m.Groups["ext"].Value)
            return Resp.Text(404, "Not found\n");
        var pr = _prints.FirstOrDefault(p => p.Id == m.Groups["id"].Value);
        var back = m.Groups["face"].Value == "back";
        if (pr == null || back && !pr.Card.MultiFaced) return Resp.Text(404, "Not found\n");
        var face = pr.Card.MultiFaced ? pr.Card.Faces![back ? 1 : 0] : pr.Card;
        var bytes = Art.Cached(r.Path, () =>
        {
            var frame = Art.FrameColour(face.Colors.Count > 0 ? face.Colors : pr.Card.AllColors, face.TypeLine);
            var seed = Art.Seed(pr.Id + (back ? "/back" : ""));
            if (m.Groups["kind"].Value == "art_crop")
            {
                var full = Art.Card(1000, 1396, frame, seed);
                full.Mutate(c => c.Crop(new SixLabors.ImageSharp.Rectangle(80, 161, 840, 613)).Resize(k.W, k.H));
                return Art.Encode(full, k.Ext);
            }
            return Art.Encode(Art.Card(k.W, k.H, frame, seed, roundCorners: k.Ext == "png", back: back), k.Ext);
        });
        return Resp.Bytes(bytes, k.Ext == "png" ? "image/png" : "image/jpeg");
    }

    Resp SetInfo(string codeOrId)
    {
        var set = _c.Sets.FirstOrDefault(s => s.Code.Equals(codeOrId, StringComparison.OrdinalIgnoreCase) || Uuid("set:" + s.Code) == codeOrId.ToLowerInvariant());
        if (set == null) return NotFound("No Magic set found with that code or ID.");
        return Resp.Json(new JsonObject
        {
            ["object"] = "set", ["id"] = Uuid("set:" + set.Code), ["code"] = set.Code, ["name"] = set.Name,
            ["uri"] = $"https://api.scryfall.com/sets/{set.Code}", ["scryfall_uri"] = $"https://scryfall.com/sets/{set.Code}",
            ["search_uri"] = $"https://api.scryfall.com/cards/search?order=set&q=e%3A{set.Code}&unique=prints",
            ["released_at"] = set.ReleasedAt, ["set_type"] = set.SetType,
            ["card_count"] = _prints.Count(p => p.P.Set == set.Code), ["digital"] = false, ["nonfoil_only"] = false, ["foil_only"] = false,
            ["icon_svg_uri"] = $"https://svgs.scryfall.io/sets/{set.Code}.svg?1700000000",
        });
    }

    Resp SetSymbol(Req r)
    {
        var m = Regex.Match(r.Path, @"^/sets/(\w+)\.svg$");
        return m.Success && _c.Sets.Any(s => s.Code == m.Groups[1].Value.ToLowerInvariant())
            ? Resp.Text(200, Art.SetSymbolSvg(m.Groups[1].Value.ToLowerInvariant()), "image/svg+xml")
            : Resp.Text(404, "Not found\n");
    }

    // ───────────────────────────── decklist sites ─────────────────────────────

    DeckDef? FindDeck(string site, string id, string? owner = null) =>
        _c.Decks.FirstOrDefault(d => d.Site == site && d.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && (owner == null || d.Owner == owner));

    static (int Qty, string Name, string? Set, string? Number) Entry(string line)
    {
        var m = Regex.Match(line.Trim(), @"^(\d+)\s+(.+?)(?:\s+\((\w+)\)\s+(\S+))?$");
        return m.Success ? (int.Parse(m.Groups[1].Value), m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null, m.Groups[4].Success ? m.Groups[4].Value : null)
                         : (1, line.Trim(), null, null);
    }

    /// <summary>"N Name" lines, then a header line and the sideboard (if any).</summary>
    static string DeckText(DeckDef d, string sideboardHeader, string qtySuffix = "", string? mainHeader = null)
    {
        string Line(string e) { var (q, n, _, _) = Entry(e); return $"{q}{qtySuffix} {n}"; }
        var sb = new StringBuilder();
        if (mainHeader != null) sb.Append(mainHeader).Append('\n');
        foreach (var e in d.Main) sb.Append(Line(e)).Append('\n');
        if (d.Sideboard.Count > 0)
        {
            sb.Append('\n').Append(sideboardHeader).Append('\n');
            foreach (var e in d.Sideboard) sb.Append(Line(e)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>The printing a deck line means: its (SET) number if given, else the newest printing of the name.</summary>
    Print? PrintOf(string entry)
    {
        var (_, name, set, number) = Entry(entry);
        return set != null && number != null ? ByNumber(set, number) : NewestNamed(name);
    }

    Resp DeckSite(string site, Req r)
    {
        Resp Missing() => Resp.Text(404, "Deck not found\n");
        Match m;
        switch (site)
        {
            case "archidekt":
                m = Regex.Match(r.Path, @"^/api/decks/(\d+)/?$");
                if (!m.Success || FindDeck(site, m.Groups[1].Value) is not { } ad)
                    return Resp.Json(new JsonObject { ["detail"] = "Not found." }, 404);
                var cards = new JsonArray();
                foreach (var (entry, board) in ad.Main.Select(e => (e, "Mainboard")).Concat(ad.Sideboard.Select(e => (e, "Sideboard"))))
                {
                    var (qty, name, _, _) = Entry(entry);
                    var pr = PrintOf(entry);
                    cards.Add(new JsonObject
                    {
                        ["id"] = cards.Count + 1, ["quantity"] = qty,
                        ["category"] = board, ["categories"] = Arr([board]),
                        ["card"] = new JsonObject
                        {
                            ["oracleCard"] = new JsonObject { ["name"] = pr?.Card.FullName ?? name, ["types"] = Arr(pr == null ? [] : [pr.Card.FullTypeLine]) },
                            ["edition"] = pr == null ? null : new JsonObject { ["editioncode"] = pr.P.Set, ["editionname"] = pr.Set.Name },
                            ["collectorNumber"] = pr?.P.CollectorNumber,
                        },
                    });
                }
                return Resp.Json(new JsonObject { ["id"] = int.Parse(ad.Id), ["name"] = ad.Name, ["cards"] = cards });

            case "mtggoldfish":
                m = Regex.Match(r.Path, @"^/deck/download/(\d+)/?$");
                return m.Success && FindDeck(site, m.Groups[1].Value) is { } gd ? Resp.Text(200, DeckText(gd, "Sideboard")) : Missing();

            case "tappedout":
                m = Regex.Match(r.Path, @"^/mtg-decks/([^/]+)/?$");
                if (!m.Success || FindDeck(site, m.Groups[1].Value) is not { } td) return Missing();
                return r.Q("fmt") == "txt" ? Resp.Text(200, DeckText(td, "Sideboard:", "x"))
                                           : Resp.Text(200, $"<html><body><h1>{td.Name}</h1><p>Add ?fmt=txt for the list.</p></body></html>", "text/html; charset=utf-8");

            case "cubecobra":
                m = Regex.Match(r.Path, @"^/cube/api/cubelist/([^/]+)/?$");
                if (!m.Success || FindDeck(site, m.Groups[1].Value) is not { } cube) return Missing();
                return Resp.Text(200, string.Join("\n", cube.Main.Select(e => Entry(e).Name).Distinct()) + "\n");

            case "deckstats":
                if (r.Path != "/api.php" || r.Q("action") != "get_deck" || r.Q("id") is not { } dsId) return Missing();
                if (FindDeck(site, dsId, r.Q("owner_id")) is not { } ds) return Missing();
                return Resp.Text(200, DeckText(ds, "//Sideboard", mainHeader: "//Main"));

            case "aetherhub":
                if (!r.Path.Equals("/Deck/FetchMtgaDeckJson", StringComparison.OrdinalIgnoreCase) || FindDeck(site, r.Q("deckId") ?? "") is not { } ah)
                    return Resp.Json(new JsonObject { ["convertedDeck"] = null, ["error"] = "Deck not found" }, 404);
                string Mtga(string e)
                {
                    var (q, n, _, _) = Entry(e);
                    var pr = PrintOf(e);
                    return pr == null ? $"{q} {n}" : $"{q} {pr.Card.FullName} ({pr.P.Set.ToUpperInvariant()}) {pr.P.CollectorNumber}";
                }
                var text = "Deck\n" + string.Join("\n", ah.Main.Select(Mtga)) +
                           (ah.Sideboard.Count > 0 ? "\n\nSideboard\n" + string.Join("\n", ah.Sideboard.Select(Mtga)) : "") + "\n";
                return Resp.Json(new JsonObject { ["convertedDeck"] = text, ["name"] = ah.Name });

            case "manastack":
                m = Regex.Match(r.Path, @"^/api/deck/([^/]+)/?$");
                return m.Success && FindDeck(site, m.Groups[1].Value) is { } md ? Resp.Text(200, DeckText(md, "Sideboard")) : Missing();

            case "magic-ville":
                m = Regex.Match(r.Path, @"^/\w+/decks/dl_deck/?$");
                return m.Success && FindDeck(site, r.Q("ref") ?? "") is { } mv ? Resp.Text(200, DeckText(mv, "Sideboard")) : Missing();
        }
        return Missing();
    }

    // ───────────────────────────── cards.example: community server and SeldaVan Pro ─────────────────────────────

    Resp Community(Req r)
    {
        var seg = r.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        Resp Err(int status, string msg) => Resp.Json(new JsonObject { ["error"] = msg }, status);
        if (seg.Length < 2 || seg[0] != "api")
            return seg.Length == 2 && seg[0] == "downloads"
                ? Resp.Text(200, $"{seg[1]}: SeldaVan installer (stand-in download page of the web stand-in).\n")
                : Err(404, "not found");

        switch (seg[1])
        {
            case "search":
            {
                var q = Norm(r.Q("q") ?? "");
                var game = r.Q("game") ?? "mtg";
                var results = new JsonArray();
                foreach (var c in _c.Community.Where(c => c.Game == game && q.Length > 0 &&
                             new[] { c.Name, c.NameFr }.Any(n => Norm(n).Contains(q) || (Norm(n).Length > 0 && q.Contains(Norm(n))))))
                    results.Add(new JsonObject
                    {
                        ["card_id"] = c.CardId, ["name"] = c.Name, ["game"] = c.Game, ["set_code"] = c.SetCode,
                        ["images"] = new JsonObject
                        {
                            ["total"] = c.Images.Count,
                            ["by_style"] = new JsonObject(c.Images.GroupBy(i => i.Style).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Count()))),
                        },
                    });
                return Resp.Json(new JsonObject { ["query"] = r.Q("q"), ["total"] = results.Count, ["results"] = results });
            }
            case "card" when seg.Length == 4 && seg[3] == "images" && int.TryParse(seg[2], out var cardId):
            {
                var c = _c.Community.FirstOrDefault(x => x.CardId == cardId);
                if (c == null) return Err(404, "card not found");
                var lang = r.Q("lang");
                var style = r.Q("style");
                var images = new JsonArray();
                foreach (var img in c.Images.Where(i => (lang == null || i.Lang == lang) && (style == null || i.Style == style)))
                {
                    var bytes = CommunityFull(c, img);
                    var (w, h) = CommunitySize(img);
                    images.Add(new JsonObject
                    {
                        ["image_id"] = img.ImageId, ["style"] = img.Style, ["lang"] = img.Lang, ["width"] = w, ["height"] = h,
                        ["hash"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                        ["thumb_url"] = $"/api/thumb/{img.ImageId}", ["download_url"] = $"/api/download/{img.ImageId}",
                        ["uploaded_by"] = img.UploadedBy, ["uploaded_at"] = img.UploadedAt, ["file_size"] = bytes.Length,
                        ["card_name_local"] = img.CardNameLocal, ["artist"] = img.Artist, ["label"] = img.Label, ["has_bleed"] = img.HasBleed,
                    });
                }
                return Resp.Json(new JsonObject
                {
                    ["card"] = new JsonObject { ["id"] = c.CardId, ["name"] = c.Name, ["name_fr"] = c.NameFr, ["game"] = c.Game, ["set_code"] = c.SetCode },
                    ["images"] = images,
                });
            }
            case "thumb" or "download" when seg.Length == 3 && int.TryParse(seg[2], out var imageId):
            {
                var c = _c.Community.FirstOrDefault(x => x.Images.Any(i => i.ImageId == imageId));
                if (c == null) return Err(404, "image not found");
                var img = c.Images.First(i => i.ImageId == imageId);
                if (seg[1] == "download")
                {
                    var resp = Resp.Bytes(CommunityFull(c, img), "image/png");
                    resp.Headers["Content-Disposition"] = $"attachment; filename=\"{Slug(c.Name)}-{imageId}.png\"";
                    return resp;
                }
                return Resp.Bytes(Art.Cached("thumb/" + imageId, () =>
                    Art.Encode(Art.Card(244, 340, CommunityColour(c), Art.Seed("community/" + imageId)), "png")), "image/png");
            }
            case "stats":
                return Resp.Json(new JsonObject
                {
                    ["cards"] = _c.Community.Count, ["images"] = _c.Community.Sum(c => c.Images.Count),
                    ["games"] = new JsonObject(_c.Community.GroupBy(c => c.Game).Select(g => KeyValuePair.Create(g.Key, (JsonNode?)g.Count()))),
                    ["uploaders"] = _c.Community.SelectMany(c => c.Images).Select(i => i.UploadedBy).Distinct().Count(),
                });
            case "app" when seg.Length == 3 && seg[2] == "version":
            {
                var channel = r.Q("channel") ?? "stable";
                var newest = _c.AppVersions.Where(v => v.Channel == channel)
                                           .OrderByDescending(v => Version.TryParse(v.Version.TrimStart('v', 'V'), out var pv) ? pv : new Version(0, 0))
                                           .FirstOrDefault();
                if (newest == null) return Err(404, $"no releases on channel '{channel}'");
                return Resp.Json(new JsonObject
                {
                    ["version"] = newest.Version, ["channel"] = newest.Channel,
                    ["download_url"] = newest.DownloadUrl ?? $"https://cards.example/downloads/SeldaVan-{newest.Version}-setup.zip",
                    ["changelog"] = newest.Changelog, ["released_at"] = newest.ReleasedAt,
                });
            }
            case "pro" when seg.Length == 3 && seg[2] == "status":
                return Resp.Json(new JsonObject
                {
                    ["active"] = _c.Pro.Active, ["tier"] = _c.Pro.Tier,
                    ["credits_remaining"] = Volatile.Read(ref _credits), ["credits_total"] = _c.Pro.CreditsTotal,
                });
            case "pro" when seg.Length == 3 && seg[2] == "extend":
                return r.Method == "POST" ? Extend(r) : Err(405, "POST the art and mask to /api/pro/extend");
        }
        return Err(404, "not found");
    }

    const int CommunityBleed = 36; // about 1/8 inch at 300 DPI
    static (int W, int H) CommunitySize(CommunityImage img) => img.HasBleed ? (745 + 2 * CommunityBleed, 1040 + 2 * CommunityBleed) : (745, 1040);

    Rgba32 CommunityColour(CommunityCard c) => NewestNamed(c.Name) is { } p
        ? Art.FrameColour(p.Card.AllColors, p.Card.FullTypeLine) : Art.FrameColour([], "");

    byte[] CommunityFull(CommunityCard c, CommunityImage img) => Art.Cached("community/" + img.ImageId, () =>
        Art.Encode(Art.Card(745, 1040, CommunityColour(c), Art.Seed("community/" + img.ImageId), bleed: img.HasBleed ? CommunityBleed : 0), "png"));

    /// <summary>POST /api/pro/extend: JSON (art_image, mask as base64 PNG, target_width, target_height, context) or multipart.</summary>
    Resp Extend(Req r)
    {
        Resp Fail(int status, string error) => Resp.Json(new JsonObject { ["success"] = false, ["error"] = error }, status);
        string? artB64 = null, maskB64 = null, cardName = null;
        byte[]? art = null, mask = null;
        int tw = 0, th = 0;
        var type = r.Headers.TryGetValue("Content-Type", out var ct) ? ct : "";
        try
        {
            if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var (name, data) in Multipart(r.Body, type))
                {
                    byte[] Bin() => data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P' ? data : Convert.FromBase64String(Encoding.ASCII.GetString(data).Trim());
                    var text = Encoding.UTF8.GetString(data).Trim();
                    switch (name)
                    {
                        case "art_image" or "art" or "image": art = Bin(); break;
                        case "mask": mask = Bin(); break;
                        case "target_width": int.TryParse(text, out tw); break;
                        case "target_height": int.TryParse(text, out th); break;
                        case "context": cardName = JsonNode.Parse(text)?["card_name"]?.GetValue<string>(); break;
                    }
                }
            }
            else
            {
                var body = JsonNode.Parse(r.BodyText);
                artB64 = body?["art_image"]?.GetValue<string>();
                maskB64 = body?["mask"]?.GetValue<string>();
                tw = body?["target_width"]?.GetValue<int>() ?? 0;
                th = body?["target_height"]?.GetValue<int>() ?? 0;
                cardName = body?["context"]?["card_name"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(artB64)) art = Convert.FromBase64String(artB64);
                if (!string.IsNullOrEmpty(maskB64)) mask = Convert.FromBase64String(maskB64);
            }
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            return Fail(400, "Malformed request: " + e.Message);
        }
        if (art == null || mask == null) return Fail(400, "Both art_image and mask are required.");
        if (tw < 0 || th < 0 || tw > 8000 || th > 8000) return Fail(400, "target_width/target_height out of range.");
        if (Interlocked.Decrement(ref _credits) < 0)
        {
            Interlocked.Increment(ref _credits);
            return Fail(402, "No credits remaining on this account.");
        }
        byte[] result;
        try { result = Art.Extend(art, mask, tw, th); }
        catch (Exception e) when (e is SixLabors.ImageSharp.UnknownImageFormatException or SixLabors.ImageSharp.InvalidImageContentException)
        {
            Interlocked.Increment(ref _credits);
            return Fail(400, "art_image and mask must be PNG or JPEG images: " + e.Message);
        }
        Log.Write($"extend: {cardName ?? "(no card name)"} -> {tw}x{th}, credits left {_credits}");
        return Resp.Json(new JsonObject { ["success"] = true, ["image"] = Convert.ToBase64String(result), ["credits_remaining"] = Volatile.Read(ref _credits) });
    }

    static IEnumerable<(string Name, byte[] Data)> Multipart(byte[] body, string contentType)
    {
        var bm = Regex.Match(contentType, @"boundary=""?([^"";]+)""?");
        if (!bm.Success) yield break;
        var delim = Encoding.ASCII.GetBytes("--" + bm.Groups[1].Value);
        var at = IndexOf(body, delim, 0);
        while (at >= 0)
        {
            var start = at + delim.Length;
            if (start + 2 <= body.Length && body[start] == '-' && body[start + 1] == '-') yield break;
            var next = IndexOf(body, delim, start);
            if (next < 0) yield break;
            var part = body[start..next];
            var split = IndexOf(part, "\r\n\r\n"u8.ToArray(), 0);
            if (split >= 0)
            {
                var headers = Encoding.UTF8.GetString(part, 0, split);
                var name = Regex.Match(headers, @"name=""([^""]*)""").Groups[1].Value;
                var dataEnd = part.Length >= 2 && part[^2] == '\r' && part[^1] == '\n' ? part.Length - 2 : part.Length;
                yield return (name, part[(split + 4)..dataEnd]);
            }
            at = next;
        }
    }

    static int IndexOf(byte[] hay, byte[] needle, int from)
    {
        for (var i = from; i <= hay.Length - needle.Length; i++)
            if (hay.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
        return -1;
    }

    // ───────────────────────────── license.example ─────────────────────────────

    /// <summary>Every key is refused: the licence check of the program stays in force.</summary>
    Resp License(Req r)
    {
        if (r.Path.TrimEnd('/') != "/api/license/validate") return Resp.Json(new JsonObject { ["error"] = "not found" }, 404);
        if (r.Method != "POST") return Resp.Json(new JsonObject { ["error"] = "POST the license key" }, 405);
        string? key = null;
        try { key = JsonNode.Parse(r.BodyText)?["licenseKey"]?.GetValue<string>(); } catch (JsonException) { }
        Log.Write($"license: key '{key}' refused");
        return Resp.Json(new JsonObject
        {
            ["valid"] = false, ["tier"] = "free", ["features"] = new JsonArray(), ["email"] = null, ["expires"] = null,
            ["error"] = string.IsNullOrWhiteSpace(key) ? "No license key was given." : _c.License.Message,
        });
    }

    // ───────────────────────────── MPC Autofill and Google Drive ─────────────────────────────

    MpcSource? SourceOf(MpcCardDef c) => _c.Mpc.Sources.FirstOrDefault(s => s.Pk == c.SourcePk);

    static (int W, int H) MpcSize(MpcCardDef c, int maxDpi = 600)
    {
        var dpi = Math.Clamp(c.Dpi, 50, maxDpi); // full pictures drawn at most at 600 DPI (2.72 x 3.72 in with bleed)
        return ((int)(2.72 * dpi), (int)(3.72 * dpi));
    }

    byte[] MpcImage(MpcCardDef c, int w, int h) => Art.Cached($"mpc/{c.Identifier}/{w}x{h}", () =>
    {
        var frame = NewestNamed(c.Name) is { } p ? Art.FrameColour(p.Card.AllColors, p.Card.FullTypeLine) : Art.FrameColour([], "");
        var bleed = (int)(w * 0.0455);
        return Art.Encode(Art.Card(w - 2 * bleed, h - 2 * bleed, frame, Art.Seed("mpc/" + c.Identifier), bleed: bleed), "png");
    });

    byte[] MpcFull(MpcCardDef c) { var (w, h) = MpcSize(c); return MpcImage(c, w, h); }

    JsonObject MpcCardJson(MpcCardDef c, int priority)
    {
        var s = SourceOf(c);
        return new JsonObject
        {
            ["identifier"] = c.Identifier, ["cardType"] = c.CardType, ["name"] = c.Name, ["priority"] = priority,
            ["source"] = s?.Key, ["sourceName"] = s?.Name, ["sourceId"] = c.SourcePk, ["sourceVerbose"] = s?.Name,
            ["sourceType"] = s?.SourceType, ["sourceExternalLink"] = s?.ExternalLink,
            ["dpi"] = c.Dpi, ["searchq"] = Norm(c.Name), ["extension"] = c.Extension,
            ["dateCreated"] = c.DateCreated, ["dateModified"] = c.DateModified, ["size"] = MpcFull(c).Length,
            ["smallThumbnailUrl"] = $"https://drive.google.com/thumbnail?sz=w400-h400&id={c.Identifier}",
            ["mediumThumbnailUrl"] = $"https://drive.google.com/thumbnail?sz=w800-h800&id={c.Identifier}",
            ["tags"] = Arr(c.Tags), ["language"] = c.Language,
        };
    }

    Resp Mpc(Req r)
    {
        var path = r.Path.TrimEnd('/');
        Resp Err(int status, string msg) => Resp.Json(new JsonObject { ["name"] = "Error", ["message"] = msg }, status);
        if (path == "/2/sources")
        {
            var results = new JsonObject();
            foreach (var s in _c.Mpc.Sources)
                results[s.Pk.ToString(CultureInfo.InvariantCulture)] = new JsonObject
                {
                    ["pk"] = s.Pk, ["key"] = s.Key, ["name"] = s.Name, ["sourceType"] = s.SourceType,
                    ["externalLink"] = s.ExternalLink, ["description"] = s.Description,
                };
            return Resp.Json(new JsonObject { ["results"] = results });
        }
        if (r.Method != "POST" && path is "/2/editorSearch" or "/2/cards") return Err(405, "Method not allowed: use POST");
        JsonNode? body;
        try { body = JsonNode.Parse(r.BodyText); }
        catch (JsonException e) { return Err(400, "Malformed JSON body: " + e.Message); }

        if (path == "/2/editorSearch")
        {
            var settings = body?["searchSettings"];
            var filter = settings?["filterSettings"];
            var enabled = (settings?["sourceSettings"]?["sources"] as JsonArray)?
                .Where(x => x is JsonArray a && a.Count == 2 && a[1]!.GetValue<bool>())
                .Select(x => x![0]!.GetValue<int>()).ToList();
            var order = enabled ?? _c.Mpc.Sources.Select(s => s.Pk).ToList();
            var minDpi = filter?["minimumDPI"]?.GetValue<int>() ?? 0;
            var maxDpi = filter?["maximumDPI"]?.GetValue<int>() ?? int.MaxValue;
            var maxMb = filter?["maximumSize"]?.GetValue<int>() ?? int.MaxValue;
            var langs = (filter?["languages"] as JsonArray)?.Select(x => x!.GetValue<string>().ToUpperInvariant()).ToList() ?? [];
            var include = (filter?["includesTags"] as JsonArray)?.Select(x => x!.GetValue<string>()).ToList() ?? [];
            var exclude = (filter?["excludesTags"] as JsonArray)?.Select(x => x!.GetValue<string>()).ToList() ?? [];
            var queries = body?["queries"] switch
            {
                JsonArray a => a.ToList(),
                JsonObject o => o.Select(kv => kv.Value).ToList(),
                _ => [],
            };
            var results = new JsonObject();
            foreach (var q in queries)
            {
                var text = Norm(q?["query"]?.GetValue<string>() ?? "");
                var cardType = q?["cardType"]?.GetValue<string>() ?? "CARD";
                if (text.Length == 0) continue;
                var ids = _c.Mpc.Cards
                    .Where(c => c.CardType == cardType && Norm(c.Name).Contains(text) && order.Contains(c.SourcePk)
                             && c.Dpi >= minDpi && c.Dpi <= maxDpi && (langs.Count == 0 || langs.Contains(c.Language.ToUpperInvariant()))
                             && include.All(t => c.Tags.Contains(t)) && !exclude.Any(t => c.Tags.Contains(t))
                             && (maxMb == int.MaxValue || MpcFull(c).Length <= maxMb * 1_000_000L))
                    .OrderBy(c => order.IndexOf(c.SourcePk)).ThenByDescending(c => c.Dpi)
                    .Select(c => (JsonNode)c.Identifier).ToArray();
                var byType = results[text] as JsonObject ?? new JsonObject();
                byType[cardType] = new JsonArray(ids);
                results[text] = byType;
            }
            return Resp.Json(new JsonObject { ["results"] = results });
        }
        if (path == "/2/cards")
        {
            var wanted = (body?["cardIdentifiers"] as JsonArray)?.Select(x => x?.GetValue<string>()).ToList();
            if (wanted == null) return Err(400, "cardIdentifiers is required");
            var results = new JsonObject();
            foreach (var id in wanted.Distinct())
                if (_c.Mpc.Cards.FindIndex(c => c.Identifier == id) is var i and >= 0)
                    results[id!] = MpcCardJson(_c.Mpc.Cards[i], i);
            return Resp.Json(new JsonObject { ["results"] = results });
        }
        return Err(404, "Not found");
    }

    /// <summary>drive.google.com/uc?export=download&amp;id=… (full picture) and /thumbnail?sz=wW-hH&amp;id=… (scaled to fit).</summary>
    Resp Drive(Req r)
    {
        var card = _c.Mpc.Cards.FirstOrDefault(c => c.Identifier == r.Q("id"));
        Resp Missing() => Resp.Text(404, "<html><body>Sorry, the file you have requested does not exist.</body></html>", "text/html; charset=utf-8");
        if (card == null) return Missing();
        if (r.Path == "/uc" && card.DriveScanWarning)
            return Resp.Text(200, $"<!DOCTYPE html><html><head><title>Google Drive - Virus scan warning</title><meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\"/>"
                + "<style>body{font-family:Roboto,Arial,sans-serif;margin:0;background:#fff;color:#202124}.uc-main{padding-top:50px;text-align:center}"
                + ".uc-error-caption{color:#202124;font-size:22px;line-height:28px}.uc-warning-subcaption{color:#5f6368;font-size:14px;line-height:20px}"
                + ".jfk-button{border-radius:4px;padding:0 24px;height:36px;background:#1a73e8;color:#fff;border:0}</style></head><body><p>Google Drive can't scan this file for viruses.</p>"
                + $"<p>{card.Name}.{card.Extension} ({MpcFull(card).Length / 1e6:F1}M) is too large for Google to scan for viruses. Would you still like to download this file?</p>"
                + $"<form id=\"download-form\" action=\"https://drive.usercontent.google.com/download\" method=\"get\"><input type=\"submit\" value=\"Download anyway\">"
                + $"<input type=\"hidden\" name=\"id\" value=\"{card.Identifier}\"><input type=\"hidden\" name=\"export\" value=\"download\"><input type=\"hidden\" name=\"confirm\" value=\"t\"></form></body></html>",
                "text/html; charset=utf-8");
        if (r.Path == "/uc") return Resp.Bytes(MpcFull(card), "image/png");
        if (r.Path == "/thumbnail")
        {
            var m = Regex.Match(r.Q("sz") ?? "", @"^w(\d+)(?:-h(\d+))?$");
            var maxW = m.Success ? int.Parse(m.Groups[1].Value) : 220;
            var maxH = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : maxW * 2;
            var (fw, fh) = MpcSize(card, int.MaxValue);
            var (w, h) = Art.Fit(fw, fh, Math.Min(maxW, fw), Math.Min(maxH, fh));
            return Resp.Bytes(MpcImage(card, w, h), "image/png");
        }
        return Missing();
    }

    // ───────────────────────────── helpers ─────────────────────────────

    /// <summary>Lower case, accents dropped, apostrophes removed, other punctuation as spaces, spaces collapsed.</summary>
    public static string Norm(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark || ch is '\'' or '’') continue;
            sb.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        }
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    static int Levenshtein(string a, string b)
    {
        var prev = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var cur = new int[b.Length + 1];
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            prev = cur;
        }
        return prev[b.Length];
    }

    static string Uuid(string key) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToString();
    static string Slug(string s) => Norm(s).Replace(' ', '-');
    static JsonArray Arr(IEnumerable<string> items) => new(items.Select(i => (JsonNode)i).ToArray());
}
