/*
 * Holds a fixed table of death-explosion definitions, each with a sprite name, a width and height,
 * two offsets CX and CY, a frame count and a sound number.
 */
namespace Thexder.Core.Game;

internal sealed record DeathExplosion(string Sprite, int W, int H, int CX, int CY, int Frames, int Sound);

internal static class DeathExplosions
{
    /// <summary>
    /// This constant matches the 21 entries in Table, but nothing ties the two together, so update
    /// both when adding or removing an entry.
    /// </summary>
    public const int Count = 21;

    public static readonly DeathExplosion[] Table =
    [
        new("Shok1a", 16, 14, 7, 7, 30, 194),
        new("Expl1a", 12, 14, 5, 14, 30, 4),
        new("Flak1a", 10, 9, 5, 5, 20, 195),
        new("Flak1b", 10, 9, 5, 5, 20, 192),
        new("Flak1c", 10, 9, 5, 5, 20, 195),
        new("Flak1d", 10, 9, 5, 5, 20, 195),
        new("Flak2a", 8, 7, 4, 3, 30, 198),
        new("Flak2b", 8, 7, 4, 3, 30, 198),
        new("Flak2c", 8, 7, 4, 3, 30, 198),
        new("GutsA", 6, 6, 3, 3, 9, 145),
        new("GutsB", 6, 6, 3, 3, 15, 205),
        new("GutsC", 9, 9, 4, 4, 15, 205),
        new("GutsD", 9, 9, 4, 4, 15, 205),
        new("GutsE", 9, 9, 4, 4, 15, 145),
        new("GutsF", 9, 9, 4, 4, 15, 205),
        new("GutsG", 12, 12, 6, 6, 21, 205),
        new("GutsH", 12, 12, 6, 6, 21, 205),
        new("GutsI", 6, 6, 3, 3, 12, 145),
        new("ZeroE", 4, 4, 1, 3, 18, 192),
        new("ZeroF", 4, 4, 2, 3, 18, 192),
        new("ZeroG", 7, 6, 4, 4, 24, 198)
    ];
}
