/*
 * Builds a 43-entry table of item definitions indexed by item type. Every slot first gets a
 * default ItemDef, then the listed weapons, bombs and equipment replace theirs. Bomb entries also
 * carry a bomb sprite, its size and one or two explosion effects.
 */
namespace Thexder.Core.Game;

// Per-item behaviour, keyed by the item type constant.
// Usable has three flags, one per way an item can be used.
// Explosions lists the explosion effects of a bomb.
internal sealed record BombExplosion(string Sprite, int W, int H, int XOff, int YOff, int Frames, int Sound);

/// <summary>
/// Init-only properties, so an entry is fixed once the table is built.
/// </summary>
internal sealed class ItemDef
{
    /// <summary>
    /// By default all three flags are true, so any entry that Build does not override counts as
    /// usable every way.
    /// </summary>
    public bool[] Usable { get; init; } = [true, true, true];
    public int Damage { get; init; }
    public int JetpackBonus { get; init; }
    public int JumpBonus { get; init; }
    public int BlastRadius { get; init; }
    public int Timer { get; init; }
    public string? BombSprite { get; init; }
    public int BombW { get; init; }
    public int BombH { get; init; }
    /// <summary>
    /// Empty by default, so non-bomb items have no explosions.
    /// </summary>
    public BombExplosion[] Explosions { get; init; } = Array.Empty<BombExplosion>();
}

internal static class ItemTable
{
    /// <summary>
    /// 43 slots, more than the highest ItemType constant of 32, so the raw indices 33 and 34 fit.
    /// </summary>
    public const int Count = 43;

    /// <summary>
    /// Each call creates a new array and new entries, so callers never share definitions.
    /// </summary>
    public static ItemDef[] Build()
    {
        var table = new ItemDef[Count];
        // Filling every slot first means no entry is null, including index 0 and types such as
        // Charge that are never overridden.
        for (int i = 0; i < Count; i++) table[i] = new ItemDef();

        // Weapons: laser, fireball, grenade, asp, devastator.
        table[ItemType.Laser] = new ItemDef { Usable = [true, true, false], Damage = 1 };
        // The fireball, grenade and both missiles are usable only the first way; the laser also
        // allows the second.
        table[ItemType.Fireball] = new ItemDef { Usable = [true, false, false], Damage = 10 };
        table[ItemType.Grenade] = new ItemDef { Usable = [true, false, false], Damage = 20 };
        table[ItemType.AspMissile] = new ItemDef { Usable = [true, false, false], Damage = 25 };
        table[ItemType.DevastatorMissile] = new ItemDef { Usable = [true, false, false], Damage = 50 };

        // Bombs: thermal and plasma.
        table[ItemType.ThermalBomb] = new ItemDef
        {
            Damage = 10, BlastRadius = 6, Timer = 5, BombSprite = "SmallBomb", BombW = 2, BombH = 2,
            Explosions = new[] { new BombExplosion("Expl2A", 6, 7, 3, 7, 30, 198), new BombExplosion("Expl2B", 6, 7, 3, 7, 15, 190) },
        };
        // The plasma bomb is usable only the third way, while the thermal bomb keeps all three
        // default flags.
        table[ItemType.PlasmaBomb] = new ItemDef
        {
            Usable = [false, false, true], Damage = 60, BlastRadius = 10, Timer = 5, BombSprite = "BigBomb", BombW = 2, BombH = 2,
            Explosions = new[] { new BombExplosion("Expl1B", 12, 14, 6, 14, 15, 194), new BombExplosion("Expl1C", 12, 14, 5, 14, 15, 192) },
        };
        // The fan-fire laser is usable only the second way.
        table[ItemType.FanFireLaser] = new ItemDef { Usable = [false, true, false], Damage = 1 };

        // Equipment: rest = 30, detailed views = 20.
        table[ItemType.JetPack] = new ItemDef { JetpackBonus = 4, Timer = 30 };
        table[ItemType.JumpBoots] = new ItemDef { JumpBonus = 4, Timer = 30 };
        table[ItemType.ShotArmor] = new ItemDef { Timer = 30 };
        table[ItemType.LavaArmor] = new ItemDef { Timer = 30 };
        table[ItemType.AcidArmor] = new ItemDef { Timer = 30 };
        table[ItemType.ViewObjects] = new ItemDef { Timer = 20 };
        table[ItemType.ViewCells] = new ItemDef { Timer = 20 };
        table[ItemType.MegaArmor] = new ItemDef { Timer = 30 };
        table[ItemType.HoverPack] = new ItemDef { Timer = 30 };
        table[ItemType.ViewShootAway] = new ItemDef { Timer = 20 };
        table[ItemType.ViewForeground] = new ItemDef { Timer = 20 };

        // Deployable bombs: demon grenade and primus shock.
        table[33] = new ItemDef
        {
            Damage = 50, BlastRadius = 1, Timer = 1, BombSprite = "DemonGrenade", BombW = 2, BombH = 2,
            Explosions = new[] { new BombExplosion("Flak1B", 10, 9, 5, 5, 20, 196), new BombExplosion("Flak1D", 10, 9, 5, 5, 20, 193) },
        };
        // This deployable bomb has a single explosion entry rather than two.
        table[34] = new ItemDef
        {
            Damage = 10, BlastRadius = 10, Timer = 3, BombSprite = "PrimusBomb", BombW = 2, BombH = 2,
            Explosions = new[] { new BombExplosion("Shok1B", 16, 14, 11, 11, 15, 4) },
        };
        // Slots not assigned above keep their default entries.
        return table;
    }
}
