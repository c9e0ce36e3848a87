/*
 * Wraps a raw native window handle as an IWin32Window, so it can be passed where Windows Forms
 * expects an owner window.
 */
using System.Windows.Forms;

namespace PostSharp.VisualStudio
{
    class HWnd : IWin32Window
    {
        readonly System.IntPtr hWnd;

        public HWnd(System.IntPtr hWnd)
        {
            this.hWnd = hWnd;
        }

        public System.IntPtr Handle
        {
            get
            {
                return hWnd;
            }
        }
    }
}
