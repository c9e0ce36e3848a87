using System;
using System.Runtime.InteropServices;

namespace Microsoft.VisualStudio.Imaging.Interop
{
    /// <summary>
    /// The image ID struct contains a GUID that identifies the image catalog containing the image and an image ID number
    /// that identifies an image within the image catalog.
    /// </summary>
    [TypeIdentifier("EC05985A-3DBD-49E4-B02A-8C111AD14285", "Microsoft.VisualStudio.Imaging.Interop.ImageMoniker")]
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct ImageMoniker
    {
        /// <summary>
        /// Defines the GUID of the image catalog that contains an image. If the GUID is important package-wide, it should
        /// be defined as a symbol in a VSCT file, for example: &lt;Symbol name="CmdPic1Catalog_guid" value="{e40f86fe-b549-431b-9f8f-14eb2840a228}"/&gt;
        /// </summary>
        public Guid Guid;

        /// <summary>
        /// Defines an ID number that identifies an image within the image catalog.
        /// </summary>
        public int Id;
    }
}
