/*
 * Builds a minimal ISO 9660 image in memory as a list of 2048-byte sectors and writes it to the
 * file in one go. Sectors 0 to 15 stay zero. Sector 16 holds the primary volume descriptor, 17 the
 * set terminator, 18 the root directory and 19 the single subdirectory. File data follows from
 * sector 20. Record writes each directory entry, and Both32 writes the two-byte-order numbers that
 * those entries and the descriptor use.
 */
namespace Game.Tests;

using System.Buffers.Binary;
using System.IO;
using System.Text;

/// <summary>
/// Writes a small ISO 9660 image: a primary volume descriptor, the root directory, one
/// subdirectory, and the given files. Keys are "NAME.EXT" for the root or "DIR/NAME.EXT" for the
/// subdirectory; names are stored as given, with ";1" appended.
/// </summary>
internal static class IsoWriter
{
    private const int Sector = 2048;
    private const int RootSector = 18;
    private const int SubSector = 19;

    public static void Write(string path, IReadOnlyDictionary<string, byte[]> files)
    {
        // The subdirectory name comes from the first key with exactly one slash; First throws when
        // no key has one, so at least one file must be in the subdirectory.
        var subName = files.Keys.Select(k => k.Split('/')).First(p => p.Length == 2)[0];
        var image = new List<byte[]>();
        // Sectors 0 to 19 are created empty, so the first file's data starts at sector 20, the
        // count at that point.
        for (var i = 0; i < SubSector + 1; i++)
        {
            image.Add(new byte[Sector]);
        }
        var root = image[RootSector];
        var sub = image[SubSector];
        // The entries named by bytes 0 and 1 are the directory itself and its parent; the root is
        // its own parent.
        var rootAt = Record(root, 0, [0], RootSector, Sector, true);
        rootAt = Record(root, rootAt, [1], RootSector, Sector, true);
        rootAt = Record(root, rootAt, Encoding.ASCII.GetBytes(subName), SubSector, Sector, true);
        var subAt = Record(sub, 0, [0], SubSector, Sector, true);
        // The subdirectory's parent entry points back at the root sector.
        subAt = Record(sub, subAt, [1], RootSector, Sector, true);
        foreach (var (key, bytes) in files)
        {
            var parts = key.Split('/');
            var name = Encoding.ASCII.GetBytes(parts[^1] + ";1");
            if (parts.Length == 1)
            {
                // image.Count is the sector at which this file's data is about to be appended.
                rootAt = Record(root, rootAt, name, image.Count, bytes.Length, false);
            }
            else
            {
                subAt = Record(sub, subAt, name, image.Count, bytes.Length, false);
            }
            // Each file takes one sector per started 2048 bytes, with the last sector zero-padded:
            // 3000 bytes fill sector n with 2048 bytes and sector n+1 with 952 bytes then zeros;
            // an empty file adds no sector.
            for (var at = 0; at < bytes.Length; at += Sector)
            {
                var block = new byte[Sector];
                bytes.AsSpan(at, Math.Min(Sector, bytes.Length - at)).CopyTo(block);
                image.Add(block);
            }
        }

        var pvd = image[16];
        pvd[0] = 1;
        "CD001"u8.CopyTo(pvd.AsSpan(1));
        pvd[6] = 1;
        // The volume size is the final sector count, so the descriptor is filled only after every
        // file is appended.
        Both32(pvd, 80, (uint)image.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(pvd.AsSpan(128), Sector);
        BinaryPrimitives.WriteUInt16BigEndian(pvd.AsSpan(130), Sector);
        // The root directory record is embedded in the descriptor at offset 156.
        Record(pvd, 156, [0], RootSector, Sector, true);
        var end = image[17];
        end[0] = 255;
        "CD001"u8.CopyTo(end.AsSpan(1));
        end[6] = 1;

        File.WriteAllBytes(path, [.. image.SelectMany(b => b)]);
    }

    private static int Record(byte[] block, int at, byte[] name, int sector, int size, bool directory)
    {
        // The record length is 33 header bytes plus the name, rounded up to even: a 1-byte name
        // gives 34 and a 7-byte name gives 40. The method returns the offset just past the record,
        // so all of one directory's records must fit in its one 2048-byte sector.
        var length = (33 + name.Length + 1) & ~1;
        block[at] = (byte)length;
        Both32(block, at + 2, (uint)sector);
        Both32(block, at + 10, (uint)size);
        // The flag value 2 marks a directory.
        block[at + 25] = (byte)(directory ? 2 : 0);
        block[at + 28] = 1;
        block[at + 32] = (byte)name.Length;
        name.CopyTo(block, at + 33);
        return at + length;
    }

    /// <summary>
    /// Writes the value little-endian at at and big-endian at at+4, filling 8 bytes.
    /// </summary>
    private static void Both32(byte[] block, int at, uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(at), value);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(at + 4), value);
    }
}
