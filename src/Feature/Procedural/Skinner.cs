namespace Thexder.Feature.Procedural;

/// <summary>
/// Picks tiles for <see cref="Blueprint"/>.
/// </summary>
internal sealed class Skinner(Blueprint bp, WorldStyle style, ClassicLibrary lib, ProcRandom rng)
{
    /// <summary>
    /// What a solid interior may be filled with.
    /// </summary>
    private static readonly HashSet<int> FillTiles = [2, 14, 246, 234, 240, 3, 4, 1];

    /// <summary>
    /// What a plate's outside edge may be topped with.
    /// </summary>
    private static readonly HashSet<int> TopTiles = [8, 11, 23, 2, 14];

    /// <summary>
    /// What rings a tunnel.
    /// </summary>
    private static readonly HashSet<int> ThinTiles = [11, 8, 20, 17];

    /// <summary>
    /// Writes a tile for every solid cell of the blueprint into <paramref name="cells"/>.
    /// </summary>
    public void Apply(byte[] cells)
    {
		// Drawn once under part key -1, so every step cell in the map shares this top and the band
		// below it.
		int top = PickTop(-1);
		int bottom = BottomFor(top);

		// Tile 138 wins whenever the style lists it at all, and also when the style has no shoot
		// odds; otherwise the style's most common shoot tile is used.
		int shootTop = style.ShootTiles.IsEmpty ? 138 : style.ShootTiles.Count(138) > 0 ? 138 : style.ShootTiles.Top(138);

		for (int y = 0; y < bp.H; y++)
		for (int x = 0; x < bp.W; x++)
		{
			// Each cell takes four bytes: byte 0 is the tile, and byte 2 holds the shoot bit.
			int i = y * bp.W + x;
			Mat mat = bp.Cells[i];
			if (mat == Mat.Air)
				continue;

			Part part = bp.Parts[bp.Owner[i]];

			int tile;
			switch (mat)
			{
				case Mat.Beam:
					tile = BeamTile(part, x, y);
					break;
				case Mat.Thin:
					tile = ThinTile(part, x, y);
					break;
				case Mat.Step:
					{
						// Alternating cells get the two different blocks.
						bool hi = (y - part.Y & 1) == 0;
						bool left = (x - part.X & 1) == 0;
						// Parity counts from the part's corner, because & binds looser than -.
						// With part.Y = 4, rows 4 and 6 take the top and row 5 takes the band.
						int run = hi ? top : bottom;
						tile = left ? Cap(style.LeftCap, run, run) : Cap(style.RightCap, run, run);
						break;
					}
				case Mat.Shoot:
					tile = shootTop;
					// Shoot bit on every cell.
					cells[i * 4 + 2] |= 0x80;
					break;
				case Mat.Acid:
					// The surface row uses 76–78 and deeper rows use 82–84, cycling with x; at x =
					// 7 that gives 77 or 83.
					tile = (y == part.Y ? 76 : 82) + (x % 3);
					break;
				case Mat.ConveyorLeft:
				case Mat.ConveyorRight:
					{
						int run = mat == Mat.ConveyorRight ? 67 : 70;
						// The left end takes run, the right end run + 2 and the middle run + 1. A
						// single-cell conveyor counts as a left end.
						tile = bp.At(x - 1, y) != mat ? run : bp.At(x + 1, y) != mat ? run + 2 : run + 1;
						break;
					}
				case Mat.Slide:
					// Same end and middle rule: 59 at the left end, 66 at the right end, 62
					// between.
					tile = bp.At(x - 1, y) != mat ? 59 : bp.At(x + 1, y) != mat ? 66 : 62;
					break;
				default:
					tile = MassTile(part, x, y);
					break;
			}

			// Only the tile byte is written; the other bytes keep what the caller put there, apart
			// from the shoot bit.
			cells[i * 4] = (byte)tile;
		}
    }

    private int ShapeAt(int x, int y) => ClassicLibrary.ShapeOf(bp.Solid, x, y);

    /// <summary>
    /// An empty style entry falls back to the library's global odds for that shape.
    /// </summary>
    private TileOdds Odds(int shape) =>
        style.Shape[shape].IsEmpty ? lib.GlobalShape[shape] : style.Shape[shape];

    /// <summary>
    /// Memoised per (part, role), so a part draws each of these once.
    /// Roles: 100=a part's top, 101=its band below, 102=a tunnel ring, 200=solid fill, 201=second
    /// fill, 1000+=a row of fill, shape values=other shape groups.
    /// </summary>
    private readonly Dictionary<(int part, int role), int> chosen = [];

    /// <summary>
    /// Runs choose only on the first call for a key, so how many random draws are made depends on
    /// the order cells are visited.
    /// </summary>
    private int Once(int part, int role, Func<int> choose)
        => chosen.TryGetValue((part, role), out int t) ? t : chosen[(part, role)] = choose();

    /// <summary>
    /// Draws from the treatment's odds, but only among tiles in <paramref name="allowed"/>.
    /// </summary>
    private int PickFrom(TileOdds odds, HashSet<int> allowed, int fallback)
    {
        TileOdds filtered = new();
        foreach (int t in allowed)
        {
            int count = odds.Count(t);
            if (count > 0)
                filtered.Add(t, count);
        }
        // When none of the allowed tiles appear in the odds, the fallback is returned without a
        // draw.
        return filtered.IsEmpty ? fallback : filtered.Pick(rng, fallback);
    }

    private static int Top(TileOdds odds, HashSet<int> allowed, int fallback)
    {
        int best = fallback, seen = 0;
        // Ascending order and a strict > make ties go to the lower tile number. If no allowed tile
        // is counted, the fallback is kept.
        foreach (int t in allowed.OrderBy(t => t))
        {
            if (odds.Count(t) > seen)
            {
                seen = odds.Count(t);
                best = t;
            }
        }
        return best;
    }

    /// <summary>
    /// What each part's outside edge is topped with — one tile for the whole plate.
    /// </summary>
    private int PickTop(int part)
        => Once(part, 100, () => PickFrom(Odds(7), TopTiles, 8));

    private int BottomFor(int top)
    {
        return style.Below.TryGetValue(top, out TileOdds? below) && !below.IsEmpty ? below.Top(20) : Odds(13).Top(20);
    }

    private static int Cap(Dictionary<int, TileOdds> caps, int run, int fallback)
        => caps.TryGetValue(run, out TileOdds? odds) && !odds.IsEmpty ? odds.Top(fallback) : fallback;

    private int BeamTile(Part part, int x, int y)
    {
		int top = PickTop(part.Id);
		int under = Once(part.Id, 101, () => BottomFor(top));

		// The part's first row, and any cell with air directly above, show the top; all other
		// cells show the band.
		int band = (y == part.Y || bp.At(x, y - 1) == Mat.Air) ? top : under;
		bool leftOpen = !bp.Solid(x - 1, y), rightOpen = !bp.Solid(x + 1, y);
		// A cap is used only when exactly one side is open. Open on both sides or closed on both
		// keeps the plain tile.
		return leftOpen && !rightOpen
			? Cap(style.LeftCap, band, band)
			: rightOpen && !leftOpen ? Cap(style.RightCap, band, band) : band;
    }

    private int ThinTile(Part part, int x, int y)
    {
        int ring = Once(part.Id, 102, () => PickFrom(Odds(5), ThinTiles, 11));
        bool leftOpen = !bp.Solid(x - 1, y), rightOpen = !bp.Solid(x + 1, y);
        return leftOpen && !rightOpen
            ? Cap(style.LeftCap, ring, ring)
            : rightOpen && !leftOpen ? Cap(style.RightCap, ring, ring) : ring;
    }

    private int MassTile(Part part, int x, int y)
    {
        int shape = ShapeAt(x, y);
        if (shape == 15)
        {
            // Above 400 cells (a 21 × 20 part, but not 20 × 20), fill is the most common tile and
            // skin equals fill, so the body is a single tile.
            bool big = part.W * part.H > 400;
            int fill = Once(part.Id, 200, () => big
                ? Top(Odds(15), FillTiles, 14)
                : PickFrom(Odds(15), FillTiles, 14));
            int skin = Once(part.Id, 201, () => big
                ? fill
                : PickFrom(Odds(15), FillTiles, fill));

            // Uniform bodies: each row of a mass is drawn whole, with one of at most two tiles.
            return Once(part.Id, 1000 + y, () => rng.Chance(0.25) ? skin : fill);
        }

        if (shape == 7)
            return PickTop(part.Id);

        if (shape == 13)
            return Once(part.Id, 101, () => BottomFor(PickTop(part.Id)));

        if (shape == 6)
            return Cap(style.LeftCap, PickTop(part.Id), Odds(shape).Top(22));

        if (shape == 3)
            return Cap(style.RightCap, PickTop(part.Id), Odds(shape).Top(24));

        int band = Once(part.Id, 101, () => BottomFor(PickTop(part.Id)));

        if (shape == 12)
            return Cap(style.LeftCap, band, Odds(shape).Top(19));

        if (shape == 9)
            return Cap(style.RightCap, band, Odds(shape).Top(21));

        // Memoised per shape, so every cell of one shape within a part gets the same tile.
        return Once(part.Id, shape, () => Odds(shape).Pick(rng, 14));
    }
}
