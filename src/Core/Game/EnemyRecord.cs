/*
 * Holds one enemy slot in a fixed 50-byte little-endian layout; Read and Write map the public
 * fields to and from the same offsets. ReadArray and WriteArray treat a buffer as a run of
 * consecutive 50-byte records. CopyFrom clones another record through that same layout. State
 * takes one of the Free/Alive/Dying/Remains values, and Flags holds the bit constants below.
 */
using System;
using System.Buffers.Binary;

namespace Thexder.Core.Game;

internal sealed class EnemyRecord
{
    public const int Size = 50;

    public const int Free = 0;
    public const int Alive = 1;
    public const int Dying = 2;
    public const int Remains = 3;

    public const int FlagVisible = 0x0001;
    public const int FlagFacingLeft = 0x0004;
    public const int FlagTurning = 0x0008;
    public const int FlagHopping = 0x0010;
    public const int FlagHitFlash = 0x0020;
    public const int FlagSinking = 0x0040;
    public const int FlagRising = 0x0080;
    public const int FlagSphinxTransition = 0x0100;
    public const int FlagFlinch = 0x0200;
    public const int FlagPrimusFalling = 0x0400;

    /// <summary>
    /// Together these are bits 0x0008, 0x0040, 0x0080 and 0x0100, giving 0x01C8.
    /// </summary>
    public const int BusyMask = FlagTurning | FlagSinking | FlagRising | FlagSphinxTransition;

    public const int PlatformSwitchedOn = 0x08;

    public uint State;
    public int X, Y, W, H;
    public int Hp, Damage, Range, Type, Mode, Speed;
    public int NFrames, NDieFrames;
    public int Timer, Frame, Weapon, Dir;
    public int AnimTick;
    public int Flags;
    public int DiffMask;
    public int Attacking, AtkCooldown;
    public int Aux;
    public int AtkLatch, AtkCount;
    public int Animate;
    public int FlinchAcc;
    public int AtkIdx;

    public bool IsAlive => State == Alive;

    public void Read(ReadOnlySpan<byte> r)
    {
        // State fills a full 32-bit word at offset 0, so IsAlive is true only when the whole word
        // equals 1.
        State = BinaryPrimitives.ReadUInt32LittleEndian(r);
        X = U16(r, 4);
        Y = U16(r, 6);
        W = U16(r, 8);
        H = U16(r, 10);
        Hp = U16(r, 12);
        Damage = U16(r, 14);
        Range = U16(r, 16);
        Type = U16(r, 18);
        Mode = U16(r, 20);
        Speed = U16(r, 22);
        NFrames = r[24];
        NDieFrames = r[25];
        Timer = U16(r, 26);
        Frame = U16(r, 28);
        // The cast to short sign-extends, so a stored 0xFFFF reads back as -1. The other 16-bit
        // fields read as 0 to 65535.
        Weapon = (short)U16(r, 30);
        Dir = U16(r, 32);
        AnimTick = U16(r, 34);
        Flags = U16(r, 36);
        DiffMask = U16(r, 38);
        Attacking = r[40];
        AtkCooldown = r[41];
        Aux = U16(r, 42);
        AtkLatch = r[44];
        AtkCount = r[45];
        Animate = r[46];
        FlinchAcc = r[47];
        AtkIdx = U16(r, 48);
    }

    public void Write(Span<byte> w)
    {
        // Values are truncated to the width of their field: W16 keeps the low 16 bits and byte
        // fields keep the low 8, so an Hp of 70000 is written as 4464. A Weapon of -1 is written
        // as 0xFFFF, which Read turns back into -1.
        BinaryPrimitives.WriteUInt32LittleEndian(w, State);
        W16(w, 4, X);
        W16(w, 6, Y);
        W16(w, 8, W);
        W16(w, 10, H);
        W16(w, 12, Hp);
        W16(w, 14, Damage);
        W16(w, 16, Range);
        W16(w, 18, Type);
        W16(w, 20, Mode);
        W16(w, 22, Speed);
        w[24] = (byte)NFrames;
        w[25] = (byte)NDieFrames;
        W16(w, 26, Timer);
        W16(w, 28, Frame);
        W16(w, 30, Weapon);
        W16(w, 32, Dir);
        W16(w, 34, AnimTick);
        W16(w, 36, Flags);
        W16(w, 38, DiffMask);
        w[40] = (byte)Attacking;
        w[41] = (byte)AtkCooldown;
        W16(w, 42, Aux);
        w[44] = (byte)AtkLatch;
        w[45] = (byte)AtkCount;
        w[46] = (byte)Animate;
        w[47] = (byte)FlinchAcc;
        W16(w, 48, AtkIdx);
    }

    public void CopyFrom(EnemyRecord o)
    {
        // Because the copy is a round trip through Write and Read, it truncates out-of-range
        // values in the same way Write does.
        Span<byte> b = stackalloc byte[Size];
        o.Write(b);
        Read(b);
    }

    /// <summary>
    /// data must hold at least count × 50 bytes or Slice throws; a count of 0 returns an empty
    /// array.
    /// </summary>
    public static EnemyRecord[] ReadArray(ReadOnlySpan<byte> data, int count)
    {
        var result = new EnemyRecord[count];
        for (int i = 0; i < count; i++)
        {
            result[i] = new EnemyRecord();
            result[i].Read(data.Slice(i * Size, Size));
        }
        return result;
    }

    /// <summary>
    /// Writes records.Length records, so data must hold records.Length × 50 bytes.
    /// </summary>
    public static void WriteArray(EnemyRecord[] records, Span<byte> data)
    {
        for (int i = 0; i < records.Length; i++)
            records[i].Write(data.Slice(i * Size, Size));
    }

    /// <summary>
    /// Slices from offset to the end; the reader uses only the first two bytes.
    /// </summary>
    private static int U16(ReadOnlySpan<byte> r, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(r.Slice(offset));
    private static void W16(Span<byte> w, int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(w.Slice(offset), (ushort)value);
}
