/*
 * Holds one shot slot. Reset returns the slot's activity, ownership, type and hit fields to idle
 * defaults, and Read and Write convert the slot to and from a 59-byte little-endian record. The
 * record mixes 32-bit integers, signed and unsigned 16-bit values, two single-precision floats and
 * one byte, and several fields start at odd offsets. Serial has no place in the record, so Read
 * leaves it unchanged.
 */
using System.Buffers.Binary;

namespace Thexder.Core.Game;

/// <summary>This is a reference type (class, not struct) because tile collision and
/// bomb bookkeeping keep references across frames.</summary>
internal sealed class ShotRecord
{
    /// <summary>
    /// The layout sums as: three int32 (12), eight 16-bit (16), one int32 (4), three 16-bit (6),
    /// one float (4), one 16-bit (2), one float (4), two 16-bit (4), one byte, and three 16-bit
    /// (6). That totals 59.
    /// </summary>
    public const int Size = 59;
    public const int Count = 50;

    public int Serial;
    public int State;           // nonzero if active
    public int ViewBusy;
    public int NetPlayer;
    public int Reserved;        // unused, kept for the original offsets
    public int Type;
    public int Owner; // -1 = enemy, otherwise the player number
    public int Damage;
    public int X0, Y0, X1, Y1;  // hitscan segment endpoints
    public int HitTarget;           // target type that was hit
    public int HitEnemy;            // enemy slot (-1 unit/unused)
    public int X, Y;
    public float Yf;
    public int Dx;              // horizontal speed, sign gives motion direction
    public float Dy;
    public int Speed;
    public int Frame;
    public int FaceRight;       // 0 = left sprite, else right
    public int ArcCounter;
    public int ExplVariant;
    public int NetCounter;

    /// <summary>
    /// Only the fields set here are reset. Position, speeds, damage, segment endpoints, frame and
    /// counters keep whatever the slot last held.
    /// </summary>
    public void Reset()
    {
        State = 0;
        ViewBusy = 0;
        Owner = -1;
        Reserved = 0;
        // Type 1 is one of the types that ShotTypes.IsHitscan accepts.
        Type = 1;   // hitscan
        HitTarget = 0;
        HitEnemy = -1;
    }

    public void Read(ReadOnlySpan<byte> r)
    {
        State = BinaryPrimitives.ReadInt32LittleEndian(r);
        ViewBusy = BinaryPrimitives.ReadInt32LittleEndian(r[4..]);
        NetPlayer = BinaryPrimitives.ReadInt32LittleEndian(r[8..]);
        Reserved = S16(r, 12);
        Type = U16(r, 14);
        // Owner, HitEnemy, the segment endpoints, X, Y and Dx are read signed. This lets -1
        // survive a round trip: W16 stores 0xFFFF, and S16 reads it back as -1.
        Owner = S16(r, 16);
        Damage = U16(r, 18);
        X0 = S16(r, 20); Y0 = S16(r, 22); X1 = S16(r, 24); Y1 = S16(r, 26);
        HitTarget = BinaryPrimitives.ReadInt32LittleEndian(r[28..]);
        HitEnemy = S16(r, 32);
        X = S16(r, 34);
        Y = S16(r, 36);
        // Yf and Dy are stored as IEEE single-precision floats, so they round-trip bit for bit.
        Yf = BinaryPrimitives.ReadSingleLittleEndian(r[38..]);
        Dx = S16(r, 42);
        Dy = BinaryPrimitives.ReadSingleLittleEndian(r[44..]);
        // Speed, Type, Damage, Frame and the three trailing counters are read unsigned, so a
        // written -1 reads back as 65535.
        Speed = U16(r, 48);
        Frame = U16(r, 50);
        FaceRight = r[52];
        // ArcCounter, ExplVariant and NetCounter follow the single FaceRight byte, so they begin
        // at odd offsets 53, 55 and 57.
        ArcCounter = U16(r, 53);
        ExplVariant = U16(r, 55);
        NetCounter = U16(r, 57);
    }

    public void Write(Span<byte> w)
    {
        BinaryPrimitives.WriteInt32LittleEndian(w, State);
        BinaryPrimitives.WriteInt32LittleEndian(w[4..], ViewBusy);
        BinaryPrimitives.WriteInt32LittleEndian(w[8..], NetPlayer);
        W16(w, 12, Reserved);
        W16(w, 14, Type);
        W16(w, 16, Owner);
        W16(w, 18, Damage);
        W16(w, 20, X0); W16(w, 22, Y0); W16(w, 24, X1); W16(w, 26, Y1);
        BinaryPrimitives.WriteInt32LittleEndian(w[28..], HitTarget);
        W16(w, 32, HitEnemy);
        W16(w, 34, X);
        W16(w, 36, Y);
        BinaryPrimitives.WriteSingleLittleEndian(w[38..], Yf);
        W16(w, 42, Dx);
        BinaryPrimitives.WriteSingleLittleEndian(w[44..], Dy);
        W16(w, 48, Speed);
        W16(w, 50, Frame);
        // Only the low 8 bits of FaceRight are stored.
        w[52] = (byte)FaceRight;
        W16(w, 53, ArcCounter);
        W16(w, 55, ExplVariant);
        W16(w, 57, NetCounter);
    }

    private static int U16(ReadOnlySpan<byte> r, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(r[offset..]);
    private static int S16(ReadOnlySpan<byte> r, int offset) => BinaryPrimitives.ReadInt16LittleEndian(r[offset..]);
    private static void W16(Span<byte> w, int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(w[offset..], (ushort)value);
}
