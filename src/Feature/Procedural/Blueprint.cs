using System;
using System.Collections.Generic;

namespace Thexder.Feature.Procedural;

internal sealed class Room
{
    public int Col { get; init; }
    public int Row { get; init; }
    public int X { get; init; }
    public int W { get; init; }
    public int Right => X + W;

    public int Top { get; set; }
    public int WallTop { get; init; }
    public bool Hall { get; set; }
    public int FloorTop { get; set; }

    /// <summary>
    /// On the shortest walk between the start and the exit.
    /// </summary>
    public bool OnPath { get; set; }
    public bool Vault { get; set; }
    public bool Arena { get; set; }
    /// <summary>Busy air spans: (from, to) column ranges already spoken for.</summary>
    public List<(int From, int To)> Busy { get; } = [];

    /// <summary>Whether the span keeps the margin clear of every busy span.</summary>
    public bool IsFree(int from, int to, int margin = 2)
    {
        foreach (var (bf, bt) in Busy)
        {
            // Spans must clear each other by the margin on both sides. With busy (10, 14) and
            // margin 2, a span from 15 is refused and a span from 16 is free.
            if (to + margin > bf && from < bt + margin) return false;
        }
        return true;
    }
}

internal sealed class Blueprint
{
    /// <summary>
    /// Entry 0 is an air placeholder, so an Owner value of 0 means unowned and real part ids start
    /// at 1.
    /// </summary>
    public List<Part> Parts { get; } = [new(0, Mat.Air, 0, 0, 0, 0)];
    public Room[,] Rooms { get; set; } = new Room[0, 0];
    public Blueprint(int width, int height)
    {
        W = width;
        H = height;
        Cells = new Mat[width * height];
        Owner = new int[width * height];
    }

    public int W { get; }
    public int H { get; }
    public Mat[] Cells { get; }
    public int[] Owner { get; }
    public int StartX { get; set; }
    public int StartY { get; set; }
    public int ExitX { get; set; }
    public int ExitY { get; set; }
    public Room? ArenaRoom { get; set; }
    public bool In(int x, int y) => x >= 0 && y >= 0 && x < W && y < H;
    /// <summary>
    /// Off-grid cells read as Mass, so edges behave as solid walls.
    /// </summary>
    public Mat At(int x, int y) => In(x, y) ? Cells[y * W + x] : Mat.Mass;
    public bool Solid(int x, int y) => At(x, y) != Mat.Air;

    /// <summary>
    /// Draws a tile part. With overAir it only fills cells that are still air.
    /// </summary>
    public Part Fill(int x, int y, int w, int h, Mat kind, bool overAir = false)
    {
        // The id is the list index, so Parts[id] finds the part. It is recorded even when clipping
        // or overAir leaves it with no cells.
        var part = new Part(Parts.Count, kind, x, y, w, h);
        Parts.Add(part);
        // Clipped to the grid, so negative or oversized footprints are allowed.
        for (int yy = Math.Max(0, y); yy < Math.Min(H, y + h); yy++)
            for (int xx = Math.Max(0, x); xx < Math.Min(W, x + w); xx++)
            {
                int i = yy * W + xx;
                // Skipped cells keep their previous owner as well as their kind.
                if (overAir && Cells[i] != Mat.Air) continue;
                Cells[i] = kind;
                Owner[i] = part.Id;
            }
        return part;
    }

    /// <summary>Erases the area back to unowned air.</summary>
    public void Clear(int x, int y, int w, int h)
    {
        for (int yy = Math.Max(0, y); yy < Math.Min(H, y + h); yy++)
            for (int xx = Math.Max(0, x); xx < Math.Min(W, x + w); xx++)
            {
                Cells[yy * W + xx] = Mat.Air;
                Owner[yy * W + xx] = 0;
            }
    }

    /// <summary>Whether every cell of the footprint holds the kind.</summary>
    public bool AreaIs(int x, int y, int w, int h, Mat kind)
    {
        // Not clipped: off-grid cells count as Mass. A footprint with zero width or height returns
        // true.
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                if (At(xx, yy) != kind) return false;
        return true;
    }
}
