/*
 * Declares the user32 functions for focus, key mapping, window messages and monitor lookup,
 * through source-generated LibraryImport stubs, with the struct layouts that the monitor calls
 * fill in.
 */
using System.Runtime.InteropServices;

namespace Thexder.Utils;

/// <summary>The user32 calls the window code makes.</summary>
internal static partial class NativeMethods
{
    /// <summary>MONITOR_DEFAULTTONEAREST.</summary>
    public const uint DefaultToNearest = 2;

    [StructLayout(LayoutKind.Sequential)]
    public struct Bounds
    {
        /// <summary>
        /// The field order is that of the Win32 RECT, and sequential layout keeps it for
        /// marshalling.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    /// <summary>MONITORINFO: Size must hold the struct's size before the call. Both rectangles are in pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MonitorInfo
    {
        /// <summary>
        /// Four bytes here, sixteen for each Bounds and four for Flags make 40.
        /// </summary>
        public int Size;
        public Bounds Monitor;
        public Bounds Work;
        public uint Flags;
    }

    [LibraryImport("user32.dll")]
    public static partial IntPtr GetFocus();

    [LibraryImport("user32.dll")]
    public static partial IntPtr GetActiveWindow();

    [LibraryImport("user32.dll")]
    public static partial IntPtr GetForegroundWindow();

    [LibraryImport("user32.dll", EntryPoint = "MapVirtualKeyW")]
    public static partial uint MapVirtualKey(uint code, uint mapType);

    [LibraryImport("user32.dll", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool PostMessage(IntPtr window, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Unlike PostMessage above, which queues the message and returns at once, this waits for the
    /// window's answer.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "SendMessageW")]
    public static partial IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// With DefaultToNearest, a window that lies off every screen still gets the nearest monitor
    /// instead of a null handle.
    /// </summary>
    [LibraryImport("user32.dll")]
    public static partial IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
}
