/*
 * Tests the kiosk demo loop, settings persistence and key bindings, each through a real
 * GameController whose view is a FakeView that records which calls it received. Time is fed to
 * Update as explicit millisecond values, so card delays and tick lengths are checked exactly
 * without waiting. Data directories come from TestData. Every controller made through Controller
 * is disposed with the test class, and all controllers in one test share the same view, so call
 * counts add up across them.
 */
using Thexder.Core.Assets;
using Thexder.Core.Game;
using Thexder.Feature;
using Thexder.Services;
using Xunit;

namespace Game.Tests;

/// <summary>
/// The kiosk demo loop, the settings and the key bindings, driven through a
/// <see cref="GameController"/> the way the main window drives them, with a <see cref="FakeView"/>
/// in place of the window.
/// </summary>
public sealed class KioskSettingsTests : IDisposable
{
    /// <summary>
    /// These are key codes as the window passes them to Key; a later test shows that KeyTable holds
    /// the same codes.
    /// </summary>
    private const int Space = 0x20, NumPad4 = 0x64;

    /// <summary>
    /// xUnit creates a new instance for each test, so this list and the view start empty every
    /// time.
    /// </summary>
    private readonly List<GameController> controllers = new();
    private readonly FakeView view = new();

    public void Dispose() => controllers.ForEach(c => c.Dispose());

    /// <summary>
    /// Saves go into the test's own data directory, which lets a second controller built on the
    /// same directory find a profile the first one wrote.
    /// </summary>
    private GameController Controller(string dir, GameSettings? settings = null, AudioService? audio = null)
    {
        var controller = new GameController(settings ?? new GameSettings(), dir, audio, view);
        controller.Game.SaveDirectory = Path.Combine(dir, "saves");
        controllers.Add(controller);
        return controller;
    }

    /// <summary>A scripted demo file by number; the file must exist for the loop to find it.</summary>
    private static string Script(int n) => $"THEX{n:00}.TSC";

    /// <summary>
    /// This is the card image shown before demo n, named with two digits: Card(1) is DEMO01.BMP.
    /// </summary>
    private static string Card(int n) => $"DEMO{n:00}.BMP";

    /// <summary>Steps the controller in 100 ms strides until the demo ends and the next card is up.</summary>
    private long PlayOutToNextCard(GameController controller, long now)
    {
        // Counting the cards first lets the method wait for exactly one more card, whatever was
        // shown before.
        int cards = view.Count(nameof(IGameView.ShowDemoCard));
        // The demo gets at most 100 steps of 100 ms, ten seconds of game time, to end; the card
        // then gets at most ten steps. The last time passed is returned so the caller can continue
        // the same timeline.
        for (int i = 0; i < 100 && controller.Game.DemoMode; i++) controller.Update(now += 100);
        Assert.False(controller.Game.DemoMode);
        for (int i = 0; i < 10 && view.Count(nameof(IGameView.ShowDemoCard)) == cards; i++) controller.Update(now += 100);
        Assert.Equal(cards + 1, view.Count(nameof(IGameView.ShowDemoCard)));
        return now;
    }

    // ---- kiosk ----

    [Fact]
    public void KioskShowsTheCardThenPlaysTheDemoThenGoesOnToTheNextNumber()
    {
        // A 2x2 image that uses palette indexes 1 to 4.
        var card = new IndexedImage(2, 2, [1, 2, 3, 4], null);
        string dir = TestData.DataDirectory(files: new Dictionary<string, byte[]>
        {
            [Card(1)] = TestData.Bmp(card),
            [Script(1)] = TestData.Demo(p => { p.X = 30; p.Y = 10; }, 0, 0, 0, 0, 0, 0xFF),
            [Card(2)] = TestData.Bmp(card),
            [Script(2)] = TestData.Demo(null, 0, 0, 0, 0xFF),
        });
        var controller = Controller(dir);
        controller.StartKiosk();

        controller.Update(0);
        var colors = TestData.Colors();
        // Each index goes through the colour table and BitConverter, giving the four bytes of each
        // 32-bit colour in memory order.
        byte[] expected = card.Pixels.SelectMany(p => BitConverter.GetBytes(colors[p])).ToArray();
        Assert.Equal((2, 2), (view.Card.Width, view.Card.Height));
        Assert.Equal(expected, view.Card.Bgra);
        Assert.Equal(new byte[] { 51, 0, 0, 255 }, expected[..4]); // B, G, R, A of colour 1

        // The card stays up through 4999 ms and is hidden at 5000, five seconds after the first
        // update.
        controller.Update(4999);
        Assert.Equal(0, view.Count(nameof(IGameView.HideDemoCard)));
        controller.Update(5000);
        Assert.Equal(1, view.Count(nameof(IGameView.HideDemoCard)));
        Assert.True(controller.Game.DemoMode);
        // The script's setup put the player at X 30, and the world number matches the demo number.
        Assert.Equal((30, 1), (controller.Game.Player.X, controller.Game.World));
        Assert.True(controller.Game.DemoPosition > 0);

        // After demo 1 ends the next card appears, and five seconds later demo 2 plays in world 2.
        long now = PlayOutToNextCard(controller, 5000);
        controller.Update(now + 5000);
        Assert.True(controller.Game.DemoMode);
        Assert.Equal(2, controller.Game.World);
    }

    [Fact]
    public void KioskSkipsNumbersWhoseFilesAreMissingRoundAndRound()
    {
        // Number 1 has only its card, the last number only its script, the rest nothing.
        string dir = TestData.DataDirectory(files: new Dictionary<string, byte[]>
        {
            [Card(1)] = TestData.Bmp(new IndexedImage(2, 2)),
            [Script(30)] = TestData.Demo(null, 0, 0, 0, 0xFF),
        });
        var controller = Controller(dir);
        controller.StartKiosk();

        // Number 1 has a card but no script, so by 5000 ms the loop has passed numbers 2 to 29 and
        // is playing number 30, which has no card.
        controller.Update(0);
        controller.Update(5000);
        Assert.True(controller.Game.DemoMode);
        Assert.Equal(30, controller.Game.World);

        // After the last number the loop goes round again and a card is shown, which
        // PlayOutToNextCard asserts.
        PlayOutToNextCard(controller, 5000);
    }

    [Fact]
    public void ADemoStartedOverALargerMap_GivesThatMapBackWhenItStops()
    {
        string dir = TestData.DataDirectory(files: new Dictionary<string, byte[]> { [Script(1)] = TestData.Demo(null, 0, 0xFF) });
        var game = Controller(dir).Game;
        // The tile at (600, 60) lies beyond the 320-column demo map, so finding it again shows
        // that the map's contents came back, not just its size.
        game.SetMapSize(640, 68);
        game.Map.SetTile(game.Map.Index(600, 60), 1);

        Assert.True(game.StartDemo(1));
        Assert.Equal((320, 68), (game.Map.Width, game.Map.Height));
        game.StopDemo();

        Assert.Equal((640, 68, 1), (game.Map.Width, game.Map.Height, game.Map.Tile(600, 60)));
    }

    // ---- settings ----

    [Fact]
    public void SettingsAreSavedLoadedAndAppliedToTheGame()
    {
        // The folder does not exist yet, so Save has to create it.
        string path = Path.Combine(TestData.NewDirectory(), "folder", "settings.json");
        var saved = new SettingsService(path);
        var s = saved.Current;
        s.PlayerName = "Ann";
        s.KeyBindings = KeyLayouts.Modern;
        s.Window = new(10, 20, 800, 600, true);
        s.Panels = new() { ["Map"] = new(false, 1, 2, 300, 200) };
        // Every flag is turned off so that values loaded back cannot be mistaken for defaults; the
        // damaged-file test shows that Sound defaults to true.
        s.Sound = s.Music = s.Speech = s.ScrollingBackground = s.SmoothMotion = s.SmartAim = false;
        s.SoundVolume = 0.25;
        saved.Save();

        var service = new SettingsService(path);
        service.Load();
        var settings = service.Current;
        Assert.Equal(("Ann", 0.25), (settings.PlayerName, settings.SoundVolume));
        Assert.Equal(KeyLayouts.Modern, settings.KeyBindings);
        Assert.Equal(s.Window, settings.Window);
        Assert.Equal(s.Panels, settings.Panels);

        // The tuple follows the settings in the order they were set: SmoothMotion shows up as
        // RecordScene, and both mixer volumes follow SoundVolume.
        var audio = new AudioService();
        var controller = Controller(TestData.DataDirectory(), settings, audio);
        var game = controller.Game;
        (bool, bool, bool, bool, bool, bool, float, float) Applied() =>
            (game.Sounds.SoundEnabled, game.Sounds.SpeechEnabled, controller.Music.Enabled,
             game.ScrollingBackground, game.RecordScene, game.SmartAim, audio.Mixer.EffectsVolume, audio.Mixer.StreamVolume);
        Assert.Equal((false, false, false, false, false, false, 0.25f, 0.25f), Applied());

        // Changed settings take effect only through ApplySettings.
        settings.Sound = settings.Music = settings.Speech = settings.ScrollingBackground = settings.SmoothMotion = settings.SmartAim = true;
        settings.SoundVolume = 0.5;
        controller.ApplySettings();
        Assert.Equal((true, true, true, true, true, true, 0.5f, 0.5f), Applied());
    }

    [Fact]
    public void TheGameStepsAtTheUpdateSpeedWithinItsBounds()
    {
        // Speed 20 gives a 50 ms tick, so there is no frame at 49 ms and the first frame comes at
        // 50.
        var settings = new GameSettings { UpdateSpeed = 20 };
        var controller = Controller(TestData.DataDirectory(), settings);
        controller.Update(0);
        controller.Update(49);
        Assert.Equal(0, controller.Game.FrameCounter);
        controller.Update(50);
        Assert.Equal(1, controller.Game.FrameCounter);

        // TickMs reads the settings live and acts as if the speed were held to 5 to 30: 100 gives
        // 1000 / 30 = 33 ms and 0 gives 1000 / 5 = 200 ms.
        settings.UpdateSpeed = 100;
        Assert.Equal(33, controller.TickMs);
        settings.UpdateSpeed = 0;
        Assert.Equal(200, controller.TickMs);
    }

    [Fact]
    public void ResolutionAndWidthSwitchTheArtAndTheView()
    {
        // Art exists only for Low and Medium.
        string dir = TestData.DataDirectory([ArtResolution.Low, ArtResolution.Medium]);
        var controller = Controller(dir, new GameSettings { Resolution = (int)ArtResolution.Low });
        int version = controller.FrameVersion;

        controller.SetResolution(ArtResolution.Medium);
        Assert.Equal(10, controller.Game.Art.S);
        Assert.True(controller.FrameVersion > version);
        controller.SetResolution(ArtResolution.High); // not on disk: the first one present
        // Low's art, with S 8, is loaded, yet the setting keeps the High choice.
        Assert.Equal(8, controller.Game.Art.S);
        Assert.Equal((int)ArtResolution.High, controller.Settings.Resolution);

        // Forty columns of S = 8 pixels give a front 320 pixels wide.
        controller.SetPlayfieldWidth(40);
        Assert.Equal(40 * 8, controller.Front.Width);
    }

    [Fact]
    public void NormalizedBringsBadValuesBackIntoRange()
    {
        // Each field is out of range and comes back at a bound: 99 becomes 30, -1 becomes 0, 50
        // becomes 60, the volumes become 1 and 0, 4 becomes 10, 7 becomes 2 and 0.5 becomes 0.75.
        var settings = new GameSettings
        {
            UpdateSpeed = 99, Resolution = -1, PlayfieldWidth = 50, SoundVolume = 2, MusicVolume = -1,
            ProcLength = 4, LastGameMode = 7, PanelScale = 0.5, KeyBindings = [1, 2, 3],
        }.Normalized();
        Assert.Equal((30, 0, 60, 1.0, 0.0, 10, 2, 0.75),
            (settings.UpdateSpeed, settings.Resolution, settings.PlayfieldWidth, settings.SoundVolume,
             settings.MusicVolume, settings.ProcLength, settings.LastGameMode, settings.PanelScale));
        // Three bindings do not make a full layout, so the layout is dropped.
        Assert.Null(settings.KeyBindings);

        // A layout that uses one key twice is dropped as well.
        var twice = KeyLayouts.OldSchool;
        twice[1] = twice[0];
        Assert.Null(new GameSettings { KeyBindings = twice }.Normalized().KeyBindings);
    }

    [Fact]
    public void ADamagedSettingsFileGivesTheDefaults()
    {
        string path = Path.Combine(TestData.NewDirectory(), "settings.json");
        // For truncated JSON, Load does not throw; it falls back to the defaults, speed 15 with
        // sound on.
        File.WriteAllText(path, "{\"UpdateSpeed\": 20, \"Sound\": fal");
        var service = new SettingsService(path);
        service.Load();
        Assert.Equal((15, true), (service.Current.UpdateSpeed, service.Current.Sound));

        // Well-formed JSON still goes through the range check: speed 1 becomes 5, and a one-key
        // layout is dropped.
        File.WriteAllText(path, "{\"UpdateSpeed\": 1, \"KeyBindings\": [70]}");
        service.Load();
        Assert.Equal(5, service.Current.UpdateSpeed);
        Assert.Null(service.Current.KeyBindings);
    }

    // ---- key bindings ----

    [Fact]
    public void KeysDriveTheBoundActions()
    {
        var controller = Controller(TestData.DataDirectory());
        var input = controller.Game.Input;
        // With the default bindings, space is Fire and keypad 4 is Left.
        controller.Key(Space, true);
        controller.Key(NumPad4, true); // number lock off: the keypad arrives as the arrows
        Assert.True(input.Held(GameAction.Fire) && input.Held(GameAction.Left));
        controller.Key(Space, false);
        Assert.False(input.Held(GameAction.Fire));
    }

    [Fact]
    public void AKeyBoundToTwoActionsDrivesBothAndOutOfRangeBindingsAreIgnored()
    {
        var controller = Controller(TestData.DataDirectory());
        var bindings = controller.Game.KeyBindings;
        // Detonate shares Fire's key, UseEquipment points one past the end of KeyTable, and Up is
        // negative. Pressing space must drive both shared actions without the bad indexes causing
        // an error.
        bindings[(int)GameAction.Detonate] = bindings[(int)GameAction.Fire];
        bindings[(int)GameAction.UseEquipment] = GameController.KeyTable.Length;
        bindings[(int)GameAction.Up] = -1;
        controller.Key(Space, true);
        Assert.True(controller.Game.Input.Held(GameAction.Fire) && controller.Game.Input.Held(GameAction.Detonate));
    }

    [Fact]
    public void PresetsAreRecognisedAndSurviveTheSettingsCheck()
    {
        // NameOf names a layout only when it matches a preset entry for entry; swapping two keys
        // gives null.
        Assert.Equal("Old School", KeyLayouts.NameOf(KeyLayouts.OldSchool));
        Assert.Equal("Modern", KeyLayouts.NameOf(KeyLayouts.Modern));
        var own = KeyLayouts.Modern;
        (own[0], own[1]) = (own[1], own[0]);
        Assert.Null(KeyLayouts.NameOf(own));
        Assert.Equal(KeyLayouts.Modern, new GameSettings { KeyBindings = KeyLayouts.Modern }.Normalized().KeyBindings);
        // Bindings are indexes into KeyTable, and Modern's Fire index gives the space key.
        Assert.Equal(Space, GameController.KeyTable[KeyLayouts.Modern[(int)GameAction.Fire]]);
    }

    [Fact]
    public void SettingsBindingsAreCopiedIntoTheGameAtTheTitle()
    {
        var settings = new GameSettings { KeyBindings = KeyLayouts.Modern, PlayerName = "Ann" };
        var controller = Controller(TestData.DataDirectory(), settings);
        // Start shows the title with the settings' player name and copies the settings' bindings
        // into the game.
        controller.Start();
        Assert.Equal(1, view.Count(nameof(IGameView.ShowTitle)));
        Assert.Equal("Ann", view.LastPlayer);
        Assert.Equal(KeyLayouts.Modern, controller.Game.KeyBindings);
    }

    [Fact]
    public void TheProfileKeepsThePlayersBindings()
    {
        string dir = TestData.DataDirectory();
        var first = Controller(dir);
        first.Game.PlayerName = "Ann";
        KeyLayouts.Modern.CopyTo(first.Game.KeyBindings, 0);
        // SaveThg writes Ann's profile into the save directory that the second controller shares.
        first.Game.SaveThg();

        var second = Controller(dir);
        second.Start();
        view.Mode = GameModeChoice.Cancel;
        // Logging in as Ann on a second controller over the same directory brings back the
        // bindings the first one saved.
        second.Login("Ann");
        Assert.Equal(KeyLayouts.Modern, second.Game.KeyBindings);
    }
}
