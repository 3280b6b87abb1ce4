/*
 * Declares ten single-letter frame colour values and four frame style options.
 */
namespace SeldaVan.Core.Models;

public enum FrameColor { W, U, B, R, G, M, A, L, C, V }
public enum FrameStyle { Standard, ExtendedArt, FullArt, Borderless }
