/*
 * WPF validation rule that accepts an input only when a registration manager supporting license
 * servers recognizes it as a license server URL.
 */
using PostSharp.Settings.Abstractions;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

#pragma warning disable CA1031
#pragma warning disable CA2000

namespace PostSharp.Settings.Licensing
{
    public sealed class LicenseServerUrlValidationRule : ValidationRule
    {
        /// <summary>
        /// The manager is chosen once, when the rule is constructed, from the shared settings
        /// services.
        /// </summary>
        public LicenseManagerWrapper LicenseManager { get; } = new()
        {
            // PS-2216 Workaround: Pick the first applicable manager in order to make sure we validate license server.
            LicenseManager = SettingsServices.Instance.LicenseManager.RegistrationManagers.FirstOrDefault(m => m.SupportsLicenseServer)
        };

        /// <summary>
        /// The value is cast to string, so the binding must supply text; on rejection, the
        /// manager's message becomes the error content.
        /// </summary>
        public override System.Windows.Controls.ValidationResult Validate(object value, CultureInfo cultureInfo) => LicenseManager.LicenseManager.IsLicenseServerUrl((string)value, out var message)
                ? System.Windows.Controls.ValidationResult.ValidResult
                : new(false, message);
    }
}
