/*
 * Contract for changing an ImageSharp image in place using LayoutConfig settings.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface IColorAdjustmentService
{
    void ApplyAdjustments(SixLabors.ImageSharp.Image image, LayoutConfig config);
}
