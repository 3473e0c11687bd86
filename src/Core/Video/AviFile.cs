/*
 * Parses the RIFF/AVI layout once in the constructor and then serves frame and audio bytes on
 * demand. ParseTopLevel walks the top-level RIFF chunks (the main AVI one plus any AVIX
 * extensions), collecting stream headers and formats from hdrl, the byte ranges of each movi list
 * and the idx1 location. The constructor then picks the first video and audio streams and builds
 * the frame and audio chunk tables, from idx1 when it is usable and otherwise by scanning the movi
 * lists. All later reads go through ReadAt, which seeks the one shared stream under a lock. Audio
 * is exposed as the concatenation of its chunk payloads, located through a prefix-sum array and a
 * binary search.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Thexder.Core.Video;

/// <summary>
/// Random-access reader for AVI files.
/// Video frames are read lazily through a single shared stream so a movie can
/// be played without loading it into memory.
/// </summary>
internal sealed class AviFile : IDisposable
{
    /// <summary>
    /// Each constant is four ASCII bytes read as a little-endian uint, so it compares directly with
    /// values from BinaryPrimitives.ReadUInt32LittleEndian.
    /// </summary>
    private const uint FccRiff   = 0x46464952; // 'RIFF'
    private const uint FccList   = 0x5453494C; // 'LIST'
    private const uint FccAvi    = 0x20495641; // 'AVI '
    private const uint FccAvix   = 0x58495641; // 'AVIX'
    private const uint FccHdrl   = 0x6C726468; // 'hdrl'
    private const uint FccAvih   = 0x68697661; // 'avih'
    private const uint FccStrl   = 0x6C727473; // 'strl'
    private const uint FccStrh   = 0x68727473; // 'strh'
    private const uint FccStrf   = 0x66727473; // 'strf'
    private const uint FccMovi   = 0x69766F6D; // 'movi'
    private const uint FccIdx1   = 0x31786469; // 'idx1'
    private const uint FccVids   = 0x73646976; // 'vids'
    private const uint FccAuds   = 0x73647561; // 'auds'

    /// <summary>
    /// Flags from an idx1 entry: entries with the list bit are skipped, and the key-frame bit
    /// becomes ChunkRef.KeyFrame.
    /// </summary>
    private const uint IndexFlagList     = 0x0000_0001;
    private const uint IndexFlagKeyFrame = 0x0000_0010;

    /// <summary>
    /// Location of a chunk's payload, just past its 8-byte header, with its size already clamped to
    /// the bytes left in the file.
    /// </summary>
    private readonly struct ChunkRef
    {
        public ChunkRef(long dataOffset, int size, bool keyFrame)
        {
            DataOffset = dataOffset;
            Size = size;
            KeyFrame = keyFrame;
        }

        public long DataOffset { get; }
        public int Size { get; }
        public bool KeyFrame { get; }
    }

    /// <summary>
    /// Fields copied from a strh chunk plus the raw strf bytes; Format stays empty and Type stays 0
    /// when those chunks are absent.
    /// </summary>
    private sealed class StreamInfo
    {
        public uint Type;
        public uint Handler;
        public uint Scale;
        public uint Rate;
        public uint Start;
        public uint Length;
        public byte[] Format = [];
    }

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    /// <summary>
    /// Lock object that makes each seek-then-read in ReadAt one step for concurrent callers.
    /// </summary>
    private readonly object _sync = new();
    private readonly long _fileLength;
    private readonly List<StreamInfo> _streams = [];
    /// <summary>
    /// Offset points at the list's type fourCC (header start + 8), which is both the idx1 relative
    /// base and where ScanList begins.
    /// </summary>
    private readonly List<(long Offset, long End)> _moviLists = [];
    private readonly List<ChunkRef> _videoFrames = [];
    private readonly List<ChunkRef> _audioChunks = [];
    /// <summary>
    /// Prefix sums of _audioChunks sizes, so entry i is the logical audio position where chunk i
    /// begins.
    /// </summary>
    private long[] _audioChunkStarts = [];
    private bool _disposed;
    /// <summary>
    /// Index into _streams, which equals the two-digit stream number in movi chunk ids; -1 when no
    /// such stream was found.
    /// </summary>
    private readonly int _videoStream = -1;
    private readonly int _audioStream = -1;

    public AviFile(string path)
        : this(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
    {
    }

    /// <summary>
    /// Order matters: the streams must be parsed and _videoStream/_audioStream chosen before any
    /// index is loaded, because Classify relies on them to sort chunks into video and audio.
    /// </summary>
    public AviFile(Stream stream, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek || !stream.CanRead)
        {
            throw new ArgumentException("The AVI stream must be readable and seekable.", nameof(stream));
        }

        _stream = stream;
        _leaveOpen = leaveOpen;
        _fileLength = stream.Length;

        try
        {
            // -1 means no idx1 chunk was seen in the main RIFF.
            var idx1Offset = -1L;
            var idx1Size = 0;
            ParseTopLevel(ref idx1Offset, ref idx1Size);

            // Only the first vids and the first auds stream are used; any others are ignored.
            for (var i = 0; i < _streams.Count; i++)
            {
                if (_videoStream < 0 && _streams[i].Type == FccVids)
                {
                    _videoStream = i;
                }
                else if (_audioStream < 0 && _streams[i].Type == FccAuds)
                {
                    _audioStream = i;
                }
            }

            if (_videoStream < 0)
            {
                throw new InvalidDataException("AVI file has no video stream.");
            }

            var videoInfo = _streams[_videoStream];
            // A BITMAPINFOHEADER is 40 bytes, with width at offset 4, height at 8 and compression
            // at 16. A negative height marks a top-down bitmap, hence the Abs.
            if (videoInfo.Format.Length < 40)
            {
                throw new InvalidDataException("AVI video stream has no BITMAPINFOHEADER.");
            }

            BitmapInfoHeader = videoInfo.Format;
            Width = BinaryPrimitives.ReadInt32LittleEndian(videoInfo.Format.AsSpan(4));
            var biHeight = BinaryPrimitives.ReadInt32LittleEndian(videoInfo.Format.AsSpan(8));
            Height = Math.Abs(biHeight);

            var biCompression = BinaryPrimitives.ReadUInt32LittleEndian(videoInfo.Format.AsSpan(16));
            // A compression of 0 (uncompressed) falls back to the strh handler code.
            FourCC = FourCCToString(biCompression != 0 ? biCompression : videoInfo.Handler);

            // A missing rate defaults to 15 frames per second with scale 1, and scale is never 0,
            // so the divisions in FramesPerSecond and GetFrameTime stay finite. For example, rate
            // 30000 and scale 1001 give about 29.97 fps.
            VideoRate = videoInfo.Rate != 0 ? videoInfo.Rate : 15;
            VideoScale = videoInfo.Rate != 0 && videoInfo.Scale != 0 ? videoInfo.Scale : 1;
            VideoStart = videoInfo.Start;

            if (_audioStream >= 0)
            {
                var audioInfo = _streams[_audioStream];
                AudioFormat = ParseWaveFormat(audioInfo.Format);
                AudioStart = audioInfo.Start;
            }

            // TryLoadIdx1 may add entries and then give up, so the lists are cleared before the
            // movi scan rebuilds them.
            if (idx1Offset < 0 || !TryLoadIdx1(idx1Offset, idx1Size))
            {
                // No (usable) index: walk the movi lists themselves.
                _videoFrames.Clear();
                _audioChunks.Clear();
                foreach (var (listOffset, listEnd) in _moviLists)
                {
                    ScanList(listOffset, listEnd, 0);
                }
            }

            // For example, audio chunk sizes 100, 50 and 200 give starts 0, 100 and 150 and an
            // AudioLength of 350.
            _audioChunkStarts = new long[_audioChunks.Count];
            long audioTotal = 0;
            for (var i = 0; i < _audioChunks.Count; i++)
            {
                _audioChunkStarts[i] = audioTotal;
                audioTotal += _audioChunks[i].Size;
            }

            AudioLength = audioTotal;
        }
        catch
        {
            // The stream is disposed only when this instance would have owned it; the exception is
            // always rethrown.
            if (!leaveOpen)
            {
                stream.Dispose();
            }

            throw;
        }
    }

    public int Width { get; }
    public int Height { get; }
    public string FourCC { get; }
    public byte[] BitmapInfoHeader { get; }
    public uint VideoRate { get; }          // frames per VideoScale seconds
    public uint VideoScale { get; }
    public uint VideoStart { get; }
    public double FramesPerSecond => (double)VideoRate / VideoScale;
    public int FrameCount => _videoFrames.Count;
    /// <summary>
    /// Duration is the start time of the frame that would follow the last one.
    /// </summary>
    public TimeSpan Duration => GetFrameTime(FrameCount);

    public bool HasAudio => AudioFormat is not null;
    public AviAudioFormat? AudioFormat { get; }
    public uint AudioStart { get; }
    public long AudioLength { get; }

    /// <summary>
    /// VideoStart shifts every frame. For example, with start 0, scale 1 and rate 15, frame 30
    /// falls at 2 seconds.
    /// </summary>
    public TimeSpan GetFrameTime(int index) =>
        TimeSpan.FromSeconds((VideoStart + (double)index) * VideoScale / VideoRate);

    /// <summary>Size in bytes of the video frame's chunk.</summary>
    public int GetVideoFrameSize(int index) => GetFrame(index).Size;

    public bool IsKeyFrame(int index) => GetFrame(index).KeyFrame;

    /// <summary>Allocates and reads the raw (compressed) data of a video frame.</summary>
    public byte[] ReadVideoFrame(int index)
    {
        // Sizes are clamped to the file length, but the read can still be short, in which case a
        // trimmed copy is returned.
        var frame = GetFrame(index);
        if (frame.Size == 0)
        {
            return [];
        }

        var buffer = new byte[frame.Size];
        var bytesRead = ReadAt(frame.DataOffset, buffer);
        return bytesRead == buffer.Length ? buffer : buffer.AsSpan(0, bytesRead).ToArray();
    }

    /// <summary>Reads the raw (compressed) data of a video frame; returns the byte count.</summary>
    public int ReadVideoFrame(int index, Span<byte> destination)
    {
        var frame = GetFrame(index);
        // Only the first frame.Size bytes of destination are written, and the return value says
        // how many were actually read.
        if (destination.Length < frame.Size)
        {
            throw new ArgumentException("Destination is smaller than the frame.", nameof(destination));
        }

        return frame.Size == 0 ? 0 : ReadAt(frame.DataOffset, destination.Slice(0, frame.Size));
    }

    /// <summary>
    /// Reads audio bytes starting at the given byte offset into the logical audio
    /// stream. Returns the number of bytes read (0 at end of audio).
    /// </summary>
    public int ReadAudio(long position, Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (position < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(position));
        }

        // Checking position against AudioLength first guarantees the search below lands on an
        // existing chunk.
        if (position >= AudioLength || destination.IsEmpty)
        {
            return 0;
        }

        // Starts are strictly increasing because AddChunk never stores an empty audio chunk. On a
        // miss, ~result is the first start past position, so subtracting 1 gives the containing
        // chunk. With starts 0, 100, 150 and position 120, the search returns ~2 and chunk 1 is
        // used with an offset of 20.
        var chunk = Array.BinarySearch(_audioChunkStarts, position);
        if (chunk < 0)
        {
            chunk = ~chunk - 1;
        }

        var total = 0;
        while (total < destination.Length && chunk < _audioChunks.Count)
        {
            var c = _audioChunks[chunk];
            var within = position + total - _audioChunkStarts[chunk];
            // The copy is limited both by what remains of this chunk and by what remains of the
            // destination; only the first chunk visited has a nonzero within.
            var count = (int)Math.Min(c.Size - within, destination.Length - total);
            if (count > 0)
            {
                var read = ReadAt(c.DataOffset + within, destination.Slice(total, count));
                total += read;
                // A short read means the file ended early, so the partial total is returned.
                if (read < count)
                {
                    break;
                }
            }

            chunk++;
        }

        return total;
    }

    /// <summary>Reads the entire logical audio stream into memory (for short clips).</summary>
    public byte[] ReadAllAudio()
    {
        var buffer = new byte[AudioLength];
        var read = ReadAudio(0, buffer);
        return read == buffer.Length ? buffer : buffer.AsSpan(0, read).ToArray();
    }

    public void Dispose()
    {
        // Dispose can be called more than once; only the first call takes effect.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }

    private ChunkRef GetFrame(int index)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The uint cast also rejects negative indexes with the same comparison.
        if ((uint)index >= (uint)_videoFrames.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return _videoFrames[index];
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops until the span is full or the
    /// stream reports the end. The result is below destination.Length only in that end-of-stream
    /// case.
    /// </summary>
    private int ReadAt(long offset, Span<byte> destination)
    {
        lock (_sync)
        {
            _stream.Position = offset;
            var total = 0;
            while (total < destination.Length)
            {
                var read = _stream.Read(destination.Slice(total));
                if (read <= 0)
                {
                    break;
                }

                total += read;
            }

            return total;
        }
    }

    /// <summary>
    /// Fails when the 8-byte header would pass end or cannot be read in full; size is returned raw,
    /// so callers clamp it themselves.
    /// </summary>
    private bool TryReadHeader(long position, long end, out uint fourCC, out uint size)
    {
        fourCC = 0;
        size = 0;
        if (position + 8 > end)
        {
            return false;
        }

        Span<byte> header = stackalloc byte[8];
        if (ReadAt(position, header) != 8)
        {
            return false;
        }

        fourCC = BinaryPrimitives.ReadUInt32LittleEndian(header);
        size = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        return true;
    }

    private uint ReadFourCC(long position)
    {
        Span<byte> buffer = stackalloc byte[4];
        // A short read yields 0, which matches none of the fourCC constants.
        return ReadAt(position, buffer) == 4 ? BinaryPrimitives.ReadUInt32LittleEndian(buffer) : 0;
    }

    // Chunks are word aligned: odd sizes are followed by a pad byte.
    private static long NextChunk(long position, uint size) => position + 8 + size + (size & 1);

    private void ParseTopLevel(ref long idx1Offset, ref int idx1Size)
    {
        // The file must start with a RIFF chunk whose form type is AVI.
        if (!TryReadHeader(0, _fileLength, out var riff, out _) || riff != FccRiff ||
            ReadFourCC(8) != FccAvi)
        {
            throw new InvalidDataException("Not a RIFF AVI file.");
        }

        var position = 0L;
        var mainRiff = true;
        // Walks consecutive top-level RIFF chunks and stops at the first one that isn't RIFF. Only
        // the first is treated as the main chunk; later ones are parsed only when their form type
        // is AVIX.
        while (TryReadHeader(position, _fileLength, out var fourCC, out var size))
        {
            if (fourCC != FccRiff)
            {
                break;
            }

            var riffType = ReadFourCC(position + 8);
            var end = Math.Min(position + 8 + size, _fileLength);
            if (mainRiff || riffType == FccAvix)
            {
                // The body starts after the 8-byte header and the 4-byte form type.
                ParseRiffBody(position + 12, end, ref idx1Offset, ref idx1Size, mainRiff);
            }

            mainRiff = false;
            position = NextChunk(position, size);
        }
    }

    /// <summary>
    /// hdrl and idx1 are honored only in the main RIFF, while movi lists are collected from every
    /// RIFF body so extension data is found.
    /// </summary>
    private void ParseRiffBody(long position, long end, ref long idx1Offset, ref int idx1Size, bool mainRiff)
    {
        while (TryReadHeader(position, end, out var fourCC, out var size))
        {
            var chunkEnd = Math.Min(position + 8 + size, end);
            if (fourCC == FccList && position + 12 <= end)
            {
                var listType = ReadFourCC(position + 8);
                if (listType == FccHdrl && mainRiff)
                {
                    ParseHeaderList(position + 12, chunkEnd);
                }
                else if (listType == FccMovi)
                {
                    _moviLists.Add((position + 8, chunkEnd));
                }
            }
            else if (fourCC == FccIdx1 && mainRiff)
            {
                idx1Offset = position + 8;
                // The index size is clamped to the bytes actually present in the chunk and file.
                idx1Size = (int)Math.Min(size, chunkEnd - idx1Offset);
            }

            position = NextChunk(position, size);
        }
    }

    /// <summary>
    /// Each LIST strl adds one StreamInfo in file order, which keeps _streams indexes aligned with
    /// the stream numbers in chunk ids.
    /// </summary>
    private void ParseHeaderList(long position, long end)
    {
        while (TryReadHeader(position, end, out var fourCC, out var size))
        {
            var chunkEnd = Math.Min(position + 8 + size, end);
            if (fourCC == FccList && ReadFourCC(position + 8) == FccStrl)
            {
                ParseStreamList(position + 12, chunkEnd);
            }

            position = NextChunk(position, size);
        }
    }

    private void ParseStreamList(long position, long end)
    {
        var info = new StreamInfo();
        while (TryReadHeader(position, end, out var fourCC, out var size))
        {
            // The declared size is clamped to the bytes left in the list and never goes below
            // zero.
            var length = (int)Math.Max(0L, Math.Min(size, end - position - 8));
            // 36 bytes are enough to reach Length, the last field read, at offsets 32 to 35.
            if (fourCC == FccStrh && length >= 36)
            {
                var header = new byte[length];
                ReadAt(position + 8, header);
                info.Type = BinaryPrimitives.ReadUInt32LittleEndian(header);
                info.Handler = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
                info.Scale = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
                info.Rate = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(24));
                info.Start = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(28));
                info.Length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(32));
            }
            else if (fourCC == FccStrf)
            {
                info.Format = new byte[length];
                ReadAt(position + 8, info.Format);
            }

            position = NextChunk(position, size);
        }

        // The entry is added even without strh, so stream numbering does not shift.
        _streams.Add(info);
    }

    /// <summary>
    /// At least the 14-byte base layout is required. Bits per sample defaults to 8 when the format
    /// is shorter than 16 bytes, and the extra size at offset 16 is clamped to the bytes actually
    /// present after offset 18.
    /// </summary>
    private static AviAudioFormat ParseWaveFormat(byte[] format)
    {
        if (format.Length < 14)
        {
            throw new InvalidDataException("AVI audio stream has no WAVEFORMATEX.");
        }

        var span = format.AsSpan();
        var extraLength = format.Length >= 18
            ? Math.Min(BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(16)), span.Length - 18)
            : 0;

        return new AviAudioFormat
        {
            FormatTag = BinaryPrimitives.ReadUInt16LittleEndian(span),
            Channels = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(2)),
            SamplesPerSecond = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(4)),
            AverageBytesPerSecond = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(8)),
            BlockAlign = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(12)),
            BitsPerSample = span.Length >= 16 ? BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(14)) : (ushort)8,
            Extra = extraLength > 0 ? span.Slice(18, extraLength).ToArray() : [],
        };
    }

    // Chunk ids inside 'movi' are '##dc' / '##db' / '##wb' / '##pc' (stream number + type).
    // Returns 0 for a video frame chunk (palette changes excluded), 1 for audio, -1 for anything else.
    private int Classify(uint chunkId)
    {
        // The low two bytes must be ASCII digits forming the stream number; for example, an id
        // read as "01wb" gives b0 0 and b1 1, so stream 1.
        var b0 = (int)(chunkId & 0xFF) - '0';
        var b1 = (int)((chunkId >> 8) & 0xFF) - '0';
        if ((uint)b0 > 9 || (uint)b1 > 9)
        {
            return -1;
        }

        var stream = b0 * 10 + b1;
        if (stream == _videoStream)
        {
            // The upper two bytes are compared with "pc". Any other suffix on the video stream
            // counts as a frame.
            return (chunkId >> 16) != ('p' | ('c' << 8)) ? 0 : -1;
        }

        return stream == _audioStream ? 1 : -1;
    }

    /// <summary>
    /// Sizes are clamped to the bytes left in the file. Video entries are kept even when empty, so
    /// they still count as frames, but empty audio entries are dropped to keep _audioChunkStarts
    /// strictly increasing.
    /// </summary>
    private void AddChunk(uint chunkId, long dataOffset, uint size, bool keyFrame)
    {
        var kind = Classify(chunkId);
        if (kind < 0)
        {
            return;
        }

        var clamped = (int)Math.Max(0L, Math.Min(size, _fileLength - dataOffset));
        if (kind == 0)
        {
            _videoFrames.Add(new ChunkRef(dataOffset, clamped, keyFrame));
        }
        else if (clamped > 0)
        {
            _audioChunks.Add(new ChunkRef(dataOffset, clamped, true));
        }
    }

    // Fallback frame discovery when there is no usable idx1: walk the movi lists.
    private void ScanList(long position, long end, int depth)
    {
        // Nested LIST chunks are scanned recursively down to depth 4. Every chunk found is marked
        // as a non-key frame, since there are no index flags to go by.
        position += 4; // skip the list type fourCC
        while (TryReadHeader(position, end, out var fourCC, out var size))
        {
            if (fourCC == FccList)
            {
                if (depth < 4 && position + 12 <= end)
                {
                    // Passing position + 8 lets the recursive call skip the nested list's own type
                    // fourCC.
                    ScanList(position + 8, Math.Min(position + 8 + size, end), depth + 1);
                }
            }
            else
            {
                AddChunk(fourCC, position + 8, size, false);
            }

            position = NextChunk(position, size);
        }
    }

    private bool TryLoadIdx1(long offset, int size)
    {
        // At least one movi list and one full 16-byte entry are required.
        if (_moviLists.Count == 0 || size < 16)
        {
            return false;
        }

        // A trailing partial entry is dropped; for example, a size of 50 reads 48 bytes, which is
        // three entries.
        var index = new byte[size - size % 16];
        if (ReadAt(offset, index) != index.Length)
        {
            return false;
        }

        // Index offsets are usually relative to the first 'movi' list, but some
        // writers store absolute file offsets: probe the first usable entry.
        var moviStart = _moviLists[0].Offset;
        // Only the first non-list entry that Classify recognizes is probed: first as an offset
        // from the movi type fourCC, then as an absolute offset. If neither points at a matching
        // chunk id, the index is rejected.
        var baseOffset = -1L;
        for (var i = 0; i < index.Length; i += 16)
        {
            var chunkId = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i));
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i + 4));
            var chunkOffset = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i + 8));
            if ((flags & IndexFlagList) == 0 && chunkId != FccList && Classify(chunkId) >= 0)
            {
                if (ReadFourCC(moviStart + chunkOffset) == chunkId)
                {
                    baseOffset = moviStart;
                }
                else if (ReadFourCC(chunkOffset) == chunkId)
                {
                    baseOffset = 0;
                }

                break;
            }
        }

        if (baseOffset < 0)
        {
            return false;
        }

        for (var i = 0; i < index.Length; i += 16)
        {
            var chunkId = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i));
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i + 4));
            var chunkOffset = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i + 8));
            var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(index.AsSpan(i + 12));
            if ((flags & IndexFlagList) == 0 && chunkId != FccList)
            {
                // The + 8 skips the chunk header; for example, a moviStart of 2048 and an offset
                // of 4 put the header at 2052 and the data at 2060.
                var dataOffset = baseOffset + chunkOffset + 8;
                // Any entry past the end of the file rejects the whole index, and the caller then
                // clears what was added.
                if (dataOffset > _fileLength)
                {
                    return false;
                }

                AddChunk(chunkId, dataOffset, chunkSize, (flags & IndexFlagKeyFrame) != 0);
            }
        }

        // An index that yields no video frames counts as unusable.
        return _videoFrames.Count > 0;
    }

    /// <summary>
    /// Writing the value little-endian restores the bytes in file order, and trailing NUL and space
    /// padding is trimmed.
    /// </summary>
    private static string FourCCToString(uint fourCC)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, fourCC);
        return Encoding.ASCII.GetString(bytes).TrimEnd('\0', ' ');
    }
}
