/*
 * Exposes the user32 BringWindowToTop call for raising a window by handle.
 */
using System.Runtime.InteropServices;

namespace ValraNo
{
    public class WinAPIFn
    {
        [DllImport("user32")]
        public static extern long BringWindowToTop(int hWnd);
    }
}
