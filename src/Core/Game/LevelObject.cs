/*
 * Holds one level object, a pickup or a bomb, as mutable fields and converts it to and from an
 * 18-byte little-endian record. Kind is a 32-bit integer at offset 0, and the other seven fields
 * are unsigned 16-bit values at offsets 4 through 16. CopyFrom copies by writing the source into a
 * temporary buffer and reading it back, so the copy passes through the same 16-bit conversion as a
 * stored record.
 */
using System.Buffers.Binary;

namespace Thexder.Core.Game;

/// <summary>A pickup or a layout bomb, not an enemy.
/// This is a reference type (class, not struct) because several code paths keep
/// references across frames.</summary>
internal sealed class LevelObject
{
    /// <summary>
    /// Four bytes for Kind plus seven 2-byte fields: 4 + 7 * 2 = 18.
    /// </summary>
    public const int Size = 18;
    public const int Count = 100;

    public const int KindUnused = 0;
    public const int KindPickup = 1;
    public const int KindBomb = 2;

    public int Kind;        // unused/pickup/bomb
    public int X, Y;
    public int Type;        // pickup type or area index
    public int Amount;
    public int DiffMask;    // DifficultyFlag[]
    public int DestX1, DestY1;  // bomb blast rectangle, absolute

    public void Read(ReadOnlySpan<byte> r)
    {
        Kind = BinaryPrimitives.ReadInt32LittleEndian(r);
        // The 16-bit fields are read unsigned, so a stored 0xFFFF comes back as 65535, not -1.
        X = BinaryPrimitives.ReadUInt16LittleEndian(r[4..]);
        Y = BinaryPrimitives.ReadUInt16LittleEndian(r[6..]);
        Type = BinaryPrimitives.ReadUInt16LittleEndian(r[8..]);
        Amount = BinaryPrimitives.ReadUInt16LittleEndian(r[10..]);
        DiffMask = BinaryPrimitives.ReadUInt16LittleEndian(r[12..]);
        DestX1 = BinaryPrimitives.ReadUInt16LittleEndian(r[14..]);
        DestY1 = BinaryPrimitives.ReadUInt16LittleEndian(r[16..]);
    }

    public void CopyFrom(LevelObject o)
    {
        // Because the copy goes through Write and then Read, values outside 0..65535 are cut to 16
        // bits. For example, X = 70000 ends up as 70000 - 65536 = 4464.
        var tmp = new byte[Size];
        o.Write(tmp);
        Read(tmp);
    }

    public void Write(Span<byte> w)
    {
        BinaryPrimitives.WriteInt32LittleEndian(w, Kind);
        // The ushort cast keeps only the low 16 bits, so X = -1 is stored as 0xFFFF.
        BinaryPrimitives.WriteUInt16LittleEndian(w[4..], (ushort)X);
        BinaryPrimitives.WriteUInt16LittleEndian(w[6..], (ushort)Y);
        BinaryPrimitives.WriteUInt16LittleEndian(w[8..], (ushort)Type);
        BinaryPrimitives.WriteUInt16LittleEndian(w[10..], (ushort)Amount);
        BinaryPrimitives.WriteUInt16LittleEndian(w[12..], (ushort)DiffMask);
        BinaryPrimitives.WriteUInt16LittleEndian(w[14..], (ushort)DestX1);
        BinaryPrimitives.WriteUInt16LittleEndian(w[16..], (ushort)DestY1);
    }
}
