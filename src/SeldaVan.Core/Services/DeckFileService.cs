/*
 * Reads and writes deck lists as XML. SaveDeck merges the incoming card sequence into one entry
 * per name, ignoring case, and writes a <deck> document whose <cards> children come from
 * BuildCardElement. LoadDeck chooses a parser from the root element's local name: <deck> goes to
 * ParseSeldaVanDeck and <order> goes to ParseMpcAutofillXml. Both parsers return a DeckLoadResult
 * with the card entries and a newline-joined "qty name" decklist text, and they report failure
 * through Error rather than by throwing.
 */
using System.Xml.Linq;
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services;

/// <summary>
/// XML deck file I/O — load and save deck lists in XML format.
///
/// Two XML formats are supported on load:
///   1. MPC Autofill format: &lt;order&gt;&lt;fronts&gt;&lt;card&gt;&lt;query&gt;Name&lt;/query&gt;&lt;slots&gt;0&lt;/slots&gt;&lt;/card&gt;&lt;/fronts&gt;&lt;/order&gt;
///   2. SeldaVan format:     &lt;deck name="X"&gt;&lt;card name="Y" quantity="N" /&gt;&lt;/deck&gt;
///
/// Save always writes SeldaVan format.
/// </summary>
public static class DeckFileService
{
    // ── Save ────────────────────────────────────────────────────────────

    public static void SaveDeck(string filePath, string deckName, string? folderPath, IEnumerable<(string Name, string? TypeLine, bool IsDoubleFaced)> cards)
    {
        // Aggregate — one <card> per distinct name, with a quantity count.
        var aggregated = new Dictionary<string, (int qty, string? type, bool dfc)>(StringComparer.OrdinalIgnoreCase);
        // Example: ("Forest", null, false) followed by ("forest", "Basic Land", false) gives one
        // key "Forest" holding (2, "Basic Land", false). The key keeps the casing it was first
        // seen with, a later non-null type line replaces an earlier one, and the double-faced flag
        // stays set once any copy sets it.
        foreach (var (name, type, dfc) in cards)
        {
            if (aggregated.TryGetValue(name, out var existing))
                aggregated[name] = (existing.qty + 1, type ?? existing.type, dfc || existing.dfc);
            else
                aggregated[name] = (1, type, dfc);
        }

        // LINQ to XML ignores null content, so the <folder> child is written only when folderPath
        // is given. The created attribute holds the local date.
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("deck",
                new XAttribute("name", deckName),
                new XAttribute("created", DateTime.Now.ToString("yyyy-MM-dd")),
                new XAttribute("app", "SeldaVan"),
                new XAttribute("version", "1.0"),
                folderPath is not null ? new XElement("folder", folderPath) : null,
                new XElement("cards",
                    from kvp in aggregated
                    select BuildCardElement(kvp)
                )
            )
        );

        // Exceptions from the write go to the caller; only loading turns failures into results.
        doc.Save(filePath);
    }

    /// <summary>
    /// The dictionary's value tuple uses different element names than this parameter. Tuple element
    /// names are not part of the type, so the select passes each pair straight through.
    /// </summary>
    private static XElement BuildCardElement(
        KeyValuePair<string, (int Quantity, string? TypeLine, bool IsDoubleFaced)> kvp)
    {
        var el = new XElement("card",
            new XAttribute("name", kvp.Key),
            new XAttribute("quantity", kvp.Value.Quantity));

        // Empty type lines are left out, and on load a missing type attribute reads back as null.
        if (!string.IsNullOrEmpty(kvp.Value.TypeLine))
        {
            el.Add(new XAttribute("type", kvp.Value.TypeLine));
        }

        // Only true is ever written, and absence means single-faced. This matches the loader,
        // which treats any value other than "true" as false.
        if (kvp.Value.IsDoubleFaced)
        {
            el.Add(new XAttribute("dfc", "true"));
        }

        return el;
    }

    // ── Load ────────────────────────────────────────────────────────────

    public static DeckLoadResult LoadDeck(string filePath)
    {
        // Any exception, such as a missing file or malformed XML, becomes an error result, so
        // callers only need to check Success and Error.
        try
        {
            var doc = XDocument.Load(filePath);
            var root = doc.Root;
            if (root is null) return new DeckLoadResult { Error = "Empty XML file." };

            // Detect format by root element name.
            if (root.Name.LocalName.Equals("deck", StringComparison.OrdinalIgnoreCase))
            {
                // The match uses the local name without regard to case, so a namespaced root or a
                // <Deck> root is still accepted.
                return ParseSeldaVanDeck(root);
            }

            if (root.Name.LocalName.Equals("order", StringComparison.OrdinalIgnoreCase))
            {
                return ParseMpcAutofillXml(root);
            }

            return new DeckLoadResult { Error = $"Unknown XML format: <{root.Name.LocalName}>. Expected <deck> or <order>." };
        }
        catch (Exception ex)
        {
            return new DeckLoadResult { Error = $"Failed to parse XML: {ex.Message}" };
        }
    }

    /// <summary>
    /// Reads the name attribute and a &lt;folder&gt; child, and takes cards only from &lt;card&gt;
    /// elements directly under &lt;cards&gt;. Duplicate names are kept as separate entries and are
    /// not merged.
    /// </summary>
    private static DeckLoadResult ParseSeldaVanDeck(XElement root)
    {
        var deckName  = root.Attribute("name")?.Value;
        var folderPath = root.Element("folder")?.Value;

        var cards          = new List<DeckCardEntry>();
        var decklistLines  = new List<string>();

        var cardsRoot = root.Element("cards");
        if (cardsRoot is not null)
        {
            foreach (var cardEl in cardsRoot.Elements("card"))
            {
                var name = cardEl.Attribute("name")?.Value ?? "";
                // Entries without a usable name are skipped without any message.
                if (string.IsNullOrWhiteSpace(name)) continue;

                var qty = 1;
                // A missing, non-numeric or non-positive quantity falls back to 1: "3" gives 3,
                // while "0" or "x" gives 1.
                if (int.TryParse(cardEl.Attribute("quantity")?.Value, out var q) && q > 0)
                    qty = q;

                var typeLine = cardEl.Attribute("type")?.Value;
                var dfc      = cardEl.Attribute("dfc")?.Value?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;

                cards.Add(new DeckCardEntry { Name = name, Quantity = qty, TypeLine = typeLine, IsDoubleFaced = dfc });
                decklistLines.Add($"{qty} {name}");
            }
        }

        // A file whose card elements all lack names still parses, but it reports failure with an
        // error message.
        return new DeckLoadResult
        {
            Success      = cards.Count > 0,
            DeckName     = deckName,
            FolderPath   = folderPath,
            Cards        = cards,
            DecklistText = string.Join("\n", decklistLines),
            Error        = cards.Count == 0 ? "No cards found in deck file." : null
        };
    }

    /// <summary>
    /// Reads only the &lt;card&gt; elements under &lt;fronts&gt;. Each one supplies a name and a
    /// slot count, and the counts are added up per name, ignoring case.
    /// </summary>
    private static DeckLoadResult ParseMpcAutofillXml(XElement root)
    {
        var cards = new List<DeckCardEntry>();

        // Aggregate duplicates by query name; combine slots into quantity.
        var cardMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        var fronts = root.Element("fronts");
        if (fronts is not null)
        {
            foreach (var cardEl in fronts.Elements("card"))
            {
                // Card name comes from <query>, falling back to <name>
                var query = cardEl.Element("query")?.Value ?? cardEl.Element("name")?.Value;
                if (string.IsNullOrWhiteSpace(query)) continue;

                // Query may be a filename like "Card_Name_abc123.png" or a plain card name
                var name = query;
                if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                    name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                {
                    // GetFileNameWithoutExtension also removes any directory part. For example,
                    // "Card_Name_abc123.png" becomes "Card_Name_abc123", keeping the underscores
                    // and the suffix.
                    name = Path.GetFileNameWithoutExtension(name);
                }

                var slotsText = cardEl.Element("slots")?.Value;
                var qty = 1;
                if (!string.IsNullOrEmpty(slotsText))
                {
                    // Slots is comma-separated list of position IDs; count of positions = quantity
                    var slotList = slotsText.Split(',', StringSplitOptions.RemoveEmptyEntries);
                    // Example: "0,4,7" gives 3. A lone "," gives no entries, so 1 is used, and a
                    // missing or empty <slots> also counts as 1.
                    qty = slotList.Length;
                    if (qty < 1) qty = 1;
                }

                if (cardMap.ContainsKey(name))
                    cardMap[name] += qty;
                else
                    cardMap[name] = qty;
            }
        }

        var decklistLines = new List<string>();
        foreach (var (name, qty) in cardMap)
        {
            cards.Add(new DeckCardEntry { Name = name, Quantity = qty });
            decklistLines.Add($"{qty} {name}");
        }

        // This format carries no deck name or folder, so a fixed name is used and FolderPath is
        // left unset.
        return new DeckLoadResult
        {
            Success      = cards.Count > 0,
            DeckName     = "MPC Import",
            Cards        = cards,
            DecklistText = string.Join("\n", decklistLines),
            Error        = cards.Count == 0 ? "No cards found in MPC XML." : null
        };
    }
}
