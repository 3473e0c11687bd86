/*
 * Decodes frames of a vector-quantised YUV video format into three seven-bit planes, and converts
 * the shown picture to BGRA32. Decode checks the 16-byte container header and the payload header,
 * then finds the three plane segments and runs DecodePlane on each. A segment holds motion vectors
 * and then a stream read through TreeReader: DecodeCellTree splits it into cells, and DecodeCell
 * and DecodeBlocks turn each cell into pixels through ApplyDeltas, CopyLines and RepeatBlock. Each
 * plane has two buffers: a frame writes the one its flags select, predicts from the other, and
 * that buffer is what CopyPlane and ToBgra32 then read. Codebooks and requantisation tables are
 * static; plane buffers carry state between frames, so frames must come in stream order.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Thexder.Core.Video;

/// <summary>
/// Reconstruction of Intel/Ligos Indeo&#160;3 ("IV31"/"IV32", Microsoft "RT21"),
/// the video format used by the Thexder 95 cutscenes. A frame consists of a
/// 16-byte little-endian frame header, three plane segments located by their
/// recorded offsets, and a cell/block tree driven by vector-quantisation
/// codebooks.
/// </summary>
internal sealed class Indeo3Decoder
{
    // The header check value is the XOR of the other three header fields and
    // this constant.
    private const uint FrameHeaderTag = 0x4652_4D48;

    /// <summary>
    /// Size of the container header ahead of the payload: frame number, data size, check value and
    /// packed size, four little-endian 32-bit words.
    /// </summary>
    private const int OsHeaderSize = 16;

    /// <summary>
    /// The first 16-bit word of the payload must equal this or the frame is rejected.
    /// </summary>
    private const int BitstreamVersion = 0x20;

    /// <summary>
    /// Offset within the payload of the 16 altquant bytes that modes 1 and 4 index with the cell
    /// quantiser.
    /// </summary>
    private const int AltQuantOffset = 32;

    /// <summary>
    /// Smallest payload length accepted for a non-null frame, and smallest plane segment offset;
    /// offsets count from the payload start, past the header fields read up to byte 47.
    /// </summary>
    private const int PlaneDataMinOffset = 48;

    /// <summary>
    /// Payload size in bytes, after rounding the recorded bit count up, that marks a null frame;
    /// the same amount must also remain after each plane segment start.
    /// </summary>
    private const int NullFrameDataSize = 16;

    /// <summary>
    /// Bits of the payload's 16-bit flags word; Decode rejects frames that carry this bit or either
    /// half-pel bit.
    /// </summary>
    private const int FlagEightBitPixels = 0x0002;

    private const int FlagKeyFrame = 0x0004;

    private const int FlagHalfPelMvY = 0x0010;

    private const int FlagHalfPelMvX = 0x0020;

    /// <summary>
    /// Bit of the flags word that selects which of the two plane buffers the frame writes and then
    /// shows.
    /// </summary>
    private const int BufferSelectShift = 9;

    // Horizontal split granularity of the coder, in four-pixel wide cells.
    private const int LumaStripWidth = 40;

    /// <summary>
    /// Chroma counterpart of LumaStripWidth, also counted in four-pixel cells.
    /// </summary>
    private const int ChromaStripWidth = 10;

    // Cell tree recursion depth limit; deeper streams are treated as corrupt.
    private const int MaxTreeDepth = 20;

    // Maximum number of motion vectors stored per plane: 256 pairs, i.e. 512 bytes.
    private const int MaxMotionVectors = 256;

    /// <summary>
    /// Two-bit cell tree codes read by DecodeCellTree; codes 2 and 3 mean different things before
    /// and after a cell enters the vector-quantisation tree.
    /// </summary>
    private const int TreeHSplit = 0;

    private const int TreeVSplit = 1;

    private const int TreeIntraOrNull = 2;

    private const int TreeInterOrData = 3;

    // Escape symbols of the block tree; codes below FirstEscapeCode are vector
    // indices.
    private const int EscSkipBlockAndNext = 249;

    private const int EscSkipBlock = 250;

    private const int EscBlockRun = 251;

    private const int EscCopyRestAndNext = 252;

    private const int EscCopyToLine4 = 253;

    private const int EscCopyToLine3 = 254;

    private const int EscCopyToLine2 = 255;

    /// <summary>
    /// Code 248 lies below every handled escape yet is not a vector index, so DecodeBlocks rejects
    /// it.
    /// </summary>
    private const int FirstEscapeCode = 248;

    // Masks that keep each packed pixel within the seven-bit 0..127 range after
    // additive deltas.
    private const uint Mask7Bit32 = 0x7F7F_7F7F;

    private const ulong Mask7Bit64 = 0x7F7F_7F7F_7F7F_7F7F;

    // Eight requantisation level tables, applied to the predictor line of cells
    // whose quantiser reaches 8.
    private static readonly byte[][] Requant = BuildRequantTables();

    // The vector-quantisation codebooks, loaded from an embedded resource.
    // Modes 1 and 4 pick separate books for even and odd lines from the two
    // nibbles of an altquant byte; the other modes use one book for both.
    private static readonly VqCodebook[] Codebooks = LoadCodebooks();

    /// <summary>
    /// Luma first, then the two quarter-size chroma planes, each holding two frame buffers.
    /// </summary>
    private readonly Plane[] _planes;

    /// <summary>
    /// Index of the buffer last written by Decode, or -1 until a frame has been decoded; CopyPlane
    /// and ToBgra32 read this buffer.
    /// </summary>
    private int _displayBuffer = -1;

    /// <summary>
    /// Width and height must be at least 16 and multiples of 4, since the cell tree works in
    /// four-pixel units; chroma planes are a quarter size each way, rounded up to a multiple of 4.
    /// </summary>
    public Indeo3Decoder(int width, int height)
    {
        if (width < 16 || height < 16 || (width & 3) != 0 || (height & 3) != 0)
        {
            throw new ArgumentException($"Unsupported Indeo 3 picture size {width}x{height}.");
        }

        Width = width;
        Height = height;
        _planes = new[]
        {
            new Plane(width, height, LumaStripWidth),
            new Plane(Align4(width >> 2), Align4(height >> 2), ChromaStripWidth),
            new Plane(Align4(width >> 2), Align4(height >> 2), ChromaStripWidth),
        };
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Chroma size as given to callers, which can be smaller than the chroma plane: a width of 324
    /// gives 81 here, while the plane is 84 wide.
    /// </summary>
    public int ChromaWidth => (Width + 3) >> 2;

    public int ChromaHeight => (Height + 3) >> 2;

    /// <summary>
    /// True once any frame has reached the choice of a display buffer in Decode, even if one of its
    /// planes then failed.
    /// </summary>
    public bool HasPicture => _displayBuffer >= 0;

    /// <summary>
    /// Set from every frame whose header passes the check-value test, null frames included.
    /// </summary>
    public uint LastFrameNumber { get; private set; }

    public bool LastFrameWasKeyFrame { get; private set; }

    /// <summary>
    /// Returns to the state of a new decoder: spare lines back to their predictor value, picture
    /// rows zeroed, no picture shown.
    /// </summary>
    public void Reset()
    {
        foreach (var plane in _planes)
        {
            plane.Clear();
        }

        _displayBuffer = -1;
        LastFrameNumber = 0;
        LastFrameWasKeyFrame = false;
    }

    /// <summary>
    /// Decodes one Indeo 3 frame. An empty frame or a null frame keeps the
    /// current picture. Returns <c>false</c> on malformed input.
    /// </summary>
    public bool Decode(ReadOnlySpan<byte> frame)
    {
        // An empty frame changes nothing, not even LastFrameNumber.
        if (frame.IsEmpty)
        {
            return true;
        }

        // The container header and the payload fields up to the codebook offset byte must at least
        // be present.
        if (frame.Length < OsHeaderSize + 9)
        {
            return false;
        }

        var number = BinaryPrimitives.ReadUInt32LittleEndian(frame);
        var dataSize = BinaryPrimitives.ReadUInt32LittleEndian(frame[4..]);
        var checkValue = BinaryPrimitives.ReadUInt32LittleEndian(frame[8..]);
        var packedSize = BinaryPrimitives.ReadUInt32LittleEndian(frame[12..]);
        // The check value must equal the XOR of the three other header words and FrameHeaderTag.
        if ((packedSize ^ dataSize ^ number ^ FrameHeaderTag) != checkValue)
        {
            return false;
        }

        var payload = frame[OsHeaderSize..];
        if (BinaryPrimitives.ReadUInt16LittleEndian(payload) != BitstreamVersion)
        {
            return false;
        }

        var flags = BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]);
        // The payload records its size in bits; adding 7 and shifting rounds up to whole bytes, so
        // 1000 bits give 125 bytes, and any count from 121 to 128 bits gives 16, the null-frame
        // size.
        long chainedSize = ((long)BinaryPrimitives.ReadUInt32LittleEndian(payload[4..]) + 7) >> 3;
        var codebookOffset = payload[8];
        LastFrameNumber = number;
        // LastFrameNumber is already updated, but the display buffer and the key-frame flag keep
        // their earlier values.
        if (chainedSize == NullFrameDataSize)
        {
            // A null frame: keep the current picture unchanged.
            return true;
        }

        if (payload.Length < PlaneDataMinOffset)
        {
            return false;
        }

        // A recorded size larger than the bytes present is cut down, so no segment end goes past
        // the payload.
        chainedSize = Math.Min(chainedSize, payload.Length);
        var height = BinaryPrimitives.ReadUInt16LittleEndian(payload[12..]);
        // The payload's width and height must match the size the decoder was built for; nothing is
        // resized here.
        if (BinaryPrimitives.ReadUInt16LittleEndian(payload[14..]) != Width || height != Height)
        {
            return false;
        }

        if ((flags & (FlagEightBitPixels | FlagHalfPelMvX | FlagHalfPelMvY)) != 0)
        {
            return false;
        }

        // The three plane segments may follow the payload in any order; a segment
        // length runs until the next greater offset (or until the chained payload).
        Span<long> offsets = [BinaryPrimitives.ReadUInt32LittleEndian(payload[16..]),
            BinaryPrimitives.ReadUInt32LittleEndian(payload[20..]),
            BinaryPrimitives.ReadUInt32LittleEndian(payload[24..])];
        Span<long> sizes = stackalloc long[3];
        // Each segment ends at the smallest offset greater than its own, or else at the chained
        // size; offsets 48, 2000 and 1000 with a chained size of 3000 give sizes 952, 1000 and
        // 1000.
        for (var plane = 0; plane < 3; plane++)
        {
            var end = chainedSize;
            for (var other = 0; other < 3; other++)
            {
                if (offsets[other] > offsets[plane] && offsets[other] < end)
                {
                    end = offsets[other];
                }
            }

            // A segment that starts inside the header area, or within the last 16 bytes of the
            // chained payload, fails the whole frame.
            if (offsets[plane] < PlaneDataMinOffset || offsets[plane] >= chainedSize - NullFrameDataSize ||
                end - offsets[plane] <= 0)
            {
                return false;
            }

            sizes[plane] = end - offsets[plane];
        }

        // The same altquant bytes serve all three planes.
        var altQuant = payload.Slice(AltQuantOffset, 16);
        // The selected buffer receives this frame; the other, still holding the previous picture,
        // is the motion reference.
        var displayBuffer = (flags >> BufferSelectShift) & 1;

        // Luma and both chroma planes are decoded in turn; the first plane that
        // fails stops decoding.
        var decoded = DecodePlane(_planes[0], displayBuffer, payload.Slice((int)offsets[0], (int)sizes[0]),
                altQuant, codebookOffset)
            && DecodePlane(_planes[1], displayBuffer, payload.Slice((int)offsets[2], (int)sizes[2]), altQuant, codebookOffset)
            && DecodePlane(_planes[2], displayBuffer, payload.Slice((int)offsets[1], (int)sizes[1]), altQuant, codebookOffset);
        // The selected buffer becomes the shown one even when a plane failed part-way, so a failed
        // frame can leave a partly updated picture in view.
        _displayBuffer = displayBuffer;
        LastFrameWasKeyFrame = (flags & FlagKeyFrame) != 0;
        return decoded;
    }

    /// <summary>
    /// Copies one plane of the shown picture, widening each seven-bit sample to eight bits by a
    /// left shift, so 127 becomes 254; plane 0 is luma at Width by Height, and planes 1 and 2 are
    /// chroma at ChromaWidth by ChromaHeight. The destination needs a stride of at least the width,
    /// and room for the last row without trailing padding.
    /// </summary>
    public void CopyPlane(int plane, Span<byte> destination, int stride)
    {
        if ((uint)plane > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(plane));
        }

        var width = plane == 0 ? Width : ChromaWidth;
        var height = plane == 0 ? Height : ChromaHeight;
        if (stride < width || destination.Length < (height - 1) * stride + width)
        {
            throw new ArgumentException("Destination is too small.", nameof(destination));
        }

        var source = _planes[plane];
        for (var row = 0; row < height; row++)
        {
            var target = destination.Slice(row * stride, width);
            // With no picture yet, luma reads as black and chroma as the neutral value 0x80.
            if (_displayBuffer < 0)
            {
                target.Fill(plane == 0 ? (byte)0 : (byte)0x80);
                continue;
            }

            var pixels = source.Buffers[_displayBuffer].AsSpan(source.Offset(0, row), width);
            for (var column = 0; column < width; column++)
            {
                target[column] = (byte)((pixels[column] & 0x7F) << 1);
            }
        }
    }

    /// <summary>
    /// Writes Width by Height pixels of four bytes each, blue first, with alpha always 0xFF; with
    /// no decoded picture the image is opaque black.
    /// </summary>
    public void ToBgra32(Span<byte> destination, int stride)
    {
        if (stride < Width * 4 || destination.Length < (Height - 1) * stride + Width * 4)
        {
            throw new ArgumentException("Destination is too small.", nameof(destination));
        }

        if (_displayBuffer < 0)
        {
            for (var row = 0; row < Height; row++)
            {
                var target = destination.Slice(row * stride, Width * 4);
                for (var column = 0; column < target.Length; column += 4)
                {
                    target[column] = 0;
                    target[column + 1] = 0;
                    target[column + 2] = 0;
                    target[column + 3] = 0xFF;
                }
            }

            return;
        }

        YuvToRgb.Convert(_planes[0], _planes[1], _planes[2], _displayBuffer, Width, Height, ChromaWidth, ChromaHeight,
            destination, stride);
    }

    /// <summary>
    /// Rounds up to a multiple of 4, so 81 becomes 84.
    /// </summary>
    private static int Align4(int value) => (value + 3) & ~3;

    /// <summary>
    /// Segment layout: a 32-bit vector count of at most 256, then that many signed byte pairs
    /// (vertical, then horizontal offset in pixels), then the tree stream. The whole plane starts
    /// as one cell in four-pixel units, outside the vector-quantisation tree and with no vector.
    /// </summary>
    private static bool DecodePlane(Plane plane, int buffer, ReadOnlySpan<byte> data, ReadOnlySpan<byte> altQuant,
        int codebookOffset)
    {
        if (data.Length < 4)
        {
            return false;
        }

        var vectorCount = BinaryPrimitives.ReadUInt32LittleEndian(data);
        if (vectorCount > MaxMotionVectors || 4 + vectorCount * 2 > (uint)data.Length)
        {
            return false;
        }

        // The frame writes Current and takes motion-compensated data from Reference, the other
        // buffer of the pair.
        var job = new PlaneJob
        {
            Plane = plane,
            Current = plane.Buffers[buffer],
            Reference = plane.Buffers[buffer ^ 1],
            Vectors = data.Slice(4, (int)vectorCount * 2),
            VectorCount = (int)vectorCount,
            AltQuant = altQuant,
            CodebookOffset = codebookOffset,
            Reader = new TreeReader(data[(int)(4 + vectorCount * 2)..]),
        };
        var cell = new Cell
        {
            X = 0,
            Y = 0,
            Width = plane.Width >> 2,
            Height = plane.Height >> 2,
            InVqTree = false,
            Vector = -1,
        };
        return DecodeCellTree(ref job, cell, MaxTreeDepth);
    }

    /// <summary>
    /// Reads two-bit codes until the cell is finished. A split recurses into the first part and
    /// then loops on the rest in place, so only nesting uses up depth, not a long run of splits.
    /// Outside the vector-quantisation tree, code 2 enters it as an intra cell and code 3 enters it
    /// with a vector index read as a byte. Inside it, code 2 is a copy-only cell and code 3 a coded
    /// cell. Any read past the stream end returns false.
    /// </summary>
    private static bool DecodeCellTree(ref PlaneJob job, Cell cell, int depth)
    {
        if (depth <= 0)
        {
            return false;
        }

        while (true)
        {
            if (!job.Reader.TryReadCode(out var code))
            {
                return false;
            }

            switch (code)
            {
                case TreeHSplit:
                {
                    var upper = cell;
                    // The upper part takes SplitSize rows and the loop goes on with the rows
                    // below; a one-row cell leaves nothing below, so its split fails.
                    upper.Height = SplitSize(cell.Height);
                    cell.Y += upper.Height;
                    cell.Height -= upper.Height;
                    if (cell.Height > 0 && DecodeCellTree(ref job, upper, depth - 1))
                    {
                        continue;
                    }

                    return false;
                }

                case TreeVSplit:
                {
                    var left = cell;
                    // Wide cells split on strip boundaries: with luma strips of 40 cells, a cell
                    // 100 cells wide gives a left part of 80 and one 60 wide gives 40; narrower
                    // cells are split by SplitSize.
                    var strip = job.Plane.StripWidth;
                    if (cell.Width > strip)
                    {
                        left.Width = cell.Width <= strip * 2 ? strip : strip * 2;
                    }
                    else
                    {
                        left.Width = SplitSize(cell.Width);
                    }

                    cell.X += left.Width;
                    cell.Width -= left.Width;
                    if (cell.Width > 0 && DecodeCellTree(ref job, left, depth - 1))
                    {
                        continue;
                    }

                    return false;
                }

                case TreeIntraOrNull:
                {
                    if (!cell.InVqTree)
                    {
                        cell.Vector = -1;
                        cell.InVqTree = true;
                        continue;
                    }

                    // Null (skip) cell or full intra cell copied from the other buffer.
                    if (!job.Reader.TryReadCode(out var nullCell) || nullCell >= 2)
                    {
                        return false;
                    }

                    return cell.Vector >= 0 && job.Plane.Contains(cell) && CopyCell(ref job, cell);
                }

                case TreeInterOrData:
                {
                    if (!cell.InVqTree)
                    {
                        if (!job.Reader.TryReadByte(out var index) || index >= job.VectorCount)
                        {
                            return false;
                        }

                        cell.Vector = index;
                        cell.InVqTree = true;
                        continue;
                    }

                    // Contains keeps a coded cell inside the plane before DecodeCell writes to it.
                    return job.Plane.Contains(cell) && DecodeCell(ref job, cell);
                }
            }
        }
    }

    /// <summary>
    /// Splits off an even part of about half the size: 10 gives 6, 5 gives 2, and sizes of 1 or 2
    /// give 1.
    /// </summary>
    private static int SplitSize(int size)
    {
        if (size <= 2)
        {
            return 1;
        }

        return ((size + 2) >> 2) << 1;
    }

    /// <summary>
    /// Returns the buffer offset of the cell moved by its motion vector; a cell with no vector maps
    /// onto itself. The source may start one row above the picture, on the spare line, but must
    /// otherwise lie wholly inside the plane.
    /// </summary>
    private static bool TryGetMotionSource(ref PlaneJob job, in Cell cell, out int sourceOffset)
    {
        var motionY = 0;
        var motionX = 0;
        if (cell.Vector >= 0)
        {
            motionY = (sbyte)job.Vectors[cell.Vector * 2];
            motionX = (sbyte)job.Vectors[cell.Vector * 2 + 1];
        }

        var plane = job.Plane;
        var x = cell.X * 4 + motionX;
        var y = cell.Y * 4 + motionY;
        if (y < -1 || x < 0 || y + cell.Height * 4 > plane.Height || x + cell.Width * 4 > plane.Width)
        {
            sourceOffset = 0;
            return false;
        }

        sourceOffset = plane.Offset(x, y);
        return true;
    }

    /// <summary>
    /// Copies the whole cell, row by row, from the motion-shifted position in the reference buffer
    /// into the current buffer.
    /// </summary>
    private static bool CopyCell(ref PlaneJob job, in Cell cell)
    {
        if (!TryGetMotionSource(ref job, cell, out var source))
        {
            return false;
        }

        var plane = job.Plane;
        var target = plane.Offset(cell.X * 4, cell.Y * 4);
        var width = cell.Width * 4;
        for (var line = 0; line < cell.Height * 4; line++)
        {
            job.Reference.AsSpan(source + line * plane.Pitch, width)
                .CopyTo(job.Current.AsSpan(target + line * plane.Pitch, width));
        }

        return true;
    }

    /// <summary>
    /// The header byte holds the mode in its high nibble and the quantiser in its low nibble. The
    /// source fixes what deltas are added to: the line above for intra cells, the motion-shifted
    /// reference for modes below 10 with a vector, and the target itself, after the motion copy,
    /// for modes 10 and 11 with a vector.
    /// </summary>
    private static bool DecodeCell(ref PlaneJob job, in Cell cell)
    {
        if (!job.Reader.TryReadByte(out var header))
        {
            return false;
        }

        var mode = header >> 4;
        var quantizer = header & 0xF;
        var plane = job.Plane;
        var target = job.Current;
        var targetOrigin = plane.Offset(cell.X * 4, cell.Y * 4);
        var inter = cell.Vector >= 0;
        byte[]? source = null;
        var sourceOrigin = 0;
        if (!inter)
        {
            // An intra cell takes its "next row" deltas from the line above it in
            // the same (current) buffer; frame-top cells use the spare line.
            source = target;
            sourceOrigin = targetOrigin - plane.Pitch;
        }
        else if (mode >= 10)
        {
            // Mode 10/11 with a vector: copy the motion-compensated cell first.
            if (!CopyCell(ref job, cell))
            {
                return false;
            }
        }
        else
        {
            if (!TryGetMotionSource(ref job, cell, out sourceOrigin))
            {
                return false;
            }

            source = job.Reference;
        }

        int evenSelector;
        int oddSelector;
        // Modes 1 and 4 take two codebook numbers from the altquant byte that the quantiser
        // indexes, the high nibble for odd lines and the low one for even lines; an altquant byte
        // of 0x35 with offset 0 gives book 3 for odd lines and book 5 for even ones. Other modes
        // use quantiser plus offset for both.
        if (mode is 1 or 4)
        {
            var altQuant = job.AltQuant[quantizer];
            oddSelector = (altQuant >> 4) + job.CodebookOffset;
            evenSelector = (altQuant & 0xF) + job.CodebookOffset;
        }
        else
        {
            quantizer += job.CodebookOffset;
            evenSelector = quantizer;
            oddSelector = quantizer;
        }

        // Selectors are sums of a nibble and the offset byte, so they are never negative and only
        // the upper bound needs a check.
        if (evenSelector >= Codebooks.Length || oddSelector >= Codebooks.Length)
        {
            return false;
        }

        // A quantiser of 8 or more (counting the offset outside modes 1 and 4) requantises the
        // first predictor row in place with table quantiser & 7, so 11 uses table 3. The row sits
        // in whichever buffer the source points at, so that buffer itself changes.
        if (quantizer >= Requant.Length && source is not null)
        {
            var levels = Requant[quantizer & 7];
            for (var column = 0; column < cell.Width * 4; column++)
            {
                source[sourceOrigin + column] = levels[source[sourceOrigin + column] & 0x7F];
            }
        }

        // Modes 3 and 4 exist only for intra cells and mode 11 only for cells with a vector; mode
        // 10 picks its variant by whether the cell has one. Any other mode fails the cell.
        BlockMode blockMode;
        switch (mode)
        {
            case 0:
            case 1:
                blockMode = BlockMode.Rows4x4;
                break;
            case 3:
            case 4:
                if (inter)
                {
                    return false;
                }

                blockMode = BlockMode.Rows4x8;
                break;
            case 10:
                blockMode = inter ? BlockMode.Inter8x8 : BlockMode.Intra8x8;
                break;
            case 11:
                if (!inter)
                {
                    return false;
                }

                blockMode = BlockMode.Inter4x8;
                break;
            default:
                return false;
        }

        // Modes 10 and 11 with a vector already hold the motion copy in the target, so their
        // deltas work on the target in place.
        if (source is null)
        {
            source = target;
            sourceOrigin = targetOrigin;
        }

        // Codebooks numbered 16 and up swap the two dyads decoded from a quad code.
        var block = new BlockContext
        {
            Mode = blockMode,
            Inter = inter,
            AtPictureTop = cell.Y == 0,
            Pitch = plane.Pitch,
            Target = target,
            Source = source,
            EvenBook = Codebooks[evenSelector],
            OddBook = Codebooks[oddSelector],
            SwapEven = evenSelector >= 16,
            SwapOdd = oddSelector >= 16,
        };
        return DecodeBlocks(ref job.Reader, cell, ref block, targetOrigin, sourceOrigin);
    }

    /// <summary>
    /// Walks the 4x4 blocks of one cell, dispatching the escape codes of the
    /// inner block tree.
    /// </summary>
    private static bool DecodeBlocks(ref TreeReader reader, in Cell cell, ref BlockContext b, int targetOrigin,
        int sourceOrigin)
    {
        // A row shift of 1 makes each coded line cover two pixel rows, and a column shift of 1
        // makes each block eight pixels wide, so those modes need a cell height or width in cells
        // that is even.
        var rowShift = b.Mode == BlockMode.Rows4x4 ? 0 : 1;
        var columnShift = b.Mode is BlockMode.Intra8x8 or BlockMode.Inter8x8 ? 1 : 0;
        if ((cell.Height & rowShift) != 0 || (cell.Width & columnShift) != 0)
        {
            return false;
        }

        var pair8x8 = b.Mode >= BlockMode.Intra8x8;
        var pitch = b.Pitch;
        // Count of following blocks still to repeat after a run or copy-and-next escape; SkipRun
        // in the context tells RepeatBlock how to treat them.
        var repeat = 0;
        b.SkipRun = false;

        for (var blockRow = 0; blockRow < cell.Height; blockRow += 1 + rowShift)
        {
            var firstRow = blockRow == 0;
            for (var blockColumn = 0; blockColumn < cell.Width; blockColumn += 1 + columnShift)
            {
                // Offsets are recomputed from the origins for each block, then advanced inside the
                // block as lines are consumed.
                var t = targetOrigin + blockRow * 4 * pitch + blockColumn * 4;
                var s = sourceOrigin + blockRow * 4 * pitch + blockColumn * 4;
                // A repeated block takes no bytes from the stream.
                if (repeat > 0)
                {
                    RepeatBlock(ref b, t, s, firstRow);
                    repeat--;
                    continue;
                }

                var topLine = 0;
                while (topLine < 4)
                {
                    var deltaLines = 1;
                    var firstPairRow = firstRow && topLine == 0;

                    // The 8x8 modes use the odd-line codebook for every line.
                    var evenLine = (topLine & 1) == 0;
                    var book = !pair8x8 && evenLine ? b.EvenBook : b.OddBook;
                    if (!reader.TryReadByte(out var code))
                    {
                        return false;
                    }

                    if (code < FirstEscapeCode)
                    {
                        int dyad1, dyad2;
                        // A code below DyadCount is the second dyad and the next byte the first,
                        // which must also be a valid dyad. A larger code packs both: with a
                        // DyadCount of 50 and a QuadBase of 10, code 73 gives quad 23, so dyads 2
                        // and 3.
                        if (code < book.DyadCount)
                        {
                            if (!reader.TryReadByte(out dyad1) || dyad1 >= book.DyadCount
                                || dyad1 >= FirstEscapeCode)
                            {
                                return false;
                            }

                            dyad2 = code;
                        }
                        else
                        {
                            var quad = code - book.DyadCount;
                            dyad1 = quad / book.QuadBase;
                            dyad2 = quad % book.QuadBase;
                            if (evenLine ? b.SwapEven : b.SwapOdd)
                            {
                                (dyad1, dyad2) = (dyad2, dyad1);
                            }

                            if (dyad1 >= book.DyadCount || dyad2 >= book.DyadCount)
                            {
                                return false;
                            }
                        }

                        ApplyDeltas(ref b, book, dyad1, dyad2, t, s, firstPairRow);
                    }
                    else
                    {
                        switch (code)
                        {
                            case EscCopyRestAndNext:
                            case EscCopyToLine4:
                            case EscCopyToLine3:
                            case EscCopyToLine2:
                                if (code == EscCopyRestAndNext)
                                {
                                    b.SkipRun = false;
                                    repeat = 1;
                                    code = EscCopyToLine4;
                                }

                                deltaLines = 257 - code - topLine;
                                if (deltaLines <= 0)
                                {
                                    return false;
                                }

                                CopyLines(ref b, t, s, deltaLines, firstPairRow);
                                break;
                            // The run byte's low five bits give the number of blocks covered, this
                            // one included, and bit 0x20 marks a skip run; 0x23 covers three
                            // blocks, two of them repeated after this one, skipping. A count of
                            // zero or any bit above 0x20 fails.
                            case EscBlockRun:
                                if (!reader.TryReadByte(out var run))
                                {
                                    return false;
                                }

                                repeat = (run & 0x1F) - 1;
                                if (run >= 0x40 || repeat < 0)
                                {
                                    return false;
                                }

                                b.SkipRun = (run & 0x20) != 0;
                                deltaLines = 4 - topLine;
                                // Intra cells in the row modes leave skipped lines as they already
                                // are in the target; all other cases copy the rest of the block.
                                if (pair8x8 || b.Inter || !b.SkipRun)
                                {
                                    CopyLines(ref b, t, s, deltaLines, firstPairRow);
                                }

                                break;
                            case EscSkipBlockAndNext:
                            case EscSkipBlock:
                                // Skip escapes must start a block and cover all four lines; 249
                                // also marks the next block as a skipped repeat.
                                if (code == EscSkipBlockAndNext)
                                {
                                    b.SkipRun = true;
                                    repeat = 1;
                                }

                                if (topLine != 0)
                                {
                                    return false;
                                }

                                deltaLines = 4;
                                // For inter cells a skip copies from the motion source, while
                                // intra cells keep what the target already holds.
                                if (b.Inter)
                                {
                                    CopyLines(ref b, t, s, deltaLines, firstPairRow);
                                }

                                break;
                            default:
                                return false;
                        }
                    }

                    // Each coded line advances one or two pixel rows, by the row shift.
                    topLine += deltaLines;
                    t += pitch * (deltaLines << rowShift);
                    s += pitch * (deltaLines << rowShift);
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Rows4x4 adds two pair deltas to four source pixels and writes them to the same target line.
    /// The doubled intra modes build the lower row of each two-row line from the source and derive
    /// the upper row from it, and the inter 8x8 and 4x8 modes add deltas to the motion copy already
    /// in the target on both rows.
    /// </summary>
    private static void ApplyDeltas(ref BlockContext b, VqCodebook book, int dyad1, int dyad2, int t, int s,
        bool topOfCell)
    {
        var target = b.Target;
        var source = b.Source;
        var pitch = b.Pitch;
        switch (b.Mode)
        {
            case BlockMode.Rows4x4:
                AddPair(target, t, source, s, book.Pairs[dyad1]);
                AddPair(target, t + 2, source, s + 2, book.Pairs[dyad2]);
                break;
            case BlockMode.Rows4x8:
            {
                var below = t + pitch;
                AddPair(target, below, source, s, book.Pairs[dyad1]);
                AddPair(target, below + 2, source, s + 2, book.Pairs[dyad2]);

                // A stack of two line pairs: each first line is the per-pixel
                // average of the motion source and the pair rebuilt on the line
                // below. The cell at the very top of the frame keeps only the
                // second pair because there is no line above it.
                if (topOfCell && b.AtPictureTop)
                {
                    Write32(target, t, Read32(target, below));
                }
                else
                {
                    Write32(target, t, Average32(Read32(source, s), Read32(target, below)));
                }

                break;
            }
            case BlockMode.Intra8x8:
            {
                var below = t + pitch;
                var first = Read32(source, s);
                var second = Read32(source, s + 4);
                // In the cell's first line the source is the row above the cell, and its even
                // pixels are copied over the odd ones before deltas are added.
                if (topOfCell)
                {
                    first = DoubleEvenPixels(first);
                    second = DoubleEvenPixels(second);
                }

                // Each quad adds its first delta to two pixels and its second to the next two, so
                // one pair of dyads covers eight pixels.
                Write32(target, below, (first + book.Quads[dyad1]) & Mask7Bit32);
                Write32(target, below + 4, (second + book.Quads[dyad2]) & Mask7Bit32);
                if (topOfCell && b.AtPictureTop)
                {
                    Write64(target, t, Read64(target, below));
                }
                else
                {
                    Write64(target, t, Average64(Read64(source, s), Read64(target, below)));
                }

                break;
            }
            case BlockMode.Inter8x8:
                for (var line = t; line <= t + pitch; line += pitch)
                {
                    Write32(target, line, (Read32(target, line) + book.Quads[dyad1]) & Mask7Bit32);
                    Write32(target, line + 4, (Read32(target, line + 4) + book.Quads[dyad2]) & Mask7Bit32);
                }

                break;
            case BlockMode.Inter4x8:
                for (var line = t; line <= t + pitch; line += pitch)
                {
                    AddPair(target, line, target, line, book.Pairs[dyad1]);
                    AddPair(target, line + 2, target, line + 2, book.Pairs[dyad2]);
                }

                break;
        }
    }

    /// <summary>
    /// Copies whole lines from source to target for the rest of a block; the inter 8x8 and 4x8
    /// modes have no case because the motion copy has already put those pixels in the target.
    /// </summary>
    private static void CopyLines(ref BlockContext b, int t, int s, int lines, bool topOfCell)
    {
        switch (b.Mode)
        {
            case BlockMode.Rows4x4:
                CopyRows4(b.Target, t, b.Source, s, b.Pitch, lines);
                break;
            case BlockMode.Rows4x8:
                CopyRows4(b.Target, t, b.Source, s, b.Pitch, lines * 2);
                break;
            case BlockMode.Intra8x8:
            {
                var source = Read64(b.Source, s);
                if (topOfCell)
                {
                    // The first pair row: the even pixels of the source are doubled,
                    // and the top line is the average of the source and the line below.
                    Fill64(b.Target, t + b.Pitch, b.Pitch, lines * 2 - 1, DoubleEvenPixels(source));
                    Write64(b.Target, t, Average64(Read64(b.Source, s), Read64(b.Target, t + b.Pitch)));
                }
                else
                {
                    // Every target row gets the eight pixels of the source row at s, the row just
                    // above the lines being copied.
                    Fill64(b.Target, t, b.Pitch, lines * 2, source);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Repeats a whole block for run and copy-and-next escapes: 4 or 8 rows of four pixels in the
    /// row modes, or a full 8 by 8 block in Intra8x8. Intra row modes in a skip run, and the inter
    /// 8x8 and 4x8 modes, leave the target as it is.
    /// </summary>
    private static void RepeatBlock(ref BlockContext b, int t, int s, bool firstBlockRow)
    {
        switch (b.Mode)
        {
            case BlockMode.Rows4x4:
            case BlockMode.Rows4x8:
                if (b.Inter || !b.SkipRun)
                {
                    var rows = b.Mode == BlockMode.Rows4x4 ? 4 : 8;
                    CopyRows4(b.Target, t, b.Source, s, b.Pitch, rows);
                }

                break;
            case BlockMode.Intra8x8:
            {
                var source = Read64(b.Source, s);
                if (firstBlockRow)
                {
                    Fill64(b.Target, t + b.Pitch, b.Pitch, 7, DoubleEvenPixels(source));
                    Write64(b.Target, t, Average64(Read64(b.Source, s), Read64(b.Target, t + b.Pitch)));
                }
                else
                {
                    Fill64(b.Target, t, b.Pitch, 8, source);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Adds a 16-bit delta to two neighbouring pixels as one number: the delta's low byte hits the
    /// first pixel, and a borrow out of it reaches the second. Each result keeps only its low seven
    /// bits, so 127 + 1 wraps to 0.
    /// </summary>
    private static void AddPair(byte[] dst, int t, byte[] src, int s, short delta)
    {
        var pair = (src[s] | (src[s + 1] << 8)) + delta;
        dst[t] = (byte)(pair & 0x7F);
        dst[t + 1] = (byte)((pair >> 8) & 0x7F);
    }

    private static void CopyRows4(byte[] dst, int t, byte[] src, int s, int pitch, int rows)
    {
        for (var row = 0; row < rows; row++)
        {
            Write32(dst, t + row * pitch, Read32(src, s + row * pitch));
        }
    }

    private static void Fill64(byte[] dst, int t, int pitch, int rows, ulong value)
    {
        for (var row = 0; row < rows; row++)
        {
            Write64(dst, t + row * pitch, value);
        }
    }

    /// <summary>
    /// With packed bytes of at most 127, each byte sum fits in eight bits, and the mask clears the
    /// bit that the shift pulls down from the next byte.
    /// </summary>
    private static uint Average32(uint a, uint b) => ((a + b) >> 1) & Mask7Bit32;

    private static ulong Average64(ulong a, ulong b) => ((a + b) >> 1) & Mask7Bit64;

    /// <summary>
    /// Copies bytes 0 and 2 over bytes 1 and 3, so bytes 10, 20, 30, 40 become 10, 10, 30, 30.
    /// </summary>
    private static uint DoubleEvenPixels(uint value)
    {
        value &= 0x00FF_00FF;
        return value | (value << 8);
    }

    private static ulong DoubleEvenPixels(ulong value)
    {
        value &= 0x00FF_00FF_00FF_00FF;
        return value | (value << 8);
    }

    /// <summary>
    /// Packed pixels are read and written little-endian, so the lowest byte is the leftmost pixel.
    /// </summary>
    private static uint Read32(byte[] buffer, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset, 4));

    private static void Write32(byte[] buffer, int offset, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset, 4), value);

    private static ulong Read64(byte[] buffer, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset, 8));

    private static void Write64(byte[] buffer, int offset, ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset, 8), value);

    /// <summary>
    /// Table n rounds a seven-bit value to a multiple of n + 2 and adds an offset: in table 0, 5
    /// becomes 6. Negative biases truncate toward zero, so in table 3 the values 0 to 7 all map to
    /// 4.
    /// </summary>
    private static byte[][] BuildRequantTables()
    {
        ReadOnlySpan<int> bias = [1, 1, 2, -3, -3, 3, 4, 4];
        ReadOnlySpan<int> offset = [0, 1, 0, 4, 4, 1, 0, 1];
        var tables = new byte[8][];
        for (var index = 0; index < 8; index++)
        {
            var divisor = index + 2;
            tables[index] = new byte[128];
            for (var value = 0; value < 128; value++)
            {
                tables[index][value] = (byte)(((value + bias[index]) / divisor) * divisor + offset[index]);
            }
        }

        // Fix up the levels near the top of the seven-bit range.
        tables[0][127] = 126;
        tables[1][119] = 118;
        tables[1][120] = 118;
        tables[2][126] = 124;
        tables[2][127] = 124;
        tables[6][124] = 120;
        tables[6][125] = 120;
        tables[6][126] = 120;
        tables[6][127] = 120;

        tables[1][7] = 0x0A;
        tables[4][8] = 0x0A;
        return tables;
    }

    /// <summary>
    /// Reads the embedded JSON: a codebooks array whose entries give flat delta triples, the dyad
    /// count and the quad base. A delta outside the signed-byte range throws, and since this runs
    /// as a static initialiser, any failure surfaces as a TypeInitializationException when the
    /// decoder class is first used.
    /// </summary>
    private static VqCodebook[] LoadCodebooks()
    {
        using var stream = typeof(Indeo3Decoder).Assembly.GetManifestResourceStream("Thexder.indeo3-codebooks.json")
            ?? throw new InvalidOperationException("The Indeo 3 codebooks are missing from the build.");

        using var document = JsonDocument.Parse(stream);
        var codebooks = document.RootElement.GetProperty("codebooks");
        return codebooks.EnumerateArray()
            .Select(book => new VqCodebook(
                book.GetProperty("deltas").EnumerateArray().Select(value => checked((sbyte)value.GetInt32())).ToArray(),
                book.GetProperty("dyads").GetInt32(),
                book.GetProperty("quadBase").GetInt32()))
            .ToArray();
    }

    /// <summary>
    /// Width and Height are in pixels and StripWidth in four-pixel cells; each of the two buffers
    /// holds Pitch bytes per row with row 0 as the spare line.
    /// </summary>
    private sealed class Plane
    {
        public Plane(int width, int height, int stripWidth)
        {
            Width = width;
            Height = height;
            Pitch = width;
            StripWidth = stripWidth;

            // One spare line above the picture keeps the intra-cell row access
            // in bounds and serves as the frame-top predictor.
            Buffers = new byte[2][];
            for (var buffer = 0; buffer < 2; buffer++)
            {
                Buffers[buffer] = new byte[Pitch * (height + 1)];
            }

            Clear();
        }

        /// <summary>
        /// The spare line gets 0x40, mid-range for seven-bit samples, and the picture rows are
        /// zeroed.
        /// </summary>
        public void Clear()
        {
            foreach (var buffer in Buffers)
            {
                buffer.AsSpan(0, Pitch).Fill(0x40);
                buffer.AsSpan(Pitch).Clear();
            }
        }

        public int Width { get; }

        public int Height { get; }

        public int Pitch { get; }

        public int StripWidth { get; }

        public byte[][] Buffers { get; }

        /// <summary>
        /// Row y is stored one row down, so y = -1 addresses the spare line.
        /// </summary>
        public int Offset(int x, int y) => (y + 1) * Pitch + x;

        /// <summary>
        /// Compares in cells: a plane 320 pixels wide allows X + Width up to 80.
        /// </summary>
        public bool Contains(in Cell cell) => cell.X + cell.Width <= Width >> 2 && cell.Y + cell.Height <= Height >> 2;
    }

    /// <summary>
    /// Two-bit codes come from the top of a code byte downward, so 0b10110001 yields 2, 3, 0, 1.
    /// Whole bytes come from the same position, so a byte read between codes comes after the
    /// current code byte, whose remaining codes are still used later.
    /// </summary>
    private ref struct TreeReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;
        /// <summary>
        /// Current code byte and how many of its bits are still unread.
        /// </summary>
        private int _codeByte;
        private int _codeBits;

        public TreeReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _position = 0;
            _codeByte = 0;
            _codeBits = 0;
        }

        public bool TryReadCode(out int code)
        {
            if (_codeBits == 0)
            {
                if (_position >= _data.Length)
                {
                    code = 0;
                    return false;
                }

                _codeByte = _data[_position++];
                _codeBits = 8;
            }

            _codeBits -= 2;
            code = (_codeByte >> _codeBits) & 3;
            return true;
        }

        public bool TryReadByte(out int value)
        {
            if (_position >= _data.Length)
            {
                value = 0;
                return false;
            }

            value = _data[_position++];
            return true;
        }
    }

    /// <summary>
    /// Expands compact triples (mask, v1, v2) in order: each gives (v1, v2), a mask of 2 or more
    /// adds its negation, and 4 also adds the swapped pair and its negation, so (4, 3, -1) gives
    /// (3, -1), (-3, 1), (-1, 3), (1, -3). Each entry becomes a 16-bit pair delta with v1 for the
    /// left pixel, and a 32-bit quad delta repeating each value twice.
    /// </summary>
    private sealed class VqCodebook
    {
        public VqCodebook(ReadOnlySpan<sbyte> compact, int dyadCount, int quadBase)
        {
            DyadCount = dyadCount;
            QuadBase = quadBase;
            Pairs = new short[dyadCount];
            Quads = new uint[dyadCount];

            // Each entry contributes the listed delta combinations in order.
            var n = 0;
            for (var i = 0; i < compact.Length; i += 3)
            {
                var mask = compact[i];
                var v1 = compact[i + 1];
                var v2 = compact[i + 2];
                Add(ref n, v1, v2);
                if (mask >= 2)
                {
                    Add(ref n, -v1, -v2);
                }

                if (mask == 4)
                {
                    Add(ref n, v2, v1);
                    Add(ref n, -v2, -v1);
                }
            }
        }

        public int DyadCount { get; }

        public int QuadBase { get; }

        public short[] Pairs { get; }

        public uint[] Quads { get; }

        private void Add(ref int n, int v1, int v2)
        {
            Pairs[n] = (short)(v2 * 256 + v1);
            Quads[n] = (uint)(v2 * 0x0101_0000 + v1 * 256 + v1);
            n++;
        }
    }

    /// <summary>
    /// Converts the decoded planes to BGRA32 with fixed-point lookup tables and
    /// interpolated chroma.
    /// </summary>
    private static class YuvToRgb
    {
        /// <summary>
        /// Tables are in fixed point with 16 fraction bits.
        /// </summary>
        private const int Shift = 16;

        private static readonly int[] LumaTable = new int[256];

        private static readonly int[] CrToR = new int[256];

        private static readonly int[] CrToG = new int[256];

        private static readonly int[] CbToG = new int[256];

        private static readonly int[] CbToB = new int[256];

        /// <summary>
        /// Weights out of 8 for the nearer chroma sample: positions 0 and 3 within a group of four
        /// get 5/8, positions 1 and 2 get 7/8, and NeighbourSide pairs positions 0 and 1 with the
        /// previous sample and 2 and 3 with the next.
        /// </summary>
        private static readonly int[] NearWeight = [5, 7, 7, 5];

        private static readonly int[] NeighbourSide = [-1, -1, 1, 1];

        static YuvToRgb()
        {
            for (var value = 0; value < 256; value++)
            {
                // Luma entries subtract 16 and scale by 1.164383, chroma entries centre on 128;
                // the luma entry also adds half a unit so the final shift rounds to nearest.
                LumaTable[value] = (int)Math.Round(1.164383 * (value - 16) * (1 << Shift) + (1 << (Shift - 1)));
                CrToR[value] = (int)Math.Round(1.596027 * (value - 128) * (1 << Shift));
                CrToG[value] = (int)Math.Round(-0.812968 * (value - 128) * (1 << Shift));
                CbToG[value] = (int)Math.Round(-0.391762 * (value - 128) * (1 << Shift));
                CbToB[value] = (int)Math.Round(2.017232 * (value - 128) * (1 << Shift));
            }
        }

        /// <summary>
        /// Reads the same buffer index from all three planes, so the picture comes from one frame.
        /// </summary>
        public static void Convert(Plane yPlane, Plane uPlane, Plane vPlane, int buffer, int width, int height,
            int chromaWidth, int chromaHeight, Span<byte> destination, int stride)
        {
            var yData = yPlane.Buffers[buffer];
            var uData = uPlane.Buffers[buffer];
            var vData = vPlane.Buffers[buffer];

            // One row of vertically interpolated chroma; kept on the stack for
            // ordinary picture widths.
            Span<int> cbRow = chromaWidth <= 512 ? stackalloc int[chromaWidth] : new int[chromaWidth];
            Span<int> crRow = chromaWidth <= 512 ? stackalloc int[chromaWidth] : new int[chromaWidth];
            // Each output row first mixes two chroma rows vertically, then each pixel mixes two
            // entries of that mixed row horizontally.
            for (var y = 0; y < height; y++)
            {
                var chromaY = y >> 2;
                var nearVertical = NearWeight[y & 3];
                // Edge rows clamp the neighbour to the plane, so the first picture row mixes
                // chroma row 0 with itself.
                var otherRow = Math.Clamp(chromaY + NeighbourSide[y & 3], 0, chromaHeight - 1);
                var uRow = uPlane.Offset(0, chromaY);
                var uOtherRow = uPlane.Offset(0, otherRow);
                var vRow = vPlane.Offset(0, chromaY);
                var vOtherRow = vPlane.Offset(0, otherRow);
                for (var x = 0; x < chromaWidth; x++)
                {
                    // Samples are doubled to eight-bit scale; with weights out of 8 in each
                    // direction the sum carries a factor of 64, removed with rounding by the +32
                    // and shift by 6 below. Two samples of 64 give 1024 here and 128 after the
                    // horizontal step.
                    cbRow[x] = ((uData[uRow + x] & 0x7F) * nearVertical
                                + (uData[uOtherRow + x] & 0x7F) * (8 - nearVertical)) << 1;
                    crRow[x] = ((vData[vRow + x] & 0x7F) * nearVertical
                                + (vData[vOtherRow + x] & 0x7F) * (8 - nearVertical)) << 1;
                }

                var luma = yPlane.Offset(0, y);
                var target = destination.Slice(y * stride, width * 4);
                for (var x = 0; x < width; x++)
                {
                    var chromaX = x >> 2;
                    var nearHorizontal = NearWeight[x & 3];
                    var otherColumn = Math.Clamp(chromaX + NeighbourSide[x & 3], 0, chromaWidth - 1);
                    var cb = (cbRow[chromaX] * nearHorizontal
                              + cbRow[otherColumn] * (8 - nearHorizontal) + 32) >> 6;
                    var cr = (crRow[chromaX] * nearHorizontal
                              + crRow[otherColumn] * (8 - nearHorizontal) + 32) >> 6;
                    // Luma is doubled to eight bits before the table lookup.
                    var luminance = LumaTable[(yData[luma + x] & 0x7F) << 1];
                    var pixel = x * 4;
                    target[pixel] = ClampToByte((luminance + CbToB[cb]) >> Shift);
                    target[pixel + 1] = ClampToByte((luminance + CbToG[cb] + CrToG[cr]) >> Shift);
                    target[pixel + 2] = ClampToByte((luminance + CrToR[cr]) >> Shift);
                    target[pixel + 3] = 0xFF;
                }
            }
        }

        private static byte ClampToByte(int value) => (byte)Math.Clamp(value, 0, 255);
    }

    /// <summary>
    /// Rows4x4 codes one pixel row per line, Rows4x8 two rows per line, the 8x8 modes two rows and
    /// eight columns, and Inter4x8 two rows added to the motion copy. DecodeBlocks treats every
    /// value from Intra8x8 on as a paired mode when it picks the codebook, so the order matters.
    /// </summary>
    private enum BlockMode
    {
        Rows4x4,
        Rows4x8,
        Intra8x8,
        Inter8x8,
        Inter4x8,
    }

    private struct BlockContext
    {
        public BlockMode Mode;

        public bool Inter;

        public bool AtPictureTop;

        /// <summary>
        /// Set by run and skip escapes in DecodeBlocks, and read by RepeatBlock for the blocks that
        /// follow.
        /// </summary>
        public bool SkipRun;

        public int Pitch;

        public byte[] Target;

        public byte[] Source;

        public VqCodebook EvenBook;

        public VqCodebook OddBook;

        /// <summary>
        /// True for codebooks numbered 16 and up; swaps the two dyads of quad codes on lines that
        /// use that book.
        /// </summary>
        public bool SwapEven;

        public bool SwapOdd;
    }

    /// <summary>
    /// Position and size in four-pixel units.
    /// </summary>
    private struct Cell
    {
        public int X;

        public int Y;

        public int Width;

        public int Height;

        /// <summary>
        /// False in the outer split tree; once true, codes 2 and 3 end the cell.
        /// </summary>
        public bool InVqTree;

        /// <summary>
        /// Index into the plane's motion vectors, or -1 for an intra cell.
        /// </summary>
        public int Vector;
    }

    /// <summary>
    /// Per-plane state, passed by reference so the reader's position carries across the recursive
    /// calls.
    /// </summary>
    private ref struct PlaneJob
    {
        public Plane Plane;

        public byte[] Current;

        public byte[] Reference;

        public ReadOnlySpan<byte> Vectors;

        public int VectorCount;

        public ReadOnlySpan<byte> AltQuant;

        public int CodebookOffset;

        public TreeReader Reader;
    }
}
