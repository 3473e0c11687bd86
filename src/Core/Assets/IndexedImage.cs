/*
 * Holds an 8-bit image as one row-major byte array, width bytes per row, plus an optional palette.
 * FromDib converts a packed device-independent bitmap into this form: it reads the palette through
 * Palette.FromRgbQuads and strips the row padding. It also reverses bottom-up row order when that
 * applies. Crop cuts sub-images that keep a reference to the same palette object.
 */
namespace Thexder.Core.Assets;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// An 8-bit indexed image with an optional palette.
/// </summary>
internal sealed class IndexedImage {
    public IndexedImage(int width, int height, byte[] pixels, Palette? palette = null) {
        // Only a lower bound is checked, so a longer buffer is accepted. The array is stored as
        // given, not copied.
        if (pixels.Length < width * height) {
            throw new ArgumentException("Pixel buffer is smaller than the image.", nameof(pixels));
        }
        Width = width;
        Height = height;
        Pixels = pixels;
        Palette = palette;
    }

    public IndexedImage(int width, int height) : this(width, height, new byte[width * height]) { }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    public Palette? Palette { get; }

    /// <summary>
    /// Row-major lookup: in a 10-wide image, pixel (3, 2) is read from index 2*10 + 3 = 23.
    /// </summary>
    public byte this[int x, int y] => Pixels[(y * Width) + x];

    /// <summary>
    /// Parses a CF_DIB clipboard block: a BITMAPINFOHEADER followed by RGBQUADs and
    /// the pixel rows.
    /// </summary>
    /// <param name="storedTopDown">
    /// Reads the rows top-down even when the header's positive height marks them bottom-up.
    /// A negative height is always read top-down.
    /// </param>
    public static IndexedImage FromDib(ReadOnlySpan<byte> dib, bool storedTopDown = true) {
        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(dib);
        int width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
        int bitCount = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
        int compression = BinaryPrimitives.ReadInt32LittleEndian(dib[16..]);
        int clrUsed = BinaryPrimitives.ReadInt32LittleEndian(dib[32..]);
        if (bitCount != 8 || compression != 0) {
            throw new InvalidDataException($"Only uncompressed 8-bit bitmaps are supported (got {bitCount} bpp, compression {compression}).");
        }
        if (clrUsed == 0) {
            clrUsed = 256;
        }

        var palette = Palette.FromRgbQuads(dib.Slice(headerSize, clrUsed * 4));
        bool topDown = height < 0 || storedTopDown;
        height = Math.Abs(height);

        // Rows are padded to a multiple of four bytes. A width of 13 gives 16 & ~3 = 16, and a
        // width of 12 stays 12.
        int stride = (width + 3) & ~3;
        var source = dib[(headerSize + (clrUsed * 4))..];
        // Only the last row may omit its padding, so 3 rows of width 13 need 16*2 + 13 = 45 bytes.
        if (source.Length < (stride * (height - 1)) + width) {
            throw new InvalidDataException("Bitmap data is truncated.");
        }

        var pixels = new byte[width * height];
        for (int row = 0; row < height; row++) {
            // Rows are read top-down when the header height is negative or the flag is set.
            // Bottom-up data stores the lowest row first, so output row 0 of a 4-row image comes
            // from source row 3.
            int sourceRow = topDown ? row : height - 1 - row;
            source.Slice(sourceRow * stride, width).CopyTo(pixels.AsSpan(row * width, width));
        }
        return new IndexedImage(width, height, pixels, palette);
    }

    /// <summary>Copies a rectangle out.</summary>
    public IndexedImage Crop(int x, int y, int width, int height) {
        var pixels = new byte[width * height];
        for (int row = 0; row < height; row++) {
            Pixels.AsSpan((y + row) * Width + x, width).CopyTo(pixels.AsSpan(row * width, width));
        }
        return new IndexedImage(width, height, pixels, Palette);
    }
}
