using Serilog;
using Thexder.Core.Game;

namespace Thexder.Feature.Procedural;

internal static class LevelGenerator
{
    /// <summary>
    /// The stats are per thread and are only meaningful on the thread that ran Generate.
    /// </summary>
    [ThreadStatic] private static int lastRepairs;
    [ThreadStatic] private static int lastAttempts;

    /// <summary>
    /// Builds a level for the request. Rooms the walker could not reach are repaired and the level rebuilt;
    /// if the exit still cannot be reached, a fresh seed is tried.
    /// </summary>
    public static LevelData Generate(GenRequest req, ClassicLibrary lib, int maxAttempts = 8)
    {
        int w = Math.Clamp(req.World, 1, 10), l = Math.Clamp(req.Level, 1, 5);
        req = req with { World = w, Level = l };
        WorldStyle style = lib.Worlds[w];
        LevelData? level = null;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            // Attempt 0 keeps the requested seed, so a seed reproduces its level. Later attempts
            // add multiples of the 64-bit golden-ratio constant, wrapping on overflow.
            ulong seed = req.Seed + (ulong)attempt * 0x9E3779B97F4A7C15;
            var architect = new Architect(req, style, ProcRandom.For(seed, "layout"));
            Blueprint bp = architect.Build();
            Walker walker;
            bool done;
            int rounds = 0;
            while (true)
            {
                // The level is rebuilt from scratch each round because skinning and decorating
                // write into its cells, and reusing them would stack props.
                level = new LevelData(bp.W, bp.H)
                {
                    TileSheet = style.TileSheet,
                    Background = style.Backgrounds[(req.Level - 1) % 5],
                    StartX = bp.StartX, StartY = bp.StartY,
                    ExitX = bp.ExitX, ExitY = bp.ExitY,
                    PlayerRecord = [.. style.PlayerRecord],
                    Title = req.Title
                };
                new Skinner(bp, style, lib, ProcRandom.For(seed, "skin")).Apply(level.Cells);
                new Decorator(bp, style, ProcRandom.For(seed, "decor"), level.Cells).Apply();
                walker = new Walker(bp.W, bp.H, level.Cells) { Plane = req.Stage >= 2, Tank = req.Stage >= 3 };
                done = walker.Explore(bp.StartX, bp.StartY, bp.ExitX, bp.ExitY);
                // Repairs stop after 12 rounds, or earlier when Repair reports it changed nothing.
                if (done || rounds >= 12)
                {
                    break;
                }

                HashSet<Room> reached = RoomsReached(bp, walker);
                if (!architect.Repair(reached.Contains))
                {
                    break;
                }

                rounds++;
            }

            LastRepairs = rounds;
            // Population runs even when the exit was not reached, so the level returned after the
            // last attempt is still populated.
            new Populator(req, style, lib, bp, walker, ProcRandom.For(seed, "populate"), level).Apply();
            if (done)
            {
                LastAttempts = attempt + 1;
                return level;
            }

            Log.Warning("Generated level {World}-{Level} seed {Seed} attempt {Attempt}: exit not reachable on foot, rebuilding", w, req.Level, req.Seed, attempt);
        }

        LastAttempts = 9;
        return level!;
    }

    /// <summary>Rooms holding a spot the walker stood on.</summary>
    private static HashSet<Room> RoomsReached(Blueprint bp, Walker walker)
    {
        HashSet<Room> reached = [];
        foreach (Room room in bp.Rooms)
        {
            foreach ((int cx, int cy) in walker.Stands)
            {
                // A stand counts for a room when the point one cell right and five rows below it
                // lies inside the room's X..Right and Top..FloorTop span.
                if (cx + 1 >= room.X && cx + 1 < room.Right && cy + 5 >= room.Top && cy + 5 < room.FloorTop)
                {
                    reached.Add(room);
                    break;
                }
            }
        }

        return reached;
    }

    /// <summary>Repair rounds run on the last generation.</summary>
    public static int LastRepairs
    {
        get => lastRepairs;
        private set => lastRepairs = value;
    }

    /// <summary>Seeds tried on the last generation (9 when none gave a finishable level).</summary>
    public static int LastAttempts
    {
        get => lastAttempts;
        private set => lastAttempts = value;
    }

    /// <summary>
    /// Whether the exit can be reached from the start at the given stage.
    /// </summary>
    public static bool Finishable(LevelData level, int stage = 1) =>
        new Walker(level.Width, level.Height, level.Cells) { Plane = stage >= 2, Tank = stage >= 3 }.Explore(level.StartX, level.StartY, level.ExitX, level.ExitY);
}
