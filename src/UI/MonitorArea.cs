using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Thexder.Utils;

namespace Thexder.UI;

/// <summary>The monitor a window is on: its work area in WPF coordinates (DIPs), its whole size in
/// pixels, and the pixels Windows keeps out of the work area for the taskbar.</summary>
internal readonly record struct MonitorArea(
    Rect Work,
    int PixelWidth, int PixelHeight,
    int ReservedWidth, int ReservedHeight,
    double Scale)                                // DIPs to pixels
{
    public static MonitorArea Of(Window window)
    {
        // The floor of 0.5 keeps the divisions below away from zero or a tiny scale. At 144 DPI
        // the scale is 1.5.
        double scale = Math.Max(0.5, VisualTreeHelper.GetDpi(window).DpiScaleX);
        // EnsureHandle creates the window handle even before the window is shown, so its monitor
        // can be looked up.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var monitor = NativeMethods.MonitorFromWindow(handle, NativeMethods.DefaultToNearest);
        var info = new NativeMethods.MonitorInfo { Size = Marshal.SizeOf<NativeMethods.MonitorInfo>() };
        if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            // Without monitor information, the primary screen's work area stands in.
            Rect work = SystemParameters.WorkArea;
            int width = (int)Math.Round(SystemParameters.PrimaryScreenWidth * scale), height = (int)Math.Round(SystemParameters.PrimaryScreenHeight * scale);
            return new MonitorArea(work, width, height, width - (int)(work.Width * scale), height - (int)(work.Height * scale), scale);
        }
        var whole = info.Monitor;
        var usable = info.Work;
        // Both rectangles come in pixels, and only the work area is turned into DIPs. A 1920×1080
        // monitor at scale 1.5 with a 48-pixel taskbar gives a 1280×688 work area and 0×48
        // reserved.
        return new MonitorArea(new Rect(usable.Left / scale, usable.Top / scale,
                                        (usable.Right - usable.Left) / scale, (usable.Bottom - usable.Top) / scale),
            whole.Right - whole.Left, whole.Bottom - whole.Top,
            whole.Right - whole.Left - (usable.Right - usable.Left),
            whole.Bottom - whole.Top - (usable.Bottom - usable.Top),
            scale);
    }

    /// <summary>Whether a surface of these pixel dimensions fits the monitor.</summary>
    public bool Holds(int pixelWidth, int pixelHeight) => pixelWidth <= PixelWidth && pixelHeight <= PixelHeight;

    /// <summary>The part of the work area a surface of these pixel dimensions claims, less the
    /// reserved pixels, centred in the work area.</summary>
    public Rect WorkFor(int pixelWidth, int pixelHeight)
    {
        // A 1920×1080 surface with 48 reserved rows at scale 1.5 gives 1280×688. The surface must
        // be larger than the reserved pixels, or the size goes negative and Rect throws.
        double width = Math.Min(Work.Width, (pixelWidth - ReservedWidth) / Scale);
        double height = Math.Min(Work.Height, (pixelHeight - ReservedHeight) / Scale);
        return new Rect(Work.Left + (Work.Width - width) / 2, Work.Top + (Work.Height - height) / 2, width, height);
    }
}
