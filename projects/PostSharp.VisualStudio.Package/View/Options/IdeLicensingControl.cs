using PostSharp.Settings.Licensing;

namespace PostSharp.VisualStudio.View.Options
{
    /// <summary>
    /// The licences control of the settings window (119, whose constructor is for derived controls) with no product
    /// customization, as the License options page shows it (the settings program derives its own the same way).
    /// </summary>
    internal sealed class IdeLicensingControl : LicensingControl
    {
        public IdeLicensingControl()
            : base( LicenseRegistrationProcessCustomizations.Empty )
        {
        }
    }
}
