/*
 * Immutable record of one filled rectangle: id, tile kind, position and size.
 */
namespace Thexder.Feature.Procedural;

internal sealed record Part(int Id, Mat Kind, int X, int Y, int W, int H);
