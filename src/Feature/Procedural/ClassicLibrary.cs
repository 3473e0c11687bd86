/*
 * Reads the ten classic worlds' level files and boils them down into per-world statistics and
 * reusable records for procedural generation: tile placement odds, enemy rosters and templates,
 * authored enemy and pick-up lists, perch habits and item rates. For hands out one shared library
 * per data directory, building it through Build on first use or when the directory changes. Build
 * walks levels 1–5 of each world, feeding map cells to LearnTiles and enemy records to PerchOf. It
 * then reduces the counts into averages and majority votes. The lookup methods read those tables,
 * falling back from a world's own data to data from any world.
 */
using Thexder.Core.Assets;
using Thexder.Core.Game;

namespace Thexder.Feature.Procedural;

internal sealed class ClassicLibrary
{
    /// <summary>
    /// Guards the single cached library and the directory it was built from, so concurrent callers
    /// never build or swap it at the same time.
    /// </summary>
    private static readonly object Gate = new();
    private static string cachedDir = "";
    private static ClassicLibrary? cached;

    /// <summary>
    /// Private so that instances only come from Build via For.
    /// </summary>
    private ClassicLibrary()
    {
    }

    public WorldStyle[] Worlds { get; } = new WorldStyle[11];          // index 1..10
    /// <summary>
    /// First live record of each enemy type seen in each world; AnyTemplate keeps the first one
    /// seen across all worlds.
    /// </summary>
    public Dictionary<(int World, int Type), EnemyRecord> Templates { get; } = [];
    public Dictionary<int, EnemyRecord> AnyTemplate { get; } = [];
    /// <summary>
    /// Majority perch per enemy type, voted over every world.
    /// </summary>
    public Dictionary<int, Perch> Perches { get; } = [];
    /// <summary>
    /// Non-boss enemy records from every classic level in the world, with their authored perch, plus a
    /// per-type roll-up across all worlds.
    /// </summary>
    public Dictionary<(int World, int Type), List<(EnemyRecord Rec, Perch Perch)>> Instances { get; } = [];
    public Dictionary<int, List<(EnemyRecord Rec, Perch Perch)>> AnyInstances { get; } = [];
    /// <summary>
    /// Every non-boss enemy body in one authored level, keyed by (world, level).
    /// </summary>
    public Dictionary<(int World, int Level), List<(EnemyRecord Rec, Perch Perch)>> LevelEnemies { get; } = [];
    /// <summary>Every pick-up of one authored level, keyed by (world, level).</summary>
    public Dictionary<(int World, int Level), List<ItemInstance>> LevelItems { get; } = [];
    /// <summary>How often each tile part appears in every level, whatever the world.</summary>
    public TileOdds[] GlobalShape { get; } = [.. Enumerable.Range(0, 16).Select(_ => new TileOdds())];

    /// <summary>
    /// Treats any nonzero tile as visible unless its flag byte (fourth of the four bytes per cell)
    /// has 0x80 set, which marks background. Cells off the map count as visible, so edge tiles read
    /// as enclosed.
    /// </summary>
    private static bool Visible(byte[] cells, int x, int y)
    {
        if (x < 0 || y < 0 || x >= LevelFile.MapWidth || y >= LevelFile.MapHeight)
        {
            return true;
        }

        int off = (y * LevelFile.MapWidth + x) * 4;
        return cells[off] != 0 && (cells[off + 3] & 0x80) == 0;
    }

    /// <summary>
    /// Like Visible, but a tile with flag 0x40 also counts as passable. Off-map cells are solid, so
    /// enemies at the map edge still get a perch.
    /// </summary>
    private static bool Solid(byte[] cells, int x, int y)
    {
        if (x < 0 || y < 0 || x >= LevelFile.MapWidth || y >= LevelFile.MapHeight)
        {
            return true;
        }

        int off = (y * LevelFile.MapWidth + x) * 4;
        return cells[off] != 0 && (cells[off + 3] & (0x80 | 0x40)) == 0;
    }

    /// <summary>
    /// Packs the four neighbours into a 0–15 mask: up 8, right 4, down 2, left 1. For example,
    /// solid above and to the left gives 9; 7 is an open top with the other three sides filled.
    /// </summary>
    public static int ShapeOf(Func<int, int, bool> solid, int x, int y) =>
        (solid(x, y - 1) ? 8 : 0) | (solid(x + 1, y) ? 4 : 0) | (solid(x, y + 1) ? 2 : 0) | (solid(x - 1, y) ? 1 : 0);

    /// <summary>
    /// Everything one level plate says about a world's look: which tiles live where,
    /// keyed by the part's visible neighbours.
    /// </summary>
    private static void LearnTiles(WorldStyle style, TileOdds[] global, byte[] cells)
    {
        const int w = LevelFile.MapWidth;
        const int h = LevelFile.MapHeight;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int off = (y * w + x) * 4;
                int tile = cells[off];
                if (tile == 0)
                {
                    continue;
                }

                // Background tiles only feed BackgroundTiles and never the solid or shape
                // statistics.
                if ((cells[off + 3] & 0x80) != 0)
                {
                    style.BackgroundTiles.Add(tile, 1);
                    continue;
                }

                if ((cells[off + 3] & 0x40) == 0)
                {
                    style.SolidTiles.Add(tile, 1);
                }

                if ((cells[off + 2] & 0x80) != 0)
                {
                    style.ShootTiles.Add(tile, 1);
                }

                // Only structure tiles without the shoot flag (0x80 in the third byte) go into the
                // shape tables.
                if (!StructureTiles.Contains(tile) || (cells[off + 2] & 0x80) != 0)
                {
                    continue;
                }

                int shape = ShapeOf((cx, cy) => Visible(cells, cx, cy), x, y);
                style.Shape[shape].Add(tile, 1);
                global[shape].Add(tile, 1);
                // A top surface (shape 7) whose lower neighbour has an open bottom (shape 13) is a
                // one-cell-thick deck. The tile under it, at one map row (w * 4 bytes) further on,
                // is recorded as what follows this tile.
                if (shape == 7 && y + 1 < h && ShapeOf((cx, cy) => Visible(cells, cx, cy), x, y + 1) == 13)
                {
                    Odds(style.Below, tile).Add(cells[off + w * 4], 1);
                }

                // Neighbour on the right but not on the left marks a left end; its tile is counted
                // under the right neighbour's tile. The next test mirrors this for right ends.
                if ((shape & 5) == 4 && x + 1 < w)
                {
                    Odds(style.LeftCap, cells[off + 4]).Add(tile, 1);
                }

                if ((shape & 5) == 1 && x > 0)
                {
                    Odds(style.RightCap, cells[off - 4]).Add(tile, 1);
                }
            }
        }
    }

    /// <summary>
    /// Returns the odds for the key, creating and storing an empty one the first time.
    /// </summary>
    private static TileOdds Odds(Dictionary<int, TileOdds> map, int key) =>
        map.TryGetValue(key, out TileOdds? value) ? value : map[key] = new TileOdds();

    private static readonly HashSet<int> StructureTiles =
    [
        1, 2, 3, 4, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 234, 240, 246
    ];

    /// <summary>Where an enemy clings: ground under it, else a ceiling, else a side wall, else the air.</summary>
    private static Perch PerchOf(byte[] cells, EnemyRecord t)
    {
        // The row just below the body (Y + H), the row just above it and the columns on either
        // side are scanned. The first solid side wins in the order floor, ceiling, wall.
        bool floor = false, ceiling = false, wall = false;
        for (int dx = 0; dx < t.W; dx++)
        {
            floor |= Solid(cells, t.X + dx, t.Y + t.H);
            ceiling |= Solid(cells, t.X + dx, t.Y - 1);
        }

        for (int dy = 0; dy < t.H; dy++)
        {
            wall |= Solid(cells, t.X - 1, t.Y + dy) || Solid(cells, t.X + t.W, t.Y + dy);
        }

        if (floor)
        {
            return Perch.Floor;
        }

        return ceiling ? Perch.Ceiling : wall ? Perch.Wall : Perch.Air;
    }

    public static ClassicLibrary For(string dataDirectory)
    {
        lock (Gate)
        {
            // Directory names compare case-insensitively; any other directory replaces the cache,
            // so callers share one instance until the directory changes.
            if (cached is null || !string.Equals(cachedDir, dataDirectory, StringComparison.OrdinalIgnoreCase))
            {
                cached = Build(dataDirectory);
                cachedDir = dataDirectory;
            }

            return cached;
        }
    }

    private static ClassicLibrary Build(string dataDirectory)
    {
        var lib = new ClassicLibrary();
        var perchVotes = new Dictionary<int, int[]>();
        for (int world = 1; world <= 10; world++)
        {
            var style = new WorldStyle { World = world };
            lib.Worlds[world] = style;
            int spawned = 0;
            int platforms = 0;
            var items = new Dictionary<int, int>();                    // classic type -> places seen in this world
            // per-item: amount value -> places, for the most common amount as each world's roll
            var itemAmounts = new Dictionary<int, Dictionary<int, int>>();

            for (int level = 1; level <= 5; level++)
            {
                string path = Path.Combine(dataDirectory, LevelFile.FileName(world, level));
                if (!File.Exists(path))
                {
                    continue;
                }

                LevelFile file = LevelFile.Load(path);
                var header = new LevelHeader();
                header.Load(file.Header);
                // Overwritten by each level found, so the last loaded level decides the tile
                // sheet.
                style.TileSheet = header.TileSheet;
                style.Backgrounds[level - 1] = header.Background;
                if (level == 1)
                {
                    style.PlayerRecord = [.. file.Thexder];
                }

                byte[] cells = file.Cells;
                LearnTiles(style, lib.GlobalShape, cells);
                var enemies = EnemyRecord.ReadArray(file.Enemies, LevelFile.EnemyCount);

                // Created even for levels with no enemies or items, so lookups by (world, level)
                // find an empty list for every existing file.
                var levelBodies = lib.LevelEnemies[(world, level)] = [];
                var levelItems = lib.LevelItems[(world, level)] = [];
                EnemyRecord? boss = null;
                for (int s = 1; s < enemies.Length; s++)   // slot 0 is the player
                {
                    EnemyRecord t = enemies[s];
                    // Skips dead or freed slots and types outside EnemyTypeTable.
                    if (t.State != EnemyRecord.Alive || t.Type >= EnemyTypeTable.Count)
                    {
                        continue;
                    }

                    if (EnemyTypeTable.IsBossType(t.Type))
                    {
                        if (level == 5)                         // all bosses live on level 5
                        {
                            var copy = new EnemyRecord();
                            copy.CopyFrom(t);
                            // The first boss on level 5 is the anchor for the whole boss group.
                            boss ??= copy;
                            style.Bosses.Add(copy);
                        }

                        continue;
                    }

                    spawned++;
                    style.Roster[t.Type] = style.Roster.GetValueOrDefault(t.Type) + 1;
                    if (!lib.Templates.ContainsKey((world, t.Type)))
                    {
                        var copy = new EnemyRecord();
                        copy.CopyFrom(t);
                        lib.Templates[(world, t.Type)] = copy;
                        lib.AnyTemplate.TryAdd(t.Type, copy);
                    }

                    Perch perch = PerchOf(cells, t);
                    int[] votes = perchVotes.TryGetValue(t.Type, out int[]? v) ? v : perchVotes[t.Type] = new int[4];
                    votes[(int)perch]++;
                    // One copy is shared by Instances, AnyInstances and LevelEnemies.
                    var instance = new EnemyRecord();
                    instance.CopyFrom(t);
                    List<(EnemyRecord, Perch)> list = lib.Instances.TryGetValue((world, t.Type), out List<(EnemyRecord, Perch)>? listed) ? listed : lib.Instances[(world, t.Type)] = [];
                    list.Add((instance, perch));
                    List<(EnemyRecord, Perch)> all = lib.AnyInstances.TryGetValue(t.Type, out List<(EnemyRecord, Perch)>? any) ? any : lib.AnyInstances[t.Type] = [];
                    all.Add((instance, perch));
                    levelBodies.Add((instance, perch));
                }

                if (boss is not null)
                {
                    // Shifts every boss so that it is relative to the anchor boss. For example,
                    // bosses at (40,12) and (44,12) become (0,0) and (4,0).
                    int ox = boss.X, oy = boss.Y;
                    foreach (EnemyRecord t in style.Bosses)
                    {
                        t.X -= ox;
                        t.Y -= oy;
                    }
                }

                EnemyRecord[] plates = EnemyRecord.ReadArray(file.Platforms, LevelFile.PlatformCount);
                for (int p = 0; p < plates.Length; p++)
                {
                    EnemyRecord t = plates[p];
                    if (t.State == EnemyRecord.Free)
                    {
                        continue;
                    }

                    platforms++;
                    // Only the first non-free platform in any world becomes the template.
                    if (lib.PlatformTemplate is null)
                    {
                        lib.PlatformTemplate = new EnemyRecord();
                        lib.PlatformTemplate.CopyFrom(t);
                    }
                }

                for (int o = 0; o < LevelFile.ObjectCount; o++)
                {
                    var rec = new LevelObject();
                    rec.Read(file.Objects.AsSpan(o * LevelFile.ObjectRecordSize, LevelFile.ObjectRecordSize));
                    if (rec.Kind != LevelObject.KindPickup || rec.Type is ItemType.Transporter or ItemType.PlatformSwitch)
                    {
                        continue;
                    }

                    items[rec.Type] = items.GetValueOrDefault(rec.Type) + 1;
                    // The instance amount is raised to at least 1, but the raw amount is what gets
                    // counted below.
                    levelItems.Add(new ItemInstance(rec.Type, Math.Max(1, rec.Amount), rec.DiffMask));
                    Dictionary<int, int> amounts = itemAmounts.TryGetValue(rec.Type, out Dictionary<int, int>? have) ? have : itemAmounts[rec.Type] = [];
                    amounts[rec.Amount] = amounts.GetValueOrDefault(rec.Amount) + 1;
                }
            }

            // Divides by five even when some level files are missing, so absent levels pull the
            // averages down.
            style.EnemiesPerLevel = spawned / 5.0;
            style.PlatformsPerLevel = platforms / 5.0;
            foreach (KeyValuePair<int, int> item in items)
            {
                // Rate is places per level. The amount is the most common raw amount, with ties
                // going to the smaller one, floored at 1. For example, counts {0:3, 10:3} pick 0,
                // which becomes 1.
                style.Items[item.Key] = (item.Value / 5.0, Math.Max(1, itemAmounts[item.Key].OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key));
            }
        }

        foreach ((int key, int[] votes) in perchVotes)
        {
            int best = 0;
            // Strict greater-than means ties go to the lower perch value. For example, votes
            // [2,5,5,0] give index 1.
            for (int p = 1; p < 4; p++)
            {
                if (votes[p] > votes[best])
                {
                    best = p;
                }
            }

            lib.Perches[key] = (Perch)best;
        }

        return lib;
    }

    /// <summary>
    /// Falls back to the first record of that type from any world, or the default when no world had
    /// the type.
    /// </summary>
    public EnemyRecord Template(int world, int type) =>
        Templates.TryGetValue((world, type), out EnemyRecord? value) ? value : AnyTemplate.GetValueOrDefault(type);

    public List<(EnemyRecord Rec, Perch Perch)> InstancesOf(int world, int type) =>
        Instances.TryGetValue((world, type), out List<(EnemyRecord, Perch)>? list) ? list : AnyInstances.GetValueOrDefault(type);

    /// <summary>
    /// The authored bodies of one classic level, difficulty-masked.
    /// </summary>
    public IEnumerable<(EnemyRecord Rec, Perch Perch)> EnemiesAt(int world, int level, int difficulty) =>
        LevelEnemies.GetValueOrDefault((world, level), []).Where(e => (e.Rec.DiffMask & (1 << difficulty)) == 0);

    /// <summary>The authored pick-ups of one classic level, difficulty-masked.</summary>
    public IEnumerable<ItemInstance> ItemsAt(int world, int level, int difficulty) =>
        LevelItems.GetValueOrDefault((world, level), []).Where(i => i.At(difficulty));

    /// <summary>The first spawned platform record found in the classic levels.</summary>
    public EnemyRecord? PlatformTemplate { get; private set; }
}
