using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Thexder.UI;

/// <summary>A window of its own for a panel: a titlebar over an image of the panel's surface, whose clicks come out in the surface's pixels, and which reports the start, steps and end of a move or resize.</summary>
internal partial class PanelWindow : FluentWindow
{
    public PanelWindow(string title, int surfaceWidth, int surfaceHeight, Thickness pictureMargin)
    {
        InitializeComponent();
        Title = title;
        TitleBar.Title = title;
        SurfaceWidth = surfaceWidth;
        SurfaceHeight = surfaceHeight;
        Picture.Margin = pictureMargin;
        Closing += OnClosing;       // the X hides unless closing is allowed
        // A move or resize stops the event pump for the duration, so the handler is the only place that hears the end of one.
        SourceInitialized += (_, _) => HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    /// <summary>The titlebar's height, fixed so it can be read before the window has a layout.</summary>
    public static double TitleHeight => 28;
    public event Action? MoveSizeStarted;
    public event Action? Moving;
    public event Action<bool>? MoveSizeEnded;    // whether the window was resized rather than only moved

    public bool InMoveSize { get; private set; }

    /// <summary>Whether a move or resize under way is resizing the window.</summary>
    public bool IsResizing => InMoveSize && resized;

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int Entering = 0x0231, Sizing = 0x0214, MoveEvent = 0x0216, Exiting = 0x0232;
        switch (msg)
        {
            // The flag is reset at each start, so IsResizing and the end report describe only the
            // current drag.
            case Entering: InMoveSize = true; resized = false; MoveSizeStarted?.Invoke(); break;
            // One sizing step marks the whole drag as a resize, even if the size ends where it
            // began.
            case Sizing:   resized = true; break;
            case MoveEvent: Moving?.Invoke(); break;     // per step of the drag, not per settled location
            case Exiting:  InMoveSize = false; MoveSizeEnded?.Invoke(resized); break;
        }
        // The messages aren't marked handled, so WPF still processes them as usual.
        return IntPtr.Zero;
    }
    private bool resized;

    public int SurfaceWidth { get; }
    public int SurfaceHeight { get; }
    public event Action<int, int, bool>? LeftClick;
    public event Action<int, int>? RightClick;
    public event Action? HiddenByUser;
    /// <summary>
    /// Setting the same source again is skipped, so the image isn't redrawn for nothing.
    /// </summary>
    public void SetPicture(ImageSource source) { if (!ReferenceEquals(Picture.Source, source)) Picture.Source = source; }
    public void SetTitle(string title) { if (TitleBar.Title != title) { TitleBar.Title = title; Title = title; } }

    /// <summary>Where on the surface a click landed, in the surface's pixels, scaled from the displayed image's size.</summary>
    private (int X, int Y) SurfacePoint(MouseEventArgs e)
    {
        var point = e.GetPosition(Picture);
        // The click is scaled by the image's displayed size. With a 320-pixel surface shown 640
        // DIPs wide, a click at 100 gives 50. The floor of 1 covers an image with no layout yet.
        return ((int)(point.X * SurfaceWidth / Math.Max(1, Picture.ActualWidth)), (int)(point.Y * SurfaceHeight / Math.Max(1, Picture.ActualHeight)));
    }

    private void OnMouseLeft(object sender, MouseButtonEventArgs e)
    {
        var (x, y) = SurfacePoint(e);
        // Windows still sends the first click of a double-click on its own, so it arrives with
        // false.
        LeftClick?.Invoke(x, y, e.ClickCount >= 2);
    }

    private void OnMouseRight(object sender, MouseButtonEventArgs e)
    {
        var (x, y) = SurfacePoint(e);
        RightClick?.Invoke(x, y);
    }

    /// <summary>The X hides the window while its owner is loaded, unless closing is allowed.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // With no owner, or an owner that isn't loaded, the close goes ahead and HiddenByUser
        // isn't raised.
        if (Owner is { IsLoaded: true } && !AllowClose)
        {
            e.Cancel = true; Hide();
            HiddenByUser?.Invoke();
        }
    }

    public bool AllowClose { get; set; }
}
