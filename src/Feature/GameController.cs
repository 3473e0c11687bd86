using System.IO;
using Serilog;
using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Core.Engine;
using Thexder.Core.Game;
using Thexder.Feature.Audio;
using Thexder.Feature.Procedural;
using Thexder.Feature.Video;
using Thexder.Services;
using Thexder.Services.Network;
using Thexder.Utils;

namespace Thexder.Feature;

/// <summary>
/// The running game: keeps the engine's latest frame for the view, steps it at the configured rate and translates
/// the keyboard into actions. No windowing API — the view is an <see cref="IGameView"/>.
/// </summary>
internal sealed class GameController : IGameHost, IDisposable
{
    private readonly IGameView view;
    private readonly AudioService? audio;
    private readonly SoundMixer mixer;
    private readonly PeResourceFile exe;
    private DemoLoop? demoLoop;
    private long accumulated;
    private long lastUpdate = -1;
    private long lastSmoothRender = -1;

    /// <summary>The playfield for the WPF view.</summary>
    public FrameBuffer Front { get; private set; } = new(1, 1);

    /// <summary>The playfield drawn between game steps, for smooth motion.</summary>
    public FrameBuffer SmoothFrame { get; private set; } = new(1, 1);

    public GameController(GameSettings settings, string dataDirectory, AudioService? audio, IGameView view)
    {
        Settings = settings; DataDirectory = dataDirectory; this.audio = audio; this.view = view;

        // Without an audio service a local mixer stands in, so the sound board and movie player
        // always have one to feed.
        mixer = audio?.Mixer ?? new(16);
        exe = PeResourceFile.Open(Path.Combine(dataDirectory, "THEXDER.EXE"));
        Strings = exe.ReadStringTable();
        var sounds = new SoundBoard(mixer, SoundBoard.ReadTable(exe), LoadWave, null);
        var art = Art((ArtResolution)settings.Resolution);
        Game = new(art, sounds, new((uint)Environment.TickCount), this, dataDirectory)
        { SaveDirectory = AppPaths.SaveDirectory, ExeStrings = Strings };
        Game.ResizeView(settings.PlayfieldWidth);
        Game.FramePresented += OnFramePresented;
        Game.TitleScreenRequested += () =>
        {
            // Null bindings in the settings leave the game's own bindings in place.
            Settings.KeyBindings?.CopyTo(Game.KeyBindings, 0);
            view.ShowTitle(Game.KnownPlayers().ToList(), Settings.PlayerName);
        };
        Game.CodewordRequested += OnCodewordRequested;

        Net = new(Game);
        Cycler = new(Game.Palette); Cycler.Reset();
        Music = new(audio?.Music, dataDirectory);
        Movie = new(mixer);
        Movie.Finished += OnMovieFinished;
        ApplySettings();
        // The session only begins when the player asks for a game (see Start).
    }

    public GameSettings Settings { get; }
    public string DataDirectory { get; }
    public IReadOnlyDictionary<int, string> Strings { get; }

    public ThexderGame Game { get; }
    public PaletteCycler Cycler { get; }
    public MusicPlayer Music { get; }
    public NetGame Net { get; }
    public MoviePlayer Movie { get; }

    /// <summary>The offset the engine wants the last frame shifted by.</summary>
    public (int X, int Y) FrontShake { get; private set; }

    /// <summary>Bumps with every new playfield frame — the view stages a copy when it changes.</summary>
    public int FrameVersion { get; private set; }
    public int PaletteVersion { get; private set; }

    /// <summary>True while the window is iconised: no stepping.</summary>
    public bool Minimized { get; set; }

    /// <summary>True while the window has lost the keyboard focus.</summary>
    public bool Held { get; set; }

    /// <summary>
    /// Draws the playfield into <see cref="SmoothFrame"/> at the current interpolation phase between game steps.
    /// Returns false when there is nothing to interpolate; the game's own frame stands.
    /// </summary>
    public bool RenderSmooth()
    {
        var game = Game;
        if (!Settings.SmoothMotion || Minimized || !game.SceneValid || !game.SessionActive
            || game.Player.PlayState != PlayerState.Running || game.MoviePlaying)
            return false;
        if (SmoothFrame.Width != game.ViewWidthPx || SmoothFrame.Height != game.ViewHeightPx)
            SmoothFrame = new(game.ViewWidthPx, game.ViewHeightPx);
        // The phase is the fraction of a step already elapsed; with TickMs 50 and 20 ms
        // accumulated it is 0.4. Held or paused pins it at 1, the last stepped frame.
        double phase = Held || game.PauseCount > 0 ? 1 : (double)accumulated / TickMs;
        long now = lastUpdate;
        // This is measured between Update timestamps, not the wall clock; the first call gives 0.
        double cycleMs = lastSmoothRender < 0 ? 0 : now - lastSmoothRender;
        lastSmoothRender = now;
        return game.RenderSmooth(phase, SmoothFrame, cycleMs);
    }

    /// <summary>
    /// With UpdateSpeed 20 this is 50 ms; 60 gives 16, raised to 33; 0 or less counts as 1 and
    /// gives 1000, cut to 200.
    /// </summary>
    public int TickMs => Math.Clamp(1000 / Math.Max(1, Settings.UpdateSpeed), 33, 200);
    public bool Kiosk => demoLoop != null;

    /// <summary>Called when the player begins a game.</summary>
    public void Start() => Game.Start();
    /// <summary>The title screen as a kiosk: the game's own demo loop, nothing else to do.</summary>
    public void StartKiosk() => demoLoop = new(Game, DataDirectory, view);
    
    public void Update(long nowMs)
    {
        // On the first call elapsed is 0, so nothing steps.
        if (lastUpdate < 0) lastUpdate = nowMs;
        long elapsed = nowMs - lastUpdate;
        lastUpdate = nowMs;
        // lastUpdate has already moved on, so time spent minimised or unfocused is never caught up
        // in a burst.
        if (Minimized || Held) { accumulated = 0; return; }

        // Kept up outside the catch-up: stragglers still need their answers while the session steps.
        Net.Poll();
        demoLoop?.Update(nowMs);

        int tick = TickMs;
        // The backlog is capped at ten steps, and at most two run per call. With a 50 ms tick, a
        // 2-second stall keeps 500 ms, which drains over later calls.
        accumulated = Math.Min(accumulated + elapsed, tick * 10); // never a spiral of catching up
        for (int i = 0; accumulated >= tick && i < 2; i++)
        {
            accumulated -= tick;
            // Palette cycling advances only with game steps, so it pauses with the game.
            if (Cycler.Update(nowMs)) PaletteVersion++;
            Game.GameFrame();
        }
        // The movie is pumped once per call, not per step, because its timing comes from its own
        // clock.
        if (Movie.IsPlaying) Movie.Update();
    }

    /// <summary>vk 96-111: the numeric keypad. With NumLock off Windows reports these as the editing keys.</summary>
    public static int NumLockOff(int vk) => vk switch
    {
        0x60 => 0x2D, 0x61 => 0x23, 0x62 => 0x28, 0x63 => 0x22, 0x64 => 0x25, 0x65 => 0x0C,
        0x66 => 0x27, 0x67 => 0x24, 0x68 => 0x26, 0x69 => 0x21, 0x6E => 0x2E,
        _ => vk,
    };

    /// <summary>
    /// Bindings are indices into this table, not key codes. Reordering it changes what every stored
    /// binding and the Modern layout mean.
    /// </summary>
    public static readonly int[] KeyTable =
    {
        0x08, 0x09, 0x0C, 0x0D, 0x13, 0x20, 0x29,
        0x2B,0x2C,0x2D,0x2E,0x2F,0x30,0x31,0x32,0x33,0x34,0x35,0x36,0x37,0x38,0x39,
        0x41,0x42,0x43,0x44,0x45,0x46,0x47,0x48,0x49,0x4A,0x4B,0x4C,0x4D,0x4E,0x4F,
        0x50,0x51,0x52,0x53,0x54,0x55,0x56,0x57,0x58,0x59,0x5A,
        0x6A,0x6B,0x6C,0x6D,0x6E,0x6F,
        0x21,0x22,0x23,0x24,0x25,0x26,0x27,0x28,
    };

    public void Key(int vk, bool down)
    {
        vk = NumLockOff(vk);
        // Every key by its own code: the cheats combo and the spares stay reachable on any rebinding.
        Game.Input.SetKey(vk, down);
        // There are 19 actions. Negative or out-of-range bindings are ignored, and a key bound to
        // several actions drives all of them.
        for (int i = 0; i < GameInput.ActionCount; i++)
        {
            int binding = Game.KeyBindings[i];
            if (binding >= 0 && binding < KeyTable.Length && KeyTable[binding] == vk)
                Game.Input.SetAction((GameAction)i, down);
        }
        // Cheats combo: T + X
        Game.Input.CheatCombo = Game.Input.IsKeyHeld(0x54) && Game.Input.IsKeyHeld(0x58);
        // Only presses count as activity.
        if (down) Game.Touch();
    }

    /// <summary>
    /// Key names come from string table entries 500 and up, with a generic name when an entry is
    /// absent.
    /// </summary>
    public string KeyName(int index) => Strings.TryGetValue(500 + index, out var name) ? name : $"Key {index}";

    private void OnCodewordRequested()
    {
        // Held actions are released before the dialog takes the keyboard, so none stays pressed
        // while it is open.
        Game.Input.ReleaseAll();
        string text = view.AskCodeword();
        // An empty or cancelled answer leaves the game untouched.
        if (!string.IsNullOrEmpty(text)) Game.ApplyCodeword(text);
    }

    private void OnFramePresented()
    {
        var f = Game.Screen;
        if (Front.Width != f.Width || Front.Height != f.Height) Front = new(f.Width, f.Height);
        // This is a copy, so the next frame the engine draws into its screen cannot change what
        // the view is showing.
        Array.Copy(f.Pixels, Front.Pixels, f.Pixels.Length);
        FrontShake = Game.ShakeOffset;
        FrameVersion++;
    }

    public void ApplySettings()
    {
        // Scene recording feeds RenderSmooth; without smooth motion there is nothing to record.
        Game.RecordScene = Settings.SmoothMotion;
        Game.SmartAim = Settings.SmartAim;
        Game.Sounds.SoundEnabled = Settings.Sound;
        Game.Sounds.SpeechEnabled = Settings.Speech;
        Game.ScrollingBackground = Settings.ScrollingBackground;
        mixer.EffectsVolume = (float)Settings.SoundVolume;
        // The movie's audio goes through the streaming path — it needs its own level.
        mixer.StreamVolume = (float)Settings.SoundVolume;
        Music.SetVolume((float)Settings.MusicVolume);
        // Music is only toggled on a change, so re-applying unchanged settings does not restart or
        // cut it.
        if (Music.Enabled != Settings.Music)
        {
            Music.Enabled = Settings.Music;
            if (Settings.Music) Music.Resume(); else Music.Stop();
        }
    }

    /// <summary>Switches the art to another resolution and redraws the screen.</summary>
    public void SetResolution(ArtResolution resolution)
    {
        Settings.Resolution = (int)resolution;
        Game.ApplyArt(Art(resolution));
        Cycler.Reset();
        RedrawStatic();
    }

    public void SetPlayfieldWidth(int cells)
    {
        Settings.PlayfieldWidth = cells;
        Game.ResizeView(cells);
        RedrawStatic();
    }

    /// <summary>Re-sends the screen's static parts — after anything that replaced the whole frame.</summary>
    public void RedrawStatic()
    {
        if (!Game.SessionActive && !Game.MoviePlaying) Game.DrawTitleScreen();
        else if (Game.Player.PlayState == PlayerState.LevelOver) Game.RedrawScoreScreen();
    }

    public bool HasResolution(ArtResolution resolution) => ResourceLibrary.Exists(DataDirectory, resolution);

    private readonly Dictionary<ArtResolution, GameArt> artByResolution = new();

    private GameArt Art(ArtResolution resolution)
    {
        // A missing resolution falls back to the first one present. First throws when none exists.
        if (!HasResolution(resolution)) resolution = Enum.GetValues<ArtResolution>().First(HasResolution);
        // Art is cached per resolution so switching back reuses it. All cached art is disposed in
        // Dispose.
        if (!artByResolution.TryGetValue(resolution, out var art))
            artByResolution[resolution] = art = new(ResourceLibrary.Open(DataDirectory, resolution));
        return art;
    }

    private WaveFile LoadWave(string name)
    {
        string path = Path.Combine(DataDirectory, "WAVE", name + ".WAV");
        try { return File.Exists(path) ? WaveFile.Load(path) : null; }
        catch (InvalidDataException e) { Log.Warning(e, "Bad sound {Name}", name); return null; }
    }

    public void PlayMovie(string name)
    {
        Music.Stop();
        // A movie that cannot be opened is skipped, and the game moves straight on.
        if (Movie.Start(Path.Combine(DataDirectory, name))) view.MovieStarted();
        else Game.Advance();
    }

    public void StopMovie()
    {
        Movie.Stop();
        view.MovieStopped();
        Music.Resume();
    }

    private void OnMovieFinished()
    {
        view.MovieStopped();
        // Only a movie the game is still waiting on advances it. StopMovie does not raise
        // Finished, so it never advances.
        if (Game.MoviePlaying) Game.Advance();
    }

    public void StartLevelMusic(int world, int level)
    {
        // World 0 or above 10 picks a random world from 1 to 10 and a level from 1 to 5.
        if (world is 0 or > 10) { world = Game.Random.Next() % 10 + 1; level = Game.Random.Next() % 5 + 1; }
        Music.PlayLevel(world, level);
    }

    public void StopMusic() => Music.Stop();
    public void ShowScoreButtons(bool show) => view.ShowScoreButtons(show);
    public string AskCodeword() => view.AskCodeword();
    public bool AskYesNo(string text, string caption) => view.AskYesNo(text, caption);
    public void ShowMessage(string text, string caption) => view.ShowMessage(text, caption);
    public void ShowHallOfFame(int world, int level) => view.ShowHallOfFame(world, level);
    public void Quit() => view.Quit();

    public int? ChooseGame(IReadOnlyList<(int World, int Level)> progress, int lastDifficulty)
    {
        // A row's position in the list is its difficulty.
        var rows = progress.Select((p, d) => (Name: Game.DifficultyName(d), Detail: $"World {p.World} · Level {p.Level}"))
            .ToList();
        return view.ChooseGame(rows, lastDifficulty);
    }

    public int ChooseDifficulty(int current) =>
        view.ChooseDifficulty(Enumerable.Range(0, 5).Select(Game.DifficultyName).ToList(), current);

    public GameModeChoice ChooseGameMode()
    {
        Game.Input.ReleaseAll();
        return view.ChooseGameMode();
    }

    public void ProceduralFinished() => view.ProceduralFinished();
    public ClassicLibrary Library => ClassicLibrary.For(DataDirectory);

    /// <summary>Hides the title, remembers the player's name and logs the game in under it.</summary>
    public void Login(string name)
    {
        view.HideTitle();
        Settings.PlayerName = name;
        Game.Login(name);
    }

    public void Dispose()
    {
        Net.Dispose();
        Movie.Dispose();
        Music.Stop();
        // The art is released before the executable's resources.
        foreach (var art in artByResolution.Values) art.Dispose();
        exe.Dispose();
    }
}

/// <summary>The keyboard layouts the Configure dialog offers, as the game's binding arrays.</summary>
internal static class KeyLayouts
{
    /// <summary>The game's own defaults.</summary>
    public static int[] OldSchool => (int[])ThexderGame.DefaultKeyBindings.Clone();

    /// <summary>WASD movement, space to fire and nearby letter and digit keys for the rest.</summary>
    public static int[] Modern => Indices(
        0x20, 0x52, 0x32, 0x33, 0x31, 0x46, 0x57, 0x53, 0x41, 0x44, 0x51,
        0x45, 0x5A, 0x43, 0x4C, 0x4A, 0x55, 0x4F, 0x4B);

    /// <summary>The preset the array matches, by name; null when the player has hand-made it.</summary>
    public static string? NameOf(int[] bindings) =>
        bindings.SequenceEqual(ThexderGame.DefaultKeyBindings) ? "Old School"
        : bindings.SequenceEqual(Modern) ? "Modern" : null;

    private static int[] Indices(params int[] keys) =>
        keys.Select(k => Array.IndexOf(GameController.KeyTable, k)).ToArray();
}
