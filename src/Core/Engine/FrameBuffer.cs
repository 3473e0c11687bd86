using Thexder.Core.Assets;

namespace Thexder.Core.Engine;

/// <summary>
/// An indexed-color framebuffer: one palette index per pixel, drawn into by sprite blits.
/// </summary>
internal sealed class FrameBuffer
{
    public FrameBuffer(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new byte[width * height];
        Clip = new Rect(0, 0, width, height);
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Linear pixel store: row-major, one palette index per byte.</summary>
    public byte[] Pixels { get; }

    /// <summary>Clip rectangle in full-frame coordinates; fills and blits are confined to it.</summary>
    public Rect Clip { get; set; }

    public void Clear(byte color = 0)
    {
        Array.Fill(Pixels, color);
    }

    public void FillRect(int x, int y, int width, int height, byte color)
    {
        // Only the part inside Clip is filled, one contiguous row span at a time.
        var r = Clip.Intersect(new Rect(x, y, width, height));
        for (int yy = r.Y; yy < r.Bottom; yy++)
        {
            Pixels.AsSpan(yy * Width + r.X, r.Width).Fill(color);
        }
    }

    public void Blit(IndexedImage source, int sx, int sy, int width, int height, int x, int y)
    {
        ClipBlit(ref sx, ref sy, ref width, ref height, ref x, ref y, source);
        for (int row = 0; row < height; row++)
        {
            // After clipping, each row is contiguous in both buffers, so it is copied as one span.
            source.Pixels.AsSpan((sy + row) * source.Width + sx, width)
                .CopyTo(Pixels.AsSpan((y + row) * Width + x, width));
        }
    }

    /// <summary>Blit like <see cref="Blit"/>, but the source pixels equal to <paramref name="key"/>
    /// leave the destination untouched.</summary>
    public void BlitTransparent(IndexedImage source, int sx, int sy, int width, int height, int x, int y, byte key = 0)
    {
        ClipBlit(ref sx, ref sy, ref width, ref height, ref x, ref y, source);
        var srcPixels = source.Pixels;
        var dstPixels = Pixels;

        for (int row = 0; row < height; row++)
        {
            int srcRow = (sy + row) * source.Width + sx;
            int dstRow = (y + row) * Width + x;
            for (int col = 0; col < width; col++)
            {
                byte pixel = srcPixels[srcRow + col];
                if (pixel != key)
                {
                    dstPixels[dstRow + col] = pixel;
                }
            }
        }
    }

    /// <summary>Blit a silhouette: pixels of the sprite image are drawn with the single colour
    /// <paramref name="color"/> instead of being copied. Key pixels are skipped.</summary>
    public void BlitSolid(
        IndexedImage source,
        int sx,
        int sy,
        int width,
        int height,
        int x,
        int y,
        byte color,
        byte key = 0)
    {
        ClipBlit(ref sx, ref sy, ref width, ref height, ref x, ref y, source);

        for (int row = 0; row < height; row++)
        {
            int srcRow = (sy + row) * source.Width + sx;
            int dstRow = (y + row) * Width + x;
            for (int col = 0; col < width; col++)
            {
                if (source.Pixels[srcRow + col] != key)
                {
                    Pixels[dstRow + col] = color;
                }
            }
        }
    }

    /// <summary>Blit one frame of a sprite strip (see <see cref="FrameOrigin"/>), with the transparency key.</summary>
    public void BlitFrame(IndexedImage strip, int x, int y, int frameWidth, int frameHeight, int frame)
    {
        var (sx, sy) = FrameOrigin(strip, frameWidth, frameHeight, frame);
        BlitTransparent(strip, sx, sy, frameWidth, frameHeight, x, y);
    }

    /// <summary>Blit one strip frame, mapping each non-zero pixel through <paramref name="remap"/> during this draw
    /// only. Returns the clipped destination rectangle the sprite occupies.</summary>
    public Rect BlitFrameRemap(IndexedImage strip, int x, int y, int frameWidth, int frameHeight, int frame, byte[] remap)
    {
        var (sx, sy) = FrameOrigin(strip, frameWidth, frameHeight, frame);
        int width = frameWidth, height = frameHeight;
        ClipBlit(ref sx, ref sy, ref width, ref height, ref x, ref y, strip);

        var srcPixels = strip.Pixels;
        for (int row = 0; row < height; row++)
        {
            int srcRow = (sy + row) * strip.Width + sx;
            int dstRow = (y + row) * Width + x;
            for (int col = 0; col < width; col++)
            {
                byte pixel = srcPixels[srcRow + col];
                // Zero is always transparent here, and remap must have an entry for every other
                // pixel value in the strip.
                if (pixel != 0)
                {
                    Pixels[dstRow + col] = remap[pixel];
                }
            }
        }

        // The rectangle is measured after clipping, so it has zero size when the sprite lies
        // outside Clip.
        return new Rect(x, y, width, height);
    }

    /// <summary>Sheet origin of strip frame <paramref name="frame"/> — frames run left to right, wrapping into rows.</summary>
    public static (int X, int Y) FrameOrigin(IndexedImage strip, int frameWidth, int frameHeight, int frame)
    {
        // The Max(1, ...) guards avoid dividing by zero when frameWidth is zero or wider than the
        // strip. A 64-pixel strip of 16-pixel frames has 4 columns, so frame 5 starts at (16,
        // frameHeight).
        int cols = Math.Max(1, strip.Width / Math.Max(1, frameWidth));
        return (frame % cols * frameWidth, frame / cols * frameHeight);
    }

    public void DrawImage(IndexedImage image, int x, int y, bool transparent = true)
    {
        if (transparent)
        {
            BlitTransparent(image, 0, 0, image.Width, image.Height, x, y);
        }
        else
        {
            Blit(image, 0, 0, image.Width, image.Height, x, y);
        }
    }

    /// <summary>
    /// Shrinks a blit to the part inside both the source image and Clip. The source and destination
    /// origins move together, so every drawn pixel keeps its pairing.
    /// </summary>
    private void ClipBlit(
        ref int sx,
        ref int sy,
        ref int width,
        ref int height,
        ref int x,
        ref int y,
        IndexedImage source)
    {
        // A negative source origin trims the leading pixels. For example, sx -3, width 10, x 5
        // becomes sx 0, width 7, x 8.
        if (sx < 0) { width += sx; x -= sx; sx = 0; }
        if (sy < 0) { height += sy; y -= sy; sy = 0; }
        width = Math.Min(width, source.Width - sx);
        height = Math.Min(height, source.Height - sy);

        var c = Clip;
        // Destination clipping runs after source clamping, so both limits apply, and any shift
        // here also advances the source origin.
        if (x < c.X) { int d = c.X - x; sx += d; width -= d; x = c.X; }
        if (y < c.Y) { int d = c.Y - y; sy += d; height -= d; y = c.Y; }
        if (x + width > c.Right) width = c.Right - x;
        if (y + height > c.Bottom) height = c.Bottom - y;

        // Fully clipped blits can leave negative sizes here; both become zero so the callers' row
        // loops do not run (a row span could start past the end of the buffer).
        if (width <= 0 || height <= 0) { width = 0; height = 0; }
    }
}
