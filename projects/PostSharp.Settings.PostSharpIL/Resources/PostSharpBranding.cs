using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.PostSharpIL.Resources
{
    /// <summary>
    /// The product's logo and icon for the settings windows. Declared in no part; the image resources it loads
    /// (<c>Resources/logo.png</c>, <c>Resources/icon.ico</c> of this assembly) are absent from the repository, so the
    /// images are <c>null</c> when the files are missing.
    /// </summary>
    public sealed class PostSharpBranding : BrandingResources
    {
        public static PostSharpBranding Instance { get; } = new PostSharpBranding();

        private PostSharpBranding()
        {
        }

        public override ImageSource Logo => Load( "logo.png" );

        public override ImageSource Icon => Load( "icon.ico" );

        private static ImageSource Load( string name )
        {
            try
            {
                return BitmapFrame.Create( new Uri( "pack://application:,,,/PostSharp.Settings.PostSharpIL;component/Resources/" + name ) );
            }
            catch ( System.IO.IOException )
            {
                return null;
            }
        }
    }
}
