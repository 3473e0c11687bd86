/*
 * Holds the player's runtime state and converts it to and from a fixed 66-byte little-endian
 * record, with Read and Write using the same offset map. Most fields are 16-bit. StateFlags,
 * FramePointer, Score and LevelFrames are 32-bit, and HitFlash, MaxEnergy, Reserved and PlayState
 * are single bytes at offsets 58 to 61. Write stores zero in place of FramePointer, so reading
 * back a record made by Write yields FramePointer 0. Busy is derived from StateFlags on every
 * access; FlagFlinch and FlagGoingHome do not count toward it.
 */
using System.Buffers.Binary;

namespace Thexder.Core.Game;

internal sealed class PlayerState
{
    /// <summary>
    /// The record is 23 two-byte fields, four 4-byte fields and four single bytes: 46 + 16 + 4 =
    /// 66.
    /// </summary>
    public const int RecordSize = 66;

    public const int Walker = 0;
    public const int Plane = 1;
    public const int Tank = 2;

    /// <summary>
    /// These are single bits that are ORed together in StateFlags, so several can be set at once.
    /// </summary>
    public const uint FlagTransforming = 1u;
    public const uint FlagFlinch = 2u;
    public const uint FlagTurning = 4u;
    public const uint FlagDying = 8u;
    public const uint FlagTransportOut = 16u;
    public const uint FlagTransportIn = 32u;
    public const uint FlagGoingHome = 64u;

    public const int DirLeft = 1;
    public const int DirRight = 2;
    public const int DirUp = 4;
    public const int DirDown = 8;

    /// <summary>PlayState values: the level runs, the player died, the player reached the exit,
    /// the score screen shows, and the two steps at the end of a world.</summary>
    public const int Running = 0;
    public const int Died = 1;
    public const int Beat = 2;
    public const int LevelOver = 3;
    public const int EndOfWorld = 4;
    public const int EndOfWorld2 = 5;

    public int X, Y;
    public int Form;
    public int Frame;        // -1 = no frame (valid even though fields are unsigned)
    public uint StateFlags;     // Flag* bits, mostly zero while walking
    public int TransformTarget;
    public int Speed;
    public int SavedSpeed;
    public int MoveEnable;
    public int SpriteStride;
    public int CmdDir;
    public int PlaneDir;        // current heading when CmdDir is none
    public int LastDir;
    public int Falling;
    public int PhysicsOn;
    public int Facing;
    public int PrevFacing;
    public int Jumping;
    public int JumpCount;       // jump table index while jumping
    public int Landed;          // set on the frame the fall ends, for the sound
    public int SpriteSet;       // 0/1/2 runtime-loaded player sheet
    public uint FramePointer;
    public int Weapon;          // shot type
    public int Energy;
    public int AltWeapon;
    public uint Score;
    public int HitFlash;
    public int MaxEnergy;
    public int Reserved;
    public int PlayState;
    public uint LevelFrames;

    /// <summary>True while the level loop is not running this player: transporting,
    /// transforming, dying, circ-turning.</summary>
    public bool Busy => (StateFlags & (FlagTransforming | FlagTurning
        | FlagDying | FlagTransportIn | FlagTransportOut)) != 0;

    public void Read(ReadOnlySpan<byte> r)
    {
        // Offsets here must match the ones in Write exactly, because a record written by one is
        // read by the other.
        X = U16(r, 0);
        Y = U16(r, 2);
        Form = U16(r, 4);
        // The short cast sign-extends, so a stored 0xFFFF reads back as -1. All other 16-bit
        // fields go through U16 alone and read as 0..65535.
        Frame = (short)U16(r, 6);
        StateFlags = BinaryPrimitives.ReadUInt32LittleEndian(r[8..]);
        TransformTarget = U16(r, 12);
        Speed = U16(r, 14);
        SavedSpeed = U16(r, 16);
        MoveEnable = U16(r, 18);
        SpriteStride = U16(r, 20);
        CmdDir = U16(r, 22);
        PlaneDir = U16(r, 24);
        LastDir = U16(r, 26);
        Falling = U16(r, 28);
        PhysicsOn = U16(r, 30);
        Facing = U16(r, 32);
        PrevFacing = U16(r, 34);
        Jumping = U16(r, 36);
        JumpCount = U16(r, 38);
        Landed = U16(r, 40);
        SpriteSet = U16(r, 42);
        // Write puts zero at offset 44, so a record produced by Write gives FramePointer 0 here,
        // whatever value it had when saved.
        FramePointer = BinaryPrimitives.ReadUInt32LittleEndian(r[44..]);
        Weapon = U16(r, 48);
        Energy = U16(r, 50);
        AltWeapon = U16(r, 52);
        Score = BinaryPrimitives.ReadUInt32LittleEndian(r[54..]);
        // Bytes 58 to 61 hold one byte each. Write keeps only the low 8 bits, so for example
        // MaxEnergy 300 round-trips as 300 - 256 = 44.
        HitFlash = r[58];
        MaxEnergy = r[59];
        Reserved = r[60];
        PlayState = r[61];
        LevelFrames = BinaryPrimitives.ReadUInt32LittleEndian(r[62..]);
    }

    public void Write(Span<byte> w)
    {
        W16(w, 0, X);
        W16(w, 2, Y);
        W16(w, 4, Form);
        // Frame -1 becomes 0xFFFF through the ushort cast in W16, and Read's short cast turns it
        // back into -1.
        W16(w, 6, Frame);
        BinaryPrimitives.WriteUInt32LittleEndian(w[8..], StateFlags);
        W16(w, 12, TransformTarget);
        W16(w, 14, Speed);
        W16(w, 16, SavedSpeed);
        W16(w, 18, MoveEnable);
        W16(w, 20, SpriteStride);
        W16(w, 22, CmdDir);
        W16(w, 24, PlaneDir);
        W16(w, 26, LastDir);
        W16(w, 28, Falling);
        W16(w, 30, PhysicsOn);
        W16(w, 32, Facing);
        W16(w, 34, PrevFacing);
        W16(w, 36, Jumping);
        W16(w, 38, JumpCount);
        W16(w, 40, Landed);
        W16(w, 42, SpriteSet);
        BinaryPrimitives.WriteUInt32LittleEndian(w[44..], 0); // runtime sheet, rebound on load
        W16(w, 48, Weapon);
        W16(w, 50, Energy);
        W16(w, 52, AltWeapon);
        // Score keeps its full unsigned 32 bits, unlike the 16-bit and 8-bit fields around it.
        BinaryPrimitives.WriteUInt32LittleEndian(w[54..], Score);
        w[58] = (byte)HitFlash;
        w[59] = (byte)MaxEnergy;
        w[60] = (byte)Reserved;
        w[61] = (byte)PlayState;
        // LevelFrames occupies the last four bytes, 62 to 65, which ends the 66-byte record.
        BinaryPrimitives.WriteUInt32LittleEndian(w[62..], LevelFrames);
    }

    /// <summary>
    /// U16 zero-extends, while W16 drops everything above the low 16 bits of value. Frame is the
    /// only field that is sign-extended afterwards.
    /// </summary>
    private static int U16(ReadOnlySpan<byte> r, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(r[offset..]);
    private static void W16(Span<byte> w, int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(w[offset..], (ushort)value);
}
