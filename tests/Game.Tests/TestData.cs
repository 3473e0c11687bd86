using System.Buffers.Binary;
using System.Text;
using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Core.Game;

namespace Game.Tests;

/// <summary>
/// Writes the data formats the game reads, as far as its own readers parse them.
/// </summary>
internal static class TestData
{
    public const uint ImageBase = 0x400000;

    /// <summary>One resource of a PE image: a type and either a name or an id.</summary>
    public sealed record Resource(int Type, string? Name, int Id, byte[] Data);

    private static readonly string Root = CreateRoot();

    /// <summary>A new empty directory, removed when the test process ends.</summary>
    public static string NewDirectory()
    {
        string path = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Writes a data directory the game starts from: the executable (string table, sound table
    /// at <see cref="SoundBoard.TableAddress"/>) and one art library per resolution holding every
    /// bitmap the art loads at start, blank but of working sizes. <paramref name="art"/> gets the
    /// cell size and returns bitmaps that replace or join the defaults; <paramref name="files"/>
    /// are further files by relative path (levels, WAVE/*.WAV, DEMO01.BMP …).
    /// </summary>
    public static string DataDirectory(
        ArtResolution[]? resolutions = null,
        Func<int, IEnumerable<Resource>>? art = null,
        IReadOnlyDictionary<int, string>? strings = null,
        IEnumerable<SoundRecord>? sounds = null,
        IReadOnlyDictionary<string, byte[]>? files = null)
    {
        string dir = NewDirectory();
        File.WriteAllBytes(Path.Combine(dir, "THEXDER.EXE"), Pe(
            Strings(strings ?? new Dictionary<int, string>()),
            SoundBoard.TableAddress, SoundTable(sounds ?? [])));
        foreach (var resolution in resolutions ?? [ArtResolution.Low])
        {
            int s = resolution switch { ArtResolution.Low => 8, ArtResolution.Medium => 10, _ => 12 };
            File.WriteAllBytes(Path.Combine(dir, ResourceLibrary.FileName(resolution)),
                Pe(DefaultArt(s).Concat(art?.Invoke(s) ?? [])));
        }
        foreach (var (name, data) in files ?? new Dictionary<string, byte[]>())
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, data);
        }
        return dir;
    }

    /// <summary>Entries 0-215 a 6×6×6 colour cube, 216-255 a grey ramp; entry 0 is black.</summary>
    public static Palette Colors()
    {
        var palette = new Palette();
        for (int i = 0; i < 216; i++)
            palette[i] = Palette.Pack(i / 36 * 51, i / 6 % 6 * 51, i % 6 * 51);
        for (int i = 216; i < 256; i++)
            palette[i] = Palette.Pack((i - 216) * 255 / 39, (i - 216) * 255 / 39, (i - 216) * 255 / 39);
        return palette;
    }

    public static Resource Bitmap(string name, IndexedImage image) => new(PeResourceFile.RtBitmap, name, 0, Dib(image));

    public static Resource Bitmap(int id, IndexedImage image) => new(PeResourceFile.RtBitmap, null, id, Dib(image));

    /// <summary>RT_STRING blocks: block n holds ids (n - 1) × 16 to (n - 1) × 16 + 15.</summary>
    public static IEnumerable<Resource> Strings(IReadOnlyDictionary<int, string> strings) =>
        strings.GroupBy(p => p.Key / 16).Select(block =>
        {
            var data = new MemoryStream();
            for (int i = 0; i < 16; i++)
            {
                string text = strings.GetValueOrDefault(block.Key * 16 + i, "");
                data.Write(BitConverter.GetBytes((ushort)text.Length));
                data.Write(Encoding.Unicode.GetBytes(text));
            }
            return new Resource(PeResourceFile.RtString, null, block.Key + 1, data.ToArray());
        });

    /// <summary>
    /// A PE32 image at <see cref="ImageBase"/> with a resource section and, when
    /// <paramref name="data"/> is given, a section holding it at virtual address
    /// <paramref name="dataAddress"/>. A later resource replaces an earlier one of the same key.
    /// </summary>
    public static byte[] Pe(IEnumerable<Resource> resources, uint dataAddress = 0, byte[]? data = null)
    {
        var types = resources
            .GroupBy(r => (r.Type, Name: r.Name?.ToUpperInvariant(), r.Id)).Select(g => g.Last())
            .GroupBy(r => r.Type).OrderBy(g => g.Key)
            .Select(g => g.OrderBy(r => r.Name == null).ToList()).ToList();
        uint dataRva = dataAddress - ImageBase;
        uint rsrcRva = data == null ? 0x1000u : (dataRva + (uint)data.Length + 0xFFF) & ~0xFFFu;
        byte[] rsrc = ResourceSection(types, rsrcRva);

        var sections = new List<(uint Rva, byte[] Raw)>();
        if (data != null) sections.Add((dataRva, data));
        sections.Add((rsrcRva, rsrc));
        const int peOffset = 64, optionalSize = 224;
        int headerEnd = peOffset + 24 + optionalSize + sections.Count * 40;
        int rawOffset = (headerEnd + 0x1FF) & ~0x1FF;
        var image = new byte[rawOffset + sections.Sum(s => (s.Raw.Length + 0x1FF) & ~0x1FF)];
        var span = image.AsSpan();

        "MZ"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[60..], peOffset);
        "PE\0\0"u8.CopyTo(span[peOffset..]);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(peOffset + 4)..], 0x14C);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(peOffset + 6)..], (ushort)sections.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(span[(peOffset + 20)..], optionalSize);
        var optional = span[(peOffset + 24)..];
        BinaryPrimitives.WriteUInt16LittleEndian(optional, 0x10B);
        BinaryPrimitives.WriteUInt32LittleEndian(optional[28..], ImageBase);
        BinaryPrimitives.WriteUInt32LittleEndian(optional[92..], 16);
        BinaryPrimitives.WriteUInt32LittleEndian(optional[112..], rsrcRva);
        BinaryPrimitives.WriteInt32LittleEndian(optional[116..], rsrc.Length);

        var table = span[(peOffset + 24 + optionalSize)..];
        foreach (var (rva, raw) in sections)
        {
            BinaryPrimitives.WriteInt32LittleEndian(table[8..], raw.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(table[12..], rva);
            BinaryPrimitives.WriteInt32LittleEndian(table[16..], raw.Length);
            BinaryPrimitives.WriteInt32LittleEndian(table[20..], rawOffset);
            raw.CopyTo(span[rawOffset..]);
            rawOffset += (raw.Length + 0x1FF) & ~0x1FF;
            table = table[40..];
        }
        return image;
    }

    /// <summary>
    /// The tree root → type → name or id → language, then the data entries, the names and the
    /// data, in that order.
    /// </summary>
    private static byte[] ResourceSection(List<List<Resource>> types, uint rva)
    {
        var all = types.SelectMany(t => t).ToList();
        int offset = 16 + 8 * types.Count + types.Sum(t => 16 + 8 * t.Count);
        int languages = offset;
        offset += 24 * all.Count;
        int entries = offset;
        offset += 16 * all.Count;
        var names = new int[all.Count];
        for (int i = 0; i < all.Count; i++)
        {
            names[i] = offset;
            if (all[i].Name != null) offset += 2 + 2 * all[i].Name!.Length;
        }
        var starts = new int[all.Count];
        for (int i = 0; i < all.Count; i++)
        {
            offset = (offset + 3) & ~3;
            starts[i] = offset;
            offset += all[i].Data.Length;
        }

        var section = new byte[offset];
        var span = section.AsSpan();
        void Directory(ref int at, int named, int ids)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(section.AsSpan(at + 12), (ushort)named);
            BinaryPrimitives.WriteUInt16LittleEndian(section.AsSpan(at + 14), (ushort)ids);
            at += 16;
        }
        void Entry(ref int at, uint key, uint target)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(at), key);
            BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(at + 4), target);
            at += 8;
        }

        int pos = 0, typeDir = 16 + 8 * types.Count;
        Directory(ref pos, 0, types.Count);
        foreach (var type in types)
        {
            Entry(ref pos, (uint)type[0].Type, 0x80000000u | (uint)typeDir);
            typeDir += 16 + 8 * type.Count;
        }
        int index = 0;
        foreach (var type in types)
        {
            Directory(ref pos, type.Count(r => r.Name != null), type.Count(r => r.Name == null));
            foreach (var resource in type)
            {
                uint key = resource.Name != null ? 0x80000000u | (uint)names[index] : (uint)resource.Id;
                Entry(ref pos, key, 0x80000000u | (uint)(languages + 24 * index));
                index++;
            }
        }
        for (int i = 0; i < all.Count; i++)
        {
            Directory(ref pos, 0, 1);
            Entry(ref pos, 0x409, (uint)(entries + 16 * i));
        }
        for (int i = 0; i < all.Count; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(span[pos..], rva + (uint)starts[i]);
            BinaryPrimitives.WriteInt32LittleEndian(span[(pos + 4)..], all[i].Data.Length);
            pos += 16;
            if (all[i].Name is { } name)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(span[names[i]..], (ushort)name.Length);
                Encoding.Unicode.GetBytes(name).CopyTo(span[(names[i] + 2)..]);
            }
            all[i].Data.CopyTo(span[starts[i]..]);
        }
        return section;
    }

    /// <summary>The sound table: each record at its id, a 9-byte name, interval at 9, restart at 17, speech at 21.</summary>
    public static byte[] SoundTable(IEnumerable<SoundRecord> records)
    {
        var table = new byte[SoundBoard.SoundCount * SoundBoard.RecordSize];
        foreach (var record in records)
        {
            var span = table.AsSpan(record.Id * SoundBoard.RecordSize, SoundBoard.RecordSize);
            Encoding.ASCII.GetBytes(record.Name).CopyTo(span);
            BinaryPrimitives.WriteInt32LittleEndian(span[9..], record.IntervalMs);
            BinaryPrimitives.WriteInt32LittleEndian(span[17..], record.Restart ? 1 : 0);
            BinaryPrimitives.WriteInt32LittleEndian(span[21..], record.IsSpeech ? 1 : 0);
        }
        return table;
    }

    /// <summary>
    /// An 8-bit DIB with 256 colours (the image's palette, else <see cref="Colors"/>) and a
    /// positive height. Rows go top row first, as the art libraries are read, unless
    /// <paramref name="bottomUp"/>.
    /// </summary>
    public static byte[] Dib(IndexedImage image, bool bottomUp = false)
    {
        int stride = (image.Width + 3) & ~3;
        var dib = new byte[40 + 1024 + stride * image.Height];
        var span = dib.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span, 40);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], image.Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], image.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(span[12..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span[14..], 8);
        BinaryPrimitives.WriteInt32LittleEndian(span[32..], 256);
        var palette = image.Palette ?? Colors();
        for (int i = 0; i < 256; i++)
        {
            var (r, g, b) = Palette.Unpack(palette[i]);
            span[40 + i * 4] = b;
            span[41 + i * 4] = g;
            span[42 + i * 4] = r;
        }
        for (int row = 0; row < image.Height; row++)
        {
            int stored = bottomUp ? image.Height - 1 - row : row;
            image.Pixels.AsSpan(row * image.Width, image.Width).CopyTo(span[(1064 + stored * stride)..]);
        }
        return dib;
    }

    /// <summary>An image of one colour throughout.</summary>
    public static IndexedImage Filled(int width, int height, byte colour)
    {
        var image = new IndexedImage(width, height);
        Array.Fill(image.Pixels, colour);
        return image;
    }

    /// <summary>A .BMP file: the 14-byte file header and a bottom-up DIB.</summary>
    public static byte[] Bmp(IndexedImage image)
    {
        byte[] dib = Dib(image, bottomUp: true);
        var file = new byte[14 + dib.Length];
        "BM"u8.CopyTo(file);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(2), file.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(10), 14 + 40 + 1024);
        dib.CopyTo(file, 14);
        return file;
    }

    /// <summary>
    /// A full 95 510-byte level file. The header starts as version 3; the callbacks fill the
    /// header, the map, enemy slots 0, 1, … and the player record.
    /// </summary>
    public static byte[] Level(
        Action<LevelHeader>? header = null,
        Action<CellMap>? map = null,
        IReadOnlyList<EnemyRecord>? enemies = null,
        Action<PlayerState>? player = null)
    {
        var file = new byte[LevelFile.FileSize];
        var head = new LevelHeader { Version = LevelFile.Version };
        header?.Invoke(head);
        head.Data.CopyTo(file, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(98), LevelFile.MapWidth);
        BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(100), LevelFile.MapHeight);
        var cells = new CellMap();
        map?.Invoke(cells);
        cells.Data.CopyTo(file, 102);
        const int enemiesAt = 102 + CellMap.ClassicByteSize + 2;
        for (int i = 0; i < (enemies?.Count ?? 0); i++)
            enemies![i].Write(file.AsSpan(enemiesAt + i * EnemyRecord.Size, EnemyRecord.Size));
        var state = new PlayerState();
        player?.Invoke(state);
        state.Write(file.AsSpan(enemiesAt + LevelFile.EnemyCount * EnemyRecord.Size, PlayerState.RecordSize));
        return file;
    }

    /// <summary>A RIFF WAVE file around <paramref name="samples"/>.</summary>
    public static byte[] Wave(byte[] samples, int sampleRate = 22_050, int channels = 1, int bitsPerSample = 8, int format = 1)
    {
        var file = new byte[44 + samples.Length + (samples.Length & 1)];
        var span = file.AsSpan();
        "RIFF"u8.CopyTo(span);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], file.Length - 8);
        "WAVEfmt "u8.CopyTo(span[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(span[20..], (ushort)format);
        BinaryPrimitives.WriteUInt16LittleEndian(span[22..], (ushort)channels);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], sampleRate * channels * bitsPerSample / 8);
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], (ushort)(channels * bitsPerSample / 8));
        BinaryPrimitives.WriteUInt16LittleEndian(span[34..], (ushort)bitsPerSample);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], samples.Length);
        samples.CopyTo(span[44..]);
        return file;
    }

    /// <summary>
    /// Blank bitmaps of the sizes the game draws them at for cell size <paramref name="s"/>: the
    /// palette, the three fonts, the HUD and panel strips, the item pages, the exit, background
    /// 500 and tile sheet 600 (40 tiles a row).
    /// </summary>
    private static IEnumerable<Resource> DefaultArt(int s) =>
    [
        Bitmap("PALETTE", new IndexedImage(16, 16)),
        Bitmap("BIGFONT", new IndexedImage(16 * 16, 16 * 6)),
        Bitmap("SMALLFON", new IndexedImage(8 * 16, 8 * 6)),
        Bitmap("NUMBERS", new IndexedImage(8 * 10, 8 * 2)),
        Bitmap("UIBITMAP", new IndexedImage(44 * 4, 16)),
        Bitmap("UIBITMAP2", new IndexedImage(92, 16)),
        Bitmap("ENERGY", new IndexedImage(320, 34)),
        Bitmap("BOSSENERGY", new IndexedImage(320, 34)),
        Bitmap("UNAVAILABLEENERGYCELL", new IndexedImage(12, 12)),
        Bitmap("EXIT", new IndexedImage(6 * s, 6 * s)),
        Bitmap("OBJ1", new IndexedImage(16 * 2 * s, 4 * 2 * s)),
        Bitmap("OBJLOWRES", new IndexedImage(16 * 16, 4 * 16)),
        Bitmap(500, new IndexedImage(80 * s, 34 * s)),
        Bitmap(600, new IndexedImage(40 * s, 7 * s)),
    ];

    // ---- Scripted demos (kiosk) ----

    /// <summary>
    /// A scripted demo file: the saved game image (signature, the player record at 5014, the rest
    /// blank) and then the input script.
    /// </summary>
    public static byte[] Demo(Action<PlayerState>? player, params byte[] script)
    {
        var file = new byte[ThexderGame.SwapSize + script.Length];
        "SWAPGAME1\0"u8.CopyTo(file);
        var state = new PlayerState();
        player?.Invoke(state);
        state.Write(file.AsSpan(5014, PlayerState.RecordSize));
        script.CopyTo(file, ThexderGame.SwapSize);
        return file;
    }

    // ---- end of scripted demos ----

    private static string CreateRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), $"game-tests-{Environment.ProcessId}");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        };
        return root;
    }

    // ---- Enemy sprites (enemy tests) ----

    /// <summary>
    /// A blank strip for every sprite the enemy types name, of the frame size and count the type
    /// gives it (walk, attack, death and remains, flinch, turn), frames in one row.
    /// </summary>
    public static IEnumerable<Resource> EnemySprites(int s)
    {
        var strips = new Dictionary<string, (int W, int H, int Frames)>();
        void Add(string? name, int w, int h, int frames)
        {
            if (name != null && w > 0 && h > 0)
                strips[name] = (w, h, Math.Max(Math.Max(1, frames), strips.GetValueOrDefault(name).Frames));
        }
        foreach (var t in Enumerable.Range(0, EnemyTypeTable.Count).Select(id => EnemyTypeTable.Build(id, s))
                     .Append(EnemyTypeTable.BuildFlyingSphinx(s)))
        {
            Add(t.SprL, t.W, t.H, t.Frames);
            Add(t.SprR, t.W, t.H, t.Frames);
            Add(t.SprTurn, t.W, t.H, 2 * t.TurnFrames);
            Add(t.SprDieL, t.DieW, t.DieH, Math.Max(t.DieFrames, t.RemFrame + 1));
            Add(t.SprDieR, t.DieW, t.DieH, t.DieFrames);
            Add(t.SprFlinchL, t.W, t.H, 2);
            Add(t.SprFlinchR, t.W, t.H, 2);
            foreach (var a in t.Attacks)
            {
                Add(a.SprL, a.W, a.H, a.Frames);
                Add(a.SprR, a.W, a.H, a.Frames);
            }
        }
        return strips.Select(p => Bitmap(p.Key, new IndexedImage(p.Value.Frames * p.Value.W * s, p.Value.H * s)));
    }

    // ---- end of enemy sprites ----
}
