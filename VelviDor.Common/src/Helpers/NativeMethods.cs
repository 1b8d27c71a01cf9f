using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelviDor.Common.Helpers
{
    /// <summary>
    /// The main window draws its own frame (WindowStyle None). Windows would maximize such a
    /// window over the whole screen, taskbar included; the hook keeps it to the work area.
    /// </summary>
    public static class NativeMethods
    {
        private const int WM_GETMINMAXINFO = 0x0024;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>HwndSourceHook of the main window.</summary>
        public static IntPtr ProcessWindowMessages(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                SetMaximizedToWorkArea(hwnd, lParam);
                handled = true;
            }
            return IntPtr.Zero;
        }

        private static void SetMaximizedToWorkArea(IntPtr hwnd, IntPtr lParam)
        {
            var screen = Screen.FromHandle(hwnd);
            var info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            info.ptMaxPosition.x = screen.WorkingArea.Left - screen.Bounds.Left;
            info.ptMaxPosition.y = screen.WorkingArea.Top - screen.Bounds.Top;
            info.ptMaxSize.x = screen.WorkingArea.Width;
            info.ptMaxSize.y = screen.WorkingArea.Height;
            Marshal.StructureToPtr(info, lParam, true);
        }
    }
}
