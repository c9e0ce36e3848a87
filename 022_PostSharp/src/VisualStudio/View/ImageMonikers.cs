/*
 * Supplies Visual Studio image catalog monikers for code elements and project kinds, each built on
 * access by pairing the catalog GUID with an image id.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;

namespace PostSharp.VisualStudio.View
{
    internal static class ImageMonikers
    {
        /// <summary>
        /// A new moniker struct is built on every property read; nothing is cached.
        /// </summary>
        private static ImageMoniker GetImage( int id)
        {
            return new ImageMoniker()
                   {
                       Guid = KnownImageIds.ImageCatalogGuid,
                       Id = id
                   };
        }

        public static ImageMoniker Property => GetImage( KnownImageIds.Property );

        public static ImageMoniker Event => GetImage( KnownImageIds.Event ) ;

        public static ImageMoniker Assembly => GetImage( KnownImageIds.Assembly ) ;

        public static ImageMoniker Field => GetImage( KnownImageIds.Field ) ;

        public static ImageMoniker Method => GetImage( KnownImageIds.Method ) ;

        public static ImageMoniker Operator => GetImage( KnownImageIds.Operator );
        public static ImageMoniker Namespace => GetImage(KnownImageIds.Namespace );
        public static ImageMoniker Class => GetImage( KnownImageIds.Class );
        public static ImageMoniker Parameter => GetImage( KnownImageIds.Parameter );
        /// <summary>
        /// Raw numeric ids are passed to the catalog unchanged rather than through named constants.
        /// </summary>
        public static ImageMoniker CSProject => GetImage( 758 );
        public static ImageMoniker VBProject => GetImage( 3380 );
        /// <summary>
        /// Uses the Assembly id, so other projects show the same image as Assembly.
        /// </summary>
        public static ImageMoniker OtherProject => GetImage( KnownImageIds.Assembly );
        
    }
}
