/*
 * Contract for listing card size presets and saving or deleting custom ones, which are identified
 * by name and game.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface IPresetService
{
    List<CardSizePreset> GetAllPresets();
    void SaveCustomPreset(CardSizePreset preset);
    void DeleteCustomPreset(string name, string game);
}
