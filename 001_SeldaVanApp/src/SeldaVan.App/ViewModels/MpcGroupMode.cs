namespace SeldaVan.App.ViewModels;

public enum MpcGroupMode { None, Creator, DPI, Tags }
