using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using SeldaVan.App.ViewModels;

namespace SeldaVan.App.Models;

/// <summary>One art choice in the alternate art browser (a Scryfall printing, a community image or an MPC Autofill card).</summary>
public partial class AltArtItem : ObservableObject
{
    /// <summary>
    /// Picks the download path in ConfirmSelectionAsync. Community items download by
    /// CommunityImageId, MpcAutofill items by MpcIdentifier, and all others by FullImageUrl.
    /// </summary>
    public ArtSource Source { get; set; }
    public string DisplayName { get; set; } = "";
    public string Artist { get; set; } = "";
    public string SetName { get; set; } = "";
    public string SetCode { get; set; } = "";
    public string CollectorNumber { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    public string Rarity { get; set; } = "";
    public string? ThumbnailUrl { get; set; }
    /// <summary>
    /// Left empty for community items, which are downloaded by CommunityImageId instead.
    /// </summary>
    public string FullImageUrl { get; set; } = "";
    public string? ScryfallUri { get; set; }
    public string? Label { get; set; }
    public string ArtStyle { get; set; } = "";
    public string? SubmittedBy { get; set; }
    public bool HasBleed { get; set; }
    /// <summary>
    /// Zero means none. The community download runs only when this is above zero.
    /// </summary>
    public int CommunityImageId { get; set; }

    public string MpcSourceName { get; set; } = "";
    public int MpcDpi { get; set; }
    public string[] MpcTags { get; set; } = [];
    public string MpcIdentifier { get; set; } = "";
    public string? MpcSourceExternalLink { get; set; }
    public string MpcSourceDescription { get; set; } = "";
    public string MpcLanguage { get; set; } = "";
    public long MpcSize { get; set; }
    public string MpcDateCreated { get; set; } = "";
    public string MpcDateModified { get; set; } = "";

    /// <summary>Loaded in the background; the tile shows it once it is set.</summary>
    [ObservableProperty] private Bitmap? thumbnail;

    public bool HasTags => MpcTags.Length > 0;
    /// <summary>
    /// MpcDpi is 0 for non-MPC items and for unknown DPI. BadgeText would then read "0 DPI", so it
    /// only means something when this is true.
    /// </summary>
    public bool HasBadge => MpcDpi > 0;
    public string BadgeText => $"{MpcDpi} DPI";
}
