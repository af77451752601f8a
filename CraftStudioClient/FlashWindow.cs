using System;
using System.Runtime.InteropServices;

namespace CraftStudio
{
    /// <summary>
    /// Flashes the window in the task bar to draw attention (new chat message).
    /// Only Windows has the call; elsewhere it does nothing.
    /// </summary>
    static class FlashWindow
    {
        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        static extern bool FlashWindowEx(ref FLASHWINFO _info);

        /// <summary>
        /// FLASHW_ALL flashes both the caption and the taskbar button. FLASHW_TIMERNOFG keeps
        /// flashing until the window comes to the foreground.
        /// </summary>
        const uint FLASHW_ALL = 3;
        const uint FLASHW_TIMERNOFG = 12;

        public static void Flash(IntPtr _hWnd)
        {
            // Returns before the call, so user32.dll is never loaded on other platforms.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            var info = new FLASHWINFO { hwnd = _hWnd, dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG };
            // The Win32 call requires cbSize to hold the struct size. It is measured from the
            // filled-in instance.
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}
