/*
 * Turns palette-indexed frames, one byte per pixel, into a BGRA32 WriteableBitmap that is reused
 * until the requested size changes. Present copies a region of a FrameBuffer through the palette,
 * and PresentBgra writes pixels that are already 32-bit. Both return true when a new bitmap was
 * made, which means the Bitmap reference has changed. Bitmap is null until the first call.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Thexder.Core.Assets;
using Thexder.Core.Engine;

namespace Thexder.Feature.Rendering;

/// <summary>
/// Paints the game's frame buffer into a locked <see cref="WriteableBitmap"/> each frame; WPF scales the
/// displayed bitmap to the window.
/// </summary>
internal sealed class ScreenPresenter
{
    private WriteableBitmap? bitmap;

    public WriteableBitmap Bitmap => bitmap!;

    public unsafe bool Present(FrameBuffer frame, Rect region, Palette palette)
    {
        bool recreated = false;
        // A zero-sized region still gets a 1x1 bitmap.
        int width = Math.Max(1, region.Width), height = Math.Max(1, region.Height);
        if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
        {
            bitmap = new(width, height, 96, 96, PixelFormats.Bgra32, null);
            recreated = true;
        }
        bitmap.Lock();
        try
        {
            var back = (uint*)bitmap.BackBuffer;
            // BackBufferStride is in bytes; dividing by 4 gives a stride in uint pixels.
            int stride = bitmap.BackBufferStride / 4;
            // Each pixel is an index into the palette's colours.
            var table = palette.Colors;
            byte[] pixels = frame.Pixels;
            // Clamps the copy to what the frame holds past the region origin. For example, a
            // 320-wide frame with X 300 and width 64 copies 20 columns, and the rest keep their
            // old contents.
            int rows = Math.Min(height, frame.Height - region.Y), cols = Math.Min(width, frame.Width - region.X);
            for (int y = 0; y < rows; y++)
            {
                uint* row = back + y * stride;
                int source = (region.Y + y) * frame.Width + region.X;
                for (int x = 0; x < cols; x++)
                    row[x] = table[pixels[source + x]];
            }
            bitmap.AddDirtyRect(new(0, 0, width, height));
        }
        finally { bitmap.Unlock(); }
        return recreated;
    }

    public bool Present(FrameBuffer frame, Palette palette) =>
        Present(frame, new(0, 0, frame.Width, frame.Height), palette);

    /// <summary>Presents already-converted BGRA32 pixels — movies, where the video arrives as 32-bit frames.</summary>
    public bool PresentBgra(byte[] pixels, int width, int height)
    {
        bool recreated = false;
        if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
        {
            bitmap = new(width, height, 96, 96, PixelFormats.Bgra32, null);
            recreated = true;
        }
        // A stride of width*4 means pixels must hold at least width*height*4 bytes.
        bitmap.WritePixels(new(0, 0, width, height), pixels, width * 4, 0);
        return recreated;
    }
}
