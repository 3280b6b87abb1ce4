/*
 * Declares the three art source values: Scryfall, Community and MpcAutofill.
 */
namespace SeldaVan.App.ViewModels;

public enum ArtSource { Scryfall, Community, MpcAutofill }
