/*
 * Opens a PE image and walks its DOS and PE headers, its section table and then the three-level
 * resource tree, building an in-memory map from type, then name or id, to a file offset and size.
 * Contains, Names, Ids, Read and ReadStringTable consult only that map and then read the bytes at
 * the stored offset. ReadVirtual maps image addresses through the same section list. The
 * constructor is private, so Open is the only way to get an instance, and it parses the headers
 * before returning. Every stream access sets Position and reads under a lock, so calls from
 * several threads do not move each other's position.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Thexder.Core.Assets
{
    /// <summary>
    /// Reads the resource directory of a Windows PE image. Bitmaps (type 2) and
    /// string tables (type 6) are what the game looks up.
    /// </summary>
    internal sealed class PeResourceFile : IDisposable
    {
        /// <summary>
        /// Win32 resource type ids, used as keys at the first level of the directory map.
        /// </summary>
        public const int RtBitmap = 2;
        public const int RtString = 6;

        /// <summary>
        /// Opened for shared reading with random access, and kept open until Dispose.
        /// </summary>
        private readonly FileStream stream;
        /// <summary>
        /// Sections are kept in header order, and ReadVirtual and RvaToOffset both take the first
        /// one that matches.
        /// </summary>
        private readonly List<Section> sections = new();
        /// <summary>
        /// Maps a type key, then a name or id key, to the data's file offset and byte size, with
        /// only the first language of each entry kept.
        /// </summary>
        private readonly Dictionary<ResourceKey, Dictionary<ResourceKey, (long Offset, int Size)>> directory = [];

        private PeResourceFile(string path)
        {
            Path = path;
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess);
        }

        public string Path { get; }
        public uint ImageBase { get; private set; }

        /// <summary>Copies a run of image memory, clipped to the section's file size and zero filled behind it.</summary>
        public byte[] ReadVirtual(uint address, int count)
        {
            // Unsigned subtraction means an address below ImageBase wraps to a large value that
            // fits no section, so it ends in the exception below.
            uint rva = address - ImageBase;
            foreach (Section section in sections)
            {
                // The whole run must fit inside one section's span, taken as the larger of its
                // virtual and raw sizes, so a run that crosses two sections is rejected.
                if (rva < section.VirtualAddress
                    || (long)rva + count > section.VirtualAddress + section.Size)
                    continue;
                byte[] result = new byte[count];
                // Only the part backed by file data is read and the rest stays zero. For example,
                // with a section at 0x1000 of raw size 0x800, a run of 0x20 bytes at rva 0x17F0
                // reads 0x10 bytes and leaves 0x10 zero.
                long available = Math.Max(0, Math.Min(count, (long)section.RawSize - (rva - section.VirtualAddress)));
                if (available > 0)
                    ReadAt(section.RawOffset + (rva - section.VirtualAddress), (int)available).CopyTo(result, 0);
                return result;
            }
            throw new InvalidDataException($"Address 0x{address:x} is not inside one section of {System.IO.Path.GetFileName(Path)}.");
        }

        public static PeResourceFile Open(string path)
        {
            PeResourceFile file = new(path);
            try
            {
                file.ParseHeaders();
                return file;
            }
            catch
            {
                // If parsing fails for any reason, the stream is closed before the exception
                // reaches the caller.
                file.Dispose();
                throw;
            }
        }

        /// <summary>
        /// ResourceKey.Of upper-cases names, so name lookups ignore case.
        /// </summary>
        public bool Contains(int type, string name)
            => directory.TryGetValue(ResourceKey.Of(type), out var names) && names.ContainsKey(ResourceKey.Of(name));

        public bool Contains(int type, int id)
            => directory.TryGetValue(ResourceKey.Of(type), out var ids) && ids.ContainsKey(ResourceKey.Of(id));

        public IEnumerable<string> Names(int type)
        {
            if (!directory.TryGetValue(ResourceKey.Of(type), out var names)) return [];
            // Yields named keys only, lazily over the live map.
            return names.Keys.Where(k => k.Name != null).Select(k => k.Name!);
        }

        public IEnumerable<int> Ids(int type)
        {
            if (!directory.TryGetValue(ResourceKey.Of(type), out var names)) return [];
            // Yields id keys only, and ReadStringTable treats these as block numbers.
            return names.Keys.Where(k => k.Name == null).Select(k => k.Id);
        }

        public byte[] Read(int type, string name) => Read(type, ResourceKey.Of(name));
        public byte[] Read(int type, int id) => Read(type, ResourceKey.Of(id));

        /// <summary>
        /// Each string table block holds 16 strings one after the other, each a
        /// UTF-16 length and that many characters. Block n carries the ids from
        /// (n - 1) * 16 on; empty entries are skipped.
        /// </summary>
        public Dictionary<int, string> ReadStringTable()
        {
            Dictionary<int, string> result = [];
            foreach (int id in Ids(RtString))
            {
                byte[] block = Read(RtString, id);
                // Reading stops after 16 entries, or when fewer than 2 bytes are left for a
                // length.
                for (int position = 0, i = 0; i < 16 && position + 2 <= block.Length; i++)
                {
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(block.AsSpan(position));
                    position += 2;
                    if (length > 0)
                        result[(id - 1) * 16 + i] = Encoding.Unicode.GetString(block, position, length * 2);
                    // Each UTF-16 unit is two bytes, so a length of 5 moves the position 10 bytes
                    // on.
                    position += length * 2;
                }
            }
            return result;
        }

        public void Dispose() => stream.Dispose();

        private byte[] Read(int type, ResourceKey key)
        {
            // An unknown type or key throws KeyNotFoundException rather than returning null, and
            // Contains can be used to test first.
            if (!directory.TryGetValue(ResourceKey.Of(type), out var one)
                || !one.TryGetValue(key, out var location))
                throw new KeyNotFoundException($"Resource {key} (type {type}) not found in {System.IO.Path.GetFileName(Path)}.");
            byte[] data = new byte[location.Size];
            // Setting the position and reading must happen together, and the lock keeps another
            // thread from moving the position in between.
            lock (stream)
            {
                stream.Position = location.Offset;
                stream.ReadExactly(data);
            }
            return data;
        }

        private void ParseHeaders()
        {
            // The DOS header starts with 'MZ' and holds the file offset of the PE header at byte
            // 60.
            byte[] dos = ReadAt(0, 64);
            if (dos[0] != 'M' || dos[1] != 'Z')
                throw new InvalidDataException($"{Path} is not a Windows executable.");
            int peOffset = BinaryPrimitives.ReadInt32LittleEndian(dos.AsSpan(60));
            byte[] header = ReadAt(peOffset, 24);
            // The bytes 'PE' followed by two zero bytes, read as a little-endian uint.
            if (BinaryPrimitives.ReadUInt32LittleEndian(header) != 0x00004550u)
                throw new InvalidDataException($"{Path} has no PE header.");
            // COFF header fields: the section count is at 6 and the optional header size at 20.
            int sectionCount = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(6));
            int optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(20));

            byte[] optional = ReadAt(peOffset + 24, optionalSize);
            // Magic 0x20b marks PE32+, which stores a 64-bit ImageBase at 24 and starts its data
            // directories at 112. Plain PE32 stores a 32-bit ImageBase at 28 with directories at
            // 96. The 64-bit base is cut to 32 bits.
            bool plus = BinaryPrimitives.ReadUInt16LittleEndian(optional) == 0x20b;
            ImageBase = plus
                ? (uint)BinaryPrimitives.ReadUInt64LittleEndian(optional.AsSpan(24))
                : BinaryPrimitives.ReadUInt32LittleEndian(optional.AsSpan(28));
            int directoryOffset = plus ? 112 : 96;
            // Each data directory is 8 bytes and the resource table is the third one, so its RVA
            // sits 16 bytes in.
            uint resourceRva = BinaryPrimitives.ReadUInt32LittleEndian(optional.AsSpan(directoryOffset + 16));

            // Section headers, 40 bytes each, follow directly after the optional header.
            byte[] table = ReadAt(peOffset + 24 + optionalSize, sectionCount * 40);
            for (int i = 0; i < sectionCount; i++)
            {
                Span<byte> s = table.AsSpan(i * 40);
                // Virtual size is at 8, virtual address at 12, raw size at 16 and raw file offset
                // at 20, and Size keeps the larger of the two sizes.
                sections.Add(new Section(
                    VirtualAddress: BinaryPrimitives.ReadUInt32LittleEndian(s[12..]),
                    Size: Math.Max(BinaryPrimitives.ReadUInt32LittleEndian(s[8..]), BinaryPrimitives.ReadUInt32LittleEndian(s[16..])),
                    RawOffset: BinaryPrimitives.ReadUInt32LittleEndian(s[20..]),
                    RawSize: BinaryPrimitives.ReadUInt32LittleEndian(s[16..])));
            }

            // With no resource table the map stays empty, but the sections are already loaded for
            // ReadVirtual.
            if (resourceRva == 0) return;
            long root = RvaToOffset(resourceRva);
            // Offsets inside the tree are relative to the resource root, so each one is added to
            // root.
            foreach (var (typeKey, typeOffset, typeIsDir) in ReadDirectory(root, root))
            {
                // Level one holds types, and a type entry that points straight at data is ignored.
                if (!typeIsDir) continue;
                var byId = new Dictionary<ResourceKey, (long, int)>();
                foreach (var (idKey, idOffset, idIsDir) in ReadDirectory(root, root + typeOffset))
                {
                    long data = root + idOffset;
                    if (idIsDir)
                    {
                        // Only the first language of an entry is read.
                        var entries = ReadDirectory(root, data);
                        // An empty language directory leaves the entry out of the map.
                        if (entries.Count == 0) continue;
                        data = root + entries[0].Offset;
                    }
                    // The data entry holds the RVA of the bytes at 0 and the size at 4. The RVA is
                    // turned into a file offset now so Read can seek to it directly.
                    byte[] record = ReadAt(data, 16);
                    uint dataRva = BinaryPrimitives.ReadUInt32LittleEndian(record);
                    int size = BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(4));
                    byId[idKey] = (RvaToOffset(dataRva), size);
                }
                directory[typeKey] = byId;
            }
        }

        private List<(ResourceKey Key, uint Offset, bool IsDirectory)> ReadDirectory(long root, long offset)
        {
            byte[] header = ReadAt(offset, 16);
            // The header gives the named entry count at 12 and the id entry count at 14. Named
            // entries come first in the array of 8-byte entries.
            int named = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(12));
            int total = named + BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(14));
            byte[] entries = ReadAt(offset + 16, total * 8);
            List<(ResourceKey, uint, bool)> result = new(total);
            for (int i = 0; i < total; i++)
            {
                uint key = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(i * 8));
                uint target = BinaryPrimitives.ReadUInt32LittleEndian(entries.AsSpan(i * 8 + 4));
                ResourceKey resourceKey;
                // If the high bit is set, the low 31 bits give the name's offset from root, and
                // the name is stored as a UInt16 character count followed by UTF-16 text.
                if ((key & 0x80000000u) != 0)
                {
                    long nameOffset = root + (key & 0x7fffffff);
                    int length = BinaryPrimitives.ReadUInt16LittleEndian(ReadAt(nameOffset, 2));
                    resourceKey = ResourceKey.Of(Encoding.Unicode.GetString(ReadAt(nameOffset + 2, length * 2)));
                }
                else resourceKey = ResourceKey.Of((int)key);
                // The high bit of the target marks a subdirectory, and the low 31 bits are its
                // offset from root.
                result.Add((resourceKey, target & 0x7fffffff, (target & 0x80000000u) != 0));
            }
            return result;
        }

        private long RvaToOffset(uint rva)
        {
            // Uses the half-open range from VirtualAddress up to VirtualAddress + Size, and an RVA
            // outside every section throws.
            foreach (Section section in sections)
                if (rva >= section.VirtualAddress && rva < section.VirtualAddress + section.Size)
                    return section.RawOffset + (rva - section.VirtualAddress);
            throw new InvalidDataException($"RVA 0x{rva:x} is outside every section of {Path}.");
        }

        private byte[] ReadAt(long offset, int count)
        {
            byte[] result = new byte[count];
            lock (stream)
            {
                stream.Position = offset;
                // ReadExactly throws if the file ends before count bytes have been read.
                stream.ReadExactly(result);
            }
            return result;
        }

        /// <summary>
        /// Size is the larger of virtual and raw size, while RawSize alone bounds what exists in
        /// the file.
        /// </summary>
        private readonly record struct Section(uint VirtualAddress, uint Size, uint RawOffset, uint RawSize);

        /// <summary>A directory key carries either a name or an id.</summary>
        private readonly record struct ResourceKey(string? Name, int Id)
        {
            /// <summary>
            /// Upper-casing with the invariant culture makes 'logo' and 'LOGO' one key. Named keys
            /// carry Id 0 and id keys a null Name, so record equality keeps the two kinds apart.
            /// </summary>
            public static ResourceKey Of(string name) => new(name.ToUpperInvariant(), 0);
            public static ResourceKey Of(int id) => new(null, id);
            /// <summary>
            /// Ids print as '#12', which is the form used in error messages.
            /// </summary>
            public override string ToString() => Name ?? $"#{Id}";
        }
    }
}
