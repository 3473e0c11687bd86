/*
 * Keeps three parallel per-item arrays indexed by item type and converts them to and from a fixed
 * little-endian block. Read and Write share one 8-byte layout per slot: a 32-bit owned value, then
 * 16-bit count and active values. Clear and CopyFrom always act on all three arrays together.
 */
using System;
using System.Buffers.Binary;

namespace Thexder.Core.Game;

// Item inventory; indexed by the item type constant. Populated by
// enemies, pickups, or the level data at game start.
internal sealed class Inventory
{
    public const int Size = 33;
    /// <summary>
    /// 33 slots at 8 bytes each gives 264 bytes.
    /// </summary>
    public const int ByteSize = Size * 8;   // (int, ushort, ushort) x 33

    public readonly int[] Owned = new int[Size];
    public readonly int[] Count = new int[Size];
    public readonly int[] Active = new int[Size];

    /// <summary>
    /// Needs both values nonzero, so an item that is switched on but not owned reads as inactive.
    /// </summary>
    public bool IsActive(int type) => Owned[type] != 0 && Active[type] != 0;

    public int Ammo(int type) => Count[type];

    public void Clear()
    {
        Array.Clear(Owned);
        Array.Clear(Count);
        Array.Clear(Active);
    }

    public void CopyFrom(Inventory other)
    {
        Array.Copy(other.Owned, Owned, Size);
        Array.Copy(other.Count, Count, Size);
        Array.Copy(other.Active, Active, Size);
    }

    /// <summary>
    /// The span must hold at least ByteSize bytes.
    /// </summary>
    public void Read(ReadOnlySpan<byte> data)
    {
        for (int i = 0; i < Size; i++)
        {
            Owned[i] = BinaryPrimitives.ReadInt32LittleEndian(data[(i * 8)..]);
            Count[i] = BinaryPrimitives.ReadUInt16LittleEndian(data[(i * 8 + 4)..]);
            Active[i] = BinaryPrimitives.ReadUInt16LittleEndian(data[(i * 8 + 6)..]);
        }
    }

    public void Write(Span<byte> data)
    {
        for (int i = 0; i < Size; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data[(i * 8)..], Owned[i]);
            // The cast keeps only the low 16 bits, so a count of 65536 is written as 0.
            BinaryPrimitives.WriteUInt16LittleEndian(data[(i * 8 + 4)..], (ushort)Count[i]);
            BinaryPrimitives.WriteUInt16LittleEndian(data[(i * 8 + 6)..], (ushort)Active[i]);
        }
    }
}
