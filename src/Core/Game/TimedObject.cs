/*
 * Holds one timed-object slot, with a fuse, an explosion lifetime and a link to a pickup slot.
 * Clear zeroes every field. Read and Write convert the slot to and from a 22-byte little-endian
 * record: 32-bit integers at offsets 0, 4 and 18, and unsigned 16-bit values at offsets 8 to 16.
 */
using System.Buffers.Binary;

namespace Thexder.Core.Game;

/// <summary>This is a reference type (class, not struct) because bomb bookkeeping keeps
/// references across frames.</summary>
internal sealed class TimedObject
{
    /// <summary>
    /// Three 4-byte fields and five 2-byte fields: 12 + 10 = 22.
    /// </summary>
    public const int Size = 22;
    public const int Count = 50;

    public int Active;
    public int NetOwner;
    public int Type;
    public int ObjSlot;     // pickup consumed when it goes off
    public int Fuse;
    public int Variant;
    public int ExplLeft;    // explosion life
    public int Triggered;

    public void Clear()
    {
        // After Clear, Write produces an all-zero record.
        Active = NetOwner = Type = ObjSlot = Fuse = Variant = ExplLeft = Triggered = 0;
    }

    public void Read(ReadOnlySpan<byte> r)
    {
        Active = BinaryPrimitives.ReadInt32LittleEndian(r);
        NetOwner = BinaryPrimitives.ReadInt32LittleEndian(r[4..]);
        // These five fields are read unsigned, so they range 0..65535, and Write keeps only their
        // low 16 bits.
        Type = BinaryPrimitives.ReadUInt16LittleEndian(r[8..]);
        ObjSlot = BinaryPrimitives.ReadUInt16LittleEndian(r[10..]);
        Fuse = BinaryPrimitives.ReadUInt16LittleEndian(r[12..]);
        Variant = BinaryPrimitives.ReadUInt16LittleEndian(r[14..]);
        ExplLeft = BinaryPrimitives.ReadUInt16LittleEndian(r[16..]);
        // Triggered is a full 32-bit integer in the last four bytes, 18 to 21.
        Triggered = BinaryPrimitives.ReadInt32LittleEndian(r[18..]);
    }

    public void Write(Span<byte> w)
    {
        BinaryPrimitives.WriteInt32LittleEndian(w, Active);
        BinaryPrimitives.WriteInt32LittleEndian(w[4..], NetOwner);
        BinaryPrimitives.WriteUInt16LittleEndian(w[8..], (ushort)Type);
        BinaryPrimitives.WriteUInt16LittleEndian(w[10..], (ushort)ObjSlot);
        BinaryPrimitives.WriteUInt16LittleEndian(w[12..], (ushort)Fuse);
        BinaryPrimitives.WriteUInt16LittleEndian(w[14..], (ushort)Variant);
        BinaryPrimitives.WriteUInt16LittleEndian(w[16..], (ushort)ExplLeft);
        BinaryPrimitives.WriteInt32LittleEndian(w[18..], Triggered);
    }
}
