/*
 * Contract for loading and saving the application's AppSettings object.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface IAppSettingsService
{
    AppSettings Load();
    void Save(AppSettings settings);
}
