/*
 * Contract for recognising decklist URLs, naming their site (or null), and resolving them
 * asynchronously.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface IDecklistUrlResolver
{
    bool IsUrl(string input);
    string? DetectSite(string url);
    Task<DecklistResult> ResolveAsync(string url, CancellationToken ct = default);
}
