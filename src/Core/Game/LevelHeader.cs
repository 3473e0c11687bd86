using System;
using System.Buffers.Binary;
using Thexder.Core.Assets;
using Thexder.Core.Game;

namespace Thexder.Core.Game;

// The master header of a .LVL.
// Gives game play all the header fields it reads
// (dimensions, tile sheets, player block, flips/saved/world/par) and offers the setters the editors write.
public sealed class LevelHeader
{
    // 98 bytes; numeric fields are little-endian.
    public const int Size = 98;

    public LevelHeader() => Data = new byte[Size];

    /// <summary>
    /// The properties read and write this array directly, so edits through Data and through the
    /// properties share storage.
    /// </summary>
    public byte[] Data { get; }

    /// <summary>
    /// Word fields are unsigned 16-bit: reads give 0 to 65535, and setters keep only the low 16
    /// bits, so 70000 is stored as 4464.
    /// </summary>
    public int Version { get => Word(0); set => SetWord(0, value); }
    public int StartX { get => Word(6); set => SetWord(6, value); }
    public int StartY { get => Word(8); set => SetWord(8, value); }
    public int ExitX { get => Word(10); set => SetWord(10, value); }
    public int ExitY { get => Word(12); set => SetWord(12, value); }
    public int TileSheet { get => Word(14); set => SetWord(14, value); }
    public int Background { get => Word(16); set => SetWord(16, value); }
    public int Flipped { get => Word(48); set => SetWord(48, value); }
    public int SavedFlag { get => Word(52); set => SetWord(52, value); }
    public int World { get => Word(56); set => SetWord(56, value); }
    public int Level { get => Word(58); set => SetWord(58, value); }

    // Par time.
    public int Par
    {
        // Par is the only 32-bit field, spanning bytes 60 to 63, which is why PointsPerHit starts
        // at 64.
        get => BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(60));
        set => BinaryPrimitives.WriteInt32LittleEndian(Data.AsSpan(60), value);
    }

    // Points per hit.
    public int PointsPerHit { get => Word(64); set => SetWord(64, value); }

    // Exit opens after destroying the defined # of bosses.
    public int ExitOpen { get => Word(66); set => SetWord(66, value); }

    // Boss count.
    public int BossCount { get => Word(70); set => SetWord(70, value); }

    public int Word(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(offset));
    public void SetWord(int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(Data.AsSpan(offset), (ushort)value);

    /// <summary>
    /// The input must hold at least Size bytes; bytes past Size are ignored, and a shorter span
    /// throws when sliced.
    /// </summary>
    public void Load(ReadOnlySpan<byte> data) => data[..Size].CopyTo(Data);
}
