/*
 * Contract for computing card slot positions, with separate handling for back pages.
 */
using SeldaVan.Core.Enums;
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface ILayoutEngine
{
    List<CardSlot> CalculateSlots(LayoutConfig config, bool isBackPage);
}
