namespace Thexder.Feature.Procedural;

/// <summary>
/// Walks the level, ignorant of palettes, graphics and what anything means. It sees which cells are
/// solid, which of those can be shot through, and whether the ship fits in them.
/// </summary>
internal sealed class Walker
{
    /// <summary>
    /// Where the ship may stand, found as the walk reached them.
    /// </summary>
    public List<(int X, int Y)> Stands { get; } = [];

    /// <summary>How high a jump reaches, and how far it may drift sideways.</summary>
    private const int Rise = 10;
    private const int Drift = 12;

    // Prefix sums over solidity (all solid cells, and those that cannot be shot through), for O(1)
    // box tests.
    private readonly int w, h;
    private readonly byte[] cells;
    private readonly bool[] seen;
    private readonly int[] solidSum;
    private readonly int[] hardSum;

    private static readonly int[] TransformDx = { 0, 0, 0, 0, -1, -2, -3, 1, 2, 3, 1, 2, -1, -2, -3 };
    private static readonly int[] TransformDy = { 0, -1, -2, -3, -1, -2, -3, -1, -2, -3, 0, 0, 0, 0, 0 };

    public Walker(int width, int height, byte[] cells)
    {
        w = width;
        h = height;
        this.cells = cells;
        // One layer per form: 0 ship, 1 plane, 2 tank. Reached reads only layer 0.
        seen = new bool[3 * width * height];
        solidSum = new int[(width + 1) * (height + 1)];
        hardSum = new int[(width + 1) * (height + 1)];

        // Both prefix sums in one pass.
        for (int y = 0; y < h; y++)
        {
            int running = 0, hard = 0;
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                // Solid means a nonzero tile with both high bits of byte 3 clear. Hard also needs
                // the shoot bit of byte 2 clear.
                bool solid = cells[i] != 0 && (cells[i + 3] & 0xC0) == 0;
                running += solid ? 1 : 0;
                hard += solid && (cells[i + 2] & 0x80) == 0 ? 1 : 0;
                // The entry at (y + 1, x + 1) counts cells in rows 0..y and columns 0..x. It is
                // the entry for the row above plus this row's running total.
                solidSum[(y + 1) * (w + 1) + x + 1] = solidSum[y * (w + 1) + x + 1] + running;
                hardSum[(y + 1) * (w + 1) + x + 1] = hardSum[y * (w + 1) + x + 1] + hard;
            }
        }
    }

    /// <summary>Whether the walk may also take the plane form.</summary>
    public bool Plane { get; init; }

    /// <summary>Whether the walk may also take the tank form.</summary>
    public bool Tank { get; init; }

    /// <summary>
    /// Whether the walk stood the ship at (<paramref name="x"/>, <paramref name="y"/>).
    /// </summary>
    public bool Reached(int x, int y)
        => x >= 0 && y >= 0 && x < w && y < h && seen[y * w + x];

    private bool Solid(int x, int y)
    {
        // Cells outside the map count as solid.
        if (x < 0 || y < 0 || x >= w || y >= h) return true;
        int i = (y * w + x) * 4;
        return cells[i] != 0 && (cells[i + 3] & 0xC0) == 0;
    }

    /// <summary>
    /// Is the whole <paramref name="bw"/> × <paramref name="bh"/> box from (<paramref name="x"/>,
    /// <paramref name="y"/>) entirely free under <paramref name="sum"/>?
    /// </summary>
    private bool BoxFree(int[] sum, int x, int y, int bw, int bh)
    {
        // A box that reaches past any edge is never free.
        if (x < 0 || y < 0 || x + bw > w || y + bh > h) return false;
        int stride = w + 1;
        // Inclusion–exclusion over four corners gives the box count; any solid cell inside makes s
        // nonzero.
        int s = sum[(y + bh) * stride + x + bw] - sum[y * stride + x + bw]
            - sum[(y + bh) * stride + x] + sum[y * stride + x];
        return s == 0;
    }

    /// <summary>The ship body is two columns wide and six rows tall.</summary>
    private bool Clear(int x, int y) => BoxFree(solidSum, x + 1, y, 2, 6);

    /// <summary>
    /// The ship stands when either of its two body columns has a solid cell right below it.
    /// </summary>
    private bool Supported(int x, int y) => Solid(x + 1, y + 6) || Solid(x + 2, y + 6);

    /// <summary>The plane body is 5 wide by 5 tall.</summary>
    private bool PlaneClear(int x, int y) => BoxFree(solidSum, x, y, 5, 5);

    /// <summary>The tank is 4 wide by 3 tall, and may pass through cells that can be shot through.</summary>
    private bool TankClear(int x, int y) => BoxFree(hardSum, x, y, 4, 3);

    /// <summary>
    /// The tank stands on anything solid under its four columns, or on the bottom of the map.
    /// </summary>
    private bool TankSupported(int x, int y)
        => !BoxFree(solidSum, x, y + 3, 4, 1) || y + 3 >= h;

    /// <summary>How far the ship falls until something supports it; -1 if it falls off the map.</summary>
    private int Settle(int x, int y)
    {
        while (!Supported(x, y))
        {
            if (!Clear(x, y + 1)) return y;
            // The ship never stands on the map's foot. With h = 40, reaching y = 34 means it fell
            // off.
            if ((++y) + 6 >= h) return -1;
        }
        return y;
    }

    /// <summary>Settles a tank; a missing row at the map foot is ground.</summary>
    private int TankSettle(int x, int y)
    {
        while (!TankSupported(x, y))
        {
            if (!TankClear(x, y + 1)) return y;
            if ((++y) + 3 > h) return -1;
        }
        return y;
    }

    /// <summary>
    /// From (<paramref name="startX"/>, <paramref name="startY"/>), walks everywhere the ship can
    /// stand and returns whether any box overlapping the exit was among them.
    /// </summary>
    public bool Explore(int startX, int startY, int exitX, int exitY)
    {
        int start = Settle(startX, startY);
        // A start that cannot settle, or settles where the body doesn't fit, fails outright.
        if (start < 0 || !Clear(startX, start)) return false;

        var queue = new Queue<(int F, int X, int Y)>();

        // A position counts if its body overlaps the exit's 6 × 6 box.
        bool Hits(int form, int x, int y) => form switch
        {
            0 => OverlapsExit(x, y, 4, 6),
            1 => OverlapsExit(x, y, 5, 5),
            _ => OverlapsExit(x, y, 4, 3),
        };
        void Enter(int form, int x, int y)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            // Matches the three-layer layout of seen.
            int i = (form * h + y) * w + x;
            if (seen[i]) return;
            seen[i] = true;
            // Stands collects ship-form positions short of the exit, in breadth-first discovery
            // order.
            if (form == 0 && !Hits(0, x, y)) Stands.Add((x, y));
            queue.Enqueue((form, x, y));
        }

        // The overlap test is strict, so boxes that only touch don't count. With exitX = 10, a
        // 4-wide box at x = 4 misses.
        bool OverlapsExit(int x, int y, int bw, int bh) => x < exitX + 6 && exitX < x + bw
                                                    && y < exitY + 6 && exitY < y + bh;

        // Changing form: the first nearby offset with room for the change decides where every other
        // form is entered.
        void Relocate(int x, int y, int from)
        {
            // Offsets are tried in place, then straight up, then diagonally up, then sideways.
            // Only the first 5 × 6 free box is used, even if no form is entered there.
            foreach (int k in Enumerable.Range(0, TransformDx.Length))
            {
                int ox = x + TransformDx[k], oy = y + TransformDy[k];
                if (!BoxFree(solidSum, ox, oy, 5, 6)) continue;
                if (from != 0 && Settle(ox, oy) is { } foot and >= 0 && Clear(ox, foot))
                    Enter(0, ox, foot);
                if (Plane && from != 1) Enter(1, ox, oy);
                // The tank settles from oy + 3, the bottom three rows of the change box.
                if (Tank && from != 2 && TankSettle(ox, oy + 3) is { } tankSettled and >= 0)
                    Enter(2, ox, tankSettled);
                return;
            }
        }

        Enter(0, startX, start);

        bool reached = false;
        while (queue.Count > 0)
        {
            var p = queue.Dequeue();
            // Positions at the exit are not expanded, but the walk keeps going so Stands and seen
            // cover everything reachable.
            if (Hits(p.F, p.X, p.Y))
                reached = true;
            else
            {
                if (p.F == 0)
                    WalkerMoves(p.X, p.Y, Enter);
                else if (p.F == 1)
                {
                    // The plane flies to any neighbouring position it fits in.
                    for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if ((dx != 0 || dy != 0) && PlaneClear(p.X + dx, p.Y + dy))
                            Enter(1, p.X + dx, p.Y + dy);
                }
                else
                {
                    // The tank rolls sideways, falls, or climbs a single row.
                    foreach (int dx in new[] { -1, 1 })
                    {
                        int nx = p.X + dx;
                        if (TankClear(nx, p.Y))
                        {
                            int settled = TankSettle(nx, p.Y);
                            if (settled >= 0)
                                Enter(2, nx, settled);
                        }
                        else if (TankClear(nx, p.Y - 1) && TankClear(p.X, p.Y - 1))
                            Enter(2, nx, p.Y - 1);
                    }
                }
                // Form changes are tried from every position, including a plane in mid-air.
                if (Plane || Tank)
                    Relocate(p.X, p.Y, p.F);
            }
        }
        return reached;
    }

    /// <summary>
    /// The ship's own moves: a step to either side (falling, or up a single row), and jumps of full,
    /// two-thirds and one-third height that drift sideways until they hit something.
    /// </summary>
    private void WalkerMoves(int x, int y, Action<int, int, int> visit)
    {
        foreach (int dx in new[] { -1, 1 })
        {
            int nx = x + dx;
            if (Clear(nx, y))
            {
                int settled = Settle(nx, y);
                if (settled >= 0)
                    visit(0, nx, settled);
            }
            else if (Clear(nx, y - 1) && Clear(x, y - 1))
                visit(0, nx, y - 1);
        }

        int rise = 0;
        // Counts the free rows above the body, up to Rise.
        while (rise < Rise && Clear(x, y - rise - 1))
            rise++;

        // Integer thirds: rise 10 gives 10, 6, 3; rise 2 gives 2 and 1, and the 0 is skipped.
        foreach (int up in new[] { rise, rise * 2 / 3, rise / 3 })
        {
            if (up <= 0)
                continue;
            foreach (int dir in new[] { -1, 1 })
            {
                // Drift stops at the first blocked column, so a jump never passes a wall. Each
                // column before it is a landing try.
                for (int step = 1; step <= Drift; step++)
                {
                    int nx = x + dir * step;
                    if (!Clear(nx, y - up))
                        break;
                    int settled = Settle(nx, y - up);
                    if (settled >= 0)
                        visit(0, nx, settled);
                }
            }
        }
    }
}
