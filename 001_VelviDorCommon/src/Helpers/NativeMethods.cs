using System;

namespace VelviDor.Common.Helpers
{
    public static class NativeMethods
    {
        public static IntPtr ProcessWindowMessages(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            throw new NotImplementedException();
        }
    }
}
