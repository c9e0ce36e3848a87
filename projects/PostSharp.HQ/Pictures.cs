using System.Drawing;
using System.Windows;

namespace PostSharp.HQ
{
    /// <summary>
    /// The program's pictures, whose resource files no part holds: blank images of the sizes the forms use.
    /// </summary>
    internal static class Pictures
    {
        public static Icon PostSharpIcon { get; } = Icon.FromHandle( new Bitmap( 16, 16 ).GetHicon() );

        public static Bitmap Error { get; } = new Bitmap( 32, 32 );
    }

    /// <summary>
    /// Window icon helper, which no part holds: the windows that call it show no icon in their title bar.
    /// </summary>
    internal static class IconHelper
    {
        public static void RemoveIcon( Window window )
        {
            window.Icon = null;
        }
    }
}
