using System.Collections.Generic;
using System.Linq;
using Thexder.Core.Game;

namespace Thexder.Feature.Procedural;

/// <summary>Puts the world on the map: pickups at the places the classic maps put them, the enemy mix at
/// the classic densities (scaled to the map's area), an energy cell near the exit, and the boss.</summary>
internal sealed class Populator
{
    /// <summary>
    /// A 320 × 68 map; a Large one (520 × 102 = 53,040 cells) is worth about 2.44 of these.
    /// </summary>
    private const double ClassicArea = 21_760; // a standard-size map
    private const int EnergyCell = 18;

    private readonly GenRequest req;
    private readonly WorldStyle style;
    private readonly ClassicLibrary lib;
    private readonly Blueprint bp;
    private readonly Walker walker;
    private readonly ProcRandom rng;
    private readonly LevelData data;

    // How many standard maps this one is worth, so a bigger world gets more of everything
    private double Area => bp.W * bp.H / ClassicArea;

    /// <summary>
    /// The order matters: bosses claim the arena first, and the exit's energy cell takes its spot
    /// before the ordinary pickups can. EnergyCellAtExit also sets extraCells, which the vaults
    /// filled from Pickups then use up.
    /// </summary>
    public void Apply()
    {
        if (req.Boss) Bosses();
        EnergyCellAtExit();
        Pickups();
        Enemies();
    }

    private readonly bool[] taken;
    private int extraCells;

    public Populator(GenRequest req, WorldStyle style, ClassicLibrary lib, Blueprint bp, Walker walker, ProcRandom rng, LevelData data)
    {
        this.req = req;
        this.style = style;
        this.lib = lib;
        this.bp = bp;
        this.walker = walker;
        this.rng = rng;
        this.data = data;
        // One flag per cell for space already given to something; the start and the exit are
        // reserved before anything else is placed.
        taken = new bool[bp.W * bp.H];
        // The start and the exit are spoken for
        Take(bp.StartX - 2, bp.StartY - 2, 8, 10);
        Take(bp.ExitX - 1, bp.ExitY - 1, 8, 8);
    }

    // --- the level ------------------------------------------------------------

    private bool Solid(int x, int y)
    {
        if (!bp.In(x, y)) return true;
        int index = (y * bp.W + x) * 4;
        // Off the map counts as solid, so the searches stop at the edges. A cell is solid only
        // when it has a rock tile and neither of the top two flag bits is set.
        return data.Cells[index] != 0 && (data.Cells[index + 3] & 192) == 0;
    }

    private bool Open(int x, int y, int w, int h)
    {
        for (int j = y; j < y + h; j++)
            for (int i = x; i < x + w; i++)
                if (!bp.In(i, j) || Solid(i, j) || taken[j * bp.W + i]) return false;
        return true;
    }

    /// <summary>
    /// Clipped to the map, so boxes that hang over an edge are fine.
    /// </summary>
    private void Take(int x, int y, int w, int h)
    {
        for (int j = System.Math.Max(0, y); j < System.Math.Min(bp.H, y + h); j++)
            for (int i = System.Math.Max(0, x); i < System.Math.Min(bp.W, x + w); i++)
                taken[j * bp.W + i] = true;
    }

    /// <summary>The weapons, energy, shields, controls and remotes, the way the classic maps scatter
    /// them; the energy cell stays out here — <see cref="EnergyCellAtExit"/> puts one by the exit.</summary>
    private void Pickups()
    {
        var stands = walker.Stands;
        if (stands.Count == 0) return;
        var wanted = new List<(int type, int amount)>();
        var items = lib.ItemsAt(req.World, req.Level, req.Difficulty).Where(i => i.Type != EnergyCell).ToList();
        // The lower difficulties carry a little more
        double density = Area * (req.Difficulty <= 1 ? 1.10 : 1.0);
        foreach (var item in items)
            for (int times = (int)density + (rng.NextDouble() < density - (int)density ? 1 : 0), n = 0; n < times; n++)
                wanted.Add((item.Type, item.Amount));
        // A short level never carries too little of what the ship is made of
        int floors = System.Math.Max(1, (int)System.Math.Round(Area));
        while (wanted.Count(p => p.type == ItemType.Charge) < 2 * floors) wanted.Add((ItemType.Charge, 25));
        while (wanted.Count(p => p.type == ItemType.Laser) < 2 * floors) wanted.Add((ItemType.Laser, 25));
        // Shuffled so the types that come last in the list aren't always the ones squeezed out
        // when space runs short.
        rng.Shuffle(wanted);

        foreach (var (type, amount) in wanted)
        {
            // Twenty random stands are tried per item; an item that fits none of them is dropped.
            for (int tries = 0; tries < 20; tries++)
            {
                var stand = stands[rng.Next(stands.Count)];
                if (System.Math.Abs(stand.X - bp.StartX) < 10 && System.Math.Abs(stand.Y - bp.StartY) < 8) continue; // not on top of the start
                if (TryPickup(stand.X + 1, stand.Y + 4, type, amount)) break;
            }
        }

        // A vault holds the stuff the maps keep hidden behind glass
        foreach (var room in bp.Rooms)
            if (room.Vault) StoreRoom(room);
    }

    private bool TryPickup(int x, int y, int type, int amount)
    {
        // Needs a clear 4 × 3 box around it, and ground two rows below at least one of its two
        // columns.
        if (!Open(x - 1, y - 1, 4, 3)) return false;
        if (!Solid(x, y + 2) && !Solid(x + 1, y + 2)) return false; // needs something to set on
        int index = (y * bp.W + x) * 4;
        // The type goes in the low six flag bits and the two top bits are kept. The amount goes in
        // the low seven bits of byte 1, capped at 127, keeping that byte's top bit.
        data.Cells[index + 3] = (byte)((data.Cells[index + 3] & 192) | (type & 63));
        data.Cells[index + 1] = (byte)((data.Cells[index + 1] & 128) | (System.Math.Min(amount, 127) & 127));
        // The 6 × 5 reservation keeps pickups apart from one another.
        Take(x - 2, y - 2, 6, 5);
        return true;
    }

    /// <summary>A level that holds energy cells gets one beside the exit; any more go into the vaults.</summary>
    private void EnergyCellAtExit()
    {
        int cells = lib.ItemsAt(req.World, req.Level, req.Difficulty).Count(i => i.Type == EnergyCell);
        // Set before the early return, so a level with no energy cells leaves 0 here.
        extraCells = System.Math.Max(0, cells - 1); // one goes by the exit
        if (cells == 0) return;
        int exitX = bp.ExitX, exitY = bp.ExitY;
        // Only the 400 stands nearest the exit are tried, by distance along x plus distance along
        // y; if none fits, no cell goes by the exit.
        foreach (var stand in walker.Stands.OrderBy(s => System.Math.Abs(s.X - exitX) + System.Math.Abs(s.Y - exitY)).Take(400))
            if (TryPickupNearExit(stand.X + 1, stand.Y + 4)) return;
    }

    private bool TryPickupNearExit(int x, int y)
    {
        bool free = false;
        if (bp.In(x, y) && taken[y * bp.W + x]) free = true;
        if (free || !Open(x, y, 2, 2)) return false;
        if (!Solid(x, y + 2) && !Solid(x + 1, y + 2)) return false;
        int index = (y * bp.W + x) * 4;
        data.Cells[index + 3] = (byte)((data.Cells[index + 3] & 192) | EnergyCell);
        data.Cells[index + 1] = (byte)((data.Cells[index + 1] & 128) | 1);
        Take(x - 2, y - 2, 6, 5);
        return true;
    }

    /// <summary>The classic vaults: a few of the ordinary prizes behind the glass walls.</summary>
    private void StoreRoom(Room room)
    {
        // What a vault holds, in the rooms the classic maps keep things in
        var items = lib.ItemsAt(req.World, req.Level, req.Difficulty)
            .Where(i => i.Type != EnergyCell && i.Type != ItemType.Laser).ToList();
        // One entry stands for all the extra cells; extraCells limits how many actually get
        // placed.
        if (extraCells > 0) items.Add(new ItemInstance(EnergyCell, 1, 0));
        if (items.Count == 0) return;
        // Two to four picks, both ends included.
        for (int k = rng.Range(2, 4), n = 0; n < k; n++)
        {
            var item = items[rng.Next(items.Count)];
            int type = item.Type, amount = item.Amount;
            if (type == EnergyCell)
            {
                if (extraCells == 0) continue;
                // Counted off before the tries, so a cell that finds no room is still used up.
                extraCells--;
            }
            for (int tries = 0; tries < 12; tries++)
            {
                int x = rng.Range(room.X + 3, room.Right - 5);
                if (TryPickup(x, room.FloorTop - 2, type, amount)) break;
            }
        }
    }

    // --- the enemies ------------------------------------------------------------

    private void Enemies()
    {
        var archetypes = lib.EnemiesAt(req.World, req.Level, req.Difficulty).ToList();
        if (archetypes.Count == 0) return;
        // A bigger world has room for more of them, and the later worlds get more crowded
        double counts = archetypes.Count * Area * (1 + 0.06 * System.Math.Max(0, req.Stage - 10));
        int amount = System.Math.Min((int)System.Math.Round(counts), 2000);
        // Enemies stay more than this many columns from the start; on a Small map that is 200 / 6
        // = 33.
        int nearStart = System.Math.Min(40, bp.W / 6);
        for (int n = 0; n < amount; n++)
        {
            // What the world lists goes in first, once each; after that by how common they are
            var (archetype, perch) = n < archetypes.Count * (int)System.Math.Max(1, System.Math.Floor(Area))
                ? archetypes[n % archetypes.Count]
                : archetypes[rng.Next(archetypes.Count)];
            var type = EnemyTypeTable.Build(archetype.Type, 8);
            // Placeholder or sizeless types are skipped, leaving one enemy fewer.
            if (type.IsPlaceholder || type.W <= 0 || type.H <= 0) continue;
            // An enemy that finds no spot in 30 tries is dropped.
            for (int tries = 0; tries < 30; tries++)
            {
                if (!FindSpot(perch, type.W, type.H, out int x, out int y)) continue;
                if (System.Math.Abs(x - bp.StartX) <= nearStart) continue;
                // A treader crosses no gaps, so it gets a floor it can walk the whole way along
                if (archetype.Mode == 7 && !PatrolFloorUnbroken(x, y, type.W, type.H)) continue;
                Add(archetype, x, y, type.W, type.H); break;
            }
        }
    }

    /// <summary>A floor is unbroken when there is ground under every cell it can walk to.</summary>
    private bool PatrolFloorUnbroken(int x, int y, int w, int h)
    {
        bool BoxClear(int bx) // can stand at bx..bx+w-1: nothing in the way at either edge
        {
            for (int j = 0; j < h; j++)
                if (Solid(bx, y + j) || Solid(bx + w - 1, y + j)) return false;
            return true;
        }
        bool floored = false;
        for (int i = 0; i < w; i++) floored |= Solid(x + i, y + h);
        // With no ground under it, it is in the air and needs no floor.
        if (!floored) return true; // it lands wherever it lands
        // Walked either way until it meets a wall, it must have floor under it all along
        int lo = x, hi = x;
        while (lo > 1 && BoxClear(lo - 1) && x - lo < 400) lo--;
        while (hi + w < bp.W - 1 && BoxClear(hi + 1) && hi - x < 400) hi++;
        for (int i = lo; i < hi + w; i++) if (!Solid(i, y + h)) return false;
        return true;
    }

    private void Add(EnemyRecord template, int x, int y, int w, int h)
    {
        var record = new EnemyRecord();
        record.CopyFrom(template);
        record.State = EnemyRecord.Alive;
        record.X = x;
        record.Y = y;
        record.W = w;
        record.H = h;
        record.DiffMask = 0;
        // Treaders start off in a random one of directions 1 and 2.
        if (record.Mode == 7) record.Dir = rng.Chance(0.5) ? 1 : 2;
        data.Enemies.Add(record);
        // Its box plus a one-cell margin is reserved at once, so later enemies can't overlap it.
        Take(x - 1, y - 1, w + 2, h + 2); // one at a time, so two don't overlap
    }

    /// <summary>A free spot for an enemy where it can stand (or cling, or hang).</summary>
    private bool FindSpot(Perch perch, int w, int h, out int x, out int y)
    {
        // A random box at least 3 cells in from the edges, with 4 rows left below it.
        x = rng.Range(3, bp.W - w - 3);
        y = rng.Range(3, bp.H - h - 4);
        switch (perch)
        {
            case Perch.Floor:
            {
                while (y + h < bp.H && !Solid(x, y + h) && !Solid(x + w - 1, y + h)) y++;
                int footing = 0;
                for (int i = 0; i < w; i++) footing += Solid(x + i, y + h) ? 1 : 0;
                // At least half of it stands on solid ground
                return footing * 2 >= w && Open(x, y, w, h);
            }
            case Perch.Ceiling:
            {
                while (y > 1 && !Solid(x, y - 1) && !Solid(x + w - 1, y - 1)) y--;
                int footing = 0;
                for (int i = 0; i < w; i++) footing += Solid(x + i, y - 1) ? 1 : 0;
                // A hanging enemy also needs 4 open rows below it.
                return footing * 2 >= w && Open(x, y, w, h) && Open(x, y + h, w, 4);
            }
            case Perch.Wall:
            {
                bool left = true, right = true;
                for (int j = 0; j < h; j++) { left &= Solid(x - 1, y + j); right &= Solid(x + w, y + j); }
                if (!left && !right) // shift along until there is a wall to cling to
                {
                    int step = rng.Chance(0.5) ? -1 : 1;
                    // It slides up to 20 cells one way, stopping where the next step would not be
                    // open.
                    for (int tries = 0; tries < 20 && Open(x + step, y, w, h); tries++) x += step;
                    left = right = true;
                    for (int j = 0; j < h; j++) { left &= Solid(x - 1, y + j); right &= Solid(x + w, y + j); }
                }
                return (left || right) && Open(x, y, w, h);
            }
            default:
                // It needs a one-cell margin clear all round, plus 3 rows of air below it.
                return Open(x - 1, y - 1, w + 2, h + 2) && Open(x, y + h, w, 3); // clear air beneath it
        }
    }

    // --- the bosses ------------------------------------------------------------

    /// <summary>The arena's bosses: the walkers stand in a row on its floor, the rest hang in its upper part.</summary>
    private void Bosses()
    {
        var room = bp.ArenaRoom;
        if (room == null || style.Bosses.Count == 0) return;
        int next = room.X + 6;
        foreach (var template in style.Bosses)
        {
            var type = EnemyTypeTable.Build(template.Type, 8);
            int w = System.Math.Max(1, type.W), h = System.Math.Max(1, type.H);
            int x, y;
            // A nonzero mode, or type 38 or 27, stands on the floor; anything else hangs.
            if (type.Mode != 0 || template.Type == 38 || template.Type == 27)
            {
                // The standing bosses line up from 6 cells in, 3 cells apart. Any that would end
                // up within 12 cells of the right wall are pulled back, so they can overlap.
                x = System.Math.Min(next, room.Right - w - 12);
                y = room.FloorTop - h; // stands on the floor
                next += w + 3;
            }
            else { x = room.X + (room.W - w) / 2; y = room.Top + (room.FloorTop - room.Top - h) / 3; } // hangs in the upper part
            x = System.Math.Clamp(x, room.X, System.Math.Max(room.X, room.Right - w));
            y = System.Math.Clamp(y, room.Top, room.FloorTop - h);
            // The rock under the box is removed too, except in cells whose top flag bit is set.
            bp.Clear(x, y, w, h); // it comes out fighting, not buried
            for (int j = y; j < y + h; j++)
                for (int i = x; i < x + w; i++)
                {
                    int index = (j * bp.W + i) * 4;
                    if ((data.Cells[index + 3] & 128) == 0) data.Cells[index] = 0;
                }
            var record = new EnemyRecord();
            record.CopyFrom(template);
            record.X = x;
            record.Y = y;
            record.DiffMask = 0;
            data.Enemies.Add(record);
            // The 2-cell margin keeps ordinary enemies and pickups away from the boss.
            Take(x - 2, y - 2, w + 4, h + 4);
        }
    }
}
