/*
 * Exposes LeftMarginMarker to the editor through a marker type provider and records the marker's
 * registered ID. RegisterMarkers adds a provider instance as a service. It then asks the text
 * manager for the ID of the marker GUID and stores it in LeftMarginMarker.ID.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.TextManager.Interop;

namespace PostSharp.VisualStudio.v9
{
    [ExceptionHandler]
    [Guid("3c7fd7d2-a587-4b9e-bf79-04abbb99ca48")]
    public sealed class MarkerTypeProvider : IVsTextMarkerTypeProvider
    {
        private readonly LeftMarginMarker leftMarginMarker =
          new LeftMarginMarker();

        int IVsTextMarkerTypeProvider.GetTextMarkerType(
          ref Guid pguidMarker,
          out IVsPackageDefinedTextMarkerType ppMarkerType)
        {
            // Only one marker GUID is recognised, and it must match the GUID used in
            // RegisterMarkers. All lookups share the single leftMarginMarker instance.
            if (pguidMarker == new Guid("cf7a2d5b-cc2c-4de2-b702-73fd39bcab67"))
            {
                ppMarkerType = leftMarginMarker;
                return 0;
            }
            else
            {
                ppMarkerType = null;
                return unchecked((int)0x80004005);
            }
        }

        internal static void RegisterMarkers(IServiceProvider site)
        {
            // The true argument promotes the service to the parent container. If site is not an
            // IServiceContainer, the cast throws.
            MarkerTypeProvider provider = new MarkerTypeProvider();
            ((IServiceContainer)site).AddService(
              provider.GetType(),
              provider,
              true);

            IVsTextManager textManager =
              (IVsTextManager)ServiceProviderHelper.GetServiceChecked(
                site,
                typeof(SVsTextManager));

            if (textManager != null)
            {
                Guid guid = new Guid(
                  "cf7a2d5b-cc2c-4de2-b702-73fd39bcab67");
                int id;
                // The ID is stored only when the call returns 0 (S_OK). Otherwise
                // LeftMarginMarker.ID keeps its previous value.
                if (textManager.GetRegisteredMarkerTypeID(ref guid, out id) == 0)
                {
                    LeftMarginMarker.ID = id;
                }
            }
        }
    }
}
