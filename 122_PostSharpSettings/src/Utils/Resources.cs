/*
 * Loads the PostSharp icon from this assembly's resources as a WPF bitmap frame.
 */
using System;
using System.Windows.Media.Imaging;

namespace PostSharp.Settings.Utils;

public static class Resources
{
    public static BitmapFrame CreatePostSharpIcon()
    {
        var asm = typeof(Resources).Assembly.GetName().Name;
        // The name postsharp.settings.ui, in any letter case, gets an application-root pack URI;
        // any other assembly name is written into the URI, with the icon read from a
        // postsharp.settings.ui subfolder.
        return BitmapFrame.Create(
            new Uri(
                asm.Equals("postsharp.settings.ui", StringComparison.OrdinalIgnoreCase)
                    ? "pack://application:,,,/Resources/PostSharp.ico"
                    : "pack://application:,,,/" + asm + ";component/postsharp.settings.ui/Resources/PostSharp.ico",
                UriKind.Absolute
            )
        );
    }
}
