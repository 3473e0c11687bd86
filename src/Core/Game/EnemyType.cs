/*
 * Describes enemy kinds as plain data: stats, sprite names, sounds, and parameters for dying,
 * explosions and remains, with arrays of EnemyWeapon and EnemyAttack entries. The System.Text.Json
 * attribute shows these objects go through that serializer. Most properties are init-only, but Id,
 * ShotDX and ShotDY have setters and can be changed after creation.
 */
using System.Text.Json.Serialization;

namespace Thexder.Core.Game;

internal readonly record struct EnemyWeapon(int Shot, int Dmg, int Chance);

internal sealed record EnemyAttack(int Chance, int W, int H, int Frames, int Mode, string SprL, string SprR, int Snd, int SndMode, int SndArg);

internal sealed class EnemyType
{
    public int Id { get; set; }

    public string Name { get; init; } = "";
    public bool IsBoss { get; init; }
    /// <summary>
    /// An entry whose Name is exactly "NA" counts as a placeholder; JsonIgnore keeps this computed
    /// value out of serialisation.
    /// </summary>
    [JsonIgnore] public bool IsPlaceholder => Name == "NA";

    public int Mode { get; init; }
    public int Speed { get; init; }
    public int Range { get; init; }
    public int Hp { get; init; }
    public int TouchDmg { get; init; }
    public int Flags { get; init; }
    public int AnimDelay { get; init; }
    public int HopHeight { get; init; }
    public int W { get; init; }
    public int H { get; init; }
    public int Frames { get; init; }

    public bool HasStand { get; init; }
    public int StandFrame { get; init; }

    /// <summary>
    /// Array properties default to empty arrays, so a definition that leaves them unset gets
    /// zero-length arrays, not null.
    /// </summary>
    public EnemyWeapon[] Weapons { get; init; } = [];
    public int Weapon { get; init; }
    public int ShotDX { get; set; }
    public int ShotDY { get; set; }
    public int AtkRange { get; init; }
    public int AtkCount { get; init; }
    public EnemyAttack[] Attacks { get; init; } = [];
    public int FlinchThr { get; init; }

    public int DieW { get; init; }
    public int DieH { get; init; }
    public int DieDX { get; init; }
    public int DieDY { get; init; }
    public int DieFrames { get; init; }
    public int TurnFrames { get; init; }

    public bool HasExpl { get; init; }
    public int BlastDmg { get; init; }
    public int BlastRad { get; init; }
    public int ExplCount { get; init; }
    public int ExplDelay0 { get; init; }
    /// <summary>
    /// Expl, ExplDelay, ExplDX and ExplDY are separate arrays read side by side; nothing here
    /// checks that their lengths match each other or ExplCount.
    /// </summary>
    public int[] Expl { get; init; } = [];
    public int[] ExplDelay { get; init; } = [];
    public int[] ExplDX { get; init; } = [];
    public int[] ExplDY { get; init; } = [];

    public int RemW { get; init; }
    public int RemH { get; init; }
    public int RemDX { get; init; }
    public int RemDY { get; init; }
    public int RemFrame { get; init; }
    public int RemFrames { get; init; }

    public int DieMode { get; init; }
    /// <summary>
    /// The sprite name strings have no default value, so each one stays null unless it is set.
    /// </summary>
    public string SprL { get; init; }
    public string SprR { get; init; }
    public string SprTurn { get; init; }
    public string SprDieL { get; init; }
    public string SprDieR { get; init; }
    public string SprFlinchL { get; init; }
    public string SprFlinchR { get; init; }

    public int IdleSnd { get; init; }
    public int IdleSndMode { get; init; }
    public int IdleSndArg { get; init; }
    public int HitSnd { get; init; }
    public int DieSnd { get; init; }
}
