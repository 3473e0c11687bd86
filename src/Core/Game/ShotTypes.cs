/*
 * Holds the per-type shot data table and number-based predicates that group shot types. Build
 * returns a 41-entry array indexed by type number. It first fills every slot with a default,
 * undefined entry, then replaces the listed indices with configured entries. Sprite and explosion
 * sizes and offsets are multiples of the scale factor s. The predicates test the type number only
 * and never consult the table.
 */
namespace Thexder.Core.Game;

/// <summary>One explosion entry of a shot type.</summary>
internal sealed record ShotExplosion(string Sprite, int W, int H, int XOff, int YOff, int Frames, int Sound);

/// <summary>One entry of the ShotType array.</summary>
internal sealed class ShotType
{
    /// <summary>
    /// Default entries leave Defined false; Build sets it to true on each index it configures.
    /// </summary>
    public bool Defined { get; init; }
    public int Speed { get; init; }
    public bool Aimed { get; init; }
    /// <summary>
    /// Entries that never set FireSound keep 65535, as type 17 and type 34 do. ImpactSound is set
    /// only on type 29 and the rubble types.
    /// </summary>
    public int FireSound { get; init; } = 65535;
    public int ImpactSound { get; init; } = 65535;
    public string? MuzzleSprite { get; init; }
    public int MuzzleFrames { get; init; }
    public int MuzzleW { get; init; }
    public int MuzzleH { get; init; }
    public string? FlySpriteL { get; init; }
    public string? FlySpriteR { get; init; }
    public int FlyFrames { get; init; }
    public int FlyW { get; init; }
    public int FlyH { get; init; }
    public int BlastRadius { get; init; }
    /// <summary>
    /// Entries without explosions get an empty array rather than null.
    /// </summary>
    public ShotExplosion[] Explosions { get; init; } = Array.Empty<ShotExplosion>();
}

internal static class ShotTypes
{
    /// <summary>
    /// Valid indices are 0 to 40, and the highest index Build configures is 36.
    /// </summary>
    public const int Count = 41;

    /// <summary>
    /// In Build these types have no speed and no fly sprite. Types 1, 8, 17 and 35 get a one-frame
    /// muzzle sprite, while 34 has only Defined set.
    /// </summary>
    public static bool IsHitscan(int type) => type is
        1 or 8 or 17 or 34 or 35;

    /// <summary>
    /// Type 3 is the aimed entry with speed 12, a 4-frame grenade sprite and blast radius 6.
    /// </summary>
    public static bool IsArc(int type) => type == 3;
    public static bool IsTrail(int type) => type == 27;

    /// <summary>
    /// Types 4, 5 and 36 share speed 8, Aimed, fire sound 73, a muzzle sprite and a one-frame
    /// 2s-square fly sprite.
    /// </summary>
    public static bool IsDirectionalMissile(int type) => type is
        4 or 5 or 36;

    /// <summary>
    /// This range is exactly the six indices that Build fills through the Rubble helper.
    /// </summary>
    public static bool IsRubble(int type) => type is
        >= 21 and <= 26;

    /// <summary>The type table. s is the sprite scale factor.</summary>
    public static ShotType[] Build(int s)
    {
        // Filling every slot first means unconfigured indices such as 0, 6, 7, 9 to 16, 31, 32 and
        // 37 to 40 hold an undefined ShotType instead of null.
        var t = new ShotType[Count];
        for (int i = 0; i < Count; i++)
        {
            t[i] = new ShotType();
        }

        // With s = 2, the muzzle sprite is 2 by 2.
        t[1] = new ShotType { Defined = true,
            FireSound = 16,
            MuzzleSprite = "MuzzleFlashA", MuzzleFrames = 1, MuzzleW = s, MuzzleH = s };
        t[2] = new ShotType { Defined = true, Speed = 8,
            FireSound = 72,
            FlySpriteL = "Fireball", FlyFrames = 1, FlyW = s, FlyH = s, BlastRadius = 3,
            Explosions = new[] {
                new ShotExplosion("ZeroC", 4 * s, 4 * s, 3 * s, 3 * s, 9, 197),
                new ShotExplosion("ZeroD", 4 * s, 4 * s, s, 3 * s, 9, 191) } };
        // With s = 3, each Flak1 explosion here is 30 by 27 at offset (15, 15).
        t[3] = new ShotType { Defined = true, Speed = 12, Aimed = true,
            FireSound = 70,
            FlySpriteL = "Grenade", FlyFrames = 4, FlyW = 2 * s, FlyH = 2 * s, BlastRadius = 6,
            Explosions = new[] {
                new ShotExplosion("Flak1F", 10 * s, 9 * s, 5 * s, 5 * s, 10, 191),
                new ShotExplosion("Flak1G", 10 * s, 9 * s, 5 * s, 5 * s, 10, 201) } };
        t[4] = new ShotType { Defined = true, Speed = 8, Aimed = true,
            FireSound = 73,
            MuzzleSprite = "MuzzleFlashC", MuzzleFrames = 1, MuzzleW = s, MuzzleH = s,
            FlySpriteL = "SmallMissle", FlyFrames = 1, FlyW = 2 * s, FlyH = 2 * s, BlastRadius = 8,
            Explosions = new[] {
                new ShotExplosion("ZeroH", 7 * s, 6 * s, 3 * s, 4 * s, 12, 190),
                new ShotExplosion("ZeroI", 7 * s, 6 * s, 4 * s, 4 * s, 12, 201) } };
        t[5] = new ShotType { Defined = true, Speed = 8, Aimed = true,
            FireSound = 73,
            MuzzleSprite = "MuzzleFlashD", MuzzleFrames = 1, MuzzleW = s, MuzzleH = s,
            FlySpriteL = "BigMissle", FlyFrames = 1, FlyW = 2 * s, FlyH = 2 * s, BlastRadius = 10,
            Explosions = new[] {
                new ShotExplosion("Flak1E", 10 * s, 9 * s, 5 * s, 5 * s, 10, 190),
                new ShotExplosion("Flak1H", 10 * s, 9 * s, 5 * s, 5 * s, 10, 201) } };
        // Types 27, 30 and 33 have a speed of 2 * s, so their speed grows with the scale factor,
        // unlike the fixed speeds of the other entries. At s = 4 this equals the fixed speed 8.
        t[27] = new ShotType { Defined = true, Speed = 2 * s, Aimed = true,
            FireSound = 72,
            FlySpriteL = "AcidStream", FlyFrames = 4, FlyW = 2 * s, FlyH = 2 * s, BlastRadius = 2 };
        // Assignments are not in index order; each one targets its own slot, so the order has no
        // effect on the result.
        t[8] = new ShotType { Defined = true,
            FireSound = 71,
            MuzzleSprite = "MuzzleFlashB", MuzzleFrames = 1, MuzzleW = s, MuzzleH = s };
        t[17] = new ShotType { Defined = true,
            MuzzleSprite = "MuzzleFlashA", MuzzleFrames = 1, MuzzleW = s, MuzzleH = s };
        t[28] = new ShotType { Defined = true, Speed = 8, Aimed = true,
            FireSound = 140,
            FlySpriteL = "FireballDragon", FlyFrames = 4, FlyW = 3 * s, FlyH = 3 * s,
            Explosions = new[] {
                new ShotExplosion("Flak1B", 10 * s, 9 * s, 5 * s, 5 * s, 20, 197),
                new ShotExplosion("Flak2A", 8 * s, 7 * s, 4 * s, 3 * s, 30, 196) } };
        t[29] = new ShotType { Defined = true, Speed = 16, Aimed = true,
            FireSound = 138,
            ImpactSound = 44,
            FlySpriteL = "Plasma", FlyFrames = 4, FlyW = 2 * s, FlyH = 2 * s,
            Explosions = new[] {
                new ShotExplosion("ZeroE", 4 * s, 4 * s, s, 3 * s, 18, 197),
                new ShotExplosion("Flak2C", 8 * s, 7 * s, 4 * s, 3 * s, 30, 191) } };
        t[30] = new ShotType { Defined = true, Speed = 2 * s, Aimed = true,
            FireSound = 137,
            FlySpriteL = "TriTurretMissle", FlyFrames = 1, FlyW = s, FlyH = s,
            Explosions = new[] {
                new ShotExplosion("Flak1A", 10 * s, 9 * s, 5 * s, 5 * s, 20, 197),
                new ShotExplosion("Flak1C", 10 * s, 9 * s, 5 * s, 5 * s, 20, 191) } };
        // Type 35 has a fire sound and muzzle sprite but, like the other hitscan types, no fly
        // sprite or speed.
        t[35] = new ShotType { Defined = true,
            FireSound = 47,
            MuzzleSprite = "MuzzleFlashE", MuzzleFrames = 1, MuzzleW = s, MuzzleH = s };
        // Type 34 keeps every default except Defined: speed 0, no sprites, no explosions and sound
        // 65535.
        t[34] = new ShotType { Defined = true };
        t[33] = new ShotType { Defined = true, Speed = 2 * s, Aimed = true,
            FireSound = 137,
            FlySpriteL = "AcidStar", FlyFrames = 4, FlyW = 2 * s, FlyH = 2 * s };
        t[36] = new ShotType { Defined = true, Speed = 8, Aimed = true,
            FireSound = 73,
            MuzzleSprite = "MuzzleFlashF", MuzzleFrames = 1, MuzzleW = s, MuzzleH = s,
            FlySpriteL = "PrimusMissle", FlyFrames = 1, FlyW = 2 * s, FlyH = 2 * s,
            Explosions = new[] {
                new ShotExplosion("Flak1I", 10 * s, 9 * s, 5 * s, 5 * s, 10, 196),
                new ShotExplosion("Flak1J", 10 * s, 9 * s, 5 * s, 5 * s, 10, 190) } };
        t[18] = new ShotType { Defined = true, Speed = 8,
            FireSound = 82,
            FlySpriteL = "BugSnakeFireball", FlyFrames = 1, FlyW = 3 * s, FlyH = 3 * s,
            Explosions = new[] {
                new ShotExplosion("Flak1D", 10 * s, 9 * s, 5 * s, 5 * s, 20, 197),
                new ShotExplosion("Flak2B", 8 * s, 7 * s, 4 * s, 3 * s, 30, 191) } };
        // Only types 19 and 20 set FlySpriteR; every other entry leaves it null.
        t[19] = new ShotType { Defined = true, Speed = 8,
            FireSound = 61,
            FlySpriteL = "DaggerL", FlySpriteR = "DaggerR", FlyFrames = 6, FlyW = 3 * s, FlyH = 3 * s };
        t[20] = new ShotType { Defined = true, Speed = 8,
            FireSound = 61,
            FlySpriteL = "BoomerangL", FlySpriteR = "BoomerangR", FlyFrames = 4, FlyW = 2 * s, FlyH = 2 * s };
        // Rubble comes in pairs of equal size and radius: 21 and 22 use size s and radius 0, 23
        // and 24 use 2s and 1, and 25 and 26 use 3s and 2.
        t[21] = Rubble("RubbleA", s, 0);
        t[22] = Rubble("RubbleB", s, 0);
        t[23] = Rubble("RubbleC", 2 * s, 1);
        t[24] = Rubble("RubbleD", 2 * s, 1);
        t[25] = Rubble("RubbleE", 3 * s, 2);
        t[26] = Rubble("RubbleF", 3 * s, 2);

        return t;
    }

    /// <summary>
    /// Every rubble entry shares speed 12, Aimed, fire sound 70, impact sound 44 and eight fly
    /// frames. Only the sprite, square size and blast radius vary.
    /// </summary>
    private static ShotType Rubble(string sprite, int size, int radius) => new()
    {
        Defined = true, Speed = 12, Aimed = true,
        FireSound = 70,
        ImpactSound = 44,
        FlySpriteL = sprite, FlyFrames = 8, FlyW = size, FlyH = size,
        BlastRadius = radius,
    };

}
