using System.Collections.ObjectModel;

namespace SeldaVan.App.Models;

/// <summary>A group of MPC Autofill cards (by creator, DPI or tag).</summary>
public class CardGroup
{
    public string Label { get; set; } = "";
    /// <summary>
    /// Set once when the group is built. It does not follow later changes to Cards.
    /// </summary>
    public int Count { get; set; }
    public ObservableCollection<AltArtItem> Cards { get; set; } = new();
    public bool IsExpanded { get; set; } = true;
}
