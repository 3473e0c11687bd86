namespace Thexder.Core.Game;

// Inventory item types.
// EquipmentList holds the item slots that are equipment (toggled on/off from the equipment screen).
internal static class ItemType
{
    /// <summary>
    /// These ids index the inventory arrays, so each must stay below Inventory.Size (33); ids 9 to
    /// 16 are unnamed.
    /// </summary>
    public const int Laser = 1, Fireball = 2, Grenade = 3, AspMissile = 4, DevastatorMissile = 5;
    public const int ThermalBomb = 6, PlasmaBomb = 7, FanFireLaser = 8;
    public const int JetPack = 17, EnergyCell = 18, Transporter = 19, JumpBoots = 20;
    public const int Charge = 21, ChargeExtender = 22, ShotArmor = 23, LavaArmor = 24, AcidArmor = 25;
    public const int PlatformSwitch = 26, ViewObjects = 27, ViewCells = 28, MegaArmor = 29, HoverPack = 30;
    public const int ViewShootAway = 31, ViewForeground = 32;

    /// <summary>
    /// EnergyCell, Transporter, Charge, ChargeExtender and PlatformSwitch have ids in this range
    /// but are not equipment.
    /// </summary>
    public static readonly int[] EquipmentList =
    [
        JetPack, JumpBoots, ShotArmor, LavaArmor, AcidArmor, ViewObjects, ViewCells, MegaArmor, HoverPack, ViewShootAway, ViewForeground
    ];
}
