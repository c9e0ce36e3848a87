/*
 * Loads the PostSharp icon as a WPF bitmap frame, choosing the pack URI by the name of the
 * containing assembly.
 */
using System;
using System.Windows.Media.Imaging;

namespace PostSharp.Settings.Utils
{
    public static class Resources
    {
        public static BitmapFrame CreatePostSharpIcon()
        {
            var assemblyName = typeof( Resources ).Assembly.GetName().Name;
            // Other assembly names get a component URI with a postsharp.settings.ui subfolder.
            return BitmapFrame.Create( new Uri( assemblyName.Equals( "postsharp.settings.ui", StringComparison.OrdinalIgnoreCase )
                                                    ? "pack://application:,,,/Resources/PostSharp.ico"
                                                    : "pack://application:,,,/" + assemblyName + ";component/postsharp.settings.ui/Resources/PostSharp.ico" ) );
        }
    }
}
