using System.Collections.Generic;
using System.Linq;
using Thexder.Core.Game;

namespace Thexder.Feature.Procedural;

internal sealed record ItemInstance(int Type, int Amount, int DiffMask)
{
    /// <summary>
    /// A set bit hides the item at that difficulty. With DiffMask 0b010 it appears at 0 and 2 but
    /// not at 1.
    /// </summary>
    public bool At(int difficulty) => (DiffMask & (1 << difficulty)) == 0;
}

/// <summary>
/// The style of a world: its graphics, tile odds and settings.
/// </summary>
internal sealed class WorldStyle
{
    public int World { get; init; }
    public int TileSheet { get; set; }
    public int[] Backgrounds { get; } = new int[5];

    public byte[] PlayerRecord { get; set; } = new byte[PlayerState.RecordSize];
    public double EnemiesPerLevel { get; set; }
    public double PlatformsPerLevel { get; set; }

    /// <summary>
    /// Sixteen shape columns, each a counter of the tiles drawn there.
    /// </summary>
    public TileOdds[] Shape { get; } =
        Enumerable.Range(0, 16).Select(_ => new TileOdds()).ToArray();

    public Dictionary<int, TileOdds> Below { get; } = [];

    public Dictionary<int, TileOdds> LeftCap { get; } = [];
    public Dictionary<int, TileOdds> RightCap { get; } = [];

    public TileOdds BackgroundTiles { get; } = new();

    public TileOdds SolidTiles { get; } = new();

    public TileOdds ShootTiles { get; } = new();

    /// <summary>Enemy count by type.</summary>
    public Dictionary<int, int> Roster { get; } = [];

    public List<EnemyRecord> Bosses { get; } = [];
    /// <summary>Item type: (drop weight, usual amount).</summary>
    public Dictionary<int, (double Weight, int Amount)> Items { get; } = [];
    /// <summary>
    /// Background and solid counts are summed, so 12 + 8 meets the default threshold of 20.
    /// </summary>
    public bool Uses(int tile, int atLeast = 20)
        => BackgroundTiles.Count(tile) + SolidTiles.Count(tile) >= atLeast;

    public bool UsesBackground(int tile, int atLeast = 20) => BackgroundTiles.Count(tile) >= atLeast;
}
