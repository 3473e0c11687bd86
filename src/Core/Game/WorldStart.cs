/*
 * Two plain data holders: one world's starting weapon, energy and inventory, and a hall-of-fame
 * entry pairing level and cumulative scores with names.
 */
namespace Thexder.Core.Game;

/// <summary>Captured per-world starting state.</summary>
internal sealed class WorldStart
{
    public int Weapon;
    public int Energy;
    public int MaxEnergy;
    public readonly Inventory Inventory = new();
}

internal sealed class HallOfFameEntry
{
    public uint LevelScore;
    public uint CumulativeScore;
    public string LevelName = "";
    public string CumulativeName = "";
}
