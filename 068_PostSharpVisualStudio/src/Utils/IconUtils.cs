/*
 * Builds a themed list of 16-pixel icons and maps declaration kinds to entries in it.
 * CreateImageList fills the list so that each image's position equals its GlobalIconIndex value.
 * That is why GetIconIndex is a plain cast and why SelectIcon's results can index the list
 * directly.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Utils
{
    static class IconUtils
    {
        /// <summary>
        /// Throws for any theme other than Dark or Light, and throws an AssertionFailedException if
        /// the theme's resources lack one of the fourteen bitmaps.
        /// </summary>
        public static ImageList CreateImageList(IContainer container, Theme theme)
        {
            ResourceManager resourceManager;

            switch (theme)
            {
                case Theme.Dark:
                    resourceManager = Vs2012DarkTheme.ResourceManager;
                    break;
                case Theme.Light:
                    resourceManager = Vs2012LightTheme.ResourceManager;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("theme");
            }

            // Magenta pixels in the bitmaps are drawn as transparent.
            ImageList imageList = new ImageList( container )
            {
                ImageSize = new Size( 16, 16 ),
                ColorDepth = ColorDepth.Depth24Bit,
                TransparentColor = Color.Magenta
            };

            // Slot 0 holds the empty image, so the loop's first bitmap lands at index 1, which
            // matches GlobalIconIndex value 1.
            imageList.Images.Add( CommonImages.Empty );
            // Resource names are the enum member names for values 1 to 14; a value of 15 or higher
            // gets no image unless this bound is raised.
            for ( int i = 1; i < 15; i++ )
            {
                string iconName = Enum.GetName( typeof( GlobalIconIndex ), i );
                Bitmap bitmap = (Bitmap)resourceManager.GetObject( iconName );
                if ( bitmap == null )
                {
                    throw new Sdk.AssertionFailedException( string.Format( "Missing bitmap '{0}' in theme '{1}'.", iconName, theme ) );
                }
                imageList.Images.Add(bitmap);
            }

            return imageList;
        }

        public static int GetIconIndex( GlobalIconIndex icon )
        {
            return (int) icon;
        }

        public static GlobalIconIndex SelectIcon ( DeclarationKind declarationKind )
        {
            // Method, Accessor and Constructor share the Method icon, and Type uses the Class
            // icon; any other kind throws ArgumentOutOfRangeException.
            switch ( declarationKind )
            {
                case DeclarationKind.Property:
                    return GlobalIconIndex.Property;
                case DeclarationKind.Event:
                    return GlobalIconIndex.Event;
                case DeclarationKind.Assembly:
                    return GlobalIconIndex.Assembly;
                case DeclarationKind.Field:
                    return GlobalIconIndex.Field;
                case DeclarationKind.Method:
                case DeclarationKind.Accessor:
                case DeclarationKind.Constructor:
                    return GlobalIconIndex.Method;
                case DeclarationKind.Operator:
                    return GlobalIconIndex.Operator;
                case DeclarationKind.Namespace:
                    return GlobalIconIndex.Namespace;
                case DeclarationKind.Type:
                    return GlobalIconIndex.Class;
                case DeclarationKind.Parameter:
                    return GlobalIconIndex.Parameter;
                default:
                    throw new ArgumentOutOfRangeException( "declarationKind" );
            }
        }
    }

    
}
