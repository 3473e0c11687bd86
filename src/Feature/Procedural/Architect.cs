/*
 * Generates one level as a Blueprint through a fixed sequence of passes that share state in the
 * instance fields. Room geometry comes first, then an abstract graph of links between grid cells,
 * then tiles painted from that graph, then optional furniture. Painting steps record horizontal
 * spans in each room's Busy list, and later steps test those spans with IsFree, so the order of
 * Build's calls decides what gives way to what. Furniture is grouped by the range of part indices
 * it created. After Build, the owner can call Repair with a reachability test, and each call
 * strips furniture or cuts an opening.
 */
namespace Thexder.Feature.Procedural;

// Lays out a grid of rooms, links them along a route from the left column to
// the right one, then paints borders, floors, walls, ascents and furniture
// into a blueprint.
internal sealed class Architect
{
    /// <summary>
    /// Thickness in tiles of the solid frame painted around the map; MakeGrid also reuses TopBorder
    /// as the gap reserved between row bands.
    /// </summary>
    private const int TopBorder = 2, BottomBorder = 3, SideBorder = 2;
    /// <summary>
    /// In order: vertical spacing between stacked ledges, least drop from an upper floor to the
    /// highest ledge, least height from ceiling to floor in a room, and height of the opening left
    /// under a tunnel wall.
    /// </summary>
    private const int LedgeRise = 7, TopJump = 9, MinClear = 11, TunnelHeight = 4;

    private readonly GenRequest req;
    private readonly WorldStyle style;
    private readonly ProcRandom rng;
    /// <summary>
    /// Set by Build, and every pass paints into it, so Repair must only be called after Build.
    /// </summary>
    private Blueprint bp = null!;
    private Room[,] rooms = null!;
    /// <summary>
    /// Thickness of each room's floor slab: 0 for the bottom row, otherwise 2 or 3; a thickness of
    /// 2 is painted as Beam and 3 as Mass.
    /// </summary>
    private int[,] thick = null!;
    /// <summary>
    /// east[c, r] is the passage between room (c, r) and room (c + 1, r); entries for the last
    /// column stay None.
    /// </summary>
    private Link[,] east = null!;
    /// <summary>
    /// south[c, r] joins room (c, r) with the room below it in both directions; shaft marks such a
    /// link to be built as a plain hole in the floor instead of stairs or ledges.
    /// </summary>
    private bool[,] south = null!, shaft = null!;
    private int cols, rows;
    /// <summary>
    /// Rooms in walk order from the left column to the right; Repair checks it step by step.
    /// </summary>
    private readonly List<(int C, int R)> route = [];
    /// <summary>
    /// For each furnished room, the half-open range of bp.Parts indices that its furniture created;
    /// Unfurnish clears the cells owned by that range.
    /// </summary>
    private readonly Dictionary<Room, (int First, int End)> furnished = [];
    /// <summary>
    /// Attempts made for each route index in Repair; key -1 marks that the final room was already
    /// stripped.
    /// </summary>
    private readonly Dictionary<int, int> repairs = [];
    /// <summary>
    /// Memoised result of Balconies for each cell, so the floor pieces and the hall climbs agree on
    /// where the balconies are.
    /// </summary>
    private readonly Dictionary<(int, int), List<(int X, int Width)>> balconies = [];

    public Architect(GenRequest req, WorldStyle style, ProcRandom rng)
    {
        this.req = req; this.style = style; this.rng = rng;
    }

    /// <summary>
    /// Stage gates: from stage 2 a south link may become a shaft, and from stage 3 an east link may
    /// become a tunnel.
    /// </summary>
    private bool PlaneAvailable => req.Stage >= 2;
    private bool TankAvailable => req.Stage >= 3;

    public Blueprint Build()
    {
        (int w, int h) = MapSizes.Of(req.Size);
        bp = new Blueprint(w, h);
        // Rooms are laid out inside this frame: the first column starts at SideBorder and the
        // first row's ceiling at TopBorder.
        bp.Fill(0, 0, w, TopBorder, Mat.Mass);
        bp.Fill(0, h - BottomBorder, w, BottomBorder, Mat.Mass);
        bp.Fill(0, 0, SideBorder, h, Mat.Mass);
        bp.Fill(w - SideBorder, 0, SideBorder, h, Mat.Mass);

        MakeGrid();
        (var start, var end) = MakeRoute();

        // Runs before ExtraLinks, so it only sees the links placed by the walk itself.
        RequireForms();

        // In a world 10 boss level the route's end moves to row 2 of the last column, through
        // south links added between the end row and row 2, and those rooms are marked on the path.
        // For example, an end on row 4 links rows 2–3 and 3–4. Only the new end is appended to the
        // route.
        if (req.Boss && req.World == 10 && rows >= 3)
        {
            int col = end.C;
            for (int row = Math.Min(end.R, 2); row < Math.Max(end.R, 2); row++)
            {
                south[col, row] = true;
                rooms[col, row].OnPath = rooms[col, row + 1].OnPath = true;
            }
            end = (col, 2);
            route.Add(end);
        }
        // Random extra links come after the route is fixed and before ConnectStrays, which must
        // see them to know which rooms are still cut off.
        ExtraLinks();
        ConnectStrays(start);
        // The arena must be marked before MakeHalls, which skips arena rooms, and before
        // PlaceStartAndExit, which puts the exit in bp.ArenaRoom when it is set.
        if (req.Boss && rows > 1)
        {
            MakeArena(end);
        }
        MakeHalls(start, end);
        PlaceStartAndExit(start, end);

        // Floors are painted before ascents because Shaft, TryStairs and Ledges cut their holes
        // into these slabs with Clear.
        BuildFloors();
        BuildBoundaries();
        BuildAscents();
        // Clearing the start and exit pockets after all structure is painted removes any wall,
        // step or ledge that reached into them; furniture comes later and keeps away from them
        // through the Busy spans set by PlaceStartAndExit.
        bp.Clear(bp.ExitX, bp.ExitY, 6, 6);
        bp.Clear(bp.StartX, bp.StartY, 4, 6);

        foreach (var room in rooms)
        {
            Furnish(room);
        }
        bp.Rooms = rooms;
        return bp;
    }

    /// <summary>
    /// Splits the inner width into columns and the inner height into rows, then gives every cell a
    /// room whose ceiling sits on the floor of the room above.
    /// </summary>
    private void MakeGrid()
    {
        var widths = new List<int>();
        // Column widths are drawn until the inner width is used up; a draw that would leave less
        // than 28 tiles takes the whole rest instead. Example: with 60 tiles left and a draw of
        // 45, only 15 would remain, so the column becomes 60 wide.
        for (int x = SideBorder; bp.W - SideBorder - x > 0;)
        {
            int width = rng.Range(30, 56);
            // In a boss level the last 112 tiles are split into wider columns, and once at most 62
            // remain they form a single column.
            if (req.Boss && bp.W - SideBorder - x <= 112)
            {
                width = bp.W - SideBorder - x <= 62 ? bp.W - SideBorder - x : rng.Range(48, 56);
            }
            if (bp.W - SideBorder - x - width < 28)
            {
                width = bp.W - SideBorder - x;
            }
            widths.Add(width); x += width;
        }
        cols = widths.Count;

        int band = bp.H - TopBorder - BottomBorder;
        // Rows are about 16 tiles tall, and each row boundary reserves TopBorder tiles. Example: a
        // band of 45 gives round(2.81) = 3 rows, 41 usable tiles and heights of 13, 13 and 15,
        // with the last row taking the remainder.
        rows = Math.Max(1, (int)Math.Round(band / 16.0));
        int usable = band - TopBorder * (rows - 1);
        var heights = new int[rows];
        for (int r = 0; r < rows; r++)
        {
            heights[r] = usable / rows + (r == rows - 1 ? usable % rows : 0);
        }

        // Moves height between random pairs of rows, rows * 3 times, keeping the total and
        // refusing any change that would take a row below 12 or above 20; skipped when there is a
        // single row.
        for (int i = 0; i < rows * 3 && rows > 1; i++)
        {
            int a = rng.Next(rows), b = rng.Next(rows), d = rng.Range(1, 3);
            if (a != b && heights[a] - d >= 12 && heights[b] + d <= 20)
            {
                heights[a] -= d;
                heights[b] += d;
            }
        }
        // Nominal floor line for each row. Continuing the example, the lines fall at 15, 30 and
        // 47, since each row starts TopBorder below the end of the previous row; on a 50-tile-high
        // map the last line lands exactly on h - BottomBorder.
        var floorLine = new int[rows];
        for (int r = 0, top = TopBorder; r < rows; r++)
        {
            floorLine[r] = top + heights[r];
            top += heights[r] + TopBorder;
        }

        rooms = new Room[cols, rows];
        thick = new int[cols, rows];
        var weave = new int[cols, rows];
        int x0 = SideBorder;
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                bool bottom = r == rows - 1;
                // A room's floor offset copies its left neighbour's 55% of the time, so floors run
                // level for stretches; offsets in the bottom row are never positive, so its floors
                // only rise from the line.
                weave[c, r] = c > 0 && rng.Chance(0.55) ? weave[c - 1, r]
                    : bottom ? rng.Range(-3, 0) : rng.Range(-2, 2);
                thick[c, r] = bottom ? 0 : rng.Chance(0.2) ? 3 : 2;
                // No ceiling may rise above the floor of the room upstairs,
                // or stairs that start there would run into it.
                int top = r == 0 ? TopBorder : rooms[c, r - 1].FloorTop + thick[c, r - 1];
                int floor = Math.Max(floorLine[r] + weave[c, r], top + MinClear);
                if (bottom)
                {
                    // A bottom-row floor may not sink into the bottom frame.
                    floor = Math.Min(floor, bp.H - BottomBorder);
                }
                // Top and WallTop start equal. MakeHalls and MakeArena later raise Top of a lower
                // room while WallTop keeps the original ceiling, which is how Furnish tells the
                // lower half of a merged pair.
                rooms[c, r] = new Room { Col = c, Row = r, X = x0, W = widths[c], Top = top, WallTop = top, FloorTop = floor };
            }
            x0 += widths[c];
        }
        east = new Link[cols, rows];
        south = new bool[cols, rows];
        shaft = new bool[cols, rows];
    }

    // A random walk from a room in the left column to the right column, with
    // at most two vertical steps in a row.
    private ((int C, int R) Start, (int C, int R) End) MakeRoute()
    {
        // The start row is random, and the walk never enters a room already on the path, so it
        // cannot revisit a room.
        int row = rng.Next(rows);
        int col = 0;
        (int, int) start = (0, row);
        rooms[col, row].OnPath = true;
        route.Add((col, row));
        int climbs = 0;
        while (col < cols - 1)
        {
            bool canUp = row > 0 && !rooms[col, row - 1].OnPath;
            bool canDown = row < rows - 1 && !rooms[col, row + 1].OnPath;
            // A vertical step needs an unvisited neighbour above or below and fewer than two
            // vertical steps since the last move right. Otherwise the walk moves right, which is
            // always possible until the last column, so the loop always ends.
            if (climbs < 2 && (canUp || canDown) && rng.Chance(rows > 2 ? 0.4 : 0.3))
            {
                // Goes up when only up is open, down when only down is open, and flips a coin when
                // both are open.
                int next = canUp && (!canDown || rng.Chance(0.5)) ? row - 1 : row + 1;
                // South and shaft entries are indexed by the upper of the two rooms.
                south[col, Math.Min(row, next)] = true;
                shaft[col, Math.Min(row, next)] = PlaneAvailable && rng.Chance(0.4);
                row = next;
                climbs++;
            }
            else
            {
                east[col, row] = TankAvailable && rng.Chance(0.2) ? Link.Tunnel : Link.Open;
                col++;
                climbs = 0;
            }
            rooms[col, row].OnPath = true;
            route.Add((col, row));
        }
        // The end is always in the last column, on whatever row the walk finished.
        return (start, (col, row));
    }

    // If the route has neither a shaft nor a tunnel, usually promote one of
    // its links to one.
    private void RequireForms()
    {
        if (!PlaneAvailable)
        {
            return;
        }
        var shafts = new List<(int, int)>();
        var tunnels = new List<(int, int)>();
        bool has = false;
        // Consecutive route entries in one column form a vertical step, and entries in one row a
        // horizontal step. Each is listed as a candidate, while has records whether any is already
        // a shaft or a tunnel.
        for (int i = 1; i < route.Count; i++)
        {
            (int pc, int pr) = route[i - 1];
            (int c, int r) = route[i];
            if (pc == c && pr != r)
            {
                has |= shaft[c, Math.Min(pr, r)];
                shafts.Add((c, Math.Min(pr, r)));
            }
            else if (pr == r && pc != c)
            {
                has |= east[Math.Min(pc, c), r] == Link.Tunnel;
                tunnels.Add((Math.Min(pc, c), r));
            }
        }
        // Nothing changes if a form already exists, and 20% of the time nothing changes even if
        // none does.
        if (has || !rng.Chance(0.8))
        {
            return;
        }
        // A tunnel is chosen when tunnels are allowed and horizontal steps exist: always if there
        // is no vertical step, otherwise on a coin flip. At stage 2 only shafts can be added, so a
        // route with no vertical step then gets nothing.
        if (TankAvailable && tunnels.Count > 0 && (shafts.Count == 0 || rng.Chance(0.5)))
        {
            var (c, r) = rng.Pick(tunnels);
            east[c, r] = Link.Tunnel;
        }
        else if (shafts.Count > 0)
        {
            var (c, r) = rng.Pick(shafts);
            shaft[c, r] = true;
        }
    }

    private void ExtraLinks()
    {
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                // Only empty east slots are rolled: below 0.5 Open, below 0.58 Gate, below 0.63
                // Tunnel when tunnels are allowed, otherwise None; without tunnels the 0.58–0.63
                // band also ends as None.
                if (c < cols - 1 && east[c, r] == Link.None)
                {
                    double roll = rng.NextDouble();
                    east[c, r] = roll < 0.5 ? Link.Open : roll < 0.58 ? Link.Gate
                        : TankAvailable && roll < 0.63 ? Link.Tunnel : Link.None;
                }
                // Each missing south link is added with a 22% chance, and from stage 2 it becomes
                // a shaft 30% of the time.
                if (r < rows - 1 && !south[c, r] && rng.Chance(0.22))
                {
                    south[c, r] = true;
                    shaft[c, r] = PlaneAvailable && rng.Chance(0.3);
                }
            }
        }
    }

    // Links unreachable rooms to reachable neighbours until every room can be
    // reached with gates counted as open; rooms that need a gate become vaults.
    private void ConnectStrays((int C, int R) start)
    {
        while (true)
        {
            // Reachability, with gates counted as open, is recomputed after every single new link.
            var seen = Reach(start, gates: true);
            var lost = new List<(int C, int R)>();
            for (int c = 0; c < cols; c++)
            {
                for (int r = 0; r < rows; r++)
                {
                    if (!seen[c, r])
                    {
                        lost.Add((c, r));
                    }
                }
            }
            if (lost.Count == 0)
            {
                break;
            }
            // Shuffling decides which lost room gets joined. The first one with a reached
            // neighbour takes one random link to it, and an east link added this way is Open or
            // Gate at even odds.
            rng.Shuffle(lost);
            bool joined = false;
            foreach (var (c, r) in lost)
            {
                var options = new List<Action>();
                if (c > 0 && seen[c - 1, r])
                {
                    options.Add(() => east[c - 1, r] = rng.Chance(0.5) ? Link.Gate : Link.Open);
                }
                if (c < cols - 1 && seen[c + 1, r])
                {
                    options.Add(() => east[c, r] = rng.Chance(0.5) ? Link.Gate : Link.Open);
                }
                if (r > 0 && seen[c, r - 1])
                {
                    options.Add(() => south[c, r - 1] = true);
                }
                if (r < rows - 1 && seen[c, r + 1])
                {
                    options.Add(() => south[c, r] = true);
                }
                if (options.Count > 0)
                {
                    rng.Pick(options)();
                    joined = true;
                    break;
                }
            }
            // Leaves the loop when no lost room borders a reached one.
            if (!joined)
            {
                break;
            }
        }
        // Vault marks rooms that can only be entered through some gate.
        var open = Reach(start, gates: false);
        foreach (var room in rooms)
        {
            room.Vault = !open[room.Col, room.Row];
        }
    }

    /// <summary>
    /// Breadth-first search over the cell graph from start: Open and Tunnel always pass, Gate
    /// passes only when gates is true, and south links pass in both directions.
    /// </summary>
    private bool[,] Reach((int C, int R) start, bool gates)
    {
        var seen = new bool[cols, rows];
        var queue = new Queue<(int C, int R)>();
        void Try(int nc, int nr, bool linked)
        {
            if (linked && !seen[nc, nr])
            {
                seen[nc, nr] = true; queue.Enqueue((nc, nr));
            }
        }
        bool Passable(Link link) => link is Link.Open or Link.Tunnel || gates && link == Link.Gate;
        queue.Enqueue(start);
        seen[start.C, start.R] = true;
        while (queue.Count > 0)
        {
            var (c, r) = queue.Dequeue();
            if (c < cols - 1) { Try(c + 1, r, Passable(east[c, r])); }
            if (c > 0) { Try(c - 1, r, Passable(east[c - 1, r])); }
            if (r < rows - 1) { Try(c, r + 1, south[c, r]); }
            if (r > 0) { Try(c, r - 1, south[c, r - 1]); }
        }
        return seen;
    }

    // Some south links between two wide rooms become two-row halls; the start,
    // the exit and the arena never take part in one.
    private void MakeHalls((int C, int R) start, (int C, int R) end)
    {
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows - 1; r++)
            {
                var upper = rooms[c, r]; var lower = rooms[c, r + 1];
                // Both rooms share a column and therefore a width. The pair qualifies only when
                // the upper room is not itself entered from above, neither room is already in a
                // hall or the arena, the link is not a shaft, and neither room is the start or the
                // end. Because the scan runs downward, a room that has just become a lower half
                // cannot become an upper half.
                bool ok = south[c, r] && !shaft[c, r] && upper.W >= 34 && !upper.Hall && !lower.Hall
                    && !upper.Arena && !lower.Arena
                    && !(r > 0 && south[c, r - 1])
                    && (c, r) != start && (c, r + 1) != start && (c, r) != end && (c, r + 1) != end;
                if (ok && rng.Chance(0.3))
                {
                    upper.Hall = lower.Hall = true;
                    // The lower room's ceiling moves up to the upper room's, so it spans both
                    // rows; BuildFloors then keeps only the balconies of the floor between them.
                    lower.Top = upper.Top;
                }
            }
        }
    }

    private List<(int X, int Width)> Balconies(int c, int r)
    {
        if (balconies.TryGetValue((c, r), out var value))
        {
            return value;
        }
        value = [];
        var here = rooms[c, r];
        // A balcony is at most 14 tiles wide and at most a third of the room, for example 12 in a
        // 36-wide room. One sits at each side that has an east link in this row, so every side
        // with a passage keeps a piece of floor.
        int width = Math.Min(14, here.W / 3);
        if (c > 0 && east[c - 1, r] != Link.None)
        {
            value.Add((here.X, width));
        }
        if (c < cols - 1 && east[c, r] != Link.None)
        {
            value.Add((here.Right - width, width));
        }
        balconies[(c, r)] = value;
        return value;
    }

    /// <summary>
    /// Builds the way up from the lower floor to each balcony of a hall: one balcony may get a
    /// staircase, and the rest get ledges.
    /// </summary>
    private void HallClimbs(int c, int r)
    {
        var upper = rooms[c, r]; var lower = rooms[c, r + 1];
        int height = lower.FloorTop - upper.FloorTop;
        bool climbed = false;
        foreach (var (x, width) in Balconies(c, r))
        {
            bool onLeft = x == upper.X;
            int from = onLeft ? x + width : x;
            int span = height * 2;
            // Stairs take two tiles across for each tile of rise and must stop 6 tiles short of
            // the far wall.
            bool fits = onLeft ? from + span <= lower.Right - 6 : from - span >= lower.X + 6;
            if (!climbed && fits && rng.Chance(0.6))
            {
                for (int i = 0; i < height; i++)
                {
                    int level = height - 1 - i;
                    // Step i is placed at row lower.FloorTop - 1 - i, so the highest step is next
                    // to the balcony edge and each lower step sits two tiles farther out.
                    int sx = onLeft ? from + 2 * level : from - 2 - 2 * level;
                    bp.Fill(sx, lower.FloorTop - 1 - i, 2, 2, Mat.Step, true);
                }
                lower.Busy.Add(onLeft ? (from - 2, from + span + 2) : (from - span - 2, from + 2));
                climbed = true;
                continue;
            }
            // Ledges are spaced LedgeRise apart, with the highest at least TopJump below the
            // balcony. Example: a rise of 20 gives count 2 and ledges 9 and 16 below the balcony.
            // A rise of 10 gives one ledge 9 down, which is within 3 of the floor and is skipped,
            // so that balcony gets none.
            int count = Math.Max(1, (int)Math.Ceiling((height - TopJump) / (double)LedgeRise));
            int top = Math.Max(upper.FloorTop + TopJump, lower.FloorTop - LedgeRise * count);
            for (int i = 0; i < count; i++)
            {
                int level = top + i * LedgeRise;
                if (level > lower.FloorTop - 3)
                {
                    break;
                }
                // Each lower ledge sits 6 tiles farther from the balcony and is clamped to stay
                // inside the room.
                int sx = onLeft ? from + 3 + 6 * i : from - MinClear - 6 * i;
                sx = Math.Clamp(sx, lower.X + 2, lower.Right - 10);
                bp.Fill(sx, level, 8, 1, Mat.Thin);
                lower.Busy.Add((sx - 2, sx + 10));
            }
        }
    }

    /// <summary>
    /// Merges the end room with the room above it, or with the room below when the end is on row 0,
    /// into one arena; the south link between them is dropped because no floor is painted between
    /// arena rooms.
    /// </summary>
    private void MakeArena((int C, int R) end)
    {
        var (c, row) = end;
        int upperRow = row > 0 ? row - 1 : row;
        var upper = rooms[c, upperRow]; var lower = rooms[c, upperRow + 1];
        south[c, upperRow] = false;
        upper.Arena = lower.Arena = true;
        lower.Top = upper.Top;
        // The lower room of the pair is the one recorded, so the exit and the arena furniture use
        // its floor.
        bp.ArenaRoom = lower;
    }

    private void BuildFloors()
    {
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                var room = rooms[c, r];
                // The bottom row fills solid from its floor down to the frame, covering any gap
                // left by an upward offset.
                if (r == rows - 1)
                {
                    if (room.FloorTop < bp.H - BottomBorder)
                    {
                        bp.Fill(room.X, room.FloorTop, room.W, bp.H - BottomBorder - room.FloorTop, Mat.Mass);
                    }
                    continue;
                }
                // No slab is painted between the two arena rooms, which leaves one tall space.
                if (room.Arena && rooms[c, r + 1].Arena)
                {
                    continue;
                }
                // A 2-thick floor is Beam and a 3-thick one is Mass.
                var material = thick[c, r] == 2 ? Mat.Beam : Mat.Mass;
                if (room.Hall && rooms[c, r + 1].Hall)
                {
                    foreach (var (x, width) in Balconies(c, r))
                    {
                        bp.Fill(x, room.FloorTop, width, thick[c, r], material);
                    }
                    continue;
                }
                bp.Fill(room.X, room.FloorTop, room.W, thick[c, r], material);
            }
        }
    }

    /// <summary>
    /// Paints the wall or passage between each pair of side-by-side rooms, plus the steps that
    /// bridge any difference in floor height.
    /// </summary>
    private void BuildBoundaries()
    {
        for (int c = 0; c < cols - 1; c++)
        {
            for (int r = 0; r < rows; r++)
            {
                Room a = rooms[c, r], b = rooms[c + 1, r];
                // top is the higher floor line (smaller y), floorBottom the lower one, and from
                // the higher of the two original ceilings.
                int top = Math.Min(a.FloorTop, b.FloorTop);
                int floorBottom = Math.Max(a.FloorTop, b.FloorTop);
                int from = Math.Min(a.WallTop, b.WallTop);
                var link = east[c, r];
                int gap = rng.Range(2, 4);
                // The wall is centred on the column boundary at b.X.
                int edge = b.X - gap / 2;
                // With no link, a solid wall runs from the ceiling to the lower floor, and 4 tiles
                // on each side are marked busy.
                if (link == Link.None)
                {
                    bp.Fill(edge, from, gap, floorBottom - from, Mat.Mass);
                    a.Busy.Add((edge - 4, b.X)); b.Busy.Add((b.X, edge + gap + 4));
                    continue;
                }
                if (link == Link.Gate)
                {
                    gap = 3;
                    edge = b.X - 1;
                    // A gate is a 3-wide wall. Its bottom 8 tiles above the higher floor, or fewer
                    // in a low room, are Shoot and the rest is Mass; below the higher floor it is
                    // solid down to the lower floor.
                    int stop = Math.Min(8, top - from);
                    bp.Fill(edge, from, gap, top - stop - from, Mat.Mass);
                    bp.Fill(edge, top - stop, gap, stop, Mat.Shoot);
                    if (floorBottom > top)
                    {
                        bp.Fill(edge, top, gap, floorBottom - top, Mat.Mass);
                    }
                }
                else if (link == Link.Tunnel)
                {
                    gap = rng.Range(4, 7);
                    edge = b.X - gap / 2;
                    // A tunnel wall leaves a TunnelHeight opening above the higher floor, and that
                    // opening is filled with Shoot 40% of the time.
                    bp.Fill(edge, from, gap, top - TunnelHeight - from, Mat.Mass);
                    if (rng.Chance(0.4))
                    {
                        bp.Fill(edge, top - TunnelHeight, gap, TunnelHeight, Mat.Shoot);
                    }
                    if (floorBottom > top)
                    {
                        bp.Fill(edge, top, gap, floorBottom - top, Mat.Mass);
                    }
                }
                else if (top - from >= 18 && rng.Chance(0.25))
                {
                    // An open link between rooms at least 18 tall sometimes gets a hanging wall
                    // that ends 9 tiles above the higher floor.
                    bp.Fill(edge, from, gap, top - 9 - from, Mat.Mass);
                }
                int rise = floorBottom - top;
                bool stepRight;
                // In every case stepRight means the left room's floor is lower, so the steps stand
                // in the left room and rise toward the right.
                switch (link)
                {
                    case Link.Gate:
                        stepRight = a.FloorTop > b.FloorTop;
                        break;
                    case Link.Tunnel:
                        stepRight = a.FloorTop > b.FloorTop;
                        break;
                    default:
                        stepRight = b.FloorTop < a.FloorTop;
                        break;
                }
                // Steps start at the wall face on the lower room's side for gates and tunnels, and
                // at the boundary b.X for open links.
                int peak = link is Link.Gate or Link.Tunnel ? (stepRight ? edge : edge + gap) : b.X;
                for (int i = 0; i < rise; i++)
                {
                    // Example: floors at 40 on the left and 36 on the right, with an open link,
                    // give rise 4 and steps at b.X-2, -4, -6 and -8 on rows 36 to 39; the top step
                    // is level with the right floor.
                    int sx = stepRight ? peak - 2 * i - 2 : peak + 2 * i;
                    bp.Fill(sx, top + i, 2, 2, Mat.Step, true);
                }
                // The stairs plus 4 tiles are marked busy in the lower room, and at least 4 tiles
                // next to the boundary are marked in both rooms.
                int climb = 2 * rise + 4;
                a.Busy.Add((Math.Min(a.Right - 4, stepRight ? peak - climb : a.Right), a.Right));
                b.Busy.Add((b.X, Math.Max(b.X + 4, stepRight ? b.X : peak + climb)));
            }
        }
    }

    private void BuildAscents()
    {
        for (int c = 0; c < cols; c++)
        {
            for (int r = 0; r < rows - 1; r++)
            {
                // Each south link is built once: hall pairs get HallClimbs, shafts get a hole, and
                // the rest get stairs or ledges.
                if (south[c, r] && rooms[c, r].Hall && rooms[c, r + 1].Hall)
                {
                    HallClimbs(c, r);
                }
                else if (south[c, r] && shaft[c, r])
                {
                    Shaft(rooms[c, r], rooms[c, r + 1], thick[c, r]);
                }
                else if (south[c, r])
                {
                    // A side of the lower room counts as walled when it is the map edge or has no
                    // east link in that row; stairs are only tried when at least one side is
                    // walled, and they are laid toward that side.
                    bool wallLeft = c == 0 || east[c - 1, r + 1] == Link.None;
                    bool wallRight = c == cols - 1 || east[c, r + 1] == Link.None;
                    Ascent(rooms[c, r], rooms[c, r + 1], thick[c, r], wallLeft, wallRight);
                }
            }
        }
    }

    private void Ascent(Room upper, Room lower, int floor, bool wallLeft, bool wallRight)
    {
        int rise = lower.FloorTop - upper.FloorTop;
        int lo = lower.X + 3, hi = lower.Right - 3;
        // Stairs need two tiles of width for each tile of rise, plus two, and are tried 60% of the
        // time; when they do not fit, ledges are used instead.
        if ((wallLeft || wallRight) && hi - lo >= 2 * rise + 2 && rng.Chance(0.6))
        {
            // Stairs go toward the right wall if only it is walled, toward the left if only it is,
            // and a coin decides when both are.
            if (TryStairs(upper, lower, rise, floor, lo, hi, wallRight && (!wallLeft || rng.Chance(0.5))))
            {
                return;
            }
        }
        Ledges(upper, lower, rise, floor, lo, hi);
    }

    private bool TryStairs(Room upper, Room lower, int rise, int floor, int lo, int hi, bool right)
    {
        int span = 2 * rise;
        // Tries six positions, starting flush with the chosen side and moving inward one tile at a
        // time; both rooms must be free over the stairs, the lower one with 2 extra tiles on each
        // side.
        for (int s = 0; s < 6; s++)
        {
            int sx = right ? hi - span - s : lo + s;
            if (lower.IsFree(sx - 2, sx + span + 2, 2) && upper.IsFree(sx, sx + span, 2))
            {
                for (int i = 0; i < rise; i++)
                {
                    // Going right, step i sits at sx + 2i, so the top step is at sx + span - 2,
                    // right under the hole.
                    int x = right ? sx + 2 * i : sx + span - 2 - 2 * i;
                    bp.Fill(x, lower.FloorTop - 1 - i, 2, 2, Mat.Step, true);
                }
                // The hole through the upper floor is 2 * min(rise, floor + 7) + 1 wide and ends
                // at the top of the stairs. Example: rise 12 with a 2-thick floor gives 19; rise 5
                // gives 11.
                int holeWidth = Math.Min(rise, 6 + floor + 1) * 2 + 1;
                int carve = right ? sx + span - holeWidth : sx;
                bp.Clear(carve, upper.FloorTop, holeWidth, floor);
                lower.Busy.Add((sx - 2, sx + span + 2));
                upper.Busy.Add((carve - 1, carve + holeWidth + 1));
                return true;
            }
        }
        return false;
    }

    private void Shaft(Room upper, Room lower, int floor)
    {
        // The hole is 12 wide and kept 6 tiles from each wall.
        int lo = lower.X + 6, hi = lower.Right - 6 - 12;
        int sx = -1;
        // Up to 20 random positions are tried, each needing free space in the upper room with 1
        // tile to spare and in the lower room with 6. Then a left-to-right scan checks only the
        // upper room, and as a last resort the leftmost position is used regardless.
        for (int i = 0; i < 20 && sx < 0; i++)
        {
            // Math.Max keeps the range valid when the room is too narrow for hi to reach lo.
            int x = rng.Range(lo, Math.Max(lo, hi));
            if (upper.IsFree(x - 1, x + 12 + 1, 0) && lower.IsFree(x - 6, x + 12 + 6, 0))
            {
                sx = x;
            }
        }
        for (int x = lo; x <= hi && sx < 0; x++)
        {
            if (upper.IsFree(x - 1, x + 12 + 1, 0))
            {
                sx = x;
            }
        }
        if (sx < 0)
        {
            sx = lo;
        }
        // Clears only the floor's thickness under the upper room.
        bp.Clear(sx, upper.FloorTop, 12, floor);
        upper.Busy.Add((sx - 1, sx + 12 + 1));
        lower.Busy.Add((sx - 8, sx + 12 + 8));
    }

    private void Ledges(Room upper, Room lower, int rise, int floor, int lo, int hi)
    {
        // Same ledge count and spacing as in HallClimbs. Example: a rise of 23 gives count 2 and
        // ledges 9 and 16 below the upper floor, the lower ledge 7 above the lower floor.
        int count = Math.Max(1, (int)Math.Ceiling((rise - TopJump) / (double)LedgeRise));
        int minX = lo + 4, maxX = Math.Max(minX, hi - 8 - 4);
        int sx = -1;
        // 14 random tries need 10 free tiles around the ledge column in the lower room. The scan
        // then relaxes that margin by 2 on each pass, and at -2 ignores the lower room, before
        // falling back to minX.
        for (int i = 0; i < 14 && sx < 0; i++)
        {
            int x = rng.Range(minX, maxX);
            if (lower.IsFree(x - 10, x + 8 + 10, 2) && upper.IsFree(x - 1, x + 8 + 1, 2))
            {
                sx = x;
            }
        }
        for (int m = 10; m >= -2 && sx < 0; m -= 2)
        {
            for (int x = minX; x <= maxX && sx < 0; x++)
            {
                if ((m < 0 || lower.IsFree(x - m, x + 8 + m, 0)) && upper.IsFree(x - 1, x + 8 + 1, 0))
                {
                    sx = x;
                }
            }
        }
        if (sx < 0)
        {
            sx = minX;
        }
        // An 8-wide hole is cut above the ledges; the first ledge, 10 wide at sx - 1, reaches one
        // tile past each side of it.
        bp.Clear(sx, upper.FloorTop, 8, floor);
        upper.Busy.Add((sx - 1, sx + 8 + 1));
        int top = Math.Max(upper.FloorTop + TopJump, lower.FloorTop - LedgeRise * count);
        bool left = rng.Chance(0.5);
        for (int i = 0; i < count; i++)
        {
            int level = top + i * LedgeRise;
            if (level > lower.FloorTop - 3)
            {
                break;
            }
            int width = 10, x = sx - 1;
            // Each later ledge sits 9 tiles left or right of the first, with the preferred side
            // alternating; it takes the other side only when the preferred spot is busy and the
            // other is free.
            if (i > 0)
            {
                int toward = Math.Clamp(sx - 1 + (left ? -9 : 9), lower.X + 2, lower.Right - 2 - width);
                int other = Math.Clamp(sx - 1 + (left ? 9 : -9), lower.X + 2, lower.Right - 2 - width);
                x = lower.IsFree(toward, toward + width, 1) || !lower.IsFree(other, other + width, 1)
                    ? toward : other;
            }
            x = Math.Clamp(x, lower.X + 2, lower.Right - 2 - width);
            bp.Fill(x, level, width, 1, Mat.Thin);
            lower.Busy.Add((x - 3, x + width + 3));
            left = !left;
        }
    }

    private void PlaceStartAndExit((int C, int R) start, (int C, int R) end)
    {
        var opener = rooms[start.C, start.R];
        // The start sits 3 tiles from the left wall of the start room and 6 above its floor, and
        // the room's first 14 tiles are marked busy.
        bp.StartX = opener.X + 3;
        bp.StartY = opener.FloorTop - 6;
        opener.Busy.Add((opener.X, opener.X + 14));

        // The exit goes to the arena when there is one, otherwise to the route's end room, 10
        // tiles from its right side.
        var closer = bp.ArenaRoom ?? rooms[end.C, end.R];
        bp.ExitX = closer.Right - 10;
        bp.ExitY = closer.FloorTop - 6;
        closer.Busy.Add((closer.Right - 14, closer.Right));
    }

    private void Furnish(Room room)
    {
        // Only the recorded arena room gets arena furniture; its partner gets nothing.
        if (room.Arena)
        {
            if (ReferenceEquals(room, bp.ArenaRoom))
            {
                int begin = bp.Parts.Count;
                FurnishArena(room);
                furnished[room] = (begin, bp.Parts.Count);
            }
            return;
        }
        if (room.Hall)
        {
            // In a hall pair only the lower room has Top raised above WallTop, so each hall is
            // furnished once.
            if (room.Top != room.WallTop)
            {
                int begin = bp.Parts.Count;
                FurnishHall(room);
                furnished[room] = (begin, bp.Parts.Count);
            }
            return;
        }
        (double Weight, Action<Room> Build)[] furniture =
        [
            (3, Platforms), (2, RaisedFloor), (2, StairsToGirder),
            (2, FloorBlock), (1.5, Hanger), (1, Partition), (1.4, Hazard)
        ];
        var weights = furniture.Select(f => f.Weight).ToList();
        // The drawn index is the piece count, from 0 to 3; the weight for 3 is zero unless the
        // room is wider than 44.
        int pieces = rng.Weighted(0.15, 0.35, 0.35, room.W > 44 ? 0.15 : 0);
        int first = bp.Parts.Count;
        for (int i = 0; i < pieces; i++)
        {
            // Builders may place nothing when no spot passes their checks, so a room can end up
            // with fewer pieces than drawn.
            furniture[rng.Weighted(weights)].Build(room);
        }
        // Recording the Parts range lets Unfurnish remove exactly these pieces later.
        furnished[room] = (first, bp.Parts.Count);
    }

    // Called when a room on the route is not reached: first removes the
    // furniture of both rooms, then opens a wall next to them.  Once every
    // route room is reached, the final room is unfurnished one time.
    // Returns false when nothing is left to try.
    public bool Repair(Func<Room, bool> reached)
    {
        // Only the first unreached route room is handled per call, with attempts counted per route
        // index: the first attempt removes the furniture of that room and its predecessor, the
        // second opens a wall, and any later one gives up.
        for (int i = 1; i < route.Count; i++)
        {
            var dest = rooms[route[i].C, route[i].R];
            if (reached(dest))
            {
                continue;
            }
            var source = rooms[route[i - 1].C, route[i - 1].R];
            int n = repairs.GetValueOrDefault(i);
            repairs[i] = n + 1;
            switch (n)
            {
                case 0:
                    Unfurnish(source);
                    Unfurnish(dest);
                    return true;
                case 1:
                    // A horizontal step opens the wall between the two rooms themselves.
                    if (source.Row == dest.Row)
                    {
                        OpenWall(Math.Min(source.Col, dest.Col), dest.Row);
                        return true;
                    }
                    else
                    {
                        // A vertical step first tries to open a wall from the unreached room to a
                        // reached side neighbour, then from the previous room to an unreached side
                        // neighbour.
                        foreach (int side in new[] { -1, 1 })
                        {
                            int c = dest.Col + side;
                            if (c >= 0 && c < cols && reached(rooms[c, dest.Row]))
                            {
                                OpenWall(Math.Min(c, dest.Col), dest.Row);
                                return true;
                            }
                        }
                        foreach (int side in new[] { -1, 1 })
                        {
                            int c = source.Col + side;
                            if (c >= 0 && c < cols && !reached(rooms[c, source.Row]))
                            {
                                OpenWall(Math.Min(c, source.Col), source.Row);
                                return true;
                            }
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }
        // Every route room was reached, so the final room is stripped once, tracked under key -1,
        // and the next call reports that nothing is left.
        var finalRoom = bp.ArenaRoom ?? rooms[route[^1].C, route[^1].R];
        if (!repairs.ContainsKey(-1))
        {
            repairs[-1] = 1;
            Unfurnish(finalRoom);
            return true;
        }
        return false;
    }

    private void Unfurnish(Room room)
    {
        if (!furnished.TryGetValue(room, out var range))
        {
            return;
        }
        // Scans every cell and turns the cells owned by this room's parts into air, resetting
        // their owner; a second call for the same room does nothing.
        for (int i = 0; i < bp.Cells.Length; i++)
        {
            int owner = bp.Owner[i];
            if (owner >= range.First && owner < range.End)
            {
                bp.Cells[i] = Mat.Air;
                bp.Owner[i] = 0;
            }
        }
        furnished.Remove(room);
    }

    private void OpenWall(int c, int r)
    {
        // Cuts a 6-wide slot centred on b.X from the higher Top down to the higher floor, adds
        // steps from the lower floor and records the link as Open.
        var a = rooms[c, r]; var b = rooms[c + 1, r];
        int top = Math.Min(a.FloorTop, b.FloorTop), bottom = Math.Max(a.FloorTop, b.FloorTop);
        int from = Math.Min(a.Top, b.Top);
        bp.Clear(b.X - 3, from, 6, top - from);
        bool right = a.FloorTop > b.FloorTop;
        for (int i = 0; i < bottom - top; i++)
        {
            // Example: floors at 40 on the left and 36 on the right put steps at b.X-5, -7, -9 and
            // -11 on rows 36 to 39, and the beam from b.X-3 to b.X-1 bridges the slot to the right
            // floor.
            int sx = right ? b.X - 3 - 2 * i - 2 : b.X + 3 + 2 * i;
            bp.Fill(sx, top + i, 2, 2, Mat.Step, true);
        }
        if (right)
        {
            bp.Fill(b.X - 3, top, 3, 2, Mat.Beam, true);
        }
        else
        {
            bp.Fill(b.X, top, 3, 2, Mat.Beam, true);
        }
        east[c, r] = Link.Open;
    }

    private int FreeSpot(Room room, int width, int margin = 2)
    {
        // Returns -1 when the room is too narrow to keep 4 tiles from each wall, or when 10 random
        // positions all overlap busy spans with the given margin.
        int lo = room.X + 4, hi = room.Right - 4 - width;
        if (hi < lo)
        {
            return -1;
        }
        for (int i = 0; i < 10; i++)
        {
            int x = rng.Range(lo, hi);
            if (room.IsFree(x - margin, x + width + margin, 2))
            {
                return x;
            }
        }
        return -1;
    }

    private void Platforms(Room room)
    {
        int rise = room.FloorTop - room.Top;
        int width = rng.Range(8, Math.Min(18, room.W - 12));
        int x = FreeSpot(room, width);
        if (x < 0)
        {
            return;
        }
        // Rooms less than 14 tall always get a thin ledge LedgeRise up; otherwise the ledge is
        // thin 40% of the time, and the rest get a 2-thick beam 8 up.
        bool thin = rise < 14 || rng.Chance(0.4);
        int y = room.FloorTop - (thin ? LedgeRise : 8);
        // Needs air over the platform's own rows and the 7 rows above it, one tile wider on each
        // side.
        if (!bp.AreaIs(x - 1, y - (TopJump - 2), width + 2, TopJump, Mat.Air))
        {
            return;
        }
        bp.Fill(x, y, width, thin ? 1 : 2, thin ? Mat.Thin : Mat.Beam);
        room.Busy.Add((x, x + width));
        // With 15 or more rows above, a second thin platform goes LedgeRise higher, overlapping
        // the first by 3 tiles on a random side.
        if (y - room.Top >= 15)
        {
            int w = rng.Range(6, 12);
            int x2 = rng.Chance(0.5) ? x - w + 3 : x + width - 3;
            int y2 = y - LedgeRise;
            if (x2 > room.X + 3 && x2 + w < room.Right - 3)
            {
                if (bp.AreaIs(x2 - 1, y2 - (TopJump - 2), w + 2, TopJump - 1, Mat.Air))
                {
                    bp.Fill(x2, y2, w, 1, Mat.Thin);
                }
            }
        }
    }

    private void RaisedFloor(Room room)
    {
        int rise = room.FloorTop - room.Top;
        // 30% of rooms at least 16 tall get a tall, narrow block and the rest a low, wide one; a
        // height below 2 means the room is too short, and nothing is built.
        bool wide = rise >= 16 && rng.Chance(0.3);
        int height = wide ? rng.Range(6, Math.Min(9, rise - 8)) : rng.Range(2, Math.Min(5, rise - 9));
        if (height < 2)
        {
            return;
        }
        int width = wide ? rng.Range(5, 9) : rng.Range(8, Math.Min(22, room.W - 14));
        // Steps go on the left 80% of the time, and the right side always gets them when the left
        // does not.
        bool left = rng.Chance(0.8);
        bool right = !left || rng.Chance(0.6);
        // The footprint is the block plus 2 tiles per unit of height for each stepped side.
        // Example: width 10 and height 3 with steps on both sides give 22.
        int slope = width + (left ? 2 * height : 0) + (right ? 2 * height : 0);
        int x = FreeSpot(room, slope, 3);
        if (x < 0 || !bp.AreaIs(x, room.FloorTop - height - (TopJump - 2), slope, height + TopJump - 2, Mat.Air))
        {
            return;
        }
        int capX = x + (left ? 2 * height : 0);
        bp.Fill(capX, room.FloorTop - height, width, height, Mat.Mass);
        // Each stepped side gets height - 1 steps, the highest one row below the block's top.
        for (int i = 0; i < height - 1; i++)
        {
            int y = room.FloorTop - height + 1 + i;
            if (left)
            {
                bp.Fill(capX - 2 * i - 2, y, 2, 2, Mat.Step, true);
            }
            if (right)
            {
                bp.Fill(capX + width + 2 * i, y, 2, 2, Mat.Step, true);
            }
        }
        room.Busy.Add((x, x + slope));
    }

    private void StairsToGirder(Room room)
    {
        int rise = room.FloorTop - room.Top;
        int height = rng.Range(4, Math.Min(7, rise - 8));
        if (height < 4)
        {
            return;
        }
        int width = rng.Range(6, 14);
        // The footprint is the stair run plus the deck. Example: height 4 and width 8 give 16,
        // with steps at x, x+2, x+4 and x+6 and the deck from x+8 when rising to the right.
        int depth = 2 * height + width;
        int x = FreeSpot(room, depth, 3);
        if (x < 0 || !bp.AreaIs(x, room.FloorTop - height - (TopJump - 2), depth, height + TopJump - 2, Mat.Air))
        {
            return;
        }
        bool toRight = rng.Chance(0.5);
        for (int i = 0; i < height; i++)
        {
            int stepX = toRight ? x + 2 * i : x + depth - 2 - 2 * i;
            bp.Fill(stepX, room.FloorTop - 1 - i, 2, 2, Mat.Step, true);
        }
        // The deck's top row is level with the highest step.
        int deckX = toRight ? x + 2 * height : x;
        bp.Fill(deckX, room.FloorTop - height, width, 2, Mat.Beam);
        room.Busy.Add((x, x + depth));
    }

    private void FloorBlock(Room room)
    {
        int width = rng.Range(3, 7);
        int height = rng.Range(2, 4);
        int x = FreeSpot(room, width, 4);
        if (x < 0 || !bp.AreaIs(x, room.FloorTop - height - (TopJump - 2), width, height + TopJump - 2, Mat.Air))
        {
            return;
        }
        // 35% of blocks are Shoot instead of Mass.
        bp.Fill(x, room.FloorTop - height, width, height, rng.Chance(0.35) ? Mat.Shoot : Mat.Mass);
        room.Busy.Add((x - 1, x + width + 1));
    }

    private void Hanger(Room room)
    {
        int gap = room.FloorTop - room.Top;
        if (gap < 12)
        {
            return;
        }
        int width = rng.Range(5, 12);
        int length = rng.Range(2, Math.Max(2, gap - 10));
        // The position is drawn directly instead of through FreeSpot, only the busy spans without
        // margin are checked, and the hanger is not added to Busy.
        int x = rng.Range(room.X + 4, room.Right - 4 - width);
        // The area from the ceiling down must be air for the hanger's length plus 8 rows, one tile
        // wider on each side.
        if (bp.AreaIs(x - 1, room.Top, width + 2, length + 8, Mat.Air) && room.IsFree(x, x + width, 0))
        {
            bp.Fill(x, room.Top, width, length, Mat.Mass);
        }
    }

    private void Partition(Room room)
    {
        int gap = room.FloorTop - room.Top;
        if (gap < 13)
        {
            return;
        }
        int width = rng.Range(2, 3);
        int x = FreeSpot(room, width, 6);
        // The whole column from ceiling to floor must be air, and the wall stops 8 rows above the
        // floor.
        if (x < 0 || !bp.AreaIs(x, room.Top, width, gap, Mat.Air))
        {
            return;
        }
        bp.Fill(x, room.Top, width, gap - 8, Mat.Mass);
    }

    private void Hazard(Room room)
    {
        var kinds = new List<Mat>();
        // Each hazard kind is allowed by how often the listed ids occur in the style's solid
        // tiles, summed through CountTiles; when no kind is allowed, no hazard is placed.
        if (CountTiles(76, 77, 78, 82, 83, 84) >= 15)
        {
            kinds.Add(Mat.Acid);
        }
        if (CountTiles(67, 68, 69, 70, 71, 72) >= 15)
        {
            kinds.Add(Mat.ConveyorRight);
            kinds.Add(Mat.ConveyorLeft);
        }
        if (CountTiles(59, 60, 61, 62, 63, 64, 65, 66) >= 40)
        {
            kinds.Add(Mat.Slide);
        }
        if (kinds.Count == 0)
        {
            return;
        }
        var material = rng.Pick(kinds);
        int width = material == Mat.Acid ? rng.Range(4, 7) : rng.Range(8, 16);
        // Slides need 5 extra tiles on each side.
        int shoulder = material == Mat.Slide ? 5 : 0;
        int x = FreeSpot(room, width, 3);
        // The floor row under the whole span must be one material and solid at x, with 7 rows of
        // air above it.
        if (x < 0 || !bp.AreaIs(x - shoulder, room.FloorTop - (TopJump - 2), width + 2 * shoulder, TopJump - 2, Mat.Air)
            || !bp.AreaIs(x - shoulder, room.FloorTop, width + 2 * shoulder, 1, bp.At(x, room.FloorTop))
            || !bp.Solid(x, room.FloorTop))
        {
            return;
        }
        // Acid is painted into the top two rows of the floor, and the other kinds into one.
        bp.Fill(x, room.FloorTop, width, material == Mat.Acid ? 2 : 1, material);
        room.Busy.Add((x - 1, x + width + 1));
    }

    private void FurnishHall(Room room)
    {
        // Aims for a random number of platforms with a try budget of four times the number still
        // wanted, so the budget shrinks with each success.
        for (int remaining = rng.Range(2, 4), tries = 0; remaining > 0 && tries < remaining * 4; tries++)
        {
            int width = rng.Range(6, 14);
            int x = rng.Range(room.X + 4, room.Right - 4 - width);
            // Platforms float at least 8 below the hall's ceiling and at least TopJump - 2 above
            // its floor, and a 15-row air box around each one keeps them apart.
            int y = rng.Range(room.Top + 8, room.FloorTop - TopJump + 2);
            if (room.IsFree(x - 2, x + width + 2, 0) && bp.AreaIs(x - 2, y - (TopJump - 2), width + 4, 15, Mat.Air))
            {
                bool thin = rng.Chance(0.5);
                bp.Fill(x, y, width, thin ? 1 : 2, thin ? Mat.Thin : Mat.Beam);
                remaining--;
            }
        }
    }

    private void FurnishArena(Room room)
    {
        // Places two thin ledges: one near the left wall LedgeRise above the floor, and one
        // LedgeRise higher that ends 13 tiles from the right wall.
        int y = room.FloorTop - LedgeRise;
        int width = Math.Min(10, room.W / 5);
        bp.Fill(room.X + 3, y, width, 1, Mat.Thin);
        bp.Fill(room.Right - 3 - width - 10, y - LedgeRise, width, 1, Mat.Thin);
    }

    /// <summary>
    /// Sums style.SolidTiles.Count over each id given.
    /// </summary>
    private int CountTiles(params int[] tiles) => tiles.Sum(t => style.SolidTiles.Count(t));

    /// <summary>
    /// Kind of passage through an east boundary: Reach treats Open and Tunnel as always passable
    /// and Gate only when asked, and BuildBoundaries paints each kind differently.
    /// </summary>
    private enum Link
    {
        None = 0,
        Open = 1,
        Gate = 2,
        Tunnel = 3,
    }
}
