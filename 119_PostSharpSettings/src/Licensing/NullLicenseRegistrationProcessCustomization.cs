/*
 * Supplies a do-nothing customization for license registration: one shared instance reports no
 * product family and adds no free-edition pages to the wizard.
 */
using System.Collections.Generic;

namespace PostSharp.Settings.Licensing
{
    internal class NullLicenseRegistrationProcessCustomization : ILicenseRegistrationProcessCustomization
    {
        public static ILicenseRegistrationProcessCustomization Instance { get; } = new NullLicenseRegistrationProcessCustomization();

        /// <summary>
        /// The private constructor keeps Instance the only object of this type.
        /// </summary>
        private NullLicenseRegistrationProcessCustomization()
        {
        }

        public PostSharp.Settings.Abstractions.ProductFamily ProductFamily => PostSharp.Settings.Abstractions.ProductFamily.None;

        public void AddFreeEditionLicensePages(List<Wizard.IWizardPart> parts, Wizard.IWizardController controller, RegisterLicenseProcess registerLicenseProcess)
        {
        }
    }
}
