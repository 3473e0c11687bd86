/*
 * Builds a small picture of a level with one pixel per cell. TileColors averages each of the 256
 * tile pictures on a sheet into a single color and caches the result per library and sheet under a
 * lock. Render then paints each cell from those colors and draws enemy, start and exit boxes over
 * the terrain.
 */
using System.Collections.Generic;
using Thexder.Core.Assets;
using Thexder.Core.Game;

namespace Thexder.Feature.Procedural;

/// <summary>Cheap one-pixel-a-cell renderings of a level, each tile drawn in the average color of its
/// picture on the tile sheet.</summary>
internal static class MapPreview
{
    private const uint Sky = 0xFF141A24;

    private static readonly Dictionary<(ResourceLibrary Library, int Sheet), uint[]> TileColorCache = new();

    public static uint[] TileColors(GameArt art, int sheet)
    {
        lock (TileColorCache)
        {
            if (TileColorCache.TryGetValue((art.Library, sheet), out var cached)) return cached;

            // A sheet with no bitmap of its own falls back to bitmap 600.
            int image = art.Library.HasBitmap(600 + sheet)
                ? 600 + sheet : 600;
            var tiles = art.Library.Bitmap(image);
            var palette = art.BasePalette.Colors;
            int size = art.S;
            int columns = tiles.Width / size;
            var colors = new uint[256];
            for (int index = 0; index < 256; index++)
            {
                long r = 0, g = 0, b = 0, count = 0;
                // Tiles are laid out in rows; with 16 columns of size 8, index 17 starts at x 8, y
                // 8.
                int x = index % columns * size, y = index / columns * size;
                for (int j = y; j < y + size && j < tiles.Height; j++)
                    for (int i = x; i < x + size && i < tiles.Width; i++)
                    {
                        byte shade = tiles.Pixels[j * tiles.Width + i];
                        // Shade 0 is left out of the average, and a tile made only of shade 0
                        // comes out grey.
                        if (shade == 0) continue;
                        uint color = palette[shade];
                        r += (color >> 16) & 0xFF; g += (color >> 8) & 0xFF; b += color & 0xFF; count++;
                    }
                colors[index] = count == 0 ? 0xFF808080 : 0xFF000000u | ((uint)(r / count) << 16) | ((uint)(g / count) << 8) | (uint)(b / count);
            }
            TileColorCache[(art.Library, sheet)] = colors;
            return colors;
        }
    }

    public static uint[] Render(LevelData level, uint[] tileColors)
    {
        int w = level.Width, h = level.Height;
        var pixels = new uint[w * h];
        void Box(int x, int y, int bw, int bh, uint color)
        {
            for (int j = System.Math.Max(0, y); j < System.Math.Min(h, y + bh); j++)
                for (int i = System.Math.Max(0, x); i < System.Math.Min(w, x + bw); i++)
                    pixels[j * w + i] = color;
        }

        var cells = level.Cells;
        for (int index = 0; index < w * h; index++)
        {
            // Each cell takes four bytes; byte 0 is the tile and byte 3 holds the flags.
            int rock = cells[index * 4];
            byte flags = cells[index * 4 + 3];
            uint color = Sky;
            // Flag 128 mixes 35% of the tile color with 65% of the sky.
            if (rock != 0) color = (flags & 128) != 0 ? Blend(tileColors[rock], Sky, 0.35) : tileColors[rock];
            // The low six flag bits hold a pickup type, as Populator writes them, so those cells
            // show yellow.
            if ((flags & 63) != 0) color = 0xFFFFE14A;
            pixels[index] = color;
        }
        // Each side of an enemy box is kept between 2 and 6 pixels.
        foreach (var enemy in level.Enemies)
            Box(enemy.X, enemy.Y, System.Math.Max(2, System.Math.Min(enemy.W, 6)), System.Math.Max(2, System.Math.Min(enemy.H, 6)), 0xFFE8413C);
        // The start and exit are drawn last so they stay on top of enemies.
        Box(level.StartX, level.StartY, 4, 6, 0xFF46E070);
        Box(level.ExitX, level.ExitY, 6, 6, 0xFFFFB000);
        return pixels;
    }

    private static uint Blend(uint a, uint b, double t)
    {
        // With t 0.35, channels 200 and 20 give 70 + 13 = 83.
        uint Mix(int shift) => (uint)(((a >> shift) & 0xFF) * t + ((b >> shift) & 0xFF) * (1 - t)) << shift;
        return 0xFF000000u | Mix(16) | Mix(8) | Mix(0);
    }
}
