using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using Thexder.Core.Game;

namespace Thexder.Feature.Procedural;

/// <summary>What the player chose when starting a random game, and how far they've got in it.</summary>
internal sealed class ProcSave
{
    public int Version { get; set; } = 1;
    public ProcKind Kind { get; set; }
    public ulong Seed { get; set; }
    public MapSize Size { get; set; } = MapSize.Standard;
    public int Difficulty { get; set; } = 2;
    public int Length { get; set; } = 10;
    public bool Boss { get; set; }
    public int Theme { get; set; } = 1;
    public bool Started { get; set; }

    // Progress of the current random game
    public int Stage { get; set; } = 1; // the world's 1-based counter: the theme is ((Stage - 1) % 10) + 1
    public int Level { get; set; } = 1; // 1..5
    public bool Completed { get; set; }
    public long TotalScore { get; set; }
    public int LevelsDone { get; set; }

    // The ship at the start of the current world
    public int[] WorldStart { get; set; }
    public string Inventory { get; set; }
    public DateTime Saved { get; set; }
}

/// <summary>One random game: a seed, a size, and the levels it builds one at a time as the player goes.</summary>
internal sealed class ProcGame : IProceduralGame
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ClassicLibrary lib;
    private readonly string file;
    private readonly Func<int, string> planetName;

    private ProcGame(ProcSave save, ClassicLibrary lib, string file, Func<int, string> planetName)
    {
        Settings = save;
        this.lib = lib;
        this.file = file;
        this.planetName = planetName;
    }

    public ProcSave Settings { get; }

    /// <summary>Tells the two kinds of random game apart: <c>arc</c> for the campaign,
    /// <c>map</c> for the others.</summary>
    public string SavePrefix => Settings.Kind == ProcKind.Campaign ? "arc" : "map";
    /// <summary>
    /// In a campaign the world goes round 1 to 10 (stage 12 is world 2); other games use Theme,
    /// clamped into that range.
    /// </summary>
    public int World => Settings.Kind == ProcKind.Campaign ? (Settings.Stage - 1) % 10 + 1
        : System.Math.Clamp(Settings.Theme, 1, 10);
    public int Level => Settings.Level;
    /// <summary>
    /// Outside a campaign this is at most 10, so the enemy count never gets the later-world boost.
    /// </summary>
    public int Stage => Settings.Kind == ProcKind.Campaign ? Settings.Stage : World;
    public int Difficulty => Settings.Difficulty;
    public bool IsNew => !Settings.Started;
    public bool PlaysBriefings => Settings.Kind == ProcKind.Campaign;

    /// <summary>
    /// Each player and each kind of game has a file of its own, so a campaign and a random map
    /// don't overwrite each other.
    /// </summary>
    public static string FileFor(string saveDirectory, string player, ProcKind kind)
        => System.IO.Path.Combine(saveDirectory, $"{player}~{(kind == ProcKind.Campaign ? "arc" : "map")}.thp");

    public static ProcGame Create(ProcSave settings, ClassicLibrary lib, string saveDirectory, string player, Func<int, string> planetName)
    {
        settings.Stage = 1;
        // A single map starts at level 5 when it has a boss and at level 3 otherwise; a campaign
        // starts at 1.
        settings.Level = settings.Kind == ProcKind.Single ? (settings.Boss ? 5 : 3) : 1;
        settings.Started = false;
        settings.Completed = false;
        return new ProcGame(settings, lib, FileFor(saveDirectory, player, settings.Kind), planetName);
    }

    public static ProcGame Load(ClassicLibrary lib, string saveDirectory, string player, ProcKind kind, Func<int, string> planetName)
    {
        var file = FileFor(saveDirectory, player, kind);
        try
        {
            if (!File.Exists(file)) return null;
            var settings = JsonSerializer.Deserialize<ProcSave>(File.ReadAllText(file), Json);
            // Finished saves, and saves of the other kind, count as having no game to continue.
            if (settings == null || settings.Completed || settings.Kind != kind) return null;
            return new ProcGame(settings, lib, file, planetName);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not read {Path}", file);
            return null;
        }
    }

    public void RestoreInto(ThexderGame game)
    {
        var start = game.ProcWorldStart;
        var saved = Settings.WorldStart;
        // With fewer than three saved values the ship starts fresh.
        if (saved is { Length: >= 3 })
        {
            start.Weapon = saved[0];
            start.Energy = saved[1];
            start.MaxEnergy = saved[2];
            if (Settings.Inventory != null)
            {
                var bytes = Convert.FromBase64String(Settings.Inventory);
                // Save always writes exactly 264 bytes; anything shorter is ignored.
                if (bytes.Length >= Inventory.ByteSize) start.Inventory.Read(bytes);
            }
        }
        else start.Energy = 0; // gives you the start-of-game ship
    }

    public string Title
    {
        get
        {
            var name = planetName(World);
            if (Settings.Kind == ProcKind.Single) return $"{name} - Random map";
            string of = Settings.Length > 0 ? $"world {Settings.Stage} of {Settings.Length}" : $"world {Settings.Stage}";
            return $"{name} - Level {Settings.Level} ({of})";
        }
    }

    public LevelData BuildLevel()
    {
        // The seed depends only on the game seed, stage and level, so replaying a level rebuilds
        // the same map.
        var request = new GenRequest(LevelSeed(Settings.Seed, Settings.Stage, Settings.Level), World, Settings.Level,
            Settings.Size, Settings.Difficulty, Stage, Title);
        return LevelGenerator.Generate(request, lib, 8);
    }

    /// <summary>The seed of one level of a game, spread out well so the levels of nearby games don't look alike.</summary>
    public static ulong LevelSeed(ulong seed, int stage, int level)
    {
        // The stage goes into the high 32 bits and the level is multiplied by a constant. The
        // unsigned shifts (>>>) keep the sign bit from spreading while the bits are mixed.
        long z = (long)seed ^ ((long)stage << 32) ^ (level * -7046029254386353131L);
        z = (z ^ (z >>> 33)) * -49064778989728563L;
        return (ulong)(z ^ (z >>> 33));
    }

    /// <summary>Marks a level done and decides where it goes next: onward, or into the briefing for
    /// the next world.</summary>
    public ProcStep Finish(uint score)
    {
        Settings.TotalScore += score;
        Settings.LevelsDone++;
        ProcStep step;
        if (Settings.Kind == ProcKind.Single)
        {
            Settings.Completed = true;
            step = ProcStep.Finished;
        }
        else if (Settings.Level < 5)
        {
            Settings.Level++;
            step = ProcStep.NextLevel;
        }
        else if (Settings.Length > 0 && Settings.Stage >= Settings.Length)
        {
            Settings.Completed = true;
            step = ProcStep.Finished;
        }
        else
        {
            Settings.Stage++;
            Settings.Level = 1;
            step = ProcStep.NextWorld;
        }
        // Written on every finish, so progress is kept even when Save is not called.
        Write();
        return step;
    }

    /// <summary>The world's levels start again from the first.</summary>
    public void RestartWorld() => Settings.Level = 1;

    /// <summary>Saves the game at the point it has made it to (a level to play, a world to be briefed about).</summary>
    public void Save(ThexderGame game)
    {
        // Once saved, the game no longer counts as new.
        Settings.Started = true;
        var start = game.ProcWorldStart;
        Settings.WorldStart = [start.Weapon, start.Energy, start.MaxEnergy];
        var inventory = new byte[Inventory.ByteSize];
        start.Inventory.Write(inventory);
        Settings.Inventory = Convert.ToBase64String(inventory);
        Write();
    }

    private void Write()
    {
        Settings.Saved = DateTime.Now;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(Settings, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Could not save {Path}", file);
        }
    }

    /// <summary>
    /// NextInt64's upper bound is excluded, so seeds run from 1 to 999,999,998.
    /// </summary>
    public static ulong NewSeed() => (ulong)Random.Shared.NextInt64(1, 999_999_999);
}
