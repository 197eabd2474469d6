/*
 * Declares the user32 functions and the two structs they exchange, for finding other processes'
 * windows, reading their text, class, size and owner, and reparenting and repositioning windows.
 * Each Bool return is marshalled as the 4-byte Win32 BOOL. The Unicode charset binds the
 * wide-character entry points.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The user32 calls through which SearchForm finds the viewer's windows and puts its own controls
/// into them.
/// </summary>
internal static class Native
{
    // Takes the anonymous methods at the EnumWindows and EnumChildWindows call sites; returning
    // false stops the enumeration at the first match.
    internal delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr data);

    /// <summary>
    /// Mirrors the Win32 RECT with four 32-bit fields in order; Right and Bottom lie just past the
    /// edge, so the width is Right - Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Mirrors the Win32 POINT and is passed by ref to ScreenToClient, which overwrites X and Y in
    /// place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Point
    {
        public int X;
        public int Y;

        internal Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// A handle kept from an earlier search can go stale once the other window closes; this tells
    /// whether it still names a window.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool IsWindowVisible(IntPtr hwnd);

    /// <summary>
    /// Gives client coordinates, so Left and Top are zero and Right and Bottom are the inner width
    /// and height.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetClientRect(IntPtr hwnd, out Rect rect);

    /// <summary>
    /// Unlike GetClientRect, this gives screen coordinates and includes the frame.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

    /// <summary>
    /// wParam and lParam are IntPtr, so they take the pointer size of either a 32-bit or a 64-bit
    /// process.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetParent(IntPtr hwnd);

    [DllImport("user32.dll")]
    internal static extern IntPtr SetParent(IntPtr child, IntPtr parent);

    /// <summary>
    /// Reads a 32-bit value at the given index; a change to some of its bits needs this read before
    /// the matching SetWindowLong.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    internal static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    /// <summary>
    /// The flags decide which of position, size and z-order the call actually applies.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, int flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ScreenToClient(IntPtr hwnd, ref Point point);

    /// <summary>
    /// The call is synchronous, so the callback only has to stay alive until it returns.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr data);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc callback, IntPtr data);

    /// <summary>
    /// Returns the thread ID and hands the process ID back through the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    // Unicode, so that the Russian titles of the viewer's dialogs are read as they are.
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);

    /// <summary>
    /// Writes at most maxCount characters, counting the terminator, so the builder's capacity must
    /// be at least maxCount.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

    /// <summary>
    /// Finds a dialog's child by control ID and returns zero when there is none.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern IntPtr GetDlgItem(IntPtr dialog, int id);

    /// <summary>
    /// The return value reports whether the window was visible before the call, not whether the
    /// call succeeded.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetForegroundWindow(IntPtr hwnd);
}
