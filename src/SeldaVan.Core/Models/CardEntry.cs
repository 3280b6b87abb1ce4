namespace SeldaVan.Core.Models;

/// <summary>One card image on disk.</summary>
public class CardEntry
{
    public string Path { get; set; } = "";
    public string DisplayName => System.IO.Path.GetFileNameWithoutExtension(Path);
    public int Quantity { get; set; } = 1;
    public bool IsBackSide { get; set; }
    public CardEntry? CustomBack { get; set; }
    public double CropBleedMM { get; set; }
}

/// <summary>A front paired with its back image.</summary>
public class DoubleSidedCard
{
    public CardEntry Front { get; set; } = new();
    public CardEntry Back { get; set; } = new();
}

/// <summary>Cards found in a folder: single fronts and front/back pairs.</summary>
public class CardScanResult
{
    public List<CardEntry> FrontCards { get; set; } = new();
    public List<DoubleSidedCard> PairedCards { get; set; } = new();
    public int TotalCards => FrontCards.Count + PairedCards.Count;
}

/// <summary>The fronts and backs of one sheet.</summary>
public class PageBatch
{
    public int PageNumber { get; set; }
    public List<CardEntry> FrontCards { get; set; } = new();
    public List<CardEntry> BackCards { get; set; } = new();
    /// <summary>Extra rotation of each card in degrees, in slot order.</summary>
    public List<int> Rotations { get; set; } = new();
}

/// <summary>One card position on a sheet, in pixels.</summary>
public class CardSlot
{
    public int SlotIndex { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double RotationDegrees { get; set; }
    public bool FlipCard180 { get; set; }
    public bool IsExcluded { get; set; }
    public CardEntry? Card { get; set; }
}

/// <summary>Progress of a long-running batch job.</summary>
public class BatchProgress
{
    public int CurrentPage { get; set; }
    public int TotalPages { get; set; }
    public string StatusMessage { get; set; } = "";
    public bool IsBackSide { get; set; }
    public double Percent => TotalPages > 0 ? 100.0 * CurrentPage / TotalPages : 0;
}
