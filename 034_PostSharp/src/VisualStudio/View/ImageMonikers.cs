/*
 * Builds the Visual Studio image-catalog monikers used as icons for code declarations and
 * projects. Every property calls GetImage with a fixed catalog id, so each read creates a new
 * ImageMoniker value. ThemeService.SelectIcon maps declaration kinds onto these properties.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;

namespace PostSharp.VisualStudio.View
{
    internal static class ImageMonikers
    {
        /// <summary>
        /// Pairs the shared image-catalog GUID with the given id; the id is only meaningful inside
        /// that catalog.
        /// </summary>
        private static ImageMoniker GetImage( int id )
        {
            return new ImageMoniker
            {
                Guid = KnownImageIds.ImageCatalogGuid,
                Id = id,
            };
        }

        public static ImageMoniker Property
        {
            get { return GetImage( 2429 ); }
        }

        public static ImageMoniker Event
        {
            get { return GetImage( 1142 ); }
        }

        public static ImageMoniker Assembly
        {
            get { return GetImage( 196 ); }
        }

        public static ImageMoniker Field
        {
            get { return GetImage( 1217 ); }
        }

        public static ImageMoniker Method
        {
            get { return GetImage( 1874 ); }
        }

        public static ImageMoniker Operator
        {
            get { return GetImage( 2174 ); }
        }

        public static ImageMoniker Namespace
        {
            get { return GetImage( 1951 ); }
        }

        public static ImageMoniker Class
        {
            get { return GetImage( 463 ); }
        }

        public static ImageMoniker Parameter
        {
            get { return GetImage( 2242 ); }
        }

        public static ImageMoniker CSProject
        {
            get { return GetImage( 758 ); }
        }

        public static ImageMoniker VBProject
        {
            get { return GetImage( 3380 ); }
        }

        /// <summary>
        /// Uses the same id as Assembly, so both properties produce equal monikers.
        /// </summary>
        public static ImageMoniker OtherProject
        {
            get { return GetImage( 196 ); }
        }
    }
}
