// Stand-in for the Win32 bindings that the Microsoft.Windows.CsWin32 generator writes, which no
// registry here serves. This machine has no user32.dll, so GetWindowLong and SetWindowLong stand in
// for user32 by holding each window's values in memory (0 until set).
using System;
using System.Collections.Generic;

namespace Windows.Win32.Foundation
{
    public struct HWND
    {
        public readonly IntPtr Value;

        public HWND(IntPtr value)
        {
            Value = value;
        }

        public static explicit operator HWND(IntPtr value)
        {
            return new HWND(value);
        }
    }
}

namespace Windows.Win32.UI.WindowsAndMessaging
{
    [Flags]
    public enum WINDOW_STYLE : uint
    {
        WS_TABSTOP = 0x00010000,
        WS_GROUP = 0x00020000,
        WS_SYSMENU = 0x00080000,
        WS_MAXIMIZE = 0x01000000,
    }

    public enum WINDOW_LONG_PTR_INDEX
    {
        GWL_STYLE = -16,
    }
}

namespace Windows.Win32
{
    using Windows.Win32.Foundation;
    using Windows.Win32.UI.WindowsAndMessaging;

    public static class PInvoke
    {
        private static readonly Dictionary<KeyValuePair<IntPtr, WINDOW_LONG_PTR_INDEX>, int> windowLongs = new Dictionary<KeyValuePair<IntPtr, WINDOW_LONG_PTR_INDEX>, int>();

        public static int GetWindowLong(HWND hWnd, WINDOW_LONG_PTR_INDEX nIndex)
        {
            lock (windowLongs)
            {
                int value;
                windowLongs.TryGetValue(new KeyValuePair<IntPtr, WINDOW_LONG_PTR_INDEX>(hWnd.Value, nIndex), out value);
                return value;
            }
        }

        /// <summary>Returns the previous value.</summary>
        public static int SetWindowLong(HWND hWnd, WINDOW_LONG_PTR_INDEX nIndex, int dwNewLong)
        {
            lock (windowLongs)
            {
                int previous = GetWindowLong(hWnd, nIndex);
                windowLongs[new KeyValuePair<IntPtr, WINDOW_LONG_PTR_INDEX>(hWnd.Value, nIndex)] = dwNewLong;
                return previous;
            }
        }
    }
}
