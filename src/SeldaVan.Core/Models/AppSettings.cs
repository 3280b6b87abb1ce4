namespace SeldaVan.Core.Models;

/// <summary>Settings kept across starts.</summary>
public class AppSettings
{
    public string? OutputFolderPath { get; set; }
    public string? CubeLutPath { get; set; }
    public bool AutoUpscaleOnExport { get; set; }
}
