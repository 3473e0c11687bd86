using System.Collections.Generic;

namespace Thexder.Core.Game;

// A fully loaded, engine-internal level: dimensions, start/exit, sheets, the player record,
// the map cell records and the spawn and object lists. Each cell is a 4-byte record.
internal sealed class LevelData
{
    public LevelData(int width, int height)
    {
        Width = width;
        Height = height;
        // Each cell is 4 bytes, row by row; e.g. a 40 x 20 level needs 3200 bytes.
        Cells = new byte[width * height * 4];
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Cells { get; }
    /// <summary>
    /// The player record defaults to 66 zero bytes until a loader replaces it.
    /// </summary>
    public byte[] PlayerRecord { get; set; } = new byte[PlayerState.RecordSize];

    // Enemy spawn records.
    public List<EnemyRecord> Enemies { get; } = new();

    // Platform-enemy spawn records.
    public List<EnemyRecord> Platforms { get; } = new();

    // Object records.
    public List<LevelObject> Objects { get; } = new();

    public int StartX { get; set; }
    public int StartY { get; set; }
    public int ExitX { get; set; }
    public int ExitY { get; set; }
    public int TileSheet { get; set; }
    public int Background { get; set; }

    // The level's title.
    public string Title { get; set; } = "";

    /// <summary>
    /// This returns a cell index, so the byte offset into Cells is Index * 4; an x outside [0,
    /// Width) lands in a neighbouring row.
    /// </summary>
    public int Index(int x, int y) => y * Width + x;
}
