namespace Thexder.Services;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

/// <summary>
/// The player's settings, saved as JSON: window placement, per-panel placement, volumes, and the
/// player's name. Every value is validated on load, so a damaged file costs nothing.
/// </summary>
internal sealed class GameSettings
{
    public string PlayerName { get; set; } = "";
    public bool Fullscreen { get; set; }
    public WindowPlacement? Window { get; set; }
    public Dictionary<string, PanelPlacement>? Panels { get; set; }

    /// <summary>
    /// How much a panel grows as the window grows: zero keeps every fixed pixel size, anything
    /// above ties each panel and its controls to the size the window opened at.
    /// </summary>
    public double PanelScale { get; set; }

    /// <summary>
    /// Where the boundary between the playfield row and the lower panels was left. Zero asks
    /// for the window's default height.
    /// </summary>
    public double MapHeight { get; set; }

    /// <summary>
    /// The generated mission's theme and whether it ends with a boss.
    /// </summary>
    public int ProcTheme { get; set; }
    public bool ProcBoss { get; set; }

    /// <summary>
    /// The mode the Start Game menu opens on.
    /// </summary>
    public int LastGameMode { get; set; }

    /// <summary>
    /// Key bindings, one per control. Null keeps the keyboard defaults, and so does anything
    /// invalid in here: a stale file rebinds a control rather than locking it.
    /// </summary>
    public int[]? KeyBindings { get; set; }

    /// <summary>
    /// System.Text.Json builds the object with this constructor, so these defaults fill any field
    /// the file lacks.
    /// </summary>
    public int UpdateSpeed { get; set; } = 15;
    public int Resolution { get; set; } = 2;
    public int PlayfieldWidth { get; set; } = 60;
    public bool Sound { get; set; } = true;
    public bool Music { get; set; } = true;
    public bool Speech { get; set; } = true;
    public bool ScrollingBackground { get; set; } = true;
    public bool SmoothMotion { get; set; } = true;
    public bool SmartAim { get; set; } = true;
    public int Difficulty { get; set; } = 2;
    public bool ShowMap { get; set; } = true;
    public bool ShowWeapons { get; set; } = true;
    public bool ShowEquipment { get; set; } = true;
    public bool ShowEnemyStatus { get; set; } = true;
    public double SoundVolume { get; set; } = 0.45;
    public double MusicVolume { get; set; } = 0.45;
    public bool MenuAnimations { get; set; } = true;

    /// <summary>
    /// Procedure mission shape: size (0–4), length (0, 3, 5, or 10), and difficulty (0–4).
    /// </summary>
    public int ProcSize { get; set; } = 1;
    public int ProcLength { get; set; } = 10;
    public int ProcDifficulty { get; set; } = 2;

    /// <summary>
    /// Keeps the chosen values inside what the game, the renderer, and the paint loop can take.
    /// </summary>
    public GameSettings Normalized()
    {
        ProcSize = Math.Clamp(ProcSize, 0, 4);
        // Any other length falls back to 10, not to the nearest allowed value.
        ProcLength = ProcLength is 0 or 3 or 5 or 10 ? ProcLength : 10;
        ProcDifficulty = Math.Clamp(ProcDifficulty, 0, 4);
        ProcTheme = Math.Clamp(ProcTheme, 0, 10);
        LastGameMode = Math.Clamp(LastGameMode, 0, 2);
        // A saved binding is only usable whole and in range; anything else is dropped so a stale
        // or hand-edited file rebinds a control instead of locking it out.
        if (KeyBindings is { } bindings
            && (bindings.Length != Core.Game.GameInput.ActionCount
                || bindings.Any(k => k is < 0 or >= 62)
                || bindings.Distinct().Count() != bindings.Length))
        {
            KeyBindings = null;
        }
        UpdateSpeed = Math.Clamp(UpdateSpeed, 5, 30);
        Resolution = Math.Clamp(Resolution, 0, 2);
        // Any width other than 40 becomes 60.
        PlayfieldWidth = PlayfieldWidth == 40 ? 40 : 60;
        Difficulty = Math.Clamp(Difficulty, 0, 4);
        SoundVolume = Math.Clamp(SoundVolume, 0, 1);
        MusicVolume = Math.Clamp(MusicVolume, 0, 1);
        // Zero or below turns scaling off. Positive values clamp, so 0.5 becomes 0.75 and 6
        // becomes 4.
        PanelScale = PanelScale <= 0 ? 0 : Math.Clamp(PanelScale, 0.75, 4.0);
        return this;
    }
}

/// <summary>
/// Where the window was.
/// </summary>
internal sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized);

internal sealed record PanelPlacement(bool Docked, double Left, double Top, double Width, double Height);

internal sealed class SettingsService
{
    /// <summary>
    /// Null members (Window, Panels, KeyBindings) are left out when writing, and read back as null
    /// when absent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string path;

    /// <summary>
    /// Defaults until Load succeeds. A missing file leaves them in place.
    /// </summary>
    public GameSettings Current { get; private set; } = new();

    public SettingsService(string? path = null) =>
        this.path = path ?? Utils.AppPaths.SettingsFile;

    public void Load()
    {
        try
        {
            if (File.Exists(path))
            {
                // A file holding only JSON null yields the defaults. Normalized fixes values in
                // place and returns the same object.
                Current = (JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(path), Json)
                    ?? new GameSettings()).Normalized();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not read {Path}; using defaults", path);
            Current = new GameSettings();
        }
    }

    public void Save()
    {
        try
        {
            // Creates the settings folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Normalizing first keeps the file to in-range values. It also changes Current itself.
            File.WriteAllText(path, JsonSerializer.Serialize(Current.Normalized(), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not write {Path}", path);
        }
    }
}
