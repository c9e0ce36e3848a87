/*
 * Shows a borderless, topmost splash window centred on the primary screen, painted with a bitmap
 * loaded from this module's resources. Open loads the bitmap, turns it into a pattern brush, sizes
 * the window to the bitmap, registers a window class whose background is that brush and creates
 * the window. Close destroys the window whose handle Open stored in the shared field. The window
 * procedure forwards every message to DefWindowProc, so the default background erase is what
 * paints the image.
 */
using System;

using System.Runtime.InteropServices;



namespace PostSharp.HQ
{
    internal class SplashScreen
    {
        private const uint GMEM_MOVEABLE = 0x0002;

        private const Int32  BitmapResourceId      = 101;
        
        private const Int32  SplashScreenResourceId = 101  ;
        
        private const string SplashScreenResourceType = "PNG";

        //  Retrieve system metrics
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;
        private const int SM_CXFRAME = 32;
        private const int SM_CYFRAME = 33;

        private const int CS_HREDRAW = 0x0001;
        private const int CS_VREDRAW = 0x0002;

        private const uint WS_EX_PALETTEWINDOW = 0x00000180;
        private const uint WS_POPUP = 0x80000000;
        private const uint WS_EX_TOPMOST = 0x00000008;
        private const uint WS_VISIBLE = 0x10000000;
        private const uint WS_CLIPSIBLINGS = 0x04000000;
        private const uint WS_CLIPCHILDREN = 0x02000000;

        public const int BI_RGB = 0;

        private static readonly IntPtr IDC_ARROW = new IntPtr(32512);

        [DllImport("kernel32.dll")]
        public static extern void ZeroMemory(
            // Starting address.
            IntPtr pointer,
            // Number of bytes to set to zero.
            int size);

        // Splash Screen Window Class Name
         const string SplashScreenClassName = "WpfSplashScreen";

        /// <summary>
        /// Handle of the window created by Open; stays zero if Open returned early, and is reset to
        /// zero by Close.
        /// </summary>
        private IntPtr hWnd = IntPtr.Zero;



        [DllImport("User32", EntryPoint = "SetWindowText")]
        private static extern bool SetWindowText(IntPtr hWnd, string lpString);

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadBitmap(IntPtr hInstance, IntPtr lpBitmapName);

        [DllImport("Gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("Gdi32.dll")]
        private static extern IntPtr CreatePatternBrush(IntPtr hbmp);

        [DllImport("gdi32")]
        public static extern IntPtr CreateDIBPatternBrush(IntPtr hPackedDIB, int wUsage);

        [DllImport("Gdi32.dll", EntryPoint = "GetObjectW", CharSet = CharSet.Unicode)]
        private static extern int GetBitmapInformation(IntPtr hgdiobj,
                                                        int cbBuffer, ref BITMAP lpvObject);

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowEx(
              uint dwExStyle,
              string lpClassName,
              string lpWindowName,
              uint dwStyle,
              int x,
              int y,
              int nWidth,
              int nHeight,
              IntPtr hWndParent,
              IntPtr hMenu,
              IntPtr hInstance,
              IntPtr lpParam);


        [DllImport("User32.dll")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        private static extern short RegisterClassEx(
                                             WNDCLASSEX lpWndClass);

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, int Msg,
                                                IntPtr wParam, IntPtr lParam);

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadCursor(IntPtr hInstance,
                                                 IntPtr lpCursorName);

        [DllImport("User32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// Declared as a class rather than a struct so that passing it to RegisterClassEx marshals
        /// it as a pointer, as the native call expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WNDCLASSEX
        {
            [MarshalAs(UnmanagedType.U4)]
            public int cbSize = Marshal.SizeOf(typeof(WNDCLASSEX));

            [MarshalAs(UnmanagedType.U4)]
            public int style;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public WindowProc lpfnWndProc;

            [MarshalAs(UnmanagedType.I4)]
            public int cbClsExtra;

            [MarshalAs(UnmanagedType.I4)]
            public int cbWndExtra;

            public IntPtr hInstance;

            public IntPtr hIcon;

            public IntPtr hCursor;

            public IntPtr hbrBackground;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszMenuName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszClassName;

            public IntPtr hSmIcon ;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BITMAP
        {
            public int bmType;
            public int bmWidth;
            public int bmHeight;
            public int bmWidthBytes;
            public Int16 bmPlanes;
            public Int16 bmBitsPixel;
            public System.IntPtr bmBits;
        }

        private enum Bool
        {
            False = 0,
            True
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct BITMAPINFOHEADER
        {
            internal uint biSize;
            internal int biWidth;
            internal int biHeight;
            internal ushort biPlanes;
            internal ushort biBitCount;
            internal uint biCompression;
            internal uint biSizeImage;
            internal int biXPelsPerMeter;
            internal int biYPelsPerMeter;
            internal uint biClrUsed;
            internal uint biClrImportant;
        }

        public enum DibColorTableType
        {
            DIB_RGB_COLORS = 0x00,
            DIB_PAL_COLORS = 0x01
        }

        public void Open()
        {
            


            

            // Module handle used both to find the bitmap resource and as the instance that owns
            // the window class.
            IntPtr hModule = System.Runtime.InteropServices.Marshal.GetHINSTANCE(typeof(SplashScreen).Module) ;

            BITMAP BmpInf = new BITMAP();

            // The resource identifier is passed as an integer inside the name pointer, which is
            // how numbered resources are addressed.
            IntPtr hBmp = LoadBitmap(hModule, new IntPtr(BitmapResourceId));

            IntPtr backGroundBrush = CreatePatternBrush(hBmp);

            // Reads the bitmap's dimensions before the handle is deleted; after DeleteObject the
            // handle can no longer be queried.
            GetBitmapInformation(hBmp, Marshal.SizeOf(typeof(BITMAP)), ref BmpInf);
            DeleteObject(hBmp);
            // The window takes the bitmap's exact size, so the pattern brush tiles once and fills
            // it without repeating.
            int splashWindowWidth = BmpInf.bmWidth;
            int splashWindowHeight = BmpInf.bmHeight;

            WNDCLASSEX WndClEx = new WNDCLASSEX();

            

            WndClEx.style = CS_HREDRAW | CS_VREDRAW;

            WndClEx.lpfnWndProc     = _splashWndProc;
            WndClEx.cbClsExtra      = 0;
            WndClEx.cbWndExtra      = 0;
            WndClEx.hInstance       = hModule;
            // A zero instance with IDC_ARROW asks for the system arrow cursor rather than one from
            // this module.
            WndClEx.hCursor         = LoadCursor(IntPtr.Zero, IDC_ARROW);
            // DefWindowProc erases the window with this class brush, which is the only thing that
            // draws the image.
            WndClEx.hbrBackground   = backGroundBrush;
            WndClEx.lpszClassName   = SplashScreenClassName;
            WndClEx.lpszMenuName    = String.Empty;

            // Zero means registration failed, for example when the class name is already
            // registered; no window is created and hWnd stays zero.
            if (RegisterClassEx(WndClEx) == 0)
            {
                return;
            }

            int screenCx = SplashScreen.GetSystemMetrics(SM_CXSCREEN);
            int screenCy = SplashScreen.GetSystemMetrics(SM_CYSCREEN);

            // Centres the window; with a 1920×1080 screen and a 400×300 bitmap, x = (1920 − 400) /
            // 2 = 760 and y = (1080 − 300) / 2 = 390. A bitmap larger than the screen gives a
            // negative start.
            int xWndStart = (screenCx - splashWindowWidth) / 2 ;
            int yWndStart = (screenCy - splashWindowHeight ) / 2 ;
            



            // WS_POPUP without caption styles gives a borderless window, WS_VISIBLE shows it at
            // once, and WS_EX_TOPMOST keeps it above other windows.
            hWnd = CreateWindowEx( WS_EX_TOPMOST,
                SplashScreenClassName,
                String.Empty,
                WS_VISIBLE | WS_POPUP,
                xWndStart,
                yWndStart,
                splashWindowWidth,
                splashWindowHeight,
                IntPtr.Zero, IntPtr.Zero, hModule, IntPtr.Zero);

            if (hWnd == IntPtr.Zero)
            {
                return;
            }

            // Gives the window a text of its own even though the popup has no caption to show it.
            SetWindowText(hWnd,"Loading PostSharp HQ...");
            
        }


        /// <summary>
        /// Adds no handling of its own; every message goes to the default procedure.
        /// </summary>
        private static IntPtr CustomWindowProc(IntPtr hWnd, int Msg,
                                             IntPtr wParam, IntPtr lParam)
        {
            IntPtr result = DefWindowProc(hWnd, Msg, wParam, lParam);
            return result;
        }

        private delegate IntPtr WindowProc(IntPtr hWnd, int Msg,
                                         IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Held in a static field so the delegate is not collected while the native class still
        /// holds a pointer to it.
        /// </summary>
        private static readonly WindowProc _splashWndProc = new WindowProc(CustomWindowProc);

        public void Close()
        {

            // If Open failed, the handle is zero here and the call has no window to destroy; its
            // result is ignored either way.
            DestroyWindow(hWnd);

            // Clearing the handle means a second Close passes zero rather than a stale handle.
            hWnd = IntPtr.Zero;
        }
    }
}
