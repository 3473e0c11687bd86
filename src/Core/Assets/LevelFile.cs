/*
 * Splits a stage file into raw byte sections kept as separate arrays: header, map cells, enemy
 * records, the Thexder record, and the platform and object records. Parse first checks the length,
 * the version word and the 320x68 map size. It then walks one read position through the data with
 * Take, skipping the size words and two unnamed bytes between sections.
 */
namespace Thexder.Core.Assets;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// A stage: the 95 510-byte <c>W##L##.THL</c> files.
/// </summary>
/// <remarks>
/// Layout: a 98-byte header whose first word is the file version (3), the map width and height
/// (320x68) as two 16-bit words, 87 040 map bytes (4-byte cells), 2 bytes, 100 enemy records of
/// 50 bytes, the 66-byte Thexder record, then 30 platform records of 50 bytes and 100 object
/// records of 18 bytes. The platform and object sections may be missing; they read as zeros.
/// </remarks>
internal sealed class LevelFile {
    public const int Version = 3;
    public const int HeaderSize = 98;
    public const int MapWidth = 320;
    public const int MapHeight = 68;
    public const int CellSize = 4;
    public const int EnemyCount = 100;
    public const int EnemyRecordSize = 50;
    public const int ThexderRecordSize = 66;
    public const int PlatformCount = 30;
    public const int PlatformRecordSize = 50;
    public const int ObjectCount = 100;
    public const int ObjectRecordSize = 18;
    public const int FileSize = 95_510;

    private LevelFile(byte[] header, byte[] cells, byte[] enemies, byte[] thexder, byte[] platforms, byte[] objects) {
        Header = header;
        Cells = cells;
        Enemies = enemies;
        Thexder = thexder;
        Platforms = platforms;
        Objects = objects;
    }

    public byte[] Header { get; }
    public byte[] Cells { get; }
    public byte[] Enemies { get; }
    public byte[] Thexder { get; }
    public byte[] Platforms { get; }
    public byte[] Objects { get; }

    /// <summary>
    /// Reads the little-endian 16-bit word at byte offset index*2, so HeaderWord(0) is the version.
    /// </summary>
    public short HeaderWord(int index) {
        return BinaryPrimitives.ReadInt16LittleEndian(Header.AsSpan(index * 2));
    }

    public static string FileName(int world, int level) {
        return $"W{world:00}L{level:00}.THL";
    }

    public static LevelFile Load(string path) {
        return Parse(File.ReadAllBytes(path), Path.GetFileName(path));
    }

    public static LevelFile Parse(byte[] data, string name = "level") {
        // 92 210 is where the Thexder record ends: 98 header bytes + 4 size bytes + 87 040 cells +
        // 2 + 5 000 enemy bytes + 66. The two optional sections bring the total to 95 510.
        if (data.Length < 92_210) {
            throw new InvalidDataException($"{name} is too short to be a Thexder level ({data.Length} bytes).");
        }
        short version = BinaryPrimitives.ReadInt16LittleEndian(data);
        if (version != Version) {
            throw new InvalidDataException($"{name} is not a valid Thexder level (version {version}).");
        }
        // The map width and height sit right after the 98-byte header, which is why Parse skips 4
        // bytes after taking the header.
        int width = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(HeaderSize));
        int height = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(HeaderSize + 2));
        if (width != MapWidth || height != MapHeight) {
            throw new InvalidDataException($"{name} has an unexpected map size {width}x{height}.");
        }

        int pos = 0;
        byte[] Take(int count, bool optional = false) {
            var section = new byte[count];
            // Counts the bytes left from pos, clamped to 0..count. A section that runs past the
            // end keeps zeros for its missing tail, and only required sections throw when short.
            int available = Math.Max(0, Math.Min(count, data.Length - pos));
            if (available < count && !optional) {
                throw new InvalidDataException($"{name} is truncated.");
            }
            if (available > 0) {
                Array.Copy(data, pos, section, 0, available);
            }
            // pos advances by the full count even when fewer bytes were copied, so later offsets
            // stay fixed by the layout.
            pos += count;
            return section;
        }

        byte[] header = Take(HeaderSize);
        pos += 4;
        byte[] cells = Take(MapWidth * MapHeight * CellSize);
        // Two bytes between the cells and the enemy records are skipped and not kept.
        pos += 2;
        byte[] enemies = Take(EnemyCount * EnemyRecordSize);
        byte[] thexder = Take(ThexderRecordSize);
        byte[] platforms = Take(PlatformCount * PlatformRecordSize, optional: true);
        byte[] objects = Take(ObjectCount * ObjectRecordSize, optional: true);
        return new LevelFile(header, cells, enemies, thexder, platforms, objects);
    }
}
