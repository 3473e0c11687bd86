using Thexder.Core.Assets;
using Thexder.Core.Game;
using Thexder.Feature;
using Thexder.Services;
using Xunit;

namespace Game.Tests;

/// <summary>
/// Enemies of a level played through the game as the controller builds it: a floor at row 30 across
/// the map, the player standing on it at column 40 (centre 42, 27), art holding every enemy sprite
/// and an inked plane, difficulty 1 (100 points a hit).
/// </summary>
public sealed class EnemyTests : IDisposable
{
    private const int Floor = 30;
    private readonly List<GameController> controllers = [];

    public void Dispose()
    {
        foreach (var controller in controllers) controller.Dispose();
    }

    [Fact]
    public void StandingModes_StayPut_AndTurretsTurnToThePlane()
    {
        var game = Play([
            Enemy(1, 0, 20, 26), Enemy(1, 0, 60, 26), Enemy(40, 16, 80, 27),
            Enemy(16, 15, 100, 27), Enemy(51, 25, 10, 26)], form: 1);

        Run(game, 20);

        // Modes 0, 15, 16 and 25 only animate. The alien's 16 frames (mode 0, at a plane) and the
        // watcher's 8 (mode 16) follow the direction to the player: level with it, left or right.
        Assert.Equal([(20, 26), (60, 26), (80, 27), (100, 27), (10, 26)], Places(game, 1, 2, 3, 4, 5));
        Assert.Equal([4, 12, 6], new[] { game.Enemies[1].Frame, game.Enemies[2].Frame, game.Enemies[3].Frame });
    }

    [Fact]
    public void WanderingModes_StepOneCellEveryFrame_AndMode22KeepsItsHeadingUntilItAttacks()
    {
        var game = Play([Enemy(0, 2, 20, 10), Enemy(44, 1, 60, 10), Enemy(17, 22, 80, 10, dir: 2)]);

        for (int frame = 0; frame < 10; frame++)
        {
            var before = Places(game, 1, 2);
            game.GameFrame();
            foreach (var ((x0, y0), (x1, y1)) in before.Zip(Places(game, 1, 2)))
                Assert.Equal(1, Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)));
        }
        Assert.Equal((90, 10), Places(game, 3)[0]);
    }

    [Fact]
    public void AWandererInACorridor_AlwaysTakesAnOpenWay()
    {
        // A 2×2 wanderer in a corridor two cells high: up and down are always blocked, so every
        // heading it picks must be left or right, and it moves on every frame.
        var game = Play([Enemy(44, 1, 60, 10)], map: m =>
        {
            for (int x = 59; x <= 90; x++)
            {
                m.SetTile(m.Index(x, 9), 1);
                m.SetTile(m.Index(x, 12), 1);
            }
            for (int y = 10; y <= 11; y++) m.SetTile(m.Index(59, y), 1);
        });

        for (int frame = 0; frame < 12; frame++)
        {
            var before = Places(game, 1)[0];
            game.GameFrame();
            var after = Places(game, 1)[0];
            Assert.Equal((1, 10), (Math.Abs(after.X - before.X), after.Y));
        }
    }

    [Fact]
    public void GroundModes_FallToTheFloor_WalkToThePlayer_AndSlideOffALedge()
    {
        var game = Play([
            Enemy(32, 4, 20, 10), Enemy(46, 3, 10, 26), Enemy(37, 18, 70, 26), Enemy(33, 21, 80, 26),
            Enemy(34, 17, 90, 10), Enemy(18, 5, 100, 18)],
            map: m => { for (int x = 100; x < 103; x++) m.SetTile(m.Index(x, 20), 1); });

        // Mode 5 blocked below drops a box down and sideways, to one side at random.
        Run(game, 1);
        var ooze = game.Enemies[6];
        Assert.Equal(20, ooze.Y);
        Assert.Contains(ooze.X, new[] { 97, 103 });

        // Modes 4 and 17 fall a row a frame; 3, 18 and 21 walk a column a frame toward the player.
        Run(game, 4);
        Assert.Equal([(20, 15), (15, 26), (65, 26), (75, 26), (90, 15)], Places(game, 1, 2, 3, 4, 5));
        Run(game, 30);
        Assert.Equal((20, Floor - 3), Places(game, 1)[0]);
    }

    [Fact]
    public void HomingMode_FliesDiagonallyAtThePlayer()
    {
        var game = Play([Enemy(43, 6, 20, 10), Enemy(43, 6, 70, 10)]);

        Run(game, 5);

        Assert.Equal([(25, 15), (65, 15)], Places(game, 1, 2));
    }

    [Fact]
    public void Mode1WithTurnFrames_FleesThePlayerForItsWidthOnly()
    {
        // A drone wandering in mode 1 on the player, 3 wide at speed 2, given turn frames.
        var game = Play([Enemy(0, 1, 40, Floor - 3)]);
        var (drone, t) = (game.Enemies[1], game.EnemyTypes[0]);
        drone.Speed = 2;
        game.EnemyTypes[0] = new EnemyType
        {
            Name = t.Name, W = t.W, H = t.H, Frames = t.Frames, Weapon = -1, Attacks = t.Attacks,
            SprL = t.SprL, SprR = t.SprR, TurnFrames = 1,
        };

        // Aux counts the 3 pixels down by 2 a step: 3, 1, then 0, not past it.
        var aux = new List<int>();
        for (int frame = 0; frame < 3; frame++)
        {
            game.GameFrame();
            aux.Add(drone.Aux);
        }
        Assert.Equal([3, 1, 0], aux);
    }

    [Fact]
    public void PatrolModes_KeepTheirLine_AndTurnBackWhenBlocked()
    {
        var game = Play([
            Enemy(2, 7, 20, 27), Enemy(47, 8, 60, 20, dir: 8), Enemy(47, 9, 80, 20), Enemy(47, 10, 100, 20)],
            map: m => { for (int y = 20; y < Floor; y++) m.SetTile(m.Index(15, y), 1); });

        var treader = new List<int>();
        for (int frame = 0; frame < 10; frame++)
        {
            game.GameFrame();
            treader.Add(game.Enemies[1].X);
            if (frame == 2) Assert.Equal([(77, 17), (103, 17)], Places(game, 3, 4));
        }

        // Mode 7 turns back at the wall in column 15, mode 8 at the floor; modes 9 and 10 start up-left
        // and up-right.
        Assert.Equal([19, 18, 17, 16, 17, 18, 19, 20, 21, 22], treader);
        Assert.Equal((60, 24), Places(game, 2)[0]);
    }

    [Fact]
    public void CrawlingModes_FollowTheFloor_AndClimbTheWallAhead()
    {
        var game = Play([Enemy(11, 11, 20, 28, dir: 2), Enemy(48, 12, 60, 27)],
            map: m =>
            {
                for (int y = 20; y < Floor; y++)
                {
                    m.SetTile(m.Index(25, y), 1);
                    m.SetTile(m.Index(55, y), 1);
                }
            });

        var mode11 = new List<(int X, int Y)>();
        var mode12 = new List<(int X, int Y)>();
        for (int frame = 0; frame < 6; frame++)
        {
            game.GameFrame();
            mode11.Add(Places(game, 1)[0]);
            mode12.Add(Places(game, 2)[0]);
        }

        // Heading right (mode 11) and left (mode 12) along the floor, then up the wall they meet.
        Assert.Equal([(21, 28), (22, 28), (23, 28), (23, 27), (23, 26), (23, 25)], mode11);
        Assert.Equal([(59, 27), (58, 27), (57, 27), (56, 27), (56, 26), (56, 25)], mode12);
    }

    [Fact]
    public void HoppingAndLungingModes_CloseOnThePlayerInBursts()
    {
        var game = Play([Enemy(5, 13, 10, 27), Enemy(7, 14, 74, 27)]);

        var hopper = new List<(int X, int Y)>();
        var lunger = new List<int>();
        for (int frame = 0; frame < 16; frame++)
        {
            game.GameFrame();
            hopper.Add(Places(game, 1)[0]);
            lunger.Add(game.Enemies[2].X);
        }

        // The hopper leaves the floor toward the player and lands again.
        int top = hopper.FindIndex(p => p.Y < 27 - 2);
        Assert.True(top >= 0 && hopper[top].X > 10 && hopper.Skip(top).Any(p => p.Y == 27), string.Join(" ", hopper));
        // The lunger waits out frame 0 of its cycle, then steps on frames 1 to 6 and rests on 7.
        Assert.Equal([74, 74, 73, 72, 71, 70, 69, 68, 67, 66, 65, 64, 63, 62, 62, 62], lunger);
    }

    [Fact]
    public void SpawnedModes_HatchlingLeapsThenWalks_ShellFliesStraightOut()
    {
        var game = Play([Enemy(27, 0, 60, 22, hp: 50)]);

        var hatchling = RunUntil(game, 12);
        Assert.Equal(19, hatchling.Mode);
        var (spawnX, spawnY, highest) = (hatchling.X, hatchling.Y, hatchling.Y);
        for (int frame = 0; frame < 6 && hatchling.Mode == 19; frame++)
        {
            game.GameFrame();
            highest = Math.Min(highest, hatchling.Y);
        }
        // The leap goes up and away from the hive; then the type's own mode takes over.
        Assert.Equal(3, hatchling.Mode);
        Assert.True(highest < spawnY && hatchling.X < spawnX);

        game = Play([Enemy(35, 0, 30, 12)]);
        var shell = RunUntil(game, 25);
        Assert.Equal(20, shell.Mode);
        var (x, y, dir) = (shell.X, shell.Y, shell.Dir);
        game.GameFrame();
        int dx = ((dir & 2) != 0 ? 2 : 0) - ((dir & 1) != 0 ? 2 : 0), dy = ((dir & 8) != 0 ? 2 : 0) - ((dir & 4) != 0 ? 2 : 0);
        Assert.Equal((x + dx, y + dy), (shell.X, shell.Y));
    }

    [Fact]
    public void SwoopingModes_FlyerSweepsAlongItsHeading_WalkerDivesAfterEveryThirdHit()
    {
        var game = Play([Enemy(41, 23, 100, 10, hp: 60), Enemy(42, 24, 80, 10, hp: 60)]);

        // Mode 23 sweeps along its heading with the frame for it; mode 24 waits on frame 12 until a
        // third hit sends it diving down-right.
        Run(game, 3);
        Assert.Equal([(97, 10), (80, 10)], Places(game, 1, 2));
        Assert.Equal([8, 12], new[] { game.Enemies[1].Frame, game.Enemies[2].Frame });

        for (int hit = 0; hit < 3; hit++) game.EnemyDamage(2, 1);
        Run(game, 3);

        Assert.Equal((83, 13), Places(game, 2)[0]);
    }

    [Fact]
    public void PlayerShot_TakesHp_AndTheLastHitKillsTheEnemyForItsPoints()
    {
        var game = Play([Enemy(0, 0, 50, 27, hp: 2)]);
        var drone = game.Enemies[1];
        uint score = game.Player.Score;

        game.FireEvent(1, 127, 1, 0, 0);
        game.GameFrame();
        Assert.Equal((1, (uint)EnemyRecord.Alive), (drone.Damage, drone.State));

        game.FireEvent(1, 127, 1, 0, 0);
        game.GameFrame();
        Assert.Equal((uint)EnemyRecord.Dying, drone.State);
        game.GameFrame();
        Assert.Equal(score + 2 * 100, game.Player.Score);

        Run(game, 30);
        Assert.Equal((uint)EnemyRecord.Free, drone.State);
    }

    [Fact]
    public void AttackingEnemy_ShotHurtsThePlayer()
    {
        var game = Play([Enemy(21, 0, 30, 27, dir: 2)], form: 1);
        int energy = game.Player.Energy;

        for (int frame = 0; frame < 400 && game.Player.Energy == energy; frame++) game.GameFrame();

        Assert.True(game.Player.Energy < energy);
    }

    [Fact]
    public void EnemyShots_WalkerFanAimsAtTheViewEdges_RubbleDropsDownTheTargetColumn()
    {
        var game = Play([Enemy(42, 24, 60, Floor - 8, hp: 60)]);
        var targets = new Dictionary<int, (int, int)>();
        for (int frame = 0; frame < 200 && targets.Count < 5; frame++)
        {
            game.GameFrame();
            foreach (var shot in game.Shots.Where(s => s.State == 1 && s.Owner == 1)) targets.TryAdd(shot.Serial, (shot.X1, shot.Y1));
        }
        // Facing left with the view at cell 12,10, 60 by 34 cells of 8 pixels: up, up-left, left,
        // down-left and down, in map pixels.
        (int left, int top, int bottom) = (12 * 8, 10 * 8, 44 * 8);
        Assert.Equal([(512, top), (left, top), (left, 200), (left, bottom), (512, bottom)], targets.Values.Take(5));

        game = Play([Enemy(0, 0, 50, 27)]);
        game.FireEvent(21, 1, 0, 30 * 8, 10 * 8);
        game.GameFrame();
        var rubble = game.Shots.First(s => s.Type == 21);
        Assert.Equal((30 * 8, 10 * 8 + 12), (rubble.X, rubble.Y));
    }

    [Fact]
    public void Bosses_KeepTheExitShutUntilTheLastOfThemDies()
    {
        int[] bosses = [27, 30, 38, 41, 42];
        var game = Play(
            [Enemy(0, 0, 250, 20, range: 5), .. bosses.Select((type, i) => Enemy(type, 0, 130 + 20 * i, 10, hp: 60, range: 5))],
            header: h => (h.ExitX, h.ExitY) = (39, 24));

        Assert.Equal(bosses, Enumerable.Range(0, EnemyTypeTable.Count).Where(EnemyTypeTable.IsBossType));
        Assert.Equal((bosses.Length, 0), (game.Header.BossCount, game.Header.ExitOpen));
        game.EnemyDamage(1, 100);
        for (int slot = 2; slot < 1 + bosses.Length; slot++) game.EnemyDamage(slot, 100);
        Run(game, 2);
        Assert.Equal((1, 0, PlayerState.Running), (game.Header.BossCount, game.Header.ExitOpen, game.Player.PlayState));

        game.EnemyDamage(1 + bosses.Length, 100);
        Run(game, 1);

        Assert.Equal((0, 1, PlayerState.Beat), (game.Header.BossCount, game.Header.ExitOpen, game.Player.PlayState));
    }

    [Fact]
    public void SphinxStatue_BringsTheFlyingSphinxIntoSlot26_AndTakesFlightAsIt()
    {
        var game = Play([Enemy(36, 4, 90, 20, hp: 10)]);
        var flying = EnemyTypeTable.BuildFlyingSphinx(8);

        Assert.Equal(flying.Name, game.EnemyTypes[26]?.Name);
        Run(game, 160);

        Assert.Equal((26, flying.Mode), (game.Enemies[1].Type, game.Enemies[1].Mode));
    }

    [Fact]
    public void Slot26_WithoutTheStatue_IsTheSameAfterAResolutionChange()
    {
        var game = Play([Enemy(26, 1, 90, 20)]);
        string? before = game.EnemyTypes[26]?.Name;

        controllers[^1].SetResolution(ArtResolution.Low);

        Assert.Equal(before, game.EnemyTypes[26]?.Name);
    }

    [Fact]
    public void EveryType_LivesFightsAndDies()
    {
        for (int first = 0; first < EnemyTypeTable.Count; first += 8)
        {
            // Eight to a screen around the plane, each in a box of its own.
            var game = Play(Enumerable.Range(first, 8).Select(type =>
            {
                var t = EnemyTypeTable.Build(type, 8);
                int i = type - first;
                return Enemy(type, t.Mode, 13 + i % 4 * 14 + (i % 4 > 1 ? 6 : 0), i < 4 ? 2 : Floor - t.H, hp: 8);
            }), form: 1);

            for (int frame = 0; frame < 300; frame++)
            {
                game.Player.Energy = 100;
                if (frame == 200)
                    for (int slot = 1; slot < ThexderGame.EnemyCount; slot++) game.EnemyDamage(slot, 1000);
                game.GameFrame();
            }

            Assert.DoesNotContain(game.Enemies, e => e.State == EnemyRecord.Alive && e.Type >= first && e.Type < first + 8);
        }
    }

    private ThexderGame Play(IEnumerable<EnemyRecord> enemies, Action<CellMap>? map = null, int form = 0,
        Action<LevelHeader>? header = null)
    {
        byte[] level = TestData.Level(
            h =>
            {
                (h.StartX, h.StartY) = (40, Floor - ThexderGame.FormH[form]);
                (h.ExitX, h.ExitY) = (300, 10);
                header?.Invoke(h);
            },
            m =>
            {
                for (int x = 0; x < CellMap.ClassicWidth; x++) m.SetTile(m.Index(x, Floor), 1);
                map?.Invoke(m);
            },
            [new EnemyRecord(), .. enemies],
            p => p.Form = form);
        string data = TestData.DataDirectory(
            art: s => [.. TestData.EnemySprites(s), TestData.Bitmap("Plane", TestData.Filled(16 * 5 * s, 5 * s, 1))],
            files: new Dictionary<string, byte[]> { ["W01L01.THL"] = level });
        var controller = new GameController(new GameSettings(), data, null, new FakeView());
        controllers.Add(controller);
        var game = controller.Game;
        game.Random.Reseed(1);
        game.MenuLoadLevel(Path.Combine(data, "W01L01.THL"), 1);
        // A plane with no heading under the autopilot (item 30) holds still where it starts.
        game.Player.PlaneDir = game.Player.LastDir = 0;
        (game.Inv.Owned[30], game.Inv.Active[30]) = (1, 10_000);
        return game;
    }

    private static EnemyRecord Enemy(int type, int mode, int x, int y, int dir = 1, int hp = 4, int range = 60) =>
        new() { State = EnemyRecord.Alive, Type = type, Mode = mode, X = x, Y = y, Dir = dir, Hp = hp, Range = range, Speed = 1 };

    private static void Run(ThexderGame game, int frames)
    {
        for (int frame = 0; frame < frames; frame++) game.GameFrame();
    }

    /// <summary>Plays until a live enemy of the type is out, for at most 40 frames.</summary>
    private static EnemyRecord RunUntil(ThexderGame game, int type)
    {
        for (int frame = 0; frame < 40; frame++)
        {
            game.GameFrame();
            if (game.Enemies.FirstOrDefault(e => e.IsAlive && e.Type == type) is { } found) return found;
        }
        throw new Xunit.Sdk.XunitException($"No enemy of type {type} came out.");
    }

    private static List<(int X, int Y)> Places(ThexderGame game, params int[] slots) =>
        slots.Select(slot => (game.Enemies[slot].X, game.Enemies[slot].Y)).ToList();
}
