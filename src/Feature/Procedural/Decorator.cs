/*
 * Adds background-only decoration tiles to an already skinned cell array, guided by the blueprint
 * and the world's style. Apply first hangs panels and columns under every beam or thin part at
 * least six cells wide, then may scaffold rooms that are not arenas. All writes go through Put,
 * which only fills cells that are free in both the blueprint and the cell array and away from the
 * start and exit. Every prop family is used only when the world style reports its tiles through
 * UsesBackground.
 */
namespace Thexder.Feature.Procedural;

/// <summary>
/// Dresses a skinned level with background props: panels, girders and pipes under long decks,
/// and scaffolds in some rooms.
/// </summary>
internal sealed class Decorator
{
    private readonly Blueprint bp;
    private readonly WorldStyle style;
    private readonly ProcRandom rng;
    /// <summary>
    /// Four bytes per cell, shared with the caller and edited in place.
    /// </summary>
    private readonly byte[] cells;

    public Decorator(Blueprint bp, WorldStyle style, ProcRandom rng, byte[] cells)
    {
        this.bp = bp;
        this.style = style;
        this.rng = rng;
        this.cells = cells;
    }

    private bool PanelTwo => style.UsesBackground(122, 20) && style.UsesBackground(134, 20);
    private bool PanelOne => style.UsesBackground(125, 20);
    private bool Girder => style.UsesBackground(104, 20) && style.UsesBackground(92, 20);
    private bool Braces => style.UsesBackground(111, 20) && style.UsesBackground(112, 20) && style.UsesBackground(110, 20);
    private bool Brackets => style.UsesBackground(94, 20) && style.UsesBackground(93, 20) && style.UsesBackground(95, 20);
    private bool Pipe => style.UsesBackground(137, 20) && style.UsesBackground(136, 20);

    /// <summary>
    /// Props under the long decks, and scaffolds in some of the rooms that are not arenas.
    /// </summary>
    public void Apply()
    {
        // Iterates a snapshot of the parts list.
        foreach (Part part in bp.Parts.ToList())
        {
            if (part.Kind is Mat.Beam or Mat.Thin && part.W >= 6)
            {
                UnderGirder(part);
            }
        }

        foreach (Room room in bp.Rooms)
        {
            // Each eligible room has a 25% chance, and only when the style has both girder and
            // brace tiles.
            if (!room.Arena && Girder && Braces && rng.Chance(0.25))
            {
                Scaffold(room);
            }
        }
    }

    /// <summary>
    /// A cell is free when it is inside the blueprint, blueprint air, and still has an empty tile
    /// byte.
    /// </summary>
    private bool Free(int x, int y) => bp.In(x, y) && bp.At(x, y) == Mat.Air && cells[(y * bp.W + x) * 4] == 0 &&
        // Keep clear of the exit and the player start.
        !(x >= bp.ExitX - 1 && x < bp.ExitX + 7 && y >= bp.ExitY - 1 && y < bp.ExitY + 6) &&
        !(x >= bp.StartX && x < bp.StartX + 4 && y >= bp.StartY && y < bp.StartY + 6);

    private void Put(int x, int y, int tile)
    {
        if (!Free(x, y))
        {
            return;
        }

        int off = (y * bp.W + x) * 4;
        cells[off] = (byte)tile;
        // Setting 0x80 makes ClassicLibrary-style readers and the walker treat the prop as scenery
        // rather than ground.
        cells[off + 3] |= 0x80;               // background: not ground
    }

    private void UnderGirder(Part part)
    {
        // Decorates the row just under the part, trimmed at both ends to the first free cells.
        // Spans of fewer than five cells are skipped.
        int y = part.Y + part.H;
        int x0 = part.X, x1 = part.X + part.W - 1;
        while (x0 <= x1 && !Free(x0, y))
        {
            x0++;
        }

        while (x1 >= x0 && !Free(x1, y))
        {
            x1--;
        }

        if (x1 - x0 < 4)
        {
            return;
        }

        double roll = rng.NextDouble();
        // One roll picks the style: below 0.45 a two-row panel, below 0.7 a one-row panel. When
        // the two-row tiles are missing, the one-row panel takes the whole 0–0.7 range. After a
        // panel, columns start under it.
        if (PanelTwo && roll < 0.45 && RowFree(x0, x1, y) && RowFree(x0, x1, y + 1))
        {
            Row(x0, x1, y, 121, 122, 123);
            Row(x0, x1, y + 1, 133, 134, 135);
            y += 2;
        }
        else if (PanelOne && roll < 0.7 && RowFree(x0, x1, y))
        {
            // The one-panel variant.
            Row(x0, x1, y, 124, 125, 126);
            y++;
        }

        // Columns stand one cell in from each end, plus one every 10–14 cells that stays at least
        // six cells short of the right end.
        List<int> columns = [x0 + 1, x1 - 1];
        for (int x = x0 + rng.Range(10, 14); x < x1 - 6; x += rng.Range(10, 14))
        {
            columns.Add(x);
        }

        bool pipe;
        // Pipes are used when the style has them and either has no girders or wins a 40% roll.
        pipe = Pipe && (!Girder || rng.Chance(0.4));
        if (!Girder && !pipe)
        {
            return;
        }

        foreach (int x in columns)
        {
            int bottom = y;
            // A column grows down through free cells for at most 24 rows. It is placed only if it
            // ends on solid ground and is at least three rows tall.
            while (bottom < bp.H && Free(x, bottom) && bottom - y < 24)
            {
                bottom++;
            }

            if (!bp.Solid(x, bottom) || bottom - y < 3)
            {
                continue;
            }

            if (!pipe && Brackets && Free(x - 1, y) && Free(x + 1, y) && rng.Chance(0.4))
            {
                // A bracket across the top, the column below it.
                Put(x - 1, y, 93);
                Put(x, y, 94);
                Put(x + 1, y, 95);
                Column(x, y + 1, bottom, false);
            }
            else
            {
                Column(x, y, bottom, pipe);
            }
        }
    }

    private bool RowFree(int x0, int x1, int y)
    {
        for (int x = x0; x <= x1; x++)
        {
            if (!Free(x, y))
            {
                return false;
            }
        }

        return true;
    }

    private void Row(int x0, int x1, int y, int left, int mid, int right)
    {
        for (int x = x0; x <= x1; x++)
        {
            Put(x, y, x == x0 ? left : x == x1 ? right : mid);
        }
    }

    private void Column(int x, int from, int to, bool pipe)
    {
        for (int y = from; y < to; y++)
        {
            // Pipe: a cap, then pipe. Girder: a cap, then 104 with a 110 every seventh row.
            Put(x, y, pipe ? (y == from ? 136 : 137) : (y == from ? 92 : (y - from) % 7 == 6 ? 110 : 104));
        }
    }

    /// <summary>
    /// A frame of uprights across the room, with a landing of braces every few rows.
    /// </summary>
    private void Scaffold(Room room)
    {
        // Uprights sit 3–8 cells in from each side, at an 8–12 cell pitch. A room that fits fewer
        // than two is skipped.
        int firstUpright = room.X + rng.Range(3, 8);
        int lastUpright = room.Right - rng.Range(3, 8);
        int pitch = rng.Range(8, 12);
        List<int> uprights = [];
        for (int x = firstUpright; x < lastUpright; x += pitch)
        {
            uprights.Add(x);
        }

        if (uprights.Count < 2)
        {
            return;
        }

        int top = room.Top, bottom = room.FloorTop;
        int deck = rng.Range(6, 8);        // rows per landing
        for (int u = 0; u < uprights.Count; u++)
        {
            int x = uprights[u];
            for (int y = top; y < bottom; y++)
            {
                // With deck 6, the landing rows are top+5, top+11 and so on. Braces run from each
                // upright to the next one, starting with 111 and then 112.
                bool isDeck = (y - top) % deck == deck - 1;
                Put(x, y, isDeck ? 110 : 104);
                if (isDeck && u + 1 < uprights.Count)
                {
                    for (int k = x + 1; k < uprights[u + 1]; k++)
                    {
                        Put(k, y, k == x + 1 ? 111 : 112);
                    }
                }
            }
        }
    }
}
