namespace SeldaVan.App.ViewModels;

// When dropping a dragged card onto a cell, decide how it interacts with whatever
// the cell already holds.
public enum DropMode { None, Swap, InsertBefore, InsertAfter, Place }
