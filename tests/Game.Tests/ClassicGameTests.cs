/*
 * Runs the classic game end to end: a GameController over a data directory that TestData builds,
 * with a FakeView recording the calls meant for the window. Each test boots a fresh controller,
 * starts it and logs in a player as the window does, then advances a virtual clock one tick per
 * Update while pressing and releasing virtual keys. The checks read the game's state, the files
 * written under the save directory, and pixels of the frames and panels the controller draws.
 */
using Thexder.Core.Assets;
using Thexder.Core.Game;
using Thexder.Feature;
using Thexder.Services;
using Xunit;

namespace Game.Tests;

/// <summary>
/// The classic game as the main window drives it: a <see cref="GameController"/> on a small data
/// directory, a <see cref="FakeView"/> in place of the window, time and keys fed the way the window
/// feeds them.
/// </summary>
public sealed class ClassicGameTests : IDisposable
{
    // Virtual keys: the default bindings and the codeword chord.
    private const int Left = 0x25, Right = 0x27, Space = 0x20, Enter = 0x0D;
    /// <summary>
    /// In Windows virtual keys, ToPlane is the keypad's multiply key, ToTank its minus key,
    /// ToWalker is Insert, and NextWeapon, T and X are letter keys.
    /// </summary>
    private const int ToPlane = 0x6A, ToTank = 0x6D, ToWalker = 0x2D, NextWeapon = 0x53, T = 0x54, X = 0x58;

    // The one layout every level shares: a floor on row 20, the start at 20,14, the exit to the
    // left behind a stretch of lava, two pickups to the right, then a shootable cell and a wall.
    private const int StartX = 20, StartY = 14, ExitX = 0, Floor = 20, Shootable = 31, Wall = 34;
    /// <summary>
    /// Ground and Lava are tile values in the map; Ink fills the tile sheet bitmap and Banner the
    /// game-over bitmap, so a pixel of either colour shows which was drawn.
    /// </summary>
    private const byte Ground = 1, Lava = 73, Ink = 7, Banner = 5;

    private readonly string dir;
    /// <summary>
    /// Not readonly: the save test throws both away and boots again to act as a restart.
    /// </summary>
    private FakeView view = new();
    private GameController controller;
    private long now;

    public ClassicGameTests() : this(intro: false) { }

    private ClassicGameTests(bool intro)
    {
        dir = Data(intro);
        controller = Boot();
    }

    public void Dispose() => controller.Dispose();

    private ThexderGame Game => controller.Game;

    /// <summary>The data directory: art with a visible tile sheet and banner, the levels, and the intro movie when asked.</summary>
    private static string Data(bool intro)
    {
        // Only W04L01 has enemies. W01L05 is there because the exit test expects World 1 Level 5
        // to follow World 1 Level 1.
        var files = new Dictionary<string, byte[]>
        {
            ["W01L01.THL"] = Level(), ["W01L05.THL"] = Level(), ["W02L01.THL"] = Level(), ["W03L01.THL"] = Level(),
            ["W04L01.THL"] = Level(Enemy(0), Enemy(2)),
        };
        // The art action gets a scale s and sizes each bitmap by it; each enemy sprite is filled
        // with its own colour so the enemy panel test can tell them apart.
        string dir = TestData.DataDirectory(art: s =>
        [
            TestData.Bitmap(600, TestData.Filled(40 * s, 7 * s, Ink)),
            TestData.Bitmap("GAMEOVER", TestData.Filled(320, 272, Banner)),
            .. new[] { 0, 2 }.Select(type => EnemyTypeTable.Build(type, s)).Select((t, i) =>
                TestData.Bitmap(t.SprL, TestData.Filled(16 * t.W * s, t.H * s, EnemyColours[i]))),
        ], files: files);
        // One empty 16 by 16 frame at 100 frames a second keeps the intro short.
        if (intro) AviWriter.Write(Path.Combine(dir, "2w0.avi"), 16, 16, 100, [Array.Empty<byte>()]);
        return dir;
    }

    private static readonly byte[] EnemyColours = [40, 80];

    /// <summary>An enemy far off to the right, with no range to wake in.</summary>
    private static EnemyRecord Enemy(int type) => new() { State = EnemyRecord.Alive, Type = type, X = 200 + 10 * type, Y = 14, Hp = 4 };

    private static byte[] Level(params EnemyRecord[] enemies) => TestData.Level(
        header: h => { h.StartX = StartX; h.StartY = StartY; h.ExitX = ExitX; h.ExitY = StartY; },
        map: m =>
        {
            // Lava covers x 6 to 13 of the floor, between the exit at x 0 and the start at x 20,
            // so walking left crosses it.
            for (int x = 0; x < m.Width; x++) m.SetTile(m.Index(x, Floor), x is >= 6 and <= 13 ? Lava : Ground);
            for (int y = 0; y < Floor; y++) m.SetTile(m.Index(Wall, y), Ground);
            int cell = m.Index(Shootable, 16);
            m.SetTile(cell, Ground);
            // The 0x80 in byte 2 is what marks this the layout's shootable cell; the play test
            // expects a shot to clear its tile to 0.
            m.SetB2(cell, 0x80);
            // Two rows above the floor in the walker's path: five fireballs at x 24, then ten
            // energy at x 26.
            Pickup(m, 24, ItemType.Fireball, 5);
            Pickup(m, 26, ItemType.ChargeExtender, 10);
        },
        enemies: [new EnemyRecord(), .. enemies],
        player: p => { p.Facing = 2; p.Weapon = 1; p.AltWeapon = 1; });

    private static void Pickup(CellMap m, int x, int item, int amount)
    {
        int cell = m.Index(x, 18);
        m.SetB3(cell, (byte)item);
        m.SetB1(cell, (byte)amount);
    }

    private GameController Boot()
    {
        var settings = new GameSettings { Resolution = 0, Sound = false, Music = false };
        var c = new GameController(settings, dir, null, view);
        c.Game.SaveDirectory = Path.Combine(dir, "saves");
        return c;
    }

    /// <summary>Start as the window does on load, with its first Update.</summary>
    private void Start()
    {
        controller.Start();
        controller.Update(now);
    }

    private void Login(string name = "Ann")
    {
        Start();
        controller.Login(name);
    }

    /// <summary>Game steps, one tick of wall time per Update.</summary>
    private void Frames(int count)
    {
        for (int i = 0; i < count; i++) controller.Update(now += controller.TickMs);
    }

    private void Hold(int vk, int frames)
    {
        controller.Key(vk, true);
        Frames(frames);
        controller.Key(vk, false);
    }

    /// <summary>Enter as the window handles it: the score screen's continue, else the game's advance.</summary>
    private void PressEnter()
    {
        if (view.ScoreButtons) { Game.ScoreContinue(); return; }
        if (Game.MoviePlaying || Game.Player.PlayState != 0) Game.Advance();
        controller.Key(Enter, true);
        controller.Key(Enter, false);
    }

    private string Saved(string file) => Path.Combine(Game.SaveDirectory, file);

    [Fact]
    public void Start_WithoutIntro_ShowsTitleWithKnownPlayers()
    {
        Directory.CreateDirectory(Game.SaveDirectory);
        File.WriteAllBytes(Saved("Bob.thg"), []);

        Start();

        Assert.DoesNotContain("MovieStarted", view.Calls);
        Assert.Equal("ShowTitle", view.Calls[^1]);
        Assert.Equal(["Bob"], view.Players);
        Assert.False(Game.SessionActive);
    }

    [Fact]
    public void Start_WithIntro_PlaysItThenShowsTitle()
    {
        using var withIntro = new ClassicGameTests(intro: true);

        withIntro.Start();
        Assert.Equal("MovieStarted", withIntro.view.Calls[0]);
        // Stepping alone is not relied on: the loop sleeps 5 ms and steps one frame, up to 100
        // times, until the title appears.
        for (int i = 0; i < 100 && withIntro.view.Count("ShowTitle") == 0; i++)
        {
            Thread.Sleep(5);
            withIntro.Frames(1);
        }

        Assert.Equal("ShowTitle", withIntro.view.Calls[^1]);
        Assert.False(withIntro.controller.Movie.IsPlaying);
        Assert.False(withIntro.Game.MoviePlaying);
    }

    [Fact]
    public void Login_NewPlayer_WritesProfileAndRunsWorld1Level1()
    {
        Login();
        Frames(2);

        Assert.True(File.Exists(Saved("Ann.thg")));
        // Only title and choice calls are kept, in order; a new player is asked for a game mode
        // and a game before play starts.
        Assert.Equal(["ShowTitle", "HideTitle", "ChooseGameMode", "ChooseGame"], view.Calls.Where(c => c.Contains("Title") || c.StartsWith("Choose")));
        Assert.True(Game.SessionActive);
        Assert.Equal((1, 1, 2), (Game.World, Game.Level, Game.Difficulty));
        Assert.Equal((StartX, StartY, PlayerState.Running), (Game.Player.X, Game.Player.Y, Game.Player.PlayState));
        // The HUD's energy bar, below the playfield, in the frame handed to the view.
        Assert.Equal(249, controller.Front.Pixels[(Game.ViewHeightPx + 15) * controller.Front.Width + 191]);
    }

    [Fact]
    public void Login_NameThatCleansToNothing_PutsTheTitleBack()
    {
        Login("!!!");

        Assert.Equal(["ShowTitle", "HideTitle", "ShowTitle"], view.Calls.Where(c => c.Contains("Title")));
        Assert.False(Game.SessionActive);
    }

    [Fact]
    public void Play_KeysMoveTransformFireAndSelect_PickupsAndSmoothFrame()
    {
        Login();
        // The second argument is the difficulty, as the menu test shows; a level loaded this way
        // does not count as the real game.
        Game.MenuLoadLevel(Path.Combine(dir, "W03L01.THL"), 2);
        int energy = Game.Player.Energy;

        // Eight steps right from x 20 pass the pickups at x 24 and 26.
        Hold(Right, 8);
        Assert.True(Game.Player.X > StartX);
        Assert.Equal(5, Game.Inv.Count[ItemType.Fireball]);
        Assert.Equal(energy + 10, Game.Player.Energy);
        Assert.True(controller.RenderSmooth());
        Assert.Contains(Ink, controller.SmoothFrame.Pixels);

        int shots = Game.Inv.Count[ItemType.Laser];
        Hold(Space, 2);
        // Two more steps let the laser reach the cell at 31,16 before its tile is checked.
        Frames(2);
        Assert.True(Game.Inv.Count[ItemType.Laser] < shots);
        Assert.Equal(0, Game.Map.Tile(Game.Map.Index(Shootable, 16)));

        Hold(NextWeapon, 1);
        Assert.Equal(ItemType.Fireball, Game.Player.Weapon);

        // A change of form takes twelve frames.
        Hold(ToPlane, 12);
        Assert.Equal(PlayerState.Plane, Game.Player.Form);
        Hold(ToTank, 12);
        Assert.Equal(PlayerState.Tank, Game.Player.Form);
        Hold(ToWalker, 12);
        Assert.Equal(PlayerState.Walker, Game.Player.Form);
    }

    [Fact]
    public void Exit_ScoreScreenSavesScoresAndLoadsNextLevelThenNextWorld()
    {
        Login();

        // Ten steps left from x 20 cross the lava to the exit at x 0 without using up the starting
        // 100 energy.
        Hold(Left, 10);
        Assert.Equal(PlayerState.Beat, Game.Player.PlayState);
        PressEnter();
        Assert.Equal(PlayerState.LevelOver, Game.Player.PlayState);
        Assert.True(view.ScoreButtons);

        // The second Enter continues from the score screen: the level score and hall of fame are
        // saved, and World 1 Level 5 starts at the layout's start.
        PressEnter();
        Assert.True(File.Exists(Saved("Ann.ths")));
        Assert.True(File.Exists(Saved(ThexderGame.HallOfFameFile)));
        Assert.Equal((1, 1), view.HallOfFame);
        Assert.Equal((1, 5, PlayerState.Running), (Game.World, Game.Level, Game.Player.PlayState));
        Assert.Equal((StartX, StartY), (Game.Player.X, Game.Player.Y));

        Hold(Left, 10);
        PressEnter();
        // From Level 5 the same exit, score screen and two presses of Enter lead to World 2 Level
        // 1.
        PressEnter();
        Assert.Equal((2, 1, PlayerState.Running), (Game.World, Game.Level, Game.Player.PlayState));
    }

    [Fact]
    public void Death_ShowsGameOverThenRestartsTheWorld()
    {
        Login();
        Game.Player.Energy = 2;

        // Eight steps left put the walker on the lava, which drains the last 2 energy; 30 more
        // steps bring Died, with the game-over banner across the middle of the view.
        Hold(Left, 8);
        Assert.Equal(0, Game.Player.Energy);
        Frames(30);
        Assert.Equal(PlayerState.Died, Game.Player.PlayState);
        Assert.Equal(Banner, controller.Front.Pixels[Game.ViewHeightPx / 2 * controller.Front.Width + Game.ViewWidthPx / 2]);

        Frames(70);
        Assert.Equal(PlayerState.Running, Game.Player.PlayState);
        Assert.Equal((1, 1, StartX, StartY, 100), (Game.World, Game.Level, Game.Player.X, Game.Player.Y, Game.Player.Energy));
    }

    [Fact]
    public void GameMenu_LoadReplayRevertChangeModeNewGame()
    {
        Login();

        Game.MenuLoadLevel(Path.Combine(dir, "W03L01.THL"), 3);
        Assert.Equal((3, 1, 3, false), (Game.World, Game.Level, Game.Difficulty, Game.RealGame));
        Hold(Right, 2);
        Assert.NotEqual(StartX, Game.Player.X);

        Game.MenuReplay();
        Assert.Equal((StartX, StartY), (Game.Player.X, Game.Player.Y));

        // Example: if world start 0 is the first with a weapon, MenuRevert(1, 0) is called; index
        // 7 would give MenuRevert(2, 2). The game then returns to World 1 Level 1 at difficulty 2
        // as a real game.
        int started = Array.FindIndex(Game.WorldStarts, w => w.Weapon != 0);
        Game.MenuRevert(started / 5 + 1, started % 5);
        Assert.Equal((1, 1, 2, true), (Game.World, Game.Level, Game.Difficulty, Game.RealGame));

        Game.MenuChangeMode();
        Assert.Equal(2, view.Count("ChooseGameMode"));
        Assert.Equal(2, view.Count("ChooseGame"));
        Assert.True(Game.SessionActive);

        // The view answers yes, so the new game goes ahead: Ann.th2 is written, the session ends
        // and the title lists Ann again.
        view.YesNo = true;
        Game.MenuNewGame();
        Assert.True(File.Exists(Saved("Ann.th2")));
        Assert.False(Game.SessionActive);
        Assert.Equal("ShowTitle", view.Calls[^1]);
        Assert.Equal(["Ann"], view.Players);
    }

    [Fact]
    public void LoadLevel_OfAFileThatWillNotLoad_LeavesTheGameAsItWas()
    {
        Login();
        string broken = Path.Combine(dir, "broken.thl");
        File.WriteAllBytes(broken, [1, 2, 3]);

        Assert.Throws<InvalidDataException>(() => Game.MenuLoadLevel(broken, 3));
        Assert.Equal((1, 1, 2, true), (Game.World, Game.Level, Game.Difficulty, Game.RealGame));
        Hold(Right, 2);
        // Replay still returns to the old start, so the failed load left the level that was loaded
        // in place.
        Game.MenuReplay();
        Assert.Equal((StartX, StartY), (Game.Player.X, Game.Player.Y));
    }

    [Fact]
    public void Saves_ContinueWhereItWasAndDeleteProfile()
    {
        Login();
        Hold(Right, 2);
        int x = Game.Player.X;
        Game.SaveOnExit();
        controller.Dispose();

        view = new FakeView();
        controller = Boot();
        Login();

        Assert.Equal(5, view.GameRows.Count);
        Assert.Equal("World 1 · Level 1", view.GameRows[2].Caption);
        Assert.Equal((1, 1, x), (Game.World, Game.Level, Game.Player.X));

        Game.DeleteProfile("Ann");
        Assert.Empty(Directory.GetFiles(Game.SaveDirectory, "Ann*"));
        Assert.Empty(Game.KnownPlayers());
    }

    [Fact]
    public void Codeword_HoldingTAndXAsksTheView()
    {
        Login();
        int energy = Game.Player.Energy;

        // An empty answer still asks the view but changes nothing; the second chord is sent
        // without releasing T and X and asks again.
        view.Codeword = "";
        controller.Key(T, true);
        controller.Key(X, true);
        Frames(1);
        Assert.Equal(1, view.Count("AskCodeword"));
        Assert.Equal(energy, Game.Player.Energy);

        view.Codeword = "sol-pumpmeup";
        controller.Key(T, true);
        controller.Key(X, true);
        Frames(1);
        Assert.Equal(2, view.Count("AskCodeword"));
        Assert.Equal(energy + 25, Game.Player.Energy);
    }

    [Fact]
    public void Panels_SelectUseAndStepThroughEnemies()
    {
        Login();
        Game.MenuLoadLevel(Path.Combine(dir, "W04L01.THL"), 2);
        Game.Inv.Owned[ItemType.JetPack] = 1;
        Game.Inv.Count[ItemType.JetPack] = 1;

        Game.ClickWeaponsPanel(50, 50);
        Assert.Equal(ItemType.Grenade, Game.Player.Weapon);
        Game.DrawWeaponsPanel();
        Assert.NotEqual(Game.WeaponsPanel.Pixels[73 * Game.WeaponsPanel.Width + 9], Game.WeaponsPanel.Pixels[37 * Game.WeaponsPanel.Width + 41]);

        Game.ClickEquipmentPanel(20, 50, doubleClick: true);
        Assert.True(Game.Inv.IsActive(ItemType.JetPack));
        Game.DrawEquipmentPanel();
        Assert.NotEqual(Game.EquipmentPanel.Pixels[37 * Game.WeaponsPanel.Width + 9], Game.EquipmentPanel.Pixels[73 * Game.WeaponsPanel.Width + 9]);

        byte EnemyShown()
        {
            Game.DrawEnemyPanel();
            var area = Game.EnemyPanelArea;
            return Game.EnemyPanel.Pixels[area.Height / 2 * Game.EnemyPanel.Width + area.Width / 2];
        }
        Assert.Equal(EnemyColours[0], EnemyShown());
        // Stepping forward goes from the first enemy's colour to the second's and wraps back to
        // the first after two.
        Game.ClickEnemyPanel(true);
        Assert.Equal(EnemyColours[1], EnemyShown());
        Game.ClickEnemyPanel(true);
        Assert.Equal(EnemyColours[0], EnemyShown());
        Game.ClickEnemyPanel(false);
        Game.DrawEnemyPanel();
        Assert.Equal((124, 72), (Game.EnemyPanelArea.Width, Game.EnemyPanelArea.Height));
    }

    [Fact]
    public void BlockedMovement_WalkerStopsAtTheCellItsBodyMeets()
    {
        Login();

        Hold(Right, 10);
        // The walker ends with its rightmost column, X + PlayerW - 1, on column 31, where the
        // shootable cell stands.
        Assert.Equal(Shootable - Game.PlayerW + 1, Game.Player.X);
        Assert.Equal(StartY, Game.Player.Y);
    }

    [Fact]
    public void ExitRule_OnlyAnOpenExitTheBodyOverlapsEndsTheLevel()
    {
        Login();
        // With the exit closed, walking onto it leaves the level running; opening it ends the
        // level on the next step while the body still overlaps it.
        Game.Header.ExitOpen = 0;

        Hold(Left, 10);
        Assert.Equal(PlayerState.Running, Game.Player.PlayState);

        Game.Header.ExitOpen = 1;
        Frames(1);
        Assert.Equal(PlayerState.Beat, Game.Player.PlayState);
    }

    [Fact]
    public void Damage_FollowsFormArmourAndEndsInDying()
    {
        Login();
        var p = Game.Player;

        // From 100 energy: 9 damage leaves 91; with shot armour active 9 costs 3, leaving 88; with
        // mega armour also active it costs nothing.
        Game.DamagePlayer(9);
        Assert.Equal(91, p.Energy);
        Game.Inv.Owned[ItemType.ShotArmor] = Game.Inv.Active[ItemType.ShotArmor] = 1;
        Game.DamagePlayer(9);
        Assert.Equal(88, p.Energy);
        Game.Inv.Owned[ItemType.MegaArmor] = Game.Inv.Active[ItemType.MegaArmor] = 1;
        Game.DamagePlayer(9);
        Assert.Equal(88, p.Energy);

        Game.Inv.Active[ItemType.MegaArmor] = Game.Inv.Active[ItemType.ShotArmor] = 0;
        // 200 damage stops energy at 0 rather than below it and sets the dying flag.
        Game.DamagePlayer(200);
        Assert.Equal(0, p.Energy);
        Assert.NotEqual(0u, p.StateFlags & PlayerState.FlagDying);
    }

    [Fact]
    public void Snapshot_SaveAndLoadRestoreTheLevel()
    {
        Login();
        Hold(Right, 8);
        var saved = (Game.Player.X, Game.Player.Energy, Game.Inv.Count[ItemType.Fireball]);
        // The snapshot goes to the continue slot; position, fireballs, a map tile and the world
        // are then changed, and loading must undo them all.
        Game.SaveSnapshot(continueSlot: true);

        Hold(Left, 4);
        Game.Inv.Count[ItemType.Fireball] = 0;
        Game.Map.SetTile(Game.Map.Index(Wall, 0), 0);
        Game.World = 3;
        Assert.True(Game.LoadSnapshot(continueSlot: true));

        Assert.Equal(saved, (Game.Player.X, Game.Player.Energy, Game.Inv.Count[ItemType.Fireball]));
        Assert.Equal(Ground, Game.Map.Tile(Game.Map.Index(Wall, 0)));
        Assert.Equal((1, 1), (Game.World, Game.Level));
        Assert.Equal((1, 1), Game.Progress[2]);
    }

    [Fact]
    public void LevelScore_KeepsTheBestAndFeedsTheHallOfFame()
    {
        Login();
        Game.Player.Score = 500;
        // 500 then 300 on the same level: 500 is kept as the best and also tops both hall-of-fame
        // columns.
        Game.SaveLevelScore();
        Game.Player.Score = 300;
        Game.SaveLevelScore();

        Game.LoadLevelScores();
        Assert.Equal(500u, Game.LevelScores[0].Score);
        var hof = Game.LoadHallOfFame();
        Assert.Equal(("Ann", 500u, "Ann", 500u), (hof[0].LevelName, hof[0].LevelScore, hof[0].CumulativeName, hof[0].CumulativeScore));

        Game.DeleteProfile("Ann");
        Assert.Equal(("", 0u), (Game.LoadHallOfFame()[0].LevelName, Game.LoadHallOfFame()[0].LevelScore));
    }
}
