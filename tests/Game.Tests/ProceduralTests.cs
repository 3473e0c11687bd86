/*
 * Exercises procedural level generation over blank test data: the same seed gives the same level,
 * every size can be finished, generated hazards use the tiles a style has, and the map preview is
 * rendered. It also covers how ProcGame moves through levels and worlds, saves and reloads
 * progress, and hands a generated level to GameController to play. Every test builds its own
 * temporary data directory through TestData, so the tests share no files.
 */
using Thexder.Core.Assets;
using Thexder.Core.Game;
using Thexder.Feature;
using Thexder.Feature.Procedural;
using Thexder.Services;
using Xunit;

namespace Game.Tests;

public class ProceduralTests
{
    /// <summary>
    /// A library over a fresh data directory, with any extra files such as classic level files
    /// added to it.
    /// </summary>
    private static ClassicLibrary Library(IReadOnlyDictionary<string, byte[]>? files = null) =>
        ClassicLibrary.For(TestData.DataDirectory(files: files));

    /// <summary>
    /// Small maps and level 1 by default, so most tests vary only the seed.
    /// </summary>
    private static LevelData Generate(ClassicLibrary lib, ulong seed, MapSize size = MapSize.Small, int level = 1) =>
        LevelGenerator.Generate(new GenRequest(seed, 1, level, size, 2), lib);

    [Fact]
    public void TheSameSeedGivesTheSameLevelAndAnotherSeedAnother()
    {
        var lib = Library();
        var first = Generate(lib, 42);
        var again = Generate(lib, 42);
        Assert.Equal(first.Cells, again.Cells);
        Assert.Equal((first.StartX, first.ExitX, first.Enemies.Count), (again.StartX, again.ExitX, again.Enemies.Count));
        // Seed 43 must give different cells, so determinism is not just a constant output.
        Assert.NotEqual(first.Cells, Generate(lib, 43).Cells);
    }

    [Fact]
    public void ALevelOfEverySizeCanBeFinished()
    {
        var lib = Library();
        foreach (var size in MapSizes.All)
        {
            var level = Generate(lib, 7, size);
            Assert.Equal(MapSizes.Of(size), (level.Width, level.Height));
            // Finishable is run on every size, since a layout that works on one size might not
            // connect start and exit on another.
            Assert.True(LevelGenerator.Finishable(level), $"{size}: the exit cannot be reached");
        }
    }

    [Fact]
    public void ATankDroppingFromALedgeToTheMapFootRollsOnToTheExit()
    {
        // A ledge beside a shaft four columns wide (too narrow for the plane) down to the map's
        // foot, then a tunnel three rows tall to the exit: only the tank gets through.
        var level = new LevelData(30, 12) { ExitX = 24, ExitY = 6 };
        for (int y = 0; y < 12; y++)
            for (int x = 0; x < 30; x++)
                if (!(x < 10 && y < 6 || x is >= 6 and < 10 || y >= 9))
                    level.Cells[(y * 30 + x) * 4] = 1;
        Assert.True(LevelGenerator.Finishable(level, 3));
    }

    [Fact]
    public void AStyleWithOnlyAcidTilesGetsNoSlideTiles()
    {
        // World 1's classic level has acid tiles (76-84) among its solid tiles and no slide tiles
        // (59-66): its hazards must be drawn with the tiles it has.
        var file = TestData.Level(map: map =>
        {
            for (int x = 0; x < 120; x++)
                for (int y = 60; y < 68; y++)
                    map.Data[(y * 320 + x) * 4] = (byte)(y == 60 ? 76 + x % 3 : x % 2 == 0 ? 1 : 82 + x % 3);
        });
        var lib = Library(new Dictionary<string, byte[]> { ["W01L01.THL"] = file });
        // Six seeds on a large map give many chances for a slide tile to appear if the style check
        // failed.
        for (ulong seed = 1; seed <= 6; seed++)
        {
            var cells = Generate(lib, seed, MapSize.Large).Cells;
            // Steps by 4 so only the tile byte of each cell is checked.
            for (int i = 0; i < cells.Length; i += 4)
                Assert.DoesNotContain(cells[i], new byte[] { 59, 62, 66 });
        }
    }

    [Fact]
    public void ACampaignAdvancesLevelsAndWorldsAndRestartsAWorldWithTheSameMap()
    {
        var saves = TestData.NewDirectory();
        var game = ProcGame.Create(new ProcSave { Kind = ProcKind.Campaign, Seed = 5, Length = 2, Size = MapSize.Small },
            Library(), saves, "ann", w => $"P{w}");
        Assert.Equal((1, 1), (game.World, game.Level));
        var firstMap = game.BuildLevel().Cells;
        for (int level = 1; level < 5; level++)
            Assert.Equal(ProcStep.NextLevel, game.Finish(10));
        Assert.Equal(ProcStep.NextWorld, game.Finish(10));
        Assert.Equal((2, 1, 2), (game.World, game.Level, game.Stage));
        var secondWorld = game.BuildLevel().Cells;
        Assert.NotEqual(firstMap, secondWorld);
        game.Finish(10);
        // Restarting after one finished level in world 2 must return to level 1 with the same map
        // that was built before.
        game.RestartWorld();
        Assert.Equal((2, 1), (game.World, game.Level));
        Assert.Equal(secondWorld, game.BuildLevel().Cells);
        for (int level = 1; level < 5; level++) game.Finish(10);
        Assert.Equal(ProcStep.Finished, game.Finish(10));
        // Eleven finishes at 10 points each: five in world 1, one before the restart and five
        // after. The restart does not take back the points of the level it abandoned.
        Assert.Equal(110, game.Settings.TotalScore);
    }

    [Fact]
    public void TheMapPreviewHasTheLevelsSizeWithStartAndExitMarked()
    {
        var level = Generate(Library(), 3);
        // Palette entry i becomes 0xFF000000 | i, so ordinary tiles map to those values and the
        // marker colours asserted below can only come from the start and exit marks.
        var colours = Enumerable.Range(0, 256).Select(i => 0xFF000000u | (uint)i).ToArray();
        var pixels = MapPreview.Render(level, colours);
        // One pixel per cell, in rows as wide as the level.
        Assert.Equal(level.Width * level.Height, pixels.Length);
        Assert.Equal(0xFF46E070u, pixels[level.StartY * level.Width + level.StartX]);
        Assert.Equal(0xFFFFB000u, pixels[level.ExitY * level.Width + level.ExitX]);
    }

    [Fact]
    public void AGameIsSavedAndLoadedWithItsProgressAndInventory()
    {
        var dir = TestData.DataDirectory();
        using var controller = new GameController(new GameSettings { Sound = false, Music = false }, dir, null, new FakeView());
        var game = controller.Game;
        game.ProcWorldStart.Weapon = 3;
        game.ProcWorldStart.Energy = 77;
        game.ProcWorldStart.MaxEnergy = 150;
        game.ProcWorldStart.Inventory.Count[5] = 9;
        var lib = ClassicLibrary.For(dir);
        var saved = ProcGame.Create(new ProcSave { Kind = ProcKind.Campaign, Seed = 11, Length = 3 }, lib, dir, "ann", w => "");
        // Finishing one level of 40 points moves the campaign to level 2, which the loaded copy
        // must report.
        saved.Finish(40);
        saved.Save(game);

        var loaded = ProcGame.Load(lib, dir, "ann", ProcKind.Campaign, w => "")!;
        Assert.False(loaded.IsNew);
        Assert.Equal((1, 2, 40L), (loaded.World, loaded.Level, loaded.Settings.TotalScore));
        // Only a campaign was saved, so loading a single-level game for the same player finds
        // nothing.
        Assert.Null(ProcGame.Load(lib, dir, "ann", ProcKind.Single, w => ""));
        // Cleared before restoring, so the 9 checked afterwards can only come from the save.
        game.ProcWorldStart.Inventory.Count[5] = 0;
        loaded.RestoreInto(game);
        Assert.Equal((3, 77, 150, 9), (game.ProcWorldStart.Weapon, game.ProcWorldStart.Energy,
            game.ProcWorldStart.MaxEnergy, game.ProcWorldStart.Inventory.Count[5]));
    }

    [Fact]
    public void TheGamePlaysAGeneratedLevelFromItsStart()
    {
        var dir = TestData.DataDirectory();
        var view = new FakeView();
        using var controller = new GameController(new GameSettings { Sound = false, Music = false }, dir, null, view);
        controller.Game.SaveDirectory = dir;
        var proc = ProcGame.Create(new ProcSave { Kind = ProcKind.Single, Seed = 9, Size = MapSize.Small }, ClassicLibrary.For(dir), dir, "ann", w => "");
        var level = proc.BuildLevel();
        // The fake view answers the mode choice with this procedural game, which is what Start and
        // Login go on to play.
        view.Mode = new GameModeChoice(GameModeKind.Procedural, proc);
        controller.Start();
        controller.Update(0);
        controller.Login("ann");
        Assert.True(controller.Game.SessionActive);
        Assert.True(controller.Game.LevelGenerated);
        Assert.Equal((level.StartX, level.StartY), (controller.Game.Player.X, controller.Game.Player.Y));
        // Only the leading bytes are compared, because the game's map data can be longer than the
        // generated level's cells.
        Assert.Equal(level.Cells, controller.Game.Map.Data[..level.Cells.Length]);
    }
}
