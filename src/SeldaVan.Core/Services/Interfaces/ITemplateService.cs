/*
 * Contract for listing layout templates and saving or deleting them by name.
 */
using SeldaVan.Core.Models;

namespace SeldaVan.Core.Services.Interfaces;

public interface ITemplateService
{
    List<LayoutTemplate> GetAllTemplates();
    void SaveTemplate(LayoutTemplate template);
    void DeleteTemplate(string name);
}
