/*
 * Stores a grid of cells as a flat byte array with four bytes per cell: a tile byte at offset 0
 * and three further bytes reached through B1, B2 and B3. Callers turn (x, y) into a row-major
 * index with Index and pass that index to the accessors. The byte constants act as bit masks over
 * B2 and B3. Resize allocates a zeroed buffer only when the clamped size changes, and Load fills
 * exactly ByteSize bytes, so size the map before loading it.
 */
using System;

namespace Thexder.Core.Game;

internal sealed class CellMap
{
    public const int ClassicWidth = 320;
    public const int ClassicHeight = 68;
    public const int ClassicCount = ClassicWidth * ClassicHeight;
    /// <summary>
    /// With four bytes per cell, 320 × 68 gives 21,760 cells and 87,040 bytes.
    /// </summary>
    public const int ClassicByteSize = ClassicCount * 4;
    public const int MaxWidth = 2048;
    public const int MaxHeight = 272;

    public const byte PlayerMark = 127;
    public const byte OccupantMask = 127;
    public const byte ShootAway = 128;
    public const byte Seen = 128;
    public const byte ObjectMask = 63;
    public const byte Foreground = 64;
    public const byte Background = 128;
    /// <summary>
    /// 192 is Foreground | Background, so IsSolid treats a cell with either bit set in B3 as
    /// passable.
    /// </summary>
    public const byte NonSolidMask = 192;
    private const int CellMapMinHeight = 34;

    public int Width { get; private set; } = ClassicWidth;
    public int Height { get; private set; } = ClassicHeight;

    public CellMap()
    {
        Data = new byte[ClassicByteSize];
    }

    public byte[] Data { get; private set; }
    public int Count => Width * Height;
    public int ByteSize => Count * 4;
    public bool IsClassicSize => Width == ClassicWidth && Height == ClassicHeight;

    public void Resize(int width, int height)
    {
        // Out-of-range requests are clamped rather than rejected, so Resize(10, 1000) gives a 64 ×
        // 272 map; an unchanged size keeps the existing contents, and any other size discards
        // them.
        width = Math.Clamp(width, 64, MaxWidth);
        height = Math.Clamp(height, CellMapMinHeight, MaxHeight);
        if (width == Width && height == Height) return;
        Width = width;
        Height = height;
        Data = new byte[width * height * 4];
    }

    /// <summary>
    /// There is no bounds check here, so an x at or past Width lands in the next row.
    /// </summary>
    public int Index(int x, int y) => y * Width + x;
    public bool InRange(int index) => index >= 0 && index < Count;

    public byte Tile(int index) => Data[index * 4 + 0];
    public void SetTile(int index, byte value) => Data[index * 4 + 0] = value;
    public byte B1(int index) => Data[index * 4 + 1];
    public void SetB1(int index, byte value) => Data[index * 4 + 1] = value;
    public byte B2(int index) => Data[index * 4 + 2];
    public void SetB2(int index, byte value) => Data[index * 4 + 2] = value;
    public byte B3(int index) => Data[index * 4 + 3];
    public void SetB3(int index, byte value) => Data[index * 4 + 3] = value;

    public byte Tile(int x, int y) => Data[Index(x, y) * 4 + 0];
    public bool IsSolid(int index) => Tile(index) != 0 && (B3(index) & NonSolidMask) == 0;
    public int Occupant(int index) => B2(index) & OccupantMask;
    public int ObjectType(int index) => B3(index) & ObjectMask;

    /// <summary>
    /// Slicing throws if data is shorter than ByteSize; any bytes past ByteSize are ignored.
    /// </summary>
    public void Load(ReadOnlySpan<byte> data) => data[..ByteSize].CopyTo(Data);

    /// <summary>
    /// For maps of up to 65,536 cells the index wraps to 16 bits, so -1 becomes 65535 and 65537
    /// becomes 1. Larger maps keep non-negative indices as they are and map negatives to
    /// int.MaxValue, which InRange rejects.
    /// </summary>
    public int Wrap16(int index)
    {
        if (Count > 65536)
            return index >= 0 ? index : int.MaxValue;
        return (ushort)index;
    }
}
