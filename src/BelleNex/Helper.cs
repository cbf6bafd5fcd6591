/*
 * Passes a window handle, as a raw pointer, and a locale identifier to Module1.mf and returns its
 * result.
 */
using System;

namespace BelleNex
{
    public static class Helper
    {
        public static unsafe bool ShowAboutDialog(IntPtr hwnd, int LCID)
        {
            // ToPointer needs the unsafe context that the method declares.
            return global::Module1.mf(hwnd.ToPointer(), LCID);
        }
    }
}
