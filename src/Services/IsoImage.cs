namespace Thexder.Utils;

using System.Buffers.Binary;
using System.IO;
using System.Text;

/// <summary>
/// Reads files out of an ISO 9660 image through the primary volume descriptor's directory tree.
/// Names match without regard to case and without the ";1" version suffix.
/// </summary>
internal sealed class IsoImage : IDisposable
{
    private const int SectorSize = 2048;

    private readonly FileStream stream;
    private readonly int blockSize;
    private readonly (long Offset, long Size) root;

    public IsoImage(string path)
    {
        stream = File.OpenRead(path);
        try
        {
            // Volume descriptors start at sector 16; type 1 is the primary one, 255 ends the set.
            var sector = new byte[SectorSize];
            for (var index = 16L; ; index++)
            {
                stream.Position = index * SectorSize;
                stream.ReadExactly(sector);
                if (sector[0] == 255 || !sector.AsSpan(1, 5).SequenceEqual("CD001"u8))
                {
                    throw new InvalidDataException($"{path} has no ISO 9660 primary volume descriptor.");
                }
                if (sector[0] == 1)
                {
                    break;
                }
            }
            blockSize = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(128));
            root = Extent(sector.AsSpan(156));
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The bytes of the file at a '/'-separated path, or null when the image has no such file.
    /// </summary>
    public (long Offset, long Size)? Find(string relativePath)
    {
        var names = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var current = root;
        for (var i = 0; i < names.Length; i++)
        {
            // Every name but the last must be a directory, and the last must not be one.
            if (Lookup(current, names[i]) is not { } found || found.Directory != (i < names.Length - 1))
            {
                return null;
            }
            current = found.Extent;
        }
        return names.Length == 0 ? null : current;
    }

    /// <summary>
    /// Writes an extent's bytes to a file, creating its folder. An image cut short yields a
    /// shorter file rather than an error.
    /// </summary>
    public void CopyTo((long Offset, long Size) extent, string targetPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
        using var target = File.Create(targetPath);
        stream.Position = extent.Offset;
        var buffer = new byte[81920];
        for (var left = extent.Size; left > 0;)
        {
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0)
            {
                break;
            }
            target.Write(buffer, 0, read);
            left -= read;
        }
    }

    public void Dispose() => stream.Dispose();

    private ((long Offset, long Size) Extent, bool Directory)? Lookup((long Offset, long Size) directory, string name)
    {
        var data = new byte[directory.Size];
        stream.Position = directory.Offset;
        stream.ReadExactly(data);
        for (var at = 0; at < data.Length;)
        {
            int length = data[at];
            // A record never crosses a block boundary; a zero length pads the rest of the block.
            if (length == 0)
            {
                at = (at / blockSize + 1) * blockSize;
                continue;
            }
            var record = data.AsSpan(at, length);
            // "NAME.EXT;1", or "NAME.;1" for a file without an extension. "." and ".." are the
            // bytes 0 and 1 and match no name.
            var id = Encoding.ASCII.GetString(record.Slice(33, record[32]));
            var version = id.IndexOf(';');
            if (version >= 0)
            {
                id = id[..version].TrimEnd('.');
            }
            if (id.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return (Extent(record), (record[25] & 2) != 0);
            }
            at += length;
        }
        return null;
    }

    private (long Offset, long Size) Extent(ReadOnlySpan<byte> record) =>
        ((long)BinaryPrimitives.ReadUInt32LittleEndian(record[2..]) * blockSize,
            BinaryPrimitives.ReadUInt32LittleEndian(record[10..]));
}
