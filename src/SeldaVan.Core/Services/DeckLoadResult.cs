/*
 * Carries the outcome of loading a deck: a success flag with the deck name, list text, parsed
 * entries and folder, or an error message.
 */
using System.Collections.Generic;
namespace SeldaVan.Core.Services;

/// <summary>Result of loading a deck file.</summary>
public class DeckLoadResult
{
    public bool Success { get; set; }
    public string DeckName { get; set; }
    public string DecklistText { get; set; } = "";
    public List<DeckCardEntry> Cards { get; set; } = new();
    public string FolderPath { get; set; }
    public string? Error { get; set; }
}
